// Stand-in for UnityEngine.Networking.UnityWebRequest and its async operation (Unity engine API): real HTTP through System.Net.Http.HttpClient on a worker task;
// file:// URLs and absolute local paths are read from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }

        internal void Progress(float value) { SetProgress(value); }

        internal void Done() { MarkDone(); }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        private static readonly HttpClient s_Client = createClient();

        private readonly object m_Lock = new object();
        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> m_ResponseHeaders;
        private string m_Url;
        private string m_Method = kHttpVerbGET;
        private DownloadHandler m_DownloadHandler;
        private UploadHandler m_UploadHandler;
        private CancellationTokenSource m_Cancel;
        private UnityWebRequestAsyncOperation m_Operation;
        private volatile bool m_Sent;
        private volatile bool m_Done;
        private int m_Finished;
        private bool m_Disposed;
        private volatile bool m_Aborted;
        private Result m_Result = Result.InProgress;
        private string m_Error;
        private long m_ResponseCode;
        private long m_DownloadedBytes;
        private long m_ExpectedBytes = -1;
        private float m_UploadProgress;

        public UnityWebRequest()
        {
            disposeDownloadHandlerOnDispose = true;
            disposeUploadHandlerOnDispose = true;
        }

        public UnityWebRequest(string url) : this()
        {
            this.url = url;
        }

        public UnityWebRequest(Uri uri) : this()
        {
            this.uri = uri;
        }

        public UnityWebRequest(string url, string method) : this(url)
        {
            this.method = method;
        }

        public UnityWebRequest(Uri uri, string method) : this(uri)
        {
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler) : this(url, method)
        {
            m_DownloadHandler = downloadHandler;
            m_UploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Head(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbHEAD);
        }

        public bool disposeDownloadHandlerOnDispose { get; set; }
        public bool disposeUploadHandlerOnDispose { get; set; }

        public string url
        {
            get { return m_Url; }
            set
            {
                checkNotSent();
                m_Url = value;
            }
        }

        public Uri uri
        {
            get
            {
                Uri u;
                return Uri.TryCreate(m_Url ?? string.Empty, UriKind.RelativeOrAbsolute, out u) ? u : null;
            }
            set
            {
                checkNotSent();
                m_Url = value != null ? (value.IsAbsoluteUri ? value.AbsoluteUri : value.OriginalString) : null;
            }
        }

        public string method
        {
            get { return m_Method; }
            set
            {
                checkNotSent();
                if (string.IsNullOrEmpty(value)) throw new ArgumentException("Cannot set a UnityWebRequest's method to an empty or null string");
                m_Method = value.ToUpperInvariant();
            }
        }

        public DownloadHandler downloadHandler
        {
            get { return m_DownloadHandler; }
            set
            {
                checkNotSent();
                m_DownloadHandler = value;
            }
        }

        public UploadHandler uploadHandler
        {
            get { return m_UploadHandler; }
            set
            {
                checkNotSent();
                m_UploadHandler = value;
            }
        }

        // Seconds; 0 waits without limit.
        public int timeout { get; set; }

        public bool chunkedTransfer { get; set; }

        /// <summary>
        /// Setting this has no effect in this stub: the shared client built in createClient always
        /// follows up to 32 redirects. Unity honours the value, and 0 turns redirects off there.
        /// </summary>
        public int redirectLimit { get; set; } = 32;

        public bool isDone => m_Done;

        public bool isModifiable => !m_Sent;

        public Result result
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Result;
                }
            }
        }

        public bool isNetworkError
        {
            get
            {
                var r = result;
                return r == Result.ConnectionError || r == Result.DataProcessingError;
            }
        }

        public bool isHttpError => result == Result.ProtocolError;

        public string error
        {
            get
            {
                lock (m_Lock)
                {
                    return m_Error;
                }
            }
        }

        public long responseCode
        {
            get
            {
                lock (m_Lock)
                {
                    return m_ResponseCode;
                }
            }
        }

        public ulong downloadedBytes => (ulong)Math.Max(0L, Interlocked.Read(ref m_DownloadedBytes));

        /// <summary>
        /// All or nothing in this stub: the count stays 0 until response headers arrive or a local
        /// file is read, then it jumps to the whole payload length. Unity counts bytes as they are
        /// sent.
        /// </summary>
        public ulong uploadedBytes => m_UploadProgress >= 1f && m_UploadHandler != null && m_UploadHandler.data != null ? (ulong)m_UploadHandler.data.Length : 0ul;

        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                if (!m_Sent) return 0f;
                long expected = Interlocked.Read(ref m_ExpectedBytes);
                long got = Interlocked.Read(ref m_DownloadedBytes);
                if (expected > 0) return Mathf.Clamp01((float)got / expected);
                return got > 0 ? 0.5f : 0f;
            }
        }

        public float uploadProgress => m_Done ? 1f : m_UploadProgress;

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            if (value == null) throw new ArgumentException("Cannot set a Request header with a null");
            checkNotSent();
            // This stub accepts any header name, whereas Unity throws for headers it sets itself,
            // such as Content-Length or Host. Here a name that HttpRequestMessage rejects as a
            // request header is moved to the content headers in sendHttp, and only when a body
            // exists.
            m_RequestHeaders[name] = value;
        }

        public string GetRequestHeader(string name)
        {
            string v;
            return name != null && m_RequestHeaders.TryGetValue(name, out v) ? v : null;
        }

        public string GetResponseHeader(string name)
        {
            lock (m_Lock)
            {
                string v;
                return m_ResponseHeaders != null && name != null && m_ResponseHeaders.TryGetValue(name, out v) ? v : null;
            }
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            lock (m_Lock)
            {
                return m_ResponseHeaders != null ? new Dictionary<string, string>(m_ResponseHeaders, StringComparer.OrdinalIgnoreCase) : null;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Disposed) throw new ObjectDisposedException(nameof(UnityWebRequest));
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; its state cannot be changed");
            m_Sent = true;

            m_Operation = new UnityWebRequestAsyncOperation { webRequest = this };
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));

            var token = m_Cancel.Token;
            Task.Run(() => run(token));
            return m_Operation;
        }

        public void Abort()
        {
            if (m_Done || !m_Sent) return;
            m_Aborted = true;
            try
            {
                m_Cancel?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            if (m_Disposed) return;
            m_Disposed = true;
            Abort();
            if (disposeDownloadHandlerOnDispose) m_DownloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) m_UploadHandler?.Dispose();
        }

        private void checkNotSent()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent and its state cannot be changed");
        }

        private async Task run(CancellationToken token)
        {
            try
            {
                string target = m_Url ?? string.Empty;
                string localPath = toLocalPath(target);
                if (localPath != null)
                {
                    readLocal(localPath);
                }
                else
                {
                    await sendHttp(target, token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                finish(Result.ConnectionError, m_Aborted ? "Request aborted" : "Request timeout", 0);
            }
            catch (HttpRequestException e)
            {
                finish(Result.ConnectionError, describe(e), 0);
            }
            catch (Exception e)
            {
                finish(Result.ConnectionError, e.Message, 0);
            }
        }

        // A file:// URL or an absolute local path names a file; anything else goes over HTTP.
        private static string toLocalPath(string target)
        {
            Uri u;
            if (target.StartsWith("file:", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(target, UriKind.Absolute, out u))
            {
                return u.LocalPath;
            }
            if (!target.Contains("://") && Path.IsPathRooted(target))
            {
                return target;
            }
            return null;
        }

        private void readLocal(string path)
        {
            m_UploadProgress = 1f;
            if (!File.Exists(path))
            {
                finish(Result.ConnectionError, "Cannot connect to destination host", 0);
                return;
            }
            byte[] body = m_Method == kHttpVerbHEAD ? new byte[0] : File.ReadAllBytes(path);
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers["Content-Length"] = new FileInfo(path).Length.ToString();
            headers["Last-Modified"] = File.GetLastWriteTimeUtc(path).ToString("R");
            lock (m_Lock)
            {
                m_ResponseHeaders = headers;
            }
            Interlocked.Exchange(ref m_DownloadedBytes, body.Length);
            m_DownloadHandler?.Receive(body, null);
            finish(Result.Success, null, 200);
        }

        private async Task sendHttp(string target, CancellationToken token)
        {
            if (!target.Contains("://")) target = "http://" + target;
            Uri requestUri;
            if (!Uri.TryCreate(target, UriKind.Absolute, out requestUri) ||
                (requestUri.Scheme != Uri.UriSchemeHttp && requestUri.Scheme != Uri.UriSchemeHttps))
            {
                finish(Result.ConnectionError, "Cannot resolve destination host", 0);
                return;
            }

            using (var request = new HttpRequestMessage(new HttpMethod(m_Method), requestUri))
            {
                byte[] payload = m_UploadHandler != null ? m_UploadHandler.data : null;
                if (payload != null)
                {
                    var content = new ByteArrayContent(payload);
                    string contentType;
                    if (!m_RequestHeaders.TryGetValue("Content-Type", out contentType)) contentType = m_UploadHandler.contentType;
                    MediaTypeHeaderValue mt;
                    if (MediaTypeHeaderValue.TryParse(contentType, out mt)) content.Headers.ContentType = mt;
                    else content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    request.Content = content;
                }
                foreach (var kv in m_RequestHeaders)
                {
                    if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!request.Headers.TryAddWithoutValidation(kv.Key, kv.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(kv.Key);
                        request.Content.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                }
                if (chunkedTransfer && request.Content != null) request.Headers.TransferEncodingChunked = true;

                using (var response = await s_Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    m_UploadProgress = 1f;
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) headers[h.Key] = string.Join(", ", h.Value);
                    long code = (long)response.StatusCode;
                    lock (m_Lock)
                    {
                        m_ResponseHeaders = headers;
                        m_ResponseCode = code;
                    }
                    long? length = response.Content.Headers.ContentLength;
                    Interlocked.Exchange(ref m_ExpectedBytes, length.HasValue ? length.Value : -1);

                    byte[] body;
                    using (var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    using (var buffer = new MemoryStream())
                    {
                        var chunk = new byte[16384];
                        int n;
                        while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false)) > 0)
                        {
                            buffer.Write(chunk, 0, n);
                            Interlocked.Add(ref m_DownloadedBytes, n);
                            m_Operation.Progress(downloadProgress);
                        }
                        body = buffer.ToArray();
                    }

                    string mediaType = response.Content.Headers.ContentType != null ? response.Content.Headers.ContentType.ToString() : null;
                    m_DownloadHandler?.Receive(body, mediaType);

                    if (code >= 400)
                    {
                        string reason = response.ReasonPhrase;
                        if (string.IsNullOrEmpty(reason)) reason = ((HttpStatusCode)code).ToString();
                        finish(Result.ProtocolError, "HTTP/" + response.Version.ToString(2) + " " + code + " " + reason, code);
                    }
                    else
                    {
                        finish(Result.Success, null, code);
                    }
                }
            }
        }

        private void finish(Result r, string err, long code)
        {
            if (Interlocked.Exchange(ref m_Finished, 1) != 0) return;
            lock (m_Lock)
            {
                m_Result = r;
                m_Error = err;
                if (r == Result.Success || r == Result.ProtocolError) m_ResponseCode = code;
            }
            // No path in this stub produces DataProcessingError: a bad image or bundle only shows
            // up when texture or assetBundle is read. Unity reports DataProcessingError when a
            // download handler fails to process the received data.
            if (r == Result.ConnectionError || r == Result.DataProcessingError)
            {
                m_DownloadHandler?.Fail(err);
            }
            m_Done = true;
            m_Operation.Done();
        }

        private static string describe(HttpRequestException e)
        {
            var socket = e.InnerException as SocketException;
            if (socket != null && (socket.SocketErrorCode == SocketError.HostNotFound || socket.SocketErrorCode == SocketError.NoData || socket.SocketErrorCode == SocketError.TryAgain))
            {
                return "Cannot resolve destination host";
            }
            if (e.InnerException is System.Security.Authentication.AuthenticationException)
            {
                return "Unable to complete SSL connection";
            }
            return "Cannot connect to destination host";
        }

        private static HttpClient createClient()
        {
            var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 32,
                UseCookies = false,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri)
        {
            return GetTexture(uri, false);
        }

        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri)
        {
            return GetAssetBundle(uri, 0u);
        }

        public static UnityWebRequest GetAssetBundle(string uri, uint crc)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
        }

        public static UnityWebRequest GetAssetBundle(string uri, Hash128 hash, uint crc)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, hash, crc), null);
        }
    }
}
