// Stand-in of CodeStage Anti-Cheat Toolkit's ObscuredInt: an int kept in memory masked with a per-value random key.
using System;
using Newtonsoft.Json;

namespace CodeStage.AntiCheat.ObscuredTypes
{
    [JsonConverter(typeof(ObscuredIntJsonConverter))]
    public struct ObscuredInt : IEquatable<ObscuredInt>
    {
        readonly int key;
        readonly int hidden;

        /// <summary>
        /// Unlike the toolkit's ObscuredInt, this stub keeps no fake copy of the value and reports
        /// nothing to a cheating detector.
        /// </summary>
        ObscuredInt(int _value)
        {
            key     = Random.Shared.Next(int.MinValue, int.MaxValue);
            hidden  = _value ^ key;
        }

        public static implicit operator ObscuredInt(int _value) { return new ObscuredInt(_value); }
        public static implicit operator int(ObscuredInt _o) { return _o.hidden ^ _o.key; }

        // бинарные +, -, сравнения идут через неявное приведение к int

        public bool Equals(ObscuredInt _other) { return (int)this == (int)_other; }
        public override bool Equals(object _obj) { return _obj is ObscuredInt _o ? Equals(_o) : _obj is int _i && _i == (int)this; }
        public override int GetHashCode() { return ((int)this).GetHashCode(); }
        public override string ToString() { return ((int)this).ToString(); }
    }

    public class ObscuredIntJsonConverter : JsonConverter<ObscuredInt>
    {
        public override void WriteJson(JsonWriter _writer, ObscuredInt _value, JsonSerializer _serializer) { _writer.WriteValue((int)_value); }
        public override ObscuredInt ReadJson(JsonReader _reader, Type _type, ObscuredInt _existing, bool _has_existing, JsonSerializer _serializer)
        {
            return Convert.ToInt32(_reader.Value);
        }
    }
}
