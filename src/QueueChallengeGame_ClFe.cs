/*
 * Network message of kind QueueChallengeGame that carries one match group id with the request
 * token; the private parameterless constructor sets only the kind.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class QueueChallengeGame_ClFe : NetMessage
    {
        public DBID MatchGroupId;

        private QueueChallengeGame_ClFe() : base(EMessage.QueueChallengeGame) { }
        public QueueChallengeGame_ClFe(ulong token, DBID matchGroupId) : base(EMessage.QueueChallengeGame, token) { MatchGroupId = matchGroupId; }
    }
}
