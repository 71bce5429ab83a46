/*
 * Declares a contract for issuing HTTP requests and reading back their status, multi-valued
 * headers and raw byte content.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;

namespace BrisaTec.Util
{
  public interface IHttpAccess : IDisposable
  {
    /// <summary>
    /// The outcome is passed to the callback wrapped in XResult rather than returned.
    /// </summary>
    void Request(
      string method,
      string url,
      Dictionary<string, IEnumerable<string>> headers,
      Stream body,
      Action<XResult<IHttpResponse>> callback);
  }

  public interface IHttpResponse
  {
    HttpStatusCode StatusCode { get; }
    Dictionary<string, IEnumerable<string>> Headers { get; }
    byte[] Content { get; }
  }
}
