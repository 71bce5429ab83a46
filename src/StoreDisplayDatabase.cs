/*
 * Store display entries are loaded from the "StoreDisplay" JSON resource, and each one is linked
 * to its SKU through ItemLinkGuid. The data is then checksummed, logged and backed up. PostProcess
 * reads MTSingleton<StoreSkuDatabase>.Instance, so the SKU database must already be loaded.
 * GetByName finds entries by exact name.
 */
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Util;

using System;

namespace BrisaTec.Ccg
{
	public class StoreDisplayData
	{
		public string Name;
		public GUID ItemLinkGuid;
		public string ProductDescription;
		public string ProductArt;
		public string ProductArtHighlight;
		public string DisplayName;
		public string ProductPrefab;
		public List<Currency> CurrencyFilter;

		/// <summary>
		/// This is set by PostProcess from the SKU database, not read from JSON. It stays null when
		/// ItemLinkGuid is GUID.Invalid or the GUID is not found.
		/// </summary>
		[NonSerialized] public StoreSkuData ItemLink;

		public string ExtraText;
		public string DisplayPrefab;
		public string InfoText;
	}

	public class StoreDisplayDatabase : MTSingleton<StoreDisplayDatabase>, ISingleton
	{
		[OmitFromChecksum] private const string filename = "StoreDisplay";
		[OmitFromChecksum] public UInt32 checksum;
		public List<StoreDisplayData> Entries = new List<StoreDisplayData>();

		//database management
		public ISingleton Init()
		{
			return LoadFromResource();
		}

		public static StoreDisplayDatabase LoadFromResource()
		{
			StoreDisplayDatabase output = Json.FromJsonResouceFile<StoreDisplayDatabase>(filename, true,
				Json.OptionFlags.PerformVersioning);

			setPendingInstance(output);
			output.PostProcess();

			return output;
		}

		private void PostProcess()
		{
			foreach (StoreDisplayData displayItem in Entries)
			{
				if (displayItem.ItemLinkGuid != GUID.Invalid &&
				    !MTSingleton<StoreSkuDatabase>.Instance.ByGuid.TryGetValue(displayItem.ItemLinkGuid,
					    out displayItem.ItemLink))
					XDebug.Verify(false, $"Failed to find store sku {displayItem.ItemLinkGuid} for store display entry: {displayItem.Name}");
			}

			// The checksum is taken after linking, and the same value is logged and passed to the
			// backup.
			checksum = CRC32.AddObject(this);
			
			XDebug.Log("StoreDisplayDatabase count: {0}   crc: {1:x}", Entries.Count, checksum);
			GameDatabase.Backup(this, filename, checksum);
		}

		public StoreDisplayData GetByName(string key)
		{
			// This is a linear scan that returns the first entry whose name matches exactly, or
			// null if none does.
			return Entries.FirstOrDefault(ii => ii.Name == key);
		}
	}
}
