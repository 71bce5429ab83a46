/*
 * Answers a JoinRanked request with the league's DBID and a status string. League stays
 * DBID.Invalid unless the public constructor sets it.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class JoinLeague_FeCl : NetMessage
    {
        public DBID League = DBID.Invalid;
        public string Status;

        private JoinLeague_FeCl() : base(EMessage.JoinRanked) { }
        public JoinLeague_FeCl(ulong token, DBID league, string status) : base(EMessage.JoinRanked, token)
        {
            League = league;
            Status = status;
        }
    }
}
