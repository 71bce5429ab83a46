/*
 * Asks to buy the store item whose GUID is Sku with gold; it is marked Readable with MaxLen 80.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Readable(MaxLen = 80)]
    public class BuyStoreItemWithGold_ClFe : NetMessage
    {
        public GUID Sku;

        private BuyStoreItemWithGold_ClFe() : base(EMessage.BuyStoreItemWithGold) { }
        public BuyStoreItemWithGold_ClFe(ulong token, GUID sku) : base(EMessage.BuyStoreItemWithGold, token) { Sku = sku; }
    }
}
