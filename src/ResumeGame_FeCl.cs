/*
 * Message of kind ResumeGame carrying a game state and its history alongside the request token;
 * the private parameterless constructor sets only the message kind.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ResumeGame_FeCl : NetMessage
    {
        public SGame Game;
        public GameHistory History;

        private ResumeGame_FeCl() : base(EMessage.ResumeGame) { }
        public ResumeGame_FeCl(ulong token, SGame game, GameHistory history) : base(EMessage.ResumeGame, token)
        {
            Game = game;
            History = history;
        }
    }
}
