using System;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using QWord = System.UInt64;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static BrisaTec.DBID;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// This object defines the data we save/load for a player. It must
    /// be serializable.
    /// </summary>
    [Serializable]
    public class PlayerSaveData: IJsonSerializeReceiver
    {
        /// <summary>
        /// A load name starting with this character names a computer opponent rather than a local
        /// save.
        /// </summary>
        public const char MobPrefix = '-';

        /// <summary>
        /// Player Name
        /// </summary>
        [NonSerialized]
        public string name;

        /// <summary>
        /// Three's only one default player (why we need this I have no idea)
        /// </summary>
        [NonSerialized]
        public bool isDefaultPlayer;

        /// <summary>
        /// Are we currently a "mob" (e.g. we're playing against a mob)
        /// </summary>
        [NonSerialized]
        public bool isMob;

        /// <summary>
        /// Sequential number of full saved versions (different from 'ver').
        /// </summary>
        public long seq;

        /// <summary>
        /// The portrait the player has chosen
        /// </summary>
        public GUID portrait;

        /// <summary>
        /// The portrait fram the player has chosen
        /// </summary>
        public GUID portraitFrame;

        /// <summary>
        /// Misc. Flags
        /// </summary>
        public PlayerDataStatusFlags flags = default(PlayerDataStatusFlags);

        /// <summary>
        /// Banned status
        /// </summary>
        [OmitIfDefault] public BannedMode BanModes = default(BannedMode);

        /// <summary>
        /// Banned through time code. Utc string
        /// </summary>
        [OmitIfDefault] public DateTime BanUntil = default(DateTime);

        /// <summary>
        /// Banned reason
        /// </summary>
        [OmitIfDefault] public string BanReason = null;

        /// <summary>
        /// Earned game difficulty
        /// </summary>
        public GameDifficulty Difficulty = default(GameDifficulty);

        /// <summary>
        /// The timestamp of when the player was created
        /// </summary>
        public long Creation;

        /// <summary>
        /// The player's total time played.
        /// </summary>
        public long TotalTimePlayed;

        #region User attributes

        /// <summary>
        /// The player character's current level.
        /// </summary>
        public Int32 Level;

        /// <summary>
        /// The player character's current experience. This is not subtracted
        /// as the player levels up, so actual experience is dependent on
        /// current player level.
        /// </summary>
        public Int32 Experience;

        /// <summary>
        /// The player character's current Maat.
        ///  </summary>
        public Int32 Maat;

        /// <summary>
        /// The player character's current Ka.
        ///  </summary>
        public Int32 Ka;

        /// <summary>
        /// The player character's current ranking.
        /// </summary>
        public Ranking Ranking;

        #endregion

        #region store fields

        /// <summary>
        /// The player character's current Karma.
        /// </summary>
        public Int32 Karma;

        /// <summary>
        /// The player's current Gold.
        /// </summary>
        public Int32 Gold;

        /// <summary>
        /// The player's current Premium.
        /// </summary>
        public Int32 Premium;

        #endregion

        #region crafting

        /// <summary>
        /// The amount of Essence the player collected.
        /// </summary>
        public Int32 Essence;

        /// <summary>
        /// The amount of Egyptian Emblems the player collected.
        /// </summary>
        public Int32 Emblems;

        #endregion

        #region Pharaoh's Chest

        /// <summary>
        /// Settings for what is inside the weekly chest
        /// </summary>
        public QWord WeeklyChestSeed;

        /// <summary>
        /// Last time the player opened the weekly chest
        /// </summary>
        public DateTime WeeklyChestLastOpen;

        /// <summary>
        /// Last time the weekly chest energy was updated
        /// </summary>
        public DateTime WeeklyChestEnergyTimestamp;

        #endregion

        #region bonus earned

        public DateTime LastBonusRefreshTime;

        public int  PveBonusEarnedToday;
        public int  PvpBonusEarnedToday;
        public int  PersistentBonusEarnedToday;
        public int  PersistentBonus;

        /// <summary>
        /// Arena energy
        /// </summary>
        public long ArenaEnergy;

        /// <summary>
        /// Last timestamp when energy was regenerated
        /// </summary>
        public DateTime ArenaEnergyTimeStamp;

        /// <summary>
        /// Arena rewards colelcted for the day
        /// </summary>
        public Int32 DailyWins;
        
        #endregion

        #region Deck, card, and store info

        /// <summary>
        /// What's the currently active deck.
        /// </summary>
        public int  currentDeck;

        /// <summary>
        /// The currently active deck
        /// </summary>
        public int CurrentDeck
        {
            get { return currentDeck; }
            set
            {
                // A new index must be non-negative and inside the deck list; zero is always
                // accepted even with no decks, and invalid values leave the current deck
                // unchanged.
                if (XDebug.Verify(value >= 0))
                {
                    if (XDebug.Verify(value == 0 || value < decks.Count))
                    {
                        this.currentDeck = value;
                    }
                }
            }
        }

        /// <summary>
        /// The device's favorite card.
        /// </summary>
        public GUID FavoriteCard;

        /// <summary>
        /// The device's favorite card backs.
        /// </summary>
        public DeckCardback FavoriteCardback = default(DeckCardback);

        /// <summary>
        /// The current CCG NOW.
        /// 
        /// Local for now.
        /// </summary>
        public Inventory Inventory;

        /// <summary>
        /// The Limited Time Offers
        /// </summary>
        public Dictionary<GUID,DateTime> StoreSkuToLimitedOfferData;


        #endregion

        /// <summary>
        /// The player's current collected cards.
        /// </summary>
        public CardCollection collection = new CardCollection();

        /// <summary>
        /// The player's current deck.
        /// This is not editable directly, please see methods below for altering it.
        /// For binary serialization
        /// </summary>
        public List<Deck> decks = new List<Deck>();

        /// <summary>
        /// The cards player modifiers unlocked
        /// 
        /// For binary serialization
        /// </summary>
        public HashSet<GUID> playerModifiersUnlocked = new HashSet<GUID>();

        /// <summary>
        /// The number of player modifiers allowed
        /// </summary>
        public int playerModifiersAllowedCount = 2;

        /// <summary>
        /// Gets the current deck data.
        /// </summary>
        public Deck CurrentDeckData { get { return decks[currentDeck]; } }


        public static string getSaveKey(string playerName)
        {
            // Key under which the player's JSON save is stored in PlayerPrefs.
            return playerName + ".sav";
        }


        #region player common profile

        /// <summary>
        /// The Player's Hints
        /// </summary>
        public SHints Hints;

        public PlayerSurvey PlayerSurvey;

        /// <summary>
        /// The current emotes that player have unlocked in the Store
        /// </summary>
        public List<GUID> Emotes;

        /// <summary>
        /// The portraits that player have unlocked in the Store
        /// </summary>
        public HashSet<GUID> UnlockedPlayerPortraits = new HashSet<GUID>();

        /// <summary>
        /// The cardbacks that player have unlocked in the Store
        /// </summary>
        public HashSet<GUID> UnlockedCardbacks = new HashSet<GUID>();

        /// <summary>
        /// The current map
        /// </summary>
        public GUID currentArea;

        /// <summary>
        /// Determines whether a flag is set.
        /// </summary>
        /// <param name="flag">The flag.</param>
        /// <returns>true if set</returns>
        public bool GetFlag(PlayerDataStatusFlags flag)
        {
            return (flags & flag) != 0;
        }

        /// <summary>
        /// Sets a flag to a value.
        /// </summary>
        /// <param name="flag">Flag.</param>
        /// <param name="value">If set to <c>true</c> value.</param>
        public void SetFlag(PlayerDataStatusFlags flag, bool value = true)
        {
            if (value)
                this.flags |= flag;
            else
                this.flags &= ~flag;
        }

        /// <summary>
        /// Default player name.
        /// </summary>
        public static string DefaultName { get { return Environment.UserName; } }

        /// <summary>
        /// Last loaded player name.
        /// </summary>
        /// <value>The name of the player prefs.</value>
        public static string PlayerPrefsName { 
            get { 
                // Falls back to the OS user name when no name was stored or the stored name is
                // empty.
                var name = PlayerPrefs.HasKey("PlayerName") ? PlayerPrefs.GetString("PlayerName") : null;
                if (string.IsNullOrEmpty(name)) {
                    name = DefaultName;
                    XDebug.Log ("Pulled name [{0}] from environment", name);
                }
                return name;
            } 
        }

        /// <summary>
        /// Missions of the player
        /// </summary>
        public MissionState Missions;

        public GauntletState GauntletState;

        public ArenaState ArenaState;

        public Trials Trials;

        public Dictionary<int, QWord> PuzzleProgress;


        /// <summary>
        /// The player's claimed level rewards.
        /// </summary>
        public BitSet ClaimedLevelRewards;


        /// <summary>
        /// The player's claimed maat rewards.
        /// </summary>
        public BitSet ClaimedMaatRewards;


        /// <summary>
        /// Current daily missions
        /// </summary>
        public SDailyMissionStateCollection DailyMissionCollection;

        /// <summary>
        /// Current achievements
        /// </summary>
        public List<AchievementState> AchievementStateCollection;
        #endregion

        /// <summary>
        /// The game state saved for resuming a player's game.
        /// </summary>
        public SGame SavedGameState;
        public GameHistory SavedGameHistory;

        public SGame SavedPuzzleState;

        public MatchHistory MatchHistory;

        public Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData;

        public PlayStats PlayStats;

        public UserSettings UserSettings;

        public PlayerTourneyState TourneyState;

        public PlayerActivityLog PlayerActivityLog;
        /// <summary>
        /// Load our local save for a particular player
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static PlayerSaveData Load(string name)
        {
            // Mob loads strip the prefix and read the opponent's decks from resources; an unknown
            // mob returns null.
            if (name.Length > 0 && name[0] == MobPrefix)
            {
                string mobName = name.Substring(1);

                MobData mobData = MTSingleton<WorldDatabase>.Instance.GetMob(mobName);
                if (mobData == null)
                    return null;
                return LoadMob(mobData);
            }

            return LoadLocal(name);
        }

        public static PlayerSaveData LoadLast() {
            return Load(PlayerPrefsName);
        }

        /// <summary>
        /// Loads every local profile at start-up, one per step: the last player and the names
        /// listed (comma-separated) in PlayerPrefs[PlayerSlots]. A missing save is created from
        /// the default player, so each profile has one before the menus open.
        /// </summary>
        public static System.Collections.IEnumerator LoadAllPlayersAsync()
        {
            var names = new List<string> { PlayerPrefsName };
            if (PlayerPrefs.HasKey(Globals.PlayerSlotsKey))
            {
                foreach (var slot in PlayerPrefs.GetString(Globals.PlayerSlotsKey).Split(','))
                {
                    var slotName = slot.Trim();
                    if (slotName.Length > 0 && !names.Contains(slotName))
                        names.Add(slotName);
                }
            }
            foreach (var playerName in names)
            {
                if (Load(playerName) == null)
                    XDebug.LogWarning("Could not load local player [{0}]", playerName);
                yield return null;
            }
        }

        /// <summary>
        /// Fills defaults and repairs derived state after any load path: mob decks get IDs and
        /// names, players get default unlocks, and there is always at least one deck with a valid
        /// current index.
        /// </summary>
        private void PostLoadInitialize()
        {
            // mobs
            if (isMob)
            {
                for (int i = 0; i < decks.Count; i++)
                {
                    var d = decks[i];
                    if (d.Dbid == DBID.Invalid)
                    {
                        // Mob decks with no DBID get one from their list position so later lookups
                        // by DBID can find them.
                        d.Dbid= Generate(Class.Deck, decks.IndexOf(d));
                    }
                }

                // Relies on name already holding the mob name, set before this runs.
                MobData mobData = MTSingleton<WorldDatabase>.Instance.GetMob(name);

                if (XDebug.Verify(mobData != null))
                {
                    portrait = mobData.portrait;
                    Level = mobData.Level;

                    if (decks.Count > 0 && !string.IsNullOrEmpty(mobData.deck1))
                    {
                        decks[0].Name = mobData.deck1;
                        decks[0].CheckDefaultEquippedPlayerModifiers();
                    }

                    if (decks.Count > 1 && !string.IsNullOrEmpty(mobData.deck2))
                    {
                        decks[1].Name = mobData.deck2;
                        decks[1].CheckDefaultEquippedPlayerModifiers();
                    }

                    if (decks.Count > 2 && !string.IsNullOrEmpty(mobData.deck3))
                    {
                        decks[2].Name = mobData.deck3;
                        decks[2].CheckDefaultEquippedPlayerModifiers();
                    }
                }
            }
            else
            {
                // Default-unlocked relics are added on every load, so ones added to the database
                // later reach older saves.
                foreach (GUID guid in MTSingleton<CardDatabase>.Instance.Relics.GetDefaultUnlocked())
                {
                    this.playerModifiersUnlocked.Add(guid);
                }
            }

            // A save with no decks gets a starter deck; SaveDeck also makes it the current deck.
            if (decks.Count == 0)
            {
                // construct a default deck
                Deck deck = CreateDeck("DefaultDeckName");
                if (XDebug.Verify(deck != null))
                {
                    SaveDeck(deck);
                }
            }
            else
            {
                foreach (var deck in decks)
                {
                    deck.CheckDefaultEquippedPlayerModifiers();
                }
            }
            

            // Resets a stale index left by decks removed outside DeleteDeck.
            if (currentDeck >= decks.Count)
            {
                currentDeck = 0;
            }

            if (Inventory == null)
                Inventory = new Inventory();

            // Level 0 means the field was never set; players start at level 1.
            if (Level == 0)
                Level = 1;

            if (Creation == 0)
                Creation = XTime.Milliseconds;

            #region Player common profile

            if (Hints == null)
                Hints = new SHints();

            // A portrait with no framing art is cleared here, whereas OnAfterJsonDeserialize swaps
            // in the default portrait instead.
            if (!ArtDatabase.Instance.ContainsFraming(portrait))
                portrait = GUID.Invalid;

            // Default-unlocked portraits and cardbacks are merged in each load; sets ignore
            // duplicates.
            foreach (var portrait in MTSingleton<WorldDatabase>.Instance.GetPlayerPortraits())
            {
                if (portrait.DefaultUnlocked)
                    this.UnlockedPlayerPortraits.Add(portrait.Portrait);
            }

            foreach (var cardback in MTSingleton<WorldDatabase>.Instance.GetCardbacks())
            {
                if (cardback.DefaultUnlocked)
                    UnlockedCardbacks.Add(cardback.Guid);
            }

            #endregion

        }

        /// <summary>
        /// Reads the player's JSON from PlayerPrefs and falls back to a copy of the default player,
        /// saving that copy at once so the next load finds a file.
        /// </summary>
        private static PlayerSaveData LoadLocal(string playerName, bool buildDefaultOnError = true)
        {
            PlayerSaveData data = null;

                string saveKey = getSaveKey(playerName);

            string json = null;
            if (PlayerPrefs.HasKey(saveKey))
                json = PlayerPrefs.GetString(saveKey);

            if (!string.IsNullOrEmpty(json))
            {
                XDebug.Log("Load player [{0}] save: {1}", playerName, json);

                string error;
                // Versioning lets older saves be upgraded while parsing; a failed parse is handled
                // like a missing save.
                if (Json.Parse(json, out data, out error, Json.OptionFlags.PerformVersioning))
                    data.name = playerName;
                else
                {
                    XDebug.LogError("Error parsing player save: " + error);
                    data = null;
                }
            }

            // revert to ingame player if we didn't read anything
            if ((data == null) & buildDefaultOnError)
            {
                XDebug.Log("Missing savefile, loading default player. Savefile:{0};", saveKey);
                data = CloneFromDefaultPlayer(playerName);
                data.SaveLocal();
            }
            // Runs even when buildDefaultOnError is false, so a failed load in that mode reaches
            // here with null data.
            data.PostLoadInitialize();
            // Runs after PostLoadInitialize so any deck it creates also gets a deck-class DBID.
            data.fixDeckDbids();

            data.isDefaultPlayer = false;

            return data;
        }

        #region IJsonSerializeReceiver

        public void OnBeforeJsonSerialize(Json.OptionFlags flags) {}

        /// <summary>
        /// Repairs data right after parsing: creates missing collections and drops in-progress
        /// flags or saved games that no longer agree with each other.
        /// </summary>
        public void OnAfterJsonDeserialize(Json.OptionFlags flags)
        {
            // ensure existence of modifier data collections.
            foreach (var deck in decks)
            {
                // Ensure after loading that savegame decks have valid playermodifiers list
                XList.GetAndCreateIfNull(ref deck.PlayerModifiers);
            }

            if (collection == null)
                collection = new CardCollection();

            // Mob saves skip these player-only structures.
            if (playerModifiersUnlocked == null && !isMob)
                playerModifiersUnlocked = new HashSet<GUID>();

            if (!ArtDatabase.Instance.ContainsFraming(portrait))
                portrait = Globals.DefaultPlayerPortrait;

            if (Missions == null && !isMob)
                Missions = new MissionState();

            if (GauntletState == null && !isMob)
                GauntletState = new GauntletState();

            #region flags
            // Each in-progress flag survives only if a saved game of the matching match type
            // exists; story also clears when its mission is now hidden.
            if (GetFlag(PlayerDataStatusFlags.StoryGameInProgress))
            {
                if (SavedGameState == null ||
                    SavedGameState.GameSetup == null ||
                    SavedGameState.GameSetup.MatchType != MatchType.Story)
                {
                    this.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
                }
                else if (SavedGameState != null && WorldDatabase.Instance.IsMissionHidden(SavedGameState.GameSetup.MissionGuid))
                {
                    this.SetFlag(PlayerDataStatusFlags.StoryGameInProgress, false);
                }
            }
            if (GetFlag(PlayerDataStatusFlags.BrawlGameInProgress))
            {
                if (SavedGameState == null ||
                    SavedGameState.GameSetup == null ||
                    SavedGameState.GameSetup.MatchType != MatchType.Brawl)
                {
                    this.SetFlag(PlayerDataStatusFlags.BrawlGameInProgress, false);
                }
            }
            if (GetFlag(PlayerDataStatusFlags.PracticeGameInProgress))
            {
                if (SavedGameState == null ||
                    SavedGameState.GameSetup == null ||
                    SavedGameState.GameSetup.MatchType != MatchType.Practice)
                {
                    this.SetFlag(PlayerDataStatusFlags.PracticeGameInProgress, false);
                }
            }
            if (GetFlag(PlayerDataStatusFlags.TrialsInProgress))
            {
                if (SavedGameState == null ||
                    SavedGameState.GameSetup == null ||
                    SavedGameState.GameSetup.MatchType != MatchType.Trials)
                {
                    this.SetFlag(PlayerDataStatusFlags.TrialsInProgress, false);
                }
            }
            if (GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
            {
                if (SavedPuzzleState == null ||
                    SavedPuzzleState.GameSetup == null ||
                    SavedPuzzleState.GameSetup.MatchType != MatchType.Puzzle)
                {
                    this.SetFlag(PlayerDataStatusFlags.PuzzleGameInProgress, false);
                }
            }

            // check saved games match up
            if (SavedGameState != null && 
                !GetFlag(PlayerDataStatusFlags.StoryGameInProgress | PlayerDataStatusFlags.BrawlGameInProgress))
            {
                SavedGameState = null;
                // Game history belongs to the saved game and is dropped with it.
                SavedGameHistory = null;
            }

            if (SavedPuzzleState != null &&
                !GetFlag(PlayerDataStatusFlags.PuzzleGameInProgress))
            {
                SavedPuzzleState = null;
            }
            #endregion
        }

        #endregion

        /// <summary>
        /// Gives every deck lacking a deck-class DBID a fresh incrementor above all existing deck
        /// IDs.
        /// </summary>
        public void fixDeckDbids()
        {
            int lastId = 0;
            foreach (Deck i in decks)
            {
                if (i.Dbid.GetClass() == Class.Deck)
                {
                    int x = (int)i.Dbid.GetIncrementor();
                    if (x >= lastId)
                        lastId = x + 1;
                }
            }

            foreach (Deck i in decks)
            {
                if (i.Dbid.GetClass() != Class.Deck)
                    i.Dbid = Generate(Class.Deck, lastId = lastId + 1);
            }
        }

        /// <summary>
        /// Save this data, leveraging PlayerPrefs.
        /// </summary>
        public void SaveLocal()
        {
            string saveKey = getSaveKey(name);
            // Persistence flags write enum names and a version number so PerformVersioning can
            // upgrade this save on load.
            string writtenJson = Json.Write(this, Json.OptionFlags.WriteEnumsAsStrings
                                                | Json.OptionFlags.DoNotMask
                                                | Json.OptionFlags.WriteVersion
                                                | Json.OptionFlags.Persistence);

            PlayerPrefs.SetString(saveKey, writtenJson);
            // Listed among the local profiles that LoadAllPlayersAsync loads.
            string slots = PlayerPrefs.GetString(Globals.PlayerSlotsKey);
            if (!slots.Split(',').Contains(name))
                PlayerPrefs.SetString(Globals.PlayerSlotsKey, slots.Length == 0 ? name : slots + "," + name);
        }

        /// <summary>
        /// Fallback when the resource DefaultPlayer fails to load: one card in the collection and
        /// one deck, also written out as DefaultPlayer.json.
        /// </summary>
        private static PlayerSaveData buildDefaultInCodePlayer()
        {
            var player = new PlayerSaveData();
            player.collection.SetCardCount((GUID)423771288673588760ul, 1u);

            Deck deck = new Deck();
            deck.Name = Localization.Get("DefaultDeckName");
            deck.SetCardCount((GUID)423771288673588760ul, 1u);
            player.decks.Add(deck);
            player.CurrentDeck = 0;

            var json = Json.Write(player, Json.OptionFlags.WriteEnumsAsStrings
                                          | Json.OptionFlags.DoNotMask
                                          | Json.OptionFlags.WriteVersion
                                          | Json.OptionFlags.Persistence);

            FileSystem.WriteAllTextRobust(FileSystem.PathCombine(FileSystem.WriteableGameDataJsonPath, "DefaultPlayer.json"), json);

            return player;
        }

        public static PlayerSaveData LoadDefaultPlayer(bool allowSave = false)
        {
            PlayerSaveData result = null;

            var resourceDefaultPlayerPath = FileSystem.PathCombine(FileSystem.GameDataResourcePath, "DefaultPlayer");
            var DefaultPlayerText = Resources.Load(resourceDefaultPlayerPath) as TextAsset;

            string error = null;
            if (DefaultPlayerText != null)
            {
                if (!Json.Parse(DefaultPlayerText.text, out result, out error, Json.OptionFlags.PerformVersioning))
                    result = null;
            }
            else
            {
                error = "Failed to read from "+resourceDefaultPlayerPath;
            }

            if (!XDebug.Verify(result != null, "Unable to load DefaultPlayer.json - building default from code. " + error))
            {
                result = buildDefaultInCodePlayer();
            }

            result.name = "DefaultPlayer";
            // Three hours expressed in seconds.
            result.PersistentBonus = 3 * 3600;
            // Only marked as the default player when the caller allows it to be saved as such.
            result.isDefaultPlayer = allowSave;
            result.Creation = XTime.Milliseconds;
            result.PostLoadInitialize();

            return result;
        }
        
        /// <summary>
        /// Clone a new player from the default player.
        /// </summary>
        /// <param name="playerName"></param>
        /// <returns></returns>
        private static PlayerSaveData CloneFromDefaultPlayer(string playerName)
        {
            // Every new player starts from the default player, then takes the given name.
            PlayerSaveData result = LoadDefaultPlayer();

            result.isDefaultPlayer = false;
            result.name = playerName;
            // The featured (precon) decks are handed to each new player, read-only.
            foreach (PreconDeckData precon in WorldDatabase.Instance.precondb)
                result.decks.Add(precon.Deck.Clone(DBID.Invalid));

            return result;
        }

        /// <summary>
        /// Mob decks have their decks loaded from the MobDecks folder.
        /// </summary>
        private static void initMobDeck(MobData mobData, PlayerSaveData data, int index, string deckName)
        {
            // An existing deck at this index is renamed; a missing one is created only for
            // editor-only mobs, with a DBID one above the index.
            if(string.IsNullOrEmpty(deckName)==false) {
            
                if (data.decks.Count > index)
                {
                    data.decks[index].Name = deckName;
                } else if(mobData.editorOnly) {
                    data.decks.Add(new Deck(new DBID((UInt64)index+1), deckName, GUID.Invalid, new DeckCardback(), 0, 0, 0, DeckFlags.StandardLegal, GUID.Invalid, GUID.Invalid, 0, null));
                }
            }
        }

        public static PlayerSaveData LoadMob(MobData mobData)
        {
            PlayerSaveData data = Json.FromJsonResouceFile<PlayerSaveData>("MobDecks/" + mobData.name, false,
                Json.OptionFlags.PerformVersioning);

            if (data == null)
            {
                if (!mobData.IsEnabledInRelease)
                {
                    XDebug.LogWarning("Failed to load mob " + mobData.name + ". It's set to development only.");
                }
                else
                {
                    XDebug.LogWarning("Failed to load mob " + mobData.name + ".");
                }
                return null;
            }
            data.name = mobData.name;

            data.isMob = true;

            if (data.decks == null)
                data.decks = new List<Deck>();

            initMobDeck(mobData, data, 0, mobData.deck1);
            initMobDeck(mobData, data, 1, mobData.deck2);
            initMobDeck(mobData, data, 2, mobData.deck3);

            // blank this out so we don't save someone's decks
            data.collection = new CardCollection();

            data.PostLoadInitialize();

            return data;
        }

        /// <summary>
        /// Save this player's data.
        /// </summary>
        /// <param name="saveMob">do not use</param>
        public void Save(bool saveMob)
        {
            string playerNameCopy = name;

            // Mobs are never written locally, whatever saveMob says, but the name is still stored
            // as the last player.
            if (!isMob)
                SaveLocal();

            PlayerPrefs.SetString("PlayerName", playerNameCopy);
        }

        /// <summary>
        /// Select a deck as the current deck.
        /// </summary>
        /// <param name="deckId">The deck's dbid</param>
        /// <returns></returns>
        public bool SetEquippedDeck(DBID deckId)
        {
            int index = decks.FindIndex(ii => ii.Dbid == deckId);
            // Returns false if the deck is missing or already current, so callers can tell whether
            // anything changed.
            if (index >= 0 && index < decks.Count && currentDeck != index)
            {
                currentDeck = index;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Picks the smallest positive incrementor not used by any deck, filling gaps left by
        /// deletions.
        /// </summary>
        private DBID getNewDeckId()
        {
            HashSet<UInt64> allIds = new HashSet<UInt64>();
            foreach (Deck d in decks)
            {
                if (d != null)
                    allIds.Add(d.Dbid.GetIncrementor());
            }
            for (int i = 1; i < int.MaxValue; i++)
            {
                if (!allIds.Contains((UInt64)i))
                    return Generate(DBID.Class.Deck,i);
            }
            XDebug.LogError("Unable to get new deck id");
            return Generate(Class.Deck);
        }

        public Deck CreateDeck(string name)
        {
            Deck result = new Deck { Name = name, Dbid = getNewDeckId()};
            result.CheckDefaultEquippedPlayerModifiers();

            return result;
        }

        public int SaveDeck(Deck deck)
        {
            if (!XDebug.Verify(deck != null))
                return -1;

            // The save time is the deck's Last modified (the deck list's sort and stats).
            deck.LastModified = XTime.Seconds;

            // A deck whose DBID is not in the list is added under a freshly issued DBID and made
            // current; a known one replaces the stored deck in place.
            int index = decks.FindIndex(ii => ii.Dbid == deck.Dbid);
            if (index < 0)
            {
                deck.Dbid = getNewDeckId();
                decks.Add(deck);
                CurrentDeck =  decks.Count - 1;
            }
            else
            {
                decks[index] = deck;
                CurrentDeck = index;
            }

            return CurrentDeck;
        }

        public int CopyDeck(int index, string name)
        {
            if (!XDebug.Verify(index >= 0 && index < decks.Count))
                return -1;

            // The copy gets a new ID and goes right after its source, shifting later decks up by
            // one.
            var newDeck = decks[index].Clone(getNewDeckId());

            // insert after copied deck
            index++;
            decks.Insert(index, newDeck);

            CurrentDeck = index;

            return CurrentDeck;
        }

        public bool DeleteDeck(DBID deckId)
        {
            int index = decks.FindIndex(ii => ii.Dbid == deckId);
            if (!XDebug.Verify(index >= 0))
                return false;

            decks.RemoveAt(index);
            // Removing a deck at or before the current one shifts the index down; removing the
            // current deck selects the one before it, clamped at zero.
            if (index <= currentDeck)
            {
                if (decks.Count > 0)
                {
                    currentDeck = XMath.Clamp(currentDeck - 1, 0, decks.Count - 1);
                }
                else
                {
                    currentDeck = 0;
                }
            }

            // Deletion is saved at once, unlike SaveDeck and CopyDeck.
            SaveLocal();
            return true;
        }

        public Deck GetDeck(string name)
        {
            foreach (Deck d in this.decks)
            {
                // Returns the first deck with this name; names need not be unique.
                if (d.Name == name)
                    return d;
            }

            return null;
        }

        public Deck GetDeck(DBID dbid)
        {
            return decks.Find(ii => ii.Dbid == dbid);
        }
    }
}
