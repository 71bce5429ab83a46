/*
 * Upgrades a stored deck dictionary to version 19 by deleting its LastUsed key; null data or other
 * versions are left unchanged.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class DbDeckVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				int tryVersion = 19;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					data.TryDeleteKey("LastUsed");
					dataVersion = tryVersion;
				}
			}
			
			return true;
		}
	}
}
