/*
 * Upgrades a season info dictionary to version 12 by removing leagues whose stored Dbid doesn't
 * validate against their season, tier and index. Convert reads the season from "Index", walks the
 * "Tiers" dictionary, parses each key as a RankTier and hands that tier's data to convertTierInfo.
 * A missing Index, Tiers or Leagues, a tier key that won't parse, or a league that isn't a
 * dictionary or has no Index makes the conversion return false.
 */
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public static class SeasonInfoVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null && dataVersion < 12 && targetVersion >= 12)
			{
				int dataVersionCached = dataVersion;
				if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Index", out int season)))
				{
					return false;
				}
				if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Tiers", out Dictionary<string, object> tiersDict)))
				{
					return false;
				}
				foreach (KeyValuePair<string, object> tier in tiersDict)
				{
					if (!XDebug.Verify(EnumUtil.TryParse(tier.Key, out RankTier enumValue)))
					{
						return false;
					}
					// A tier value that isn't a dictionary arrives as null, and convertTierInfo
					// returns true for it, so that tier is skipped.
					if (!XDebug.Verify(convertTierInfo(dataVersionCached, targetVersion, season, enumValue, tier.Value as Dictionary<string, object>)))
					{
						return false;
					}
				}
				dataVersion = 12;
			}
			return true;
		}

		private static bool convertTierInfo(int dataVersion, int targetVersion, int season, RankTier tier, Dictionary<string, object> data)
		{
			if (data != null && dataVersion < 12 && targetVersion >= 12)
			{
				if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Leagues", out Dictionary<string, object> leagues)))
				{
					return false;
				}
				// Keys are collected first and deleted after the loop, because removing from a
				// Dictionary while enumerating it throws InvalidOperationException. A failure
				// inside the loop therefore returns before any league is removed.
				List<string> keysToRemove = new List<string>();
				foreach (KeyValuePair<string, object> league in leagues)
				{
					Dictionary<string, object> leagueData = league.Value as Dictionary<string, object>;
					if (!XDebug.Verify(leagueData != null))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.TryGetSubobject(leagueData, "Index", out int index)))
					{
						return false;
					}
					if (!SeasonInfo.IsValidLeagueDbid(leagueData.GetDbId("Dbid"), season, tier, index))
					{
						keysToRemove.Add(league.Key);
					}
				}
				foreach (string key in keysToRemove)
				{
					leagues.TryDeleteKey(key);
				}
				dataVersion = 12;
			}
			return true;
		}
	}
}
