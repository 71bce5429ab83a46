/*
 * Lerps only the alpha of a RawImage, found on this object when it is not assigned, and leaves its
 * RGB untouched.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class LerpToggleRawImage : LerpToggleBase
	{
		public RawImage Graphic;
		public float AlphaOff;
		public float AlphaOn = 1f;

		protected override void UpdateAffected()
		{
			if (Graphic == null)
				Graphic = GetComponent<RawImage>();
			if (Graphic == null)
				return;
			Color color = Graphic.color;
			color.a = Mathf.Lerp(AlphaOff, AlphaOn, conversionProportion);
			Graphic.color = color;
		}
	}
}
