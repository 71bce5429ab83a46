namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 50)]
    public class PingMessage_ClFe : NetMessage
    {
        /// <summary>Client clock (XTime.Milliseconds) when the ping was sent.</summary>
        public long Time;

        private PingMessage_ClFe() : base(EMessage.Ping) { }
        public PingMessage_ClFe(long time) : this() { Time = time; }
    }
}
