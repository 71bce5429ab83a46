/*
 * Turns loot table entries into Items appended to a caller's list. StandardLootTable grants every
 * in-date PickAllEntries entry, then draws one weighted PickOneEntries entry. Each entry resolves
 * as currency, booster, card, portrait, cardback or emote, and otherwise as a nested table that
 * runs recursively. A validateUnique set passed through all calls rejects repeats with NotUnique,
 * which makes the pick-one loop redraw without that entry. The other tables either filter what the
 * standard table produced against the player's unlocks, or pick only among entries the player
 * lacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class StandardLootTable : LootTable {
		/// <summary>
		/// Built by PostProcess and read by GenerateItems whenever PickOneEntries is set, so
		/// PostProcess must run first. On a retry, removals are made on a new Picker built from
		/// this one, not on this field.
		/// </summary>
		protected Picker<LootTableEntry>	picker;
		// Shared by nested calls on this thread so cycles through sub-tables are detected.
		[ThreadStatic] private static HashSet<GUID>	activeRecursionGuard;

		/// <summary>
		/// With no pick-one entries the result is Success after the pick-all pass; otherwise it is
		/// the result of the single accepted draw.
		/// </summary>
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null) {
			DateTime							currentTimeUtc = GlobalSingleton<ClientController>.Instance.ServerTimeUtc;
			// The outermost call creates the guard and owns it; nested calls through sub-tables
			// reuse it, so the Add in internalGenerateItems sees every table already on the
			// current chain.
			HashSet<GUID>						recursionGuard = activeRecursionGuard ?? new HashSet<GUID>();
			bool								ownsRecursionGuard = activeRecursionGuard == null;
			activeRecursionGuard = recursionGuard;

			// For a sub-table, the caller has already added this same GUID, so this Add changes
			// nothing and the caller's finally removes it.
			recursionGuard.Add(Guid);
			try {

			if (PickAllEntries != null) {
				for (int i = 0;  i < PickAllEntries.Count; i++) {
					LootTableEntry				entry = PickAllEntries[i];
					// DateBegin at MinValue or DateEnd at MaxValue means that side is open;
					// otherwise the entry is skipped outside [DateBegin, DateEnd] in server time.
					if (entry.DateBegin != DateTime.MinValue && entry.DateBegin > currentTimeUtc) {
						continue;
					}
					if (entry.DateEnd != DateTime.MaxValue && entry.DateEnd < currentTimeUtc) {
						continue;
					}
					var					res = internalGenerateItems(generatedItems, serverSettings, playerData, rng, entry, recursionGuard, validateUnique);
					// A pick-all entry's result is only checked with Verify; NotUnique or an error
					// here neither stops the loop nor changes the returned result.
					XDebug.Verify(res == LootTableResult.Success);
				}
			}
			if (PickOneEntries != null) {
				Picker<LootTableEntry>	pickOneEntries = this.picker;
				// Starts with Pick on the shared picker; after the first NotUnique it switches to
				// PickAndRemove on a separate picker that lacks the failed entry, and returns
				// NotUnique once that picker's Count reaches 0.
				Func<IRng, LootTableEntry> pickNFunc = pickOneEntries.Pick;
				// Caps the redraws so repeated NotUnique results cannot loop forever; reaching the
				// cap is reported as InternalError.
				const int MaxLoopIterations = 10000;
				for (int i = 0; i < MaxLoopIterations; i++) {
					LootTableEntry			entry = pickNFunc(rng);
					if (!XDebug.Verify(entry != null)) {
						return LootTableResult.InternalError;
					}
					var						internalResult = internalGenerateItems(generatedItems, serverSettings, playerData, rng, entry, recursionGuard, validateUnique);
					switch (internalResult) {
						case LootTableResult.Success: {
							return internalResult;
						}
						case LootTableResult.NotUnique: {
							// Only on the first NotUnique: a new Picker is built from the shared
							// one and the failed entry is removed from the new one, leaving picker
							// itself for later calls on this table.
							if (pickOneEntries == picker) {
								pickOneEntries		= new Picker<LootTableEntry>(picker);
								pickOneEntries.Remove(entry);
								pickNFunc = pickOneEntries.PickAndRemove;
							}
							if (pickOneEntries.Count == 0) {
								return LootTableResult.NotUnique;
							}
							break;
						}
						case LootTableResult.InternalError: {
							return internalResult;
						}
						default: {
							XDebug.LogWarning("Unhandled loot table result: {0}", internalResult);
							return LootTableResult.InternalError;
						}
					}
				}
				XDebug.LogWarning("loot table pick one {0}[{1}] loop max reached", Name, Guid);
				return LootTableResult.InternalError;
			}
			return LootTableResult.Success;
			} finally {
				if (ownsRecursionGuard) {
					activeRecursionGuard = null;
				}
			}
		}

		/// <summary>
		/// Checks the entry GUID, in order, against currencies, boosters, and the card, portrait,
		/// cardback and emote databases, and finally treats it as a loot table; the first match
		/// wins. Quantity is rolled once from QuantityMin and QuantityMax. It becomes the stack
		/// size for currencies and cards, the item count for boosters and the run count for
		/// sub-tables. Portraits, cardbacks and emotes get quantity 1.
		/// </summary>
		private LootTableResult internalGenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, LootTableEntry entry, HashSet<GUID> recursionGuard, HashSet<GUID> validateUnique) {
			int quantity = rng.GenerateInt(entry.QuantityMin, entry.QuantityMax);
			// Experience and Maat are not in this list, so they go on to the later checks.
			if (entry.Guid == Item.Gold || entry.Guid == Item.Essence || entry.Guid == Item.Premium || entry.Guid == Item.Karma2) {
				// One stacked item of the rolled quantity, which may be 0.
				Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
				XDebug.Verify(quantity >= 0);
				item.Quantity = quantity;
				generatedItems.Add(item);
			} else if (Item.IsBooster(entry.Guid)) {
				XDebug.Verify(quantity >= 0);
				// Each booster is its own item of quantity 1: a roll of 3 adds three items and a
				// roll of 0 adds none.
				for (int j = 0; j < quantity; j++) {
					Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
					item.Quantity = 1;
					generatedItems.Add(item);
				}
			} else if (MTSingleton<CardDatabase>.Instance.byguid.TryGetValue(entry.Guid, out var card)) {
				// Add both checks and records: a GUID already in the set returns NotUnique with no
				// item added; otherwise it stays recorded unless a sub-table cleanup below removes
				// it.
				if (validateUnique != null && !validateUnique.Add(entry.Guid)) {
					return LootTableResult.NotUnique;
				}
				Item item = new Item(DBID.Generate(DBID.Class.Card), entry.Guid);
				XDebug.Verify(quantity >= 0);
				item.Quantity = quantity;
				generatedItems.Add(item);
			} else if (MTSingleton<WorldDatabase>.Instance.playerportraitdb.ByGuid.TryGetValue(entry.Guid, out var portrait)) {
				if (validateUnique != null && !validateUnique.Add(entry.Guid)) {
					return LootTableResult.NotUnique;
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
				item.Quantity = 1;
				generatedItems.Add(item);
			} else if (MTSingleton<WorldDatabase>.Instance.cardbackdb.ByGuid.ContainsKey(entry.Guid)) {
				if (validateUnique != null && !validateUnique.Add(entry.Guid)) {
					return LootTableResult.NotUnique;
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
				item.Quantity = 1;
				generatedItems.Add(item);
			} else if (MTSingleton<WorldDatabase>.Instance.emotesdb.ByGuid.ContainsKey(entry.Guid)) {
				if (validateUnique != null && !validateUnique.Add(entry.Guid)) {
					return LootTableResult.NotUnique;
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), entry.Guid);
				item.Quantity = 1;
				generatedItems.Add(item);
			} else {
				// Anything else is looked up as a sub-table; an unknown GUID adds nothing and
				// still returns Success.
				LootTable table = MTSingleton<LootTableDatabase>.Instance.Get(entry.Guid);
				if (table != null) {
					// Add fails when the table is already on the current chain, which is a cycle;
					// Verify reports it, and the entry is skipped with Success.
					if (XDebug.Verify(recursionGuard.Add(table.Guid))) {
						int generatedItemsCountBefore = generatedItems.Count;
						// a little insanity to clean up here. It is too hard to make the unique code
						// play nice throughout the depth of the table recursion.
						Action cleanupFailedAttempt = delegate {
							// Undoes everything added since generatedItemsCountBefore. Example:
							// the list held 2 items and the runs added 3, so the types at indices
							// 2 to 4 are removed from validateUnique and those three items are cut
							// from the list.
							if (validateUnique != null) {
								for (int cleanupCount = generatedItemsCountBefore;
									cleanupCount < generatedItems.Count;
									cleanupCount++) {
									validateUnique.Remove(generatedItems[cleanupCount].ItemTypeGuid);
								}
							}
							generatedItems.RemoveRange(generatedItemsCountBefore, generatedItems.Count-generatedItemsCountBefore);
						};

						// Runs the sub-table quantity times. For example, a roll of 3 runs it
						// three times, and one NotUnique undoes all three runs. The guard entry
						// is removed on every exit, as the guard is shared with other branches.
						try {
						for (int j = 0, itemCount = 0; j < quantity; j++) {
							// Every run shares the same list and set, so items from earlier runs
							// count toward uniqueness in later ones.
							LootTableResult	subResult = table.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
							switch (subResult) {
								case LootTableResult.Success: {
									itemCount++;
									break;
								}
								case LootTableResult.NotUnique: {
									cleanupFailedAttempt();
									return subResult;
								}
								case LootTableResult.InternalError: {
									return subResult;
								}
								default: {
									XDebug.LogWarning("Unhandled loot table result: {0}", subResult);
									return LootTableResult.InternalError;
								}
							}
						}
						} finally {
							recursionGuard.Remove(table.Guid);
						}
					}
				}
			}
			return LootTableResult.Success;
		}

		/// <summary>
		/// Weights come from each entry's Weight; with no PickOneEntries the picker stays null, and
		/// GenerateItems does not read it in that case.
		/// </summary>
		public override void PostProcess () {
			if (PickOneEntries != null) {
				picker = new Picker<LootTableEntry>(entry => entry.Weight);
				picker.AddRange(PickOneEntries);
			}
		}
	}

	// Prefers cards the player does not already have in the collection.
	public sealed class UniqueCardLootTable : LootTable {
		/// <summary>
		/// Narrows PickOneEntries to cards the player owns in neither form and that are not yet in
		/// validateUnique, then picks one by weight; if none qualify, it picks from all entries.
		/// The chosen GUID must exist in the card database or the result is InternalError.
		/// PickAllEntries and entry quantities are not used, and the item gets the constructor's
		/// quantity of 1.
		/// </summary>
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null)
		{
			bool IsUnique(LootTableEntry lootTableEntry)
			{
				// Without player data or a collection no entry counts as unique, so the fallback
				// to all entries applies.
				if (playerData == null || playerData.Collection == null) { return false; }

				var hasCard = playerData.Collection.GetCardCount(lootTableEntry.Guid) != 0;

				if (!hasCard)
				{
					// Also counts the GUID that GetCardDataVariant returns for this card, so
					// owning either one rules the entry out.
					var other = MTSingleton<CardDatabase>.Instance.GetCardDataVariant(lootTableEntry.Guid, true);
					if (other != lootTableEntry.Guid)
					{
						hasCard |= playerData.Collection.GetCardCount(other) != 0;
					}

				}

				return hasCard == false
					&& (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
			}

			// Where is deferred, so IsUnique is evaluated again by Any and again by AddRange.
			var validEntries = PickOneEntries.Where(IsUnique);
			if (!validEntries.Any())
			{
				// Use default below when none of the cards are unique.
				validEntries = PickOneEntries;
			}

			var picker = new Picker<LootTableEntry>(GetWeight);
			picker.AddRange(validEntries);
			LootTableEntry pickedItem = picker.Pick(rng);

			if (!XDebug.Verify(pickedItem != null && MTSingleton<CardDatabase>.Instance.byguid.TryGetValue(pickedItem.Guid, out var card)))
			{
				return LootTableResult.InternalError;
			}

			// Records the pick so later tables in the same generation treat it as taken; a
			// fallback pick may already be in the set, and Add then leaves the set unchanged.
			if (validateUnique != null)
			{
				validateUnique.Add(pickedItem.Guid);
			}

			Item item = new Item(DBID.Generate(DBID.Class.Card), pickedItem.Guid);
			generatedItems.Add(item);
			return LootTableResult.Success;
		}

		private static int GetWeight (LootTableEntry entry) {
			return entry.Weight;
		}
	}

	// Like the standard table, but drops portraits the player has already unlocked.
	public class PortraitLootTable : StandardLootTable {
		/// <summary>
		/// Runs the standard generation, then, on Success only, removes every item whose type is an
		/// unlocked portrait. The scan covers the whole list, including items the caller added
		/// before this call, and removed items stay recorded in validateUnique.
		/// </summary>
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null) {
			var result = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
			if (result == LootTableResult.Success) {
				// The index advances only when nothing is removed, so the item that shifts into
				// slot i is checked next.
				for (var i = 0; i < generatedItems.Count; ) {
					if (playerData.UnlockedPlayerPortraits.Contains(generatedItems[i].ItemTypeGuid)) {
						generatedItems.RemoveAt(i);
					}
					else {
						i++;
					}
				}
			}
			return result;
		}
	}

	// Picks one portrait among those the player has not unlocked yet.
	public sealed class UnownedPortraitLootTable : LootTable {
		/// <summary>
		/// Picks by weight among entries whose portrait the player has not unlocked and that
		/// validateUnique does not hold, records the pick and adds it with quantity 1. If no entry
		/// qualifies, nothing is added and the result is still Success.
		/// </summary>
		public override LootTableResult GenerateItems (List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null) {

			bool IsUnique(LootTableEntry lootTableEntry) {
				return playerData.UnlockedPlayerPortraits.Contains(lootTableEntry.Guid) == false
					&& (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
			}

			var validEntries = PickOneEntries.Where(IsUnique);
			if (validEntries.Any()) {
				var picker = new Picker<LootTableEntry>(GetWeight);
				picker.AddRange(validEntries);
				LootTableEntry pickedItem = picker.Pick(rng);
				if (validateUnique != null) {
					validateUnique.Add(pickedItem.Guid);
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), pickedItem.Guid);
				generatedItems.Add(item);
			}
			return LootTableResult.Success;
		}

		private static int GetWeight (LootTableEntry entry) {
			return entry.Weight;
		}
	}

	// Like the standard table, but drops cardbacks the player has already unlocked.
	public sealed class CardbackLootTable : StandardLootTable {
		/// <summary>
		/// Same filtering as PortraitLootTable, but against UnlockedCardbacks.
		/// </summary>
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null) {
			var result = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
			if (result == LootTableResult.Success) {
				for (var i = 0; i < generatedItems.Count;) {
					if (playerData.UnlockedCardbacks.Contains(generatedItems[i].ItemTypeGuid)) {
						generatedItems.RemoveAt(i);
					} else {
						i++;
					}
				}
			}
			return result;
		}
	}

	// Picks one cardback among those the player has not unlocked yet.
	public sealed class UnownedCardbackLootTable : LootTable {
		/// <summary>
		/// Same as UnownedPortraitLootTable, but against UnlockedCardbacks: no candidate means no
		/// item and still Success.
		/// </summary>
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null) {

			bool IsUnique(LootTableEntry lootTableEntry) {
				return playerData.UnlockedCardbacks.Contains(lootTableEntry.Guid) == false
					&& (validateUnique == null || !validateUnique.Contains(lootTableEntry.Guid));
			}

			var validEntries = PickOneEntries.Where(IsUnique);
			if (validEntries.Any()) {
				var picker = new Picker<LootTableEntry>(GetWeight);
				picker.AddRange(validEntries);
				LootTableEntry pickedItem = picker.Pick(rng);
				if (validateUnique != null) {
					validateUnique.Add(pickedItem.Guid);
				}
				Item item = new Item(DBID.Generate(DBID.Class.Other), pickedItem.Guid);
				generatedItems.Add(item);
			}
			return LootTableResult.Success;
		}

		private static int GetWeight(LootTableEntry entry) {
			return entry.Weight;
		}
	}

	// Like the standard table, but drops portrait flairs the player already owns.
	public sealed class PortraitFlairLootTable : StandardLootTable {
		/// <summary>
		/// On Success, removes items whose type is in the inventory's PortraitFlairs. A null
		/// inventory fails Verify and a null PortraitFlairs skips the filter; in both cases every
		/// item is kept.
		/// </summary>
		public override LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null) {
			var result = base.GenerateItems(generatedItems, serverSettings, playerData, rng, validateUnique);
			if (result == LootTableResult.Success) {
				var inventory = playerData.Inventory;
				if (XDebug.Verify(inventory != null) && inventory.PortraitFlairs != null) { // in tests, inventory is mocked up
					for (var i = 0; i < generatedItems.Count;) { // uses index mutation
						if (inventory.PortraitFlairs.Contains(generatedItems[i].ItemTypeGuid)) {
							generatedItems.RemoveAt(i);
						} else {
							i++;
						}
					}
				}
			}
			return result;
		}
	}
}
