/*
 * A tokened network message that carries the GameSetup for a multiplayer game to be started.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class StartMultiPlayerGame_FeCl : NetMessage
    {
        public GameSetup GameSetup;

        private StartMultiPlayerGame_FeCl() : base(EMessage.StartMultiPlayerGame) { }
        public StartMultiPlayerGame_FeCl(ulong token, GameSetup gameSetup) : base(EMessage.StartMultiPlayerGame, token) { GameSetup = gameSetup; }
    }
}
