// Part of the stand-in of the Unity engine: asset bundles (zips of named entries), blank art placeholders, Resources, audio/camera/sprite components.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();

        /// <summary>
        /// The binary is read as a zip archive of named entries, not as Unity's bundle format.
        /// </summary>
        internal static AssetBundle LoadFromMemory(byte[] _binary)
        {
            try
            {
                var _bundle = new AssetBundle();
                using var _zip = new ZipArchive(new MemoryStream(_binary), ZipArchiveMode.Read);
                foreach (var _e in _zip.Entries.Where(_e => _e.Name != ""))
                {
                    using var _ms = new MemoryStream();
                    using (var _s = _e.Open())
                        _s.CopyTo(_ms);
                    _bundle.entries[_e.FullName] = _ms.ToArray();
                }
                return _bundle;
            }
            catch (Exception _e) when (_e is InvalidDataException || _e is ArgumentException)
            {
                Debug.LogError("AssetBundle: not a bundle (" + _e.Message + ")");
                return null;
            }
        }

        // exact name/path, then the path ignoring case, then the short name (file name without extension) ignoring case
        string Find(string _name)
        {
            if (entries.ContainsKey(_name))
                return _name;
            return entries.Keys.FirstOrDefault(_k => string.Equals(_k, _name, StringComparison.OrdinalIgnoreCase))
                ?? entries.Keys.FirstOrDefault(_k => string.Equals(Path.GetFileNameWithoutExtension(_k), _name, StringComparison.OrdinalIgnoreCase));
        }

        public T LoadAsset<T>(string _name) where T : Object
        {
            string _key = Find(_name);
            return _key == null ? null : (T)Make(typeof(T), Path.GetFileNameWithoutExtension(_key), entries[_key]);
        }

        public T[] LoadAssetWithSubAssets<T>(string _name) where T : Object
        {
            string _key = Find(_name);
            if (_key == null)
                return Array.Empty<T>();
            return Utf8(entries[_key]).Split('\n').Select(_l => _l.Trim()).Where(_l => _l != "")
                .Select(_l => (T)Make(typeof(T), _l, null)).ToArray();
        }

        /// <summary>
        /// The argument is ignored and only the stored entries are dropped, whereas Unity with true
        /// also destroys objects already loaded from the bundle.
        /// </summary>
        public void Unload(bool _unload_all_loaded_objects)
        {
            entries.Clear();
        }

        internal static string Utf8(byte[] _data)
        {
            return Encoding.UTF8.GetString(_data).TrimStart('\uFEFF');
        }

        // a TextAsset carries the text; any other asset is a blank placeholder named after the asset
        internal static Object Make(Type _type, string _name, byte[] _data)
        {
            if (_type == typeof(GameObject))
                return GameObject.CreatePrefab(_name);
            Object _asset = _type == typeof(TextAsset) ? new TextAsset(Utf8(_data)) : (Object)Activator.CreateInstance(_type);
            _asset.name   = _name;
            return _asset;
        }
    }

    public class TextAsset : Object
    {
        internal TextAsset(string _text)
        {
            text = _text;
        }

        public string text { get; }
    }

    public class Sprite : Object { }

    public class AudioClip : Object { }

    public class Font : Object { }

    public static class Resources
    {
        public static T Load<T>(string _path) where T : Object
        {
            return (T)Load(_path, typeof(T));
        }

        // assets of the game live as <output>/Resources/<path>.json; art is a blank placeholder
        public static Object Load(string _path, Type _type)
        {
            string _name = _path.Substring(_path.LastIndexOf('/') + 1);
            string _file = Path.Combine(AppContext.BaseDirectory, "Resources", _path);
            string _json = File.Exists(_file + ".json") ? _file + ".json" : null;
            if (typeof(ScriptableObject).IsAssignableFrom(_type))
            {
                if (_json == null)
                    return null;
                string _text   = File.ReadAllText(_json);
                Object _object = ScriptableObject.CreateInstance(_type, _o => JsonUtility.Populate(_text, _o));
                _object.name   = _name;
                return _object;
            }
            return AssetBundle.Make(_type, _name, null);
        }
    }

    // no sound: the source only records what it was told
    public class AudioSource : Behaviour
    {
        bool paused;

        public bool      loop;
        public float     volume = 1f;
        public AudioClip clip;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            paused    = false;
        }

        public void Stop()
        {
            isPlaying = false;
            paused    = false;
        }

        public void Pause()
        {
            paused    = isPlaying;
            isPlaying = false;
        }

        public void UnPause()
        {
            isPlaying = isPlaying || paused;
            paused    = false;
        }
    }

    public class Camera : Behaviour
    {
        public Vector3 ScreenToWorldPoint(Vector3 _position)
        {
            // Uses a fixed 100 pixels per world unit and ignores the camera's position and
            // projection, unlike Unity.
            return new Vector3(_position.x / 100f, _position.y / 100f, _position.z);
        }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public int    sortingOrder;
    }
}
