/*
 * A message of kind EMessage.GameResult carrying one GameResult together with its token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GameResult_FeCl : NetMessage
    {
        public GameResult Result;

        private GameResult_FeCl() : base(EMessage.GameResult) { }
        public GameResult_FeCl(ulong token, GameResult result) : base(EMessage.GameResult, token) { Result = result; }
    }
}
