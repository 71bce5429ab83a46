// Stand-in for UnityEngine.Networking's download and upload handlers (Unity engine API): they hold the bytes sent and received by UnityWebRequest.
using System;
using System.Text;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        private readonly object m_Lock = new object();
        private byte[] m_Data;
        private string m_ContentType;
        private volatile bool m_IsDone;

        public bool isDone => m_IsDone;

        public string error { get; internal set; }

        public byte[] data => GetData();

        public string text => GetText();

        protected virtual byte[] GetData()
        {
            lock (m_Lock)
            {
                return m_Data;
            }
        }

        protected virtual string GetText()
        {
            var bytes = GetData();
            if (bytes == null) return null;
            return decode(bytes, contentType);
        }

        internal string contentType
        {
            get
            {
                lock (m_Lock)
                {
                    return m_ContentType;
                }
            }
        }

        // Called from the request's worker thread when the body has been read.
        internal virtual void Receive(byte[] body, string responseContentType)
        {
            lock (m_Lock)
            {
                m_Data = body;
                m_ContentType = responseContentType;
            }
            m_IsDone = true;
        }

        internal void Fail(string message)
        {
            error = message;
            m_IsDone = true;
        }

        public virtual void Dispose()
        {
        }

        private static string decode(byte[] bytes, string contentType)
        {
            Encoding enc = Encoding.UTF8;
            if (!string.IsNullOrEmpty(contentType))
            {
                int i = contentType.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                {
                    string cs = contentType.Substring(i + 8).Trim().Trim('"');
                    int end = cs.IndexOf(';');
                    if (end >= 0) cs = cs.Substring(0, end).Trim();
                    try
                    {
                        enc = Encoding.GetEncoding(cs);
                    }
                    catch (ArgumentException)
                    {
                        enc = Encoding.UTF8;
                    }
                }
            }
            return enc.GetString(bytes);
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www)
        {
            var h = www != null ? www.downloadHandler as DownloadHandlerBuffer : null;
            if (h == null) throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerBuffer.");
            return h.text;
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private readonly bool m_Readable;
        private Texture2D m_Texture;

        public DownloadHandlerTexture() : this(true)
        {
        }

        public DownloadHandlerTexture(bool readable)
        {
            m_Readable = readable;
        }

        // Made from the downloaded image on first access (its size is read from the image header).
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null)
                {
                    var bytes = data;
                    if (bytes == null) return null;
                    var tex = new Texture2D(2, 2);
                    tex.LoadImage(bytes, !m_Readable);
                    m_Texture = tex;
                }
                return m_Texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            var h = www != null ? www.downloadHandler as DownloadHandlerTexture : null;
            if (h == null) throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerTexture.");
            return h.texture;
        }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        private readonly string m_Url;
        private AssetBundle m_Bundle;
        private bool m_Tried;

        /// <summary>
        /// The crc is ignored in this stub, so a bundle is never checked against it, whereas Unity
        /// fails the download when a nonzero CRC does not match.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, uint crc)
        {
            m_Url = url;
        }

        /// <summary>
        /// The hash and crc are both ignored here, so nothing is cached or checked, whereas Unity
        /// uses the hash to keep and reuse the bundle in its cache.
        /// </summary>
        public DownloadHandlerAssetBundle(string url, Hash128 hash, uint crc)
        {
            m_Url = url;
        }

        // Made from the downloaded (JSON) bundle on first access; null when the data is no bundle.
        public AssetBundle assetBundle
        {
            get
            {
                if (!m_Tried && isDone)
                {
                    m_Tried = true;
                    var bytes = base.GetData();
                    if (bytes != null)
                    {
                        string bundleName = m_Url;
                        try
                        {
                            bundleName = System.IO.Path.GetFileName(new Uri(m_Url, UriKind.RelativeOrAbsolute).IsAbsoluteUri ? new Uri(m_Url).AbsolutePath : m_Url);
                        }
                        catch (UriFormatException)
                        {
                        }
                        m_Bundle = AssetBundle.LoadFromBytes(bytes, bundleName);
                    }
                }
                return m_Bundle;
            }
        }

        // As in Unity, the raw bytes of an asset bundle download are not accessible.
        protected override byte[] GetData()
        {
            throw new NotSupportedException("Raw data access is not supported for asset bundles");
        }

        protected override string GetText()
        {
            throw new NotSupportedException("String access is not supported for asset bundles");
        }

        public static AssetBundle GetContent(UnityWebRequest www)
        {
            var h = www != null ? www.downloadHandler as DownloadHandlerAssetBundle : null;
            if (h == null) throw new InvalidOperationException("The UnityWebRequest has no DownloadHandlerAssetBundle.");
            return h.assetBundle;
        }
    }

    public class UploadHandler : IDisposable
    {
        private string m_ContentType;

        public byte[] data { get; protected set; }

        public string contentType
        {
            get { return m_ContentType ?? "application/octet-stream"; }
            set { m_ContentType = value; }
        }

        internal bool contentTypeSet => m_ContentType != null;

        public float progress { get; internal set; }

        public virtual void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }
}
