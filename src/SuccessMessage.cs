/*
 * A tokened network message that carries no data beyond its Success type.
 */
namespace BrisaTec.Ccg
{
    public class SuccessMessage : NetMessage
    {
        private SuccessMessage() : base(EMessage.Success) { }
        public SuccessMessage(ulong token) : base(EMessage.Success, token) { }
    }
}
