// Stand-in for the Unity engine: UnityWebRequest does real HTTP through HttpClient; plain file paths and file:// URLs
// are read from disk. SendWebRequest returns an operation that completes in a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public abstract class DownloadHandler : IDisposable
    {
        internal byte[] m_Data = Array.Empty<byte>();
        internal bool m_Done;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        public bool isDone => m_Done;
        public string error { get; internal set; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www?.downloadHandler?.text;
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string m_Path;
        public DownloadHandlerFile(string path) { m_Path = path; }
        internal void Save() { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_Path))); File.WriteAllBytes(m_Path, m_Data); }
        /// <summary>
        /// removeFileOnAbort is stored but never read, and Save runs only after a successful
        /// finish, so no file exists mid-download; Unity's DownloadHandlerFile writes to disk as
        /// data arrives.
        /// </summary>
        public bool removeFileOnAbort { get; set; }
    }


    public abstract class UploadHandler : IDisposable
    {
        internal byte[] m_Data;
        public byte[] data => m_Data;
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data ?? Array.Empty<byte>(); }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        public const string kHttpVerbGET = "GET", kHttpVerbHEAD = "HEAD", kHttpVerbPOST = "POST", kHttpVerbPUT = "PUT", kHttpVerbCREATE = "CREATE", kHttpVerbDELETE = "DELETE";

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource m_Cancel;
        private volatile bool m_Finished;
        private UnityWebRequestAsyncOperation m_Operation;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(Uri uri) { url = uri?.ToString(); }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value?.ToString(); }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        /// <summary>
        /// redirectLimit is kept but never passed to HttpClient, which follows redirects under its
        /// own limit; Unity stops following redirects past this count.
        /// </summary>
        public int redirectLimit { get; set; } = 32;
        /// <summary>
        /// useHttpContinue and chunkedTransfer are only stored and SendAsync never reads them,
        /// while Unity sends an Expect: 100-continue header when useHttpContinue is on.
        /// </summary>
        public bool useHttpContinue { get; set; } = true;
        public bool chunkedTransfer { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public bool isDone => m_Finished;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        /// <summary>
        /// Progress is only ever 0 or 1 in this stub; Unity reports intermediate values as bytes
        /// move.
        /// </summary>
        public float downloadProgress => m_Finished ? 1f : 0f;
        public float uploadProgress => m_Finished ? 1f : 0f;
        public ulong downloadedBytes => (ulong)(downloadHandler?.m_Data?.Length ?? 0);
        public ulong uploadedBytes => (ulong)(uploadHandler?.m_Data?.Length ?? 0);

        public void SetRequestHeader(string name, string value) => m_Headers[name] = value;
        public string GetRequestHeader(string name) => m_Headers.TryGetValue(name, out var v) ? v : null;
        public string GetResponseHeader(string name) => m_ResponseHeaders.TryGetValue(name, out var v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => new Dictionary<string, string>(m_ResponseHeaders);

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        public static UnityWebRequest Get(Uri uri) => Get(uri.ToString());
        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri, kHttpVerbDELETE);
        public static UnityWebRequest Head(string uri) => new UnityWebRequest(uri, kHttpVerbHEAD);
        public static UnityWebRequest Put(string uri, byte[] bodyData) => new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        public static UnityWebRequest Put(string uri, string bodyData) => Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        public static UnityWebRequest Post(string uri, string postData, string contentType)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = contentType });
            return r;
        }
        public static UnityWebRequest Post(string uri, string postData)
        {
            var r = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(EscapeForm(postData))) { contentType = "application/x-www-form-urlencoded" });
            return r;
        }
        public static UnityWebRequest Post(string uri, Dictionary<string, string> formFields)
        {
            var sb = new StringBuilder();
            foreach (var kv in formFields) { if (sb.Length > 0) sb.Append('&'); sb.Append(EscapeURL(kv.Key)).Append('=').Append(EscapeURL(kv.Value)); }
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), new UploadHandlerRaw(Encoding.UTF8.GetBytes(sb.ToString())) { contentType = "application/x-www-form-urlencoded" });
        }
        /// <summary>
        /// EscapeForm passes the text through unchanged (null becomes empty), so Post(uri,
        /// postData) sends the body as given, whereas Unity URL-encodes that form data first.
        /// </summary>
        private static string EscapeForm(string s) => s ?? "";

        /// <summary>Escapes like the engine: form encoding, spaces as '+'.</summary>
        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            return Uri.EscapeDataString(s).Replace("%20", "+");
        }
        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call returns the first operation here; Unity throws when a request is sent
            // twice.
            if (m_Operation != null) return m_Operation;
            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            int startFrame = Time.frameCount;
            m_Operation.m_Check = () => m_Finished && Time.frameCount > startFrame;
            if (downloadHandler == null && method != kHttpVerbHEAD) { }
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            string target = url ?? "";
            if (IsFile(target, out string path)) ReadFile(path);
            else Task.Run(() => SendAsync(target));
            return m_Operation;
        }

        private static bool IsFile(string target, out string path)
        {
            path = null;
            if (target.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                path = Uri.TryCreate(target, UriKind.Absolute, out var u) ? u.LocalPath : target.Substring(7);
                return true;
            }
            if (target.Contains("://")) return false;
            path = target;
            return true;
        }

        private void ReadFile(string path)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                responseCode = 200;
                Finish(bytes, null, Result.Success);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is NotSupportedException)
            {
                responseCode = 0;
                Finish(null, "Cannot connect to destination host", Result.ConnectionError);
            }
        }

        private async Task SendAsync(string target)
        {
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), target);
                string contentType = null;
                foreach (var kv in m_Headers)
                {
                    if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) { contentType = kv.Value; continue; }
                    msg.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.m_Data ?? Array.Empty<byte>());
                    var ct = contentType ?? uploadHandler.contentType ?? "application/octet-stream";
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                using var resp = await s_Client.SendAsync(msg, m_Cancel.Token).ConfigureAwait(false);
                var bytes = await resp.Content.ReadAsByteArrayAsync(m_Cancel.Token).ConfigureAwait(false);
                foreach (var h in resp.Headers) m_ResponseHeaders[h.Key] = string.Join(", ", h.Value);
                foreach (var h in resp.Content.Headers) m_ResponseHeaders[h.Key] = string.Join(", ", h.Value);
                responseCode = (long)resp.StatusCode;
                if ((int)resp.StatusCode >= 400) Finish(bytes, $"HTTP/1.1 {(int)resp.StatusCode} {resp.ReasonPhrase}", Result.ProtocolError);
                else Finish(bytes, null, Result.Success);
            }
            catch (OperationCanceledException)
            {
                Finish(null, m_Aborted ? "Request aborted" : "Request timeout", Result.ConnectionError);
            }
            catch (HttpRequestException e)
            {
                Finish(null, e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound ? "Cannot resolve destination host" : "Cannot connect to destination host", Result.ConnectionError);
            }
            catch (Exception e)
            {
                Finish(null, e.Message, Result.ConnectionError);
            }
        }

        private volatile bool m_Aborted;
        private void Finish(byte[] data, string err, Result res)
        {
            if (m_Finished) return;
            if (downloadHandler != null)
            {
                downloadHandler.m_Data = data ?? Array.Empty<byte>();
                downloadHandler.m_Done = true;
                if (downloadHandler is DownloadHandlerFile f && res == Result.Success) f.Save();
            }
            error = err;
            result = res;
            m_Finished = true;
        }

        public void Abort()
        {
            if (m_Finished) return;
            m_Aborted = true;
            m_Cancel?.Cancel();
            Finish(null, "Request aborted", Result.ConnectionError);
        }

        public void Dispose()
        {
            if (!m_Finished) { m_Aborted = true; m_Cancel?.Cancel(); }
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
