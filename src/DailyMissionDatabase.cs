/*
 * Loads the daily mission definitions from a JSON resource and builds lookup views over them that
 * other code reads. LoadFromResource deserializes ByGuid, registers the object as the pending
 * singleton instance, then runs PostProcess. PostProcess post-processes each mission and sorts it
 * into breadcrumb, elite, special-event or per-faction lists. It then checks that every faction's
 * level list has no gaps, computes a CRC32 checksum and hands the database to GameDatabase.Backup.
 * The NonSerialized lists are null until PostProcess has run.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    //-------------------------------------
    // DailyMissionDatabase
    public class DailyMissionDatabase : MTSingleton<DailyMissionDatabase>, ISingleton
    {
        [OmitFromChecksum] const string         filename = "DailyMissionDb";
        [OmitFromChecksum] public uint          checksum;
        [OmitFromChecksum] public Dictionary<GUID, DailyMissionData>    ByGuid = new Dictionary<GUID, DailyMissionData>();
        /// <summary>
        /// Holds keys rather than data. Only breadcrumb missions with UnlockLevel above zero are
        /// listed, sorted by ascending UnlockLevel.
        /// </summary>
        [NonSerialized, OmitFromChecksum] public List<GUID>             BreadcrumbUnlock;
        [NonSerialized, OmitFromChecksum] public List<DailyMissionData> EliteMissions;
        /// <summary>
        /// Each list is indexed by the mission's FactionLevel, so slot j holds the level-j mission
        /// for that faction.
        /// </summary>
        [NonSerialized, OmitFromChecksum] public Dictionary<ManaType, List<DailyMissionData>>   FactionMissions;
        [NonSerialized, OmitFromChecksum] public List<DailyMissionData> SpecialMissions;

        //-------------------------------------
        public ISingleton Init() 
        { 
            return LoadFromResource(); 
        }

        //-------------------------------------
        public static DailyMissionDatabase LoadFromResource()
        {
            DailyMissionDatabase dailyMissionDatabase = Json.FromJsonResouceFile<DailyMissionDatabase>( filename, true, Json.OptionFlags.PerformVersioning );
            // The instance is registered before PostProcess, so post-processing and the checksum
            // run on the object already set as pending.
            setPendingInstance(dailyMissionDatabase);
            dailyMissionDatabase.PostProcess();
            return dailyMissionDatabase;
        }

        //-------------------------------------
        public DailyMissionData Get( GUID guid, string debugSource = "" )
        {
            DailyMissionData d;
            // A missing GUID is only logged; d stays null and null is returned, so callers must
            // check. debugSource only tags the warning.
            if( !ByGuid.TryGetValue(guid, out d) )
            {
                XDebug.LogWarning( "DailyMissionDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource );
            }
            return d;
        }
        
        //-------------------------------------
        public List<DailyMissionData> GetFactionMissions(ManaType faction)
        {
            // Returns null if PostProcess has not built the map or the faction has no entry;
            // otherwise it returns the shared list itself.
            if (!XDebug.Verify(FactionMissions != null)) { return null; }

            List<DailyMissionData> missions;
            if (!XDebug.Verify(FactionMissions.TryGetValue(faction, out missions))) { return null; }

            return missions;
        }

        //-------------------------------------
        void PostProcess()
        {
            // The derived collections are rebuilt from scratch on each call, so running this again
            // does not duplicate entries.
            BreadcrumbUnlock     = new List<GUID>();
            EliteMissions        = new List<DailyMissionData>();
            FactionMissions      = new Dictionary<ManaType, List<DailyMissionData>>();
            SpecialMissions      = new List<DailyMissionData>();
            foreach (KeyValuePair<GUID, DailyMissionData> kvp in ByGuid)
            {
                DailyMissionData data = kvp.Value;
                data.PostProcess();

                // A breadcrumb mission with UnlockLevel 0 matches none of the branches and lands
                // in no list.
                if (data.Type == DailyMissionType.Breadcrumb && data.UnlockLevel > 0)
                {
                    BreadcrumbUnlock.Add(kvp.Key);
                }
                else if (data.Type == DailyMissionType.Elite)
                {
                    EliteMissions.Add(data);
                }
                else if (data.Type == DailyMissionType.SpecialEvent)
                {
                    SpecialMissions.Add(data);
                }
                else if (data.Type == DailyMissionType.Faction && XDebug.Verify(data.Faction < ManaType.MaxFaction))
                {
                    List<DailyMissionData> faction;

                    if (!FactionMissions.TryGetValue(data.Faction, out faction))
                    {
                        faction = new List<DailyMissionData>();
                        FactionMissions.Add(data.Faction, faction);
                    }

                    // Pads with nulls up to the mission's level so it can be placed by index. For
                    // example, with levels 2 then 0, level 2 pads to [null, null] and is appended
                    // as slot 2. Level 0 then fills slot 0.
                    while (data.FactionLevel > faction.Count) { faction.Add(null); }

                    if (data.FactionLevel < faction.Count)
                    {
                        // A second mission with the same level fails this check and is dropped, so
                        // the first one stays in the slot.
                        if (XDebug.Verify(faction[data.FactionLevel] == null))
                        {
                            faction[data.FactionLevel] = data;
                        }
                    }
                    else
                    {
                        faction.Add(data);
                    }
                }
            }
            // The comparison looks each key up in ByGuid again, because BreadcrumbUnlock stores
            // GUIDs.
            BreadcrumbUnlock.Sort((GUID a, GUID b) => { return ByGuid[a].UnlockLevel.CompareTo(ByGuid[b].UnlockLevel); });
            // Elite missions end up in ascending MaxEliteLevel order.
            EliteMissions.Sort((DailyMissionData a, DailyMissionData b) => { return a.MaxEliteLevel.CompareTo(b.MaxEliteLevel); }) ;
            // Every faction from Blue up to MaxFaction is expected to have missions with no gaps in
            // levels; the null slots left by padding show up here.
            for (ManaType i = ManaType.Blue; i < ManaType.MaxFaction; ++i)
            {
                List<DailyMissionData> missions;
                if (XDebug.Verify(FactionMissions.TryGetValue(i, out missions), string.Format("DailyMissionDatabase - missing faction missions for {0}", i)))
                {
                    for (int j = 0; j < missions.Count; ++j)
                    {
                        // The result is ignored, so a missing level is reported but the scan
                        // carries on and the null stays in the list.
                        XDebug.Verify(missions[j] != null, string.Format("DailyMissionDatabase - missing level {0} faction mission in {1}", j, i));
                    }
                }
            }

            // The checksum is computed after every mission's PostProcess, so it covers the
            // post-processed state.
            checksum = CRC32.AddObject(this);
            XDebug.Log("DailyMissionDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum);

            GameDatabase.Backup(this, filename, checksum);
        }
    }
}
