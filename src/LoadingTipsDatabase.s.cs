/*
 * Loads loading-tip records from the JSON resource named by filename, parses each tip's condition
 * string into an evaluable expression, then computes a CRC over the database and passes it with
 * that CRC to GameDatabase.Backup.
 */
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class LoadingTipData {
		public string EvalConditionStr;
		public IEval<long> EvalCondition;
		public float Weight;
		public string StringKey;

		public void PostProcess() {
			string errorstr;
			if (!EvalParser.TryParse(EvalConditionStr, out EvalCondition, out errorstr)) {
				XDebug.LogWarning("LoadingTipDb {0} Failed to parse condition: {1}: {2}", StringKey, EvalConditionStr, errorstr);
			}
		}
	}

	public class LoadingTipsDatabase : MTSingleton<LoadingTipsDatabase>, ISingleton {
		[OmitFromChecksum] const string filename = "LoadingTipsDb";
		public List<LoadingTipData> Tips = new List<LoadingTipData>();
		[OmitFromChecksum] public uint checksum;

		public ISingleton Init() {
			return LoadFromResource();
		}

		public static LoadingTipsDatabase LoadFromResource() {
			var db = Util.Json.FromJsonResouceFile<LoadingTipsDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			setPendingInstance(db);
			db.PostProcess();
			return db;
		}
		void PostProcess() {
			foreach(var tip in Tips) {
				tip.PostProcess();
			}
			// Runs only after every tip's condition has been parsed; a tip whose condition fails
			// to parse is just logged as a warning and stays in Tips.
			this.checksum = CRC32.AddObject(this, 0, null);
			XDebug.Log("LoadingTipsDb count: {0}   crc: {1:x}", Tips.Count, this.checksum);
			GameDatabase.Backup<LoadingTipsDatabase>(this, filename, checksum);
		}
	}
}
