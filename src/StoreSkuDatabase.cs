/*
 * SKU definitions are loaded from the "StoreSku" JSON resource into a GUID-keyed dictionary. Each
 * SKU then parses its ActionValue into ActionValueInt, and only after that is the checksum taken
 * and the data backed up. Get looks up a SKU by GUID; when the GUID is missing it logs a warning
 * that names the caller's debugSource and returns null.
 */
using System.Collections.Generic;

using BrisaTec;
using BrisaTec.Util;

using System;

namespace BrisaTec.Ccg
{
	public class StoreSkuData
	{
		public GUID Guid;
		public string Name;

		public int PriceGold;
		public int PriceMythril;
		public int PriceEmblem;
		public decimal PriceUsd;

		public int RefundPenaltyMythril;
		public string Description;
		public int PurchaseCap;
		public TimeSpan OfferDuration;

		public StoreAction Action;
		public string ActionValue;     // Parsed based on each handler's requirements.

		[NonSerialized] public int ActionValueInt;  // Cached copy of ActionValue. Only populated if ActionValue can be parsed into an int.

		/// <summary>
		/// This is the low 32 bits of the GUID's 64-bit value, so two SKUs that differ only in the
		/// high half share a ShortId.
		/// </summary>
		public UInt32 ShortId { get { return BitMath.GetLowDword(Guid.ToUInt64()); } }

		/// <summary>
		/// A SKU counts as free only when all four prices are zero, including the USD price.
		/// </summary>
		public bool IsFree { get { return PriceGold == 0 && PriceMythril == 0 && PriceEmblem == 0 && PriceUsd == decimal.Zero; } }

		public void PostProcess()
		{
			// int.TryParse sets ActionValueInt to 0 when ActionValue is not numeric (for example,
			// an item name). The mythril handler rejects that zero.
			int.TryParse(ActionValue, out ActionValueInt);
		}

		/// <summary>
		/// Essence and any unhandled currency fail a debug verify and return a price of 0 rather
		/// than throwing.
		/// </summary>
		public int GetPrice(Currency currency)
		{
			switch(currency)
			{
				case Currency.Gold:
					return PriceGold;
				case Currency.Mythril:
					return PriceMythril;
				case Currency.Emblem:
					return PriceEmblem;
				case Currency.Essence:
					XDebug.Verify(false, "Store items don't cost essence");
					return 0;

				default:
					XDebug.Verify(false, $"Unhandled currency: {currency}");
					return 0;
			}
		}
	}

	public class StoreSkuDatabase : MTSingleton<StoreSkuDatabase>, ISingleton
	{
		[OmitFromChecksum] private const string filename = "StoreSku";
		[OmitFromChecksum] public UInt32 checksum;

		public Dictionary<GUID, StoreSkuData> ByGuid = new Dictionary<GUID, StoreSkuData>();

		//database management
		public ISingleton Init()
		{
			return LoadFromResource();
		}

		public static StoreSkuDatabase LoadFromResource()
		{
			var output = Json.FromJsonResouceFile<StoreSkuDatabase>(filename, true,
				Json.OptionFlags.PerformVersioning);

			setPendingInstance(output);
			output.PostProcess();

			return output;
		}

		public StoreSkuData Get(GUID guid, string debugSource = "")
		{
			StoreSkuData storeData;
			bool entryFound = ByGuid.TryGetValue(guid, out storeData);
			if(!entryFound)
				XDebug.LogWarning("StoreData: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);

			return storeData;
		}

		private void PostProcess()
		{
			// This runs during LoadFromResource, so ActionValueInt is only filled in for SKUs
			// loaded that way.
			foreach (StoreSkuData entry in ByGuid.Values)
			{
				entry.PostProcess();
			}
			
			checksum = CRC32.AddObject(this);
			
			XDebug.Log("StoreDatabase count: {0}   crc: {1:x}", ByGuid.Count, checksum);
			GameDatabase.Backup(this, filename, checksum);
		}
	}
}
