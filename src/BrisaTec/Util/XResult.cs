/*
 * Represents an operation's outcome as success or error, where a null Error means success. XResult
 * carries only the outcome. XResult<T> adds a value: FromResult sets it on success, and its own
 * FromError overloads leave it at default(T).
 */
namespace BrisaTec.Util
{
    public class XResult
    {
        public static readonly XResult SuccessInstance = new XResult(null);

        protected XResult(XResultError error)
        {
            Error = error;
        }

        /// <summary>Null on success.</summary>
        public XResultError Error { get; private set; }

        public bool IsFaulted { get { return Error != null; } }
        public bool Success { get { return Error == null; } }

        public static XResult FromError(string errorMsg)
        {
            return new XResult(new XResultError(errorMsg));
        }

        public static XResult FromError(XResultError error)
        {
            // A null error becomes an "InternalError" one, so a result made here is always
            // faulted.
            return new XResult(error ?? new XResultError("InternalError"));
        }

        public static XResult<T> FromResult<T>(T result)
        {
            return new XResult<T>(result, null);
        }

        public override string ToString()
        {
            // A faulted result prints as "Error: " followed by the error's own ToString text.
            return IsFaulted ? "Error: " + Error : "Success";
        }
    }

    public class XResult<T> : XResult
    {
        internal XResult(T result, XResultError error) : base(error)
        {
            Result = result;
        }

        /// <summary>The value on success (default on failure).</summary>
        public T Result { get; private set; }
        public T Value { get { return Result; } }
        public bool IsOk { get { return Success; } }

        /// <summary>
        /// Hides the base overloads, so XResult&lt;T&gt;.FromError returns a typed result whose
        /// Result is default(T).
        /// </summary>
        public new static XResult<T> FromError(string errorMsg)
        {
            return new XResult<T>(default(T), new XResultError(errorMsg));
        }

        public new static XResult<T> FromError(XResultError error)
        {
            return new XResult<T>(default(T), error ?? new XResultError("InternalError"));
        }
    }
}
