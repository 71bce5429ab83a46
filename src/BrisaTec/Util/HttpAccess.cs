/*
 * Sends HTTP requests through UnityWebRequest, running one coroutine per call on a hidden
 * GameObject that persists across scenes, and returns an error or an HttpResponseMessageBasic with
 * status, headers and body bytes. Request starts the coroutine and returns at once. DoRequest
 * builds the request, buffers any body into memory, waits for the send, gathers headers under
 * lowercase keys and invokes the callback from the coroutine. Instances come from CreateInstance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace BrisaTec.Util
{
    public class HttpAccessUnity : MonoBehaviour, IHttpAccess
    {
        
        public static HttpAccessUnity CreateInstance()
        {
            GameObject obj = new GameObject("HttpAccessUnity");
            DontDestroyOnLoad(obj);
            return obj.AddComponent<HttpAccessUnity>();
        }
        
        public void Dispose()
        {
            // Destroying the GameObject stops every coroutine on this component, so callbacks for
            // unfinished requests are never invoked.
            Object.Destroy(gameObject);
        }

        public void Request(
            string method,
            string url,
            Dictionary<string, IEnumerable<string>> headers,
            Stream body,
            Action<XResult<IHttpResponse>> callback)
        {
            StartCoroutine(DoRequest(method, url, headers, body, callback));
        }
        
        private IEnumerator DoRequest(
            string method,
            string url,
            Dictionary<string, IEnumerable<string>> headers,
            Stream body,
            Action<XResult<IHttpResponse>> callback)
        {
            UnityWebRequest webRequest = new UnityWebRequest(url, method);
            
            // Headers
            if (headers != null)
            {
                foreach (var kvp in headers)
                {
                    // Several values for one header are sent as one comma-joined value, e.g.
                    // Accept with "a" and "b" becomes "a,b".
                    webRequest.SetRequestHeader(kvp.Key, string.Join(",", kvp.Value));
                }
            }

            // Stream => Body
            UploadHandler uploadHandler = null;
            if (body != null)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // CopyTo reads from the stream's current position to its end, so a stream
                    // already partly read sends only the remainder.
                    body.CopyTo(ms);
                    uploadHandler = new UploadHandlerRaw(ms.ToArray());
                    uploadHandler.contentType = "application/octet-stream";
                }
            }

            try
            {
                using (DownloadHandlerBuffer downloadHandler = new DownloadHandlerBuffer())
                {
                    if (uploadHandler != null)
                    {
                        webRequest.uploadHandler = uploadHandler;
                    }
                    webRequest.downloadHandler = downloadHandler;

                    // Wait for request to finish
                    yield return webRequest.SendWebRequest();

                    // Check if error
                    if (webRequest.isNetworkError)
                    {
                        // Only network-level failures stop here; HTTP error statuses such as 404
                        // reach the caller as ordinary responses carrying that status code.
                        callback?.Invoke(XResult<IHttpResponse>.FromError("Network error"));
                        yield break;
                    }
                    // Get headers
                    Dictionary<string, IEnumerable<string>> responseHeaders = new();
                    foreach (var kvp in webRequest.GetResponseHeaders())
                    {
                        // Lowercasing lets callers look headers up without caring about case, e.g.
                        // Content-Type is stored as content-type.
                        string key = kvp.Key.ToLower();
                        if (!responseHeaders.TryGetValue(key, out IEnumerable<string> values))
                        {
                            // Each list is created here as a List<string>, which the cast below
                            // relies on when appending more values for the same key.
                            values = new List<string>();
                            responseHeaders[key] = values;
                        }
                        ((List<string>)values).Add(kvp.Value);
                    }
                    HttpResponseMessageBasic response = new(
                        (HttpStatusCode)webRequest.responseCode, 
                        responseHeaders,
                        downloadHandler.data);
                    callback?.Invoke(XResult.FromResult<IHttpResponse>(response));
                }
            }
            finally
            {
                // Runs when the coroutine body exits, including the early break after a network
                // error, releasing the upload handler built outside the try.
                SafeDispose.Dispose(ref uploadHandler);
            }
        }
    }

    class HttpResponseMessageBasic : IHttpResponse
    {
        public HttpResponseMessageBasic(
            HttpStatusCode statusCode,
            Dictionary<string, IEnumerable<string>> headers,
            byte[] content
        )
        {
            StatusCode = statusCode;
            Headers = headers;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; set; }
        public Dictionary<string, IEnumerable<string>> Headers { get; set; } = new();
        public byte[] Content { get; set; }
    }
}
