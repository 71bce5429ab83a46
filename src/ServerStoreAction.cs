/*
 * Store purchases run through per-action handlers that check a store SKU's effect on player data
 * and can apply it, plus a singleton registry that maps each StoreAction to its handler. In each
 * handler, Validate and Perform both forward to one private InternalPerform and differ only in the
 * perform flag. Validation therefore runs the same checks as a real purchase but never changes the
 * player. StaticInitialize must run before Instance is read, because Instance is null until then.
 * Get returns null for an action with no registered handler.
 */
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Adds mythril (playerData.Premium) equal to the SKU's ActionValueInt for each unit bought,
	/// and subtracts the same amount on refund.
	/// </summary>
	internal class StoreActionGrantMythril : IStoreActionHandler
	{
		public PurchaseResult Validate
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			// With perform false, every check below runs but playerData is left untouched.
			return InternalPerform
			(
				serverSettings,
				playerData,
				storeData,
				count,
				isRefund,
				rewardsController,
				ref updateMessages,
				perform: false
			);

		}

		public PurchaseResult Perform
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			return InternalPerform
			(
				serverSettings,
				playerData,
				storeData,
				count,
				isRefund,
				rewardsController,
				ref updateMessages,
				perform: true
			);
		}

		private PurchaseResult InternalPerform
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages,
			bool perform
		)
		{
			// Should never happen since we've baked this value into the database.
			if(!XDebug.Verify(
				storeData.ActionValueInt > 0,
				$"storeData: {storeData.Name}[{storeData.Guid}] is granting {storeData.ActionValueInt} mythril. Must be positive"
			))
			{
				return PurchaseResult.Failed("InternalError", false);
			}

			// A zero or negative count is rejected after the SKU check, and the same
			// "InternalError" failure code is returned.
			if(count <= 0)
			{
				XDebug.Verify(
					false,
					$"storeData: {storeData.Name}[{storeData.Guid}] is granting {storeData.ActionValueInt} mythril. Invalid count"
				);

				return PurchaseResult.Failed("InternalError", false);
			}

			if(perform)
			{
				// Example: ActionValueInt 100 and count 3 add 300 on a purchase and remove 300 on
				// a refund.
				playerData.Premium += storeData.ActionValueInt * (isRefund ? -1 : 1) * count;
			}

			return
				new PurchaseResult
				(
					PurchaseResult.ResolutionT.Succeeded,
					count,
					null,
					false
				);
		}
	}

	/// <summary>
	/// Adds count new inventory items of the item named by ActionValue. A refund removes no items;
	/// it charges RefundPenaltyMythril per unit instead.
	/// </summary>
	public class StoreActionGrantPack : IStoreActionHandler
	{
		public PurchaseResult Validate
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			return InternalPerform
			(
				serverSettings,
				playerData,
				storeData,
				count,
				isRefund,
				rewardsController,
				ref updateMessages,
				perform: false
			);
		}

		public PurchaseResult Perform
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			return InternalPerform
			(
				serverSettings,
				playerData,
				storeData,
				count,
				isRefund,
				rewardsController,
				ref updateMessages,
				perform: true
			);
		}

		private PurchaseResult InternalPerform
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			StoreSkuData storeData,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages,
			bool perform
		)
		{
			if(count <= 0)
			{
				XDebug.Verify(false, $"Invalid quantity {count}");
				return PurchaseResult.Failed("Store_InvalidQuantity", false);
			}

			GUID itemGuid;
			// ActionValue is used as a name key into Item.ItemLookup. An unknown name fails both
			// validation and perform before anything changes.
			if(!Item.ItemLookup.TryGetValue(storeData.ActionValue, out itemGuid))
			{
				XDebug.Verify(false, $"Failed to find item {storeData.ActionValue}");
				return PurchaseResult.Failed("Store_SubitemNotFound", false);
			}

			if(perform)
			{
				if(isRefund)
				{
					// Example: a penalty of 50 with count 2 subtracts 100 Premium.
					playerData.Premium -= storeData.RefundPenaltyMythril * count;
				}
				else
				{
					// Each unit gets its own newly generated DBID, so count 3 adds three separate
					// items that share itemGuid.
					for(int remaining = count; remaining > 0; remaining--)
						playerData.Inventory.Add(new Item(DBID.Generate(DBID.Class.Other), itemGuid));
				}
			}

			return
				new PurchaseResult
				(
					PurchaseResult.ResolutionT.Succeeded,
					count,
					null,
					false
				);
		}
	}

	public class StoreActionHandlerCollection
	{
		public static StoreActionHandlerCollection Instance
		{
			get;
			private set;
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate key, so each StoreAction can register only one
		/// handler.
		/// </summary>
		private readonly Dictionary<StoreAction, IStoreActionHandler> Handlers = new Dictionary<StoreAction, IStoreActionHandler>();

		private StoreActionHandlerCollection()
		{
			Handlers.Add(StoreAction.GrantMythril, new StoreActionGrantMythril());
			Handlers.Add(StoreAction.GrantPack, new StoreActionGrantPack());
			Handlers.Add(StoreAction.GrantLootTablePurchaseCap, new StoreActionGrantLootTablePurchaseCap());
		}

		/// <summary>
		/// A second call keeps the existing instance, so calling it repeatedly has the same effect
		/// as calling it once.
		/// </summary>
		public static void StaticInitialize()
		{
			if(Instance == null)
				Instance = new StoreActionHandlerCollection();
		}

		public IStoreActionHandler Get(StoreAction storeAction)
		{
			IStoreActionHandler result;
			// TryGetValue leaves result null for an unregistered action, so callers must check for
			// null.
			Handlers.TryGetValue(storeAction, out result);
			return result;
		}
	}
}
