/*
 * Handles a store SKU that grants loot-table rolls and counts how many of that SKU the player
 * owns. Validate and Perform share one routine, and the perform flag gates every change to player
 * data. Both roll the same seeded loot, so a validated purchase yields the same items when
 * performed. Performing applies the rolled rewards, then raises the owned count of the SKU item
 * and adds that item to the returned rewards.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class StoreActionGrantLootTablePurchaseCap : IStoreActionHandler
	{
		public PurchaseResult Validate(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages)
		{
			return InternalPerform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, false);
		}

		public PurchaseResult Perform(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages)
		{
			return InternalPerform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages, true);
		}

		private PurchaseResult InternalPerform(IServerSettings serverSettings, IPlayerData playerData, StoreSkuData storeData, int count, bool isRefund, SRewardsController rewardsController, ref List<NetMessage> updateMessages, bool perform)
		{
			if(count <= 0)
			{
				XDebug.LogError("Invalid quantity {0}", count);
				return PurchaseResult.Failed("Store_InvalidQuantity");
			}

			GUID lootTableGUID;
			// ActionValue must hold the loot table's GUID as text.
			if (!GUID.TryParse(storeData.ActionValue, out lootTableGUID))
			{ 
				XDebug.LogError("Failed to parse {0} as loot table guid", storeData.ActionValue);
				return PurchaseResult.Failed("Store_SubitemNotFound");
			}

			var lootTable = LootTableDatabase.Instance.Get(lootTableGUID);
			if (lootTable == null)
			{
				XDebug.LogError("Failed to find loot table guid: {0}", lootTableGUID);
				return PurchaseResult.Failed("Store_SubitemNotFound");
			}

			// Refunds skip the cap and the rolls. Performing a refund only deducts the penalty: a
			// penalty of 5 with count 2 takes 10 from Premium.
			if (isRefund)
			{
				if (perform)
				{
					playerData.Premium -= storeData.RefundPenaltyMythril * count;
				}
				return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, count);
			}

			// Holds the quantity already owned, or 0 when there is no stack or PurchaseCap is
			// negative, which means no limit; it seeds the rolls below. Example: with a cap of 3
			// and 2 owned, count 2 fails because 4 > 3, while count 1 passes with a base of 2.
			int purchaseCap = 0;
			if(storeData.PurchaseCap >= 0)
			{
				var invItem = playerData.Inventory.GetByTypeGuid(storeData.Guid);
				if(invItem != null)
				{
					if(invItem.Quantity + count > storeData.PurchaseCap)
					{
						XDebug.LogError("Failed purchase {0} of {1}[{2}]. Owned: {3}, but limit is {4}", count, storeData.Name, storeData.Guid, invItem.Quantity, storeData.PurchaseCap);
						return PurchaseResult.Failed("Store_PurchaseCapExceeded");
					}
					else
					{
						purchaseCap = invItem.Quantity;
					}
				}
			}

			List<Item> results = new List<Item>();
			// Shared across every unit rolled in this purchase.
			HashSet<GUID> guaranteedItemGUIDs = new HashSet<GUID>();
			for (int i = 0; i < count; ++i)
			{
				// Each unit's seed comes from the account id, the SKU GUID and the owned base plus
				// i. The rolls therefore repeat between Validate and Perform, and they change as
				// the player owns more.
				Rng rng = new Rng((uint)((long)(playerData.AccountId.value ^ storeData.Guid.value) ^ (purchaseCap + i)));
				if(lootTable.GenerateItems(results, serverSettings, playerData, rng, guaranteedItemGUIDs) != LootTableResult.Success)
				{
					XDebug.LogError($"Failed to generate items on loot table guid: {lootTableGUID}.");
					return PurchaseResult.Failed("InternalError");
				}
			}

			var rewards = new Rewards();
			rewards.AddLootTableResults(results, false);

			if (perform)
			{
				string rewardsSource = $"StoreItem{storeData.Guid}";
				var persistenceFlags = rewardsController.Apply(rewards, ref updateMessages, MatchType.None, rewardsSource);
				// Rewards that touch any persistence table other than Player or Inventory are
				// logged as unexpected, but the purchase still succeeds.
				if((persistenceFlags & ~(PersistenceTableAsFlags.Player | PersistenceTableAsFlags.Inventory)) != 0)
				{
					XDebug.LogError($"Unexpected persistenceFlags {persistenceFlags} on loot table guid: {lootTableGUID}.");
				}

				var invItem = playerData.Inventory.GetByTypeGuid(storeData.Guid);
				if (invItem == null)
				{
					// A missing stack is created at quantity 0, so the increment below counts this
					// purchase.
					invItem = new Item(DBID.Generate(DBID.Class.Other), storeData.Guid, 0);
					playerData.Inventory.Add(invItem);
				}
				invItem.Quantity += count;

				// The SKU item is added to the rewards with the new total owned, not with this
				// purchase's count.
				rewards.AddItems(invItem.ItemTypeGuid, invItem.Quantity);
			}

			return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, rewards);
		}
	}
}
