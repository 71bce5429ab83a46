/*
 * Upgrades a serialized arena stage dictionary in ordered version steps, handing its GameState and
 * GameHistory subobjects to their own versioners. Each step runs only when the data is older than
 * the step and the target is at least the step. It then raises dataVersion so later steps convert
 * from the new version; data at 20 with target 42 runs the 26 and 42 steps and skips 50. Null data
 * is left alone and reported as success.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class ArenaStageVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				int tryVersion = 19;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					// Results are not inspected here, so this step advances dataVersion even if a
					// subobject conversion fails.
					VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "GameState", SGameVersioner.Convert);
					VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "GameHistory", GameHistoryVersioner.Convert);
					dataVersion = tryVersion;
				}

				tryVersion = 26;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "GameState", SGameVersioner.Convert)) ||
						!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "GameHistory", GameHistoryVersioner.Convert)))
					{
						return false;
					}

					dataVersion = tryVersion;
				}
				
				tryVersion = 42;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "GameState", SGameVersioner.Convert)))
					{
						return false;
					}

					dataVersion = tryVersion;
				}
				
				tryVersion = 50;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					// CachedPlayerName is created even when no Name string exists; a found Name is
					// moved into it and removed from the top level.
					var cachedPlayerNameDictionary = new Dictionary<string, object>();
					data["CachedPlayerName"] = cachedPlayerNameDictionary;
					if(VersionerUtil.TryGetSubobject<string>(data, "Name", out var playerName))
					{
						cachedPlayerNameDictionary["Name"] = playerName;
						if (!XDebug.Verify(data.Remove("Name")))
						{
							return false;
						}
					}
					
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "GameState", SGameVersioner.Convert)))
					{
						return false;
					}

					dataVersion = tryVersion;
				}
			}

			return true;
		}
	}
}
