/*
 * Fills a tooltip's icon and text, returning true whether or not either was set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class RewardTooltip : UITooltip
	{
		public Image Icon;

		public bool SetValues(Sprite icon, string text)
		{
			// A null icon leaves the current sprite in place.
			if (XDebug.Verify(Icon != null && icon != null))
			{
				Icon.sprite = icon;
			}
			if (XDebug.Verify(Text != null))
			{
				Text.text = text;
			}
			return true;
		}
	}
}
