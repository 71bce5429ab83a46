/*
 * Builds a lookup from each mana type to its text mapping entry, indexed by the enum's integer
 * value.
 */
namespace BrisaTec.Ccg
{
	public static class ManaTypeExtensions
	{
		private static void AddEntry(ManaType manaType, char charCode, string localizationMatch)
		{
			ManaTypeTextMappingEntry value = new ManaTypeTextMappingEntry(manaType, charCode, localizationMatch);
			ManaTypeTextMappingEntry[] manaTypeToTextEntry = ManaTypeExtensions.ManaTypeToTextEntry;
			manaTypeToTextEntry[(int)manaType] = value;
		}

		/// <summary>
		/// Returns the enum member's name.
		/// </summary>
		public static string GetStringKey(ManaType manaType)
		{
            return manaType.ToString();
		}

		/// <summary>
		/// C# runs static field initializers before the static constructor body, so the seven-slot
		/// array already exists when these calls fill it. Each ManaType listed must cast to an
		/// index from 0 to 6.
		/// </summary>
		static ManaTypeExtensions()
		{
			ManaTypeExtensions.AddEntry(ManaType.Clear, '\u0001', "%ManaC");
			ManaTypeExtensions.AddEntry(ManaType.Blue, '\u0002', "%ManaB");
			ManaTypeExtensions.AddEntry(ManaType.Yellow, '\u0003', "%ManaY");
			ManaTypeExtensions.AddEntry(ManaType.Red, '\u0004', "%ManaR");
			ManaTypeExtensions.AddEntry(ManaType.Green, '\u0005', "%ManaG");
			ManaTypeExtensions.AddEntry(ManaType.Orange, '\u0006', "%ManaO");
			ManaTypeExtensions.AddEntry(ManaType.Purple, '\u0007', "%ManaP");
		}

		public static readonly ManaTypeTextMappingEntry[] ManaTypeToTextEntry = new ManaTypeTextMappingEntry[7];
	}
}
