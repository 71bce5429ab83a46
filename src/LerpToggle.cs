/*
 * Maps the toggle's conversionProportion from LerpToggleBase onto a colour and/or alpha between an
 * off and an on value. UpdateAffected works out the value and writes it through the virtual Color
 * and Alpha properties. By default, those properties read the first coloured component on this
 * object and write every coloured component on it. Subclasses override Color and Alpha to keep
 * their own state or to target other objects.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class LerpToggle : LerpToggleBase
	{
		/// <summary>
		/// Alpha is lerped by default; colour is lerped only when ColorAffected is set.
		/// </summary>
		public bool AlphaAffected = true;
		public float AlphaOff;
		public float AlphaOn = 1f;

		public bool ColorAffected;
		public Color ColorOff = Color.white;
		public Color ColorOn = Color.white;

		/// <summary>
		/// Restart lerps from the far end (0 when turning on), so a shown object fades in again;
		/// otherwise the toggle continues from where it is.
		/// </summary>
		public static bool TryEnable(LerpToggle toggle, bool isOn, bool restart)
		{
			// Returns false only for a null toggle, so callers can toggle optional references in
			// one step.
			if (toggle == null)
				return false;
			// Example: turning on with restart snaps to 0 first, so the lerp runs from fully off.
			if (restart)
				toggle.SnapTo(isOn ? 0f : 1f);
			toggle.IsOn = isOn;
			return true;
		}

		protected override void UpdateAffected()
		{
			if (ColorAffected)
			{
				Color color = Color.Lerp(ColorOff, ColorOn, conversionProportion);
				// With both enabled, the lerped alpha replaces the colour's own alpha, and
				// everything goes out in one write.
				if (AlphaAffected)
					color.a = Mathf.Lerp(AlphaOff, AlphaOn, conversionProportion);
				Color = color;
			}
			else if (AlphaAffected)
			{
				// Alpha alone keeps the current RGB and changes only the alpha channel.
				Alpha = Mathf.Lerp(AlphaOff, AlphaOn, conversionProportion);
			}
		}

		/// <summary>
		/// The default Alpha reads and writes alpha through Color, so subclasses that override
		/// Color get matching alpha behaviour.
		/// </summary>
		protected virtual float Alpha
		{
			get { return Color.a; }
			set
			{
				Color color = Color;
				color.a = value;
				Color = color;
			}
		}

		/// <summary>
		/// The first colour found among a UI graphic, a text, a sprite and a renderer's material; the
		/// setter writes all of them.
		/// </summary>
		protected virtual Color Color
		{
			get
			{
				// The components are looked up again on every read, in this order; white is
				// returned when none is found.
				Graphic graphic = GetComponent<Graphic>();
				if (graphic != null)
					return graphic.color;
				TMP_Text text = GetComponent<TMP_Text>();
				if (text != null)
					return text.color;
				SpriteRenderer sprite = GetComponent<SpriteRenderer>();
				if (sprite != null)
					return sprite.color;
				Renderer renderer = GetComponent<Renderer>();
				// The sharedMaterial check avoids the per-renderer material copy that reading
				// .material creates when there is no material.
				if (renderer != null && renderer.sharedMaterial != null)
					return renderer.material.color;
				return Color.white;
			}
			set
			{
				SetColor(gameObject, false, value);
			}
		}

		/// <summary>
		/// Writes one colour to every supported component on the target, including inactive
		/// children when children is true.
		/// </summary>
		protected static void SetColor(GameObject target, bool children, Color value)
		{
			Graphic[] graphics = children ? target.GetComponentsInChildren<Graphic>(true) : target.GetComponents<Graphic>();
			foreach (Graphic graphic in graphics)
				graphic.color = value;
			TMP_Text[] texts = children ? target.GetComponentsInChildren<TMP_Text>(true) : target.GetComponents<TMP_Text>();
			foreach (TMP_Text text in texts)
			{
				// A text that is also a Graphic was already coloured by the loop above.
				if (!(text is Graphic))
					text.color = value;
			}
			SpriteRenderer[] sprites = children ? target.GetComponentsInChildren<SpriteRenderer>(true) : target.GetComponents<SpriteRenderer>();
			foreach (SpriteRenderer sprite in sprites)
				sprite.color = value;
			Renderer[] renderers = children ? target.GetComponentsInChildren<Renderer>(true) : target.GetComponents<Renderer>();
			foreach (Renderer renderer in renderers)
			{
				// Sprite renderers were handled above, and renderers without a material are
				// skipped so that no material copy is created.
				if (renderer is SpriteRenderer || renderer.sharedMaterial == null)
					continue;
				renderer.material.color = value;
			}
		}
	}
}
