/*
 * Carries a FulfillExternalTxn network message with the store item, a refund flag and the Rewards
 * that go with it. The private constructor only sets the message type, and the public one chains
 * to it and then fills the three fields.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class ExternalTxnFulfilledMessage_FeCl : NetMessage
    {
        /// <summary>Store item bought.</summary>
        public GUID Sku;
        public bool IsRefund;
        public Rewards Rewards;

        private ExternalTxnFulfilledMessage_FeCl() : base(EMessage.FulfillExternalTxn) { }
        public ExternalTxnFulfilledMessage_FeCl(GUID sku, bool isRefund, Rewards rewards) : this()
        {
            Sku = sku;
            IsRefund = isRefund;
            Rewards = rewards;
        }
    }
}
