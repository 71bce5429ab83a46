/*
 * Weekly chest opening is gated by a daily cooldown, an energy pool measured in time, and an
 * emblem cost, and a successful open rolls a fixed loot table from a stored seed.
 * StoreWeeklyChestDataAccessor backs all of this state with the client controller's player data.
 * SStoreWeeklyChest reads and writes that state only through IStoreWeeklyChestDataAccessor.
 * OpenChest checks CanOpenInternal and generates items; only on success does it advance the seed,
 * energy timestamp, last-open time and emblems.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	internal class StoreWeeklyChestDataAccessor : IStoreWeeklyChestDataAccessor
	{
		public int Emblems
		{
			get { return GlobalSingleton<ClientController>.Instance.PlayerData.Emblems; }
			// Unlike the other properties, Emblems is written through LocalUpdateEmblems instead
			// of being assigned to PlayerData directly.
			set { GlobalSingleton<ClientController>.Instance.LocalUpdateEmblems(value); }
		}

		public System.DateTime LastOpen
		{
			get { return GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestLastOpen; }
			set { GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestLastOpen = value; }
		}

		public System.DateTime EnergyTimestamp
		{
			get { return GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestEnergyTimestamp; }
			set { GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestEnergyTimestamp = value; }
		}

		public ulong ChestSeed
		{
			get { return GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestSeed; }
			set { GlobalSingleton<ClientController>.Instance.PlayerData.WeeklyChestSeed = value; }
		}

		public GameSettings GameSettings { get { return GlobalSingleton<ClientController>.Instance.GameSettings; } }
	}

	public class SStoreWeeklyChest
	{
		private const string ErrorNotEnoughEmblems = "WeeklyChestNotEnoughEmblems";
		private const string ErrorOnCooldown = "WeeklyChestOnCooldown";

		private readonly IStoreWeeklyChestDataAccessor DataAccess;

		public readonly LootTable LootTable;

		public bool IsOnCooldown(System.DateTime serverTimeUtc) { return isOnCooldownInternal(serverTimeUtc); }
		public System.TimeSpan GetCooldown(System.DateTime serverTimeUtc) { return getCooldownInternal(serverTimeUtc); }

		public SStoreWeeklyChest(IStoreWeeklyChestDataAccessor dataAccess)
		{
			BrisaTec.Util.ArgumentNull.ThrowIf(dataAccess, "dataAccess");
			DataAccess = dataAccess;
			// The loot table is chosen by a fixed GUID and fetched once, at construction.
			LootTable = LootTableDatabase.Instance.Get(new GUID(668970731049259562ul));
		}

		public string CanOpen() { return CanOpenInternal(System.DateTime.UtcNow); }

		private bool isOnCooldownInternal(System.DateTime now) { return getCooldownInternal(now) > System.TimeSpan.FromSeconds(0.0); }

		/// <summary>
		/// sinceTime is the later of LastOpen (clamped so it is not after now) and now + cost −
		/// available energy. Example: cost 2h and 5h of energy give now − 3h. That time is snapped
		/// by GetLastRewardsRefreshTime, and the next open is one day after it. A positive result
		/// means the chest is on cooldown.
		/// </summary>
		private System.TimeSpan getCooldownInternal(System.DateTime now)
		{
			// We reset the timer on open only if we've surpassed the max accumulated energy: i.e. we hit the timer cooldown.
			System.DateTime energyResetTime = now + DataAccess.GameSettings.WeeklyChestEnergyCost;
			System.TimeSpan remainingEnergy = AvailableEnergy(now);
			System.DateTime sinceTime = BrisaTec.Util.XTime.Max(BrisaTec.Util.XTime.Min(DataAccess.LastOpen, now), energyResetTime - remainingEnergy);

			sinceTime = DataAccess.GameSettings.GetLastRewardsRefreshTime(sinceTime);

			System.DateTime nextOpen = sinceTime + System.TimeSpan.FromDays(1);
			return nextOpen - now;
		}

		/// <summary>
		/// Energy is the time elapsed since EnergyTimestamp, capped at WeeklyChestMaxEnergy.
		/// </summary>
		private System.TimeSpan AvailableEnergy(System.DateTime now) { return BrisaTec.Util.XTime.Min(now - DataAccess.EnergyTimestamp, DataAccess.GameSettings.WeeklyChestMaxEnergy); }

		private string CanOpenInternal(System.DateTime now)
		{
			if(isOnCooldownInternal(now))
				return ErrorOnCooldown;

			if(DataAccess.Emblems < DataAccess.GameSettings.WeeklyChestEmblemCost)
				return ErrorNotEnoughEmblems;

			return null;
		}

		public WeeklyChestOpenResponse_FeCl OpenChest(IServerSettings serverSettings, IPlayerData playerData)
		{
			System.DateTime now = System.DateTime.UtcNow;

			string errorString = CanOpenInternal(now);
			Rewards rewards = null;

			if(errorString == null)
			{
				// The 64-bit stored seed is truncated to 32 bits for Rng.
				BrisaTec.Util.Rng rng = new BrisaTec.Util.Rng((uint)DataAccess.ChestSeed);
				List<Item> items = new List<Item>();

				// If item generation fails, no state changes and the response carries
				// "InternalError".
				if(BrisaTec.XDebug.Verify(LootTable.GenerateItems(items, serverSettings, playerData, rng, null) == LootTableResult.Success))
				{
					rewards = new Rewards();
					rewards.AddLootTableResults(items, true);

					rewards.ConvertCoinToPacksAtCoinCap(playerData);

					// A new seed is stored only after a successful roll, so the next open rolls
					// differently while failed attempts keep the same seed.
					DataAccess.ChestSeed = rng.GenerateUlong();

					// Example: 10h of available energy and a cost of 4h leave 6h. EnergyTimestamp
					// becomes now − 6h, so AvailableEnergy reads 6h right away.
					System.TimeSpan remainingEnergy = AvailableEnergy(now);
					remainingEnergy -= DataAccess.GameSettings.WeeklyChestEnergyCost;

					DataAccess.EnergyTimestamp = now - remainingEnergy;
					DataAccess.LastOpen = now;

					DataAccess.Emblems = DataAccess.Emblems - DataAccess.GameSettings.WeeklyChestEmblemCost;
				}
				else
				{
					errorString = "InternalError";
				}
			}

			// The response always carries now and the current EnergyTimestamp. Rewards is null
			// whenever errorString is set.
			return new WeeklyChestOpenResponse_FeCl(0, rewards, now, DataAccess.EnergyTimestamp, errorString);
		}
	}
}
