/*
 * Fades a required CanvasGroup's alpha between the off and on values as the toggle's proportion
 * changes. It can also make the group interactable and raycast-blocking.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	[RequireComponent(typeof(CanvasGroup))]
	public class LerpToggleCanvasGroup : LerpToggleBase
	{
		public float AlphaOff;
		public float AlphaOn = 1f;
		public bool ControlInteraction = true;

		private CanvasGroup canvasGroup;

		protected override void UpdateAffected()
		{
			// The group is looked up lazily on first update and cached.
			if (canvasGroup == null)
				canvasGroup = GetComponent<CanvasGroup>();
			if (canvasGroup == null)
				return;
			canvasGroup.alpha = Mathf.Lerp(AlphaOff, AlphaOn, conversionProportion);
			if (ControlInteraction)
			{
				// Interaction follows IsOn at once rather than the fade, so the group stops taking
				// input as soon as it starts turning off.
				canvasGroup.interactable = IsOn;
				canvasGroup.blocksRaycasts = IsOn;
			}
		}
	}
}
