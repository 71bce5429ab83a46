/*
 * An unchanging record linking a mana type to its control character and localization token.
 * FormattedCharCode wraps the character in literal backslash-2 and backslash-0 markers.
 */
namespace BrisaTec.Ccg
{
	public class ManaTypeTextMappingEntry
	{
		public readonly ManaType ManaType;

		public readonly char CharCode;

		public readonly string LocalizationMatch;

		public string FormattedCharCode => $"\\2{CharCode}\\0";

		public ManaTypeTextMappingEntry(ManaType manaType, char charCode, string localizationMatch)
		{
			ManaType = manaType;
			CharCode = charCode;
			LocalizationMatch = localizationMatch;
		}
	}
}
