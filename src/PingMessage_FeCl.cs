/*
 * A Ping network message carrying one long Time value.
 */
namespace BrisaTec.Ccg
{
    public class PingMessage_FeCl : NetMessage
    {
        public long Time;

        private PingMessage_FeCl() : base(EMessage.Ping) { }
        public PingMessage_FeCl(long time) : this() { Time = time; }
    }
}
