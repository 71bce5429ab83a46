/*
 * Chooses which login notification to show a player and records each display. GetNextNotification
 * scans the enabled notifications and keeps the highest-priority one that passes the display
 * limit, cooldown, condition and date window. IsValidCondition tests the condition string against
 * player flags, the starter pack offer and inventory, or a mission's completion.
 * AcknowledgeNotification then raises the per-player count and sets the timestamp that the next
 * selection checks.
 */
using System;

namespace BrisaTec.Ccg
{
	public class LoginNotificationData
	{
		public BrisaTec.GUID		Guid;
		public string			Name;
		public bool				IsEnabled;
		public int				Priority;
		public int				DisplayLimit;
		public bool				IsAllowedOnReturnToMainMenu;
		/// <summary>
		/// Measured from the player's LastDisplay using unbiased UTC time.
		/// </summary>
		public TimeSpan			DisplayCooldown;
		public string			Condition;
		public string			Prefab;
		public DateTime			Start;
		/// <summary>
		/// Start and End are compared with UtcNow plus SpecialEventsTimeBias, and both bounds are
		/// inclusive.
		/// </summary>
		public DateTime			End;
	}

	public class PlayerLoginNotificationData
	{
		public BrisaTec.GUID	Guid;
		public int			DisplayCount;
		public DateTime		LastDisplay;

		private PlayerLoginNotificationData()
		{
			
		}

		public PlayerLoginNotificationData(BrisaTec.GUID guid)
		{
			Guid = guid;
		}
	}

	public class SLoginNotificationController
	{
		private static BrisaTec.GUID StarterPackStoreGuid = new BrisaTec.GUID(1115760873083546225ul);

		static public BrisaTec.GUID GetNextNotification(ILog log, bool isLogin, IPlayerData playerData, GameSettings gameSettings)
		{
			// A player with no wins gets no notification.
			if (playerData.PlayStats.Wins < 1)
			{
				return BrisaTec.GUID.Invalid;
			}

			if (playerData.PlayerLoginNotificationData == null)
			{
				// AcknowledgeNotification reads this dictionary without a null check, so it
				// depends on it having been created here.
				playerData.PlayerLoginNotificationData = new System.Collections.Generic.Dictionary<BrisaTec.GUID, PlayerLoginNotificationData>();
			}
			
			LoginNotificationData max = null;
			foreach (LoginNotificationData data in BrisaTec.Util.MTSingleton<LoginNotificationDatabase>.Instance.byguid.Values)
			{
				if (!data.IsEnabled) continue;
				if (!isLogin && !data.IsAllowedOnReturnToMainMenu) continue;
				// Skips anything not above the current best before the costlier checks; on equal
				// priority, the one enumerated first is kept.
				if (max != null && max.Priority >= data.Priority) continue;
				if (!playerData.PlayerLoginNotificationData.TryGetValue(data.Guid, out PlayerLoginNotificationData persistedData))
				{
					// A notification never shown counts as 0 displays, with LastDisplay at
					// DateTime.MinValue; this record is not stored.
					persistedData = new PlayerLoginNotificationData(data.Guid);
				}
				if (persistedData.DisplayCount >= data.DisplayLimit) continue;
				// Example: LastDisplay at 10:00 with a 6-hour cooldown hides the notification
				// until 16:00.
				if (DateTime.UtcNow < persistedData.LastDisplay + data.DisplayCooldown) continue;
				if (!string.IsNullOrEmpty(data.Condition) && !IsValidCondition(log, playerData, persistedData, data)) continue;
				DateTime now = DateTime.UtcNow + gameSettings.SpecialEventsTimeBias;
				if (now < data.Start || now > data.End) continue;
				max = data;
			}
			if (max == null) return BrisaTec.GUID.Invalid;
			return max.Guid;
		}

