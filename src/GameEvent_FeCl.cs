/*
 * A message of kind EMessage.GameEvent that pairs a game id with one IGameEvent, built together
 * with the token passed to NetMessage.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GameEvent_FeCl : NetMessage
    {
        public DBID GameId;
        public IGameEvent GameEvent;

        private GameEvent_FeCl() : base(EMessage.GameEvent) { }
        public GameEvent_FeCl(ulong token, DBID gameId, IGameEvent gameEvent) : base(EMessage.GameEvent, token)
        {
            GameId = gameId;
            GameEvent = gameEvent;
        }
    }
}
