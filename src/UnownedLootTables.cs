/*
 * Loot tables that grant one item the player lacks, plus the entry record they choose from. The
 * portrait-flair, emote and relic variants keep only PickOneEntries that the player does not own
 * and that are not in validateUnique. They pick one of those by weight with the supplied RNG,
 * record its GUID in validateUnique and add it as a new Item. With no candidates they add nothing
 * and still return Success. EmoteLootTable instead runs standard generation and then drops any
 * emotes the player already owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;
namespace BrisaTec.Ccg
{
	public class UnownedPortraitFlairLootTable : LootTable
	{
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
		{
			// Without playerData or an inventory no entry qualifies, so nothing is added. A null
			// PortraitFlairs set counts as owning none.
			Func<LootTableEntry, bool> predicate = (LootTableEntry lootTableEntry) => playerData != null && playerData.Inventory != null && ((playerData.Inventory.PortraitFlairs == null || !playerData.Inventory.PortraitFlairs.Contains(lootTableEntry.Guid)) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));
			// candidates is lazy, so Any and AddRange each run the predicate over every entry.
			IEnumerable<LootTableEntry> candidates = PickOneEntries.Where(predicate);
			if (candidates.Any())
			{
				Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
				picker.AddRange(candidates);
				LootTableEntry lootTableEntry = picker.Pick(rng);
				if (validateUnique != null)
				{
					// Recording the pick lets later tables that receive the same set skip it.
					validateUnique.Add(lootTableEntry.Guid);
				}
				// Each item gets a newly generated DBID in the Other class.
				Item item = new Item(DBID.Generate(DBID.Class.Other), lootTableEntry.Guid);
				generatedItems.Add(item);
			}
			return LootTableResult.Success;
		}
		private static int GetWeight(LootTableEntry entry)
		{
			return entry.Weight;
		}
	}
	public class EmoteLootTable : StandardLootTable
	{
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
		{
			LootTableResult lootTableResult = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
			if (lootTableResult == LootTableResult.Success)
			{
				Inventory inventory = playerData.Inventory;
				if (XDebug.Verify(inventory != null) && inventory.Emotes != null)
				{
					// The index moves on only when nothing is removed, because RemoveAt shifts the
					// next item into the current slot. For example, owned items at positions 0 and
					// 1 are both removed while the index stays at 0.
					int index = 0;
					HashSet<GUID> emotes = inventory.Emotes;
					while (index < generatedItems.Count)
					{
						if (emotes.Contains(generatedItems[index].ItemTypeGuid))
						{
							generatedItems.RemoveAt(index);
						}
						else
						{
							index++;
						}
					}
				}
			}
			return lootTableResult;
		}
	}
	public class UnownedEmoteLootTable : LootTable
	{
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
		{
			Func<LootTableEntry, bool> predicate = (LootTableEntry lootTableEntry) => playerData != null && playerData.Inventory != null && ((playerData.Inventory.Emotes == null || !playerData.Inventory.Emotes.Contains(lootTableEntry.Guid)) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid)));
			IEnumerable<LootTableEntry> candidates = PickOneEntries.Where(predicate);
			if (candidates.Any())
			{
				Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
				picker.AddRange(candidates);
				LootTableEntry lootTableEntry = picker.Pick(rng);
				if (validateUnique != null)
				{
					validateUnique.Add(lootTableEntry.Guid);
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), lootTableEntry.Guid);
				generatedItems.Add(item);
			}
			return LootTableResult.Success;
		}
		private static int GetWeight(LootTableEntry entry)
		{
			return entry.Weight;
		}
	}
	public class UnownedRelicLootTable : LootTable
	{
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
		{
			Func<LootTableEntry, bool> predicate = delegate (LootTableEntry lootTableEntry)
			{
				CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(lootTableEntry.Guid, "");
				// A relic needs known card data, must be in the current rotation and must be
				// absent from PlayerModifiers. The card lookup repeats each time candidates is
				// enumerated.
				return cardData != null && CardSetData.IsInCurrentRotation(serverSettings.GameSettings, cardData) && !playerData.PlayerModifiers.Contains(lootTableEntry.Guid) && (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
			};
			IEnumerable<LootTableEntry> candidates = PickOneEntries.Where(predicate);
			if (candidates.Any())
			{
				Picker<LootTableEntry> picker = new Picker<LootTableEntry>(GetWeight);
				picker.AddRange(candidates);
				LootTableEntry lootTableEntry = picker.Pick(rng);
				if (validateUnique != null)
				{
					validateUnique.Add(lootTableEntry.Guid);
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), lootTableEntry.Guid);
				generatedItems.Add(item);
			}
			return LootTableResult.Success;
		}
		private static int GetWeight(LootTableEntry entry)
		{
			return entry.Weight;
		}
	}
	public class LootTableEntry
	{
		public GUID Guid;
		public int QuantityMin;
		public int QuantityMax;
		public int Weight;
		/// <summary>
		/// The dates default to the full DateTime range.
		/// </summary>
		public DateTime DateBegin = DateTime.MinValue;
		public DateTime DateEnd = DateTime.MaxValue;
	}
}
