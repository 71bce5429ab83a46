/*
 * Performs a request with HttpWebRequest's begin/end asynchronous pattern and reports every
 * outcome through the callback, which runs on a background thread, not Unity's main thread.
 * Request supports only bare requests without headers or body. OnResponse reads the response
 * stream into memory and wraps it with its status code but no headers. Error statuses that arrive
 * inside a WebException are routed through OnResponse like successes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Util
{
    class HttpAccessWebRequest : IHttpAccess
    {
        
        /// <summary>
        /// Holds no resources between requests, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public void Request(
            string method,
            string url,
            Dictionary<string, IEnumerable<string>> headers,
            Stream body,
            Action<XResult<IHttpResponse>> callback)
        {
            if (headers != null || body != null)
            {
                throw new NotImplementedException();
            }
            url = HttpUtil.PrefixWithHttpOrHttpsIfMissing(url);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            try
            {
                request.BeginGetResponse((asyncState) =>
                {
                    try
                    {
                        OnResponse(request.EndGetResponse(asyncState), callback);
                    }
                    catch (WebException we)
                    {
                        // A server error status such as 500 raises WebException but still carries
                        // a response, which is passed on so the caller sees the real status and
                        // body.
                        if (we.Response != null)
                        {
                            OnResponse(we.Response, callback);
                        }
                        else
                        {
                            callback?.Invoke(
                                XResult<IHttpResponse>.FromError(
                                    $"Failed to get site config from url: {url} error: {we}"));
                        }
                    }
                    catch (Exception e)
                    {
                        callback?.Invoke(
                            XResult<IHttpResponse>.FromError($"Uncaught exception while fetching {url}: {e}"));
                    }
                }, null);
            }
            catch (Exception e)
            {
                // Catches failures thrown synchronously when starting the request, before any
                // background callback exists.
                callback?.Invoke(XResult<IHttpResponse>.FromError($"Failed to connect: {e}"));
            }
        }

        private void OnResponse(
            WebResponse responseUntyped,
            Action<XResult<IHttpResponse>> callback
        )
        {
            // The as-cast yields null for any WebResponse that is not an HttpWebResponse, which
            // takes the error branch below.
            HttpWebResponse response = responseUntyped as HttpWebResponse;
            if (response != null)
            {
                MemoryStream responseMemoryStream = new MemoryStream();
                HttpUtil.CopyToStreamAsync(
                    response.GetResponseStream(),
                    responseMemoryStream,
                    () =>
                    {
                        // The callback fires only after the copy completes; response headers are
                        // not carried over, so Headers is always empty on this path.
                        var respose = new HttpResponseMessageBasic(
                            response.StatusCode, 
                            new Dictionary<string, IEnumerable<string>>(),
                            responseMemoryStream.ToArray());
                        callback?.Invoke(XResult.FromResult<IHttpResponse>(respose));
                    });
            }
            else
            {
                callback?.Invoke(XResult<IHttpResponse>.FromError($"Failed to cast {responseUntyped} as HttpWebResponse"));
            }
        }
    }
}
