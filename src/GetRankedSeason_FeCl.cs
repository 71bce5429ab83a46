/*
 * Carries a ranked SeasonInfo under the GetRankedSeason message id, tagged with the token of the
 * request it answers.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GetRankedSeason_FeCl : NetMessage
    {
        public SeasonInfo Season;

        private GetRankedSeason_FeCl() : base(EMessage.GetRankedSeason) { }
        public GetRankedSeason_FeCl(ulong token, SeasonInfo season) : base(EMessage.GetRankedSeason, token) { Season = season; }
    }
}
