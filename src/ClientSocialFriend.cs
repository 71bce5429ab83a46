using System;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// LastOnline is DateTime.MaxValue while the player is online. GameId/MatchType tell the game
    /// he is in (DBID.Invalid / MatchType.None when none).
    /// </summary>
    public class ClientSocialFriend : ClientSocialRelation
    {
        public GUID Pic = GUID.Invalid;
        public MatchType MatchType;
        public DBID GameId = DBID.Invalid;
        public DateTime LastOnline;
        public SocialFlags Flags;

        public ClientSocialFriend() { }

        public ClientSocialFriend(DBID accountId, string name, long seq) : base(accountId, name, seq) { }

        public bool IsFavorite { get { return (Flags & SocialFlags.Favorite) != 0; } }

        public bool IsOnline { get { return LastOnline == DateTime.MaxValue; } }
    }
}
