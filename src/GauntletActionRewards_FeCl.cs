/*
 * A gauntlet action message fixed to EAction.CollectReward with value 1 that carries a Rewards
 * object.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class GauntletActionRewards_FeCl : GauntletAction_FeCl
    {
        public Rewards Rewards;

        private GauntletActionRewards_FeCl() { }
        public GauntletActionRewards_FeCl(ulong token, Rewards rewards) : base(token, GauntletState.EAction.CollectReward, 1)
        {
            Rewards = rewards;
        }
    }
}
