/*
 * Like LerpToggleCard, but colours this object's own hierarchy. Colour and alpha are tracked in
 * fields, starting as opaque white.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class LerpToggleEditorCard : LerpToggle
	{
		protected override float Alpha
		{
			get { return alpha; }
			set
			{
				alpha = value;
				// The RGB comes from the lerped colours when ColorAffected is set, else from
				// white, so an alpha write also resets the tint.
				Color color = ColorAffected ? Color.Lerp(ColorOff, ColorOn, conversionProportion) : Color.white;
				color.a = value;
				SetColor(gameObject, true, color);
			}
		}

		protected override Color Color
		{
			get { return new Color(color.r, color.g, color.b, alpha); }
			set
			{
				color = value;
				alpha = value.a;
				SetColor(gameObject, true, value);
			}
		}

		private float alpha = 1f;
		private Color color = Color.white;
	}
}
