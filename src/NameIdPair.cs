namespace BrisaTec.Ccg
{
    /// <summary>
    /// A value type: an unset pair (e.g. an empty challenge slot) has an invalid AccountId and no
    /// Name.
    /// </summary>
    public struct NameIdPair
    {
        public DBID AccountId;
        public string Name;

        public NameIdPair(DBID accountId, string name)
        {
            AccountId = accountId;
            Name = name;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, AccountId);
        }
    }
}
