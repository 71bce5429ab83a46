/*
 * Holds one player's profile on the client: currencies, progression, decks, collection, mission
 * and game state, kept as public fields and exposed to shared game rules through explicit
 * IPlayerData members. InitFromPlayerSave fills the fields from a PlayerSaveData, and
 * WriteToPlayerSave copies them back field by field, so list, set and dictionary fields end up
 * shared between the two objects. After a JSON load, OnAfterJsonDeserialize fills in sets and
 * hints that may be missing. Decks are reached through DeckList, but GetDeck answers only for ids
 * recorded in RetrievedDecks. The remaining methods derive values from the fields: arena energy
 * that grows with elapsed seconds, which level or Maat rewards can be claimed, default matchmaking
 * options, and emote slot changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
using static BrisaTec.Util.Json;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Fields in the persisted region are the ones InitFromPlayerSave and WriteToPlayerSave move
    /// between this object and the save. A few, such as Email, Packs, TotalSpendUsd and
    /// CardCompletion, are touched by neither method.
    /// </summary>
    [Serializable]
    public class PlayerData : IJsonSerializeReceiver, IPlayerData
    {
        #region Persisted Fields

        /// <summary>
        /// The database id field (DBID)
        /// </summary>
        public DBID AccountId;

        /// <summary>
        /// InitFromPlayerSave copies the save's seq here. WriteToPlayerSave leaves this value alone
        /// and increments the save's own counter instead, so a save written twice from the same
        /// object advances by two.
        /// </summary>
        [DoNotPersist, DoNotTransmit] // Set server side
        public long Seq;
        /// <summary>
        /// This is email from profile or server-held email address in the case of registered guests.
        /// </summary>
        public string Email;
        /// <summary>
        /// InitFromPlayerSave also derives AccountId from this name by hashing the save's name, so
        /// that name must be non-null there.
        /// </summary>
        public string Name;

        /// <summary>
        /// The ban mode, end time and reason travel together: both save methods copy all three, and
        /// Clear resets none of them.
        /// </summary>
        [OmitIfDefault]
        public BannedMode BanModes;

        [OmitIfDefault]
        public DateTime BanUntil;
        [OmitIfDefault]
        public string BanReason;

        public GameDifficulty Difficulty;

        /// <summary>
        /// Portrait id.
        /// </summary>
        public GUID Portrait;

        /// <summary>
        /// Portrait Frame.
        /// </summary>
        public GUID PortraitFrame;

        /// <summary>
        /// Profile level.
        /// </summary>
        public int Level;

        /// <summary>
        /// Profile experience.
        /// </summary>
        public int Experience;

        /// <summary>
        /// Raw Maat total. GetClaimableRewards turns it into the highest claimable Maat step
        /// through the world database's GetPlayerMaatIndex.
        /// </summary>
        public int Maat;

        /// <summary>
        /// Ranked RP value
        /// </summary>
        public Ranking Ranking;

        /// <summary>
        /// Currency type 1 (soft): Gold.
        /// </summary>
        public int Gold;

        /// <summary>
        /// Currency type 2 (hard): Premium
        /// </summary>
        public int Premium;

        /// <summary>
        /// Currency type 3: Emblems
        /// </summary>
        public int Emblems;
        
        /// <summary>
        /// In US Dollars.
        /// </summary>
        public decimal TotalSpendUsd;

        /// <summary>
        /// Currency type 4 (soft): Essence
        /// </summary>
        public int Essence;

        /// <summary>
        /// Number of cards in collection.
        /// </summary>
        public int CardsInCollection;

        public int Packs;

        /// <summary>
        /// Karma value off the user.
        /// </summary>
        public int Karma;

        /// <summary>
        /// The guid of the designated favorite card in the collection of the profile
        /// </summary>
        public GUID FavoriteCard;

        /// <summary>
        /// Profile's favorite cardback
        /// </summary>
        public DeckCardback FavoriteCardback;

        /// <summary>
        /// The dbid (database id) of the current deck (active deck) for the profile
        /// </summary>
        public DBID CurrentDeck;

        /// <summary>
        /// PlayerModifier guids of the perks the player has unlocked.
        /// </summary>
        public HashSet<GUID> PlayerModifiers = new HashSet<GUID>(); 

        /// <summary>
        /// Status flags for the player (some setting, phase related stuff)
        /// </summary>
        public PlayerDataStatusFlags Flags;

        /// <summary>
        /// The weekly chest seed and timestamps are only stored and copied here; the IPlayerData
        /// setters let shared rules change them.
        /// </summary>
        public ulong WeeklyChestSeed;
        public DateTime WeeklyChestLastOpen;
        public DateTime WeeklyChestEnergyTimestamp;

        /// <summary>
        /// List of emote guids.
        /// </summary>
        public List<GUID> Emotes;

        /// <summary>
        /// The state of the hints
        /// </summary>
        public SHints Hints;

        /// <summary>
        /// Daily bonus counters. Clear zeroes the earned-today values, PersistentBonus and
        /// DailyWins, but leaves LastBonusRefreshTime as it was.
        /// </summary>
        public DateTime LastBonusRefreshTime;
        public int PveBonusEarnedToday;
        public int PvpBonusEarnedToday;
        public int PersistentBonusEarnedToday;
        public int PersistentBonus;
        /// <summary>
        /// This is the stored energy as of ArenaEnergyTimeStamp, not the live value. GetArenaEnergy
        /// adds one point per whole second elapsed since that stamp, and ModifyArenaEnergy writes
        /// both fields together so the count restarts from the new stamp.
        /// </summary>
        public long ArenaEnergy;
        public DateTime ArenaEnergyTimeStamp;
        public int DailyWins;

        public PlayStats PlayStats;

        public PlayerSurvey PlayerSurvey;

        /// <summary>
        /// Token for the registration of a guest account.
        /// </summary>
        public string GuestRegisterToken;

        /// <summary>
        /// The mission the client will continue on if the player chooses to do so.
        /// </summary>
        public GUID InProgressGuid;
        public GUID InProgressPuzzleGuid;

        public bool IsSignedUpForMobileNotifications;

        /// <summary>
        /// Per-set completion counts, recomputed by UpdateCardCompletion from Collection; neither
        /// save method copies it.
        /// </summary>
        public Dictionary<CardSet, uint[]> CardCompletion;

        /// <summary> Token obtained from the firebase ms </summary>
        public string FirebaseMessagingToken;

        /// <summary> Contains a mapping of product Sku identifier (not Google SKU) to time the timed offer expires </summary>
        public Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData;
        
        /// <summary> 
        /// Contains a mapping of player login notification identifiers to their notification data.
        /// </summary>
        public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData;
        
        /// <summary>
        /// The collection of data about the player daily mission state
        /// </summary>
        public SDailyMissionStateCollection DailyMissionStateCollection;

        /// <summary>
        /// Tracking of any achievements, these support progress
        /// </summary>
        public List<AchievementState> AchievementStateCollection;

        /// <summary>
        /// Tracking for the puzzle progress
        /// </summary>
        public Dictionary<int, ulong> PuzzleProgress;

        /// <summary> Status of the level rewards. </summary>
        public BitSet ClaimedLevelRewards; 

        /// <summary> Status of the MAAT earnable  rewards. </summary>
        public BitSet ClaimedMaatRewards = new BitSet(101);

        /// <summary>
        /// InitFromPlayerSave and Clear both leave an instance here, creating an empty one when
        /// none is given.
        /// </summary>
        public UserSettings UserSettings;

        public PlayerTourneyState TourneyState;

        public long Creation;
        public long TotalTimePlayed;

        public PlayerActivityLog PlayerActivityLog;
        public CardCollection Collection;
        public DeckList DeckList;
        public Inventory Inventory;
        public MissionState Missions;
        public GauntletState GauntletState;
        public ArenaState ArenaState;
        public Trials Trials;
        public MatchHistory MatchHistory;
        public SGame SavedGameState;
        public GameHistory SavedGameHistory;
        public SGame SavedPuzzleState;
        public HashSet<OAuthProvider> LinkedOAuthProviders;

        /// <summary>
        /// InitFromPlayerSave replaces these empty sets with the save's own set objects, so adding
        /// to one here also adds to the save's set.
        /// </summary>
        public HashSet<GUID> UnlockedPlayerPortraits = new HashSet<GUID>();
        public HashSet<GUID> UnlockedCardbacks = new HashSet<GUID>();

        #endregion

        #region Non Persisted Fields

        /// <summary>
        /// Deck ids this object has received. GetDeck returns null for any id not in here, even if
        /// DeckList holds that deck. InitFromPlayerSave adds every saved deck's id and Clear
        /// empties the set, but SetDeck does not add to it.
        /// </summary>
        [NonSerialized]
        public HashSet<DBID> RetrievedDecks = new HashSet<DBID>();

        /// <summary>
        /// Deck for practice use. Client side only.
        /// </summary>
        public DBID PracticeDeckId { get; set; }

        /// <summary>
        /// Time we last received (in ms) 
        /// </summary>
        public long DataReceiveTime { get; set; }

        #endregion

        #region Interface Properties

        /// <summary>
        /// These explicit implementations route IPlayerData reads and writes to the public fields.
        /// Members without a setter here, such as AccountId, Seq, Name and CurrentDeck, are
        /// read-only to code that holds only the interface.
        /// </summary>
        DBID IPlayerData.AccountId { get { return this.AccountId; } }
        long IPlayerData.Seq { get { return this.Seq; } }
        string IPlayerData.Name { get { return this.Name; } }
        GUID IPlayerData.Portrait { get { return this.Portrait; } }
        int IPlayerData.Level { get { return this.Level; } set { this.Level = value; } }
        GameDifficulty IPlayerData.Difficulty { get { return this.Difficulty; } }
        int IPlayerData.Experience { get { return this.Experience; } set { this.Experience = value; } }
        int IPlayerData.Maat { get { return this.Maat; } set { this.Maat = value; } }
        int IPlayerData.Karma { get { return this.Karma; } set { this.Karma = value; } }
        Ranking IPlayerData.Ranking { get { return this.Ranking; } set { this.Ranking = value; } }
        List<GUID> IPlayerData.Emotes { get { return this.Emotes; } set { this.Emotes = value; } }

        public void OnUpdateRanking()
        {
            // Passes ranking updates to the global ClientController instance; this object's
            // Ranking is not read or changed here.
            GlobalSingleton<ClientController>.Instance.OnUpdateRanking();
        }

        int IPlayerData.Gold { get { return this.Gold; } set { this.Gold = value; } }
        int IPlayerData.Premium { get { return this.Premium; } set { this.Premium = value; } }
        int IPlayerData.Emblems { get { return this.Emblems; } set { this.Emblems = value; } }
        decimal IPlayerData.TotalSpendUsd { get { return this.TotalSpendUsd; } set { this.TotalSpendUsd = value; } }
        int IPlayerData.Essence { get { return this.Essence; } set { this.Essence = value; } }

        DBID IPlayerData.CurrentDeck { get { return this.CurrentDeck; } }
        PlayerDataStatusFlags IPlayerData.Flags { get { return this.Flags; } set { this.Flags = value; } }
        HashSet<GUID> IPlayerData.PlayerModifiers { get { return this.PlayerModifiers; } }

        ulong IPlayerData.WeeklyChestSeed { get { return this.WeeklyChestSeed; } set { this.WeeklyChestSeed = value; } }
        DateTime IPlayerData.WeeklyChestLastOpen { get { return this.WeeklyChestLastOpen; } set { this.WeeklyChestLastOpen = value; } }
        DateTime IPlayerData.WeeklyChestEnergyTimestamp { get { return this.WeeklyChestEnergyTimestamp; } set { this.WeeklyChestEnergyTimestamp = value; } }

        SHints IPlayerData.Hints { get { return Hints; } }

        DateTime IPlayerData.LastBonusRefreshTime { get { return this.LastBonusRefreshTime; } set { this.LastBonusRefreshTime = value; } }
        int IPlayerData.PveBonusEarnedToday { get { return this.PveBonusEarnedToday; } set { this.PveBonusEarnedToday = value; } }
        int IPlayerData.PvpBonusEarnedToday { get { return this.PvpBonusEarnedToday; } set { this.PvpBonusEarnedToday = value; } }
        int IPlayerData.PersistentBonusEarnedToday { get { return this.PersistentBonusEarnedToday; } set { this.PersistentBonusEarnedToday = value; } }
        int IPlayerData.PersistentBonus { get { return this.PersistentBonus; } set { this.PersistentBonus = value; } }
        int IPlayerData.DailyWins { get { return this.DailyWins; } set { this.DailyWins = value; } }

        PlayStats IPlayerData.PlayStats { get { return this.PlayStats; } }
        PlayerSurvey IPlayerData.PlayerSurvey { get { return this.PlayerSurvey; } }

        Inventory IPlayerData.Inventory { get { return this.Inventory; } }
        GauntletState IPlayerData.GauntletState { get { return GauntletState; } }
        ArenaState IPlayerData.ArenaState { get { return this.ArenaState; } }

        MissionState IPlayerData.MissionState { get { return Missions; } }

        ICardCollection IPlayerData.Collection { get { return this.Collection; } }
        /// <summary>
        /// This object keeps no weekly chest store or deck dictionary, so both of these interface
        /// members throw NotSupportedException; decks are reached through Decklist instead.
        /// </summary>
        SStoreWeeklyChest IPlayerData.StoreWeeklyChest { get { throw new System.NotSupportedException(); } }


        IDeckList IPlayerData.Decklist { get { return this.DeckList; } }
        IDictionary<DBID, DbDeck> IPlayerData.Decks { get { throw new System.NotSupportedException(); } }
        /// <summary>
        /// Returns null when no mission state is loaded. Otherwise it returns
        /// LocalDailyMissionCollection if one was set, or else a new wrapper over
        /// DailyMissionStateCollection built on every read, since nothing stores it.
        /// </summary>
        SDailyMissionCollection IPlayerData.DailyMissionCollection { get { return DailyMissionStateCollection == null ? null : LocalDailyMissionCollection ?? new SDailyMissionCollection(XDebug.LogInstance, MTSingleton<StandaloneSettingsHandle>.Instance, null, DailyMissionStateCollection); } }
        /// <summary>The client's own collection over the mission state, so the missions the rules on this machine add (the unlock's refresh) are the ones it then rerolls and counts.</summary>
        [NonSerialized]
        public SDailyMissionCollection LocalDailyMissionCollection;


        HashSet<GUID> IPlayerData.UnlockedPlayerPortraits { get { return this.UnlockedPlayerPortraits; } }
        HashSet<GUID> IPlayerData.UnlockedCardbacks { get { return this.UnlockedCardbacks; } }

        MatchHistory IPlayerData.MatchHistory { get { return this.MatchHistory; } }

        Dictionary<int, ulong> IPlayerData.PuzzleProgress { get { return this.PuzzleProgress; } set { this.PuzzleProgress = value; } }

        /// <summary>
        /// Replacing a claim BitSet through the interface replaces the very field that
        /// GetClaimableRewards checks.
        /// </summary>
        BitSet IPlayerData.ClaimedLevelRewards { get { return this.ClaimedLevelRewards; } set {this.ClaimedLevelRewards = value; } }
        BitSet IPlayerData.ClaimedMaatRewards { get { return this.ClaimedMaatRewards; }  set { this.ClaimedMaatRewards = value; } }

        Dictionary<GUID, DateTime> IPlayerData.StoreSkuToLimitedOfferData
        {
            get { return this.StoreSkuToLimitedOfferData; }
            set { this.StoreSkuToLimitedOfferData = value; }
        }
        Dictionary<GUID, PlayerLoginNotificationData> IPlayerData.PlayerLoginNotificationData
        {
            get { return this.PlayerLoginNotificationData; }
            set { this.PlayerLoginNotificationData = value; }
        }

        PlayerActivityLog IPlayerData.PlayerActivityLog { get { return this.PlayerActivityLog; } }

        void IPlayerData.UpdateCardCompletion()
        {
            if (XDebug.Verify(this.Collection != null))
            {
                // This runs only when Collection exists; otherwise the earlier CardCompletion
                // value is kept.
                this.CardCompletion = PlayerProfileData.GetCollectionCompletionCount(this.Collection);
            }
        }
        
        #endregion

        #region Flags accessors

        /// <summary> Gets a value indicating whether this instance is guest. </summary>
        public bool IsGuestAccount { get { return this.GetFlag(PlayerDataStatusFlags.IsGuestAccount); } }

        /// <summary>
        /// Each accessor tests its bit through GetFlag, which reports true when any bit of the
        /// given flag value is set in Flags.
        /// </summary>
        public bool IsAccountPendingVerification { get { return this.GetFlag(PlayerDataStatusFlags.IsAccountPendingVerification); } }

        /// <summary> Gets a value indicating whether this instance has the daily missions unlocked. </summary>
        public bool IsDailyMissionsUnlocked { get { return this.GetFlag(PlayerDataStatusFlags.DailyMissionsUnlocked); } }

        /// <summary> Gets a value indicating whether the player is a translator/beta tester or such. </summary>
        public bool IsTranslator { get { return this.GetFlag(PlayerDataStatusFlags.Translator); } }

        /// <summary>
        /// Gets a flag to determine if a specific setting is enabled
        /// </summary>
        /// <param name="flag">The flag to test</param>
        /// <returns>True, if the flag is present in the flags variable</returns>
        public bool GetFlag(PlayerDataStatusFlags flag) { return ((Flags & flag) != PlayerDataStatusFlags.None); }

        /// <summary>
        /// Sets a specific flag to a desired setting (on or off).
        /// </summary>
        /// <param name="flag">The flag we wish to change</param>
        /// <param name="value">True to enable, false to disable the flag</param>
        public void SetFlag(PlayerDataStatusFlags flag, bool value = true)
        {
            // Setting ORs the flag bits in and clearing masks them out, leaving other bits alone.
            // For example, with Flags 0b101, SetFlag(0b010, false) keeps 0b101 and SetFlag(0b010)
            // gives 0b111.
            if (value) Flags |= flag;
            else Flags &= ~flag;
        }

        #endregion

        #region Serialization

        /// <summary>
        /// Required by IJsonSerializeReceiver; no work is done before writing.
        /// </summary>
        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
        }

        /// <summary>
        /// Runs after JSON loading to put back containers the JSON may not have filled, so later
        /// Add, Contains and Clear calls on PlayerModifiers and RetrievedDecks, and reads of Hints,
        /// find objects.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            // Perks
            XHashSet.GetOrCreate(ref PlayerModifiers);
            
            // RetrievedDecks is NonSerialized, so JSON gives it no value of its own.
            XHashSet.GetOrCreate(ref RetrievedDecks);
            
            // Players may not have this saved, so we should always create an empty one
            if (Hints == null)
            {
                Hints = new SHints();
            }
        }

        #endregion
        
        /// <summary>Sets all content to default</summary>
        public void Clear()
        {
            // Clear resets the object in place for reuse. AccountId, Seq, Email, Emblems and the
            // ban fields keep their values. PlayerModifiers and RetrievedDecks are emptied rather
            // than replaced, so they must be non-null when Clear runs.
            this.Name = null;
            this.Portrait = GUID.Invalid;
            this.PortraitFrame = GUID.Invalid;
            this.Level = 0;
            this.Experience = 0;
            this.Maat = 0;
            this.Ranking = null;
            this.Gold = 0;
            this.Premium = 0;
            this.Essence = 0;
            this.Karma = 0;
            this.Flags = PlayerDataStatusFlags.None;
            this.CurrentDeck = DBID.Invalid;
            // Emptying the existing set keeps the same instance, so any other holder of a
            // reference sees it emptied too.
            this.PlayerModifiers.Clear();
            this.Collection = null;
            this.DeckList = null;
            this.Inventory = null;
            this.GauntletState = null;
            this.Missions = null;
            // Hints becomes null here; InitFromPlayerSave or OnAfterJsonDeserialize put an
            // instance back.
            this.Hints = null;
            
            this.AchievementStateCollection = null;
            this.DailyMissionStateCollection = null;
            this.MatchHistory = null;

            this.FavoriteCard = GUID.Invalid;
            
            this.RetrievedDecks.Clear();
            
            this.PracticeDeckId = DBID.Invalid;

            this.PveBonusEarnedToday = 0;
            this.PvpBonusEarnedToday = 0;
            this.PersistentBonusEarnedToday = 0;
            this.ArenaEnergy = 0L;
            this.ArenaEnergyTimeStamp = default(DateTime);
            this.DailyWins = 0;
            this.PersistentBonus = 0;

            // UserSettings is replaced with a fresh instance rather than set to null, so it stays
            // usable after Clear.
            this.UserSettings = new UserSettings();

            this.TourneyState = null;

            this.Creation = 0L;
            this.TotalTimePlayed = 0L;
        }

        /// <summary>
        /// Fills player data with data from a player save file
        /// </summary>
        /// <param name="playerSave">Player save object</param>
        /// <param name="serverSettings">server settings</param>
        public void InitFromPlayerSave(PlayerSaveData playerSave, IServerSettings serverSettings)
        {
            // A null save leaves every field as it was.
            if (playerSave == null) return;

            // AccountId is not read from the save but built from the name's String.GetHashCode
            // result cast to uint, so it follows whatever hash that call returns for the name.
            this.AccountId = new DBID((uint)playerSave.name.GetHashCode());
            
            this.Seq = playerSave.seq;
            
            this.Name = playerSave.name;

            this.BanModes = playerSave.BanModes;
            this.BanUntil = playerSave.BanUntil;
            this.BanReason = playerSave.BanReason;

            this.Difficulty = playerSave.Difficulty;
            this.Portrait = playerSave.portrait;
            this.PortraitFrame = playerSave.portraitFrame;
            this.Flags = playerSave.flags;

            this.Level = playerSave.Level;
            this.Experience = playerSave.Experience;
            this.Maat = playerSave.Maat;
            this.Karma = playerSave.Karma;

            this.Ranking = playerSave.Ranking;

            this.Gold = playerSave.Gold;
            this.Premium = playerSave.Premium;
            this.Essence = playerSave.Essence;
            this.Inventory = playerSave.Inventory;

            this.Emblems = playerSave.Emblems;

            this.FavoriteCard = playerSave.FavoriteCard;
            this.FavoriteCardback = playerSave.FavoriteCardback;
            // The count comes straight from the save's collection, and a missing collection gives
            // 0.
            this.CardsInCollection = playerSave.collection != null ? (int)playerSave.collection.Count : 0;

            this.WeeklyChestSeed = playerSave.WeeklyChestSeed;
            this.WeeklyChestLastOpen = playerSave.WeeklyChestLastOpen;
            this.WeeklyChestEnergyTimestamp = playerSave.WeeklyChestEnergyTimestamp;

            this.LastBonusRefreshTime = playerSave.LastBonusRefreshTime;
            this.PveBonusEarnedToday = playerSave.PveBonusEarnedToday;
            this.PvpBonusEarnedToday = playerSave.PvpBonusEarnedToday;
            this.PersistentBonusEarnedToday = playerSave.PersistentBonusEarnedToday;
            this.PersistentBonus = playerSave.PersistentBonus;
            this.ArenaEnergy = playerSave.ArenaEnergy;
            this.ArenaEnergyTimeStamp = playerSave.ArenaEnergyTimeStamp;
            this.DailyWins = playerSave.DailyWins;

            this.Collection = playerSave.collection;

            // A fresh DeckList is built on every load, so decks from an earlier load are dropped
            // from it.
            this.DeckList = new DeckList();
            this.DeckList.Init(playerSave.decks);
            // CurrentDeck in the save is a list index, not an id. For example, 2 with three decks
            // selects Decks[2], and its Dbid becomes both CurrentDeck and the equipped deck. An
            // out-of-range index or a null slot leaves both unchanged.
            if (XDebug.Verify(playerSave.CurrentDeck >= 0
                              && playerSave.CurrentDeck < this.DeckList.Count
                              && this.DeckList.Decks[playerSave.CurrentDeck] != null))
            {
                this.CurrentDeck = this.DeckList.Equipped = this.DeckList.Decks[playerSave.CurrentDeck].Dbid;
            }

            // A save without hints gets an empty SHints, so Hints is non-null after loading.
            this.Hints = playerSave.Hints == null ? new SHints() : playerSave.Hints;

            this.PlayerSurvey = playerSave.PlayerSurvey;

            // These fields take the save's own objects, so PlayerModifiers afterwards is exactly
            // the set the save held.
            this.PlayerModifiers = playerSave.playerModifiersUnlocked;
            this.Emotes = playerSave.Emotes;

            this.Missions = playerSave.Missions;

            this.GauntletState = playerSave.GauntletState;
            this.ArenaState = playerSave.ArenaState;
            // Missing daily mission and achievement states are replaced with empty ones, so later
            // code can use them without null checks.
            this.DailyMissionStateCollection = playerSave.DailyMissionCollection;
            if (this.DailyMissionStateCollection == null)
            {
                this.DailyMissionStateCollection = new SDailyMissionStateCollection();
            }
            this.AchievementStateCollection = playerSave.AchievementStateCollection;
            if (this.AchievementStateCollection == null)
            {
                this.AchievementStateCollection = new List<AchievementState>();
            }

            this.SavedGameState = playerSave.SavedGameState;
            this.SavedGameHistory = playerSave.SavedGameHistory;
            // The story mission is offered for resuming only when the save flags a story game in
            // progress, its setup is a Story match, and the world database does not hide the
            // mission.
            if (this.SavedGameState != null && playerSave.GetFlag(PlayerDataStatusFlags.StoryGameInProgress))
            {
                if (XDebug.Verify(this.SavedGameState.GameSetup != null && this.SavedGameState.GameSetup.MatchType == MatchType.Story)
                    && XDebug.Verify(!MTSingleton<WorldDatabase>.Instance.IsMissionHidden(this.SavedGameState.GameSetup.MissionGuid)))
                {
                    this.InProgressGuid = this.SavedGameState.GameSetup.MissionGuid;
                }
            }

            this.SavedPuzzleState = playerSave.SavedPuzzleState;
            // This is checked after the story game, so when both are valid the puzzle's mission id
            // overwrites InProgressGuid. The puzzle must also still have data in the world
            // database.
            if (this.SavedPuzzleState != null && playerSave.GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
            {
                if (XDebug.Verify(this.SavedPuzzleState.GameSetup != null && this.SavedPuzzleState.GameSetup.MatchType == MatchType.Puzzle)
                    && XDebug.Verify(WorldDatabase.GetPuzzleData(this.SavedPuzzleState.GameSetup.MissionGuid)!=null))
                {
                    this.InProgressGuid = this.SavedPuzzleState.GameSetup.MissionGuid;
                }
            }

            // Every saved deck's id is added to RetrievedDecks, on top of any ids already there,
            // so GetDeck can return those decks.
            if (playerSave.decks != null)
            {
                foreach (var deck in playerSave.decks)
                {
                    this.RetrievedDecks.Add(deck.Dbid);
                }
            }
            
            this.UnlockedPlayerPortraits = playerSave.UnlockedPlayerPortraits;
            this.UnlockedCardbacks = playerSave.UnlockedCardbacks;

            this.MatchHistory = playerSave.MatchHistory;

            this.StoreSkuToLimitedOfferData = playerSave.StoreSkuToLimitedOfferData;
            this.PlayerLoginNotificationData = playerSave.PlayerLoginNotificationData;
 
            this.PuzzleProgress = playerSave.PuzzleProgress;
            this.ClaimedLevelRewards = playerSave.ClaimedLevelRewards;
            this.ClaimedMaatRewards = playerSave.ClaimedMaatRewards;

            this.PlayStats = playerSave.PlayStats;

            // A missing UserSettings becomes a new one, and OnReceive runs on whichever instance
            // is kept.
            this.UserSettings = playerSave.UserSettings != null ? playerSave.UserSettings : new UserSettings();
            this.UserSettings.OnReceive();

            this.TourneyState = playerSave.TourneyState;

            this.Creation = playerSave.Creation;
            this.TotalTimePlayed = playerSave.TotalTimePlayed;

            // Marks when this data arrived, in XTime milliseconds.
            this.DataReceiveTime = XTime.Milliseconds;

            this.PlayerActivityLog = playerSave.PlayerActivityLog;
        }

        /// <summary>
        /// Copies this object back into an existing save; a null save is ignored. AccountId, Email
        /// and CardsInCollection are not written.
        /// </summary>
        public void WriteToPlayerSave(PlayerSaveData playerSave)
        {
            if (playerSave == null) return;

            playerSave.name = this.Name;
            // The save's sequence counter advances on every write instead of taking Seq from this
            // object.
            playerSave.seq++;

            playerSave.BanModes = this.BanModes;
            playerSave.BanUntil = this.BanUntil;
            playerSave.BanReason = this.BanReason;

            playerSave.Difficulty = this.Difficulty;
            playerSave.portrait = this.Portrait;
            playerSave.portraitFrame = this.PortraitFrame;

            playerSave.Level = this.Level;
            playerSave.Experience = this.Experience;
            playerSave.Maat = this.Maat;
            playerSave.flags = this.Flags;
            playerSave.Karma = this.Karma;

            playerSave.Ranking = this.Ranking;

            playerSave.Gold = this.Gold;
            playerSave.Premium = this.Premium;
            playerSave.Essence = this.Essence;
            playerSave.Inventory = this.Inventory;

            playerSave.Emblems = this.Emblems;
            playerSave.FavoriteCard = this.FavoriteCard;
            playerSave.FavoriteCardback = this.FavoriteCardback;

            playerSave.WeeklyChestSeed = this.WeeklyChestSeed;
            playerSave.WeeklyChestLastOpen = this.WeeklyChestLastOpen;
            playerSave.WeeklyChestEnergyTimestamp = this.WeeklyChestEnergyTimestamp;

            playerSave.LastBonusRefreshTime = this.LastBonusRefreshTime;
            playerSave.PveBonusEarnedToday = this.PveBonusEarnedToday;
            playerSave.PvpBonusEarnedToday = this.PvpBonusEarnedToday;
            playerSave.PersistentBonusEarnedToday = this.PersistentBonusEarnedToday;
            playerSave.PersistentBonus = this.PersistentBonus;
            playerSave.ArenaEnergy = this.ArenaEnergy;
            playerSave.ArenaEnergyTimeStamp = this.ArenaEnergyTimeStamp;
            playerSave.DailyWins = this.DailyWins;

            playerSave.collection = this.Collection;

            // With no DeckList, an empty deck list is saved.
            playerSave.decks = this.DeckList != null ? this.DeckList.Decks : new List<Deck>();
            // The equipped deck is stored as its list index, matching how InitFromPlayerSave reads
            // CurrentDeck. With no decks it is 0 and the lambda never runs, so a null DeckList is
            // never read there. When no deck has the equipped id, FindIndex gives -1, which
            // InitFromPlayerSave's range check then passes over.
            playerSave.CurrentDeck = playerSave.decks.Count > 0
                                         ? playerSave.decks.FindIndex(ii => ii.Dbid == this.DeckList.Equipped)
                                         : 0;
            
            playerSave.playerModifiersUnlocked = PlayerModifiers;

            playerSave.Missions = this.Missions;

            playerSave.Emotes = Emotes;
            playerSave.Hints = this.Hints;
            playerSave.PlayerSurvey = this.PlayerSurvey;

            playerSave.GauntletState = this.GauntletState;
            playerSave.ArenaState = this.ArenaState;
            playerSave.DailyMissionCollection = this.DailyMissionStateCollection;
            playerSave.AchievementStateCollection = this.AchievementStateCollection;

            playerSave.SavedGameState = this.SavedGameState;
            playerSave.SavedGameHistory = this.SavedGameHistory;
            playerSave.SavedPuzzleState = this.SavedPuzzleState;
            
            playerSave.UnlockedPlayerPortraits = this.UnlockedPlayerPortraits;
            playerSave.UnlockedCardbacks = this.UnlockedCardbacks;

            playerSave.MatchHistory = this.MatchHistory;

            playerSave.StoreSkuToLimitedOfferData = this.StoreSkuToLimitedOfferData;
            playerSave.PlayerLoginNotificationData = this.PlayerLoginNotificationData;
            
            playerSave.PuzzleProgress = this.PuzzleProgress;
            playerSave.ClaimedLevelRewards = this.ClaimedLevelRewards;
            playerSave.ClaimedMaatRewards = this.ClaimedMaatRewards;

            playerSave.PlayStats = this.PlayStats;

            playerSave.UserSettings = this.UserSettings;
            
            playerSave.TourneyState = this.TourneyState;

            playerSave.Creation = this.Creation;
            playerSave.TotalTimePlayed = this.TotalTimePlayed;

            playerSave.PlayerActivityLog = this.PlayerActivityLog;
        }
        

        #region Deck

        /// <summary>
        /// Both equipped-deck values read through DeckList and give Invalid or null when it is
        /// missing.
        /// </summary>
        public DBID EquippedDeckId => DeckList == null ? DBID.Invalid : DeckList.Equipped;

        public DeckDigest EquippedDigest => DeckList == null ? null : DeckList.GetEquippedDeckDigest();

        public List<DeckDigest> GetDeckDigests()
        {
            // Returns null, not an empty list, when no DeckList is loaded.
            return DeckList == null ? null : DeckList.GetDigests();
        }

        public Deck GetDeck(DBID deckId)
        {
            // An id that was never received gives null before DeckList is consulted.
            if (!this.RetrievedDecks.Contains(deckId)) return null;

            return this.DeckList == null ? null : this.DeckList.Get(deckId);
        }

        public void SetDeck(Deck deck)
        {
            // A null deck is rejected. DeckList must exist, since it is used without a check
            // below.
            if (!XDebug.Verify(deck != null)) return;

            // Decks are matched by Dbid: an existing one is replaced in place and a new id is
            // appended. RetrievedDecks is not updated, so GetDeck still returns null for an
            // appended id until that id is added there.
            var index = this.DeckList.Decks.FindIndex(dd => deck.Dbid == dd.Dbid);
            if (index < 0) this.DeckList.Decks.Add(deck);
            else this.DeckList.Decks[index] = deck;
        }
        #endregion

        #region Arena Energy
        public long GetArenaEnergy()
        {
            long serverEnergy = this.ArenaEnergy;

            // Elapsed time is floored at 0, so a timestamp in the future adds nothing, and partial
            // seconds are dropped. For example, 40 stored and 12.7 s since the stamp gives 52. No
            // upper bound applies here; ModifyArenaEnergy is where clamping happens.
            long elapsedSeconds = XMath.Max(0L, (long)(DateTime.UtcNow - this.ArenaEnergyTimeStamp).TotalSeconds);

            return serverEnergy + elapsedSeconds;
        }

        public long ModifyArenaEnergy(GameSettings gameSettings, long delta)
        {
            // Without settings, nothing changes and 0 is returned.
            if (gameSettings == null) { return 0L; }

            // Live energy plus delta is clamped between 0 and ArenaEntryFeeEnergy. For example,
            // with 40 stored, 30 s elapsed, delta -50 and a fee of 100, the result is 70 - 50 =
            // 20; with delta +80 it would cap at 100.
            long energy = XMath.Clamp<long>(this.GetArenaEnergy() + delta, 0L, gameSettings.ArenaEntryFeeEnergy);
            this.ArenaEnergy = energy;
            // Resetting the stamp together with the stored value makes later GetArenaEnergy calls
            // count only the seconds after this change.
            this.ArenaEnergyTimeStamp = DateTime.UtcNow;
            return energy;
        }
        #endregion

        #region Level and Maat rewards
        /// <summary>
        /// The rewards of a player level (or, with maat, a Maat step) the player may claim, or null
        /// with the error key: "InvalidClaim" when the step gives none or is not reached yet,
        /// "ErrorAlreadyClaimed" when its reward was taken. The claim itself is marked by the caller.
        /// </summary>
        public Rewards GetClaimableRewards(bool maat, int index, out string error)
        {
            WorldDatabase db = MTSingleton<WorldDatabase>.Instance;
            // Maat steps count from 0 up to the step the current Maat reaches, and levels from 1
            // up to Level. For example, at Level 5 an index of 6 or 0 gives no rewards. A step
            // missing from the database also gives null.
            Rewards rewards = maat ? (index >= 0 && index <= db.GetPlayerMaatIndex(this.Maat) ? db.GetPlayerMaatData(index)?.Rewards : null)
                                   : (index >= 1 && index <= this.Level ? db.GetPlayerLevelData(index)?.Rewards : null);
            BitSet claimed = maat ? this.ClaimedMaatRewards : this.ClaimedLevelRewards;
            // The checks run in order: missing or empty rewards give InvalidClaim before the
            // claimed bit is looked at, and a missing BitSet counts as nothing claimed. For
            // example, Level 5 with index 3 and bit 3 set gives ErrorAlreadyClaimed and a null
            // result.
            error = rewards == null || rewards.Empty ? "InvalidClaim" : claimed != null && claimed.Get(index) ? "ErrorAlreadyClaimed" : null;
            return error == null ? rewards : null;
        }
        #endregion

        #region Game setup

        public void GetMatchExpandedWindowSettings(GameSettings gameSettings, MatchType matchType, out bool allowPlayerChoice, out bool defaultValue)
        {
            // A player without a Ranking is treated as RP 0 and MMR 0, below any positive
            // threshold.
            int playerRP = this.Ranking?.LatestRP ?? 0;
            int playerMMR = this.Ranking?.MMR ?? 0;

            GetMatchExpandedWindowSettings(gameSettings, matchType, playerRP, playerMMR, out allowPlayerChoice, out defaultValue);
        }

        public static void GetMatchExpandedWindowSettings(GameSettings gameSettings, MatchType matchType, int rp, int mmr, out bool allowPlayerChoice, out bool defaultValue)
        {
            if (matchType == MatchType.Ranked)
            {
                // The RP threshold is the setting times ten, so AllowMatchAnyoneRP 120 means 1200
                // RP. Versus compares MMR with its setting unscaled.
                if (rp < gameSettings.AllowMatchAnyoneRP * 10)
                {
                    allowPlayerChoice = false;
                    defaultValue = false;
                    return;
                }
            }
            else if (matchType == MatchType.Versus)
            {
                if (mmr < gameSettings.AllowMatchAnyoneMMR)
                {
                    allowPlayerChoice = false;
                    defaultValue = false;
                    return;
                }
            }

            // Above the threshold, and for every other match type, the player may choose, but the
            // option starts off.
            allowPlayerChoice = true;
            defaultValue = false;
        }

        public void GetMatchCasualInRankedSettings(GameSettings gameSettings, MatchType matchType, out bool allowPlayerChoice, out bool defaultValue)
        {
            // A missing Ranking counts as RP 0 for the tier lookup.
            int playerRP = this.Ranking?.LatestRP ?? 0;

            GetMatchCasualInRankedSettings(gameSettings, matchType, playerRP, out allowPlayerChoice, out defaultValue);
        }

        public static void GetMatchCasualInRankedSettings(GameSettings gameSettings, MatchType matchType, int rp, out bool allowPlayerChoice, out bool defaultValue)
        {
            if (matchType == MatchType.Ranked)
            {
                // In Ranked only, the option is offered and on by default when the settings allow
                // casual opponents for the player's rank tier, looked up by the tier's integer
                // value in RankedCanMatchVsCasual. Every other case hides the option and leaves it
                // off.
                RankTier rankTier = Ranking.GetRankTierFromRP(rp);
                if (gameSettings.RankedCanMatchVsCasual[(int)rankTier])
                {
                    allowPlayerChoice = true;
                    defaultValue = true;
                    return;
                }
            }
            
            allowPlayerChoice = false;
            defaultValue = false;
        }

        public static void GetMatchRankedInCasualSettings(MatchType matchType, out bool allowPlayerChoice, out bool defaultValue)
        {
            // The mirror option exists only in Versus, where it is offered and on; elsewhere it is
            // hidden and off.
            if (matchType == MatchType.Versus)
            {
                allowPlayerChoice = true;
                defaultValue = true;
                return;
            }

            allowPlayerChoice = false;
            defaultValue = false;
        }

        public void GetMatchAiSettings(GameSettings gameSettings, MatchType matchType, out bool allowPlayerChoice, out bool defaultValue)
        {
            // A missing Ranking counts as RP 0 and MMR 0, so any positive floor below forces AI
            // matching.
            int playerRP = this.Ranking?.LatestRP ?? 0;
            int playerMMR = this.Ranking?.MMR ?? 0;

            GetMatchAiSettings(gameSettings, matchType, playerRP, playerMMR, out allowPlayerChoice, out defaultValue);
        }

        public static void GetMatchAiSettings(GameSettings gameSettings, MatchType matchType, int rp, int mmr, out bool allowPlayerChoice, out bool defaultValue)
        {
            // Order matters in Ranked: a tier that may not meet AI hides and disables the option
            // before the RP floor is checked, so a low-RP player in such a tier is not forced into
            // AI.
            if (matchType == MatchType.Ranked)
            {
                RankTier rankTier = Ranking.GetRankTierFromRP(rp);
                if (!gameSettings.RankedCanMatchVsAi[(int)rankTier])
                {
                    allowPlayerChoice = false;
                    defaultValue = false;
                    return;
                }

                // Below RequireMatchAiBelowRP times ten, AI matching is forced on with no choice.
                // For example, a setting of 30 with RP 250 (under 300) gives allowPlayerChoice
                // false and defaultValue true.
                if (rp < gameSettings.RequireMatchAiBelowRP * 10)
                {
                    allowPlayerChoice = false;
                    defaultValue = true;
                    return;
                }
            }
            else if (matchType == MatchType.Versus)
            {
                // Versus uses MMR against its setting unscaled, with the same forced-on result
                // below it.
                if (mmr < gameSettings.RequireMatchAiBelowMMR)
                {
                    allowPlayerChoice = false;
                    defaultValue = true;
                    return;
                }
            }
            else if (matchType == MatchType.TwoHG)
            {
                // TwoHG matches neither offer nor default to AI matching.
                allowPlayerChoice = false;
                defaultValue = false;
                return;
            }

            // Otherwise
            allowPlayerChoice = true;
            // Any other match type, and Ranked or Versus players above the floors, may choose,
            // with AI on by default.
            defaultValue = true;
        }
        #endregion


        /// <param name="changed">This parameter is set to the tables that we need to cache</param>
        public static List<GUID> SetEmotes(List<GUID> emotes, Inventory inventory, int index, GUID value, ref PersistenceTableAsFlags changed)
        {
            // Returns the list to store: the same list changed in place, a new list, or the input
            // unchanged. The changed flags gain Player only when a slot's value actually changes.
            // Without an emote database nothing happens.
            var emotesDatabase = MTSingleton<WorldDatabase>.Instance.GetEmotes();
            if (emotesDatabase == null)
                return emotes;

            // Only slots 0 to 7 and a valid emote id are accepted; anything else returns the input
            // unchanged.
            if (value == GUID.Invalid || index < 0 || index >= 8)
                return emotes;

            // Choosing a slot's default emote while no custom list exists keeps the list null
            // rather than creating one.
            if (emotesDatabase.Defaults != null && index < emotesDatabase.Defaults.Count && 
                emotesDatabase.Defaults[index] == value && emotes == null)
                return emotes;

            // An emote that is not among the defaults must be in the inventory's emotes; otherwise
            // the request is ignored.
            if (emotesDatabase.Defaults == null || !emotesDatabase.Defaults.Contains(value))
            {
                //Then check if it's in our inventory
                if (inventory == null || inventory.Emotes == null || !inventory.Emotes.Contains(value))
                    return emotes;
            }

            if (emotes == null)
                emotes = new List<GUID>(); //Create new list

            //Generate default values first
            for (int i = 0; i < 8; i++)
            {
                // A short or new list is padded to eight slots with the defaults, or Invalid where
                // the defaults run out, before the slot is written. For example, a 3-entry list
                // with index 5 gains defaults for slots 3 to 7, then slot 5 is set. Existing
                // entries are kept and longer lists are not trimmed.
                GUID def = emotesDatabase.Defaults != null && emotesDatabase.Defaults.Count > i ?
                    emotesDatabase.Defaults[i] : GUID.Invalid;
                if (i >= emotes.Count)
                {
                    emotes.Add(def);
                }
            }

            //Then change emote
            if (emotes[index] != value)
            {
                // Only a real change marks the Player table for caching. Setting a slot to its
                // current emote returns the list unflagged, though padding may still have grown
                // it.
                changed |= PersistenceTableAsFlags.Player;
                emotes[index] = value;
            }

            return emotes;
        }
    }
}
