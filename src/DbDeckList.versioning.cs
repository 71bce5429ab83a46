/*
 * Upgrades a stored deck list to version 19: each value under Decks is passed to convertEntry,
 * which deletes its W, L and T keys.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class DbDeckListVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				int tryVersion = 19;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					// The conversion result is ignored, so this step reports success whatever
					// happens to the entries.
					VersionerUtil.ConvertSubobjectDictionaryValues(dataVersion, tryVersion, data, "Decks", convertEntry, true, false);
					dataVersion = tryVersion;
				}
			}

			return true;
		}

		private static bool convertEntry(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				int tryVersion = 19;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					data.TryDeleteKey("W");
					data.TryDeleteKey("L");
					data.TryDeleteKey("T");
					dataVersion = tryVersion;
				}
			}

			return true;
		}
	}
}
