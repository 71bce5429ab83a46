using BrisaTec;
using unity = UnityEngine;

namespace BrisaTec.Ccg
{
	// Data class
	public class CardTooltipPosition
	{
		// left, bottom origin position
		public unity.Vector2 tooltipPos;
		/// <summary>
		/// Height measured from the anchored position, used with the left-bottom origin of
		/// tooltipPos.
		/// </summary>
		public float anchoredHeight;

		public float tooltipScale;

		public CardTooltipPosition(unity.Vector2 pos, float height, float scale)
		{
			tooltipPos = pos;
			anchoredHeight = height;
			tooltipScale = scale;
		}
	}

} // project namespace
