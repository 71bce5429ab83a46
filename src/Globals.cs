/*
 * Gathers the game's shared settings in one class: resource, save and backup paths, stored
 * preference key names, scene names, gameplay and deck limits, currency caps and reward checks,
 * and the ranked matchmaking tables. Other code reads these members directly, and only
 * DeckNameAllowedCharacters is defined in terms of another member, NameWhitelist. Const members
 * are fixed when the code that reads them is compiled. Static readonly members are set once when
 * the class is first used, and the plain static fields can be reassigned while the program runs.
 */
using System;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Changing a const here only reaches code in other assemblies after they are rebuilt, because
	/// the compiler copies const values into the code that uses them.
	/// </summary>
	public class Globals
	{
		/// <summary>
		/// Host and port are kept together in one string, separated by a colon.
		/// </summary>
		public const string DefaultServerAddress = "frontend.game-server.example:5222";
		public const bool EnableSecureWebSockets = true;
		/// <summary>
		/// Each doubled backslash in the literal is a single backslash in the value, so the key
		/// path has three segments.
		/// </summary>
		public const string WinRegistry = "Software\\Rhino Games Inc\\Mythgard";
		/// <summary>
		/// The data path values start with a slash and end without one, the reverse of the resource
		/// folders below.
		/// </summary>
		public const string GameDataBackupPath = "/GameData/Backup";
		/// <summary>
		/// Composite format with two arguments: the first is inserted as is and the second as
		/// lowercase hexadecimal, so the arguments "deck" and 255 give "/deck.ff.dat".
		/// </summary>
		public const string GameDataBackupNameFormat = "/{0}.{1:x}.dat";
		/// <summary>
		/// Resource folder values end with a slash and start without one, so a file name can be
		/// appended directly, e.g. PortraitResourcePath + "hero" gives "Portraits/hero".
		/// </summary>
		public const string PortraitResourcePath = "Portraits/";
		public const string CardPackResourcePath = "CardPacks/";
		public const string EmotesResourcePath = "Emotes/";
		public const string AreaResourcePath = "Areas/";
		public const string DefaultPlayerName = "DefaultPlayer";
		public const string DefaultCollection = "DefaultCollection";
		public const string DefaultDeckList = "DefaultDeckList";
		public const string MobFolder = "MobDecks/";
		public const string PuzzleFolder = "Puzzles/";
		public const string PreconFolder = "Decks/";
		public const string GameSetupPath = "/Setup";
		public const string MSoundResourceRoot = "Assets/Audio/Moona/Data/MSound/";
		public const string GameSetupFileName = "GameSetup";
		public const string DraftParametersFileName = "DraftParameters";
		public const string LocalDataPath = "/LocalData";
		public const string GameSavePath = "/Save";
		/// <summary>
		/// Only argument index 1 appears, so callers must pass at least two arguments; argument 0
		/// is ignored, and with a single argument string.Format throws a FormatException.
		/// </summary>
		public const string GameSaveFileFormat = "/{1}.sav";
		public const int GameSaveExpiryDays = 14;
		public const string LocalPlayerSavePath = "/PlayerSave";
		/// <summary>
		/// Names of stored preference entries; changing a string leaves values saved under the old
		/// name unread through the new one.
		/// </summary>
		public const string PlayerPrefsIsStandAloneKey = "IsStandAlone";
		public const string PlayerPrefsSendClientPingsKey = "SendClientPings";
		public const string PlayerPrefsPlayerNameKey = "PlayerName";
		public const string PlayerPrefsGuestAccountIdKey = "GuestAccountId";
		public const string PlayerPrefsGuestPasswordKey = "GuestAccountPassword";
		public const string PlayerPrefsGuestLoginCountKey = "GuestLoginCount";
		public const string PlayerPrefsHasRegisteredLoggedIn = "HasRegisteredLoggedIn";
		public const string PlayerSlotsKey = "PlayerSlots";
		public const string PlayerPrefsNoHintsKey = "NoHints";
		public const string PlayerPrefsAllowAiMatchPrefix = "AllowAiMatch";
		public const string PlayerPrefsAllowPlayerMatchPrefix = "AllowPlayerMatch";
		public const string PlayerPrefsAllowMatchExpandedWindowPrefix = "AllowMatchExpandedWindow";
		public const string PlayerPrefsAllowCasualPlayersInRanked = "AllowCasualPlayersInRanked";
		public const string PlayerPrefsAllowRankedPlayersInCasual = "AllowRankedPlayersInCasual";
		public const string PlayerPrefsResolutionKey = "Resolution";
		public const string PlayerPrefsFullScreenKey = "FullScreen";
		public const string PlayerPrefsResolutionPendingKey = "ResolutionPending";
		public const string PlayerPrefsVerticalDeckEditorKey = "VerticalDeckEditor";
		public const string PlayerPrefsDisplayFeaturedDecks = "DisplayFeaturedDecks";
		public const string PlayerPrefsSmoothScrollKey = "SmoothScroll";
		public const string PlayerPrefsScreenShakeKey = "ScreenShake";
		public const string PlayerPrefsHandStyleKey = "HandStyle";
		public const string PlayerPrefsCastingArrowsKey = "CastingArrows";
		public const string PlayerPrefsDeckTrackerSortKey = "DeckTrackerSort";
		public const string PlayerPrefsDeckTrackerZoneKey = "DeckTrackerZoned";
		public const string PlayerPrefsDeckManagerSortKey = "DeckManagerSort";
		public const string PlayerPrefsDisplayCueValueGoldKey = "DisplayCueValueGold";
		public const string PlayerPrefsDisplayCueValuePacksKey = "DisplayCueValuePacks";
		public const string PlayerPrefsAlwaysShowPrestigeTextKey = "AlwaysShowPrestigeText";
		public const string PlayerPrefsMenuBackground = "MenuBackground";
		public const string DraftDeckName = "DraftDeck";
		public const string AssetBundleGameDataSfx = "gamedatasfx";
		public const string AssetBundleGameDataSfxAssignments = "gamedatasfx";
		/// <summary>
		/// Ends with a dot so that appending a setting name yields a dotted key, e.g.
		/// "GameSettings." + "Volume" gives "GameSettings.Volume".
		/// </summary>
		public const string GameSettingsPrefix = "GameSettings.";
		public const int MinimumWindowWidth = 640;
		public const int MinimumWindowHeight = 480;
		/// <summary>
		/// Equals MinimumWindowWidth divided by MinimumWindowHeight: 640 / 480 = 1.3333…, and the
		/// nearest float is 1.3333334.
		/// </summary>
		public const float MinimumAspectRatio = 1.3333334f;
		public const int LocalNotificationStoryId = 10;
		public const int MaxPlayerModifiers = 5;
		public const int NumLanes = 7;
		public const int NumLanes2v2 = 13;
		/// <summary>
		/// Larger than both lane counts, 7 and 13.
		/// </summary>
		public const int RemovedLaneOffset = 20;
		public const int DefaultPlayerHealth = 20;
		public const int DefaultPlayerHealth2v2 = 15;
		public const int MaxEmptyDrawDamage = 1048576;
		public const int HandSize = 7;
		public const int HandSizeMax = 9;
		public const int TurnTime = 75;
		public const int TurnTime2v2 = 90;
		public const int ServerTurnTimeTolerance = 10;
		/// <summary>
		/// The -1 sentinel matches the literal -1 that HandCardMove's parameterless constructor
		/// puts in PlayerIndex and DestinationIndex.
		/// </summary>
		public const int InvalidIdx = -1;
		public const int ArenaStages = 9;
		public const int ArenaMinDeckSize = 40;
		public const int StandardLegalMinDeckSize = 40;
		public const int MaxDeckSize = 200;
		public const int MaxDecksCount = 100;
		public const int MaxEmotes = 8;
		public const float RatingScale = 0.2f;
		public const string ScenesRoot = "Assets/Scenes";
		public const string TutorialScenesRoot = "Assets/Scenes/Tutorial";
		public const string SpecialEventsPath = "SpecialEvents/";
		public const string MainMenuSceneName = "MainMenu";
		public const string MainMenu2SceneName = "MainMenu2";
		public const string ConnectingSceneName = "Connecting";
		public const string CombatSceneName = "combat";
		public const string DraftSceneName = "Draft";
		public const string DeckEditorSceneName = "DeckEditor";
		public const string CardCollectionSceneName = "CardCollection";
		public const string InitialLoadSceneName = "InitialLoad";
		public const string WorldSceneName = "World";
		public const string PlayerPrefsTutorialLevel = "TutorialLevel";
		public const string TutorialMenuSceneName = "TutorialMenu";
		public const string TutorialSceneName = "Tutorial";
		public const string PackOpeningSceneName = "PackOpening";
		public const string PreferredSocketAddressFamilyKey = "PreferredSocketAddressFamily";
		public const string PreferredSocketAddressFamilyIpv4 = "ipv4";
		public const string PreferredSocketAddressFamilyIpv6 = "ipv6";
		public const int BackupExpiryDays = 14;
		public static readonly bool DemoMode = false;
		public static readonly bool Hints = true;
		/// <summary>
		/// Seven mana names but six letters: ManaLetters[i] is the uppercase first letter of
		/// ManaTypes[i] for i from 0 to 5, and "clear" at index 6 has no letter. As with every
		/// array here, readonly fixes only the reference, so an element written anywhere changes
		/// for all readers.
		/// </summary>
		public static readonly string[] ManaTypes = new string[7] { "blue", "yellow", "red", "green", "orange", "purple", "clear" };
		public static readonly char[] ManaLetters = new char[6] { 'B', 'Y', 'R', 'G', 'O', 'P' };
		/// <summary>
		/// Needs three format arguments; with fewer, string.Format throws.
		/// </summary>
		public const string PlayerDescFormat = "Player {0} [IID:{1} {2}]";
		public const uint MobCollectionCount = 9u;
		/// <summary>
		/// Two different star characters: the first is the Unicode black star, the second the ASCII
		/// asterisk.
		/// </summary>
		public const char StarCharacterCardText = '★';
		public const char StarCharacter = '*';
		public const string CostManaRemaining = "CostManaRemaining";
		public const string CostGemsRemainingPrefix = "CostGemsRemaining";
		public const string ErrorInvalidClientVersion = "InvalidClientVersion";
		public const string ErrorInvalidLoginKey = "InvalidLogin";
		public const string ErrorTryAgainKey = "MainMenu_TryAgainLater";
		public const string ErrorClosedBetaAccessRequired = "ErrorClosedBetaAccessRequired";
		public const string ErrorDisabledKey = "ErrorDisabled";
		public const string ErrorInvalidUserName = "Invalid username";
		public const string OkKey = "OK";
		public const ulong MinitaurGuid = 71156249580506694uL;
		public static readonly GUID NewDeckArt = new GUID(1078397659772807967uL);
		public static readonly GUID DefaultPlayerPortrait = new GUID(687893062118186754uL);
		public const int NetworkSeqAckMessageFrequency = 20;
		public const int NetworkMaxBufferedReliableMessages = 1000;
		public const long PerformanceTrackerHistorySecs = 60L;
		/// <summary>
		/// 209715200 is 200 × 1048576 and the quantum 10485760 is 10 × 1048576, so the quantum is
		/// one twentieth of the initial mark.
		/// </summary>
		public const long NotifyWebUsedMemoryHighwaterMarkInitial = 209715200L;
		public const long NotifyWebUsedMemoryHighwaterMarkQuantum = 10485760L;
		public const int MinPlayerNameLength = 2;
		public const int MaxPlayerNameLength = 15;
		public const int MaxDeckNameLength = 40;
		/// <summary>
		/// Holds 79 characters: 26 uppercase letters, 26 lowercase letters, 10 digits, the space
		/// and 16 symbols.
		/// </summary>
		public const string NameWhitelist = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 !@#$%^&*()-_+<>?";
		/// <summary>
		/// Reuses NameWhitelist, so editing that string also changes the allowed deck name
		/// characters.
		/// </summary>
		public const string DeckNameAllowedCharacters = NameWhitelist;
		/// <summary>
		/// The standard Base64 alphabet in value order: 'A' is 0, 'a' is 26, '0' is 52, '+' is 62
		/// and '/' is 63.
		/// </summary>
		public const string B64Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
		public const int MaxGoldBase = 50000;
		public const int MaxGoldPerUsd = 1000;
		public const int MaxEssence = 100000;
		public const int MaxPremium = 100000;
		public const int MaxEmblems = 5;
		public const int BoosterPackCoinCost = 1200;
		public const int WeeklyChestEmblemCost = 5;
		public const int SpecialBoosterChance = 200;
		public const int GoldRewardSanityCheck = 20000;
		public const int ExperienceRewardSanityCheck = 500;
		public const int MaatRewardSanityCheck = 2000;
		public const int MaxKarma = 100;
		public const int Karma2RewardSanityCheck = 50;
		public const int EssenceRewardSanityCheck = 5000;
		public const int PremiumRewardSanityCheck = 100;
		public const int SpecialBoosterSanityCheck = 100;
		public const int VanityCardBoosterSanityCheck = 10;
		public const int WildCardBoosterSanityCheck = 40;
		/// <summary>
		/// Four entries each; the VanityCardBoosterChance values differ per entry, while
		/// WildCardBoosterChance is 50 throughout.
		/// </summary>
		public static readonly int[] VanityCardBoosterChance = new int[4] { 38, 50, 60, 25 };
		public static readonly int[] WildCardBoosterChance = new int[4] { 50, 50, 50, 50 };
		/// <summary>
		/// WeeklyChestMaxEnergy is exactly two WeeklyChestEnergyCost spans: 14 days against 7.
		/// </summary>
		public static readonly TimeSpan WeeklyChestMaxEnergy = TimeSpan.FromDays(14.0);
		public static readonly TimeSpan WeeklyChestEnergyCost = TimeSpan.FromDays(7.0);
		/// <summary>
		/// Stored as whole seconds: 21 days is 21 × 86400 = 1814400, and three minutes is 180.
		/// </summary>
		public static readonly long CraftingOpsWindow = (long)TimeSpan.FromDays(21.0).TotalSeconds;
		public static readonly long CraftingUndoWindow = (long)TimeSpan.FromMinutes(3.0).TotalSeconds;
		/// <summary>
		/// Plain static, unlike the readonly spans above, so code can replace these timeouts at
		/// runtime.
		/// </summary>
		public static TimeSpan PaymentTimeout = TimeSpan.FromSeconds(15.0);
		public static TimeSpan PaymentLongTimeout = TimeSpan.FromSeconds(60.0);
		public const float PvpShortcutCancelBlock = 300f;
		public const int BrawlUnlockLevel = 1;
		public const int PuzzleUnlockLevel = 3;
		public const int TrialsUnlockLevel = 7;
		public const int GauntletUnlockLevel = 3;
		public const int CasualUnlockLevel = 1;
		public const int TwoHGUnlockLevel = 4;
		public const int RankedUnlockLevel = 5;
		public const int ArenaUnlockLevel = 6;
		public const int TourneyUnlockLevel = 8;
		public const int MinimumCraftingLevel = 1;
		/// <summary>
		/// Plain static fields, so their values can be changed at runtime; the turn bounds for a
		/// loss start at 6 while those for a win start at 0, and both end at 12.
		/// </summary>
		public static int RewardsScalerMinTurnsWin = 0;
		public static int RewardsScalerMaxTurnsWin = 12;
		public static int RewardsScalerMinTurnsLoss = 6;
		public static int RewardsScalerMaxTurnsLoss = 12;
		public static float RewardsScalerMinWin = 0.25f;
		public static float RewardsScalerMinLoss = 0f;
		public static float RewardsScalerChallengeGame = 0.5f;
		public static readonly TimeSpan SeasonLockout = TimeSpan.FromHours(1.0);
		public const int RanksPerTier = 10;
		public const int RPBasis = 10;
		public const int PointsPerRank = 100;
		/// <summary>
		/// Six ascending bounds with int.MinValue and int.MaxValue at the ends, so every int lies
		/// between two adjacent entries; e.g. 1000 falls between 350 and 1300.
		/// </summary>
		public static readonly int[] MmrToRankTier = new int[6] { int.MinValue, 350, 1300, 2300, 4000, int.MaxValue };
		public const int QueueTimetoMatchDisallowPlayerSec = 3;
		public const int RandomBiasRP = 250;
		public const int RandomBiasMMR = 250;
		public const int FeaturedDeckBiasRP = 500;
		public const int FeaturedDeckBiasMMR = 500;
		public const int PvpLossStreakBiasRP = -100;
		public const int PvpLossStreakBiasMMR = -100;
		public const int MinMMRForMatching = 0;
		public const int MaxMMRForMatching = 4000;
		public const int MinimumMMR = -2000;
		public const int RankedEven = 100;
		public const int MmrEven = 300;
		public const int ArenaMMRMultiplier = 150;
		public const int NewAccountBonusPool = 10800;
		public const int ChallengeLockout = 25;
		/// <summary>
		/// Like MmrToRankTier, each table from here to RankedRewardWinVsHigher has six entries;
		/// QueueTimeToMatchSec rises from 30 to 180 while QueueTimeToMatchAnyoneSec stays at 300.
		/// </summary>
		public static readonly int[] QueueTimeToMatchSec = new int[6] { 30, 30, 45, 60, 120, 180 };
		public static readonly int[] QueueTimeToMatchAnyoneSec = new int[6] { 300, 300, 300, 300, 300, 300 };
		/// <summary>
		/// For each entry, the Mid window is smaller than the Full window, which is smaller than
		/// the Anyone window: for entry 4, 1250 &lt; 1500 &lt; 5000.
		/// </summary>
		public static readonly int[] MatchMakerWindowMidRP = new int[6] { 750, 750, 750, 750, 1250, 1500 };
		public static readonly int[] MatchMakerWindowMidMMR = new int[6] { 750, 750, 750, 750, 1250, 1500 };
		public static readonly int[] MatchMakerWindowFullRP = new int[6] { 1000, 1000, 1000, 1000, 1500, 2000 };
		public static readonly int[] MatchMakerWindowFullMMR = new int[6] { 1000, 1000, 1000, 1000, 1500, 2000 };
		public static readonly int[] MatchMakerWindowAnyoneRP = new int[6] { 5000, 5000, 5000, 5000, 5000, 5000 };
		public static readonly int[] MatchMakerWindowAnyoneMMR = new int[6] { 5000, 5000, 5000, 5000, 5000, 5000 };
		public const int LeagueCountMatchBuffer = 200;
		/// <summary>
		/// Both limit tables start at 0; the RP limits level off at 1999 from entry 2, while the
		/// MMR limits step to 1500 and then to 1750.
		/// </summary>
		public static readonly int[] RankedLimitRP = new int[6] { 0, 999, 1999, 1999, 1999, 1999 };
		public static readonly int[] RankedLimitMMR = new int[6] { 0, 1000, 1500, 1500, 1750, 1750 };
		/// <summary>
		/// Every reward table has 0 at entry 0; loss tables hold zero or negative values and win
		/// tables zero or positive ones, e.g. RankedRewardLossVsLower[3] is -35 and
		/// RankedRewardWinVsHigher[3] is 50.
		/// </summary>
		public static readonly int[] RankedRewardLossVsAi = new int[6] { 0, -3, -20, -30, -30, -30 };
		public static readonly int[] RankedRewardWinVsAi = new int[6] { 0, 15, 10, 5, 2, 2 };
		public static readonly int[] RankedRewardLossVsEven = new int[6] { 0, -1, -15, -30, -30, -30 };
		public static readonly int[] RankedRewardWinVsEven = new int[6] { 0, 30, 30, 30, 30, 30 };
		public static readonly int[] RankedRewardLossVsLower = new int[6] { 0, -1, -20, -35, -50, -50 };
		public static readonly int[] RankedRewardWinVsLower = new int[6] { 0, 20, 20, 15, 10, 10 };
		public static readonly int[] RankedRewardLossVsHigher = new int[6] { 0, 0, -5, -15, -20, -20 };
		public static readonly int[] RankedRewardWinVsHigher = new int[6] { 0, 50, 50, 50, 50, 50 };
		public const int PrevUpdateHours = 24;
		public const int LoginNotificationsWinsMinimum = 1;
		public const uint MaxFindPlayerSearchResults = 20u;
		public const int DemoModeLevel = 10;
		public const string InternalErrorKey = "InternalError";
		public const string NotFoundErrorKey = "ErrorNotFound";
		public const string FieldRequiredKey = "FieldRequired";
		public const string NotSupportedErrorKey = "NotSupported";
		public const string ErrorEmailInUseKey = "EmailInUse";
		public const string ErrorNameTaken = "ErrorPlayerNameInUse";
		public const string TemporarilyUnavailableErrorKey = "TemporarilyUnavailable";
		public const string CanceledKey = "Canceled";
		public const string ErrorNetwork = "NetworkError";
		public const string ErrorNetworkHttp = "NetworkErrorHttp";
		public const string ErrorInvalidDeck = "InvalidDeckGeneric";
		public const string ErrorTimeout = "ErrorTimeout";
		public const int LoginExternalAuthTokenLength = 48;
		public const string DiscordLink = "https://community.example/invite";
		public static readonly IID GameIid = new IID(0u);
		public static readonly IID InitialIid = new IID(1000u);
		/// <summary>
		/// SlowTimeScale is the reciprocal of FastTimeScale: 1 / 8 = 0.125.
		/// </summary>
		public const float FastTimeScale = 8f;
		public const float SlowTimeScale = 0.125f;
		public const float SloMoTimeScale = 0.5f;
		public const int FeaturedDecksPerPlayer = 2;
		/// <summary>
		/// Twelve emote class names, four more than MaxEmotes.
		/// </summary>
		public static readonly string[] EmoteClasses = new string[12]
		{
			"greeting", "win", "lose", "praise", "diss", "thank", "oops", "threaten", "boast", "goodgame",
			"playagain", "thinking"
		};
		public const bool TournamentsEnabled = false;
		/// <summary>
		/// Plain static, so it can be set at runtime.
		/// </summary>
		public static uint SteamAppId = 0u;
	}
}
