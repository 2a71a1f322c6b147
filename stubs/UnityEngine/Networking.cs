// Stand-in for UnityEngine.Networking: UnityWebRequest reads file:// URLs and plain paths from disk and fetches
// http(s) with HttpClient; UNITY_URL_MAP ("prefix=replacement;...") rewrites URL prefixes. Download handlers for
// bytes/text, files, textures (PNG/JPEG) and audio clips (MPEG needs MP3 bytes).
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public partial class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        public override float progress => isDone ? 1f : webRequest?.downloadProgress ?? 0f;
    }

    public partial class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_http = new HttpClient();
        readonly CancellationTokenSource m_cts = new CancellationTokenSource();
        UnityWebRequestAsyncOperation m_op;

        internal UnityWebRequest(string url, DownloadHandler downloadHandler) { this.url = url; this.downloadHandler = downloadHandler; }

        public string url { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress { get; private set; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, new DownloadHandlerBuffer());

        internal static string MapUrl(string url)
        {
            var map = Environment.GetEnvironmentVariable("UNITY_URL_MAP");
            if (string.IsNullOrEmpty(map) || url == null) return url;
            foreach (var pair in map.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                if (i > 0 && url.StartsWith(pair.Substring(0, i), StringComparison.Ordinal))
                    return pair.Substring(i + 1) + url.Substring(i);
            }
            return url;
        }

        // The operation always completes; failures show in result/error, never as an exception.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            m_op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(Run);
            return m_op;
        }

        async Task Run()
        {
            var handler = downloadHandler;
            try
            {
                var u = MapUrl(url);
                if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    await RunHttp(u, handler);
                else
                {
                    var path = u.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? u.Substring(7) : u;
                    if (!File.Exists(path) && path.Contains('%')) path = Uri.UnescapeDataString(path);
                    if (!File.Exists(path)) Fail(Result.ConnectionError, "Cannot connect to destination host", 0);
                    else
                    {
                        var bytes = await File.ReadAllBytesAsync(path, m_cts.Token);
                        handler?.Receive(bytes, bytes.Length);
                        responseCode = 200;
                    }
                }
            }
            catch (OperationCanceledException) { Fail(Result.ConnectionError, "Request aborted", responseCode); }
            catch (HttpRequestException) { Fail(Result.ConnectionError, "Cannot connect to destination host", 0); }
            catch (Exception e) { Fail(Result.ConnectionError, e.Message, responseCode); }

            if (handler != null)
            {
                var err = handler.Complete(result == Result.InProgress, m_cts.IsCancellationRequested);
                if (err != null && result == Result.InProgress) Fail(Result.DataProcessingError, err, responseCode);
            }
            if (result == Result.InProgress) result = Result.Success;
            downloadProgress = 1f;
            isDone = true;
            m_op.Finish();
        }

        async Task RunHttp(string u, DownloadHandler handler)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, u);
            var ct = m_cts.Token;
            using var resp = await s_http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            responseCode = (long)resp.StatusCode;
            long total = resp.Content.Headers.ContentLength ?? 0, got = 0;
            using var s = await resp.Content.ReadAsStreamAsync(ct);
            var buf = new byte[81920];
            int n;
            while ((n = await s.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                handler?.Receive(buf, n);
                got += n;
                if (total > 0) downloadProgress = Math.Min(1f, (float)got / total);
            }
            if (responseCode >= 400) Fail(Result.ProtocolError, $"HTTP/1.1 {responseCode} {resp.ReasonPhrase}", responseCode);
        }

        void Fail(Result r, string message, long code)
        {
            if (result != Result.InProgress) return;
            result = r; error = message; responseCode = code;
        }

        public void Abort() => m_cts.Cancel();

        public void Dispose()
        {
            if (!isDone) m_cts.Cancel();
            downloadHandler?.Dispose();
        }
    }

    public partial class DownloadHandler : IDisposable
    {
        protected readonly MemoryStream m_buffer = new MemoryStream();
        public bool isDone { get; private set; }
        public string error { get; private set; }
        public virtual byte[] data => m_buffer.ToArray();
        public virtual string text
        {
            get
            {
                var b = data;
                if (b == null) return null;
                int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(b, skip, b.Length - skip);
            }
        }
        internal virtual void Receive(byte[] buf, int len) => m_buffer.Write(buf, 0, len);
        // Returns an error text when the received bytes cannot be turned into the handler's content.
        internal string Complete(bool ok, bool aborted)
        {
            isDone = true;
            error = Finish(ok, aborted);
            return error;
        }
        protected virtual string Finish(bool ok, bool aborted) => null;
        public virtual void Dispose() { }
    }

    public partial class DownloadHandlerBuffer : DownloadHandler { }

    public partial class DownloadHandlerFile : DownloadHandler
    {
        readonly string m_path;
        FileStream m_file;
        public bool removeFileOnAbort { get; set; }
        public DownloadHandlerFile(string path) { m_path = path; }
        public override byte[] data => null;
        internal override void Receive(byte[] buf, int len)
        {
            if (m_file == null)
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(m_path));
                Directory.CreateDirectory(dir);
                m_file = new FileStream(m_path, FileMode.Create, FileAccess.Write);
            }
            m_file.Write(buf, 0, len);
        }
        protected override string Finish(bool ok, bool aborted)
        {
            if (m_file == null && ok) Receive(new byte[0], 0);
            m_file?.Dispose();
            m_file = null;
            if (aborted && removeFileOnAbort && File.Exists(m_path)) File.Delete(m_path);
            return null;
        }
        public override void Dispose() { m_file?.Dispose(); m_file = null; }
    }

    public partial class DownloadHandlerTexture : DownloadHandler
    {
        public DownloadHandlerTexture() { }
        public Texture2D texture { get; private set; }
        protected override string Finish(bool ok, bool aborted)
        {
            if (!ok) return null;
            var t = new Texture2D(2, 2);
            if (!t.LoadImage(m_buffer.ToArray())) return "Failed to decode texture: not a PNG or JPEG image";
            texture = t;
            return null;
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string m_url;
        readonly AudioType m_type;
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_url = url; m_type = audioType; }
        public AudioClip audioClip { get; private set; }
        protected override string Finish(bool ok, bool aborted)
        {
            if (!ok) return null;
            var b = m_buffer.ToArray();
            if (!Decodable(b, m_type)) return $"Error: Cannot create FMOD::Sound instance for clip \"{m_url}\" (FMOD error: Unsupported file or audio format.)";
            audioClip = new AudioClip { m_data = b, type = m_type, name = Path.GetFileNameWithoutExtension(m_url) };
            return null;
        }
        /// <summary>
        /// This stub checks only the leading bytes, and any other audio type passes as long as it
        /// is not empty. Unity passes the data to FMOD, which can still reject a file whose header
        /// looks right.
        /// </summary>
        static bool Decodable(byte[] b, AudioType t)
        {
            bool Tag(string s) => b.Length >= s.Length && Encoding.ASCII.GetString(b, 0, s.Length) == s;
            switch (t)
            {
                case AudioType.MPEG: return Tag("ID3") || b.Length >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0;
                case AudioType.WAV: return Tag("RIFF") && b.Length >= 12 && Encoding.ASCII.GetString(b, 8, 4) == "WAVE";
                case AudioType.OGGVORBIS: return Tag("OggS");
                default: return b.Length > 0;
            }
        }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public static partial class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) =>
            new UnityWebRequest(uri, new DownloadHandlerTexture());
    }

    public static partial class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip(uri, audioType));
    }
}
