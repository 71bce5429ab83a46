/*
 * Upgrades a daily mission collection dictionary through versions 10, 28 and 33, each step gated
 * on the current dataVersion and the target. Version 10 renames the mission list key, version 28
 * drops repeated missions by Guid from both the daily and breadcrumb lists, and version 33 deletes
 * two stored times. The V10, V28 and V33 classes name the keys each step uses; V28 reuses the V10
 * name because the list has already been renamed by then.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class DailyMissionCollectionVersioner
	{
#region Conversion

		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				int tryVersion = 10;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					// Collection named incorrectly
					if (!XDebug.Verify(data.Rename(V10.Key.ListName, V10.Key.DailyMissionsInCollection)))
					{
						return false;
					}

					dataVersion = tryVersion;
				}

				tryVersion = 28;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					// Remove duplicates from missions
					if (VersionerUtil.TryGetSubobject(data, V28.Key.DailyMissions, out List<object> dailyMissionList))
					{
						var seenGuids = new HashSet<GUID>();
						// Loops over a copy because entries are removed from dailyMissionList
						// during the loop, which a foreach over the list itself would not allow.
						foreach (var mission in new List<object>(dailyMissionList))
						{
							// Entries that are not dictionaries are kept as they are; a dictionary
							// with a missing or unparsable Guid string aborts the whole conversion
							// with false.
							if (mission is Dictionary<string, object> missionInfo)
							{
								if (!XDebug.Verify(VersionerUtil.TryGetSubobject<string>(missionInfo, V28.Key.MissionGuid, out var guidString)))
								{
									return false;
								}

								if (!XDebug.Verify(GUID.TryParse(guidString, out var missionGuid)))
								{
									return false;
								}

								// HashSet.Add is false for a Guid already seen, so the first copy
								// stays and later ones are removed; Guids A, B, A leave A, B.
								if (seenGuids.Add(missionGuid))
								{
									continue;
								}

								if (!XDebug.Verify(dailyMissionList.Remove(mission)))
								{
									return false;
								}
							}
						}
					}

					if (VersionerUtil.TryGetSubobject(data, V28.Key.Breadcrumbs, out List<object> breadcrumbList))
					{
						var seenGuids = new HashSet<GUID>();
						// Breadcrumb missions are deduplicated separately, so the same Guid may
						// stay once in each list.
						foreach (var mission in new List<object>(breadcrumbList))
						{
							if (mission is Dictionary<string, object> missionInfo)
							{
								if (!XDebug.Verify(VersionerUtil.TryGetSubobject<string>(missionInfo, V28.Key.MissionGuid, out var guidString)))
								{
									return false;
								}

								if (!XDebug.Verify(GUID.TryParse(guidString, out var missionGuid)))
								{
									return false;
								}

								if (seenGuids.Add(missionGuid))
								{
									continue;
								}

								if (!XDebug.Verify(breadcrumbList.Remove(mission)))
								{
									return false;
								}
							}
						}
					}

					dataVersion = tryVersion;
				}

				tryVersion = 33;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					data.TryDeleteKey(V33.Key.EnergyTimestamp);
					data.TryDeleteKey(V33.Key.LastClaimTime);
					dataVersion = tryVersion;
				}
			}

			return true;
		}

#endregion

#region Versioning Data

		public static class V10
		{
			public static class Key
			{
				public const string ListName = "Missions";
				public const string DailyMissionsInCollection = "DailyMissions";
			}
		}

		public static class V28
		{
			public static class Key
			{
				public const string DailyMissions = V10.Key.DailyMissionsInCollection;
				public const string Breadcrumbs = "BreadcrumbMissions";
				public const string MissionGuid = "Guid";
			}
		}

		public static class V33
		{
			public static class Key
			{
				public const string EnergyTimestamp = "EnergyTimestamp";
				public const string LastClaimTime = "LastClaimTime";
			}
		}

#endregion
	}
}
