/*
 * Upgrades a serialized arena state dictionary through ordered version steps, converting its
 * Collection, Deck, DraftState and Stages entries with their versioners. Each step is gated on the
 * current dataVersion and the target and bumps dataVersion afterwards, and a failed verified
 * conversion stops with false. Stages are converted apart from the draft steps, using the version
 * they actually reached.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;

namespace BrisaTec.Ccg
{
	public static class ArenaStateVersioner
	{
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				int tryVersion = 19;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "Collection", CardListVersioner.Convert)) ||
						!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "Deck", DeckVersioner.Convert)))
					{
						return false;
					}

					VersionerUtil.ConvertSubobjectListOptional(dataVersion, tryVersion, data, "Stages", ArenaStageVersioner.Convert, false);
					dataVersion = tryVersion;
				}

				tryVersion = 26;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(dataVersion, tryVersion, data, "Stages", ArenaStageVersioner.Convert, true)))
					{
						return false;
					}

					dataVersion = tryVersion;
				}
				
				// Records the version Stages reached, since the 44 to 46 steps bump dataVersion
				// without touching Stages. For data at 26 and target 50, the 50 step converts
				// Stages from 26, so ArenaStageVersioner still runs its 42 step; starting from 46
				// would skip it.
				int stagesVersion = dataVersion;
				tryVersion = 44;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "DraftState", DraftVersioner.Convert);
					dataVersion = tryVersion;
				}

				tryVersion = 45;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "DraftState", DraftVersioner.Convert);
					dataVersion = tryVersion;
				}
				
				tryVersion = 46;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					VersionerUtil.ConvertSubobjectOptional(dataVersion, tryVersion, data, "DraftState", DraftVersioner.Convert);
					dataVersion = tryVersion;
				}

				tryVersion = 50;
				if (dataVersion < tryVersion && targetVersion >= tryVersion)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectListOptional(stagesVersion, tryVersion, data, "Stages", ArenaStageVersioner.Convert, true)))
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
