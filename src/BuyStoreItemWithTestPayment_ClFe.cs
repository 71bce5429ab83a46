/*
 * Asks to buy Sku through a test payment whose outcome the message itself sets: the delay before
 * paying, whether the payment errors, and whether and how long afterwards it is refunded. Its
 * Readable MaxLen is 200, larger than the 80 used by the gold and mythril requests.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 200)]
    public class BuyStoreItemWithTestPayment_ClFe : NetMessage
    {
        public GUID Sku;
        /// <summary>Seconds before the payment completes.</summary>
        public float PayDelay;
        public bool PayError;
        public bool PayRefund;
        /// <summary>Seconds between payment and refund, when PayRefund.</summary>
        public float RefundDelay;

        private BuyStoreItemWithTestPayment_ClFe() : base(EMessage.BuyStoreItemWithTestPayment) { }
        public BuyStoreItemWithTestPayment_ClFe(ulong token, GUID sku, float payDelay, bool payError, bool payRefund, float refundDelay) : base(EMessage.BuyStoreItemWithTestPayment, token)
        {
            Sku = sku;
            PayDelay = payDelay;
            PayError = payError;
            PayRefund = payRefund;
            RefundDelay = refundDelay;
        }
    }
}
