/*
 * Carries a PurchaseResult under EMessage.BuyStoreItem with a token; the private constructor sets
 * neither the token nor the result.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class BuyStoreItemPurchaseResponse_FeCl : NetMessage
    {
        public PurchaseResult Result;

        private BuyStoreItemPurchaseResponse_FeCl() : base(EMessage.BuyStoreItem) { }
        public BuyStoreItemPurchaseResponse_FeCl(ulong token, PurchaseResult result) : base(EMessage.BuyStoreItem, token) { Result = result; }
    }
}
