/*
 * Runs store purchases on the server, pairing a SKU lookup with a currency-specific payment step.
 * ProcessPurchase fetches the SKU data and its action handler and has the handler validate with a
 * message list that is thrown away. It then charges or credits the balance through the pay
 * function it was given, and only after that has the handler perform the purchase into the
 * caller's update messages. Each step returns its PurchaseResult at once unless that result
 * succeeded. The gold and mythril payers share Pay and differ only in the price getter, balance
 * getter, balance setter and error key they pass in.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public class SStore
	{
		public delegate PurchaseResult ProcessPurchaseDelegate
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		);

		public static PurchaseResult ProcessPurchaseWithGold
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			return ProcessPurchase(serverSettings, playerData, storeItemGuid, count, isRefund, rewardsController, ref updateMessages, PayWithGold);
		}

		public static PurchaseResult ProcessPurchaseWithMythril
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			return ProcessPurchase(serverSettings, playerData, storeItemGuid, count, isRefund, rewardsController, ref updateMessages, PayWithMythril);
		}

		public static PurchaseResult ProcessPurchaseWithUsd
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages
		)
		{
			// The requested count is dropped and 1 is passed instead. After validation, the USD
			// payer refuses every purchase.
			return ProcessPurchase(serverSettings, playerData, storeItemGuid, 1, isRefund, rewardsController, ref updateMessages, PayWithUsd);
		}

		/// <summary>
		/// Runs the same SKU and handler lookups as ProcessPurchase but neither pays nor performs,
		/// so it reports only whether validation would pass.
		/// </summary>
		public static PurchaseResult ValidatePurchase
		(
		    IServerSettings serverSettings,
		    IPlayerData playerData,
		    GUID storeItemGuid,
		    int count,
			bool isRefund,
		    SRewardsController rewardsController
		)
		{
			var storeData = StoreSkuDatabase.Instance.Get(storeItemGuid);
			if(storeData == null)
			{ 
				XDebug.LogError("Failed to find store item guid: {0} for purchase", storeItemGuid);
				return PurchaseResult.Failed("Store_ItemNotFound");
			}

			IStoreActionHandler storeActionHandler = StoreActionHandlerCollection.Instance.Get(storeData.Action);
			if(storeActionHandler == null)
			{
				XDebug.LogError("Failed to find store action handler: {0} for {1}[{2}]", storeData.Action, storeData.Name, storeData.Guid);
				return PurchaseResult.Failed("InternalError");
			}

			List<NetMessage> foo = null;
			// Any messages the handler adds to this local list are dropped.
			return storeActionHandler.Validate(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref foo);
		}

		private static PurchaseResult ProcessPurchase
		(
			IServerSettings serverSettings,
			IPlayerData playerData,
			GUID storeItemGuid,
			int count,
			bool isRefund,
			SRewardsController rewardsController,
			ref List<NetMessage> updateMessages,
			Func<StoreSkuData, int, bool, IPlayerData, PurchaseResult> pay
		)
		{
			var storeData = StoreSkuDatabase.Instance.Get(storeItemGuid);
			if (storeData == null)
			{
				XDebug.LogError("Failed to find store item guid: {0} for purchase", storeItemGuid);
				return PurchaseResult.Failed("Store_ItemNotFound");
			}

			IStoreActionHandler storeActionHandler = StoreActionHandlerCollection.Instance.Get(storeData.Action);
			if (storeActionHandler == null)
			{
				XDebug.LogError("Failed to find store action handler: {0} for {1}[{2}]", storeData.Action, storeData.Name, storeData.Guid);
				return PurchaseResult.Failed("InternalError");
			}

			PurchaseResult result;
			List<NetMessage> foo = null;
			result = storeActionHandler.Validate(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref foo);
			if(result.Resolution != PurchaseResult.ResolutionT.Succeeded)
			{
				return result;
			}

			// Payment runs after validation and before Perform, so the balance has already changed
			// by the time Perform runs.
			result = pay(storeData, count, isRefund, playerData);
			if (result.Resolution != PurchaseResult.ResolutionT.Succeeded)
			{
				return result;
			}
			
			// Only this call writes to the caller's updateMessages. If Perform fails after a
			// successful validation, the failure is logged and returned unchanged.
			result = storeActionHandler.Perform(serverSettings, playerData, storeData, count, isRefund, rewardsController, ref updateMessages);
			if (result.Resolution != PurchaseResult.ResolutionT.Succeeded)
			{
				XDebug.LogError("StoreActionHandler returned success on validation and failed on perform: {0}", result);
				return result;
			}

			return result;
		}

		public static PurchaseResult PayWithGold
		(
			StoreSkuData storeData,
			int count,
			bool isRefund,
			IPlayerData playerData
		)
		{
			return Pay(storeData, count, isRefund, playerData, GetPriceGold, GetBalanceGold, SetBalanceGold, "Store_NotEnoughGold");
		}

		public static PurchaseResult PayWithMythril
		(
			StoreSkuData storeData,
			int count,
			bool isRefund,
			IPlayerData playerData
		)
		{
			return Pay(storeData, count, isRefund, playerData, GetPriceMythril, GetBalanceMythril, SetBalanceMythril, "Store_NotEnoughMythril");
		}

		public static PurchaseResult PayWithUsd
		(
			StoreSkuData storeData,
			int count,
			bool isRefund,
			IPlayerData playerData
		)
		{
			return PurchaseResult.Failed("PaymentsDisabled");
		}

		private static int GetPriceGold(StoreSkuData storeData)
		{
			return storeData.PriceGold;
		}

		private static int GetPriceMythril(StoreSkuData storeData)
		{
			return storeData.PriceMythril;
		}

		private static int GetBalanceGold(IPlayerData playerData)
		{
			return playerData.Gold;
		}

		/// <summary>
		/// Mythril is stored in the player's Premium field.
		/// </summary>
		private static int GetBalanceMythril(IPlayerData playerData)
		{
			return playerData.Premium;
		}

		private static void SetBalanceGold(IPlayerData playerData, int value)
		{
			playerData.Gold = value;
		}

		private static void SetBalanceMythril(IPlayerData playerData, int value)
		{
			playerData.Premium = value;
		}

		private static PurchaseResult Pay
		(
			StoreSkuData storeData,
			int count,
			bool isRefund,
			IPlayerData playerData,
			Func<StoreSkuData, int> getPrice,
			Func<IPlayerData, int> getBalance,
			Action<IPlayerData, int> setBalance,
			string insufficientBalance
		)
		{
			// Any payment through this routine, gold included, is refused while the Premium
			// balance is negative.
			if(playerData.Premium < 0)
			{
				return PurchaseResult.Failed("Store_NegativeMythrilBalance");
			}

			if (count <= 0)
			{
				return PurchaseResult.Failed("Store_InvalidQuantity");
			}

			int unitPrice = getPrice(storeData);
			// For example, price 100 and count 3 give a total of 300. A total of zero or less,
			// such as from an unpriced SKU or a product that wraps below 1, is refused as
			// unavailable.
			int totalPrice = unitPrice * count;
			if(totalPrice <= 0)
			{
				return PurchaseResult.Failed("Store_ItemUnavailable");
			}

			int playerBalance = getBalance(playerData);
			// The balance must cover the total for refunds as well as for purchases.
			if (playerBalance < totalPrice)
			{
				return PurchaseResult.Failed(insufficientBalance);
			}
			else
			{
				// The sign sets the direction: with a balance of 500 and a total of 300, a
				// purchase leaves 200 and a refund leaves 800.
				int refund = isRefund ? 1 : -1;
				int newPlayerBalance = playerBalance + totalPrice * refund;
				setBalance(playerData, newPlayerBalance);

				return new PurchaseResult(PurchaseResult.ResolutionT.Succeeded, count);
			}
		}
	}
}
