/*
 * Tells the client about its matchmaking queue session: the session id and the match type, sent
 * with a token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class MatchmakingQueueUpdate_FeCl : NetMessage
    {
        public DBID MatchSessionId;
        public MatchType MatchType;

        private MatchmakingQueueUpdate_FeCl() : base(EMessage.MatchmakingQueueUpdate) { }
        public MatchmakingQueueUpdate_FeCl(ulong token, DBID matchSessionId, MatchType matchType) : base(EMessage.MatchmakingQueueUpdate, token)
        {
            MatchSessionId = matchSessionId;
            MatchType = matchType;
        }
    }
}
