/*
 * A UnityIapProcessPurchase message carrying the provider, transaction id, SKU, currency code,
 * decimal price and receipt text, with a Readable MaxLen of 20000. Unlike the other messages here,
 * its public constructor takes no token and chains to the private one, so the base gets only the
 * message type.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 20000)]
    public class UnityIapProcessPurchase_ClFe : NetMessage
    {
        public PaymentProvider PaymentProvider;
        public string TransactionId;
        public GUID Sku;
        public string CurrencyCode;
        public decimal Price;
        public string Receipt;

        private UnityIapProcessPurchase_ClFe() : base(EMessage.UnityIapProcessPurchase) { }
        public UnityIapProcessPurchase_ClFe(PaymentProvider paymentProvider, string transactionId, GUID sku, string currencyCode, decimal price, string receipt) : this()
        {
            PaymentProvider = paymentProvider;
            TransactionId = transactionId;
            Sku = sku;
            CurrencyCode = currencyCode;
            Price = price;
            Receipt = receipt;
        }
    }
}
