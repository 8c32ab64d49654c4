// Part of the stand-in of the Unity engine: PlayerPrefs (a JSON file in the data folder) and JsonUtility (Newtonsoft.Json with Unity's rules).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static JObject data;

        static string FilePath => Path.Combine(EngineHost.DataFolder, "PlayerPrefs.json");

        static JObject Data => data ??= File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();

        internal static void ResetCache()
        {
            data = null;
        }

        public static void SetString(string _key, string _value) { Data[_key] = _value; }
        public static string GetString(string _key, string _default = "") { return Data.TryGetValue(_key, out JToken _v) && _v.Type == JTokenType.String ? (string)_v : _default; }

        public static void DeleteAll()
        {
            Data.RemoveAll();
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, Data.ToString());
        }
    }

    public static class JsonUtility
    {
        // Unity's rules: public or [SerializeField] instance fields (no properties, readonly or [NonSerialized]) of serializable types
        internal class UnityRules : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type _type)
            {
                var _members = new List<MemberInfo>();
                for (Type _t = _type; _t != null && _t != typeof(object); _t = _t.BaseType)
                {
                    if (_t.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(_t))
                        continue;
                    var _own = new List<MemberInfo>();
                    foreach (FieldInfo _f in _t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((_f.IsPublic || _f.IsDefined(typeof(SerializeField))) && !_f.IsDefined(typeof(NonSerializedAttribute)) && !_f.IsInitOnly && Storable(_f.FieldType))
                            _own.Add(_f);
                    _members.InsertRange(0, _own);
                }
                return _members;
            }

            protected override JsonProperty CreateProperty(MemberInfo _member, MemberSerialization _serialization)
            {
                JsonProperty _p = base.CreateProperty(_member, _serialization);
                _p.Readable     = true;
                _p.Writable     = true;
                return _p;
            }

            internal static bool Storable(Type _t)
            {
                if (_t.IsArray)
                    return _t.GetArrayRank() == 1 && Storable(_t.GetElementType());
                if (_t.IsGenericType)
                    return _t.GetGenericTypeDefinition() == typeof(List<>) && Storable(_t.GetGenericArguments()[0]);
                if (_t.IsPrimitive || _t.IsEnum || _t == typeof(string))
                    return true;
                if (typeof(Object).IsAssignableFrom(_t) || _t == typeof(object) || _t.IsAbstract)
                    return false;
                return _t.IsDefined(typeof(SerializableAttribute), false) || (_t.IsValueType && _t.Assembly == typeof(Object).Assembly);
            }
        }

        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver      = new UnityRules(),
            ConstructorHandling   = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static T FromJson<T>(string _json)
        {
            if (string.IsNullOrEmpty(_json))
                return default;
            try
            {
                // Newtonsoft.Json also parses a top-level JSON array or primitive into T here,
                // whereas Unity's JsonUtility accepts only a JSON object and throws
                // ArgumentException for those.
                return JsonConvert.DeserializeObject<T>(_json, settings);
            }
            catch (JsonException _e)
            {
                throw new ArgumentException("JSON parse error: " + _e.Message, _e);
            }
        }

        // fills an existing object (a ScriptableObject loaded from Resources)
        internal static void Populate(string _json, object _target)
        {
            try
            {
                JsonConvert.PopulateObject(_json, _target, settings);
            }
            catch (JsonException _e)
            {
                throw new ArgumentException("JSON parse error: " + _e.Message, _e);
            }
        }

        public static string ToJson(object _obj)
        {
            return _obj == null ? "" : JsonConvert.SerializeObject(_obj, settings);
        }
    }
}
