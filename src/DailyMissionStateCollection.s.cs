/*
 * Holds a player's daily mission progress and turns a mission definition into game-script triggers
 * that advance it. SDailyMissionStateCollection groups the daily, breadcrumb and per-faction
 * mission states together with refresh and reroll times. Its Checksum folds only the daily and
 * breadcrumb lists, in list order. SDailyMissionState records one mission's progress and has copy
 * helpers. InitializeScript adds one session trigger per script event of the mission. Each
 * trigger's action increments that player's progress by the event's value.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
//-------------------------------------
namespace BrisaTec.Ccg
{
    public class SDailyMissionStateCollection
    {
        /// <summary>
        /// Caps how many daily missions a player holds at once.
        /// </summary>
        public const int            MaxDailyMissions    = 3;

        public ManaType             Faction             = ManaType.Clear;

        public List<SDailyMissionState>  DailyMissions;
        public List<SDailyMissionState>  BreadcrumbMissions;
        [DoNotTransmit]
        public HashSet<GUID>        CompletedBreadcrumbMissions;

        public DateTime             LastDailyMissionRefresh;
        public DateTime             LastReroll;
        public Dictionary<ManaType, int> FactionLevel;
        public Dictionary<ManaType, SDailyMissionState>  FactionMissions;

        [DoNotTransmit]
        public ulong                RollSeed;
        [DoNotTransmit, OmitIfDefault]
        public int                  EliteLevel          = 0;
        [DoNotTransmit, OmitIfDefault]
        public DateTime             LastEliteMission;

        /// <summary>
        /// Only DailyMissions and BreadcrumbMissions feed the CRC; a null list is skipped. Faction
        /// data, levels and dates do not affect the result.
        /// </summary>
        public uint Checksum(uint crc = 0)
        {
            if (DailyMissions != null)
            {
                for (int i = 0; i < DailyMissions.Count; ++i)
                {
                    crc = DailyMissions[i].Checksum(crc);
                }
            }
            if (BreadcrumbMissions != null)
            {
                for (int i = 0; i < BreadcrumbMissions.Count; ++i)
                {
                    crc = BreadcrumbMissions[i].Checksum(crc);
                }
            }
            return crc;
        }
    }

    public class SDailyMissionState
    {
        public GUID     Guid;
        public long     CurrentValue;
        public bool     IsComplete;
        [OmitIfDefault]
        public DateTime Expires;

        SDailyMissionState() { }
        public SDailyMissionState(GUID guid)
        {
            Guid = guid;
            Expires = default(DateTime);
        }

        /// <summary>
        /// Returns without adding anything if the mission is unknown or has no GameScriptEvents.
        /// </summary>
        public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, PlayerSetup playerSetup, GUID dailyMissionGuid)
        {
            DailyMissionDatabase db = DailyMissionDatabase.Instance;
            DailyMissionData data = db.Get(dailyMissionGuid);
            if (!XDebug.Verify(data != null)) { return; }
            if (data.GameScriptEvents == null) { return; }

            int playerIndex = gameSetup.FindPlayerIndex(playerSetup.id);

            foreach (DailyMissionData.EventTrigger trigger in data.GameScriptEvents)
            {
                GameScriptTrigger t = new GameScriptTrigger();
                // Every trigger built for the same player and mission gets the same name.
                t.Name = GetScriptTriggerName(playerIndex, dailyMissionGuid);
                t.Events = trigger.GameScriptEvent;

                // condition collects the actor and target checks; triggerCondition is the event's
                // own condition and may be null.
                IEval<long> condition = null, triggerCondition = trigger.TriggerConditionEval;
                if (trigger.ActorFlags != TargetFlagPreset.None)
                {
                    condition = new EvalCanTarget(gameSetup.FindPlayerIndex(playerSetup.id), trigger.ActorFlags, true);
                }
                if (trigger.TargetFlags != TargetFlagPreset.None)
                {
                    EvalCanTarget targetEval = new EvalCanTarget(gameSetup.FindPlayerIndex(playerSetup.id), trigger.TargetFlags, false);
                    // When both flag sets are present, the actor check and the target check are
                    // joined with a logical AND.
                    if (condition == null) { condition = targetEval; }
                    else { condition = new EvalBoolAnd(condition, targetEval); }
                }

                // Up to three checks are ANDed together. For example, target flags plus a trigger
                // condition give AND(targetEval, triggerCondition). With neither flag set nor a
                // trigger condition, no condition is added.
                if (condition != null && triggerCondition != null) { t.AddCondition(new GameScriptConditionEval(new EvalBoolAnd(condition, triggerCondition))); }
                else if (condition != null || triggerCondition != null) { t.AddCondition(new GameScriptConditionEval(condition == null ? triggerCondition : condition)); }

                // The action adds the event's ValueEval to this player's progress on this mission.
                t.AddAction(new GameScriptActionDailyMissionProgressIncrement(playerSetup, dailyMissionGuid, trigger.ValueEval));

                script.AddSessionTrigger(t);
            }
        }
        /// <summary>
        /// For example, player index 1 gives "Player[1].DailyMission[...]", with the GUID's string
        /// form inside the brackets.
        /// </summary>
        public static string GetScriptTriggerName(int playerIndex, GUID missionGuid) { return string.Format("Player[{0}].DailyMission[{1}]", playerIndex, missionGuid); }
        /// <summary>
        /// Uses the same form as the trigger name with ".Progress" appended.
        /// </summary>
        public static string GetProgressVariableName(int playerIndex, GUID missionGuid) { return string.Format("Player[{0}].DailyMission[{1}].Progress", playerIndex, missionGuid); }

        /// <summary>
        /// Returns a new object with all four fields copied.
        /// </summary>
        public SDailyMissionState Clone()
        {
            SDailyMissionState missionState = new SDailyMissionState(Guid);
            missionState.CurrentValue = CurrentValue;
            missionState.IsComplete = IsComplete;
            missionState.Expires = Expires;

            return missionState;
        }

        /// <summary>
        /// Copies the same four fields as Clone.
        /// </summary>
        public SDailyMissionState SerializeForClient()
        {
            SDailyMissionState missionState = new SDailyMissionState(Guid);
            missionState.CurrentValue = CurrentValue;
            missionState.IsComplete = IsComplete;
            missionState.Expires = Expires;

            return missionState;
        }

        public static SDailyMissionState SerializeForClientPlaceholder()
        {
            // GUID.Invalid makes Checksum skip this entry, so a placeholder leaves the CRC
            // unchanged.
            SDailyMissionState missionState = new SDailyMissionState(GUID.Invalid);
            missionState.CurrentValue = 0;
            missionState.IsComplete = false;
            missionState.Expires = default(DateTime);

            return missionState;
        }

        public uint Checksum(uint crc)
        {
            // Only the GUID and completion flag are hashed. Changes to CurrentValue or Expires do
            // not change the checksum, and invalid entries add nothing.
            if (Guid != GUID.Invalid)
            {
                crc = CRC32.Add(Guid.value, crc);
                crc = CRC32.Add(IsComplete, crc);
            }
            return crc;
        }

        /// <summary>
        /// Overwrites this object in place, so existing references see the new values; Clone
        /// allocates a new object instead.
        /// </summary>
        public void SetValues(SDailyMissionState other)
        {
            Guid = other.Guid;
            CurrentValue = other.CurrentValue;
            IsComplete = other.IsComplete;
            Expires = other.Expires;
        }
    }
}
