namespace BrisaTec.Ccg
{
    public class ForcedLogout : NetMessage
    {
        /// <summary>Localization key or text telling the player why.</summary>
        public string Reason;

        private ForcedLogout() : base(EMessage.ForcedLogout) { }
        public ForcedLogout(string reason) : this() { Reason = reason; }
    }
}
