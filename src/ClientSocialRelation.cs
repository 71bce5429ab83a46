namespace BrisaTec.Ccg
{
    /// <summary>
    /// Seq orders updates about the same player: data with a higher Seq is newer.
    /// </summary>
    public class ClientSocialRelation
    {
        public DBID AccountId;
        public string Name;
        public long Seq;

        public ClientSocialRelation() { }

        public ClientSocialRelation(DBID accountId, string name, long seq)
        {
            AccountId = accountId;
            Name = name;
            Seq = seq;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, AccountId);
        }
    }
}
