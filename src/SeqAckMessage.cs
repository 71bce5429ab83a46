/*
 * A network message that acknowledges one sequence number; it is built without a token.
 */
namespace BrisaTec.Ccg
{
    public class SeqAckMessage : NetMessage
    {
        public ulong Seq;

        private SeqAckMessage() : base(EMessage.SeqAck) { }
        public SeqAckMessage(ulong seq) : this() { Seq = seq; }
    }
}
