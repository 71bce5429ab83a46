/*
 * Loads several JSON-backed game databases (precon decks, tags, puzzles, special events) and uses
 * special-event data to change match setup and decks. Each database's LoadFromResource
 * deserializes the resource and then calls PostSerialize, which builds any GUID index, computes a
 * CRC32 checksum, logs it and passes both to WorldDatabase.Backup. MatchContext turns a
 * pipe-separated list of mode names into a bitmask of MatchType bits, and SpecialEventsData uses
 * it to choose the MatchInfo for a match type. The static setup methods look an event up through
 * WorldDatabase.Instance and, for the WinterHoliday2019 deck style, change player stats or replace
 * the deck with a random one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	using ModeCtx = MatchType;

	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class PreconDeckData {
		/// <summary>
		/// Guid is the key for ByGuid, so two entries with the same Guid make PostSerialize throw
		/// from Dictionary.Add.
		/// </summary>
		public GUID	    Guid;
		public string	Name;
		public string	Desc;
		public Deck     Deck;
	}
	
	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class PreconDecksDatabase : IEnumerable<PreconDeckData> {
		[NonSerialized]
		[OmitFromChecksum]
		private const string filename = "PreconDecksDb";

		/// <summary>
		/// PostSerialize iterates this list with no null check, so a resource without it fails to
		/// load.
		/// </summary>
		public List<PreconDeckData>	Data;

		[NonSerialized]
		[OmitFromChecksum]
		public uint checksum;
		[NonSerialized]
		[OmitFromChecksum]
		public Dictionary<GUID, PreconDeckData> ByGuid;
		
		/// <summary>
		/// The index is built before the checksum so a duplicate Guid fails before anything is
		/// logged or backed up; the checksum must exist before Backup, which receives it.
		/// </summary>
		private void PostSerialize() {
			ByGuid = new Dictionary<GUID, PreconDeckData>();
			foreach (PreconDeckData data in Data) 
				ByGuid.Add(data.Guid, data);
			checksum = Util.CRC32.AddObject(this);
			
			XDebug.Log("{0} count: {1}   crc: {2:x}", filename, Data.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		/// <summary>
		/// Deserializing directly instead of through this method leaves ByGuid null, and Get would
		/// then throw.
		/// </summary>
		public static PreconDecksDatabase LoadFromResource(WorldDatabase wdb) {
			var db = Json.FromJsonResouceFile<PreconDecksDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}
		System.Collections.IEnumerator IEnumerable.GetEnumerator()                          { return Data.GetEnumerator(); }
		public IEnumerator<PreconDeckData> GetEnumerator()                                  { return Data.GetEnumerator(); }

		/// <summary>
		/// Returns null for an unknown guid, because TryGetValue leaves deckData at its default.
		/// </summary>
		public PreconDeckData Get(GUID guid) {
			PreconDeckData deckData;
			ByGuid.TryGetValue(guid, out deckData);
			return deckData;
		}
	}
	
	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class TagsDatabase {
		[NonSerialized]
		[OmitFromChecksum]
		private const string filename = "TagsDb";

		/// <summary>
		/// Initialized so a new instance starts with an empty map; PostSerialize reads Tags.Count.
		/// </summary>
		public Dictionary<string, int> Tags = new Dictionary<string, int>();
		[NonSerialized]
		[OmitFromChecksum]
		public uint checksum;

		/// <summary>
		/// Builds no lookup index; it only checksums, logs and backs up the loaded tags.
		/// </summary>
		private void PostSerialize() {
			checksum = Util.CRC32.AddObject(this);
			XDebug.Log("{0} count: {1}   crc: {2:x}", filename, Tags.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static TagsDatabase LoadFromResource(WorldDatabase wdb) {
			var db = Json.FromJsonResouceFile<TagsDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}
	}
	
	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class PuzzleData {
		// Unchanging fields.
		public GUID			guid;
		public int				index;		// Index for ordering and book display.
		public int				group;      // Grouping for tabs.
		public int				subindex;
		public int				cue;
		public GUID			art;
		public string			name;
		public string			guide;

		public Rewards Rewards;

		/// <summary>
		/// Not read from JSON, so it stays null after LoadFromResource.
		/// </summary>
		[NonSerialized]
		public SGame		sgame;
	}
	
	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class PuzzleDatabase {
		[NonSerialized]
		[OmitFromChecksum]
		private const string filename = "PuzzleDb";
		public List<PuzzleData>						Data;
		public Dictionary<int, int>						Rules;

		[NonSerialized]
		[OmitFromChecksum]
		public uint										checksum;
		
		[NonSerialized]
		[OmitFromChecksum]
		public Dictionary<GUID, PuzzleData>		byguid = null;

		/// <summary>
		/// Unlike the other databases, the checksum is taken before byguid is filled; a duplicate
		/// guid still throws in Add, but only after the log line.
		/// </summary>
		private void PostSerialize() {
			checksum = Util.CRC32.AddObject(this);
			XDebug.Log("PuzzleDb entries: {0}   crc: {1:x}", Data.Count, checksum);

			byguid = new Dictionary<GUID, PuzzleData>();
			foreach (var p in Data)
				byguid.Add(p.guid, p);

			WorldDatabase.Backup(filename, this, checksum);
		}

		public static PuzzleDatabase LoadFromResource(WorldDatabase wdb) {
			var db = Json.FromJsonResouceFile<PuzzleDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}
	}

	// ------------------------------------------------------------------------------------------------
	public class MatchContext {
		private MatchContext() {}
		/// <summary>
		/// Tokens must match exactly and are not trimmed, so "Story|Brawl" sets two bits while
		/// "Story | Brawl" logs two warnings. Unknown tokens are ignored, and a null or empty
		/// string leaves Flags at 0, which no match type satisfies.
		/// </summary>
		public MatchContext(string str) {
			Flags = 0;
			if (String.IsNullOrEmpty(str) == false) {
				foreach (string s in str.Split('|')) {
					switch (s) {
					case "Any":				Flags |= MatchContext.Any; break;
					case "AnyGameMode":		Flags |= MatchContext.AnyGameMode; break;
					case "AnyGameModeSP":   Flags |= MatchContext.AnyGameModeSP; break;
					case "AnyGameModeMP":   Flags |= MatchContext.AnyGameModeMP; break;
					case "None":			Flags |= (1 << (int)MatchType.None); break;
					case "Story":			Flags |= (1 << (int)MatchType.Story); break;
					case "Brawl":			Flags |= (1 << (int)MatchType.Brawl); break;
					case "Versus":			Flags |= (1 << (int)MatchType.Versus); break;
					case "Practice":		Flags |= (1 << (int)MatchType.Practice); break;
					case "Puzzle":	        Flags |= (1 << (int)MatchType.Puzzle); break;
					case "Gauntlet":		Flags |= (1 << (int)MatchType.Gauntlet); break;
					case "Arena":	        Flags |= (1 << (int)MatchType.Arena); break;
					case "Ranked":	        Flags |= (1 << (int)MatchType.Ranked); break;
					case "2v2":				Flags |= (1 << (int)MatchType.TwoHG); break;
					case "PlayerOnly":		Flags |= (1 << (int)ModeCtx.PlayerOnly); break;
						
					default:				XDebug.LogWarning("Unrecognized match context [" + s + "]"); break;
					}
				}
			}
		}

		/// <summary>
		/// Ignores the PlayerOnly bit and only tests the bit for matchType.
		/// </summary>
		public bool Match(MatchType matchType) {
			return (Flags & (1 << (int)matchType)) != 0;
		}
		/// <summary>
		/// When PlayerOnly is set, a match only counts against a player; otherwise this behaves
		/// like the one-argument overload.
		/// </summary>
		public bool Match(MatchType matchType, bool vsPlayer) {
			if ((Flags & (1 << (int)ModeCtx.PlayerOnly)) != 0 && !vsPlayer)
				return false;
			return (Flags & (1 << (int)matchType)) != 0;
		}

		public UInt32 Flags;
		/// <summary>
		/// Sets every bit below PlayerOnly's position and leaves PlayerOnly clear, so "Any" does
		/// not limit matches to players.
		/// </summary>
		private static UInt32	Any				= (1u << (int)ModeCtx.PlayerOnly) - 1;
		private static UInt32	AnyGameMode		= (1<<(int)MatchType.Brawl) | (1<<(int)MatchType.Gauntlet) | (1<<(int)MatchType.Versus) | (1<<(int)MatchType.Arena) | (1<<(int)MatchType.Ranked) | (1<<(int)MatchType.TwoHG);
		private static UInt32	AnyGameModeSP	= (1<<(int)MatchType.Brawl) | (1<<(int)MatchType.Gauntlet) | (1<<(int)MatchType.Versus) | (1<<(int)MatchType.Ranked) | (1<<(int)MatchType.Arena);
		/// <summary>
		/// Unlike the other presets, this one includes the PlayerOnly bit, so the two-argument
		/// Match rejects non-player matches for it.
		/// </summary>
		private static UInt32	AnyGameModeMP	= (1<<(int)MatchType.Versus) | (1<<(int)MatchType.Arena) | (1<<(int)MatchType.Ranked) | (1<<(int)ModeCtx.PlayerOnly);
	}

	// ------------------------------------------------------------------------------------
	[Serializable]
	public class SpecialEventsData {
		public class PathInfo {
			public GUID		Path;
			public string	Front;
			public string	Back;
		}
		
		public class MatchInfo {
			private MatchInfo() { }
			public MatchInfo(GUID guid, MatchContext matchContext) {
				Guid			= guid;
				MatchContext	= matchContext;
			}
			
			public GUID				Guid;
			public MatchContext		MatchContext;
			public Dictionary<GUID, PathInfo> Paths;
			public string           PlayBuffet;
			public string           PlayBuffetTitle;
			public string           PlayBuffetSubtitle;
			public GUID				QuickLaunchFraming;
			public string			QuickLaunchText;
			public string			Header;
			public string		    Rules;

			// Client only:
			public string           BoardVfx;
			public DeckStyle        DeckStyle;

			// AI only:
			public string           ScenarioScript;
			public string			BoardMaterial;

			/// <summary>
			/// Returns null when path is Invalid, when no Paths map was loaded, or when the key is
			/// absent.
			/// </summary>
			public PathInfo GetPathInfo(GUID path) {
				if (path == GUID.Invalid || Paths == null)
					return null;
				PathInfo pathInfo;
				Paths.TryGetValue(path, out pathInfo);
				return pathInfo;
			}
		}
		
		public GUID					Guid;
		public string				Name;
		public DateTime			    Start;
		public DateTime			    End;
		
		public List<MatchInfo>	MatchInfos;

		/// <summary>
		/// Returns the first entry in list order whose context matches, so later overlapping
		/// entries are never chosen for that type. It uses the one-argument Match, so PlayerOnly
		/// has no effect here. An entry with a null MatchContext throws.
		/// </summary>
		public MatchInfo GetMatchInfo(MatchType matchType) {
			if (MatchInfos != null) {
				foreach (MatchInfo mi in MatchInfos) {
					if (mi.MatchContext.Match(matchType)) 
						return mi;
				}
			}
			return null;
		}
	}

	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class SpecialEventsDatabase {
		[NonSerialized]
		[OmitFromChecksum]
		private const string filename = "SpecialEventsDb";

		public List<SpecialEventsData> Events = new List<SpecialEventsData>();

		[NonSerialized]
		[OmitFromChecksum]
		public uint                     checksum;
		[NonSerialized]
		[OmitFromChecksum]
		public Dictionary<GUID, SpecialEventsData>	ByGuid;
		
		/// <summary>
		/// A duplicate event Guid makes Add throw before the checksum and backup run.
		/// </summary>
		private void PostSerialize() {
			ByGuid = new Dictionary<GUID, SpecialEventsData>();
			if (XDebug.Verify(Events != null))
				foreach (var e in Events)
					ByGuid.Add(e.Guid, e);
			checksum = Util.CRC32.AddObject(this);
			
			XDebug.Log("{0} count: {1}   crc: {2:x}", filename, Events.Count, checksum);
			WorldDatabase.Backup(filename, this, checksum);
		}

		public static SpecialEventsDatabase LoadFromResource(WorldDatabase wdb) {
			var db = Json.FromJsonResouceFile<SpecialEventsDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}

		/// <summary>
		/// Returns null when the index was never built as well as when the guid is unknown.
		/// </summary>
		public SpecialEventsData GetByGuid(GUID guid) {
			if (XDebug.Verify(ByGuid != null) == false)
				return null;
			
			SpecialEventsData a;
			if (ByGuid.TryGetValue(guid, out a) == true)
				return a;
			return null;
		}
		/// <summary>
		/// Combines the event lookup with SpecialEventsData.GetMatchInfo; it returns null if either
		/// step finds nothing.
		/// </summary>
		public SpecialEventsData.MatchInfo GetByGuid(GUID guid, MatchType matchType) {
			if (XDebug.Verify(ByGuid != null) == false)
				return null;
			
			SpecialEventsData a;
			if (ByGuid.TryGetValue(guid, out a) == true && a != null)
				return a.GetMatchInfo(matchType);
			return null;
		}

		/// <summary>
		/// Each failed lookup returns early and leaves setup unchanged. A match type with no
		/// MatchInfo in the event is also not an error.
		/// </summary>
		public static void SpecialEventsSetup(GameSetup setup, GameSettings settings, IRng rng) {
			if (XDebug.Verify(setup != null && settings != null && rng != null) == false)
				return;

			if (setup.SpecialEvent == GUID.Invalid)
				return;

			var seDatabase = WorldDatabase.Instance.specialeventsdb;
			if (XDebug.Verify(seDatabase != null) == false)
				return;
			
			var seData = seDatabase.GetByGuid(setup.SpecialEvent);
			if (XDebug.Verify(seData != null) == false)
				return;
			
			var miData = seData.GetMatchInfo(setup.MatchType);
			if (miData == null)
				return;

		    // Script names in the data are relative; the "ScenarioScripts/" prefix is added here.
		    if (string.IsNullOrEmpty(miData.ScenarioScript) == false)
				setup.SetScenarioScript("ScenarioScripts/" + miData.ScenarioScript);

			// Only WinterHoliday2019 changes the game: every player gets hand size 6 and health
			// 25. Other styles fall through with no change.
			switch(miData.DeckStyle) {
			case DeckStyle.WinterHoliday2019:
				foreach (var p in setup.players) {
					p.handsize  = 6;
					p.health    = 25;
				}
				break;
			}
		}

		/// <summary>
		/// Uses the same lookup chain as SpecialEventsSetup. The caller's deck is returned as is
		/// unless the style is WinterHoliday2019, which returns a separate, rebuilt clone.
		/// </summary>
		public static Deck SpecialEventsSetupDeck(MatchType matchType, GUID specialEvent, GameSettings settings, Util.IRng rng, IPlayerData playerData, Deck deck) {
			if (specialEvent == GUID.Invalid)
				return deck;

			var seDatabase = WorldDatabase.Instance.specialeventsdb;
			if (XDebug.Verify(seDatabase != null) == false)
				return deck;

			var seData = seDatabase.GetByGuid(specialEvent);
			if (XDebug.Verify(seData != null) == false)
				return deck;

			var miData = seData.GetMatchInfo(matchType);
			if (miData == null)
				return deck;

			switch(miData.DeckStyle) {
			case DeckStyle.WinterHoliday2019:
				return specialEventsSetupDeckWinterHoliday2019(settings, rng, playerData, deck);
			}
			return deck;
		}

		/// <summary>
		/// Built lazily on first use and kept for the process lifetime; each name is checked once
		/// against CardDatabase.
		/// </summary>
		static string[]														powers = null;
		/// <summary>
		/// Maps an exact mana-type bitmask to the eligible card GUIDs. It is built once from
		/// CardDatabase and is not rebuilt if the card database changes later.
		/// </summary>
		static Dictionary<UInt32, List<GUID>> winterHoliday2019cardlist = null;
		static int winterHoliday2019decksize = 75;
		static void buildPowersArray() {
			if (powers == null) {
				powers = new[] {
					"SmitePower",
					"ImpelPower",	
					"MendPower",
					"InfusePower",
					"ReconstructPower",
					"ForesightPower"
				};
				foreach (var p in powers)
					XDebug.Verify(CardDatabase.Instance.GetCardGuidFromName(p) != GUID.Invalid);
			}
		}
		static void buildWinterHoliday2019cardlist() {
			if (winterHoliday2019cardlist == null) {
				var cardlist = new Dictionary<UInt32, List<GUID>>();
				foreach (var cd in CardDatabase.Instance.byguid.Values) {
					// Only shown, non-vanity Primary-set cards with a mana type and a type up to
					// Item enter the winter pool.
					if(  cd.set == CardSet.Core
					  && cd.Hide == false
					  && cd.type <= CardType.Item
					  && cd.IsVanity == false
					  && cd.ManaTypes != null) {
						// Cards are grouped by their full mana bitmask, so a two-colour card is
						// only found under the combined key and not under either single colour.
						var manaTypeFlags = cd.ManaTypeAsFlags;
						List<GUID> ll;
						if (cardlist.TryGetValue(manaTypeFlags, out ll) == false) {
							ll = new List<GUID>();
							cardlist[manaTypeFlags] = ll;
						}
						ll.Add(cd.guid);
					}
				}
				winterHoliday2019cardlist = cardlist;
			}
		}

		/// <summary>
		/// Works on a clone, fills it with up to winterHoliday2019decksize random cards drawn from
		/// three random mana types, then sets one random power as its only player modifier.
		/// </summary>
		static Deck specialEventsSetupDeckWinterHoliday2019(GameSettings settings, IRng irng, IPlayerData playerData, Deck deck) {

			if (XDebug.Verify(irng != null  &&  deck != null) == false)
				return deck;

			// Deep clone of the deck, since we're messing with it.
			deck = deck.Clone(deck.Dbid);

			buildWinterHoliday2019cardlist();
			// The seed is 1 plus a value drawn below 268435456, so it is never 0. All later draws
			// use this local generator, and irng is consulted only this once.
			Rng rng = new Rng(1 + irng.GenerateUint(268435456));

			// Decide what 3 mana types and their combinations:
			var manaTypes = new Picker<ManaType>();
			// Candidate types are those from Blue up to MaxFaction, not including MaxFaction.
			for (ManaType mt = ManaType.Blue; mt < ManaType.MaxFaction; ++mt)
				manaTypes.Add(mt);

			var hybrids = new List<UInt32>();
			// Three distinct mana types are drawn without replacement, so at least three must
			// exist between Blue and MaxFaction or PickAndRemove runs out.
			for (int i = 0; i < 3; i++) {
				ManaType mt = manaTypes.PickAndRemove(rng);
				hybrids.Add((UInt32)(1u << (int)mt));
			}
			// With single types A, B and C picked, the keys become A, B, C, A|B, A|C, B|C and
			// A|B|C. Cards with any other colour combination cannot enter the deck.
			hybrids.Add(hybrids[0] | hybrids[1]);
			hybrids.Add(hybrids[0] | hybrids[2]);
			hybrids.Add(hybrids[1] | hybrids[2]);
			hybrids.Add(hybrids[0] | hybrids[1] | hybrids[2]);

			var cardPicker = new Picker<GUID>();
			foreach (UInt32 manaTypeFlags in hybrids) {
				List<GUID> ll;
				if (winterHoliday2019cardlist.TryGetValue(manaTypeFlags, out ll)) {
					foreach (var cd in ll)
						cardPicker.Add(cd);
				}
			}

			var cdb = CardDatabase.Instance;
			deck.Cards.Clear();
			// Picks without replacement, so each GUID appears at most once. If the pool has fewer
			// than 75 cards, the deck is simply smaller.
			for (int i = 0; i < winterHoliday2019decksize  &&  cardPicker.Count > 0; i++) {
				var card = cardPicker.PickAndRemove(rng);
				// If the player owns a variant of the card, possibly use that.
				if (playerData != null && playerData.Collection != null) {
					var gd  = cdb.GetCardData(card, ""); // Key can't be null;
					var gdv = cdb.GetCardDataVariant(card, gd.set, true);
					if (gdv != GUID.Invalid) {
						// See if the player owns any higher rarity copies.
						var playerCount      = playerData.Collection.GetCardCount(gdv);
						var maxenabled       = GameDatabase.GetMaxCountInDeckByRarity(gd.rarity);
						// A variant is always used once the player owns at least the rarity's deck
						// maximum. Otherwise the chance is playerCount out of maxenabled: with
						// maxenabled 3 and one copy owned, a draw below 3 must be 0, so the chance
						// is one in three.
						if (playerCount >= maxenabled || (maxenabled > 0 && rng.GenerateUint(maxenabled) < playerCount))
							card = gdv;
					}
				}

				deck.Cards.AddCard(card, 1);
			}

			buildPowersArray();
			// Replaces any modifiers the clone carried with a new list holding a single power.
			deck.PlayerModifiers = new List<GUID>();
			// The index is drawn below powers.Length (six names), so any of the six powers can be
			// chosen.
			var powerguid = CardDatabase.Instance.GetCardGuidFromName(powers[rng.GenerateInt(powers.Length)]);
			if(XDebug.Verify(powerguid != GUID.Invalid))
				deck.PlayerModifiers.Add(powerguid);

			return deck;
		}
	}
	
	// ------------------------------------------------------------------------------------------------
	[Serializable]
	public class PortraitFlairData {
		/// <summary>
		/// A plain data record for a portrait flair; none of the databases above builds a lookup
		/// for it.
		/// </summary>
		public GUID         Guid;
		public string		Name;
		public string		Prefab;

		// Unlocking:
		[OmitIfDefault]		public bool				Hidden;
		public RankTier		RankTier;
		[OmitIfDefault]		public int				Weight;
	}
}
