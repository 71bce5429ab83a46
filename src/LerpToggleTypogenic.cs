namespace BrisaTec.Ccg
{
	using BrisaTec.Util;
	using UnityEngine;

	/// <summary>
	/// Lerps Typogenic text colour plus optional outline, glow and global-multiplier material
	/// colours between their Off and On values by ConversionProportion.
	/// </summary>
	public class LerpToggleTypogenic : LerpToggleTransformBase
	{
		public bool OutlineAlphaAffected;
		public float OutlineAlphaOff;
		public float OutlineAlphaOn = 1f;

		public bool OutlineColorAffected;
		public Color OutlineColorOff;
		public Color OutlineColorOn;

		public bool GlowColorAffected;
		public Color GlowColorOff;
		public Color GlowColorOn;

		public bool GlobalColorMultiplierAffected;
		public Color GlobalColorMultiplierOff;
		public Color GlobalColorMultiplierOn;

		public TypogenicText TypogenicText;

		private MeshRenderer MeshRenderer;

		protected override void OnEnable()
		{
			base.OnEnable();

			// We only look this up once because (1) the mesh renderer is on the same
			// game object as the TypogenicText game object and (2) capturing all the
			// renderers up front avoids a crash when invisible TypogenicTexts are reentred
			// into the hierarchy (due to Unity's weird design that actually destroys the
			// meshes of invisible TypogenicTexts). UpdateAffected() will re-capture if our
			// cache is empty after being cleared (e.g. see SetRenderers() in TypogenicText).
			this.MeshRenderer = this.TypogenicText.GetComponent<MeshRenderer>();
		}

		/// <summary>
		/// Reads the top-left corner only, but the setter applies one colour to the whole text.
		/// </summary>
		protected override Color Color
		{
			get { return this.TypogenicText.ColorTopLeft; }
			set { this.TypogenicText.SetColor(value); }
		}

		protected override void UpdateAffected()
		{
			base.UpdateAffected();

			// Re-fetch when the cached renderer has been destroyed; Unity's overloaded == treats a
			// destroyed component as null.
			if (this.MeshRenderer == null)
			{
				this.MeshRenderer = this.TypogenicText.GetComponent<MeshRenderer>();
			}

			if (this.MeshRenderer != null)
			{
				if (this.OutlineAlphaAffected && this.OutlineColorAffected)
				{
					// Lerp outline alpha and color simultaneously.
					float outlineAlphaT = Mathf.Lerp(this.OutlineAlphaOff, this.OutlineAlphaOn, this.ConversionProportion);
					Color outlineColorT = Color.Lerp(this.OutlineColorOff, this.OutlineColorOn, this.ConversionProportion);
					outlineColorT.a = outlineAlphaT;

					// MeshRenderer.materials returns per-renderer material instances, so these
					// writes do not touch the shared material asset.
					foreach (Material material in this.MeshRenderer.materials)
					{
						material.SetColor("_OutlineColor", outlineColorT);
					}
				}
				else if (this.OutlineAlphaAffected)
				{
					// Only lerp outline alpha, preserving existing color in each material.
					float outlineAlphaT = Mathf.Lerp(this.OutlineAlphaOff, this.OutlineAlphaOn, this.ConversionProportion);

					foreach (Material material in this.MeshRenderer.materials)
					{
						Color outlineColor = material.GetColor("_OutlineColor");
						outlineColor.a = outlineAlphaT;
						material.SetColor("_OutlineColor", outlineColor);
					}
				}
				else if (this.OutlineColorAffected)
				{
					// Only lerp outline color, preserving existing alpha in each material.
					Color outlineColorT = Color.Lerp(this.OutlineColorOff, this.OutlineColorOn, this.ConversionProportion);

					foreach (Material material in this.MeshRenderer.materials)
					{
						// The material's alpha is copied into outlineColorT on each pass, so every
						// material keeps its own alpha.
						outlineColorT.a = material.GetColor("_OutlineColor").a;
						material.SetColor("_OutlineColor", outlineColorT);
					}
				}

				// This block runs after the branches above, so whenever OutlineColorAffected is
				// set it rewrites _OutlineColor with the lerped colour while keeping the alpha
				// set there.
				if (this.OutlineColorAffected)
				{
					Color outlineColorT = Color.Lerp(this.OutlineColorOff, this.OutlineColorOn, this.ConversionProportion);

					foreach (Material material in this.MeshRenderer.materials)
					{
						outlineColorT.a = material.GetColor("_OutlineColor").a;
						material.SetColor("_OutlineColor", outlineColorT);
					}
				}

				if (this.GlowColorAffected)
				{
					Color glowColorT = Color.Lerp(this.GlowColorOff, this.GlowColorOn, this.ConversionProportion);

					foreach (Material material in this.MeshRenderer.materials)
					{
						material.SetColor("_GlowColor", glowColorT);
					}
				}

				if (this.GlobalColorMultiplierAffected)
				{
					Color globalColorMultiplierT = Color.Lerp(this.GlobalColorMultiplierOff, this.GlobalColorMultiplierOn, this.ConversionProportion);

					foreach (Material material in this.MeshRenderer.materials)
					{
						material.SetColor("_GlobalMultiplierColor", globalColorMultiplierT);
					}
				}
			}
		}
	}
}
