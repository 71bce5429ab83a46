/*
 * Asks to buy the store item whose GUID is Sku with mythril; like the gold request it is Readable
 * with MaxLen 80.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class BuyStoreItemWithMythril_ClFe : NetMessage
    {
        public GUID Sku;

        private BuyStoreItemWithMythril_ClFe() : base(EMessage.BuyStoreItemWithMythril) { }
        public BuyStoreItemWithMythril_ClFe(ulong token, GUID sku) : base(EMessage.BuyStoreItemWithMythril, token) { Sku = sku; }
    }
}
