/*
 * Base for loot tables: each subclass appends items to generatedItems and reports a
 * LootTableResult, and PostProcess is where a subclass builds derived state from the entry lists.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public abstract class LootTable {
		public		GUID						Guid;
		public		string						Name;
		public		List<LootTableEntry>		PickAllEntries;
		public		List<LootTableEntry>		PickOneEntries;

		public abstract LootTableResult GenerateItems(List<Item> generatedItems, IServerSettings serverSettings, IPlayerData playerData, IRng rng, HashSet<GUID> validateUnique = null);

		public virtual void PostProcess () {}
	}
}
