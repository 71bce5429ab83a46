/*
 * Message of kind Replay that names one game by its id, next to the request token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class Replay_ClFe : NetMessage
    {
        public DBID GameId;

        private Replay_ClFe() : base(EMessage.Replay) { }
        public Replay_ClFe(ulong token, DBID gameId) : base(EMessage.Replay, token) { GameId = gameId; }
    }
}
