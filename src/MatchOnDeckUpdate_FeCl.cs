using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class MatchOnDeckUpdate_FeCl : NetMessage
    {
        public DBID GameId;
        public int PlayerCount;
        public int ReadyCount;
        /// <summary>The match fell through (a player declined or left); the player is back in the queue.</summary>
        public bool ReturnToQueue;

        private MatchOnDeckUpdate_FeCl() : base(EMessage.MatchOnDeckUpdate) { }
        public MatchOnDeckUpdate_FeCl(ulong token, DBID gameId, int playerCount, int readyCount, bool returnToQueue) : base(EMessage.MatchOnDeckUpdate, token)
        {
            GameId = gameId;
            PlayerCount = playerCount;
            ReadyCount = readyCount;
            ReturnToQueue = returnToQueue;
        }
    }
}
