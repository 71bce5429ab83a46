/*
 * Loads the achievement specs from a JSON resource into a singleton keyed by GUID, then normalizes
 * each entry. Loading always yields a usable database, because a missing file or a missing map
 * becomes an empty one. The instance is set as pending before post-processing runs. Get reports
 * unknown GUIDs as a warning and returns null.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AchievementDatabase : MTSingleton<AchievementDatabase>, ISingleton
    {
        [OmitFromChecksum] const string filename = "AchievementDb";
        [OmitFromChecksum] public uint checksum;
        public Dictionary<GUID, AchievementSpec> ByGuid = new Dictionary<GUID, AchievementSpec>();

        public ISingleton Init()
        {
            return LoadFromResource();
        }

        /// <summary>Achievements are optional content: without the file the database is empty.</summary>
        public static AchievementDatabase LoadFromResource()
        {
            AchievementDatabase db = Json.FromJsonResouceFile<AchievementDatabase>(filename, false, Json.OptionFlags.PerformVersioning);
            if (db == null)
            {
                db = new AchievementDatabase();
            }
            if (db.ByGuid == null)
            {
                db.ByGuid = new Dictionary<GUID, AchievementSpec>();
            }
            setPendingInstance(db);
            db.PostProcess();
            return db;
        }

        public AchievementSpec Get(GUID guid, string debugSource = "")
        {
            AchievementSpec spec;
            if (!ByGuid.TryGetValue(guid, out spec))
            {
                XDebug.LogWarning("AchievementDatabase: GUID[{0}] not found. Source:{1}", guid, debugSource);
            }
            // spec is null when the GUID is not found, so callers must check the result.
            return spec;
        }

        void PostProcess()
        {
            foreach (KeyValuePair<GUID, AchievementSpec> kvp in ByGuid)
            {
                // A null entry is reported and skipped rather than aborting the whole load.
                if (!XDebug.Verify(kvp.Value != null, "AchievementDatabase: null entry {0}", kvp.Key))
                {
                    continue;
                }
                // An entry without its own GUID takes its dictionary key. An entry with a
                // different GUID only fails the verification and is still post-processed.
                if (kvp.Value.Guid == GUID.Invalid)
                {
                    kvp.Value.Guid = kvp.Key;
                }
                XDebug.Verify(kvp.Value.Guid == kvp.Key, "AchievementDatabase: {0} stored under {1}", kvp.Value, kvp.Key);
                kvp.Value.PostProcess();
            }
        }
    }
}
