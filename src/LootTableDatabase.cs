/*
 * Loads loot tables from the LootTableDb JSON resource, then adds tables built from the card
 * database. PostProcess makes one pick-one table per set, rarity and prestige flag, and one
 * single-card table per eligible card. It also fills three fixed tables with relic, path and power
 * entries, and post-processes every table. OpenPack draws a booster from the core table or,
 * sometimes, the special table. It may then swap each card for a prestige variant or a wild card,
 * and all of its rolls use one RNG.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class LootTableDatabase : MTSingleton<LootTableDatabase>, ISingleton
	{
		public ISingleton Init()
		{
			// Init builds a new object from the resource rather than filling this one, so that
			// object is the one registered, post-processed and returned.
			LootTableDatabase singleton = Json.FromJsonResouceFile<LootTableDatabase>(LootTableDatabase.Filename, true, Json.OptionFlags.PerformVersioning);
            setPendingInstance(singleton);
			singleton.PostProcess();
			return singleton;
		}

		/// <summary>
		/// Sets which cards go into the generated set/rarity tables: visible creatures, spells,
		/// lane enchantments and artifacts only. An unknown type is logged and left out.
		/// </summary>
		private static bool ShouldIncludeCardInSetAndRarityLootTables(CardData card)
		{
			if (card.Hide)
			{
				return false;
			}
			switch (card.type)
			{
			case CardType.Creature:
			case CardType.Spell:
			case CardType.LaneEnchantment:
			case CardType.Artifact:
				return true;
			case CardType.Item:
			case CardType.Brand:
			case CardType.Player:
			case CardType.Path:
			case CardType.Power:
			case CardType.Wild:
				return false;
			default:
				XDebug.LogError("Unhandled card type {0} in loot table generation.", card.type);
				return false;
			}
		}

		/// <summary>
		/// Unlike the set/rarity filter, this one also gives paths, powers and wilds a single-card
		/// table. Items, brands and players never get one.
		/// </summary>
		private static bool IsValidIndividualCard(CardData card)
		{
			if (card.Hide)
			{
				return false;
			}
			switch (card.type)
			{
			case CardType.Item:
			case CardType.Brand:
			case CardType.Player:
				return false;
			case CardType.Creature:
			case CardType.Spell:
			case CardType.LaneEnchantment:
			case CardType.Artifact:
			case CardType.Path:
			case CardType.Power:
			case CardType.Wild:
				return true;
			default:
				XDebug.LogError("Unhandled card type {0} in loot table generation.", card.type);
				return false;
			}
		}

		private void PostProcess()
		{
			// The result of Verify is ignored here, so processing goes on either way.
			XDebug.Verify(this.CoreBoosterTable != GUID.Invalid, "LootTableDb: Invalid GUID for CoreBoosterTable");
			// Keyed by set, rarity and prestige, so each combination shares one table. For
			// example, every visible non-prestige Core common creature or spell lands in the same
			// table.
			Dictionary<STuple<CardSet, CardRarity, bool>, LootTable> dictionary = new Dictionary<STuple<CardSet, CardRarity, bool>, LootTable>();
			foreach (CardData cardData in MTSingleton<CardDatabase>.Instance.byguid.Values)
			{
				if (LootTableDatabase.ShouldIncludeCardInSetAndRarityLootTables(cardData))
				{
					STuple<CardSet, CardRarity, bool> key = STuple.Create<CardSet, CardRarity, bool>(cardData.set, cardData.rarity, cardData.IsVanity);
					LootTable lootTable;
					if (!dictionary.TryGetValue(key, out lootTable))
					{
						// Epic cards get a UniqueCardLootTable; every other rarity gets a
						// StandardLootTable.
						lootTable = ((cardData.rarity != CardRarity.Epic) ? new StandardLootTable() : new UniqueCardLootTable());
						lootTable.Guid = LootTableDatabase.CardSetRarityPrestigeToGuid(cardData.set, cardData.rarity, cardData.IsVanity);
						lootTable.Name = LootTableDatabase.CardSetRarityPrestigeToName(cardData.set, cardData.rarity, cardData.IsVanity);
						lootTable.PickOneEntries = new List<LootTableEntry>();
						dictionary.Add(key, lootTable);
						// Dictionary.Add throws if this GUID is already in ByGuid, and that
						// includes tables loaded from the JSON file.
						this.ByGuid.Add(lootTable.Guid, lootTable);
					}
					// Each card is added as exactly one copy, weighted by its BoosterWeight.
					LootTableEntry item = new LootTableEntry
					{
						Guid = cardData.guid,
						QuantityMin = 1,
						QuantityMax = 1,
						Weight = cardData.BoosterWeight
					};
					lootTable.PickOneEntries.Add(item);
				}
				if (LootTableDatabase.IsValidIndividualCard(cardData))
				{
					StandardLootTable standardLootTable = new StandardLootTable();
					// The single-card table's key is the card GUID value with its bytes swapped by
					// BitMath.SwapBytes. It is also inserted with Add, so it must not match an
					// existing key.
					standardLootTable.Guid = new GUID(BitMath.SwapBytes(cardData.guid.value));
					standardLootTable.Name = (cardData.IsVanity ? ("PrestigeCardSingle" + cardData.name) : ("CardSingle" + cardData.name));
					// The one entry goes in PickAllEntries, not PickOneEntries.
					standardLootTable.PickAllEntries = new List<LootTableEntry>();
					LootTableEntry singleCardEntry = new LootTableEntry
					{
						Guid = cardData.guid,
						QuantityMin = 1,
						QuantityMax = 1,
						Weight = 1
					};
					standardLootTable.PickAllEntries.Add(singleCardEntry);
					this.ByGuid.Add(standardLootTable.Guid, standardLootTable);
				}
			}
			// Every table, loaded or generated, is post-processed here, after all generated
			// set/rarity entries exist.
			foreach (LootTable table in this.ByGuid.Values)
			{
				table.PostProcess();
			}
			// These three tables are not generated above, so they must come from the JSON file. If
			// any one is missing, the whole relic step is skipped.
			LootTable relicTable = this.Get(LootTableDatabase.RandomUnownedRelicTable);
			LootTable pathTable = this.Get(LootTableDatabase.RandomUnownedPathTable);
			LootTable powerTable = this.Get(LootTableDatabase.RandomUnownedPowerTable);
			if (XDebug.Verify(relicTable != null && pathTable != null && powerTable != null, default(ParamGuard)))
			{
				// Each non-default relic goes into the relic table and then, by card type, into
				// the path or the power table. The same entry object is shared by both lists.
				foreach (GUID guid in MTSingleton<CardDatabase>.Instance.Relics.ByCardGuid.Keys)
				{
					if (!MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(guid))
					{
						LootTableEntry relicEntry = new LootTableEntry
						{
							Guid = guid,
							QuantityMin = 1,
							QuantityMax = 1,
							Weight = 1
						};
						relicTable.PickOneEntries.Add(relicEntry);
						CardData relicData = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "");
						if (XDebug.Verify(relicData != null, default(ParamGuard)))
						{
							if (relicData.type == CardType.Path)
							{
								pathTable.PickOneEntries.Add(relicEntry);
							}
							else if (XDebug.Verify(relicData.type == CardType.Power, default(ParamGuard)))
							{
								powerTable.PickOneEntries.Add(relicEntry);
							}
						}
					}
				}
				// These three already ran PostProcess in the loop above. They run it again now
				// that relic entries have been added.
				relicTable.PostProcess();
				pathTable.PostProcess();
				powerTable.PostProcess();
			}
		}

		/// <summary>
		/// Packs the key into bits above the base GUID: prestige in bit 0, rarity in bits 1-4, set
		/// above that. For example, set 2, rarity 3 and prestige true give
		/// ((2&lt;&lt;4)|3)&lt;&lt;1|1 = 71, so the GUID is base+71.
		/// </summary>
		private static GUID CardSetRarityPrestigeToGuid(CardSet set, CardRarity rarity, bool prestige)
		{
			return new GUID(((ulong)((((long)set << 4) | (long)rarity) << 1) | (prestige ? 1ul : 0ul)) + (ulong)Item.CardSetRarityBase);
		}

		private static string CardSetRarityPrestigeToName(CardSet set, CardRarity rarity, bool prestige)
		{
			// Joins the enum names, so set Core, rarity Common and prestige true give
			// CoreCommonPrestige.
			return string.Format("{0}{1}{2}", set, rarity, prestige ? "Prestige" : string.Empty);
		}

		/// <summary>
		/// Reverses CardSetRarityPrestigeToGuid. The outputs default to Core, Common and not
		/// prestige. It returns false for GUIDs outside base to base+999, or for ones that decode
		/// to undefined enum values. For example, offset 71: bit 0 sets prestige, 71&gt;&gt;1 = 35,
		/// 35&amp;15 = 3 is the rarity and 35&gt;&gt;4 = 2 is the set.
		/// </summary>
		public static bool BoosterItemGuidToCardSetRarity(GUID guid, out CardSet set, out CardRarity rarity, out bool prestige)
		{
			set = CardSet.Core;
			rarity = CardRarity.Common;
			prestige = false;
			if (!XDebug.Verify(guid.value >= Item.CardSetRarityBase.value, default(ParamGuard)) || !XDebug.Verify(guid.value < Item.CardSetRarityBase.value + 1000ul, default(ParamGuard)))
			{
				return false;
			}
			ulong packedBits = guid.value - Item.CardSetRarityBase.value;
			prestige = ((packedBits & 1UL) != 0UL);
			packedBits >>= 1;
			rarity = (CardRarity)(packedBits & 15UL);
			packedBits >>= 4;
			set = (CardSet)(packedBits & 255UL);
			return XDebug.Verify(Enum.IsDefined(typeof(CardSet), set), default(ParamGuard)) && XDebug.Verify(Enum.IsDefined(typeof(CardRarity), rarity), default(ParamGuard));
		}

		/// <summary>
		/// Returns null when no table has that GUID.
		/// </summary>
		public LootTable Get(GUID guid)
		{
			LootTable result;
			this.ByGuid.TryGetValue(guid, out result);
			return result;
		}

		/// <summary>
		/// Returns the card GUIDs of one opened pack, or null on any failure, with lootTableName
		/// set on the paths shown. Only booster item GUIDs are given a table.
		/// </summary>
		public static List<GUID> OpenPack(IServerSettings serverSettings, IPlayerData playerData, DBID itemDbid, GUID itemGuid, out string lootTableName, int karma = 0, IRng rng = null)
		{
			if (rng == null)
			{
				// If no RNG is passed, one is seeded from the item's DBID value cast to uint. The
				// special-pack roll and every per-card roll below share this RNG.
				rng = new Rng((uint)itemDbid.value);
			}
			LootTable lootTable = null;
			if (Item.IsBooster(itemGuid))
			{
				lootTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.CoreBoosterTable);
				// The special table is tried only when it is configured, settings exist,
				// SpecialBoosterChance is at least 100 and GenerateInt returns 0. If the special
				// table is missing, the core table is kept.
				if (MTSingleton<LootTableDatabase>.Instance.CoreBoosterTableSpecial != GUID.Invalid && serverSettings != null && serverSettings.SpecialBoosterChance >= 100 && rng.GenerateInt(serverSettings.SpecialBoosterChance) == 0)
				{
					XDebug.Log(string.Format("Opened a special pack! AccountId={0}; Name={1};", (playerData != null) ? new DBID?(playerData.AccountId) : null, (playerData != null) ? playerData.Name : null), default(ParamGuard));
					LootTable specialTable = MTSingleton<LootTableDatabase>.Instance.Get(MTSingleton<LootTableDatabase>.Instance.CoreBoosterTableSpecial);
					if (specialTable != null)
					{
						lootTable = specialTable;
					}
				}
			}
			// Non-booster items and a missing core table end here, with the name "none".
			if (!XDebug.Verify(lootTable != null, default(ParamGuard)))
			{
				XDebug.LogError("Failed to get loot table for item Dbid:{0:x}", itemDbid);
				lootTableName = "none";
				return null;
			}
			lootTableName = lootTable.Name;
			List<GUID> list = new List<GUID>();
			int[] vanityCardBoosterChance = serverSettings.VanityCardBoosterChance;
			int[] wildCardBoosterChance = serverSettings.WildCardBoosterChance;
			List<Item> generatedItems = new List<Item>();
			// A new HashSet is passed as validateUnique, so it starts empty for each pack.
			if (!XDebug.Verify(lootTable.GenerateItems(generatedItems, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success, default(ParamGuard)))
			{
				return null;
			}
			foreach (Item item in generatedItems)
			{
				CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(item.ItemTypeGuid, "");
				// One unknown card, or a quantity other than one, discards the whole pack by
				// returning null.
				if (!XDebug.Verify(cardData != null, default(ParamGuard)))
				{
					XDebug.LogWarning("Opening pack Dbid:{0:x} generated unknown card guid:{1:x}", itemDbid, item.ItemTypeGuid);
					return null;
				}
				if (!XDebug.Verify(item.Quantity == 1, default(ParamGuard)))
				{
					XDebug.LogError("Opening pack Dbid:{0:x} generated unknown card guid:{1:x} with invalid quantity:{2}", itemDbid, item.ItemTypeGuid, item.Quantity);
					return null;
				}
				// The chance array is indexed by rarity. A value below 10 turns off the prestige
				// swap; otherwise the swap happens when GenerateInt returns 0.
				if (vanityCardBoosterChance != null && vanityCardBoosterChance[(int)cardData.rarity] >= 10)
				{
					int vanityChance = vanityCardBoosterChance[(int)cardData.rarity];
					if (rng.GenerateInt(vanityChance) == 0)
					{
						GUID cardDataVariant = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(cardData.guid, cardData.set, true);
						if (cardDataVariant != GUID.Invalid)
						{
							CardData variantData = MTSingleton<CardDatabase>.Instance.GetCardData(cardDataVariant, "");
							if (XDebug.Verify(variantData != null, default(ParamGuard)))
							{
								// The item is changed in place and cardData follows it, so the
								// wild-card check below sees the variant's data.
								item.ItemTypeGuid = cardDataVariant;
								cardData = variantData;
							}
						}
					}
				}
				// The wild-card swap skips vanity cards and cards whose burn is Clear, and needs a
				// chance of at least 40 for that rarity.
				if (!cardData.IsVanity && cardData.burn != ManaType.Clear && wildCardBoosterChance != null && wildCardBoosterChance[(int)cardData.rarity] >= 40)
				{
					int wildCardChance = wildCardBoosterChance[(int)cardData.rarity];
					if (rng.GenerateInt(wildCardChance) == 0)
					{
						GUID wildCard = MTSingleton<CardDatabase>.Instance.GetWildCard(cardData.set, cardData.rarity, cardData.burn);
						if (wildCard != GUID.Invalid)
						{
							CardData wildCardData = MTSingleton<CardDatabase>.Instance.GetCardData(wildCard, "");
							if (XDebug.Verify(wildCardData != null, default(ParamGuard)))
							{
								item.ItemTypeGuid = wildCard;
								cardData = wildCardData;
							}
						}
					}
				}
				// Adds one GUID per generated item, in the order they were generated.
				list.Add(item.ItemTypeGuid);
			}
			return list;
		}

		/// <summary>
		/// Holds the tables read from the file plus those PostProcess generates. Generated keys
		/// must not repeat any loaded key.
		/// </summary>
		public readonly Dictionary<GUID, LootTable> ByGuid = new Dictionary<GUID, LootTable>();

		public List<GUID> DailyRewardsTable = new List<GUID>();

		/// <summary>
		/// These fixed table GUIDs are looked up in ByGuid. They are marked NonSerialized and
		/// OmitFromChecksum, so they are not part of the loaded data.
		/// </summary>
		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomPortraitTable = GUID.ParseHex("0x7da2fe8b02d61da");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedPortraitTable = GUID.ParseHex("0x007d5fd6946f86f3");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomCardbackTable = GUID.ParseHex("0x007ad328e3e4cd02");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedCardbackTable = GUID.ParseHex("0x07248662cf4759d0");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomEmoteTable = GUID.ParseHex("0x0e171c36fad3941d");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedEmoteTable = GUID.ParseHex("0x07d0ed07d11f9dd6");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedIxEmoteTable = GUID.ParseHex("0x002c8b4d4079cd33");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedRelicTable = GUID.ParseHex("0x0b7869d086700d37");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedPathTable = GUID.ParseHex("0x08873c9ad71b51de");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedPowerTable = GUID.ParseHex("0x07597b2a67a41c2b");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomPortraitFlairTable = GUID.ParseHex("0x0ca591dfd3e6ab09");

		[NonSerialized]
		[OmitFromChecksum]
		public static GUID RandomUnownedPortraitFlairTable = GUID.ParseHex("0x02159350641723fb");

		[OmitFromChecksum]
		public const string Filename = "LootTableDb";

		/// <summary>
		/// The table OpenPack uses for every booster; PostProcess verifies that it is set.
		/// </summary>
		public GUID CoreBoosterTable;

		/// <summary>
		/// Left as GUID.Invalid, it turns special packs off.
		/// </summary>
		public GUID CoreBoosterTableSpecial;
	}

}
