/*
 * A request to join a league, sent under the JoinRanked message id. It carries nothing but its
 * token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 50)]
    public class JoinLeague_ClFe : NetMessage
    {
        private JoinLeague_ClFe() : base(EMessage.JoinRanked) { }
        public JoinLeague_ClFe(ulong token) : base(EMessage.JoinRanked, token) { }
    }
}
