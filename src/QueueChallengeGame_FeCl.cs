/*
 * Second QueueChallengeGame message shape: the request token, a match group id and an Error
 * string; the private parameterless constructor sets only the message kind.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class QueueChallengeGame_FeCl : NetMessage
    {
        public DBID MatchGroupId;
        public string Error;

        private QueueChallengeGame_FeCl() : base(EMessage.QueueChallengeGame) { }
        public QueueChallengeGame_FeCl(ulong token, DBID matchGroupId, string error) : base(EMessage.QueueChallengeGame, token)
        {
            MatchGroupId = matchGroupId;
            Error = error;
        }
    }
}
