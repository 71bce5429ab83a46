/*
 * Loads cardback definitions from the "CardbackDb" JSON resource and wires them into the loot
 * system. LoadFromResource deserializes the list and then calls PostSerialize. PostSerialize
 * builds the ByGuid index, computes and logs a CRC32 checksum, backs the data up through
 * WorldDatabase, and then fills loot tables. It adds weighted entries to the two shared random
 * cardback tables and registers one single-item table per named cardback. Both loot steps read the
 * LootTableDatabase singleton, so it must already hold the random tables when this loads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;


namespace BrisaTec.Ccg
{
	[Serializable]
	public class CardbackDatabase : IEnumerable<CardbackData>
	{
		public List<CardbackData> Data = new List<CardbackData>();
		public GUID RhinoDevCardback;
		public GUID PartnerCardback;
		public GUID PartnerCardtrim;
		[NonSerialized][OmitFromChecksum] const string filename = "CardbackDb";
		[NonSerialized][OmitFromChecksum] public uint checksum;
		/// <summary>
		/// Stays null until PostSerialize fills it, so Get throws NullReferenceException if it is
		/// called before then.
		/// </summary>
		[NonSerialized][OmitFromChecksum] public Dictionary<GUID, CardbackData> ByGuid;
		/// <summary>
		/// Quantity is fixed at exactly one. The weight is copied from the cardback's
		/// RandomLootWeight.
		/// </summary>
		private static LootTableEntry CardbackLootTableEntryFactory(CardbackData cardbackEntry)
		{
			return new LootTableEntry
			{
				Guid = cardbackEntry.Guid,
				QuantityMin = 1,
				QuantityMax = 1,
				Weight = cardbackEntry.RandomLootWeight
			};
		}
		private void GenerateRandomCardbackLootTable()
		{
			LootTable randomCardbackLootTable = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomCardbackTable);
			LootTable randomUnownedCardbackLootTable = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomUnownedCardbackTable);

			if (XDebug.Verify( randomCardbackLootTable != null && randomUnownedCardbackLootTable != null ) )
			{
				foreach ( CardbackData cardbackEntry in this.Data )
				{
					// Cardbacks with zero or negative weight are left out of both random tables.
					if ( cardbackEntry.RandomLootWeight <= 0 )
					{
						continue;
					}

					// Each table gets its own entry object, so the two tables never share an
					// instance.
					randomCardbackLootTable.PickOneEntries.Add( CardbackLootTableEntryFactory( cardbackEntry ) );
					randomUnownedCardbackLootTable.PickOneEntries.Add( CardbackLootTableEntryFactory( cardbackEntry ) );
				}

				// PostProcess runs only after every entry has been added.
				randomCardbackLootTable.PostProcess();
				randomUnownedCardbackLootTable.PostProcess();
			}
		}
		private void GenerateSingleCardbackLootTables()
		{
			if ( !XDebug.Verify( MTSingleton<LootTableDatabase>.IsInstantiated ) )
			{
				return;
			}

			foreach ( CardbackData cardbackEntry in this.Data )
			{
				// Name forms the table name: a cardback named "Gold" gives "CardbackSingleGold".
				// Unnamed cardbacks get no single table.
				if ( string.IsNullOrEmpty( cardbackEntry.Name ) )
				{
					continue;
				}

				StandardLootTable newLootTable = new StandardLootTable
				{
					Guid = new GUID( Util.BitMath.SwapBytes( cardbackEntry.Guid.value ) ), // Have to swap guid bytes because of how LootTableDatabase deserializes the guid.
					Name = string.Format( "CardbackSingle{0}", cardbackEntry.Name ),
					PickAllEntries = new List<LootTableEntry>()
				};

				LootTableEntry cardbackLootEntry = new LootTableEntry();
				cardbackLootEntry.Guid = cardbackEntry.Guid;
				cardbackLootEntry.QuantityMin = 1;
				cardbackLootEntry.QuantityMax = 1;
				cardbackLootEntry.Weight = 1;

				newLootTable.PickAllEntries.Add( cardbackLootEntry );

				MTSingleton<LootTableDatabase>.Instance.ByGuid.Add( newLootTable.Guid, newLootTable );
				newLootTable.PostProcess();
			}
		}
		void PostSerialize()
		{
			ByGuid = new Dictionary<GUID, CardbackData>();
			foreach ( CardbackData cardbackEntry in this.Data )
			{
				// Dictionary.Add throws ArgumentException on a duplicate cardback GUID, which
				// aborts the load.
				ByGuid.Add( cardbackEntry.Guid, cardbackEntry );
			}
			// Runs after ByGuid is built and before any loot table is touched.
			checksum = Util.CRC32.AddObject( this );
			XDebug.Log( "CardbackDb count: {0}   crc: {1:x}", Data.Count, checksum );
			WorldDatabase.Backup( filename, this, checksum );
			GenerateRandomCardbackLootTable();
			GenerateSingleCardbackLootTables();
		}
		public static CardbackDatabase LoadFromResource(WorldDatabase wdb)
		{
			// Because throwIfMissing is set, a missing resource fails the load instead of
			// returning an empty database.
			CardbackDatabase db = Util.Json.FromJsonResouceFile<CardbackDatabase>( filename, throwIfMissing:true, optionFlags:Util.Json.OptionFlags.PerformVersioning);
			db.PostSerialize();
			return db;
		}
		#region IEnumerable<CardbackData> Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.Data.GetEnumerator();
		}

		public IEnumerator<CardbackData> GetEnumerator()
		{
			return this.Data.GetEnumerator();
		}

		#endregion IEnumerable<CardbackData> Members
		/// <summary>
		/// Returns default (null for a reference type) when the GUID is unknown.
		/// </summary>
		public CardbackData Get( GUID guid ){ CardbackData ai; ByGuid.TryGetValue(guid, out ai); return ai; }
	}
}
