/*
 * Generates names from two tables loaded under the export name "slavic": table index 0 and table
 * index 1. Each name is built by GenerateFirstLast from the rng and the traits.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class SlavicNameGenerator : NameGenerator
	{
		private Dictionary<string, string[]> table1;

		private Dictionary<string, string[]> table2;

		public override string ExportName
		{
			get
			{
				return "slavic";
			}
		}

		public SlavicNameGenerator()
		{
			table1 = GetTableFromData(ExportName, 0);
			table2 = GetTableFromData(ExportName, 1);
		}

		public override string Generate(IRng rng, string traits, int level)
		{
			return GenerateFirstLast(rng, table1, table2, traits);
		}
	}
}
