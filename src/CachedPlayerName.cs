namespace BrisaTec.Ccg
{
    /// <summary>A value type, so records can set its fields in place (setup.CachedPlayerName.Name = ...).</summary>
    public struct CachedPlayerName
    {
        public DBID AccountId;
        public string Name;

        public CachedPlayerName(DBID accountId, string name)
        {
            AccountId = accountId;
            Name = name;
        }

        public override string ToString()
        {
            return string.Format("{0}[{1}]", Name, AccountId);
        }
    }
}
