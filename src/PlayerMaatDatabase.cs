/*
 * Loads PlayerMaat rows from a versioned JSON resource, checksums them with CRC32, then logs and
 * backs them up. It looks rows up by position, and maps a maat value to the row whose threshold
 * range contains it.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class PlayerMaatDatabase
	{
		[NonSerialized, OmitFromChecksum]
		private const string filename = "PlayerMaatDb";
		[NonSerialized, OmitFromChecksum]
		public uint checksum = 0;








		public List<PlayerMaatData> data = new List<PlayerMaatData>();




		private void PostSerialize()
		{
			checksum = CRC32.AddObject(this);

			XDebug.Log("PlayerMaatDb: {0} rows   crc: {1:x}", data.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}





		public static PlayerMaatDatabase LoadFromResource(WorldDatabase wdb)
		{
			PlayerMaatDatabase db = Json.FromJsonResouceFile<PlayerMaatDatabase>(filename, Json.OptionFlags.PerformVersioning);


			db.PostSerialize();
			return db;
		}

		public PlayerMaatData Get(int index)
		{
			// Each row's Index must equal its list position; any mismatch or out-of-range index
			// returns null.
			if(!XDebug.Verify(data != null && index >= 0 && index < data.Count && data[index].Index == index))
			{
				return null;
			}

			return data[index];
		}

		public int GetIndex(int maat)
		{
			if(!XDebug.Verify(data != null))
			{
				return 0;
			}

			// The binary search relies on rows being sorted ascending by Maat.
			int index = Algorithm.BinarySearch(data, maat, (a, b) => a.CompareTo(b.Maat));
			if(index < 0)
			{
				// On a miss, ~index is the insertion point, and the row before it is the last
				// threshold below maat. With thresholds 0, 100 and 250 and maat 180, the insertion
				// point is 2, so index 1; values below the first threshold clamp to 0.
				index = XMath.Max(0, ~index - 1);
			}

			if(!XDebug.Verify(index >= 0 && index < data.Count))
			{
				return 0;
			}

			PlayerMaatData match = data[index];
			XDebug.Verify(maat >= match.Maat);

			// The last row has no upper bound.
			if(index < data.Count - 1)
			{
				PlayerMaatData after = data[index + 1];
				XDebug.Verify(maat < after.Maat);
			}

			return index;
		}
	}
}
