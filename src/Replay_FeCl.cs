/*
 * Second Replay message shape: a game's id together with its GameSetup and GameHistory, plus the
 * request token; the private parameterless constructor sets only the message kind.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class Replay_FeCl : NetMessage
    {
        public DBID GameId;
        public GameSetup GameSetup;
        public GameHistory History;

        private Replay_FeCl() : base(EMessage.Replay) { }
        public Replay_FeCl(ulong token, DBID gameId, GameSetup gameSetup, GameHistory history) : base(EMessage.Replay, token)
        {
            GameId = gameId;
            GameSetup = gameSetup;
            History = history;
        }
    }
}
