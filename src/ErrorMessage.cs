/*
 * Network message of kind EMessage.Error carrying a token and an error string.
 */
namespace BrisaTec.Ccg
{
    public class ErrorMessage : NetMessage
    {
        public string Error;

        private ErrorMessage() : base(EMessage.Error) { }
        public ErrorMessage(ulong token, string error) : base(EMessage.Error, token) { Error = error; }
    }
}
