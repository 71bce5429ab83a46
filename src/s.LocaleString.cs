/*
 * Pairs a text with a 16-bit attribute mask. CreateNumber formats the number as text and derives
 * the mask from the attribute name that Localization gives for that number in the given locale, or
 * in the current locale when none is passed. DirtyLanguageTableRecord only pairs a locale with a
 * base hash.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class LocaleString
	{
		public readonly string  Text;
		public readonly UInt16  Attributes;

		public LocaleString (string text, UInt16 attributes)
		{
			Text = text;
			Attributes = attributes;
		}

		/// <summary>
		/// LS_Lit: the text is shown as given (a literal, e.g. a code the player typed), with no
		/// attributes.
		/// </summary>
		public enum EConstructType { LS_Lit }

		/// <summary>
		/// Sets attributes to 0 for an LS_Lit string.
		/// </summary>
		public LocaleString (string text, EConstructType constructType)
			: this(text, (UInt16)0)
		{
		}

		public override string ToString ()
		{
			// Attributes print in hex, so 10 shows as A.
			return "LC(" + Text + ",A:" + Attributes.ToString("X") + ")" ;
		}

		public static LocaleString CreateNumber(Int64 number)
		{
			return CreateNumber(Localization.Instance.Locale, number);
		}

		public static LocaleString CreateNumber(Double number)
		{
			return CreateNumber(Localization.Instance.Locale, number);
		}

		public static LocaleString CreateNumber(string locale, Int64 number)
		{
			// number.ToString() uses the thread's current culture, not the locale argument, which
			// only affects the attributes.
			return new LocaleString(
				number.ToString(),
				Localization.AttributeNameToValueBits(Localization.NumberToAttributeName(locale, number)));
		}

		public static LocaleString CreateNumber(string locale, Double number)
		{
			return new LocaleString(
				number.ToString(),
				Localization.AttributeNameToValueBits(Localization.NumberToAttributeName(locale, number)));
		}
	}

	public class DirtyLanguageTableRecord
	{
		public readonly string Locale;
		public readonly string BaseHash;

		public DirtyLanguageTableRecord(string language, string baseHash)
		{
			this.Locale = language;
			this.BaseHash = baseHash;
		}
	}
}
