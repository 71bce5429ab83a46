/*
 * Arena action message carrying collected rewards, built as a CollectReward action with Value 1
 * and the given token.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ArenaActionRewards_FeCl : ArenaAction_FeCl
    {
        public Rewards Rewards;

        private ArenaActionRewards_FeCl() { }
        public ArenaActionRewards_FeCl(ulong token, Rewards rewards) : base(token, ArenaState.EAction.CollectReward, 1)
        {
            Rewards = rewards;
        }
    }
}
