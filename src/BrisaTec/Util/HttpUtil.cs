using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace BrisaTec.Util
{
    public static class HttpUtil
    {
        /// <summary>Appends "key=value" to a URL query, preceded by '&amp;' unless sb is empty; both parts escaped.</summary>
        public static void AppendUrlKeyValue(StringBuilder sb, string key, string value)
        {
            if (sb.Length > 0)
            {
                sb.Append('&');
            }
            sb.Append(Uri.EscapeDataString(key ?? string.Empty));
            sb.Append('=');
            sb.Append(Uri.EscapeDataString(value ?? string.Empty));
        }

        /// <summary>Appends "key=value" to an application/x-www-form-urlencoded body (spaces become '+').</summary>
        public static void AppendFormKeyValue(StringBuilder sb, string key, string value)
        {
            if (sb.Length > 0)
            {
                sb.Append('&');
            }
            sb.Append(WebUtility.UrlEncode(key ?? string.Empty));
            sb.Append('=');
            sb.Append(WebUtility.UrlEncode(value ?? string.Empty));
        }

        /// <summary>Joins a base URL and a path with exactly one '/' between them.</summary>
        public static string JoinPath(string basePath, string path)
        {
            if (string.IsNullOrEmpty(basePath))
            {
                return path ?? string.Empty;
            }
            if (string.IsNullOrEmpty(path))
            {
                return basePath;
            }
            return basePath.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        /// <summary>Adds "https://" to a URL that has no http or https scheme.</summary>
        public static string PrefixWithHttpOrHttpsIfMissing(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }
            if (url.StartsWith("//", StringComparison.Ordinal))
            {
                return "https:" + url;
            }
            return "https://" + url;
        }

        /// <summary>Parses an HTTP date (e.g. a Last-Modified header) into UTC.</summary>
        public static bool TryParseLastModified(string header, out DateTime lastModifiedUtc)
        {
            lastModifiedUtc = DateTime.MinValue;
            if (string.IsNullOrWhiteSpace(header))
            {
                return false;
            }
            DateTimeOffset parsed;
            string[] formats = { "r", "dddd, dd-MMM-yy HH:mm:ss 'GMT'", "ddd MMM d HH:mm:ss yyyy" };
            if (DateTimeOffset.TryParseExact(header.Trim(), formats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out parsed)
                || DateTimeOffset.TryParse(header.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out parsed))
            {
                lastModifiedUtc = parsed.UtcDateTime;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies source into destination in the background, closes source, then calls onComplete
        /// (on a worker thread), also after a failed copy.
        /// </summary>
        public static void CopyToStreamAsync(Stream source, Stream destination, Action onComplete)
        {
            source.CopyToAsync(destination).ContinueWith(task =>
            {
                if (task.IsFaulted)
                {
                    XDebug.LogWarning("Stream copy failed: {0}", task.Exception.GetBaseException().Message);
                }
                source.Dispose();
                if (onComplete != null)
                {
                    onComplete();
                }
            }, TaskScheduler.Default);
        }
    }
}
