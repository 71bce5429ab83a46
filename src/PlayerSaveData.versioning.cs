/*
 * Migrates a player's saved data dictionary through a chain of numbered version steps up to 50,
 * each running only when the data is older than that step and the target reaches it. A step either
 * deletes retired keys or passes nested objects (collection, decks, ranking, gauntlet, arena,
 * saved game, missions, match history) to their own versioners. When a wrapped call fails
 * verification, Convert returns false at once, and the steps already applied stay in the data.
 * dataVersion rises after each step, so every later check sees the updated version.
 */
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using System.Collections.Generic;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
	public static class PlayerSaveDataVersioner
	{
		/// <summary>
		/// Null data, or a target no newer than the data, returns true without changes.
		/// </summary>
		public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null)
			{
				if (dataVersion < 2 && targetVersion >= 2)
				{
					// Within one step, the collection and the decks are both converted from the
					// same starting version.
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobject(
						dataVersionCached,
						2,
						data,
						"collection",
						new XVersion.ConversionFunction(CardListVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(
						dataVersionCached,
						2,
						data,
						"decks",
						new XVersion.ConversionFunction(DeckVersioner.Convert),
						false)))
					{
						return false;
					}
					dataVersion = 2;
				}
				if (dataVersion < 3 && targetVersion >= 3)
				{
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobject(
						dataVersionCached,
						3,
						data,
						"collection",
						new XVersion.ConversionFunction(CardListVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(
						dataVersionCached,
						3,
						data,
						"decks",
						new XVersion.ConversionFunction(DeckVersioner.Convert),
						false)))
					{
						return false;
					}
					// After the version 3 deck conversion, the conversion fails if no deck list
					// can be read back.
					if (data.GetList<Dictionary<string, object>>("decks") == null)
					{
						return false;
					}
					dataVersion = 3;
				}
				if (dataVersion < 4 && targetVersion >= 4)
				{
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobject(
						dataVersionCached,
						4,
						data,
						"collection",
						new XVersion.ConversionFunction(CardListVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectList(
						dataVersionCached,
						4,
						data,
						"decks",
						new XVersion.ConversionFunction(DeckVersioner.Convert),
						false)))
					{
						return false;
					}
					dataVersion = 4;
				}
				if (dataVersion < 6 && targetVersion >= 6)
				{
					data.TryDeleteKey("TutorFlags");
					data.TryDeleteKey("playerModifiers");
					dataVersion = 6;
				}
				if (dataVersion < 12 && targetVersion >= 12)
				{
					// Ranking is converted twice: a version 10 save goes 10 to 12 here and 12 to
					// 40 below, so RankingVersioner's 12, 19 and 40 steps each run once.
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersion,
						12,
						data,
						"Ranking",
						new XVersion.ConversionFunction(RankingVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 12;
				}
				if (dataVersion < 18 && targetVersion >= 18)
				{
					data.TryDeleteKey("TrickleGoldDay");
					data.TryDeleteKey("TrickleGoldEarnedToday");
					dataVersion = 18;
				}
				if (dataVersion < 19 && targetVersion >= 19)
				{
					// Decks get their version 19 changes in the same step that removes the
					// top-level DeckIdCounter.
					VersionerUtil.ConvertSubobjectList(
						dataVersion,
						19,
						data,
						"decks",
						new XVersion.ConversionFunction(DeckVersioner.Convert),
						false);
					data.TryDeleteKey("DeckIdCounter");
					dataVersion = 19;
				}
				if (dataVersion < 26 && targetVersion >= 26)
				{
					// Gauntlet, arena and saved game state are converted together from one start
					// version here and in steps 42 and 50; step 44 covers only gauntlet and arena.
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						26,
						data,
						"GauntletState",
						new XVersion.ConversionFunction(GauntletStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						26,
						data,
						"ArenaState",
						new XVersion.ConversionFunction(ArenaStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						26,
						data,
						"SavedGameState",
						new XVersion.ConversionFunction(SGameVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 26;
				}
				if (dataVersion < 27 && targetVersion >= 27)
				{
					data.TryDeleteKey("Ka");
					dataVersion = 27;
				}
				if (dataVersion < 28 && targetVersion >= 28)
				{
					// DailyMissionCollection is also converted at 33, so a version 20 save goes 20
					// to 28 here and 28 to 33 below.
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersion,
						28,
						data,
						"DailyMissionCollection",
						new XVersion.ConversionFunction(DailyMissionCollectionVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 28;
				}
				if (dataVersion < 30 && targetVersion >= 30)
				{
					data.TryDeleteKey("DailyWinsDay");
					dataVersion = 30;
				}
				if (dataVersion < 33 && targetVersion >= 33)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersion,
						33,
						data,
						"DailyMissionCollection",
						new XVersion.ConversionFunction(DailyMissionCollectionVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 33;
				}
				if (dataVersion < 36 && targetVersion >= 36)
				{
					VersionerUtil.ConvertSubobjectListOptional(
						dataVersion,
						36,
						data,
						"GauntletState",
						new XVersion.ConversionFunction(GauntletStateVersioner.Convert),
						false);
					// CorePurple is removed only when CardCompletion is present and is a non-null
					// dictionary.
					if (VersionerUtil.TryGetSubobject(data, "CardCompletion", out Dictionary<string, object> cardCompletion) && cardCompletion != null)
					{
						cardCompletion.TryDeleteKey("CorePurple");
					}
					dataVersion = 36;
				}
				if (dataVersion < 39 && targetVersion >= 39)
				{
					// At 39 the collection goes through convertCollection in this class instead of
					// CardListVersioner.
					VersionerUtil.ConvertSubobject(
						dataVersion,
						39,
						data,
						"collection",
						new XVersion.ConversionFunction(convertCollection));
					dataVersion = 39;
				}
				if (dataVersion < 40 && targetVersion >= 40)
				{
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersion,
						40,
						data,
						"Ranking",
						new XVersion.ConversionFunction(RankingVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 40;
				}
				if (dataVersion < 42 && targetVersion >= 42)
				{
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						42,
						data,
						"GauntletState",
						new XVersion.ConversionFunction(GauntletStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						42,
						data,
						"ArenaState",
						new XVersion.ConversionFunction(ArenaStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						42,
						data,
						"SavedGameState",
						new XVersion.ConversionFunction(SGameVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 42;
				}
				if (dataVersion < 44 && targetVersion >= 44)
				{
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						44,
						data,
						"GauntletState",
						new XVersion.ConversionFunction(GauntletStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						44,
						data,
						"ArenaState",
						new XVersion.ConversionFunction(ArenaStateVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 44;
				}
				if (dataVersion < 49 && targetVersion >= 49)
				{
					data.TryDeleteKey("CrucibleState");
					dataVersion = 49;
				}
				if (dataVersion < 50 && targetVersion >= 50)
				{
					int dataVersionCached = dataVersion;
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						50,
						data,
						"GauntletState",
						new XVersion.ConversionFunction(GauntletStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						50,
						data,
						"ArenaState",
						new XVersion.ConversionFunction(ArenaStateVersioner.Convert))))
					{
						return false;
					}
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						50,
						data,
						"SavedGameState",
						new XVersion.ConversionFunction(SGameVersioner.Convert))))
					{
						return false;
					}
					// Any older save reaching this step has already been raised to 49, so
					// MatchHistoryVersioner runs 49 to 50, and only its version 50 player change
					// (CachedPlayerName) applies here.
					if (!XDebug.Verify(VersionerUtil.ConvertSubobjectOptional(
						dataVersionCached,
						50,
						data,
						"MatchHistory",
						new XVersion.ConversionFunction(MatchHistoryVersioner.Convert))))
					{
						return false;
					}
					dataVersion = 50;
				}
			}
			return true;
		}

		/// <summary>
		/// With no "Cards" dictionary, this returns true with nothing changed. A card entry that
		/// isn't a dictionary returns false; a card whose count is missing or not positive is
		/// dropped. For example, a card entry with Count 3 becomes a list of three newly generated
		/// card id strings.
		/// </summary>
		public static bool convertCollection(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (data != null && dataVersion < 39 && targetVersion >= 39)
			{
				if (!VersionerUtil.TryGetSubobject(data, "Cards", out Dictionary<string, object> cards))
				{
					return true;
				}
				Dictionary<string, object> cards2 = new Dictionary<string, object>();
				foreach (KeyValuePair<string, object> entry in cards)
				{
					Dictionary<string, object> cardInfo = entry.Value as Dictionary<string, object>;
					if (!XDebug.Verify(cardInfo != null))
					{
						return false;
					}
					List<string> counters = convertCardInfo(dataVersion, targetVersion, cardInfo);
					if (counters != null)
					{
						cards2.Add(entry.Key, counters);
					}
				}
				// Cards is replaced only after every entry has converted, so a failure midway
				// leaves the original Cards in place.
				data["Cards"] = cards2;
				dataVersion = 39;
			}
			return true;
		}

		/// <summary>
		/// The version arguments are ignored; a null result tells convertCollection to drop the
		/// card.
		/// </summary>
		public static List<string> convertCardInfo(int dataVersion, int targetVersion, Dictionary<string, object> data)
		{
			if (!XDebug.Verify(VersionerUtil.TryGetSubobject(data, "Count", out int count) && count > 0))
			{
				return null;
			}
			List<string> counters = new List<string>();
			for (int i = 0; i < count; i++)
			{
				// Each copy gets a newly generated Card-class id, so converting the same input
				// twice gives different ids.
				counters.Add(DBID.Generate(DBID.Class.Card).ToString());
			}
			return counters;
		}
	}
}
