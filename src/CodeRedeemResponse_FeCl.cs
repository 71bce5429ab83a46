/*
 * Network message answering a code redemption with the rewards granted; the private parameterless
 * constructor leaves Rewards null.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class CodeRedeemResponse_FeCl : NetMessage
    {
        public Rewards Rewards;

        private CodeRedeemResponse_FeCl() : base(EMessage.RedeemCode) { }
        public CodeRedeemResponse_FeCl(ulong token, Rewards rewards) : base(EMessage.RedeemCode, token) { Rewards = rewards; }
    }
}
