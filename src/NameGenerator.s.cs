/*
 * Produces random display names in several styles from word tables loaded from the NameGenerators
 * JSON resource. Init runs once under s_lock; it loads the data before building the generators,
 * because each generator's constructor reads its tables through GetTableFromData. The static
 * Generate looks up a generator by style key and delegates to it. Subclasses build names from the
 * shared helpers, which call Pick and retry up to MaxAttempts times.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public abstract class NameGenerator
	{
		private class NameGeneratorsData
		{
			/// <summary>
			/// Keyed by generator name, then table index, then trait key, giving the list of name
			/// parts for that trait.
			/// </summary>
			public Dictionary<string, Dictionary<int, Dictionary<string, string[]>>> data = new Dictionary<string, Dictionary<int, Dictionary<string, string[]>>>();
		}

		private class NameGeneratorsCsv
		{
			public Dictionary<string, Dictionary<int, Dictionary<string, List<string>>>> data = new Dictionary<string, Dictionary<int, Dictionary<string, List<string>>>>();
		}

		public const int MaxAttempts = 20;

		public const int MaxNameLen = 18;

		public const string filename = "NameGenerators";

		public static Dictionary<string, NameGenerator> s_lookup = null;

		public static object s_lock = new object();

		private static NameGeneratorsData data = null;

		public abstract string ExportName
		{
			get;
		}

		public static void Init()
		{
			lock (s_lock)
			{
				if (s_lookup == null)
				{
					// Must precede the constructors below, which read their tables from the loaded
					// data.
					LoadFromResource();
					s_lookup = new Dictionary<string, NameGenerator>();
					s_lookup.Add("vampire", new VampireNameGenerator());
					s_lookup.Add("beast", new BeastNameGenerator());
					s_lookup.Add("demon", new DemonNameGenerator());
					s_lookup.Add("meso", new MesoNameGenerator());
					s_lookup.Add("slavic", new SlavicNameGenerator());
					// Several keys share one generator class. The circus and muse keys therefore
					// use the vampire tables, because ExportName fixes the data a generator reads.
					s_lookup.Add("circus", new VampireNameGenerator());
					s_lookup.Add("trollemental", new NorseNameGenerator());
					s_lookup.Add("valkyrie", new NorseNameGenerator());
					s_lookup.Add("muse", new VampireNameGenerator());
					s_lookup.Add("viking", new NorseNameGenerator());
					s_lookup.Add("fey", new SlavicNameGenerator());
					s_lookup.Add("holcan", new HolcanNameGenerator());
				}
			}
		}

		/// <summary>
		/// Returns null when the style has no registered generator.
		/// </summary>
		public static string Generate(IRng rng, string style, string traits, int level)
		{
			Init();
			NameGenerator value;
			s_lookup.TryGetValue(style, out value);
			if (!XDebug.Verify(value != null, "Missing name style: {0}", style))
			{
				return null;
			}
			return value.Generate(rng, traits, level);
		}

		public abstract string Generate(IRng rng, string traits, int level);

		/// <summary>
		/// Walks entries 0 through num and returns the last non-empty table among them, or null if
		/// all are empty. With num = 2 the loop stops after the third entry.
		/// </summary>
		private static string[] getRandomTable(IRng rng, Dictionary<string, string[]> table)
		{
			string[] result = null;
			int num = rng.GenerateInt(table.Count);
			foreach (KeyValuePair<string, string[]> item in table)
			{
				if (item.Value != null && item.Value.Length != 0)
				{
					result = item.Value;
				}
				if (num-- <= 0)
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Chooses one name across every qualifying group. An empty key always qualifies; any other
		/// key qualifies only when it occurs within traits. Each group adds its length to
		/// totalCount, and a roll below that length replaces the pick. For groups of 3 and then 1,
		/// the second group replaces the pick when the roll over 4 is 0. Returns null only when
		/// nothing is found in either pass.
		/// </summary>
		public static string Pick(IRng rng, Dictionary<string, string[]> table, string traits)
		{
			string pickedName = null;
			int totalCount = 0;
			foreach (KeyValuePair<string, string[]> item in table)
			{
				// The test is traits.Contains(key), so traits m,old admits the keys m and old but
				// not male.
				if (!string.IsNullOrEmpty(item.Key) && (string.IsNullOrEmpty(traits) || !traits.Contains(item.Key)))
				{
					continue;
				}
				string[] value = item.Value;
				if (!XDebug.Verify(value != null && value.Length != 0))
				{
					continue;
				}
				totalCount += value.Length;
				int roll = rng.GenerateInt(totalCount);
				if (roll < value.Length)
				{
					pickedName = value[roll];
				}
			}
			// When no group qualified, traits are ignored and a name is drawn from a table chosen
			// by getRandomTable.
			if (pickedName == null && table.Count > 0)
			{
				string[] randomTable = getRandomTable(rng, table);
				if (randomTable != null && randomTable.Length != 0)
				{
					pickedName = randomTable[rng.GenerateInt(randomTable.Length)];
				}
			}
			XDebug.Verify(pickedName != null);
			return pickedName;
		}

		/// <summary>
		/// Keeps the first non-null pick. If all 20 attempts fail, it returns an empty string.
		/// </summary>
		public static string GenerateSingle(IRng rng, Dictionary<string, string[]> table, string traits)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < MaxAttempts; i++)
			{
				string name = Pick(rng, table, traits);
				if (XDebug.Verify(name != null))
				{
					stringBuilder.Length = 0;
					stringBuilder.Append(name);
					break;
				}
			}
			XDebug.Verify(stringBuilder.Length > 0);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Joins two picks with no separator. A pair is rejected and redrawn when XString.CompareN
		/// over 3 returns 0. If every attempt exceeds MaxNameLen, the last over-long result is
		/// returned.
		/// </summary>
		public static string GenerateCompound(IRng rng, Dictionary<string, string[]> table1, Dictionary<string, string[]> table2, string traits)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < MaxAttempts; i++)
			{
				string firstPart = Pick(rng, table1, traits);
				string secondPart = Pick(rng, table2, traits);
				if (XDebug.Verify(firstPart != null && secondPart != null))
				{
					if (XString.CompareN(firstPart, secondPart, 3) == 0)
					{
						continue;
					}
					stringBuilder.Length = 0;
					stringBuilder.Append(firstPart);
					stringBuilder.Append(secondPart);
				}
				// This test also runs after a failed pick, so a failure before anything is built
				// ends the loop with an empty string.
				if (stringBuilder.Length <= MaxNameLen)
				{
					break;
				}
			}
			XDebug.Verify(stringBuilder.Length > 0);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Same as GenerateCompound, with a space between parts; 10 plus 1 plus 7 characters gives
		/// 18, which is accepted.
		/// </summary>
		public static string GenerateFirstLast(IRng rng, Dictionary<string, string[]> table1, Dictionary<string, string[]> table2, string traits)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < MaxAttempts; i++)
			{
				string firstPart = Pick(rng, table1, traits);
				string secondPart = Pick(rng, table2, traits);
				if (XDebug.Verify(firstPart != null && secondPart != null))
				{
					if (XString.CompareN(firstPart, secondPart, 3) == 0)
					{
						continue;
					}
					stringBuilder.Length = 0;
					stringBuilder.Append(firstPart);
					stringBuilder.Append(' ');
					stringBuilder.Append(secondPart);
				}
				if (stringBuilder.Length <= MaxNameLen)
				{
					break;
				}
			}
			XDebug.Verify(stringBuilder.Length > 0);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Each mutator runs on its part right after Pick, before the null check, so it can receive
		/// null.
		/// </summary>
		public static string GenerateFirstLast(IRng rng, Dictionary<string, string[]> table1, Func<IRng, string, string, string> mutate1, Dictionary<string, string[]> table2, Func<IRng, string, string, string> mutate2, string traits)
		{
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < MaxAttempts; i++)
			{
				string firstPart = Pick(rng, table1, traits);
				if (mutate1 != null)
				{
					firstPart = mutate1(rng, firstPart, traits);
				}
				string secondPart = Pick(rng, table2, traits);
				if (mutate2 != null)
				{
					secondPart = mutate2(rng, secondPart, traits);
				}
				if (XDebug.Verify(firstPart != null && secondPart != null))
				{
					if (XString.CompareN(firstPart, secondPart, 3) == 0)
					{
						continue;
					}
					stringBuilder.Length = 0;
					stringBuilder.Append(firstPart);
					stringBuilder.Append(' ');
					stringBuilder.Append(secondPart);
				}
				if (stringBuilder.Length <= MaxNameLen)
				{
					break;
				}
			}
			XDebug.Verify(stringBuilder.Length > 0);
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Seeds Rng with 0, so the output repeats from run to run. It writes 1000 names with
		/// traits m, then 1000 with traits f.
		/// </summary>
		public void Test(StringBuilder strb)
		{
			Rng rng = new Rng(0u);
			for (int i = 0; i < 1000; i++)
			{
				strb.AppendFormat("{0}: {1}\n", i, Generate(rng, "m", rng.GenerateInt(1, 10)));
			}
			for (int j = 0; j < 1000; j++)
			{
				strb.AppendFormat("{0}: {1}\n", j, Generate(rng, "f", rng.GenerateInt(1, 10)));
			}
		}

		/// <summary>
		/// Skips repeated ExportNames, so each class shared by several keys is tested once.
		/// </summary>
		public static void TestAll()
		{
			Init();
			HashSet<string> hashSet = new HashSet<string>();
			foreach (KeyValuePair<string, NameGenerator> item in s_lookup)
			{
				if (!hashSet.Contains(item.Value.ExportName))
				{
					StringBuilder stringBuilder = new StringBuilder();
					stringBuilder.AppendFormat("Test name generator: {0}\n", item.Value.ExportName);
					item.Value.Test(stringBuilder);
					XDebug.Log(stringBuilder.ToString());
					hashSet.Add(item.Value.ExportName);
				}
			}
		}

		public static void LoadFromResource()
		{
			data = Json.FromJsonResouceFile<NameGeneratorsData>(filename, true, Json.OptionFlags.PerformVersioning);
		}

		/// <summary>
		/// Returns null when the generator name or table index is absent at any level.
		/// </summary>
		protected static Dictionary<string, string[]> GetTableFromData(string namegen, int index)
		{
			if (!XDebug.Verify(data != null && data.data != null && data.data.ContainsKey(namegen) && data.data[namegen] != null && data.data[namegen].ContainsKey(index) && data.data[namegen][index] != null))
			{
				return null;
			}
			return data.data[namegen][index];
		}
	}

	public class VampireNameGenerator : NameGenerator
	{
		private Dictionary<string, string[]> table1;

		private Dictionary<string, string[]> table2;

		public override string ExportName
		{
			get
			{
				return "vampire";
			}
		}

		/// <summary>
		/// Reads tables 0 and 1 of the vampire data and joins them as first and last name.
		/// </summary>
		public VampireNameGenerator()
		{
			table1 = GetTableFromData(ExportName, 0);
			table2 = GetTableFromData(ExportName, 1);
		}

		public override string Generate(IRng rng, string traits, int level)
		{
			return GenerateFirstLast(rng, table1, table2, traits);
		}
	}

	public class DemonNameGenerator : NameGenerator
	{
		private Dictionary<string, string[]> table1;

		private Dictionary<string, string[]> table2;

		private Dictionary<string, string[]> table3;

		private Dictionary<string, string[]> table4;

		public override string ExportName
		{
			get
			{
				return "demon";
			}
		}

		public DemonNameGenerator()
		{
			table1 = GetTableFromData(ExportName, 0);
			table2 = GetTableFromData(ExportName, 1);
			table3 = GetTableFromData(ExportName, 2);
			table4 = GetTableFromData(ExportName, 3);
		}

		/// <summary>
		/// Draws a single name from table1 through GenerateSingle; level is not used.
		/// </summary>
		public override string Generate(IRng rng, string traits, int level)
		{
			return GenerateSingle(rng, table1, traits);
		}
	}
}
