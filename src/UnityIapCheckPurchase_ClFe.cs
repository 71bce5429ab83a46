/*
 * A UnityIapCheckPurchase message sending a payment provider and a SKU GUID with a token; it
 * shares its EMessage value with UnityIapCheckPurchaseResponse_FeCl, and its Readable attribute
 * sets MaxLen 120.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 120)]
    public class UnityIapCheckPurchase_ClFe : NetMessage
    {
        public PaymentProvider PaymentProvider;
        public GUID Sku;

        private UnityIapCheckPurchase_ClFe() : base(EMessage.UnityIapCheckPurchase) { }
        public UnityIapCheckPurchase_ClFe(ulong token, PaymentProvider paymentProvider, GUID sku) : base(EMessage.UnityIapCheckPurchase, token)
        {
            PaymentProvider = paymentProvider;
            Sku = sku;
        }
    }
}
