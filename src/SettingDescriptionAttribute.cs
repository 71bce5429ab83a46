/*
 * Defines attributes for settings: one carries a description string, and two are data-free markers
 * for how a value is displayed.
 */
using System;

namespace BrisaTec.Ccg
{
	class SettingDescriptionAttribute : Attribute
	{
		public readonly string Text;

		public SettingDescriptionAttribute(string text)
		{
			Text = text;
		}
	}

	public class DisplayAsTextAreaAttribute : Attribute
	{
		public DisplayAsTextAreaAttribute()
		{
		}
	}

	public class DisplayAsTimestampAttribute : Attribute
	{
		public DisplayAsTimestampAttribute()
		{
		}
	}
}
