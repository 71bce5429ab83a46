using System;

namespace BrisaTec.Util
{
    public static class Network
    {
        /// <summary>
        /// Puts serverAddress into urlTemplate ({0}). The template's scheme is the game's own name
        /// for the connection: one ending in "secure" becomes "wss", any other non-WebSocket scheme
        /// "ws". An address that already is a URL ("ws://host:port/path") is returned as it is.
        /// </summary>
        public static string GetServerUrl(string urlTemplate, string serverAddress)
        {
            if (string.IsNullOrEmpty(serverAddress))
            {
                return null;
            }
            if (serverAddress.Contains("://"))
            {
                return serverAddress;
            }
            string url = string.Format(urlTemplate, serverAddress);
            int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd <= 0)
            {
                return url;
            }
            string scheme = url.Substring(0, schemeEnd).ToLowerInvariant();
            if (scheme == "ws" || scheme == "wss")
            {
                return url;
            }
            bool secure = scheme.EndsWith("secure", StringComparison.Ordinal) || scheme == "https";
            return (secure ? "wss" : "ws") + url.Substring(schemeEnd);
        }
    }
}
