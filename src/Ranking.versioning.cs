/*
 * Upgrades a ranking dictionary through versions 12, 19 and 40. At 12 it prunes entries in its
 * "Data" list whose league id fails checks against the entry's own season and the tier and index
 * limits. At 19 it drops the top-level Tier, Rank and Points keys. At 40 it caps RP and HighestRP
 * in the season 0 nodes of Data. A Data entry that isn't a dictionary, has no Season, or has a
 * negative Season makes Convert return false.
 */
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using System.Collections.Generic;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
	public static class RankingVersioner
	{
		/// <summary>
		/// Cap written over season 0 RP and HighestRP values above it in the version 40 step.
		/// </summary>
		private const int MaxRPSeason0 = 39999;

		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				if (dataVersion < 12 && targetVersion >= 12)
				{
					if (VersionerUtil.TryGetSubobject(data, "Data", out List<object> elements))
					{
						// Walks backwards so that RemoveAt(i) only shifts entries already checked;
						// walking forwards would skip the entry after each removal.
						for (int i = elements.Count - 1; i >= 0; i--)
						{
							Dictionary<string, object> element = elements[i] as Dictionary<string, object>;
							if (!XDebug.Verify(element != null))
							{
								return false;
							}
							if (!XDebug.Verify(VersionerUtil.TryGetSubobject(element, "Season", out int season)))
							{
								return false;
							}
							if (!XDebug.Verify(season >= 0))
							{
								return false;
							}
							// An entry is kept only if its league id is valid, belongs to the
							// entry's own season, has a tier from Bronze to Champion and has a
							// league index of at most 2.
							DBID league = element.GetDbId("League");
							if (league == DBID.Invalid)
							{
								elements.RemoveAt(i);
							}
							else if (SeasonInfo.GetSeasonFromLeagueDbid(league) != season)
							{
								elements.RemoveAt(i);
							}
							else
							{
								RankTier tier = SeasonInfo.GetTierFromLeagueDbid(league);
								if (tier < RankTier.Bronze || tier > RankTier.Champion)
								{
									elements.RemoveAt(i);
								}
								else if (SeasonInfo.GetIndexFromLeagueDbid(league) > 2)
								{
									elements.RemoveAt(i);
								}
							}
						}
					}
					dataVersion = 12;
				}
				if (dataVersion < 19 && targetVersion >= 19)
				{
					data.TryDeleteKey("Tier");
					data.TryDeleteKey("Rank");
					data.TryDeleteKey("Points");
					dataVersion = 19;
				}
				if (dataVersion < 40 && targetVersion >= 40)
				{
					VersionerUtil.ConvertSubobjectListOptional(
						dataVersion,
						40,
						data,
						"Data",
						new XVersion.ConversionFunction(convertRankingNode),
						false);
					dataVersion = 40;
				}
			}
			return true;
		}

		/// <summary>
		/// Only season 0 nodes change. For example, RP 45000 and HighestRP 50000 both become 39999,
		/// while a season 1 node keeps its values; the version arguments are not used.
		/// </summary>
		private static bool convertRankingNode(int previousVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null && VersionerUtil.TryGetSubobject(data, "Season", out int season) && season == 0)
			{
				if (VersionerUtil.TryGetSubobject(data, "RP", out int rp) && rp > MaxRPSeason0)
				{
					rp = MaxRPSeason0;
					data["RP"] = MaxRPSeason0;
				}
				if (VersionerUtil.TryGetSubobject(data, "HighestRP", out int highestRP) && highestRP > MaxRPSeason0)
				{
					highestRP = MaxRPSeason0;
					data["HighestRP"] = MaxRPSeason0;
				}
			}
			return true;
		}
	}
}
