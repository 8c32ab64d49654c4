// Part of the stand-in of the Unity engine: WWW, WWWForm and Caching over real HTTP (System.Net.Http).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    /// <summary>
    /// Requests go out as real HTTP through HttpClient. Each WWW starts a task that streams the
    /// body and keeps progress, and records a message on an exception or on a status of 400 or
    /// above. EngineHost can block a frame on the pending tasks. LoadFromCacheOrDownload stores a
    /// body under the SHA-256 of the url and version in the data folder, so a later call with both
    /// the same reads that file and sends no request.
    /// </summary>
    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string _name, string _value)
        {
            fields.Add(new KeyValuePair<string, string>(_name, _value));
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly List<Task> pending = new List<Task>();

        readonly string                  url;
        readonly Task                    task;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        byte[]                           data;
        float                            received;
        string                           failure;
        AssetBundle                      bundle;

        public WWW(string _url) : this(_url, null, null) { }
        public WWW(string _url, WWWForm _form) : this(_url, new FormUrlEncodedContent(_form.fields), null) { }
        public WWW(string _url, byte[] _post_data) : this(_url, Form(new ByteArrayContent(_post_data)), null) { }

        WWW(string _url, HttpContent _post, string _cache_file)
        {
            url = _url;
            if (_cache_file != null && File.Exists(_cache_file))
            {
                data = File.ReadAllBytes(_cache_file);
                task = Task.CompletedTask;
                return;
            }
            task = Run(_post, _cache_file);
            lock (pending)
                pending.Add(task);
        }

        static HttpContent Form(HttpContent _c)
        {
            _c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");
            return _c;
        }

        async Task Run(HttpContent _post, string _cache_file)
        {
            await Task.Yield();
            try
            {
                using var _client = new HttpClient();
                using var _req    = new HttpRequestMessage(_post == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = _post };
                using var _resp   = await _client.SendAsync(_req, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                long _len         = _resp.Content.Headers.ContentLength ?? 0;
                var _ms           = new MemoryStream();
                using (var _s = await _resp.Content.ReadAsStreamAsync(cancel.Token))
                {
                    byte[] _buf = new byte[65536];
                    int _n;
                    while ((_n = await _s.ReadAsync(_buf, cancel.Token)) > 0)
                    {
                        _ms.Write(_buf, 0, _n);
                        if (_len > 0)
                            received = Math.Min(0.99f, (float)_ms.Length / _len);
                    }
                }
                data = _ms.ToArray();
                if ((int)_resp.StatusCode >= 400)
                    failure = "HTTP " + (int)_resp.StatusCode;
                else if (_cache_file != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_cache_file));
                    string _part = _cache_file + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllBytes(_part, data);
                    File.Move(_part, _cache_file, true);
                }
            }
            catch (Exception _e)
            {
                failure = _e.Message;
            }
        }

        public static WWW LoadFromCacheOrDownload(string _url, int _version)
        {
            string _key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_url + "#" + _version)));
            return new WWW(_url, null, Path.Combine(Caching.Folder, _key));
        }

        // EngineHost: a frame waits up to _seconds of real time for the requests in flight
        internal static void WaitForPending(float _seconds)
        {
            Task[] _tasks;
            lock (pending)
            {
                pending.RemoveAll(_t => _t.IsCompleted);
                _tasks = pending.ToArray();
            }
            if (_tasks.Length > 0)
                Task.WaitAll(_tasks, TimeSpan.FromSeconds(_seconds));
        }

        public override bool keepWaiting => !isDone;
        public bool isDone => task.IsCompleted;
        public float progress => isDone ? 1f : received;
        public string error => isDone ? failure : null;
        public byte[] bytes => isDone && data != null ? data : Array.Empty<byte>();
        public string text => AssetBundle.Utf8(bytes);

        public AssetBundle assetBundle
        {
            get
            {
                if (bundle == null && isDone && failure == null)
                {
                    bundle = AssetBundle.LoadFromMemory(data);
                    if (bundle != null)
                        bundle.name = new Uri(url).Segments.Last();
                }
                return bundle;
            }
        }

        public void Dispose()
        {
            if (!isDone)
                cancel.Cancel();
            data   = null;
            bundle = null;
        }
    }

    public static class Caching
    {
        internal static string Folder => Path.Combine(EngineHost.DataFolder, "DownloadCache");

        /// <summary>
        /// This is always true here; in Unity the cache can report not ready while it is still
        /// starting.
        /// </summary>
        public static bool ready => true;

        public static bool ClearCache()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            return true;
        }
    }
}
