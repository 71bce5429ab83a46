/*
 * Fills a tooltip's raw texture and text; either is skipped when its check fails, yet true is
 * returned.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class RewardTooltipRaw : UITooltip
	{
		public RawImage rawImage;

		public bool SetValues(Texture texture, string text)
		{
			// A null texture keeps the one already shown.
			if (XDebug.Verify(rawImage != null && texture != null))
			{
				rawImage.texture = texture;
			}
			if (XDebug.Verify(Text != null))
			{
				Text.text = text;
			}
			return true;
		}
	}
}
