/*
 * Holds everything a match needs before play begins. PlayerSetup carries each seat's identity,
 * deck, stats, emotes and mission state, and GameSetup carries the seed, mode, scenario and player
 * list. A GameSetup is either built with the constructor or loaded from JSON, either from a
 * persistent copy or from a bundled resource. Loading ends in PostSerialize, which runs Init to
 * compute a CRC32 checksum and then back up the setup under it. Players are filled through
 * ConfigureDeck and ConfigureEmotes, and Clone produces per-game copies.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Purchasing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;

#pragma warning disable 219		// 'x' is assigned but its value is never used

namespace BrisaTec.Ccg
{
    [Serializable]
    public class PlayerSetup
    {
        /// <summary>
        /// Source of the id and name properties below, so account id and display name always come
        /// from this one value.
        /// </summary>
        public CachedPlayerName		CachedPlayerName;
        [OmitIfDefault]
        public PlayerSetupFlags		flags;
        public DBID					controller;


        public GUID			        mobGuid;
        public bool			        isAi;

        public int			        handsize;
        public int                  HandCountMax;
        public int                  TurnTime;
        public int                  Level;
        public int			        health;
        /// <summary>
        /// Defaults to 5 for any setup built with new; CreateDummy replaces it with
        /// Globals.MaxPlayerModifiers.
        /// </summary>
        public int			        PlayerModifiersMax = 5;
        public int			        initiative;
        public GUID			        portrait;
        public GUID					portraitFrame;

        public DBID					deckId;

        public string				deckName;

        public GUID					deckArt;


        public DeckFlags		    deckFlags;
        public DeckCardback			cardback;

        public DBID					LeagueId; // the league this player is in for this game
        
        /// <summary>
        /// These four rating and wager values are marked DoNotTransmit, yet Clone still copies them
        /// into a cloned setup.
        /// </summary>
        [DoNotTransmit]
        public int					RP;
        [DoNotTransmit]
        public int		            RPgc;
        [DoNotTransmit]
        public int	                MMR;
        [DoNotTransmit]
        public int		            Ante;
        
        public MatchType			MatchType;

        /// <summary>
        /// Rebuilt from scratch by ConfigureDeck as one CardCount per guid and count pair in
        /// Deck.Cards.
        /// </summary>
        public List<CardCount>		deck = new List<CardCount>();
        
        public List<GUID>			playerModifiers = new List<GUID>();

        public DBID					id                              => CachedPlayerName.AccountId;
    
        public string				name                            => CachedPlayerName.Name;

        public DBID					MatchGroupId;          // Team Id, Tourney board Id, etc
        /// <summary>
        /// Maps a card or relic guid to how many copies the player lacks. It stays null when
        /// nothing is missing, and the single-argument ConfigureDeck resets it to null.
        /// </summary>
        public Dictionary<GUID, uint> phantom;
        public List<GUID>           deckOrdered;

        // the initial in play cards that they have in their play zone for War battle
        public GUID[]               StartingInPlayCards;

        [OmitIfDefault]
        public CardBurnStyle        CardBurnStyle;
	
        [OmitIfDefault]
        public List<GUID>           Emotes;
        public AIData               AIData;
        public MissionState         MissionState;
        public List<GUID>           DailyMissionCollection;
        public List<GUID>           ActiveAchievements;

        /// <summary>
        /// Excluded from serialization and marked to stay out of the checksum, so a live server
        /// player object never changes the stored setup.
        /// </summary>
        [NonSerialized]
	    [OmitFromChecksum]
        public IServerPlayer		ServerPlayer;

        /// <summary>
        /// Emotes gets a fresh list and MissionState is cloned when present. deck, phantom,
        /// deckOrdered, playerModifiers and StartingInPlayCards are assigned by reference, so the
        /// copy shares those collections with the source.
        /// </summary>
        public PlayerSetup Clone()
        {
            return new PlayerSetup { 
                CachedPlayerName = CachedPlayerName, 
                flags			= flags,
                controller		= controller,
                portrait    	= portrait,
                portraitFrame	= portraitFrame,
                mobGuid 		= mobGuid,
                isAi    		= isAi,
                handsize		= handsize,
                HandCountMax	= HandCountMax,
                TurnTime		= TurnTime,
                Level			= Level,
                health			= health,
                PlayerModifiersMax = PlayerModifiersMax,
                initiative		= initiative,
                deckId			= deckId,
                deckName		= deckName,
                deckArt			= deckArt,
                deckFlags		= deckFlags,
                cardback		= cardback,
                LeagueId		= LeagueId,
                RP				= RP,
                RPgc			= RPgc,
                MMR			    = MMR,
                Ante			= Ante,
                MatchType		= MatchType,
                MatchGroupId	= MatchGroupId,
                deck			= deck,
                phantom			= phantom,
                deckOrdered		= deckOrdered,
                playerModifiers	= playerModifiers,
                StartingInPlayCards = StartingInPlayCards,
                CardBurnStyle	= CardBurnStyle,
                Emotes			= Emotes == null ? null : new List<GUID>(Emotes),
                AIData			= AIData,
                MissionState    = (MissionState != null ? MissionState.Clone() : null),
                ServerPlayer    = ServerPlayer
            };
        }

        
        /// <summary>
        /// Copies the deck's id, name, art, flags and cardback, then rebuilds the card and modifier
        /// lists. A null Cards or PlayerModifiers yields an empty list rather than null.
        /// </summary>
        public void ConfigureDeck(Deck deck)
        {
            deckId = deck.Dbid;
            deckName = deck.Name;
            deckArt = deck.Art;
            deckFlags = deck.Flags;
            cardback = deck.Cardback;
            
            // A new list is assigned rather than clearing the old one, so a clone sharing the
            // previous list keeps its contents.
            this.deck = new List<CardCount>();
            if (deck.Cards != null)
            {
                foreach (var pair in deck.Cards)
                {
                    this.deck.Add(new CardCount(pair.Key, pair.Value));
                }
            }
            
            playerModifiers = deck.PlayerModifiers == null
                ? new List<GUID>()
                : new List<GUID>(deck.PlayerModifiers);
            
            phantom = null;
        }
        /// <summary>
        /// Runs the plain overload, then records what the player does not own in phantom. For
        /// example, if the deck lists 3 copies of a card and the collection holds 1, phantom gets 2
        /// for that card. Each relic absent from unlockedRelics gets 1. A null collection or relic
        /// set skips that check, and a guid met twice makes Dictionary.Add throw.
        /// </summary>
        public void ConfigureDeck(Deck deck, ICardCollection collection, HashSet<GUID> unlockedRelics)
        {
            ConfigureDeck(deck);
            
            phantom = null;
            
            if (collection != null)
            {
                foreach (var card in this.deck)
                {
                    var count = collection.GetCardCount(card.cardguid);
                    // Clamps at zero, so owning more than the deck needs, say 5 owned against 3
                    // listed, records nothing rather than a negative count.
                    var missing = count >= card.count ? 0 : card.count - count;
                    if (missing > 0)
                    {
                        if (phantom == null)
                            phantom = new Dictionary<GUID, uint>();
                        phantom.Add(card.cardguid, missing);
                    }
                }
            }

            if (unlockedRelics != null && playerModifiers != null)
            {
                foreach (var relic in playerModifiers)
                {
                    if (!unlockedRelics.Contains(relic))
                    {
                        if (phantom == null)
                            phantom = new Dictionary<GUID, uint>();
                        phantom.Add(relic, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Only the name, hand sizes, health and modifier cap are filled in; every other field
        /// keeps its default.
        /// </summary>
        public static PlayerSetup CreateDummy()
        {
            var setup = new PlayerSetup();
            setup.CachedPlayerName.Name = "Dummy";
            setup.handsize = Globals.HandSize;
            setup.HandCountMax = Globals.HandSizeMax;
            setup.health = Globals.DefaultPlayerHealth;
            setup.PlayerModifiersMax = Globals.MaxPlayerModifiers;

            return setup;
        }

        /// <summary>
        /// Returns the player's own list when set. Otherwise it falls back to the database
        /// defaults, or null if no emote database is loaded.
        /// </summary>
        public List<GUID> EmoteList
        {
            get
            {
                if (Emotes != null)
                    return Emotes;

                return WorldDatabase.Instance.emotesdb == null ? null : WorldDatabase.Instance.emotesdb.Defaults;
            }
        }


        /// <summary>
        /// Filters the requested emotes. Invalid guids are skipped and each kept guid is appended
        /// in request order. The loop stops once the list exceeds 8, so at most 9 emotes are
        /// returned.
        /// </summary>
        public static List<GUID> GetEmoteSetup(IPlayerData playerData)
        {
            List<GUID> emotes = null;

            if (playerData.Emotes != null)
            {
                var inv				= playerData != null && playerData.Inventory != null && playerData.Inventory.Emotes != null ? playerData.Inventory.Emotes : null;
                var worldDataEmotes = WorldDatabase.Instance.emotesdb != null ? WorldDatabase.Instance.emotesdb.Defaults : null;

                foreach (var guid in playerData.Emotes)
                {
                    if (guid == GUID.Invalid)
                        continue;

                    // Owned emotes are kept. Unowned ones are kept only when the default emote
                    // table lists them. Any other emote is dropped.
                    if (inv != null && inv.Contains(guid))
                    {
                        // The list is created lazily on the first kept emote, which is why the
                        // result can be null.
                        XList.GetAndCreateIfNull(ref emotes).Add(guid);
                    }
                    else if (worldDataEmotes != null && worldDataEmotes.Contains(guid))
                    {
                        // not owned but this should be an emote by default?
                        var found = worldDataEmotes.Find(ii => ii == guid);

                        XList.GetAndCreateIfNull(ref emotes).Add(guid);
                    }

                    // there's some bug or another on default empty players.. just guard
                    if (emotes != null && emotes.Count > 8)
                        break;
                }
            }

            // Null when no emote survived the filter, which makes EmoteList fall back to the
            // defaults.
            return emotes;
        }

        /// <summary>
        /// Overwrites any previous Emotes, including with null when nothing qualifies.
        /// </summary>
        public void ConfigureEmotes(IPlayerData playerData)
        {
            Emotes = GetEmoteSetup(playerData);
        }
    }

    [Serializable]
    public class GameSetup
    {
        /// <summary>
        /// Set by LoadFromResource and used by Init as the backup name, with "GameSetup" used when
        /// it is null.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        public string						filename;

        /// <summary>
        /// Filled only by Checksum, so it is stale after any field changes until Checksum runs
        /// again.
        /// </summary>
        [NonSerialized]
        [OmitFromChecksum]
        public uint							checksum;

        public int							Version;
        public DBID							id;

        public MatchType			        MatchType;

        /// <summary>
        /// Starts at 1 for parameterless construction; the four-argument constructor overwrites it
        /// with the given seed.
        /// </summary>
        public ulong						rngSeed = 1;
        public DateTime						Start;
        [OmitIfDefault]
        public GUID							SpecialEvent;   // Valid if this is a special event challenge
        public GUID                         MissionGuid;
        public bool							CanGiveRewards;

        /// <summary>
        /// Order matters: GetPlayer(int) indexes this list, and IsMultiplayer compares every entry
        /// with the first.
        /// </summary>
        public List<PlayerSetup>			players = new List<PlayerSetup>();

        // either use the script object, or the name
        public GameMode						gameMode;
        /// <summary>
        /// Filled lazily from the ScenarioScript resource name by SetScenarioScript when no object
        /// is set yet.
        /// </summary>
        public ScenarioScript				Scenario;
        public string						ScenarioScript;
        [OmitIfDefault]
        public string						Intro;

        [OmitIfDefault]
        public TourneyGameSetup				TourneyGameSetup;

        [NonSerialized]
        [OmitFromChecksum]
        public Func<SGame, GameHistory, bool> SaveFunc;
        
        public ulong						CheatSettings;

        /// <summary>
        /// Leaves Version at 0 and Start at its default, unlike the four-argument constructor;
        /// Clone verifies Version against XVersion.Current.
        /// </summary>
        public GameSetup()
        {
        }

        /// <summary>
        /// Uses an invalid id, seed 0, no match type and FreeForAll, with an empty player list.
        /// </summary>
        public static GameSetup CreateDummy()
        {
            var setup = new GameSetup(DBID.Invalid, 0, MatchType.None, GameMode.FreeForAll);
            return setup;
        }

        /// <summary>
        /// Stamps the current version and the UTC creation time; Clone later overwrites Start with
        /// the source's value.
        /// </summary>
        public GameSetup(DBID dbid, ulong seed, MatchType matchType, GameMode gameMode)
        {
            Version = XVersion.Current;
            id = dbid;
            rngSeed = seed;
            MatchType = matchType;
            this.gameMode = gameMode;
            Start = DateTime.UtcNow;
        }

        /// <summary>
        /// The resource is parsed only when no Scenario object exists. Changing the name after
        /// Scenario is set leaves the old object in place, and a null or empty name never loads
        /// anything.
        /// </summary>
        public void SetScenarioScript(string scenarioScript)
        {
            ScenarioScript = scenarioScript;
            
            if (Scenario == null && !string.IsNullOrEmpty(ScenarioScript))
            {
                Scenario = Json.FromJsonResouceFile<ScenarioScript>(ScenarioScript);
            }
        }

        /// <summary>
        /// Covers the whole object graph including players, so it must be rerun after any change
        /// for the backup key to match.
        /// </summary>
        public void Checksum()
        {
            checksum = CRC32.AddObject(this);
        }

        /// <summary>
        /// Checksum runs first because the backup is stored under the freshly computed value.
        /// </summary>
        public void Init()
        {
            Checksum();
                        
            XDebug.Log("GameSetup players: {0}   crc: {1:x}", players.Count, checksum);
            GameDatabase.Backup(this, filename ?? "GameSetup", checksum);
        }

        void PostSerialize()
        {
            Init();
        }

        /// <summary>
        /// A parse failure is only reported through Verify. On success, PostSerialize computes the
        /// checksum and writes a backup on every read.
        /// </summary>
        public static GameSetup ReadFromJson(string json, bool generateBackup = false)
        {
            XDebug.Verify(Json.Parse(json, out GameSetup setup));

            setup.PostSerialize();

            return setup;
        }

        /// <summary>
        /// For a filename of "Tutorial" this gives PersistentDataPath followed by
        /// "/Setup/Tutorial.json".
        /// </summary>
        static string persistentGameSetupFilePath(string filename)
        {
            return FileSystem.PersistentDataPath + "/Setup/" + filename + ".json";
        }
        
        public void WriteToPersistence(string filename)
        {
            XDebug.Log("Writing game setup.");
            // we always rerandomize the id so let's not include that for our backup file
            var saved = id;
            id.value = 0;

            string json = Json.Write(this, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence);

            // The id is restored before the file is written, so the caller's object ends up
            // unchanged.
            id = saved;

            FileSystem.WriteAllTextRobust(persistentGameSetupFilePath(filename), json);
        }

        /// <summary>
        /// Prefers the persistent copy and falls back to the bundled resource when no file exists
        /// or the file fails to parse. Either way the result gets a new id and its filename before
        /// PostSerialize checksums and backs it up.
        /// </summary>
        public static GameSetup LoadFromResource(string filename)
        {
            GameSetup setup = null;
            
            var fullPersistentPath = persistentGameSetupFilePath(filename);
            // Creates the Setup directory up front so a later WriteToPersistence to the same path
            // has somewhere to write.
            FileSystem.VerifyDirectoryExists(FileSystem.GetDirectoryFromFilePath(fullPersistentPath));
            if (FileSystem.FileExists(fullPersistentPath))
            {
                string errors;
                if (!Json.Parse(FileSystem.ReadAllText(fullPersistentPath), out setup, out errors))
                {
                    // Parse fail, so pull in resource
                    XDebug.Verify(false, "Error parsing game setup: {0} from {1}", errors, fullPersistentPath);
                    setup = Json.FromJsonResouceFile<GameSetup>(filename);
                }
            }
            else
            {
                setup = Json.FromJsonResouceFile<GameSetup>(filename);
            }

            // Runs before Generate, which draws the new id used in place of the one stored in the
            // file.
            DBID.Init();

            setup.id = DBID.Generate(DBID.Class.Other);
            setup.filename = filename;
            setup.PostSerialize();

            return setup;
        }

        /// <summary>
        /// Only TwoHeadedGiant counts as four-player; every other mode, listed or not, returns
        /// false.
        /// </summary>
        public bool IsFourPlayer
        {
            get
            {
                switch (gameMode)
                {
                case GameMode.FreeForAll:
                case GameMode.Scenario:
                case GameMode.Pve:
                    return false;
                case GameMode.TwoHeadedGiant:
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// True as soon as any player's controller differs from the first player's. Two seats
        /// sharing one controller give false, as does a single player. An empty list fails the
        /// Verify and also gives false.
        /// </summary>
        public bool IsMultiplayer
        {
            get
            {
                // must have two or more players but must also differ in controller
                if (XDebug.Verify(players.Count > 0))
                {
                    var controller = players[0].controller;
                    for (int i = 1;i < players.Count;i++)
                    {
                        if (players[i].controller != controller)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Both this and DisconnectedAutoConcedeEnabled evaluate to the same result as
        /// IsMultiplayer.
        /// </summary>
        public bool UseTrueClientServer => IsMultiplayer;

        public bool DisconnectedAutoConcedeEnabled => IsMultiplayer && UseTrueClientServer;

        /// <summary>
        /// Every listed type except TwoHG maps to FreeForAll. Ranked and unknown types also return
        /// FreeForAll after a failed Verify.
        /// </summary>
        public static GameMode GetGameModeFromMatchType(MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Versus:
                case MatchType.Arena:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return GameMode.FreeForAll;
                case MatchType.Ranked:
                    XDebug.Verify(false, "Ranked games should have a match type of versus");
                    return GameMode.FreeForAll;
                case MatchType.TwoHG:                
                    return GameMode.TwoHeadedGiant;
            }

            XDebug.Verify(false, "Unexpected match type");
            return GameMode.FreeForAll;
        }

        /// <summary>
        /// The result depends only on MatchType. Single-player types give 0, Versus, Arena and
        /// Ranked give 75, TwoHG gives 90, and any other type gives 0 after a failed Verify.
        /// </summary>
        public int GetPlayerTurnTimer(PlayerSetup playerSetup, bool isRanked, bool hasMobs)
        {
            switch (MatchType)
            {
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return 0;
                case MatchType.Versus:
                case MatchType.Arena:
                case MatchType.Ranked:
                    return 75;
                case MatchType.TwoHG:
                    return 90;
            }
            
            XDebug.Verify(false, "Unexpected match type");
            return 0;
        }

        /// <summary>
        /// Ranked reports 2 after a failed Verify; an unrecognised type reports 0.
        /// </summary>
        public static int GetPlayerCountFromMatchType(MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return 1;
                case MatchType.Versus:
                case MatchType.Arena:
                    return 2;
                case MatchType.Ranked:
                    XDebug.Verify(false, "Ranked games should have a match type of versus");
                    return 2;
                case MatchType.TwoHG:
                    return 4;
            }

            XDebug.Verify(false, "Unexpected match type: {0}", matchType);
            return 0;
        }

        /// <summary>
        /// Also true for unrecognised match types, since their count of 0 is at most 1.
        /// </summary>
        public static bool IsSinglePlayerFromMatchType(MatchType matchType)
        {
            return GetPlayerCountFromMatchType(matchType) <= 1;
        }
        
        /// <summary>
        /// Gives 2 only when SpecialEvent resolves to event info with one particular DeckStyle;
        /// every other case gives 1.
        /// </summary>
        public int DrawCount
        {
            get
            {
                if (SpecialEvent != GUID.Invalid)
                {
	                var info = WorldDatabase.SpecialEventsDatabase.GetByGuid(SpecialEvent, MatchType);
	                if ( info != null && info.DeckStyle == DeckStyle.WinterHoliday2019 )
		                return 2;
                }
                return 1;
            }
        }
        
        /// <summary>
        /// Players are copied through PlayerSetup.Clone and Scenario through its own Clone.
        /// TourneyGameSetup is assigned by reference. CanGiveRewards, CheatSettings, filename,
        /// checksum and SaveFunc are left at their defaults in the copy.
        /// </summary>
        public GameSetup Clone()
        {
            XDebug.Verify(Version == XVersion.Current);

            var setup = new GameSetup(id, rngSeed, MatchType, gameMode);
            setup.players = new List<PlayerSetup>(players.Count);
            setup.MissionGuid = MissionGuid;
            
            foreach (var player in players)
            {
                setup.players.Add(player.Clone());    
            }
            
            if (Scenario != null)
            {
                setup.Scenario = Scenario.Clone();
            }

            setup.ScenarioScript = ScenarioScript;
            setup.TourneyGameSetup = TourneyGameSetup;
            setup.Start = Start;
            setup.SpecialEvent = SpecialEvent;
            setup.Intro = Intro;
            
            
            return setup;
        }

        /// <summary>
        /// Skips AI seats, so an account that only appears as AI yields -1.
        /// </summary>
        public int FindPlayerIndex(DBID accountId)
        {
            return players.FindIndex(player => player.id == accountId && !player.isAi);
        }

        /// <summary>
        /// Unlike FindPlayerIndex this also matches AI seats; it returns the first match or null.
        /// </summary>
        public PlayerSetup GetPlayer(DBID accountId)
        {
            return players.Find(player => player.id == accountId);
        }

        /// <summary>
        /// Out-of-range indexes or a null list fail the Verify and return null instead of throwing.
        /// </summary>
        public PlayerSetup GetPlayer(int index)
        {
            if (!XDebug.Verify(players != null && index >= 0 && index < players.Count))
                return null;

            return players[index];
        }
    }
}
