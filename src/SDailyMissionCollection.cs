/*
 * Keeps one player's active missions: daily ones, a breadcrumb list that also holds elite and
 * special-event missions, and one faction mission per faction. All of them are rebuilt from, and
 * kept in step with, a persisted SDailyMissionStateCollection. AddMission writes a new
 * SDailyMissionState into State and indexes a wrapper for it through addInternal, and Remove takes
 * both out again. TryClaim removes a completed mission, advances the breadcrumb, elite or faction
 * progress for its type, queues any follow-up missions and then grants rewards.
 * RefreshDailyMissions and Reroll draw new daily missions with a weighted picker whose seed is
 * kept in State, and ToPersistenceFormat and SerializeForClient produce copies for storage and for
 * the client.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Server;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Every indexed wrapper is in GuidToDailyMissions and normally also in one type bucket:
	/// DailyMissions, BreadcrumbMissions or FactionMissions.
	/// </summary>
	public class SDailyMissionCollection
	{
		internal ILog						Log;
		internal IServerSettingsHandle		settingsHandle;
		internal SGameEventDispatcher		GameEventDispatcher;
		/// <summary>
		/// Reads through the handle on each access, so it reflects whatever settings the handle
		/// holds at that moment.
		/// </summary>
		internal IServerSettings			serverSettings
		{
			get { return this.settingsHandle.ServerSettings; }
		}

		/// <summary>
		/// Caps how many daily missions RefreshDailyMissions fills and when GetNextRefreshTime
		/// stops reporting a time, and sets the padded length of the client's daily list.
		/// </summary>
		public const int	MaxDailyMissions	= 3;

		/// <summary>
		/// Duplicate check for AddMission and addInternal, and the source for Get and Count.
		/// </summary>
		private readonly Dictionary<GUID, SDailyMission>	GuidToDailyMissions	= new Dictionary<GUID, SDailyMission>();

		public readonly List<SDailyMission>					DailyMissions		= new List<SDailyMission>();
		public readonly List<SDailyMission>					BreadcrumbMissions	= new List<SDailyMission>();
		/// <summary>
		/// Keyed by the mission data's faction, so only one faction mission per faction can be
		/// held. Missions yields only the entry for State.Faction.
		/// </summary>
		public readonly Dictionary<ManaType, SDailyMission>	FactionMissions		= new Dictionary<ManaType, SDailyMission>();

		public	int						EliteLevel						{ get { return (this.State == null) ? int.MaxValue : this.State.EliteLevel; } }

		/// <summary>
		/// Persisted record that this class edits directly. AddMission appends new states to its
		/// lists and maps, and Remove deletes them, so the buckets above and these collections have
		/// to change together.
		/// </summary>
		private SDailyMissionStateCollection	State;

		/// <summary>
		/// The completed set also receives special-event guids when they are claimed, so this
		/// returns true for those as well.
		/// </summary>
		public bool HasCompletedBreadcrumbMission(GUID missionGuid)
		{
			return (this.State != null && this.State.CompletedBreadcrumbMissions != null && this.State.CompletedBreadcrumbMissions.Contains(missionGuid));
		}

		/// <summary>
		/// Rebuilds the index from stored state. Daily entries with GUID.Invalid are skipped but
		/// stay in state.DailyMissions, and ToPersistenceFormat drops them on the next save.
		/// Breadcrumb entries are not filtered, and null faction entries are skipped.
		/// </summary>
		public SDailyMissionCollection(ILog log, IServerSettingsHandle settingsHandle, SGameEventDispatcher gameEventDispatcher, SDailyMissionStateCollection state)
		{
			this.Log				= log;
			this.settingsHandle		= settingsHandle;
			this.GameEventDispatcher	= gameEventDispatcher;

			this.GuidToDailyMissions.Clear();
			this.DailyMissions.Clear();
			this.BreadcrumbMissions.Clear();
			this.FactionMissions.Clear();

			this.State = state;
			if(state.DailyMissions != null)
			{
				foreach(SDailyMissionState missionState in state.DailyMissions)
				{
					if(missionState.Guid != GUID.Invalid)
						this.addInternal(new SDailyMission(this, missionState));
				}
			}
			if(state.BreadcrumbMissions != null)
			{
				foreach(SDailyMissionState missionState in state.BreadcrumbMissions)
					this.addInternal(new SDailyMission(this, missionState));
			}
			if(state.FactionMissions != null)
			{
				foreach(SDailyMissionState missionState in state.FactionMissions.Values)
				{
					if(missionState != null)
						this.addInternal(new SDailyMission(this, missionState));
				}
			}
		}

		/// <summary>
		/// On load, expires stale elite and special-event missions, then starts at most one
		/// breadcrumb and one mission for each faction that has none.
		/// </summary>
		public void UnlockMissionsOnLoad(IPlayerData playerData)
		{
			// Runs before the guards, so expired missions are removed even when playerData is null
			// or the database is not instantiated.
			this.ExpireMissions();

			if(playerData == null) return;
			if(this.State == null) return;
			if(MTSingleton<DailyMissionDatabase>.IsInstantiated == false) return;

			DailyMissionDatabase db = MTSingleton<DailyMissionDatabase>.Instance;

			// Start breadcrumbs
			if(db.BreadcrumbUnlock != null && this.BreadcrumbMissions != null && this.BreadcrumbMissions.Count == 0)
			{
				foreach(GUID missionGuid in db.BreadcrumbUnlock)
				{
					DailyMissionData missionData = db.Get(missionGuid);
					if(missionData == null) continue;
					if(missionData.Type != DailyMissionType.Breadcrumb) continue;
					// Stops the walk at the first breadcrumb above the player's level, so later
					// entries are never reached. Example: unlock levels 1, 5, 3 with the first
					// completed and player level 4; the level-5 entry breaks the loop and the
					// level-3 entry is not started.
					if(playerData.Level < missionData.UnlockLevel) break;
					
					if(this.State.CompletedBreadcrumbMissions != null
						&& this.State.CompletedBreadcrumbMissions.Contains(missionGuid) == true) continue;

					// Only the first eligible breadcrumb is started.
					this.AddMission(missionGuid);
					break;
				}
			}

			// Start faction missions, one per faction
			if(db.FactionMissions != null)
			{
				// Covers factions from Blue up to but not including MaxFaction.
				for(ManaType i = ManaType.Blue; i < ManaType.MaxFaction; i++)
				{
					if(this.State.FactionMissions != null)
					{
						// A non-null stored entry means this faction already has its mission.
						if(this.State.FactionMissions.ContainsKey(i) && this.State.FactionMissions[i] != null) continue;
					}

					List<DailyMissionData> missionArray;
					if(db.FactionMissions.TryGetValue(i, out missionArray) == false) continue;
					if(missionArray == null) continue;

					int missionCount = missionArray.Count;
					int missionIndex = 0;
					// TryGetValue leaves missionIndex at 0 when the faction has no stored level,
					// so a new player starts at the first mission in the faction's array.
					if(this.State.FactionLevel != null)
						this.State.FactionLevel.TryGetValue(i, out missionIndex);
					// A faction whose stored level has reached the array length has finished its
					// chain. Example: level 2 with 2 missions gives no new mission.
					if(missionIndex >= missionCount) continue;
					DailyMissionData missionData = missionArray[missionIndex];
					if(missionData == null) continue;

					// AddMission accepts this only if the mission's FactionLevel equals the stored
					// level, or 0 when none is stored.
					this.AddMission(missionData.Guid);
				}
			}			
		}

		/// <summary>
		/// Removes only elite and special-event missions in the breadcrumb list that are incomplete
		/// and expired as of the current UTC time, and returns true when any were removed.
		/// </summary>
		public bool ExpireMissions()
		{
			bool missionsModified = false;
			if(this.BreadcrumbMissions != null)
			{
				List<GUID> toRemove = null;

				foreach(SDailyMission mission in this.BreadcrumbMissions)
				{
					if(mission.Data == null)										{ continue; }
					if(mission.Data.Type != DailyMissionType.Elite &&
						mission.Data.Type != DailyMissionType.SpecialEvent)			{ continue; }
					if(mission.IsComplete == true)									{ continue; }
					if(mission.IsExpired(DateTime.UtcNow) == false)					{ continue; }

					// Guids are collected first and removed after the loop, because changing a
					// List<T> while it is being enumerated throws InvalidOperationException.
					XList.GetAndCreateIfNull(ref toRemove).Add(mission.Guid);
				}

				if(toRemove != null)
				{
					foreach(GUID toRemoveMission in toRemove)
						this.Remove(toRemoveMission);

					missionsModified = true;
				}
			}
			return missionsModified;
		}

		/// <summary>
		/// Four gates must all pass: the elite cooldown has elapsed, no breadcrumb-list mission is
		/// active (elite and special-event missions count), the database has elite missions, and
		/// EliteLevel is not above the last elite entry's MaxEliteLevel. Example: a 60-minute
		/// cooldown with the last elite mission 30 minutes ago returns false.
		/// </summary>
		public bool CanReceiveEliteMission(GameSettings gameSettings)
		{
			if(gameSettings == null) return false;
			if(this.State == null) return false;

			TimeSpan elapsed = DateTime.UtcNow - this.State.LastEliteMission;
			if(elapsed < TimeSpan.FromMinutes(gameSettings.EliteMissionCooldown))
				return false;

			if(this.BreadcrumbMissions != null && this.BreadcrumbMissions.Count > 0) return false;

			List<DailyMissionData> eliteMissions = MTSingleton<DailyMissionDatabase>.Instance.EliteMissions;
			if(eliteMissions == null || eliteMissions.Count == 0) return false;

			if(this.State.EliteLevel > eliteMissions[eliteMissions.Count - 1].MaxEliteLevel)
				return false;

			return true;
		}

		/// <summary>
		/// Same walk as the breadcrumb start in UnlockMissionsOnLoad, but it only reports the guid.
		/// It returns GUID.Invalid while any breadcrumb-list mission is active or when no
		/// breadcrumb qualifies.
		/// </summary>
		public GUID GetLevelupMission(IPlayerData playerData)
		{
			if(playerData == null) return GUID.Invalid;
			if(this.BreadcrumbMissions == null || this.BreadcrumbMissions.Count > 0) return GUID.Invalid;

			if(this.State == null) return GUID.Invalid;
			if(MTSingleton<DailyMissionDatabase>.IsInstantiated == false) return GUID.Invalid;
			if(MTSingleton<DailyMissionDatabase>.Instance.BreadcrumbUnlock == null) return GUID.Invalid;

			foreach(GUID missionGuid in MTSingleton<DailyMissionDatabase>.Instance.BreadcrumbUnlock)
			{
				DailyMissionData missionData = MTSingleton<DailyMissionDatabase>.Instance.Get(missionGuid);
				if(missionData == null) continue;
				if(missionData.Type != DailyMissionType.Breadcrumb) continue;
				if(playerData.Level < missionData.UnlockLevel) break;
				
				if(this.State.CompletedBreadcrumbMissions != null
					&& this.State.CompletedBreadcrumbMissions.Contains(missionGuid) == true) continue;

				return missionGuid;
			}

			return GUID.Invalid;
		}

		/// <summary>
		/// These properties read and write State directly, so changes here persist through
		/// ToPersistenceFormat.
		/// </summary>
		public DateTime		LastDailyMissionRefresh		{ get { return this.State.LastDailyMissionRefresh; } set { this.State.LastDailyMissionRefresh = value; } }
		public DateTime		LastReroll					{ get { return this.State.LastReroll; } set { this.State.LastReroll = value; } }
		/// <summary>
		/// Carries the picker's RNG position from one AddDailyMission call to the next and across
		/// saves.
		/// </summary>
		private ulong		RollSeed					{ get { return this.State.RollSeed; } set { this.State.RollSeed = value; } }

		/// <summary>
		/// Counts every tracked mission, including faction missions that Missions does not yield.
		/// </summary>
		public int Count
		{
			get { return (this.GuidToDailyMissions == null) ? 0 : this.GuidToDailyMissions.Count; }
		}


		/// <summary>
		/// Lazily yields daily missions, then breadcrumb-list missions, then faction missions whose
		/// data faction equals State.Faction. Faction missions for other factions are skipped, so
		/// OnGameEvent and GetActiveMissionGuids ignore them.
		/// </summary>
		public IEnumerable<SDailyMission> Missions
		{
			get
			{
				if(this.DailyMissions != null)
				{
					foreach(SDailyMission mission in this.DailyMissions)
						yield return mission;
				}

				if(this.BreadcrumbMissions != null)
				{
					foreach(SDailyMission mission in this.BreadcrumbMissions)
						yield return mission;
				}

				ManaType faction = this.State.Faction;
				// A State.Faction above MaxFaction skips every faction mission. Faction missions
				// are indexed only for factions below MaxFaction, so MaxFaction itself also
				// matches none.
				if(faction <= ManaType.MaxFaction && this.FactionMissions != null)
				{
					foreach(SDailyMission mission in this.FactionMissions.Values)
					{
						if(mission == null) continue;
						if(mission.Data.Faction != faction) continue;
						yield return mission;
					}
				}
			}
		}

		/// <summary>
		/// Routes by data type: Daily goes to DailyMissions, Faction to FactionMissions, and every
		/// other type (Breadcrumb, Elite, SpecialEvent) to BreadcrumbMissions. A guid already
		/// present is logged and the first wrapper is kept. The wrapper must have Data.
		/// </summary>
		private void addInternal(SDailyMission dailyMission)
		{
			if(XDebug.Verify(dailyMission.Data != null) == false) return;

			SDailyMission existing;
			if(this.GuidToDailyMissions.TryGetValue(dailyMission.Guid, out existing) == false)
			{
				this.GuidToDailyMissions.Add(dailyMission.Guid, dailyMission);
				if(dailyMission.Data.Type == DailyMissionType.Daily)
				{
					this.DailyMissions.Add(dailyMission);
				}
				else if(dailyMission.Data.Type == DailyMissionType.Faction)
				{
					if(XDebug.Verify(dailyMission.Data.Faction < ManaType.MaxFaction) == false) return;
					// Dictionary.Add throws if this faction already holds a mission under a
					// different guid, so at most one faction mission per faction is expected.
					this.FactionMissions.Add(dailyMission.Data.Faction, dailyMission);
				}
				else
				{
					this.BreadcrumbMissions.Add(dailyMission);
				}
				return;
			}

			this.Log.LogWarning("Duplicate daily mission existing: {0} addAttempt: {1}", existing, dailyMission);
		}


		/// <summary>
		/// Returns null when the guid is not tracked.
		/// </summary>
		public SDailyMission Get(GUID dailyMissionGuid)
		{
			SDailyMission dailyMission;
			this.GuidToDailyMissions.TryGetValue(dailyMissionGuid, out dailyMission);
			return dailyMission;
		}

		/// <summary>
		/// Finds the wrapper by searching the daily list, then the breadcrumb list, and finally the
		/// faction slot named by the guid's database entry. Nothing happens when no wrapper is
		/// found.
		/// </summary>
		public void Remove(GUID guid)
		{
			SDailyMission dm = null;
			if(this.DailyMissions != null)
				dm = this.DailyMissions.Find(mm => mm.Guid == guid);

			if(dm == null && this.BreadcrumbMissions != null)
				dm = this.BreadcrumbMissions.Find(mm => mm.Guid == guid);

			if(dm == null && this.FactionMissions != null)
			{
				// Needs the database entry to learn which faction slot to look in.
				DailyMissionData missionData = MTSingleton<DailyMissionDatabase>.Instance.Get(guid);
				if(XDebug.Verify(missionData != null) == true && missionData.Faction < ManaType.MaxFaction)
					this.FactionMissions.TryGetValue(missionData.Faction, out dm);
			}
			
			if(dm != null)
			{
				Remove(dm);
			}
		}

		/// <summary>
		/// Does nothing unless the wrapper's guid is still in the map. Otherwise it removes the
		/// wrapper from its bucket and its state from the matching State collection. A State list
		/// or map that becomes empty is set back to null, which matches the lazy creation in
		/// AddMission and the null checks elsewhere.
		/// </summary>
		public void Remove(SDailyMission dailyMission)
		{
			if(this.GuidToDailyMissions.Remove(dailyMission.Guid) == true)
			{
				if(dailyMission.IsDaily == true)
				{
					this.DailyMissions.Remove(dailyMission);
					this.State.DailyMissions.Remove(dailyMission.State);
					if(this.State.DailyMissions.Count == 0)
						this.State.DailyMissions = null;
				}
				else if(dailyMission.IsFaction == true)
				{
					ManaType mt = dailyMission.Data.Faction;
					// The faction slot is cleared only when it holds this same guid and the state
					// map exists.
					if(XDebug.Verify(this.FactionMissions != null
						&& this.FactionMissions.ContainsKey(mt) == true
						&& this.FactionMissions[mt] != null
						&& this.FactionMissions[mt].Guid == dailyMission.Guid
						&& this.State != null
						&& this.State.FactionMissions != null) == true)
					{
						this.FactionMissions.Remove(mt);
						this.State.FactionMissions.Remove(mt);
						if(this.State.FactionMissions.Count == 0)
							this.State.FactionMissions = null;
					}
				}
				else
				{
					this.BreadcrumbMissions.Remove(dailyMission);
					this.State.BreadcrumbMissions.Remove(dailyMission.State);
					if(this.State.BreadcrumbMissions.Count == 0)
						this.State.BreadcrumbMissions = null;
				}
			}
		}

		/// <summary>
		/// Builds the client copy. It leaves out CompletedBreadcrumbMissions, RollSeed, EliteLevel
		/// and LastEliteMission, which ToPersistenceFormat does include.
		/// </summary>
		public static SDailyMissionStateCollection SerializeForClient(SDailyMissionStateCollection state)
		{
			if(XDebug.Verify(state != null) == false) return null;

			SDailyMissionStateCollection ret = new SDailyMissionStateCollection();
			ret.DailyMissions = new List<SDailyMissionState>(MaxDailyMissions);
			int daily = 0;
			if(state.DailyMissions != null)
			{
				foreach(SDailyMissionState missionState in state.DailyMissions)
				{
					ret.DailyMissions.Add(missionState.SerializeForClient());
					daily++;
				}
			}

			// Pads the daily list to MaxDailyMissions with placeholders. Example: 1 stored daily
			// mission gives 1 real entry plus 2 placeholders; 3 or more gives no placeholders.
			for(; daily < MaxDailyMissions; daily++)
				ret.DailyMissions.Add(SDailyMissionState.SerializeForClientPlaceholder());

			if(state.BreadcrumbMissions != null)
			{
				ret.BreadcrumbMissions = new List<SDailyMissionState>();
				foreach(SDailyMissionState missionState in state.BreadcrumbMissions)
					ret.BreadcrumbMissions.Add(missionState.SerializeForClient());
			}

			ret.Faction = state.Faction;

			if(state.FactionLevel != null)
			{
				ret.FactionLevel = new Dictionary<ManaType, int>();
				foreach(KeyValuePair<ManaType, int> kvp in state.FactionLevel)
					ret.FactionLevel.Add(kvp.Key, kvp.Value);
			}

			if(state.FactionMissions != null)
			{
				ret.FactionMissions = new Dictionary<ManaType, SDailyMissionState>();
				foreach(KeyValuePair<ManaType, SDailyMissionState> kvp in state.FactionMissions)
				{
					// Faction keys above MaxFaction and null states are not sent.
					if(kvp.Key > ManaType.MaxFaction) continue;
					if(kvp.Value == null) continue;
					ret.FactionMissions.Add(kvp.Key, kvp.Value.SerializeForClient());
				}
			}

			ret.LastDailyMissionRefresh = state.LastDailyMissionRefresh;
			ret.LastReroll = state.LastReroll;
			return ret;
		}

		public SDailyMissionStateCollection SerializeForClient()
		{
			return SerializeForClient(this.State);
		}

		/// <summary>
		/// Checks that the mission exists and is complete, then removes it and flags the Player
		/// table before dispatching on its type. Because of this order, a type handler that returns
		/// an error still leaves the mission removed and the table flagged.
		/// </summary>
		public XResult<List<NetMessage>> TryClaim(
			ulong token, GUID dailyMissionGuid, IRng rng, IServerSettings serverSettings, IPlayerData playerData, SRewardsController rewardsController,
			ref PersistenceTableAsFlags changedTables)
		{
			SDailyMission mission = this.Get(dailyMissionGuid);
			if(mission == null)
			{
				this.Log.LogWarning("Failed find daily or breadcrumb mission guid: {0} on account: {1}[{2}] for claiming reward", dailyMissionGuid, playerData.Name, playerData.AccountId);
				return XResult<List<NetMessage>>.FromError("DailyMissionNotFound");
			}

			if(mission.IsComplete == false)
			{
				this.Log.LogWarning("Failed to claim incomplete mission guid: {0} on account: {1}[{2}]", dailyMissionGuid, playerData.Name, playerData.AccountId);
				return XResult<List<NetMessage>>.FromError("DailyMissionIncomplete");
			}

			this.Remove(mission);
			changedTables |= PersistenceTableAsFlags.Player;

			switch(mission.Data.Type)
			{
				case DailyMissionType.Daily:
					return this.tryClaimDailyMission(token, mission, rng, serverSettings, playerData, rewardsController, ref changedTables);
				case DailyMissionType.Breadcrumb:
				case DailyMissionType.Elite:
				case DailyMissionType.SpecialEvent:
					return this.tryClaimBreadcrumbOrEliteOrSpecialMission(token, mission, rng, serverSettings, playerData, rewardsController, ref changedTables);
				case DailyMissionType.Faction:
					return this.tryClaimFactionMission(token, mission, rng, serverSettings, playerData, rewardsController, ref changedTables);
				default:
					return XResult<List<NetMessage>>.FromError("InternalError");
			}
		}

		/// <summary>
		/// A daily claim needs no extra bookkeeping; the freed slot can be filled by a later
		/// RefreshDailyMissions.
		/// </summary>
		private XResult<List<NetMessage>> tryClaimDailyMission(
			ulong token, SDailyMission mission, IRng rng, IServerSettings serverSettings, IPlayerData playerData, SRewardsController rewardsController,
			ref PersistenceTableAsFlags changedTables)
		{
			List<NetMessage> results = new List<NetMessage>();

			return this.grantRewards(token, mission, rng, serverSettings, playerData, rewardsController, ref results, ref changedTables);
		}

		/// <summary>
		/// Rejects a guid already in the completed set. Breadcrumb and special-event guids join
		/// that set, while an elite claim raises EliteLevel by one instead, so elite guids are
		/// never marked completed here.
		/// </summary>
		private XResult<List<NetMessage>> tryClaimBreadcrumbOrEliteOrSpecialMission(
			ulong token, SDailyMission mission, IRng rng, IServerSettings serverSettings, IPlayerData playerData, SRewardsController rewardsController,
			ref PersistenceTableAsFlags changedTables)
		{
			if(this.State.CompletedBreadcrumbMissions != null
				&& this.State.CompletedBreadcrumbMissions.Contains(mission.Guid) == true)
			{
				this.Log.LogWarning("Failed to claim breadcrumb mission guid: {0} on account: {1}[{2}]. Already claimed", mission.Guid, playerData.Name, playerData.AccountId);
				return XResult<List<NetMessage>>.FromError("ErrorAlreadyClaimed");
			}

			List<NetMessage> results = new List<NetMessage>();
			if(mission.Data.Type == DailyMissionType.Breadcrumb)
				XHashSet.GetOrCreate(ref this.State.CompletedBreadcrumbMissions).Add(mission.Guid);
			else if(mission.Data.Type == DailyMissionType.Elite)
				this.State.EliteLevel++;
			else if(mission.Data.Type == DailyMissionType.SpecialEvent)
				XHashSet.GetOrCreate(ref this.State.CompletedBreadcrumbMissions).Add(mission.Guid);

			// Follow-ups that are completed or already tracked are skipped. Unknown guids are
			// logged, and newly added ones are sent to the client in a single message.
			if(mission.Data.FollowedByGuid != null)
			{
				List<SDailyMissionState> serializedForClient = new List<SDailyMissionState>();
				foreach(GUID followedByGuid in mission.Data.FollowedByGuid)
				{
					if(this.State.CompletedBreadcrumbMissions != null
						&& this.State.CompletedBreadcrumbMissions.Contains(followedByGuid) == true) continue;

					SDailyMission followedBy;
					if(this.GuidToDailyMissions.TryGetValue(followedByGuid, out followedBy) == false)
					{
						if(MTSingleton<DailyMissionDatabase>.Instance.Get(followedByGuid) != null)
						{
							SDailyMission newFollowedBy = this.AddMission(followedByGuid);
							if(newFollowedBy != null)
								serializedForClient.Add(newFollowedBy.State.SerializeForClient());
						}
						else
						{
							this.Log.LogWarning("Failed to find followed by guid: {0}", followedByGuid);
						}
					}
				}
				if(serializedForClient.Count > 0)
					results.Add(new DailyMissionsAdded_FeCl(serializedForClient, this.LastDailyMissionRefresh));
			}
			// grantRewards appends the claim response after any follow-up message queued above.
			return this.grantRewards(token, mission, rng, serverSettings, playerData, rewardsController, ref results, ref changedTables);
		}
		/// <summary>
		/// Claiming a faction mission moves its faction to the next level and adds that level's
		/// mission when the array has one.
		/// </summary>
		private XResult<List<NetMessage>> tryClaimFactionMission(
			ulong token, SDailyMission mission, IRng rng, IServerSettings serverSettings, IPlayerData playerData, SRewardsController rewardsController,
			ref PersistenceTableAsFlags changedTables)
		{
			ManaType mt = mission.Data.Faction;
			// The range check includes MaxFaction, unlike the checks in AddMission and
			// addInternal.
			if(mt < ManaType.Blue || mt > ManaType.MaxFaction)
			{
				this.Log.LogWarning("Invalid faction");
				return XResult<List<NetMessage>>.FromError("InternalError");
			}

			List<DailyMissionData> missionArray = MTSingleton<DailyMissionDatabase>.Instance.GetFactionMissions(mt);
			if(missionArray == null)
			{
				this.Log.LogWarning("Invalid faction");
				return XResult<List<NetMessage>>.FromError("InternalError");
			}

			// The stored level is raised before AddMission runs, because AddMission requires the
			// stored level to equal the next mission's FactionLevel. Example: claiming Blue level
			// 0 stores 1, and then missionArray[1] is added if it exists. Once the level reaches
			// the array length nothing is added, and UnlockMissionsOnLoad also skips that faction.
			int levelIdx = mission.Data.FactionLevel + 1;
			DictionaryExtensions.GetOrCreate(ref this.State.FactionLevel)[mission.Data.Faction] = levelIdx;

			List<NetMessage> results = new List<NetMessage>();

			if(levelIdx < missionArray.Count)
			{
				DailyMissionData missionData = missionArray[levelIdx];
				if(missionData != null && this.GuidToDailyMissions.ContainsKey(missionData.Guid) == false)
				{
					SDailyMission newFactionMission = this.AddMission(missionData.Guid);
					if(newFactionMission != null)
					{
						List<SDailyMissionState> serializedForClient = new List<SDailyMissionState>();
						serializedForClient.Add(newFactionMission.State.SerializeForClient());
						// The new faction mission is sent with DateTime.MinValue as the refresh
						// time, where the breadcrumb follow-up message carries
						// LastDailyMissionRefresh.
						results.Add(new DailyMissionsAdded_FeCl(serializedForClient, DateTime.MinValue));
					}
				}
			}

			return this.grantRewards(token, mission, rng, serverSettings, playerData, rewardsController, ref results, ref changedTables);
		}

		/// <summary>
		/// Rewards are the mission's gold plus its data rewards merged with rng. The table flags
		/// returned by Apply are OR'd into changedTables, and Apply is tagged with a reason string
		/// built from the mission guid.
		/// </summary>
		private XResult<List<NetMessage>> grantRewards(
			ulong token, SDailyMission mission, IRng rng, IServerSettings serverSettings, IPlayerData playerData, SRewardsController rewardsController,
			ref List<NetMessage> results,
			ref PersistenceTableAsFlags changedTables)
		{
			GUID missionGuid = mission.Guid;
			Rewards rewards = new Rewards();
			
			rewards.AddGold(mission.Data.RewardGold);
			if(mission.Data.Rewards != null)
				rewards.Merge(rng, serverSettings, playerData, mission.Data.Rewards);

			changedTables |= rewardsController.Apply(rewards, ref results, MatchType.None, string.Format("DailyMission_{0}", missionGuid));

			// The claim response always comes last in results, after any messages queued by the
			// claim handlers or by Apply.
			results.Add(new DailyMissionClaimResponse_FeCl(token, missionGuid, rewards));

			SMetrics.Instance.BeginWrite(new SMetricsDailyMissionClaim(playerData.AccountId, missionGuid));
			return XResult.FromResult(results);
		}

		//generates one mission per day since the last refresh, up to the free daily mission slots.
		//the initial login generates missions since last refresh will be 0
		public List<SDailyMissionState> RefreshDailyMissions(IPlayerData playerData, IServerSettings serverSettings, out bool dailyMissionsModified)
		{
			// Day count is the ceiling of the gap between the settings' refresh time for now and
			// the stored LastDailyMissionRefresh. Example: a gap of 1.5 days gives 2; with 1 daily
			// mission held there are 2 slots, so 2 missions are added.
			dailyMissionsModified = false;
			if(XDebug.Verify(playerData != null && serverSettings != null) == false) return null;
			if((playerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0) return null;

			DateTime lastTime = serverSettings.GameSettings.GetLastRewardsRefreshTime(DateTime.UtcNow);
			int lastRefreshDays = (int)Math.Ceiling((lastTime - this.LastDailyMissionRefresh).TotalDays);
			if(lastRefreshDays <= 0) return null;
			// The refresh time is advanced and the modified flag is set before the slot check, so
			// a full board still uses up the elapsed days instead of saving them for later.
			this.LastDailyMissionRefresh = lastTime;
			dailyMissionsModified = true;

			int missionCount = (this.DailyMissions?.Count).GetValueOrDefault();
			int missionSlots = MaxDailyMissions - missionCount;
			int refreshCount = Math.Min(lastRefreshDays, missionSlots);
			if(refreshCount <= 0) return null;

			List<SDailyMissionState> newDailyMissions = new List<SDailyMissionState>();
			for(int i=0;i<refreshCount;i++)
			{
				SDailyMission newMission = this.AddDailyMission(playerData.Level);

				// AddDailyMission returns null when the picker yields nothing or the pick is a
				// duplicate, and the loop stops then.
				if(newMission == null) break;
				newDailyMissions.Add(newMission.SerializeForClient());
				SMetrics.Instance.BeginWrite(new SMetricsDailyMissionAdd(playerData.AccountId, newMission.Guid));
			}

			return newDailyMissions;
		}

		/// <summary>
		/// Returns DateTime.MaxValue while daily missions are locked or the board is full.
		/// Otherwise it returns one day after the settings' refresh time for currentTime, without
		/// consulting LastDailyMissionRefresh.
		/// </summary>
		public DateTime	GetNextRefreshTime(IPlayerData playerData, IServerSettings serverSettings, DateTime currentTime)
		{
			if(XDebug.Verify(playerData != null && serverSettings != null) == false
				|| (playerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0
				|| (this.DailyMissions != null && this.DailyMissions.Count >= MaxDailyMissions))
			{
				return DateTime.MaxValue;
			}

			return serverSettings.GameSettings.GetLastRewardsRefreshTime(currentTime) + TimeSpan.FromDays(1);
		}

		/// <summary>
		/// Allowed once per refresh period: LastReroll must be earlier than the current refresh
		/// time. LastReroll is updated only when a replacement is found.
		/// </summary>
		public XResult<SDailyMission> Reroll(GameSettings gameSettings, IPlayerData playerData, GUID missionGuid)
		{
			SDailyMission newMission = null;
			
			DateTime lastTime = gameSettings.GetLastRewardsRefreshTime(DateTime.UtcNow);
			if(this.LastReroll < lastTime)
			{
				SDailyMission mission = this.Get(missionGuid);
				if(mission != null && mission.IsDaily == true)
				{
					// Tags are captured before the removal, so the rerolled mission's own name and
					// tags stay excluded and the replacement cannot be the same mission.
					HashSet<string> exclusiveTags = this.GetExclusiveTags();
					this.Remove(mission);

					newMission = this.AddDailyMission(playerData.Level, exclusiveTags);
					if(newMission != null)
					{
						this.LastReroll = DateTime.UtcNow;
						SMetrics.Instance.BeginWrite(new SMetricsDailyMissionReroll(playerData.AccountId, missionGuid));
						SMetrics.Instance.BeginWrite(new SMetricsDailyMissionAdd(playerData.AccountId, newMission.Guid));
					}
					else
						return XResult<SDailyMission>.FromError("InternalError");
				}
				else
				{
					this.Log.LogWarning("Failed to reroll mission guid {0} on {1}[{2}]: Not found", missionGuid, playerData.Name, playerData.AccountId);
					return XResult<SDailyMission>.FromError("DailyMissionNotFound");
				}
			}
			else
			{
				this.Log.LogWarning("Failed to reroll mission guid {0}: On cooldown. LastReroll: {1}.", missionGuid, this.LastReroll);
				return XResult<SDailyMission>.FromError("DailyMissionsRerollUnavailable");
			}

			return XResult.FromResult(newMission);
		}

		private SDailyMission AddDailyMission(int minLevel)
		{
			return AddDailyMission(minLevel, this.GetExclusiveTags());
		}

		/// <summary>
		/// Candidates are Daily-type database entries whose MinLevel is at most the minLevel
		/// argument (callers pass the player's level), whose Name is not in the exclusive set, and
		/// whose own tags do not overlap that set. The pick is weighted by PickWeight.
		/// </summary>
		private SDailyMission AddDailyMission(int minLevel, HashSet<string> exclusiveTags)
		{
			SDailyMission newDailyMission = null;
			Picker<DailyMissionData> picker = new Picker<DailyMissionData>(GetWeight);
			foreach(DailyMissionData missionData in MTSingleton<DailyMissionDatabase>.Instance.ByGuid.Values)
			{
				if(missionData.Type != DailyMissionType.Daily) continue;
				if(minLevel < missionData.MinLevel) continue;
				if(exclusiveTags.Contains(missionData.Name)) continue;
				if(missionData.ExclusiveTags != null && missionData.ExclusiveTags.Overlaps(exclusiveTags)) continue;
				picker.Add(missionData);
			}

			// The cast keeps only the low 32 bits of RollSeed. The seed is written back after the
			// pick, even when nothing was picked, so the next draw continues the sequence instead
			// of repeating it.
			Rng rng = new Rng((uint)this.RollSeed);
			DailyMissionData dailyMissionData = picker.Pick(rng);
			if(this.Log.Verify(dailyMissionData != null))
				newDailyMission = this.AddMission(dailyMissionData.Guid);

			this.RollSeed = rng.seed;
			return newDailyMission;
		}

		/// <summary>
		/// Returns null for a guid that is already tracked or missing from the database. Otherwise
		/// it creates a fresh state, appends it to the matching State collection, then wraps and
		/// indexes it.
		/// </summary>
		public SDailyMission AddMission(GUID guid)
		{
			SDailyMission existing;
			if(this.GuidToDailyMissions.TryGetValue(guid, out existing))
			{
				this.Log.LogError($"Duplicate mission found in player mission collection. guid:{guid}; existing:{existing};");
				return null;
			}

			SDailyMission newMission = null;
			DailyMissionData missionData = MTSingleton<DailyMissionDatabase>.Instance.Get(guid);
			if(missionData != null)
			{
				SDailyMissionState missionState = new SDailyMissionState(guid);
				if(missionData.Type == DailyMissionType.Daily)
				{
					XList.GetAndCreateIfNull(ref this.State.DailyMissions);
					this.State.DailyMissions.Add(missionState);
				}
				else if(missionData.Type == DailyMissionType.Faction)
				{
					if(XDebug.Verify(missionData.Faction < ManaType.MaxFaction) == true)
					{
						int levelIdx = 0;
						if(this.State.FactionLevel != null && this.State.FactionLevel.ContainsKey(missionData.Faction))
							levelIdx = this.State.FactionLevel[missionData.Faction];

						// The stored level (0 when absent) must equal the mission's FactionLevel,
						// which keeps faction missions in chain order.
						if(levelIdx != missionData.FactionLevel)
						{
							this.Log.LogWarning("Unexpected faction level in AddMission.");
							return null;
						}

						DictionaryExtensions.GetOrCreate(ref this.State.FactionMissions).Add(missionData.Faction, missionState);
						// Writes the level even when it was absent, so a first faction mission
						// records level 0 explicitly.
						DictionaryExtensions.GetOrCreate(ref this.State.FactionLevel)[missionData.Faction] = missionData.FactionLevel;
					}
				}
				else
				{
					XList.GetAndCreateIfNull(ref this.State.BreadcrumbMissions);
					this.State.BreadcrumbMissions.Add(missionState);

					// Elite missions get an expiry only when TimeLimit is positive, in minutes.
					// LastEliteMission restarts the cooldown checked by CanReceiveEliteMission.
					if(missionData.Type == DailyMissionType.Elite)
					{
						DateTime now = DateTime.UtcNow;
						if(missionData.TimeLimit > 0)
							missionState.Expires = now + TimeSpan.FromMinutes(missionData.TimeLimit);
						this.State.LastEliteMission = now;
					}
				}
				newMission = new SDailyMission(this, missionState);
				this.addInternal(newMission);
				
			}
			else
			{
				this.Log.LogWarning("Failed to find daily or breadcrumb mission guid: {0}", guid);
			}

			return newMission;
		}

		/// <summary>
		/// Looks only at the missions yielded by Missions, so other factions' missions are
		/// excluded. Returns null rather than an empty list when none is incomplete with a matching
		/// MatchContext.
		/// </summary>
		public List<GUID> GetActiveMissionGuids(MatchType matchType, bool vsPlayers = false)
		{
			List<GUID> missionGuids = null;
			foreach(SDailyMission mission in this.Missions)
			{
				DailyMissionData data = MTSingleton<DailyMissionDatabase>.Instance.Get(mission.Guid);
				if(data != null)
				{
					if(mission.IsComplete == false && data.MatchContext != null && data.MatchContext.Match(matchType, vsPlayers))
						XList.GetAndCreateIfNull(ref missionGuids).Add(mission.Guid);
				}
				else
				{
					this.Log.LogWarning("Failed to find daily mission guid: {0}", mission.Guid);
				}
			}
			return missionGuids;
		}

		/// <summary>
		/// Only missions yielded by Missions receive progress, so faction missions outside
		/// State.Faction do not advance.
		/// </summary>
		public void OnGameEvent(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value)
		{
			foreach(SDailyMission mission in this.Missions)
			{
				if(mission.MatchesContext(gameEvent, matchType, context) == true)
					mission.IncrementProgress(ref updateMessages, value);
			}
		}

		/// <summary>
		/// Builds the set from the Name and ExclusiveTags of every held daily mission. Example:
		/// holding a mission named A with tags {X} yields {A, X}, which blocks candidates named A
		/// or X and candidates tagged A or X.
		/// </summary>
		private HashSet<string> GetExclusiveTags()
		{
			HashSet<string> exclusiveTags = new HashSet<string>();
			if(this.DailyMissions != null)
			{
				foreach(SDailyMission mission in this.DailyMissions)
				{
					exclusiveTags.Add(mission.Data.Name);
					if(mission.Data.ExclusiveTags != null)
						exclusiveTags.UnionWith(mission.Data.ExclusiveTags);
				}
			}
			return exclusiveTags;
		}

		/// <summary>
		/// Returns true only when the faction changes. It adds and removes no missions; it only
		/// changes which faction mission Missions yields.
		/// </summary>
		public bool SetFaction(ManaType faction)
		{
			if(XDebug.Verify(this.State != null) == false) return false;

			if(this.State.Faction == faction) return false;
			this.State.Faction = faction;
			
			return true;
		}

		/// <summary>
		/// Weight callback for the Picker in AddDailyMission.
		/// </summary>
		private static int GetWeight(DailyMissionData data)
		{
			return data.PickWeight;
		}

		/// <summary>
		/// Copies State for storage by cloning each entry. Invalid daily guids are dropped, and the
		/// daily list stays null when no valid one remains. Null faction entries are kept as null.
		/// </summary>
		public SDailyMissionStateCollection ToPersistenceFormat()
		{
			SDailyMissionStateCollection states = new SDailyMissionStateCollection();
			if(this.State.DailyMissions != null)
			{
				foreach(SDailyMissionState dailyMission in this.State.DailyMissions)
				{
					if(dailyMission.Guid.IsValid == false) continue;
					XList.GetAndCreateIfNull(ref states.DailyMissions).Add(dailyMission.Clone());
				}
			}

			if(this.State.BreadcrumbMissions != null)
			{
				states.BreadcrumbMissions = new List<SDailyMissionState>();
				foreach(SDailyMissionState breadcrumbMission in this.State.BreadcrumbMissions)
					states.BreadcrumbMissions.Add(breadcrumbMission.Clone());
			}

			if(this.State.CompletedBreadcrumbMissions != null)
			{
				states.CompletedBreadcrumbMissions = new HashSet<GUID>(this.State.CompletedBreadcrumbMissions);
			}

			states.Faction = this.State.Faction;
			if(this.State.FactionLevel != null)
			{
				states.FactionLevel = new Dictionary<ManaType, int>();
				foreach(KeyValuePair<ManaType, int> kvp in this.State.FactionLevel)
					states.FactionLevel.Add(kvp.Key, kvp.Value);
			}

			if(this.State.FactionMissions != null)
			{
				states.FactionMissions = new Dictionary<ManaType, SDailyMissionState>();
				foreach(KeyValuePair<ManaType, SDailyMissionState> kvp in this.State.FactionMissions)
					states.FactionMissions.Add(kvp.Key, kvp.Value?.Clone());
			}

			states.LastDailyMissionRefresh = this.State.LastDailyMissionRefresh;
			states.LastReroll = this.State.LastReroll;
			states.RollSeed = this.State.RollSeed;
			states.EliteLevel = this.State.EliteLevel;
			states.LastEliteMission = this.State.LastEliteMission;
			return states;
		}

		/// <summary>
		/// Client-side request: does nothing when no ClientController exists or its IsMob is true,
		/// and otherwise sends DailyMissionGenerateNext_ClFe.
		/// </summary>
		public static void RefreshDailyMissions()
		{
			if(GlobalSingleton<ClientController>.IsInstantiated == false)
				return;
			if(GlobalSingleton<ClientController>.Instance.IsMob == true)
				return;
			GlobalSingleton<ClientController>.Instance.Send(new DailyMissionGenerateNext_ClFe());
		}
	}
}
