/*
 * Declares the serializable row types and the databases that load them from named JSON resources:
 * gauntlet mobs, player levels, gauntlet levels and stages, portraits, emotes, plus plain rows for
 * MAAT, arena and cardbacks. Each database's LoadFromResource deserializes its resource and then
 * calls PostSerialize. PostSerialize computes a CRC32 checksum, logs the row count, passes the
 * object to WorldDatabase.Backup, and in some databases builds GUID lookups or adds entries to
 * tables in the LootTableDatabase singleton. Gauntlet stage lookups also need PostProcess, which
 * reads the already loaded gauntlet level database. The 1-based level getters check their input
 * with XDebug.Verify and return null or 0 when it fails.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    #region Gauntlet mobs

    /// <summary>
    /// Gauntlet mob rows, enumerable directly over Data, with a lookup by portrait GUID that is
    /// built after loading.
    /// </summary>
    [Serializable]
    public class GauntletMobDatabase : IEnumerable<GauntletMobData>
    {
        [NonSerialized, OmitFromChecksum]
        private const string filename = "GauntletMobDb";

        public List<GauntletMobData> Data;      // Data from gauntletmob.csv

        #region Private Variables and Functions 
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        /// <summary>
        /// The checksum and backup come first, then the portrait lookup is rebuilt from Data; until
        /// this runs, ByPortraitGuid is null.
        /// </summary>
        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this);
            XDebug.Log("GauntletMobDb count: {0}   crc: {1:x}", Data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);

            // When two rows share a portrait, the first row stays in the lookup and each later one
            // only logs a warning, so it can't be found through ByPortraitGuid.
            if (Data != null)
            {
                ByPortraitGuid = new Dictionary<GUID, GauntletMobData>();
                foreach (var cur in Data)
                {
                    if (ByPortraitGuid.ContainsKey(cur.Portrait))
                        XDebug.LogWarning("Duplicate portrait in gauntlet mob db");
                    else
                        ByPortraitGuid.Add(cur.Portrait, cur);
                }
            }
        }
        #endregion

        /// <summary>
        /// The returned database is fully set up, because PostSerialize has already run on it.
        /// </summary>
        public static GauntletMobDatabase LoadFromResource(WorldDatabase wdb)
        {
            var db = Json.FromJsonResouceFile<GauntletMobDatabase>(filename);
            db.PostSerialize();
            return db;
        }

        /// <summary>
        /// Filled only by PostSerialize, so it is null on an instance that was deserialized by
        /// other means.
        /// </summary>
        [NonSerialized, OmitFromChecksum]
        public Dictionary<GUID, GauntletMobData> ByPortraitGuid;

        // For enumerate support
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.Data.GetEnumerator();
        }

        /// <summary>
        /// Enumerates the list itself, so adding or removing rows during a foreach throws as it
        /// does for any List.
        /// </summary>
        public IEnumerator<GauntletMobData> GetEnumerator()
        {
            return this.Data.GetEnumerator();
        }
    }
    #endregion

    #region Player Levels
    /// <summary>
    /// One row per player level, holding the limits and rewards for that level.
    /// </summary>
    [Serializable]
    public class PlayerLevelData
    {
        public int Level;
        public int Experience;
        public int HitPoints;
        public int MinDeck;
        public int RelicSlots;
        public int ArtifactSlots;
        public Rewards Rewards;
    }

    /// <summary>
    /// Player level table; Get assumes row i holds level i + 1.
    /// </summary>
    [Serializable]
    public class PlayerLevelDatabase
    {
        [NonSerialized, OmitFromChecksum]
        private const string filename = "PlayerLevelDb";

        public List<PlayerLevelData> data;      // Data from playerlevel.csv

        #region Private Variables and Functions
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        /// <summary>
        /// Only the checksum, log and backup happen here; this table builds no extra lookup.
        /// </summary>
        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this);
            XDebug.Log("PlayerLevelDb: {0} rows   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }
        #endregion

        public static PlayerLevelDatabase LoadFromResource(WorldDatabase wdb)
        {
            var db = Json.FromJsonResouceFile<PlayerLevelDatabase>(filename);
            db.PostSerialize();
            return db;
        }

        /// <summary>
        /// Finds the row by position instead of by search, so the rows must be stored in order with
        /// no gaps, starting at level 1.
        /// </summary>
        public PlayerLevelData Get(int level)
        {
            int index = level - 1;
            // The row at the computed index must also carry the requested level. For example,
            // Get(3) reads data[2] and returns it only if its Level is 3; level 0, a level past
            // the end, or a gap in the rows all give null.
            if (!XDebug.Verify(data != null && index >= 0 && index < data.Count && data[index].Level == level))
                return null;

            return data[index];
        }
    }
    #endregion

    #region Player Maat
    [Serializable]
    public class PlayerMaatData
    {
        public int Index;                           // MAAT level - starts at 1.
        public int Maat;
        public Rewards Rewards;
    }
    #endregion

    #region Gauntlet

    /// <summary>
    /// One row per gauntlet level; GauntletDatabase.PostProcess builds its level list from these
    /// rows.
    /// </summary>
    [Serializable]
    public class GauntletLevelData
    {
        public int Level;                           // Gauntlet Level
        public int Lives;                           // Number of lives available during the gauntlet
    }

    /// <summary>
    /// Loaded on its own; GauntletDatabase.PostProcess reaches it through wdb.gauntletleveldb, so
    /// it must be loaded first.
    /// </summary>
    [Serializable]
    public class GauntletLevelDatabase
    {
        [NonSerialized, OmitFromChecksum]
        private const string filename = "GauntletLevelDb";
        public List<GauntletLevelData> data;           // Data from gauntletleveldb.csv

        #region Private Variables and Functions
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this);
            XDebug.Log("GauntletLevelDb: {0} rows   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }
        #endregion

        public static GauntletLevelDatabase LoadFromResource(WorldDatabase wdb)
        {
            var db = Json.FromJsonResouceFile<GauntletLevelDatabase>(filename);
            db.PostSerialize();
            return db;
        }
    }

    /// <summary>
    /// One stage of a gauntlet level; the stages of a level are grouped by Level in
    /// GauntletDatabase.PostProcess.
    /// </summary>
    [Serializable]
    public class GauntletData
    {
        public int Level;                           // Gauntlet Level
        public int Stage;                           // Gauntlet Stage
        public int Pool0;
        public int Pool1;
        public int Options;                         // Number of different scenarios that are possible.
        public int Path;
        public int Power;                           // Deck Strength for auto-generated decks
        public int Skip;
        public int Health;                          // Player initial health.
        public int Initiative;                      // First to act.
        public int Think;                           // AI aggression during the match.   Higher = more aggressive
        public int EmblemChance;                    // 0-100
        public int ColorsWeight2;
        public int ColorsWeight3;
        public GUID MatchReward;                    // Reward received after you win this stage.
        public GUID EndReward;                      // Reward given when you finish the gauntlet.
    }

    /// <summary>
    /// Gauntlet stage rows, with getters that work only after PostProcess has grouped them by
    /// level.
    /// </summary>
    [Serializable]
    public class GauntletDatabase
    {
        public List<GauntletData> data;             // Data from gauntletdb.csv

        #region Private Variables and Functions
        [NonSerialized, OmitFromChecksum]
        public List<GauntletLevel> levels;          // array indexed by level.  Each entry contains the level properties,
                                                    // plus the list of stages in that level

        [NonSerialized, OmitFromChecksum]
        private const string filename = "GauntletDb";

        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        private void PostSerialize()
        {
            checksum = CRC32.AddObject(this);
            XDebug.Log("GauntletDb: {0} rows   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        /// <summary>
        /// Must run after LoadFromResource and after wdb.gauntletleveldb is loaded, because
        /// LoadFromResource does not call it and every getter fails the Verify check while levels
        /// is null.
        /// </summary>
        public void PostProcess(WorldDatabase wdb)
        {
            // Generate by level lookup structure so it's easy to do next stage, etc getters without iterating the entire database.
            levels = new List<GauntletLevel>();
            // Levels appear in the order of the level database rows, so levels[i] is level i + 1
            // only if those rows are sorted from 1 with no gaps.
            foreach (var level in wdb.gauntletleveldb.data)
            {
                GauntletLevel levelEntry = new GauntletLevel();
                levelEntry.levelData = level;
                levelEntry.stages = new List<GauntletData>();
                // Each level scans every stage row, and stages keep their file order. A stage
                // whose Level matches no level row belongs to no entry, and a repeated level row
                // gets the same stages twice.
                foreach (var stage in data)
                {
                    if (stage.Level == level.Level)
                        levelEntry.stages.Add(stage);
                }
                // A level with no stage rows still gets an entry with an empty stage list, so
                // GetNumStagesInLevel returns 0 for it.
                levels.Add(levelEntry);
            }
        }

        #endregion

        /// <summary>
        /// Does not call PostProcess; the caller must call it with the WorldDatabase once the
        /// gauntlet level database exists.
        /// </summary>
        public static GauntletDatabase LoadFromResource(WorldDatabase wdb)
        {
            var db = Json.FromJsonResouceFile<GauntletDatabase>(filename);
            db.PostSerialize();
            return db;
        }

        // Returns null on failure.   Level is 1 to max; stage is 0 to max - 1.
        public GauntletData GetStage(int level, int stage)
        {
            // Unlike GetLevel, this does not check that the entry's Level matches. For example,
            // GetStage(2, 0) returns levels[1].stages[0], the first stage row with the second
            // level row's Level.
            int levelIndex = level - 1;
            if (XDebug.Verify(levels != null && levelIndex >= 0 && levelIndex < levels.Count && stage >= 0 && stage < levels[levelIndex].stages.Count))
                return levels[levelIndex].stages[stage];

            return null;
        }

        // Returns the number of stages in the specified level.  Returns 0 for any failure.
        public int GetNumStagesInLevel(int level)
        {
            // A zero result cannot tell a bad level apart from a level that has no stages.
            int index = level - 1;
            if (XDebug.Verify(levels != null && index >= 0 && index < levels.Count))
                return levels[index].stages.Count;

            return 0;
        }

        public GauntletLevelData GetLevel(int level)
        {
            int levelIndex = level - 1;
            // Besides the bounds check, the entry must hold the requested level, so level rows
            // that are out of order return null here.
            if (XDebug.Verify(levels != null && levelIndex >= 0 && levelIndex < levels.Count && levels[levelIndex].levelData.Level == level))
                return levels[levelIndex].levelData;

            return null;
        }

        // Returns the number of levels.  Returns 0 for any failure.
        public int GetNumLevels()
        {
            // Null levels, meaning PostProcess has not run, gives 0.
            if (XDebug.Verify(levels != null))
                return levels.Count;

            return 0;
        }

        /// <summary>
        /// A struct, so copying an element of levels copies the references but shares the same
        /// stages list.
        /// </summary>
        public struct GauntletLevel
        {
            public GauntletLevelData levelData;
            public List<GauntletData> stages;
        }
    }

    #endregion

    #region Arena

    [Serializable]
    public class ArenaData
    {                                  
        public int WinCount;                        // Number of wins required before reward is given.
        public GUID Reward;                         // Reward granted when player reaches the WinCount.
    }
    #endregion

    #region Portraits and Stickers
    /// <summary>
    /// Placement data for one sticker drawn on a portrait.
    /// </summary>
    [Serializable]
    public class StickerData
    {
        public string name;
        public int x;                               // Portrait sticker location
        public int y;
        public int xoffs;
        public int yoffs;
        public int rot;
    }

    /// <summary>
    /// One selectable player portrait, with optional emote styling and stickers.
    /// </summary>
    [Serializable]
    public class PlayerPortraitData
    {
        public string Name;                         // Localized name key
        public GUID Portrait;                       // Portrait guid.
        [OmitIfDefault] public bool DefaultUnlocked;
        [OmitIfDefault] public int RandomLootWeight;        // If >0 then portrait can be randomly picked from a random loot table.  The item is weighted by this value.
        [OmitIfDefault] public bool Hidden;

		// Emote
        [OmitIfDefault] public string EmoteFont;
        [OmitIfDefault] public int EmoteFontSize;
        [OmitIfDefault] public uint EmoteColor;
        [OmitIfDefault] public uint EmoteBackgroundColor;
        [OmitIfDefault] public string[] Emotes;

        /// <summary>
        /// The serialized form: one sticker can be reached from several GUIDs.
        /// PlayerPortraitDatabase.PostSerialize expands it into Stickers.
        /// </summary>
        [OmitIfDefault] public List<STuple<List<GUID>, StickerData>> stickers;                 // Each list of GUIDs maps to one sticker

        #region Private Variables and Functions
        /// <summary>
        /// Set only by PlayerPortraitDatabase.PostSerialize, and only when the stickers list is
        /// non-empty, so it stays null otherwise.
        /// </summary>
        public Dictionary<GUID, StickerData> Stickers { get; internal set; }
        #endregion
    }

    /// <summary>
    /// Portrait rows with a GUID lookup, sticker lookups, name matching for imports, and entries
    /// added to the random portrait loot tables.
    /// </summary>
    [Serializable]
    public class PlayerPortraitDatabase: IEnumerable<PlayerPortraitData>
    {
        public List<PlayerPortraitData> Data;

        #region Private Variables and Functions
        [NonSerialized, OmitFromChecksum]
        private static PlayerPortraitDatabase instance;

        /// <summary>
        /// Each construction, including the one made during deserialization, overwrites the static
        /// instance.
        /// </summary>
        private PlayerPortraitDatabase()
        {
            instance = this;
        }

        [NonSerialized, OmitFromChecksum]
        private const string filename = "PlayerPortraitDb";
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        /// <summary>
        /// Both loot tables must already exist in the LootTableDatabase singleton, so loot tables
        /// load before portraits.
        /// </summary>
        private void GenerateRandomPortraitLootTable()
        {
            LootTable tableRandom = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomPortraitTable);
            LootTable tableRandomSp = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomUnownedPortraitTable);

            // If either table is missing, no entries are added and neither table is
            // post-processed.
            if (XDebug.Verify(tableRandom != null) && XDebug.Verify(tableRandomSp != null))
            {
                foreach (var entry in Data)
                {
                    if (entry.RandomLootWeight > 0)
                    {
                        // Entries are appended to tables that may already hold entries, so running
                        // this twice on the same tables would add each portrait twice.
                        tableRandom.PickOneEntries.Add(CreatePortraitLootTableEntry(entry));
                        tableRandomSp.PickOneEntries.Add(CreatePortraitLootTableEntry(entry));
                    }
                }

                // PostProcess runs once, after all portraits are added, so the tables see the
                // finished entry lists.
                tableRandom.PostProcess();
                tableRandomSp.PostProcess();
            }
        }

        /// <summary>
        /// Every portrait entry gives exactly one item, weighted by the portrait's
        /// RandomLootWeight.
        /// </summary>
        private static LootTableEntry CreatePortraitLootTableEntry(PlayerPortraitData portraitEntry)
        {
            return new LootTableEntry { Guid = portraitEntry.Portrait, QuantityMin = 1, QuantityMax = 1, Weight = portraitEntry.RandomLootWeight };
        }

        /// <summary>
        /// Builds the lookups before the checksum and backup, then feeds the loot tables last.
        /// </summary>
        private void PostSerialize()
        {
            ByGuid = new Dictionary<GUID, PlayerPortraitData>();
            foreach (var entry in Data)
            {
                // The first portrait with a given GUID wins; later ones log a warning but still
                // get their sticker lookup built below.
                if (!ByGuid.ContainsKey(entry.Portrait))
                    ByGuid.Add(entry.Portrait, entry);
                else
                    XDebug.LogWarning("Duplicate portrait framing guid: {0}", entry.Portrait);

                if (entry.stickers != null && entry.stickers.Count > 0)
                {
                    entry.Stickers = new Dictionary<GUID, StickerData>();
                    foreach (var sticker in entry.stickers)
                    {
                        // A sticker pair with a null GUID list or null data is skipped after the
                        // failed Verify.
                        if (XDebug.Verify(sticker.Item1 != null && sticker.Item2 != null))
                        {
                            foreach (var guid in sticker.Item1)
                            {
                                // Dictionary.Add throws on a repeated key, so one GUID listed
                                // twice within the same portrait's stickers stops loading.
                                entry.Stickers.Add(guid, sticker.Item2);
                            }
                        }
                    }
                }
            }

            checksum = CRC32.AddObject(this);
            XDebug.Log("PlayerPortraitDb count: {0}   crc: {1:x}", Data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);

            GenerateRandomPortraitLootTable();
        }
        #endregion

        /// <summary>
        /// Loot tables are filled during this call, which is why the LootTableDatabase singleton
        /// must be ready first.
        /// </summary>
        public static PlayerPortraitDatabase LoadFromResource(WorldDatabase wdb)
        {
            var db = Json.FromJsonResouceFile<PlayerPortraitDatabase>(filename);
            db.PostSerialize();
            return db;
        }

        [NonSerialized, OmitFromChecksum]
        public Dictionary<GUID, PlayerPortraitData> ByGuid;

        // For enumerate support
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.Data.GetEnumerator();
        }

        public IEnumerator<PlayerPortraitData> GetEnumerator()
        {
            return this.Data.GetEnumerator();
        }

        // Returns null when there's no match
        public PlayerPortraitData Get(GUID guid)
        {
            PlayerPortraitData data;
            // TryGetValue sets data to null when the GUID is missing, so unknown GUIDs return
            // null.
            ByGuid.TryGetValue(guid, out data);
            return data;
        }

        // Returns GUID.Invalid when there's no match
        public GUID GetGuidFromImport(string name)
        {
            if (string.IsNullOrEmpty(name))
                return GUID.Invalid;

            // Whitespace-only input becomes empty after the trim and also returns GUID.Invalid.
            name = name.Trim().CultureInvariant();
            if (string.IsNullOrEmpty(name))
                return GUID.Invalid;

            PlayerPortraitData winner = null;
            // Works as the minimum score: a portrait is a candidate only if its MatchI score is at
            // least 3.
            int longestMatch = 3;
            int numLongestMatch = 0;

            // Compares the input with every portrait's en-US name, skipping portraits that have no
            // name or whose name has no localized text.
            foreach (var entry in ByGuid)
            {
                if (string.IsNullOrEmpty(entry.Value.Name))
                    continue;

                var localizedName = Localization.Get("en-US", entry.Value.Name);
                if (string.IsNullOrEmpty(localizedName))
                    continue;

                localizedName = localizedName.CultureInvariant();
                int match = name.MatchI(localizedName);
                if (match >= longestMatch)
                {
                    // The winner == null check lets a first score of exactly 3 be taken as the
                    // winner; a higher score replaces the winner and restarts the tie count.
                    if (winner == null || match > longestMatch)
                    {
                        winner = entry.Value;
                        longestMatch = match;
                        numLongestMatch = 0;
                    }

                    // Counts how many portraits reach the current best score, including the
                    // winner.
                    numLongestMatch++;
                }
            }

            // A tie at the best score gives GUID.Invalid. For example, scores 2, 5, 5 skip the 2
            // and count two portraits at 5, so there is no match; scores 5, 5, 7 return the
            // portrait that scored 7.
            if (winner != null && numLongestMatch <= 1)
                return winner.Portrait;

            return GUID.Invalid;
        }
    }
    #endregion

    #region Emotes
    /// <summary>
    /// One emote a player can perform, with display style, unlock rules and loot weight.
    /// </summary>
    [Serializable]
    public class EmoteData
    {
        public GUID Guid;                           // Client will send this via net code when user performs an emote.
        public string Key;                          // Key to localization string table
        public EmoteClass Equiv;
        public string Category;                     // For UI

        public GUID Icon;                           // In UI

        // Emote
        [OmitIfDefault] public string Text;                 // Text to display in bubble.   Could be null.
        [OmitIfDefault] public string Font;
        [OmitIfDefault] public int FontSize;                // 0 for default or the specified size
        [OmitIfDefault] public uint TextColor;
        [OmitIfDefault] public string Anim;                 // Name of animation in animator.
        [OmitIfDefault] public uint BackgroundColor;
        [OmitIfDefault] public float Linger;                // Duration in seconds to show the emote
        [OmitIfDefault] public bool Default;                // If true, this emote is always unlocked.
        [OmitIfDefault] public bool Hidden;
        [OmitIfDefault] public int Weight;                  // >0 means it can be randomly picked from a random loot table, and how much it's weighted by

        // Localized text, quoted if it isn't already
        public string LocalizedKey
        {
            get
            {
                string str = Localization.Get(Key);
                // Text that already contains a quote is returned as is; a missing localization
                // stays null.
                if (str != null && !str.ContainsQuote())
                    str = Localization.GetFormatted("EmoteQuoted", str);

                return str;
            }
        }
    }

    /// <summary>
    /// Emote rows with a GUID lookup, the default list, the category list, and the loot tables
    /// built from the emotes.
    /// </summary>
    [Serializable]
    public class EmotesDatabase : IEnumerable<EmoteData>
    {
        public List<EmoteData> Data;                // Data read from csv

        #region Private Variables and Functions
        [NonSerialized, OmitFromChecksum]
        private static EmotesDatabase instance;

        /// <summary>
        /// Each construction overwrites the static instance, as in the portrait database.
        /// </summary>
        private EmotesDatabase()
        {
            instance = this;
        }

        [NonSerialized, OmitFromChecksum]
        private const string filename = "EmotesDb";
        [NonSerialized, OmitFromChecksum]
        public uint checksum;

        [NonSerialized, OmitFromChecksum]
        List<GUID> DefaultList;

        /// <summary>
        /// The tables are looked up in the LootTableDatabase singleton, so loot tables load before
        /// emotes.
        /// </summary>
        private void generateRandomEmoteLootTable()
        {
            LootTable tableRandom = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomEmoteTable);
            LootTable tableRandomSp = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomUnownedEmoteTable);
            LootTable tableRandomIx = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomUnownedIxEmoteTable);

            // Only the first two tables are verified here; the Axolotl table is fetched and
            // post-processed alongside them.
            if (XDebug.Verify(tableRandom != null) && XDebug.Verify(tableRandomSp != null))
            {
                foreach (var wdme in this.Data)
                {
                    // Default emotes are always unlocked, so they are never placed in random loot,
                    // whatever their weight.
                    if (!wdme.Default && wdme.Weight > 0)
                    {
                        tableRandom.PickOneEntries.Add(createEmoteLootTableEntry(wdme));
                        tableRandomSp.PickOneEntries.Add(createEmoteLootTableEntry(wdme));
                        // string.Compare here is case-sensitive, so only a category spelled
                        // exactly Axolotl also goes into the third table.
                        if (string.Compare(wdme.Category, "Axolotl") == 0)
                            tableRandomIx.PickOneEntries.Add(createEmoteLootTableEntry(wdme));
                    }
                }

                tableRandom.PostProcess();
                tableRandomSp.PostProcess();
                tableRandomIx.PostProcess();
            }
        }

        private static LootTableEntry createEmoteLootTableEntry(EmoteData data)
        {
            return new LootTableEntry { Guid = data.Guid, QuantityMin = 1, QuantityMax = 1, Weight = data.Weight };
        }


        /// <summary>
        /// Builds the GUID lookup, the defaults and the categories, then computes the checksum and
        /// backup, then builds the loot tables.
        /// </summary>
        private void PostSerialize()
        {
            ByGuid = new Dictionary<GUID, EmoteData>();
            DefaultList = new List<GUID>();
            Categories = new List<string>();
            foreach (var entry in Data)
            {
                // The first emote with a given GUID wins; later ones log a warning but are still
                // considered for defaults and categories.
                if (!ByGuid.ContainsKey(entry.Guid))
                    ByGuid.Add(entry.Guid, entry);
                else
                    XDebug.LogWarning("Duplicate emote guid: {0}", entry.Guid);

                // Checked for every row, so a duplicate GUID marked Default appears in the list
                // twice.
                if (entry.Default)
                    DefaultList.Add(entry.Guid);

                // Categories keep the order in which they first appear, with case-sensitive
                // duplicate checks, and empty categories are left out.
                if (!string.IsNullOrEmpty(entry.Category) && Categories.FindIndex((ii) => string.Compare(ii, entry.Category) == 0) < 0)
                    Categories.Add(entry.Category);
            }

            checksum = CRC32.AddObject(this);
            XDebug.Log("EmotesDb count: {0}   crc: {1:x}", Data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);

            // The random tables are built before the single-emote tables are registered.
            generateRandomEmoteLootTable();
            generateSingleEmoteLootTables();
        }

        // A single emote - 1 emote will be loaded in for each wdme
        private void generateSingleEmoteLootTables()
        {
            // Gives up without creating any single-emote table if the loot table singleton does
            // not exist yet.
            if (!XDebug.Verify(MTSingleton<LootTableDatabase>.IsInstantiated))
                return;

            foreach (var wdme in this.Data)
            {
                // Only non-default emotes that have a localization key get a table of their own.
                if (!string.IsNullOrEmpty(wdme.Key) && !wdme.Default)
                {
                    // The table is named after the emote's key and gives that one emote through a
                    // pick-all entry.
                    StandardLootTable table = new StandardLootTable
                    {
                        Guid = new GUID(BitMath.SwapBytes(wdme.Guid.value)),            // Swap bytes so the table guid differs from the emote guid.
                        Name = wdme.Key,
                        PickAllEntries = new List<LootTableEntry>()
                    };

                    var entry = new LootTableEntry();
                    entry.Guid = wdme.Guid;
                    entry.QuantityMin = 1;
                    entry.QuantityMax = 1;
                    entry.Weight = 1;
                    table.PickAllEntries.Add(entry);
                    // Registered under the swapped GUID, so code that wants this table must swap
                    // the emote GUID's bytes the same way.
                    MTSingleton<LootTableDatabase>.Instance.ByGuid.Add(table.Guid, table);

                    table.PostProcess();
                }
            }
        }
        #endregion

        /// <summary>
        /// Loot tables are filled during this call, so the LootTableDatabase singleton must be
        /// loaded first.
        /// </summary>
        public static EmotesDatabase LoadFromResource(WorldDatabase wdb)
        {
            var db = Json.FromJsonResouceFile<EmotesDatabase>(filename);
            db.PostSerialize();
            return db;
        }


        [NonSerialized, OmitFromChecksum]
        public Dictionary<GUID, EmoteData> ByGuid;

        [NonSerialized, OmitFromChecksum]
        public List<string> Categories;

        // For enumerate support
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.Data.GetEnumerator();
        }

        public IEnumerator<EmoteData> GetEnumerator()
        {
            return this.Data.GetEnumerator();
        }

        // Returns null when there's no match
        public EmoteData Get(GUID guid)
        {
            // TryGetValue leaves data null for an unknown GUID.
            EmoteData data;
            ByGuid.TryGetValue(guid, out data);
            return data;
        }

        public List<GUID> Defaults
        {
            get
            {
                // Returns the database's own list, not a copy, so callers that change it change
                // the defaults for everyone.
                return DefaultList;
            }
         }
    }
    #endregion

    #region Cardbacks
    /// <summary>
    /// One cardback row; the RandomLootWeight and DefaultUnlocked fields here are not read by any
    /// loading code in this file.
    /// </summary>
    [Serializable]
    public class CardbackData
    {
        public GUID Guid;
        public string Name;                             // Localized key
        public string File;
        public CardbackType Type;
        public bool DefaultUnlocked;
        public int RandomLootWeight;                    // If >0 then cardback can be randomly picked from a random loot table.  The item is weighted by this value.
        public bool Hidden;
        public uint TintColor0;
        public uint TintColor1;
        public uint TintColor2;
        public string TintFile;
    }
    #endregion
}
