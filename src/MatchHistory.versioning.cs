/*
 * Upgrades a stored match history dictionary to version 40 and then 50. It works down from the
 * "Matches" list into each match's "Players" list, and the per-player changes happen at that
 * bottom level. Each level runs only the steps between the data's version and the target, and
 * raises dataVersion after each step so the next check starts where the last one ended. At 40 a
 * player's "RP" is capped, and at 50 the player's "Id" and "Name" move into a new nested
 * "CachedPlayerName" dictionary.
 */
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using System.Collections.Generic;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
	public static class MatchHistoryVersioner
	{
		/// <summary>
		/// Upper bound written over larger RP values in the version 40 player step.
		/// </summary>
		private const int MaxRPSeason0 = 39999;

		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				if (dataVersion < 40 && targetVersion >= 40)
				{
					VersionerUtil.ConvertSubobjectList(dataVersion, 40, data, "Matches", new XVersion.ConversionFunction(convertMatchEntry), false);
					dataVersion = 40;
				}
				if (dataVersion < 50 && targetVersion >= 50)
				{
					VersionerUtil.ConvertSubobjectList(dataVersion, 50, data, "Matches", new XVersion.ConversionFunction(convertMatchEntry), false);
					dataVersion = 50;
				}
			}
			return true;
		}

		private static bool convertMatchEntry(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				if (dataVersion < 40 && targetVersion >= 40)
				{
					VersionerUtil.ConvertSubobjectList(dataVersion, 40, data, "Players", new XVersion.ConversionFunction(convertMatchEntryPlayer), false);
					dataVersion = 40;
				}
				if (dataVersion < 50 && targetVersion >= 50)
				{
					VersionerUtil.ConvertSubobjectList(dataVersion, 50, data, "Players", new XVersion.ConversionFunction(convertMatchEntryPlayer), false);
					dataVersion = 50;
				}
			}
			return true;
		}

		private static bool convertMatchEntryPlayer(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			return ConvertMatchEntryPlayerBase(dataVersion, targetVersion, data);
		}

		/// <summary>
		/// Returns false only when removing "Id" or "Name" fails verification; null data, or a
		/// range that skips both steps, returns true with nothing changed.
		/// </summary>
		public static bool ConvertMatchEntryPlayerBase(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				if (dataVersion < 40 && targetVersion >= 40)
				{
					// For example, an RP of 52000 becomes 39999, while a missing or smaller RP is
					// left as it is.
					if (VersionerUtil.TryGetSubobject(data, "RP", out int rp) && rp > MaxRPSeason0)
					{
						data["RP"] = MaxRPSeason0;
					}
					dataVersion = 40;
				}
				if (dataVersion < 50 && targetVersion >= 50)
				{
					Dictionary<string, object> cachedPlayerName = new Dictionary<string, object>();
					data["CachedPlayerName"] = cachedPlayerName;
					// The id is read before it is removed so it survives as
					// CachedPlayerName.AccountId; the new dictionary is already attached to data,
					// so it stays even if a removal below fails.
					DBID item = data.GetDbId("Id");
					cachedPlayerName["AccountId"] = item;
					if (!XDebug.Verify(data.Remove("Id")))
					{
						return false;
					}
					// Name is optional here; without one, CachedPlayerName holds only AccountId.
					if (VersionerUtil.TryGetSubobject(data, "Name", out string name))
					{
						cachedPlayerName["Name"] = name;
						if (!XDebug.Verify(data.Remove("Name")))
						{
							return false;
						}
					}
					dataVersion = 50;
				}
			}
			return true;
		}
	}
}
