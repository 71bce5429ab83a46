/*
 * Loads the area records from the "AreaDb" resource and offers lookups by GUID and by name. After
 * deserializing, LoadFromResource calls PostSerialize, which computes a checksum, logs the area
 * count and passes the data to WorldDatabase.Backup. The name index is not loaded. It is built
 * from byguid the first time Get(string) runs.
 */
using BrisaTec.Util;
using static BrisaTec.Util.Json;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class AreaData
    {
        public GUID guid;
        public string name;
        public string prefab;
    }

    [Serializable]
	public class AreaDatabase
	{
        public Dictionary<GUID, AreaData> byguid;

        [NonSerialized, OmitFromChecksum]
        private const string filename = "AreaDb";

		[NonSerialized, OmitFromChecksum]
		public uint checksum;

        [NonSerialized, OmitFromChecksum]
        public Dictionary<string, AreaData> byname;

        void PostSerialize()
        {
            // The checksum is taken at load time, before byname exists, because byname is only
            // filled later by Get(string).
            checksum = CRC32.AddObject(this);
            XDebug.Log("AreaDb areas: {0}   crc: {1:x}",
                byguid.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static AreaDatabase LoadFromResource(WorldDatabase wdb)
        {
            var result = Json.FromJsonResouceFile<AreaDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            // PostSerialize has to run before the result is handed out, so that checksum and the
            // backup reflect the loaded data.
            result.PostSerialize();
            return result;
        }

		public AreaData Get(GUID guid)
        {
            AreaData data;
            if (byguid.TryGetValue(guid, out data))
                return data;
            return null;
        }

        public AreaData Get(string name)
        {
            AreaData data;
            // The name index is built once from byguid. Entries added to byguid after this are
            // never seen by name lookups. Two areas with the same name make Dictionary.Add throw
            // an ArgumentException here.
            if (byname == null)
            {
                byname = new Dictionary<string, AreaData>();
                foreach (var kvp in byguid)
                {
                    byname.Add(
                        kvp.Value.name,
                        kvp.Value);
                }
            }
            if (byname.TryGetValue(name, out data))
                return data;
            return null;
        }
    }
}
