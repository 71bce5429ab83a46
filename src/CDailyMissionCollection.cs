/*
 * Tracks a player's daily, breadcrumb, elite, special-event and faction missions on both sides of
 * the connection. SDailyMission wraps one mission state for the server side. It looks up the
 * mission's static definition, advances and caps progress, and queues progress messages. It also
 * decides whether a game event counts toward the mission. CDailyMissionCollection mirrors the
 * mission set on the client: it wraps every state entry in a CDailyMission, indexes them by GUID,
 * and applies server messages that add, remove, reroll, claim or update missions. After each
 * message it refreshes any mission panels in the scene. The wrappers hold the same state objects
 * as the state collection, so writes through a wrapper change that collection too.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class SDailyMission
	{
		/// <summary>
		/// Owning collection; supplies the log, the server settings used for special-event expiry,
		/// and the event dispatcher.
		/// </summary>
		private readonly SDailyMissionCollection Collection;

		/// <summary>
		/// Every property below reads or writes this object directly, so changes land in the
		/// caller's state.
		/// </summary>
		internal readonly SDailyMissionState State;

		private ILog Log
		{
			get { return Collection.Log; }
		}

		public GUID Guid
		{
			get { return State.Guid; }
		}

		/// <summary>
		/// Resolved from the mission database by GUID; null when the GUID is invalid, so members
		/// that read Data need a valid GUID.
		/// </summary>
		public DailyMissionData Data { get; private set; }

		public bool IsComplete
		{
			get { return State.IsComplete; }
			set { State.IsComplete = value; }
		}

		public bool IsDaily
		{
			get { return Data.Type == DailyMissionType.Daily; }
		}

		public bool IsFaction
		{
			get { return Data.Type == DailyMissionType.Faction; }
		}

		public DateTime Expiration
		{
			get { return State.Expires; }
		}

		/// <summary>
		/// Only elite and special-event missions can expire; every other type returns false.
		/// </summary>
		public bool IsExpired(DateTime now)
		{
			if (Data.Type == DailyMissionType.Elite)
			{
				// An elite mission with a TimeLimit of 0, or with a default (unset) Expiration,
				// never expires; otherwise it expires once Expiration is earlier than now.
				return Data.TimeLimit > 0 && Expiration != default(DateTime) && Expiration < now;
			}
			else if (Data.Type == DailyMissionType.SpecialEvent)
			{
				GameSettings gameSettings = Collection.serverSettings.GameSettings;
				SpecialEventsData activeEvent = WorldDatabase.GetSpecialEvent(now, gameSettings);
				// Expired when no special event is active at now, or when the active event is not
				// the one this mission belongs to.
				return activeEvent == null || Data.SpecialEvent != activeEvent.Guid;
			}
			return false;
		}

		public long CurrentValue
		{
			get { return State.CurrentValue; }
			set { State.CurrentValue = value; }
		}

		public SDailyMission(SDailyMissionCollection collection, SDailyMissionState state)
		{
			Collection = collection;
			State = state;
			Data = state.Guid != GUID.Invalid ? MTSingleton<DailyMissionDatabase>.Instance.Get(state.Guid) : null;
		}

		/// <summary>
		/// The copied state may carry a different GUID, so Data is looked up again after the copy.
		/// </summary>
		public void SetValues(SDailyMissionState other)
		{
			State.SetValues(other);
			Data = State.Guid != GUID.Invalid ? MTSingleton<DailyMissionDatabase>.Instance.Get(State.Guid) : null;
		}

		/// <summary>
		/// For each trigger that listens for CompleteMission and names a mission the player has
		/// already completed, progress is forced to the threshold through SetProgress, then a
		/// progress update is queued.
		/// </summary>
		public void RecheckCompletion(ref List<NetMessage> updateMessages, IPlayerData playerData)
		{
			if (Data.GameScriptEvents != null)
			{
				foreach (var eventTrigger in Data.GameScriptEvents)
				{
					if (eventTrigger.GameScriptEvent.HasFlags(GameScriptEvent.CompleteMission)
						&& eventTrigger.MissionGuid != GUID.Invalid
						&& playerData.MissionState.IsComplete(eventTrigger.MissionGuid))
					{
						SetProgress(ref updateMessages, Data.Threshold);
						// updateMessages is passed by ref so a null list is created on first use.
						XList.GetAndCreateIfNull(ref updateMessages).Add(new DailyMissionProgressUpdate_FeCl(Guid, CurrentValue, IsComplete));
					}
				}
			}
		}

		/// <summary>
		/// Routed through SetProgress so the expiry check, completion rule and change reporting all
		/// apply.
		/// </summary>
		public PersistenceTableAsFlags IncrementProgress(ref List<NetMessage> updateMessages, long amount)
		{
			return SetProgress(ref updateMessages, CurrentValue + amount);
		}

		/// <summary>
		/// Returns None and changes nothing when the mission is expired. Otherwise it stores the
		/// value, marks completion at the threshold and reports any change. Example with Threshold
		/// 5 on a daily mission at 3: SetProgress(5) sets IsComplete and fires
		/// CompleteDailyMission. It then queues an update and returns Player. Calling
		/// SetProgress(5) again changes nothing and returns None.
		/// </summary>
		public PersistenceTableAsFlags SetProgress(ref List<NetMessage> updateMessages, long value)
		{
			PersistenceTableAsFlags changedTables = PersistenceTableAsFlags.None;

			if (IsExpired(DateTime.UtcNow))
			{
				return changedTables;
			}

			long prevValue = CurrentValue;
			bool prevComplete = IsComplete;
			CurrentValue = value;
			// Completion is sticky: lowering the value later never clears IsComplete. The
			// daily-complete event fires only when the mission first reaches the threshold.
			if (CurrentValue >= Data.Threshold)
			{
				IsComplete = true;
				if (!prevComplete && Data.Type == DailyMissionType.Daily)
				{
					Collection.GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.CompleteDailyMission, MatchType.None, null, 1);
				}
			}

			// A message and the Player persistence flag are produced only when the value or the
			// completion flag actually changed.
			if (prevValue != CurrentValue || prevComplete != IsComplete)
			{
				XList.GetAndCreateIfNull(ref updateMessages).Add(new DailyMissionProgressUpdate_FeCl(Guid, CurrentValue, IsComplete));
				changedTables |= PersistenceTableAsFlags.Player;
			}

			return changedTables;
		}

		/// <summary>
		/// True when the mission has triggers, its match context accepts matchType, and at least
		/// one trigger shares a flag with gameEvent.
		/// </summary>
		public bool MatchesContext(GameScriptEventSet gameEvent, MatchType matchType, object context)
		{
			if (Data.GameScriptEvents == null)
			{
				return false;
			}

			if (Data.MatchContext == null || !Data.MatchContext.Match(matchType))
			{
				return false;
			}

			foreach (var eventTrigger in Data.GameScriptEvents)
			{
				if ((eventTrigger.GameScriptEvent & gameEvent).HasAnyFlags)
				{
					// For CompleteMission events the context must be the completed mission's GUID.
					// A trigger counts only if its MissionGuid equals that GUID. A non-GUID
					// context fails verification and skips the trigger.
					if (gameEvent.HasFlags(GameScriptEvent.CompleteMission))
					{
						if (!Log.Verify(context is GUID))
						{
							continue;
						}

						var completedMissionGuid = (GUID)context;
						if (eventTrigger.MissionGuid != completedMissionGuid)
						{
							continue;
						}
					}

					return true;
				}
			}

			return false;
		}

		public SDailyMissionState SerializeForClient()
		{
			return State.SerializeForClient();
		}

		public override string ToString()
		{
			return $"SDailyMission(guid:{Guid},isComplete:{IsComplete},value:{CurrentValue})";
		}
	}

	public class CDailyMissionCollection
	{
		private SDailyMissionStateCollection State;

		/// <summary>
		/// One index over daily, breadcrumb and faction missions. Each add method refuses a GUID
		/// already present, so a GUID sits in only one category. Empty daily slots are never
		/// indexed.
		/// </summary>
		private readonly Dictionary<GUID, CDailyMission> GuidToDailyMissions = new Dictionary<GUID, CDailyMission>();
		/// <summary>
		/// Daily slots; a slot whose GUID is invalid is empty and waits to be filled by
		/// HandleDailyMissionsAdded or a reroll.
		/// </summary>
		public readonly List<CDailyMission> DailyMissions = new List<CDailyMission>();
		/// <summary>
		/// Holds breadcrumb missions and also elite and special-event missions, as
		/// addBreadcrumbMission accepts all three types.
		/// </summary>
		public readonly List<CDailyMission> BreadcrumbMissions = new List<CDailyMission>();
		/// <summary>
		/// At most one mission per faction; adding a new one for a faction goes through
		/// removeFactionMission first.
		/// </summary>
		public readonly Dictionary<ManaType, CDailyMission> FactionMissions = new Dictionary<ManaType, CDailyMission>();

		/// <summary>
		/// Each wrapper is built over the entry from state, so the wrapper and the state list share
		/// the same mission object.
		/// </summary>
		public CDailyMissionCollection(SDailyMissionStateCollection state)
		{
			GuidToDailyMissions.Clear();
			DailyMissions.Clear();
			BreadcrumbMissions.Clear();
			State = state;
			if (state.DailyMissions != null)
			{
				foreach (var missionState in state.DailyMissions)
				{
					addDailyMission(new CDailyMission(missionState));
				}
			}
			if (state.BreadcrumbMissions != null)
			{
				foreach (var missionState in state.BreadcrumbMissions)
				{
					addBreadcrumbMission(new CDailyMission(missionState));
				}
			}
			if (state.FactionMissions != null)
			{
				foreach (var missionState in state.FactionMissions)
				{
					addFactionMission(missionState.Key, new CDailyMission(missionState.Value));
				}
			}
		}

		public DateTime LastDailyMissionsRefresh
		{
			get { return State.LastDailyMissionRefresh; }
		}

		public bool IsRerollAvailable(GameSettings gameSettings, DateTime serverTime)
		{
			// One reroll per refresh period: available only while the last reroll is earlier than
			// the most recent rewards refresh for serverTime.
			var lastRefreshTime = gameSettings.GetLastRewardsRefreshTime(serverTime);
			return State.LastReroll < lastRefreshTime;
		}

		private void addDailyMission(CDailyMission dailyMission)
		{
			// Accepts either an empty slot or a valid mission whose type is Daily; anything else
			// fails verification and is dropped.
			if(!XDebug.Verify(dailyMission.Guid == GUID.Invalid || (dailyMission.Data != null && dailyMission.Data.Type == DailyMissionType.Daily))) { return; }

			if (dailyMission.Guid == GUID.Invalid)
			{
				// The limit of three applies only to empty slots; empty slots are added to the
				// list but not to the GUID index.
				if(XDebug.Verify(DailyMissions.Count < 3))
				{
					DailyMissions.Add(dailyMission);
				}
				return;
			}

			CDailyMission current;
			if (!GuidToDailyMissions.TryGetValue(dailyMission.Guid, out current))
			{
				GuidToDailyMissions.Add(dailyMission.Guid, dailyMission);
				DailyMissions.Add(dailyMission);
			}
			else
			{
				// A duplicate GUID is logged and the new wrapper discarded, keeping the first one.
				XDebug.LogWarning(string.Format("Duplicate daily mission existing: {0} addAttempt: {1}", current, dailyMission));
			}
		}

		private void addBreadcrumbMission(CDailyMission breadcrumbMission)
		{
			if(!XDebug.Verify(breadcrumbMission.Guid != GUID.Invalid && breadcrumbMission.Data != null && (breadcrumbMission.Data.Type == DailyMissionType.Breadcrumb || breadcrumbMission.Data.Type == DailyMissionType.Elite || breadcrumbMission.Data.Type == DailyMissionType.SpecialEvent))) { return; }

			CDailyMission current;
			if (!GuidToDailyMissions.TryGetValue(breadcrumbMission.Guid, out current))
			{
				GuidToDailyMissions.Add(breadcrumbMission.Guid, breadcrumbMission);
				BreadcrumbMissions.Add(breadcrumbMission);
			}
			else
			{
				XDebug.LogWarning(string.Format("Duplicate breadcrumb mission existing: {0} addAttempt: {1}", current, breadcrumbMission));
			}
		}

		/// <summary>
		/// Drops the faction's mission from the state dictionary, the wrapper dictionary and the
		/// GUID index.
		/// </summary>
		private void removeFactionMission(ManaType faction)
		{
			if (State.FactionMissions != null && State.FactionMissions.ContainsKey(faction))
			{
				State.FactionMissions.Remove(faction);
			}
			if (FactionMissions.ContainsKey(faction))
			{
				var mission = FactionMissions[faction];
				if (mission != null)
				{
					GuidToDailyMissions.Remove(mission.Guid);
				}
				FactionMissions.Remove(faction);
			}
		}

		private void addFactionMission(ManaType faction, CDailyMission factionMission)
		{
			if(!XDebug.Verify(factionMission.Guid != GUID.Invalid && factionMission.Data != null && factionMission.Data.Type == DailyMissionType.Faction)) { return; }

			CDailyMission current;
			if (!GuidToDailyMissions.TryGetValue(factionMission.Guid, out current))
			{
				GuidToDailyMissions.Add(factionMission.Guid, factionMission);
				FactionMissions.Add(faction, factionMission);

				if (State != null)
				{
					if (State.FactionLevel == null)
					{
						State.FactionLevel = new Dictionary<ManaType, int>();
					}
					// The level is keyed by the mission data's faction and overwrites any level
					// stored earlier.
					State.FactionLevel[factionMission.Data.Faction] = factionMission.Data.FactionLevel;
				}
			}
			else
			{
				XDebug.LogWarning(string.Format("Duplicate faction mission existing: {0} addAttempt: {1}", current, factionMission));
			}
		}

		/// <summary>
		/// Returns null for unknown GUIDs, including the invalid GUID of an empty daily slot.
		/// </summary>
		public CDailyMission Get(GUID dailyMissionGuid)
		{
			CDailyMission result;
			GuidToDailyMissions.TryGetValue(dailyMissionGuid, out result);
			return result;
		}

		/// <summary>
		/// Yields filled daily slots first, then all breadcrumb-list missions; faction missions are
		/// not included.
		/// </summary>
		public IEnumerable<CDailyMission> DailyAndBreadcrumbMissions
		{
			get
			{
				if (DailyMissions != null)
				{
					foreach (var mission in DailyMissions)
					{
						if (mission.Guid != GUID.Invalid)
						{
							yield return mission;
						}
					}
				}
				if (BreadcrumbMissions != null)
				{
					foreach (var mission in BreadcrumbMissions)
					{
						yield return mission;
					}
				}
			}
		}

		/// <summary>
		/// Same sequence as DailyAndBreadcrumbMissions, followed by the mission of the selected
		/// Faction. That mission is yielded only when the faction's numeric value is 0 to 5 and a
		/// mission is stored for it.
		/// </summary>
		public IEnumerable<CDailyMission> ActiveMissions
		{
			get
			{
				if (DailyMissions != null)
				{
					foreach (var mission in DailyMissions)
					{
						if (mission.Guid != GUID.Invalid)
						{
							yield return mission;
						}
					}
				}
				if (BreadcrumbMissions != null)
				{
					foreach (var mission in BreadcrumbMissions)
					{
						yield return mission;
					}
				}
				var faction = Faction;
				CDailyMission factionMission;
				if ((int)faction >= 0 && (int)faction < 6 && FactionMissions != null && FactionMissions.TryGetValue(faction, out factionMission)
					&& factionMission != null)
				{
					yield return factionMission;
				}
			}
		}

		/// <summary>
		/// The panels are refreshed even when the GUID is unknown, and the method always returns
		/// true.
		/// </summary>
		public bool HandleDailyMissionProgressUpdate(DailyMissionProgressUpdate_FeCl message)
		{
			var wasComplete = false;
			var mission = Get(message.DailyMissionGuid);
			if (mission != null)
			{
				mission.CurrentValue = message.Progress;
				// True only on the transition from incomplete to complete. That transition stores
				// the current checksum as LastViewedDailyMissions.
				wasComplete = !mission.IsComplete && message.IsComplete;
				mission.IsComplete = message.IsComplete;
			}
			if (DailyMissionsPanel.IsInstantiated && DailyMissionsPanel.Instance.ExistsInScene())
			{
				DailyMissionsPanel.Instance.UpdateProgress(message.DailyMissionGuid);
			}
			if (FactionMissionsPanel.IsInstantiated && FactionMissionsPanel.Instance.ExistsInScene())
			{
				FactionMissionsPanel.Instance.UpdateProgress(message.DailyMissionGuid);
			}
			if (wasComplete)
			{
				GlobalSingleton<ClientController>.Instance.LastViewedDailyMissions = Checksum();
			}
			return true;
		}

		public bool HandleDailyMissionsAdded(DailyMissionsAdded_FeCl message)
		{
			if (!XDebug.Verify(message != null)) { return false; }
			if (!XDebug.Verify(DailyMissions != null)) { return false; }

			// The refresh time is copied only when the message carries a value later than
			// DateTime.MinValue.
			if (message.LastDailyMissionRefresh > DateTime.MinValue)
			{
				State.LastDailyMissionRefresh = message.LastDailyMissionRefresh;
			}

			if (message.Missions == null)
			{
				return true;
			}

			foreach (var newMission in message.Missions)
			{
				var data = MTSingleton<DailyMissionDatabase>.Instance.Get(newMission.Guid);
				// A daily mission fills the first empty slot and is indexed there; if no slot is
				// empty the mission is not stored.
				if (data.Type == DailyMissionType.Daily)
				{
					foreach (var missionSlot in DailyMissions)
					{
						if (!missionSlot.Guid.IsValid)
						{
							missionSlot.setValues(newMission);
							if (newMission.Guid.IsValid)
							{
								GuidToDailyMissions.Add(newMission.Guid, missionSlot);
							}
							break;
						}
					}
					if (DailyMissionsPanel.Instance.ExistsInScene())
					{
						var dailyMission = DailyMissionsPanel.Instance.DailyAndBreadcrumbMissions.FirstOrDefault(dm => dm.Guid == newMission.Guid);
						dailyMission?.UpdateDisplay(true);
					}
				}
				else if (data.Type == DailyMissionType.Faction)
				{
					// A faction mission replaces whatever the faction had. The state dictionary is
					// created if needed and holds the new entry before the wrapper is built over
					// it.
					removeFactionMission(data.Faction);
					DictionaryExtensions.GetOrCreate(ref State.FactionMissions)[data.Faction] = newMission;
					addFactionMission(data.Faction, new CDailyMission(newMission));
				}
				else if (XDebug.Verify((State.BreadcrumbMissions == null || State.BreadcrumbMissions.Find(ii => ii.Guid == newMission.Guid) == null)
					&& BreadcrumbMissions.Find(ii => ii.Guid == newMission.Guid) == null))
				{
					XList.GetAndCreateIfNull(ref State.BreadcrumbMissions).Add(newMission);
					addBreadcrumbMission(new CDailyMission(newMission));
					if (DailyMissionsPanel.Instance.ExistsInScene())
					{
						DailyMissionsPanel.Instance.AddBreadcrumbMission(newMission.Guid);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Daily slots are cleared in place rather than removed, keeping the slot list's length.
		/// Clearing also empties the shared state entry. Breadcrumb matches are removed from the
		/// list, walking backwards so RemoveAt does not skip entries.
		/// </summary>
		private void remove(GUID guid)
		{
			var data = MTSingleton<DailyMissionDatabase>.Instance.Get(guid);
			if (DailyMissions != null)
			{
				foreach (var mission in DailyMissions)
				{
					if (mission.Guid == guid)
					{
						GuidToDailyMissions.Remove(guid);
						mission.Clear();
						break;
					}
				}
			}
			if (BreadcrumbMissions != null)
			{
				for (int i = BreadcrumbMissions.Count - 1; i >= 0; i--)
				{
					var mission = BreadcrumbMissions[i];
					if (mission.Guid == guid)
					{
						GuidToDailyMissions.Remove(guid);
						BreadcrumbMissions.RemoveAt(i);
						mission.Clear();
					}
				}
			}
			// A faction entry is removed only when the mission stored for that faction has this
			// GUID, so a newer mission for the same faction survives.
			if (FactionMissions != null && data != null && data.Type == DailyMissionType.Faction)
			{
				if (State.FactionMissions != null && data != null && State.FactionMissions.ContainsKey(data.Faction))
				{
					var stateMate = State.FactionMissions[data.Faction];
					if (stateMate != null && stateMate.Guid == guid)
					{
						State.FactionMissions.Remove(data.Faction);
					}
				}
				if (FactionMissions.ContainsKey(data.Faction))
				{
					var mission = FactionMissions[data.Faction];
					if (mission != null && mission.Guid == guid)
					{
						GuidToDailyMissions.Remove(guid);
						FactionMissions.Remove(data.Faction);
					}
				}
			}
		}

		public bool HandleDailyMissionsRemoved(DailyMissionsRemoved_FeCl message)
		{
			if(!XDebug.Verify(message != null && DailyMissions != null)) { return false; }

			foreach (var removeMission in message.Missions)
			{
				remove(removeMission.Guid);
				// The panel is told to drop completed breadcrumb missions once per removed
				// mission.
				if (DailyMissionsPanel.IsInstantiated && DailyMissionsPanel.Instance.ExistsInScene())
				{
					DailyMissionsPanel.Instance.RemoveCompletedBreadCrumbMission();
				}
			}
			return true;
		}

		public bool HandleDailyMissionRerollResponseMessage(DailyMissionRerollResponse_FeCl message)
		{
			if(!XDebug.Verify(DailyMissions != null && message.Mission != null)) { return false; }

			// The matching slot is overwritten in place, and the GUID index moves from the old
			// GUID to the new one. LastReroll is recorded even when no slot matched.
			for (int i = 0, count = DailyMissions.Count; i < count; ++i)
			{
				if (DailyMissions[i].Guid == message.Guid)
				{
					if (DailyMissions[i].Guid.IsValid)
					{
						GuidToDailyMissions.Remove(DailyMissions[i].Guid);
					}
					DailyMissions[i].setValues(message.Mission);
					if (DailyMissions[i].Guid.IsValid)
					{
						GuidToDailyMissions.Add(DailyMissions[i].Guid, DailyMissions[i]);
					}
					break;
				}
			}
			State.LastReroll = message.LastReroll;
			return true;
		}

		public bool HandleDailyMissionClaimResponse(DailyMissionClaimResponse_FeCl message)
		{
			// Unknown GUIDs are not removed, but the faction panel is still told about the claim.
			if(Get(message.Guid) != null)
			{
				remove(message.Guid);
			}
			if (FactionMissionsPanel.IsInstantiated && FactionMissionsPanel.Instance.ExistsInScene())
			{
				FactionMissionsPanel.Instance.Claim(message.Guid);
			}
			return true;
		}

		/// <summary>
		/// Returns 0 when there is no state; otherwise the state's checksum is computed from the
		/// given seed.
		/// </summary>
		public uint Checksum(uint crc = 0)
		{
			if(State == null)
			{
				return 0;
			}

			return State.Checksum(crc);
		}

		public ManaType Faction
		{
			// Reads as Clear without state, and the setter does nothing in that case.
			get { return State == null ? ManaType.Clear : State.Faction; }
			set { if(State != null) State.Faction = value; }
		}

		/// <summary>
		/// Returns 0 for a faction with no recorded level.
		/// </summary>
		public int GetFactionLevel(ManaType faction)
		{
			var level = 0;
			if (State != null && State.FactionLevel != null)
			{
				State.FactionLevel.TryGetValue(faction, out level);
			}
			return level;
		}
	}

	/// <summary>
	/// Client wrapper around one mission state; when its GUID is invalid it is an empty daily slot.
	/// </summary>
	public class CDailyMission
	{
		internal readonly SDailyMissionState State;

		public GUID Guid
		{
			get { return State.Guid; }
			internal set { State.Guid = value; }
		}

		public DailyMissionData Data { get; private set; }

		public bool IsComplete
		{
			get { return State.IsComplete; }
			set { State.IsComplete = value; }
		}

		public long CurrentValue
		{
			get { return State.CurrentValue; }
			set { State.CurrentValue = value; }
		}

		public DateTime Expiration
		{
			get { return State.Expires; }
		}

		public uint Checksum(uint crc = 0)
		{
			return State.Checksum(crc);
		}

		public CDailyMission(SDailyMissionState state)
		{
			State = state;
			Data = state.Guid != GUID.Invalid ? MTSingleton<DailyMissionDatabase>.Instance.Get(state.Guid) : null;
		}

		/// <summary>
		/// Overwrites the shared state with the server's values and looks Data up again for the
		/// possibly new GUID.
		/// </summary>
		internal void setValues(SDailyMissionState other)
		{
			State.SetValues(other);
			Data = State.Guid != GUID.Invalid ? MTSingleton<DailyMissionDatabase>.Instance.Get(State.Guid) : null;
		}

		/// <summary>
		/// Returns the state to the empty-slot form: invalid GUID, not complete, zero progress and
		/// a default expiration.
		/// </summary>
		public void Clear()
		{
			State.Guid = GUID.Invalid;
			State.IsComplete = false;
			State.CurrentValue = 0;
			State.Expires = new DateTime();
		}

		public override string ToString()
		{
			return $"CDailyMission(guid:{Guid}, isComplete:{IsComplete}, value:{CurrentValue})";
		}
	}
}
