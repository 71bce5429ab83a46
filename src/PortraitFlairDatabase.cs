/*
 * Loads portrait flair definitions from the "PortraitFlairDb" JSON resource. PostSerialize then
 * indexes them by GUID, checksums and backs them up, and adds them to loot tables. Every flair
 * with a positive Weight gets its own entry in both the random and the random-unowned flair
 * tables. Those tables come from the LootTableDatabase singleton, so they must exist before
 * LoadFromResource runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class PortraitFlairDatabase : IEnumerable<PortraitFlairData>
	{
		public List<PortraitFlairData> Data = new List<PortraitFlairData>();
		[NonSerialized][OmitFromChecksum] const string filename = "PortraitFlairDb";
		[NonSerialized][OmitFromChecksum] public uint checksum;
		/// <summary>
		/// Stays null until PostSerialize fills it, so Get depends on that call having run.
		/// </summary>
		[NonSerialized][OmitFromChecksum] public Dictionary<GUID, PortraitFlairData> ByGuid;
		void PostSerialize()
		{
			ByGuid = new Dictionary<GUID, PortraitFlairData>();
			foreach ( PortraitFlairData data in this.Data )
			{
				// A duplicate flair GUID makes Dictionary.Add throw ArgumentException, which fails
				// the whole load.
				ByGuid.Add( data.Guid, data );
			}
			checksum = Util.CRC32.AddObject( this );
			XDebug.Log( $"{filename} count: {Data.Count}   crc: {checksum:x}" );
			WorldDatabase.Backup( filename, this, checksum );
			// Runs last, after the checksum, so the loot-table changes happen only once indexing
			// and backup have completed.
			generateRandomPortraitFlairLootTable();
		}
		public static PortraitFlairDatabase LoadFromResource(WorldDatabase wdb)
		{
			PortraitFlairDatabase db = Util.Json.FromJsonResouceFile<PortraitFlairDatabase>( filename, throwIfMissing:true, optionFlags:Util.Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}
		#region IEnumerable<PortraitFlairData> Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.Data.GetEnumerator();
		}

		public IEnumerator<PortraitFlairData> GetEnumerator()
		{
			return this.Data.GetEnumerator();
		}

		#endregion IEnumerable<PortraitFlairData> Members
		public PortraitFlairData Get( GUID guid ){ PortraitFlairData ai; ByGuid.TryGetValue(guid, out ai); return ai; }
		private void generateRandomPortraitFlairLootTable()
		{
			LootTable randomFlairLootTable = MTSingleton<LootTableDatabase>.Instance.Get( LootTableDatabase.RandomPortraitFlairTable );
			LootTable randomUnownedFlairLootTable = MTSingleton<LootTableDatabase>.Instance.Get( LootTableDatabase.RandomUnownedPortraitFlairTable );

			if ( XDebug.Verify( randomFlairLootTable != null && randomUnownedFlairLootTable != null ) )
			{
				foreach ( PortraitFlairData flairEntry in this.Data )
				{
					// Zero or negative weight keeps a flair out of random drops.
					if ( flairEntry.Weight <= 0 )
					{
						continue;
					}

					// A fresh entry is built for each table, so the two tables never share an
					// instance.
					randomFlairLootTable.PickOneEntries.Add( createPortraitFlairLootTableEntry( flairEntry ) );
					randomUnownedFlairLootTable.PickOneEntries.Add( createPortraitFlairLootTableEntry( flairEntry ) );
				}

				// Finalized only after all entries have been added.
				randomFlairLootTable.PostProcess();
				randomUnownedFlairLootTable.PostProcess();
			}
		}
		/// <summary>
		/// Quantity is fixed at one. The flair's Weight is carried over unchanged.
		/// </summary>
		private static LootTableEntry createPortraitFlairLootTableEntry(PortraitFlairData data)
		{
			return new LootTableEntry
			{
				Guid = data.Guid,
				QuantityMin = 1,
				QuantityMax = 1,
				Weight = data.Weight
			};
		}
	}
}
