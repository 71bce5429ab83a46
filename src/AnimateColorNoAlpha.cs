using UnityEngine;

namespace BrisaTec.Ccg
{
	// Script for setting color (without alpha) from animation
	public class AnimateColorNoAlpha : MonoBehaviour
	{
		public SpriteRenderer SpriteRenderer;
		public Color Color;

		private void OnEnable()
		{
			Update();
		}

		private void Update()
		{
			// Overwrites RGB every frame and keeps the sprite's own alpha; SpriteRenderer must be
			// assigned.
			Color temp = SpriteRenderer.color;
			temp.r = Color.r;
			temp.g = Color.g;
			temp.b = Color.b;
			SpriteRenderer.color = temp;
		}
	}
}
