/*
 * Copies the animatable Alpha into the sprite renderer's color when enabled and every frame,
 * leaving RGB unchanged; it skips when no renderer is set.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	// Script for setting color alpha from animation
	public class AnimateAlpha : MonoBehaviour
	{
		public SpriteRenderer SpriteRenderer;
		[Range(0.0f, 1.0f)]
		public float Alpha;

		private void OnEnable()
		{
			Update();
		}

		private void Update()
		{
			if (SpriteRenderer != null)
			{
				Color temp = SpriteRenderer.color;
				temp.a = Alpha;
				SpriteRenderer.color = temp;
			}
		}
	}
}
