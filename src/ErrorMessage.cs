// The server's error reply (EMessage.Error); Error is a localization key or a plain text.
namespace BrisaTec.Ccg
{
    public class ErrorMessage : NetMessage
    {
        public string Error;

        private ErrorMessage() : base(EMessage.Error) { }
        public ErrorMessage(ulong token, string error) : base(EMessage.Error, token) { Error = error; }
    }
}
