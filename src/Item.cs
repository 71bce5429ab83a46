/*
 * Describes an owned item as a database id, an item type GUID and a quantity, and holds the fixed
 * type GUIDs for currencies and the core booster pack. ItemLookup turns a name into one of those
 * GUIDs, and IsBooster tests membership in CardPacks, which the loot tables use to decide how a
 * rolled entry becomes items.
 */
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg {
	public class Item {
		public static readonly GUID Gold		= new GUID(1000);
		public static readonly GUID Essence		= new GUID(1010);
		public static readonly GUID Premium		= new GUID(1020);
		public static readonly GUID Experience	= new GUID(1500);
		public static readonly GUID Maat		= new GUID(1530);
		public static readonly GUID Karma2		= new GUID(1550);

		public static readonly GUID CoreBoosterPack     = new GUID(2000);

		public static readonly GUID CardSetRarityBase	= new GUID(3000);

		/// <summary>
		/// Keys need not match the field names: "Mythril" maps to Premium, and CardSetRarityBase
		/// has no key.
		/// </summary>
		public static readonly Dictionary<string, GUID> ItemLookup = new Dictionary<string, GUID>()
		{
			{ "Gold", Gold},

			{ "Experience", Experience},
			{ "Maat", Maat},
			{ "Karma2", Karma2},
			{ "Essence", Essence},
			{ "Mythril", Premium},
			{ "CoreBoosterPack", CoreBoosterPack},
		};

		public static readonly HashSet<GUID> CardPacks = new HashSet<GUID>
		{
			CoreBoosterPack
		};

		public DBID	DbId;
		public GUID ItemTypeGuid;
		public int	Quantity;

		private Item() : this(DBID.Invalid, GUID.Invalid, 0) {
		}
		/// <summary>
		/// Quantity defaults to 1 here.
		/// </summary>
		public Item(DBID dbId, GUID itemTypeGuid) : this(dbId, itemTypeGuid, 1) {
		}

		public Item(DBID dbId, GUID itemTypeGuid, int quantity) {
			DbId			= dbId;
			ItemTypeGuid	= itemTypeGuid;
			Quantity		= quantity;
		}
		public override string ToString()
		{
			return string.Format("Item({0},Ty:{1},Q:{2})", DbId, ItemTypeGuid, Quantity);
		}

		public static bool IsBooster(GUID itemGuid)
		{
			return CardPacks.Contains(itemGuid);
		}
	}
}
