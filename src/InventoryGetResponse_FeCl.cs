/*
 * Carries a player's Inventory under the GetInventory message id, tagged with the token of the
 * request it answers.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class InventoryGetResponse_FeCl : NetMessage
    {
        public Inventory Inventory;

        private InventoryGetResponse_FeCl() : base(EMessage.GetInventory) { }
        public InventoryGetResponse_FeCl(ulong token, Inventory inventory) : base(EMessage.GetInventory, token) { Inventory = inventory; }
    }
}
