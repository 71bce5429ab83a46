/*
 * A network message that carries a season number and the Rewards claimed for it; the public
 * constructor also sets the token, while the private one sets only the message type.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class SeasonRewardsClaim_FeCl : NetMessage
    {
        public int Season;
        public Rewards Rewards;

        private SeasonRewardsClaim_FeCl() : base(EMessage.SeasonRewardsClaim) { }
        public SeasonRewardsClaim_FeCl(ulong token, int season, Rewards rewards) : base(EMessage.SeasonRewardsClaim, token)
        {
            Season = season;
            Rewards = rewards;
        }
    }
}
