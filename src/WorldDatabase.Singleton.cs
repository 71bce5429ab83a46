/*
 * Builds one registry of game content tables by loading each table from resources in a fixed
 * order, then post-processing missions, gauntlets and stories once every table exists. Each loader
 * receives the half-built registry, so it can read tables assigned before it. Accessors forward
 * lookups to the tables, and most return null, 0 or -1 when a table is missing. Player-level and
 * maat helpers turn stored thresholds into progress values and clamp gains. Static helpers and
 * several instance methods read the shared instance through MTSingleton<WorldDatabase>.Instance,
 * so that instance must be set up before they run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The ISingleton contract is met by Init, which hands back a freshly loaded registry.
    /// </summary>
    public class WorldDatabase : MTSingleton<WorldDatabase>, ISingleton
    {
        /// <summary>
        /// Each table field is assigned exactly once, inside loadFromResource, and stays null if
        /// loading never ran or was refused.
        /// </summary>
        public PlayerLevelDatabase      playerleveldb;
        public PlayerMaatDatabase       playermaatdb;
        public MobDatabase              mobdb;
        public GauntletMobDatabase      gauntletmobdb;
        public GauntletDatabase         gauntletdb;

        public ArenaDatabase            arenadb;
        public GauntletLevelDatabase    gauntletleveldb;
        public MissionDatabase          missiondb;
        public AreaDatabase             areadb;
        public NodeDatabase             nodedb;
        public PlayerPortraitDatabase   playerportraitdb;
        public CardbackDatabase         cardbackdb;
        public EmotesDatabase           emotesdb;
        public RarityDatabase           raritydb;
        public StoryDatabase            storydb;
        public SeasonDatabase           seasondb;
        public PreconDecksDatabase      precondb;
        public TagsDatabase             tagsdb;
        public PuzzleDatabase           puzzledb;
        public SpecialEventsDatabase    specialeventsdb;
        public PortraitFlairDatabase    portraitflairdb;

        /// <summary>
        /// Set to true when a load starts and never cleared here, so any second call to
        /// loadFromResource fails the verify check and returns null.
        /// </summary>
        private static bool isLoadingFromResource = false;

        public ISingleton Init()
        {
            // Returns a newly built registry rather than filling in this object's fields.
            return loadFromResource();
        }

        public static WorldDatabase loadFromResource()
        {
            WorldDatabase instance = null;
            if (XDebug.Verify (isLoadingFromResource == false)) {

                isLoadingFromResource  = true;
                // The instance exists before any table is loaded, so every loader can be handed it
                // and read the tables assigned before its own.
                instance                = new WorldDatabase();

                instance.playerportraitdb =    PlayerPortraitDatabase.LoadFromResource(instance);

                instance.playerleveldb  =   PlayerLevelDatabase.LoadFromResource(instance);
                instance.playermaatdb  =   PlayerMaatDatabase.LoadFromResource(instance);
                // DEPENDENCY: areadb needs to be parsed before nodedb and missions
                instance.areadb         =   AreaDatabase.LoadFromResource(instance);
                instance.nodedb         =   NodeDatabase.LoadFromResource(instance);
                instance.mobdb          =   MobDatabase.LoadFromResource(instance);
                instance.gauntletmobdb  =   GauntletMobDatabase.LoadFromResource(instance);
                instance.gauntletdb     =   GauntletDatabase.LoadFromResource(instance);
                instance.gauntletleveldb =   GauntletLevelDatabase.LoadFromResource(instance);
                instance.arenadb        =   ArenaDatabase.LoadFromResource(instance);
                instance.cardbackdb     =   CardbackDatabase.LoadFromResource(instance);
                instance.emotesdb       =   EmotesDatabase.LoadFromResource(instance);
                instance.missiondb      =   MissionDatabase.LoadFromResource(instance);
                instance.raritydb       =   RarityDatabase.LoadFromResource(instance);
                instance.storydb        =   StoryDatabase.LoadFromResource(instance);
                instance.seasondb       =   SeasonDatabase.LoadFromResource(instance);
                instance.tagsdb         =   TagsDatabase.LoadFromResource(instance);
                instance.precondb       =   PreconDecksDatabase.LoadFromResource(instance);
                instance.puzzledb       =   BrisaTec.Ccg.PuzzleDatabase.LoadFromResource(instance);
                instance.specialeventsdb = BrisaTec.Ccg.SpecialEventsDatabase.LoadFromResource(instance);
                instance.portraitflairdb =   PortraitFlairDatabase.LoadFromResource(instance);

                // Needs to happen after everything's been loaded
                instance.PostSerialize();
            }

            // Null when the load guard refused a repeat load.
            return instance;
        }

        public static void Backup(string filename, object obj, uint checksum)
        {
        }

        /// <summary>
        /// Each step is guarded on its own, so a missing table skips only its own post-processing.
        /// Gauntlets get the registry itself so they can consult other tables.
        /// </summary>
        public void PostSerialize()
        {
            if (XDebug.Verify (missiondb != null)) {
                missiondb.PostProcess();
            }
            if (XDebug.Verify (gauntletdb != null)) {
                gauntletdb.PostProcess(this);
            }
            if (XDebug.Verify (storydb != null)) {
                storydb.PostProcess();
            }
        }

        //
        // rarity data
        //

        public RarityData   GetRarityData( CardRarity rarity )  { return raritydb.Get( rarity ); }


        //
        // area data
        //
        public AreaData     GetArea( GUID guid )                { return areadb.Get( guid ); }
        /// <summary>
        /// Name-based overload of the same area lookup; both forward straight to areadb without a
        /// null check.
        /// </summary>
        public AreaData     GetArea( string name )              { return areadb.Get( name ); }


        //
        // missions
        //
        public List<MissionData>            Missions            { get { return XDebug.Verify (missiondb != null) ? missiondb.inorder     : null; } }
        /// <summary>
        /// Both properties return null rather than throwing when the mission table is missing.
        /// </summary>
        public List<ChapterData>            Chapters            { get { return XDebug.Verify (missiondb != null) ? missiondb.chapters    : null; } }

        //
        // player/ai
        //
        public MobData                  GetMob (string name)                            { return mobdb.Get (name); }
        public MobData                  GetMob (GUID guid)                              { return mobdb.Get (guid); }
        public MobData                  TryGetMob (GUID guid)                           { return mobdb.TryGet (guid); }
        public GauntletMobDatabase      GetGauntletMobs()                               { return gauntletmobdb; }
        /// <summary>
        /// The level and stage pair is passed through unchanged to the gauntlet table's stage
        /// lookup.
        /// </summary>
        public GauntletData             GetGauntletData (int level, int stage)          { return gauntletdb.GetStage (level, stage); }
        /// <summary>
        /// Level data is read through gauntletdb, not through the gauntletleveldb field.
        /// </summary>
        public GauntletLevelData        GetGauntletLevelData (int level)                { return gauntletdb.GetLevel (level); }

        // Arena
        public GUID         GetArenaRewards (int wins)                      { return arenadb.GetRewards(wins); }

        // Player level
        public PlayerLevelData  GetPlayerLevelData (int level)          { return XDebug.Verify (playerleveldb != null) ? playerleveldb.Get (level) : null; }

        /// <summary>
        /// Produces the values for an XP bar within the current level. Example: level 3 starts at
        /// 300 XP, level 4 at 500, and currentXp is 350, so maxLevelXp is 200 and currentLevelXp is
        /// 50. At the top level the bar shows full: if level 10 needs 2000 and level 9 needs 1800,
        /// both outputs are 200. Lookups go through the shared instance, not this object.
        /// </summary>
        public void             GetPlayerLevelProgress (int level, int currentXp, out int currentLevelXp, out int maxLevelXp)
        {
            // Zeroing first means every early exit, such as missing level data, still leaves both
            // out values assigned.
            currentLevelXp  = maxLevelXp = 0;
            PlayerLevelData currentLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level);
            if (XDebug.Verify (currentLevelData != null)) {

                // MaxPlayerLevel is the number of level entries, so this branch covers every level
                // that still has a next entry.
                if (level < MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel) {

                    PlayerLevelData nextLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level + 1);
                    if (XDebug.Verify (nextLevelData != null)) {
                        maxLevelXp      = nextLevelData.Experience - currentLevelData.Experience;
                        currentLevelXp  = currentXp - currentLevelData.Experience;
                    }
                }
                // For max level, we'll show the level when capped at max xp for that level
                else {
                    PlayerLevelData prevLevelData = MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(level - 1);
                    if (XDebug.Verify (prevLevelData != null)) {
                        maxLevelXp      = currentLevelData.Experience - prevLevelData.Experience;
                        currentLevelXp  = currentLevelData.Experience - prevLevelData.Experience;
                    }
                }
            }
        }

        /// <summary>
        /// Scans levels in table order and returns the first level whose rewards include a reward
        /// of the given type whose value equals the GUID's value. Returns -1 when nothing matches
        /// or the table is missing.
        /// </summary>
        public int  FindPlayerLevelReward (Rewards.Type type, GUID guid)
        {
            if (XDebug.Verify (playerleveldb != null && playerleveldb.data != null)) {
                foreach (PlayerLevelData pld in playerleveldb.data) {
                    if (pld.Rewards != null && pld.Rewards.rewards != null) {
                        foreach (Rewards.Reward reward in pld.Rewards.rewards) {
                            if (reward != null && reward.type == type && reward.value.ulValue == guid.value) {
                                return pld.Level;
                            }
                        }
                    }
                }
            }
            return -1;
        }

        // Maat
        public PlayerMaatData   GetPlayerMaatData (int index)           { return XDebug.Verify (playermaatdb != null) ? playermaatdb.Get (index) : null; }
        /// <summary>
        /// Returns 0, not -1, when the maat table is missing.
        /// </summary>
        public int              GetPlayerMaatIndex (int maat)           { return XDebug.Verify (playermaatdb != null) ? playermaatdb.GetIndex (maat) : 0; }

        /// <summary>
        /// Works like FindPlayerLevelReward but over the maat table, returning the matching entry's
        /// Index, or -1 when nothing matches.
        /// </summary>
        public int  FindPlayerMaatReward (Rewards.Type type, GUID guid)
        {
            if (XDebug.Verify (playermaatdb != null && playermaatdb.data != null)) {
                foreach (PlayerMaatData pmd in playermaatdb.data) {
                    if (pmd.Rewards != null && pmd.Rewards.rewards != null) {
                        foreach (Rewards.Reward reward in pmd.Rewards.rewards) {
                            if (reward != null && reward.type == type && reward.value.ulValue == guid.value) {
                                return pmd.Index;
                            }
                        }
                    }
                }
            }
            return -1;
        }

        // Player portrait
        public PlayerPortraitDatabase   GetPlayerPortraits()      { return playerportraitdb; }
        public PlayerPortraitData       GetPlayerPortrait(GUID guid) { return XDebug.Verify (playerportraitdb != null) ? playerportraitdb.Get(guid) : null; }

        // Cardback
        public CardbackDatabase     GetCardbacks()               { return cardbackdb; }
        /// <summary>
        /// When the cardback table is missing, the right-hand branch assigns null to the out value,
        /// and comparing that null with null yields false. Both paths therefore assign the out
        /// value.
        /// </summary>
        public bool                 TryGetCardback(GUID guid, out CardbackData cardbackData) { return XDebug.Verify (cardbackdb != null) ? cardbackdb.ByGuid.TryGetValue(guid, out cardbackData): (cardbackData = null) != null; }
        /// <summary>
        /// The success flag is discarded; the caller gets whatever TryGetCardback left in the out
        /// value.
        /// </summary>
        public CardbackData         GetCardback(GUID guid)       { CardbackData cardback; TryGetCardback(guid, out cardback); return cardback; }

        // Portrait Flair
        public PortraitFlairDatabase   GetPortraitFlairs()            { return portraitflairdb; }
        public PortraitFlairData       GetPortraitFlair(GUID guid)    { return XDebug.Verify (portraitflairdb != null) ? portraitflairdb.Get(guid) : null; }

        // Emotes
        public EmotesDatabase       GetEmotes()               { return emotesdb; }
        public EmoteData            GetEmote(GUID guid)       { return XDebug.Verify (emotesdb != null) ? emotesdb.Get(guid) : null; }

        // Mission
        public MissionData          GetMission (GUID guid)              { return XDebug.Verify (missiondb != null) ? missiondb.Get (guid) : null; }
        /// <summary>
        /// A mission that cannot be found counts as hidden, so unknown GUIDs never show.
        /// </summary>
        public bool                 IsMissionHidden(GUID guid)          { var missionData = GetMission(guid); return missionData == null || missionData.Hide; }

        // Player Level
        public int      MaxPlayerLevel                 { get { return XDebug.Verify (playerleveldb != null) ? playerleveldb.data.Count : 0; } }
        /// <summary>
        /// Takes the last entry's threshold as the cap, which holds only while entries are stored
        /// in ascending order.
        /// </summary>
        public int      MaxPlayerExperience            { get { return XDebug.Verify (playerleveldb != null && playerleveldb.data != null && playerleveldb.data.Count > 0) ? playerleveldb.data[playerleveldb.data.Count - 1].Experience : 0; } }

        // bool return value indicates whether we leveled up
        public bool     AddXpAndCheckPlayerLevel (ref int level, ref int experience, ref int xpgain, Rewards rewards = null, int ip=0)
        {
            bool bLeveledUp = false;

            // Caps the gain so experience never passes the top threshold, and writes the capped
            // value back through xpgain. Example: with a cap of 2000, experience of 1900 and a
            // gain of 250, maxDelta is 100, xpgain becomes 100 and experience becomes 2000.
            int maxDelta    = Math.Max (MTSingleton<WorldDatabase>.Instance.MaxPlayerExperience - experience, 0);
            xpgain          = XMath.Clamp (xpgain, 0, maxDelta);
            experience      += xpgain;

            // Climbs one level at a time while the next level's threshold has been reached.
            // Example: at level 3 with 850 XP, where level 4 needs 500, level 5 needs 800 and
            // level 6 needs 1000, the loop ends at level 5. It also stops if a level entry is
            // missing.
            while (level < MaxPlayerLevel) {
                PlayerLevelData pld = playerleveldb.Get (level + 1);
                if (XDebug.Verify (pld != null) == false || experience < pld.Experience) {
                    break;
                }
                bLeveledUp = true;
                level++;
            }
            // At the top level, experience is pinned to that level's threshold, so stored XP never
            // exceeds the cap.
            if (level == MaxPlayerLevel) {
                PlayerLevelData pld = playerleveldb.Get (level);
                if (XDebug.Verify (pld != null)) {
                    experience = pld.Experience;
                }
            }
            return bLeveledUp;

        }

        /// <summary>
        /// Last valid index into the maat table; this is -1 when the table is empty.
        /// </summary>
        public int      MaxMaatIndex                    { get { return XDebug.Verify (playermaatdb != null) ? playermaatdb.data.Count - 1 : 0; } }
        /// <summary>
        /// Like MaxPlayerExperience, this takes the last entry's Maat value as the ceiling.
        /// </summary>
        public int      MaxMaat                         { get { return XDebug.Verify (playermaatdb != null && playermaatdb.data != null && playermaatdb.data.Count > 0) ? playermaatdb.data[playermaatdb.data.Count - 1].Maat : 0; } }

        /// <summary>
        /// Clamps delta so maat stays within 0..MaxMaat, writing the clamped delta back to the
        /// caller. Example: with maat 40 and MaxMaat 100, a delta of 80 becomes 60 and a delta of
        /// -50 becomes -40. If maat already exceeds MaxMaat, maxDelta is 0, so a positive delta
        /// becomes 0.
        /// </summary>
        public bool     AddAndCheckMaat (ref int maat, ref int delta)
        {
            int maxDelta = Math.Max (MTSingleton<WorldDatabase>.Instance.MaxMaat - maat, 0);
            int minDelta = -maat;

            if (delta > maxDelta) {
                delta = maxDelta;
            }
            else if (delta < minDelta) {
                delta = minDelta;
            }

            maat += delta;

            return false;
        }

        // Seasons
        public SeasonData   GetSeasonData (int index)                   { return seasondb.Get (index); }
        public SeasonData   GetSeasonData (DBID dbid)                   { return seasondb.GetByDbid (dbid); }
        public SeasonData   GetCurrentSeasonData ()                     { return seasondb.GetCurrent (); }
        public SeasonData   GetCurrentOrPrevSeasonData ()               { return seasondb.GetCurrentOrPrev (); }
        public SeasonData   GetCurrentOrNextSeasonData ()               { return seasondb.GetCurrentOrNext (); }

        // Puzzles
        public static PuzzleDatabase PuzzleDatabase { get { return MTSingleton<WorldDatabase>.Instance.puzzledb; } }
        /// <summary>
        /// Returns null for a missing table or an index outside 0..Count-1, instead of throwing.
        /// </summary>
        public static PuzzleData GetPuzzleData (int index) {
            PuzzleDatabase puzzleDB = PuzzleDatabase;
            return XDebug.Verify (puzzleDB != null && puzzleDB.Data != null && index >= 0 && index < puzzleDB.Data.Count) ? puzzleDB.Data[index] : null;
        }
        /// <summary>
        /// Returns whatever TryGetValue left in the out value when the GUID is absent.
        /// </summary>
        public static PuzzleData GetPuzzleData (GUID guid) {
            PuzzleDatabase puzzleDB = PuzzleDatabase;
            if (XDebug.Verify(puzzleDB != null && puzzleDB.byguid != null)) {
                PuzzleData pd;
                puzzleDB.byguid.TryGetValue(guid, out pd);
                return pd;
            }
            return null;
        }

		// Tags
		public static void ReorderDisplayTags(List<string> taglist) {
			// Leaves the list untouched when the registry has not been instantiated or has no tag
			// table.
			if(XDebug.Verify(taglist != null &&
				MTSingleton<WorldDatabase>.IsInstantiated &&
				MTSingleton<WorldDatabase>.Instance.tagsdb != null &&
				MTSingleton<WorldDatabase>.Instance.tagsdb.Tags != null)) {
					var taglookup = MTSingleton<WorldDatabase>.Instance.tagsdb.Tags;
					// Sorts in place, ascending by each tag's value in the tag lookup. List.Sort
					// is not stable, so tags with equal values may change their relative order.
					taglist.Sort(delegate(string a, string b) {
						int aindex = Int32.MaxValue;
						int bindex = Int32.MaxValue;
						taglookup.TryGetValue(a, out aindex);
						taglookup.TryGetValue(b, out bindex);
						return aindex.CompareTo(bindex);
					});
				}
		}

        // Special Events
        public static SpecialEventsDatabase SpecialEventsDatabase { get { return MTSingleton<WorldDatabase>.Instance.specialeventsdb; } }
        
        /// <summary>
        /// Shifts the given time by the settings bias, then returns the first event, in table
        /// order, whose inclusive Start..End window contains it. With overlapping events, the one
        /// listed first wins. Example: with a two-hour bias, an input of 08:30 matches an event
        /// that ends at 10:00 on the same day.
        /// </summary>
        public static SpecialEventsData GetSpecialEvent(DateTime inDateTime, GameSettings gameSettings)
        {
			DateTime adjustedDateTime = inDateTime + gameSettings.SpecialEventsTimeBias;

            SpecialEventsDatabase specialEventsDB = SpecialEventsDatabase;
            if (XDebug.Verify(specialEventsDB != null && specialEventsDB.Events != null))
            {
                foreach (SpecialEventsData eventData in specialEventsDB.Events)
                {
					if ( (adjustedDateTime >= eventData.Start) &&
						 (adjustedDateTime <= eventData.End))
                    {
                        return eventData;
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Instance overload that narrows the active event to its entry for one match type; it
		/// returns null when no event is active.
		/// </summary>
		public SpecialEventsData.MatchInfo GetSpecialEvent(MatchType matchType, DateTime dateTime, GameSettings gameSettings)
		{
			SpecialEventsData eventData = GetSpecialEvent(dateTime, gameSettings);
			if (eventData != null)
			{
				return eventData.GetMatchInfo(matchType);
			}
			return null;
		}

		/// <summary>
		/// Returns the active event's GUID only if that event defines match info for the given
		/// type; otherwise it returns GUID.Invalid.
		/// </summary>
		public GUID GetSpecialEventGuid(MatchType matchType, DateTime dateTime, GameSettings gameSettings)
        {
            SpecialEventsData eventData = GetSpecialEvent(dateTime, gameSettings);
            if (eventData != null)
            {
                SpecialEventsData.MatchInfo matchInfo = eventData.GetMatchInfo(matchType);
                if (matchInfo != null)
                {
                    return eventData.Guid;
                }
            }
            return GUID.Invalid;
        }
    }
}
