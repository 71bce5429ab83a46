/*
 * Carries a LeagueInfo under the GetRanked message id, tagged with the token of the request it
 * answers.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GetRanked_FeCl : NetMessage
    {
        public LeagueInfo League;

        private GetRanked_FeCl() : base(EMessage.GetRanked) { }
        public GetRanked_FeCl(ulong token, LeagueInfo league) : base(EMessage.GetRanked, token) { League = league; }
    }
}
