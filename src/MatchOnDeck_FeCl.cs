/*
 * Tells the client a match is ready, giving the game id, match type, time to ready up, player
 * count and whether auto-ready is allowed.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class MatchOnDeck_FeCl : NetMessage
    {
        public DBID GameId;
        public MatchType MatchType;
        /// <summary>Milliseconds the players have to ready up.</summary>
        public long Expiry;
        public int PlayerCount;
        public bool AllowAutoReady;

        private MatchOnDeck_FeCl() : base(EMessage.MatchOnDeck) { }
        /// <summary>
        /// Passes the token to the base, so this notice can be tied to a token the way the private
        /// constructor cannot.
        /// </summary>
        public MatchOnDeck_FeCl(ulong token, DBID gameId, MatchType matchType, long expiry, int playerCount, bool allowAutoReady) : base(EMessage.MatchOnDeck, token)
        {
            GameId = gameId;
            MatchType = matchType;
            Expiry = expiry;
            PlayerCount = playerCount;
            AllowAutoReady = allowAutoReady;
        }
    }
}