		static private bool IsValidCondition(ILog log, IPlayerData playerData, PlayerLoginNotificationData persistedData, LoginNotificationData data)
		{
			// Known names must match exactly; any other condition is tried as the
			// IsMissionNotComplete: prefix, and an unrecognized one logs a warning and returns
			// false.
			switch (data.Condition)
			{
				case "IsGuestAccountAndNotPendingVerification":
					return ((playerData.Flags & PlayerDataStatusFlags.IsGuestAccount) != 0) && ((playerData.Flags & PlayerDataStatusFlags.IsAccountPendingVerification) == 0);

				case "IsEmailPendingVerification":
					return ((playerData.Flags & PlayerDataStatusFlags.IsAccountPendingVerification) != 0);

				case "HasPlayed2v2":
					return ((playerData.Flags & PlayerDataStatusFlags.HasPlayed2v2) != 0);

				case "IsStarterPackAvailable":
					{
						StoreSkuData starterPack = BrisaTec.Util.MTSingleton<StoreSkuDatabase>.Instance.Get(StarterPackStoreGuid, "");
						if (playerData.StoreSkuToLimitedOfferData == null ||
							!XDebug.Verify(starterPack != null) ||
							(playerData.Flags & PlayerDataStatusFlags.IsGuestAccount) != 0)
						{
							return false;
						}

						// A negative OfferDuration means no time limit; otherwise the player needs
						// a recorded time for the SKU in StoreSkuToLimitedOfferData and must still
						// be within OfferDuration of it.
						if (starterPack.OfferDuration >= TimeSpan.Zero)
						{
							if (playerData.StoreSkuToLimitedOfferData == null ||
								!playerData.StoreSkuToLimitedOfferData.TryGetValue(StarterPackStoreGuid, out DateTime purchaseTime) ||
								DateTime.UtcNow > (purchaseTime + starterPack.OfferDuration))
							{
								return false;
							}
						}

						var items = playerData?.Inventory?.Items;
						if (items == null)
						{
							return false;
						}

						// Only the first inventory item of that type is checked; a positive
						// quantity makes the condition false.
						foreach (var item in items)
						{
							if (item.ItemTypeGuid == StarterPackStoreGuid)
							{
								if (item.Quantity > 0)
								{
									return false;
								}
								break;
							}
						}
						return true;
					}
			}

			const string IsMissionNotCompleteItemPrefix = "IsMissionNotComplete:";
			if (data.Condition.StartsWith(IsMissionNotCompleteItemPrefix))
			{
				// The text after the prefix is matched against DailyMissionData.Name, so
				// "IsMissionNotComplete:Foo" looks up "Foo"; the first match in enumeration order
				// is used.
				string missionName = data.Condition.Substring(IsMissionNotCompleteItemPrefix.Length);
				DailyMissionData missionData = null;
				foreach (var v in BrisaTec.Util.MTSingleton<DailyMissionDatabase>.Instance.ByGuid.Values)
				{
					if (v.Name == missionName)
					{
						missionData = v;
						break;
					}
				}
				if (missionData == null)
				{
					log.LogWarning("{0}[{1} invalid mission condition: {2}", data.Name, data.Guid, data.Condition);
					return false;
				}

				// True only when the mission is neither a completed breadcrumb nor marked complete
				// for the player; a mission with no player record counts as not complete.
				if (playerData.DailyMissionCollection.HasCompletedBreadcrumbMission(missionData.Guid)) return false;

				var playerMissionData = playerData.DailyMissionCollection.Get(missionData.Guid);
				if (playerMissionData != null && playerMissionData.IsComplete) return false;

				return true;
			}

			log.LogWarning("{0}[{1} unhandled condition: {2}", data.Name, data.Guid, data.Condition);
			return false;
		}

		static public void AcknowledgeNotification(ILog log, BrisaTec.GUID notificationGuid, IPlayerData playerData)
		{
			// An unknown GUID fails Verify and nothing is recorded; otherwise the per-player
			// record is created on first display, and the count and time updated here feed
			// GetNextNotification's limit and cooldown checks.
			LoginNotificationData notificationData = BrisaTec.Util.MTSingleton<LoginNotificationDatabase>.Instance.Get(notificationGuid);
			if (log.Verify(notificationData != null))
			{
				if (!playerData.PlayerLoginNotificationData.TryGetValue(notificationGuid, out PlayerLoginNotificationData persistedData))
				{
					persistedData = new PlayerLoginNotificationData(notificationData.Guid);
					playerData.PlayerLoginNotificationData[notificationGuid] = persistedData;
				}

				persistedData.DisplayCount++;
				persistedData.LastDisplay = DateTime.UtcNow;
			}
		}
	}
}
