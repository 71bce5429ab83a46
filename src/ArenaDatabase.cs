/*
 * Loads arena rows from a versioned JSON resource, checksums them with CRC32, logs and backs up
 * the result, and maps a win count to a reward GUID.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class ArenaDatabase
	{
		[NonSerialized, OmitFromChecksum]
		private const string filename = "ArenaDb";
		[NonSerialized, OmitFromChecksum]
		public uint checksum = 0;

		public List<ArenaData> data = new List<ArenaData>();



		private void PostSerialize()
		{
			checksum = CRC32.AddObject(this);

			XDebug.Log("ArenaDb: {0} rows   crc: {1:x}", data.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}


		public void PostProcess(WorldDatabase wdb)
		{
		}


		public static ArenaDatabase LoadFromResource(WorldDatabase wdb)
		{
			ArenaDatabase db = Json.FromJsonResouceFile<ArenaDatabase>(filename, Json.OptionFlags.PerformVersioning);


			db.PostSerialize();
			return db;
		}

		public GUID GetRewards(int winCount)
		{
			// The win count is used directly as the row index, so row 0 holds the reward for zero
			// wins; null data or an out-of-range count returns GUID.Invalid.
			if(XDebug.Verify(data != null && winCount >= 0 && winCount < data.Count))
			{
				return data[winCount].Reward;
			}

			return GUID.Invalid;
		}
	}
}
