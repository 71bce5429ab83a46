/*
 * Carries a PaymentConfig network message that pairs a payment provider with a product id suffix;
 * the private constructor fixes the message type.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class PaymentConfigMessage : NetMessage
    {
        public PaymentProvider Provider;
        public string ProductIdSuffix;

        private PaymentConfigMessage() : base(EMessage.PaymentConfig) { }
        public PaymentConfigMessage(PaymentProvider provider, string productIdSuffix) : this()
        {
            Provider = provider;
            ProductIdSuffix = productIdSuffix;
        }
    }
}
