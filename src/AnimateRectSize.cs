/*
 * Drives a RectTransform's width from one Value between WidthStart and WidthEnd, so an animation
 * can key a single field. The height is left as it is.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class AnimateRectSize : MonoBehaviour
	{
		public RectTransform Target;
		public bool AnimateWidth;
		public float WidthStart;
		public float WidthEnd;

		/// <summary>
		/// 0 gives WidthStart, 1 gives WidthEnd.
		/// </summary>
		public float Value;

		/// <summary>
		/// NaN equals no value, so the first LateUpdate always applies.
		/// </summary>
		private float appliedValue = float.NaN;

		protected void Awake()
		{
			if (Target == null)
				Target = GetComponent<RectTransform>();
		}

		protected void LateUpdate()
		{
			if (Target == null || !AnimateWidth || Value == appliedValue)
				return;
			appliedValue = Value;
			// Unclamped, so values outside 0 to 1 extrapolate; for example, 1.5 with widths 100
			// and 200 gives 250.
			Target.sizeDelta = new Vector2(Mathf.LerpUnclamped(WidthStart, WidthEnd, Value), Target.sizeDelta.y);
		}
	}
}
