using System.Collections.Generic;
using System.Linq;

namespace BrisaTec.Util
{
    /// <summary>ErrorMsg is a message or a localization key (e.g. "InternalError", "NetworkError").</summary>
    public class XResultError
    {
        public XResultError(string errorMsg)
        {
            ErrorMsg = errorMsg;
        }

        public string ErrorMsg { get; protected set; }

        public override string ToString()
        {
            return ErrorMsg;
        }
    }

    /// <summary>The request reached the server, which answered with a failing HTTP status.</summary>
    public class XResultErrorHttp : XResultError
    {
        public XResultErrorHttp(string uri, int statusCode) : base("NetworkErrorHttp")
        {
            Uri = uri;
            StatusCode = statusCode;
        }

        public string Uri { get; private set; }
        public int StatusCode { get; private set; }

        public override string ToString()
        {
            return ErrorMsg + " " + StatusCode + " " + Uri;
        }
    }

    /// <summary>The request did not reach the server (connection, DNS, timeout ...).</summary>
    public class XResultErrorNetwork : XResultError
    {
        public XResultErrorNetwork(string detail) : base("NetworkError")
        {
            Detail = detail;
        }

        public string Detail { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Detail) ? ErrorMsg : ErrorMsg + ": " + Detail;
        }
    }

    /// <summary>A reply arrived but its Json could not be parsed.</summary>
    public class XResultErrorJson : XResultError
    {
        public XResultErrorJson(string jsonParseError) : base("InternalError")
        {
            JsonParseError = jsonParseError;
        }

        public string JsonParseError { get; private set; }

        public override string ToString()
        {
            return ErrorMsg + ": " + JsonParseError;
        }
    }

    /// <summary>A redemption code was refused: Error is the reason's key, Data the submitted code.</summary>
    public class XResultErrorRedemptionCode : XResultError
    {
        public XResultErrorRedemptionCode(string error, string data) : base(error)
        {
            Error = error;
            Data = data;
        }

        public string Error { get; private set; }
        public string Data { get; private set; }
    }

    /// <summary>Several errors at once (e.g. one per locale that failed to load).</summary>
    public class XResultErrorAggregate : XResultError
    {
        public XResultErrorAggregate(IEnumerable<XResultError> errors)
            : base(errors == null ? "InternalError" : (errors.FirstOrDefault(e => e != null)?.ErrorMsg ?? "InternalError"))
        {
            Errors = errors != null ? new List<XResultError>(errors) : new List<XResultError>();
        }

        public List<XResultError> Errors { get; private set; }

        public override string ToString()
        {
            return string.Join("; ", Errors.Select(e => e == null ? "null" : e.ToString()));
        }
    }
}
