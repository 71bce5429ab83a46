/*
 * Holds tunable game settings as public fields, most tagged with SettingDescription text, and
 * turns several raw strings into parsed values on demand. The refresh-time, patch-time,
 * free-unmake-time, card-set and banned-card accessors each keep the last string they parsed
 * beside the result. They rebuild only when the public field no longer equals that copy, all under
 * lock(this). Reward properties scale base amounts by global multipliers at read time.
 * ClientSettings reads a JSON file beside the application data and then applies command-line
 * overrides, so the command line wins over the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BrisaTec.Util;

using UnityEngine;

using GUID = BrisaTec.GUID;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Public fields carry the raw values; each private cached pair remembers the string it was
	/// built from, which is how an accessor detects an edit by plain string inequality.
	/// </summary>
	[Serializable]
	public class GameSettings
	{
#region Host to display for crash reporting
		public const string CrashReportHostDefault = "https://www.cardgame.example";

		public string CrashReportHost = CrashReportHostDefault;

		public string Environment = "dev";
#endregion
#region General Options
		[SettingDescription("Player starting life")]
		public int DefaultPlayerHealth = 20;

		[SettingDescription("Player starting life (2v2)")]
		public int DefaultPlayerHealth2v2 = 15;
#endregion
#region Gold Multipliers
		[SettingDescription("The amount to multiply gold amounts by.")]
		public double GlobalGoldMultiplier = 1.0;

		[SettingDescription("The gold multiplier for Gauntlet")]
		public double GoldMultiplierGauntlet = 1.0;

		[SettingDescription("The gold multiplier for Casual 1v1 and challenge")]
		public double GoldMultiplierVersus = 1.0;

		[SettingDescription("The gold multiplier for Ranked 1v1")]
		public double GoldMultiplierRanked = 1.0;

		[SettingDescription("The gold multiplier for Arena")]
		public double GoldMultiplierArena = 1.0;

		[SettingDescription("The gold multiplier for 2v2")]
		public double GoldMultiplierTwoHG = 1.0;


		[SettingDescription("The gold multiplier for trials")]
		public double GoldMultiplierTrials = 1.0;
		[SettingDescription("The gold multiplier for tournaments")]
		public double GoldMultiplierTourney = 1.0;

		[SettingDescription("Scheduled multiplier expression. One per line. [GameMode] [Multiplier] [DayOfWeek] e.g. Ranked 1.2 Tuesday"), DisplayAsTextArea]
		public string GoldMultiplierSchedule;

		[SettingDescription("Entry fee for gauntlet")]
		public int GauntletEntryFeeGold;
#endregion
#region Experience Multipliers
		[SettingDescription("Global player experience multiplier")]
		public double GlobalExperienceMultiplier = 1.0;

		[SettingDescription("The experience multiplier for Gauntlet")]
		public double ExperienceMultiplierGauntlet = 1.0;

		[SettingDescription("The experience multiplier for Casual 1v1 and challenge")]
		public double ExperienceMultiplierVersus = 1.0;

		[SettingDescription("The experience multiplier for Ranked 1v1")]
		public double ExperienceMultiplierRanked = 1.0;

		[SettingDescription("The experience multiplier for Arena")]
		public double ExperienceMultiplierArena = 1.0;

		[SettingDescription("The experience multiplier for 2v2")]
		public double ExperienceMultiplierTwoHG = 1.0;

		[SettingDescription("The experience multiplier for trials")]
		public double ExperienceMultiplierTrials = 1.0;
		[SettingDescription("The experience multiplier for tournaments")]
		public double ExperienceMultiplierTourney = 1.0;
#endregion
#region Maat Options
		[SettingDescription("Global maat multiplier")]
		public double GlobalMaatMultiplier = 1.0;

		[SettingDescription("Arena energy required for free arena")]
		public long ArenaEntryFeeEnergy = (long)(TimeSpan.FromDays(9.0).TotalSeconds + 0.5);

		[SettingDescription("Arena energy recovered for a complete game - winner")]
		public long ArenaEnergyStageRewardWinner = (long)(TimeSpan.FromDays(1.0).TotalSeconds + 0.5);

		[SettingDescription("Arena energy recovered for a complete game - loser")]
		public long ArenaEnergyStageRewardLoser = (long)(TimeSpan.FromDays(23.0 / 24.0).TotalSeconds + 0.5);

		[SettingDescription("Entry fee for arena in coin")]
		public int ArenaEntryFeeGold = 1800;

		[SettingDescription("Entry fee for arena in mythril")]
		public int ArenaEntryFeeMythril = 225;

		[SettingDescription("Time of day (HH:MM AM/PM) in UTC to refresh players' bonus pools.")]
		public string BonusRefreshTime = "10:00 AM";
		/// <summary>
		/// BonusRefreshTime must match the pattern "h:mm tt" with invariant AM/PM, e.g. "10:00 AM"
		/// or "9:30 PM"; these two fields hold the last string parsed and its result, whose date
		/// part is not used.
		/// </summary>
		private string parsedBonusRefreshTime;
		private DateTime bonusRefreshTimeOfDay;

		[SettingDescription("How many daily single cards are awarded each day.")]
		public int DailyWinRewards = 3;

		[SettingDescription("How much coin to put in the PvE bonus pool per day.")]
		public int PveBonusPerDay = 600;

		[SettingDescription("How much coin to put in the PvP bonus pool per day.")]
		public int PvpBonusPerDay = 600;

		[SettingDescription("Rewards multiplier for 2v2")]
		public float TwoHGRewardsMultiplier = 1.5f;

		[SettingDescription("The amount of xp earned for winning against the AI")]
		public int VsAiExperienceBase = 50;

		[SettingDescription("The amount of xp earned for winning against another player")]
		public int VsPlayerExperienceBase = 150;

		[SettingDescription("The amount of xp earned for losing against another player")]
		public int VsPlayerExperienceLossBase = 50;

		[SettingDescription("Diminishing returns period for maat")]
		public int MaatPeriod = 2;
#endregion
#region Ranked Options
		/// <summary>
		/// Six entries as initialised, the same as the other two ranked flag arrays below; an array
		/// replaced with a different length changes which indexes exist.
		/// </summary>
		[SettingDescription("Can match vs ai in ranked")]
		public bool[] RankedCanMatchVsAi = new bool[]
		{
			true, true, true, true, false, false
		};

		[SettingDescription("Can allow casual players in ranked")]
		public bool[] RankedCanMatchVsCasual = new bool[]
		{
			true, true, true, true, false, false
		};

		[SettingDescription("Has ranked floor")]
		public bool[] RankedFloor = new bool[]
		{
			true, true, true, true, false, false
		};

		[SettingDescription("Allow the MatchAnyone toggle above this MMR")]
		public int AllowMatchAnyoneMMR = 500;

		[SettingDescription("Allow the MatchAnyone toggle above this RP")]
		public int AllowMatchAnyoneRP = 1000;

		[SettingDescription("Show the Match AI Challengers toggle above this MMR (always on below this MMR)")]
		public int RequireMatchAiBelowMMR = 100;

		[SettingDescription("Show the Match AI Challengers toggle above this RP (always on below this MMR)")]
		public int RequireMatchAiBelowRP = 500;

		[SettingDescription("The amount of maat rewarded vs another player in casual")]
		public int VsPlayerCasualMaatBase = 25;

		[SettingDescription("The amount of maat rewarded vs another player in ranked")]
		public int VsPlayerRankedMaatBase = 50;

		[SettingDescription("The amount of maat rewarded vs another player in arena")]
		public int VsPlayerArenaMaatBase = 35;

		[SettingDescription("The amount of maat rewarded vs another player in 2v2")]
		public int VsPlayer2v2MaatBase = 100;
#endregion
#region Reward Options
		[SettingDescription("The amount of gold earned for winning against the AI")]
		public int VsAiGoldBase = 10;

		[SettingDescription("The amount of gold earned for winning against another player")]
		public int VsPlayerGoldBase = 40;

		[SettingDescription("The amount of gold earned for losing against another player")]
		public int VsPlayerLossGoldBase = 15;

		[SettingDescription("The amount of bonus gold earned for winning against the AI")]
		public int VsAiWinBonusGoldBase = 40;

		[SettingDescription("The amount of bonus gold earned for winning against another player")]
		public int VsPlayerWinBonusGoldBase = 80;

		[SettingDescription("The amount of bonus gold earned for losing against another player")]
		public int VsPlayerLossBonusGoldBase = 35;

		[SettingDescription("Probability to get a weekly chest seal vs an AI. [0.0-1.0]")]
		public double VsAiEmblemProbabilityBase = 0.1;

		[SettingDescription("Probability to get a weekly chest seal in a win vs a player. [0.0-1.0]")]
		public double VsPlayerEmblemProbabilityBase = 0.25;

		[SettingDescription("Probability to get a weekly chest seal in a loss vs a player. [0.0-1.0]")]
		public double VsPlayerLossEmblemProbabilityBase = 0.1;

		[SettingDescription("Probability to get an unowned path or power vs an AI. [0.0-1.0]")]
		public double VsAiRelicProbability = 0.1;

		[SettingDescription("Probability to get an unowned path or power vs a player. [0.0-1.0]")]
		public double VsPlayerRelicProbability = 0.333;

		[SettingDescription("Probability to get an portrait vs an ai. [0.0-1.0]")]
		public double VsAiPortraitProbability = 0.333;

		[SettingDescription("Probability to get an random portrait vs a player. [0.0-1.0]")]
		public double VsPlayerPortraitProbability = 0.1;

		[SettingDescription("Probability to get a random cardback vs an ai. [0.0-1.0]")]
		public double VsAiCardbackProbability = 0.05;

		[SettingDescription("Probability to get a random cardback vs a player. [0.0-1.0]")]
		public double VsPlayerCardbackProbability = 0.2;

		[SettingDescription("Probability to get a daily win. [0.0-1.0]")]
		public double VsAiDailyWinProbability = 1.0;

		[SettingDescription("Probability to get a daily win. [0.0-1.0]")]
		public double VsPlayerDailyWinProbability = 1.0;

		[SettingDescription("Probability to get an elite mission. [0.0-1.0]")]
		public double VsAiEliteMissionProbability = 0.07;

		[SettingDescription("Probability to get an elite mission. [0.0-1.0]")]
		public double VsPlayerEliteMissionProbability = 0.25;

		[SettingDescription("Cooldown for elite missions in minutes")]
		public long EliteMissionCooldown = 24L * 60;
#endregion
#region Gauntlet Rewards
		[SettingDescription("Extra coin awarded for a perfect gauntlet run.")]
		public int PerfectGauntletExtraCoin = 10;
		
		[SettingDescription("Extra bonus coin awarded for a perfect gauntlet run.")]
		public int PerfectGauntletExtraBonusCoin = 40;
#endregion
#region Crafting Options
		/// <summary>
		/// Each crafting multiplier array holds four entries as initialised, one value per index.
		/// </summary>
		[SettingDescription("Global crafting make multipliers.")]
		public float[] CraftingMakeMultipliers = new float[4] { 1.0f, 1.0f, 1.0f, 1.0f };

		[SettingDescription("Global crafting unmake multipliers.")]
		public float[] CraftingUnmakeMultipliers = new float[4] { 1.0f, 1.0f, 1.0f, 1.0f };

		[SettingDescription("Global crafting unmake multipliers for wild cards.")]
		public float[] CraftingUnmakeWildMultipliers = new float[4] { 2.0f, 2.0f, 2.0f, 2.0f };

		[SettingDescription("Global crafting make multipliers for vanity cards.")]
		public float[] CraftingMakeVanityMultipliers = new float[4] { 8.0f, 6.0f, 4.0f, 2.0f };

		[SettingDescription("Global crafting unmake multipliers for vanity cards.")]
		public float[] CraftingUnmakeVanityMultipliers = new float[4] { 5.0f, 5.0f, 5.0f, 4.0f };

		[SettingDescription("Global crafting upgrade multipliers for vanity cards.")]
		public float[] CraftingUpgradeVanityMultipliers = new float[4] { 1.0f, 1.0f, 1.0f, 1.0f };
#endregion
#region Gallery Options
		[SettingDescription("Where clients fetch gallery data from. {0} is the resolution. {1} is the card art name.")]
		public string GalleryUrlFormat = "https://www.cardgame.example/static/gallery/{0}/{1}";
#endregion
#region Weekly Chest Options
		[SettingDescription("How many emblems to unlock a weekly chest")]
		public int WeeklyChestEmblemCost = 5;

		/// <summary>
		/// TimeSpan is a value type, so each instance starts with its own copy of the Globals value
		/// and later edits on either side do not affect the other.
		/// </summary>
		[SettingDescription("How much energy the player can store")]
		public TimeSpan WeeklyChestMaxEnergy = Globals.WeeklyChestMaxEnergy;

		[SettingDescription("How much energy it costs to open a chest")]
		public TimeSpan WeeklyChestEnergyCost = Globals.WeeklyChestEnergyCost;
#endregion
#region Google Login
		[SettingDescription("The server's OAuth client id for logging in with google most platforms")]
		public string LoginWithGoogleServerClientOAuthId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";

		[SettingDescription("The server's OAuth client id for logging in with google on android")]
		public string LoginWithGoogleOnAndroidServerClientOAuthId = "YOUR_GOOGLE_OAUTH_CLIENT_ID";

		[SettingDescription("Password minimum score. 0 # too guessable: risky password. (guesses < 10^3), 1 # very guessable: protection from throttled online attacks. (guesses < 10^6),  2 # somewhat guessable: protection from unthrottled online attacks. (guesses < 10^8), 3 # safely unguessable: moderate protection from offline slow-hash scenario. (guesses < 10^10), 4 # very unguessable: strong protection from offline slow-hash scenario. (guesses >= 10^10)")]
		public int PasswordStrengthScoreMinimum = 2;
#endregion

#region Messages
		[SettingDescription("A message to display to users while they log in")]
		public string LoginAlert;

		[SettingDescription("Displays to users after they've logged into game.")]
		public string ServerAnnouncementTitle;

		[DisplayAsTextArea, SettingDescription("Displays to users after they've logged into game.")]
		public string ServerAnnouncementText;

		[SettingDescription("Twitch overlay oauth client id")]
		public string TwitchOverlayOAuthClientId = "YOUR_TWITCH_CLIENT_ID";

		[SettingDescription("Twitch overlay oauth client id")]
		public string TwitchOverlayPubSubUrlBase = "https://api.twitch.tv";

		[SettingDescription("The patch highlight news URL. e.g. /permalink/patch-notes-v0-12-1")]
		public string PatchHighlightUrl = "/News";

		[SettingDescription("The time the patch is released. Auto set by the deploy scripts.")]
		public string PatchTime;
		private string parsedPatchTime;
		private DateTime patchDateTime;

		[SettingDescription("Match types that can be disabled server side. Separate by white space.")]
		public string DisabledGameModes;

		[SettingDescription("The chat filter black list"), DisplayAsTextArea]
		public string ChatFilterBlacklist;

		[SettingDescription("The chat filter white list"), DisplayAsTextArea]
		public string ChatFilterWhitelist;

		[SettingDescription("A list of approved locales separated by whitespace. These are automatically inserted into SiteConfig. SiteConfigs are cached for a couple minutes."), DisplayAsTextArea]
		public string ApprovedLocales;

		[SettingDescription("A list of approved locale hashes separated by new lines. This is managed by the localization tool in sadmin."), DisplayAsTextArea]
		public string PublishedLocaleHashes;

		/// <summary>
		/// Returns the latest daily refresh instant at or before serverTimeUtc, using
		/// BonusRefreshTime as a UTC time of day; only the date fields of serverTimeUtc are
		/// combined with it, so the input is expected in UTC. Any failure is logged and the input
		/// time is returned instead.
		/// </summary>
		public DateTime GetLastRewardsRefreshTime(DateTime serverTimeUtc)
		{
			lock (this)
			{
				try
				{
					// The raw string is recorded before parsing, so a value that fails to parse is
					// attempted once; later calls skip parsing and reuse the time of day held from
					// before, which starts as midnight.
					if (BonusRefreshTime != parsedBonusRefreshTime)
					{
						parsedBonusRefreshTime = BonusRefreshTime;

						bonusRefreshTimeOfDay = DateTime.ParseExact(BonusRefreshTime, "h:mm tt", CultureInfo.InvariantCulture);
					}

					// Combines the server's UTC date with the parsed hour, minute and second;
					// "h:mm tt" carries no seconds, so Second is 0 here.
					var lastRefresh = new DateTime(
						serverTimeUtc.Year, serverTimeUtc.Month, serverTimeUtc.Day,
						bonusRefreshTimeOfDay.Hour, bonusRefreshTimeOfDay.Minute, bonusRefreshTimeOfDay.Second, 0, DateTimeKind.Utc);

					// If today's refresh has not happened yet, the previous day's is the last one:
					// with "10:00 AM", 08:00 UTC gives yesterday 10:00 and 11:00 UTC gives today
					// 10:00. An exactly equal time counts as already refreshed.
					if (lastRefresh > serverTimeUtc)
					{
						lastRefresh -= TimeSpan.FromDays(1.0);
					}

					return lastRefresh;
				}
				catch (Exception e)
				{
					XDebug.LogError($"GetLastBonusRefreshTime({serverTimeUtc}) caught exception {e}");
					// Falling back to serverTimeUtc makes the last refresh look as if it just
					// happened.
					return serverTimeUtc;
				}
			}
		}
#endregion
#region Conceding / auto-conceding Based on Inactivity
		[SettingDescription("The amount of accumulated disconnected time that must pass before player auto-conceded.")]
		public TimeSpan DisconnectedGracePeriod = TimeSpan.FromSeconds(30);

		[SettingDescription("The max amount of disconnected grace time that a player can accumulate.")]
		public TimeSpan DisconnectedGraceTimeMax = TimeSpan.FromSeconds(60);

		[SettingDescription("The amount of disconnected grace time that the player accumulates per turn.")]
		public TimeSpan DisconnectedGraceBonusPerTurn = TimeSpan.FromSeconds(10);

		[SettingDescription("The max allowed amount of grace time that the end turn timer is paused when a player is disconnected.")]
		public TimeSpan DisconnectedEndTurnPauseTimeMax = TimeSpan.FromSeconds(10);

		[SettingDescription("The max amount of bonus time that can be earned per turn.")]
		public TimeSpan EndTurnTimePerTurnBonusMax = TimeSpan.FromSeconds(10);

		[SettingDescription("Maximum end turn time that can be banked as a multiplier of the game's TurnTime.")]
		public float EndTurnTimeBankMultiplier = 1.0f;

		[SettingDescription("How much time a player has to make a decision when it is not their turn.")]
		public TimeSpan OutOfTurnDecisionTimeLimit = TimeSpan.FromSeconds(20);
		[SettingDescription("Is Q-mode enabled.")]
		public bool QModeEnabled = true;
#endregion
#region More Options
		[SettingDescription("FOR TESTING ONLY - Time bias for testing special events.")]
		public TimeSpan SpecialEventsTimeBias = TimeSpan.Zero;

		[SettingDescription("1 in N Chance to upgrade partner cards to prestige")]
		public int PartnerUpgrade = 3;

		[SettingDescription("Client events budget to send server, per minute")]
		public int ClientEventThrottle = 60;

		/// <summary>
		/// Lines are parsed by CardSetData.ParseGameSetting inside CurrentCardSetData; the
		/// default's fields are tab-separated.
		/// </summary>
		[SettingDescription("The current card sets. CardSet NotBefore NotAfter. Date in ISO 8601 notation (yyyy-mm-ddThh:mm:ss)"), DisplayAsTextArea]
		public string CurrentCardSets = "Core\t2010-01-01T00:00:00\t\t3000-01-01T00:00:00";

		/// <summary>
		/// Returns PatchTime parsed and converted to UTC, cached until the string changes. A string
		/// without a zone is read as local time and shifted; an unparsable or null string yields
		/// DateTime.MinValue, as does the initial state where both strings are null.
		/// </summary>
		public DateTime GetPatchTime()
		{
			lock (this)
			{
				if (PatchTime != parsedPatchTime)
				{
					parsedPatchTime = PatchTime;

					if (DateTime.TryParse(PatchTime, out patchDateTime))
					{
						// Only a successful parse is converted; on failure TryParse has already
						// set the cache to DateTime.MinValue, which is returned unchanged.
						patchDateTime = patchDateTime.ToUniversalTime();
					}
				}

				return patchDateTime;
			}
		}

		[SettingDescription("Free unmakes of cards are allowed until this date. This only applies to cards with an refund window defined in GameData, and to individual cards with no craft history.")]
		public string CraftFreeUnmakeEndTime;
		private string parsedCraftFreeUnmakeEndTime;
		private DateTime craftFreeUnmakeEndDateTime;
		private string currentCardSetDataCachedStr;
		/// <summary>
		/// Holds the parsed form of CurrentCardSets, rebuilt in place; the same instance is handed
		/// to every caller.
		/// </summary>
		private readonly HashSet<CardSetData> currentCardSetData = new HashSet<CardSetData>();
		/// <summary>
		/// Rebuilds the set via CardSetData.ParseGameSetting when CurrentCardSets differs from the
		/// cached string. The set is returned after the lock is released, so a caller holding it
		/// sees it cleared and refilled by a later rebuild.
		/// </summary>
		public HashSet<CardSetData> CurrentCardSetData
		{
			get
			{
				lock (this)
				{
					if (currentCardSetDataCachedStr != CurrentCardSets)
					{
						currentCardSetDataCachedStr = CurrentCardSets;

						// Clearing first means entries from a previous string do not survive;
						// duplicates produced by parsing collapse in the HashSet.
						currentCardSetData.Clear();

						foreach (var cardSetData in CardSetData.ParseGameSetting(currentCardSetDataCachedStr))
						{
							currentCardSetData.Add(cardSetData);
						}
					}
				}

				return currentCardSetData;
			}
		}
				
		/// <summary>
		/// Same caching and parsing rules as GetPatchTime, applied to CraftFreeUnmakeEndTime with
		/// its own cached pair.
		/// </summary>
		public DateTime GetCraftFreeUnmakeEndTime()
		{
			lock (this)
			{
				if (CraftFreeUnmakeEndTime != parsedCraftFreeUnmakeEndTime)
				{
					parsedCraftFreeUnmakeEndTime = CraftFreeUnmakeEndTime;

					if (DateTime.TryParse(CraftFreeUnmakeEndTime, out craftFreeUnmakeEndDateTime))
					{
						craftFreeUnmakeEndDateTime = craftFreeUnmakeEndDateTime.ToUniversalTime();
					}
				}

				return craftFreeUnmakeEndDateTime;
			}
		}
#endregion
#region Rewards
		/// <summary>
		/// Math.Round defaults to rounding halves to even before the int cast: with a multiplier of
		/// 1.5, 25 becomes 37.5 and rounds to 38, while 35 becomes 52.5 and rounds to 52.
		/// </summary>
		public int VsPlayerCasualMaat { get { return (int)Math.Round(VsPlayerCasualMaatBase * GlobalMaatMultiplier); } }

		public int VsPlayerRankedMaat { get { return (int)Math.Round(VsPlayerRankedMaatBase * GlobalMaatMultiplier); } }

		public int VsPlayerArenaMaat { get { return (int)Math.Round(VsPlayerArenaMaatBase * GlobalMaatMultiplier); } }

		public int VsPlayer2v2Maat { get { return (int)Math.Round(VsPlayer2v2MaatBase * GlobalMaatMultiplier); } }

		/// <summary>
		/// Only GlobalGoldMultiplier is applied; the per-mode gold multipliers are not read here. A
		/// base of 10 with 1.25 gives 12.5, which rounds to 12.
		/// </summary>
		public int VsAiWinGold { get { return (int)Math.Round(VsAiGoldBase * GlobalGoldMultiplier); } }

		[SettingDescription("Global emblem probability multiplier")]
		public double GlobalEmblemMultiplier = 1.0;

		/// <summary>
		/// No clamping: a base of 0.25 with GlobalEmblemMultiplier 5 gives 1.25, above the
		/// [0.0-1.0] range the base settings describe.
		/// </summary>
		public double VsAiEmblemProbability { get { return VsAiEmblemProbabilityBase * GlobalEmblemMultiplier; } }

		public double VsPlayerEmblemProbability { get { return VsPlayerEmblemProbabilityBase * GlobalEmblemMultiplier; } }

		public double VsPlayerLossEmblemProbability { get { return VsPlayerLossEmblemProbabilityBase * GlobalEmblemMultiplier; } }
#endregion
#region Banned 1v1
		/// <summary>
		/// Each line is a card import id, converted to a GUID in CurrentBanned1v1; blank lines are
		/// skipped.
		/// </summary>
		[DisplayAsTextArea, SettingDescription("Banned cards in 1v1 queue, one card per line")]
		public string Banned1v1 = "";
		private string currentBanned1v1CachedStr;
		private readonly HashSet<GUID> currentBanned1v1 = new HashSet<GUID>();
		/// <summary>
		/// Converts Banned1v1 into a set of card GUIDs under lock(this), clearing the set only when
		/// the text differs from the cached copy; the same set instance is returned to every
		/// caller.
		/// </summary>
		public HashSet<GUID> CurrentBanned1v1
		{
			get
			{
				lock (this)
				{
					if (currentBanned1v1CachedStr != Banned1v1)
					{
						currentBanned1v1CachedStr = Banned1v1;

						currentBanned1v1.Clear();
					}

					// Reads the cached string line by line, with startIndex advanced by reference
					// through ReadToDelimiter; a null result ends the loop and an empty line moves
					// on.
					var startIndex = 0;
					while (startIndex < currentBanned1v1CachedStr.Length)
					{
						var importCardId = XString.ReadToDelimiter(null, currentBanned1v1CachedStr, '\n', ref startIndex);
						if (importCardId == null)
							break;
						if (importCardId == "")
							continue;
						// Ids the card database cannot resolve come back as GUID.Invalid; they are
						// logged and skipped, so one bad line does not drop the rest of the list.
						var guid = MTSingleton<CardDatabase>.Instance.GetCardGuidFromImport(importCardId);
						if (guid == GUID.Invalid)
						{
							XDebug.Log("GameSettings error processing Banned1v1 list:" + importCardId);
							continue;
						}
						// HashSet.Add ignores a GUID already present, so repeated ids leave one
						// entry each.
						currentBanned1v1.Add(guid);
					}
				}

				return currentBanned1v1;
			}
		}
#endregion
		/// <summary>
		/// Splits text into a set of setting lines: each line loses anything from its first "//"
		/// plus surrounding whitespace, and lines left empty are dropped. Null input returns an
		/// empty set, and duplicate lines collapse to one entry.
		/// </summary>
		public static HashSet<string> ParseSettingLines(string data)
		{
			var settings = new HashSet<string>();

			if (data != null)
			{
				var split = data.Split('\n');
				foreach (var line in split)
				{
					var lineTrimmed = line;

					// For example "Ranked 1.2 Tuesday // promo" becomes "Ranked 1.2 Tuesday"; a
					// "//" inside a value such as a URL is cut the same way.
					var commentIndex = line.IndexOf("//");
					if (commentIndex >= 0)
					{
						lineTrimmed = line.Substring(0, commentIndex);
					}

					// Trim also removes a trailing '\r' left by splitting "\r\n" text on '\n'.
					var trimmed = lineTrimmed.Trim();
					if (string.IsNullOrEmpty(trimmed) == false)
					{
						settings.Add(trimmed);
					}
				}
			}
			return settings;
		}
	}

	/// <summary>
	/// Client configuration built by Init from a JSON file and then overridden per field by
	/// command-line arguments.
	/// </summary>
	public class ClientSettings : MTSingleton<ClientSettings>, ISingleton
	{
		private const string SiteConfigUrlDefault = "https://www.cardgame.example/SiteConfig";
		private const string MaintenanceModeStatusUrlDefault = "https://www.cardgame.example/static/maintenancestatus/prod/maintenancestatus.json";

		/// <summary>
		/// Matches the shape of the built-in static TryParse(string, out T) methods, so each can be
		/// passed as a method group.
		/// </summary>
		private delegate bool TryParseDelegate<T>(string str, out T value);

		public string SiteConfigUrl = SiteConfigUrlDefault;
		public string StreamingAssetsFallback;
		public long ConnectTimeoutMs = 10000;
		public string MaintenanceModeStatusUrl = MaintenanceModeStatusUrlDefault;
		public string Environment;
		public bool IsTestFlight;

		/// <summary>
		/// Builds a fresh instance rather than modifying this one: defaults, then
		/// ClientSettings.txt under Application.dataPath if present and non-empty, then
		/// command-line pairs. A missing or empty file only logs and leaves defaults in place.
		/// </summary>
		public ISingleton Init()
		{
			var me = new ClientSettings();
			
			// load config
			{
				string configText = null;
				var configFile =
					BrisaTec.Util.FileSystem.PathCombine(UnityEngine.Application.dataPath, "ClientSettings.txt");
				if (BrisaTec.Util.FileSystem.FileExists(configFile))
				{
					configText = BrisaTec.Util.FileSystem.ReadAllText(configFile);
				}

				if (!string.IsNullOrEmpty(configText))
				{
					XDebug.Log("Client settings read from: {0}", configFile);
					// me is passed as an out argument, so the object Json.Parse assigns becomes
					// the instance that command-line overrides are applied to and that Init
					// returns; a parse failure is only logged.
					if (!Json.Parse(configText, out me, out var error, Json.OptionFlags.None))
					{
						XDebug.LogError("Failed to parse client settings: {0}", error);
					}
				}
				else
				{
					XDebug.Log("No client settings found at {0}", configFile);
				}
			}
			
			var args = System.Environment.GetCommandLineArgs();
			if (args != null)
			{
				// GetFields returns only public fields, so the private constants are never
				// matched; flags are named after fields, e.g. "-ConnectTimeoutMs 5000" sets
				// ConnectTimeoutMs to 5000.
				var fields = typeof(ClientSettings).GetFields();

				for (int i = 0; i < args.Length; ++i)
				{
					foreach (var field in fields)
					{
						if (XString.EqualsIgnoreCase(args[i], "-" + field.Name))
						{
							// Moves onto the value so it is not examined as a flag; a flag given
							// as the last argument sets nothing.
							++i;

							if (i < args.Length)
							{
								var argValue = args[i];

								var type = field.FieldType;
								object parsedValue = argValue;

								// A string field takes the raw text, short-circuiting before any
								// TryParseIfType call, so parsedValue still holds argValue.
								// Otherwise only the call whose T equals the field type can
								// succeed; types with no entry here, such as bool or enums, are
								// left unchanged. Numeric parsing follows the current culture.
								if (type == typeof(string) ||
									TryParseIfType<byte>(byte.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<sbyte>(sbyte.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<short>(short.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<ushort>(ushort.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<int>(int.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<uint>(uint.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<long>(long.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<ulong>(ulong.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<float>(float.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<double>(double.TryParse, type, argValue, out parsedValue) ||
									TryParseIfType<decimal>(decimal.TryParse, type, argValue, out parsedValue))
								{
									field.SetValue(me, parsedValue);
								}
							}

							// Stops scanning fields after the first match; the outer loop then
							// resumes after the consumed value.
							break;
						}
					}
				}
			}

			return me;
		}

		/// <summary>
		/// Returns false without logging when type is not T, so chained calls fall through to the
		/// next candidate; when type is T and parsing fails it logs a warning and returns false,
		/// leaving obj null.
		/// </summary>
		private static bool TryParseIfType<T>(TryParseDelegate<T> tryParse, Type type, string str, out object obj)
		{
			obj = null;

			if (type == typeof(T))
			{
				T value;
				if (tryParse(str, out value))
				{
					// Boxing the parsed T into object lets FieldInfo.SetValue accept it for the
					// matching field type.
					obj = value;
					return true;
				}
				else
				{
					XDebug.LogWarning("Failed to parse {0} as {1}", str, typeof(T));
				}
			}

			return false;
		}
	}
}
