/*
 * A mana bar that adds glow and flare sprites, flare colors and a glow time.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class ManaBar : ManaBarBase
	{
		public Sprite GlowSprite;
		public Sprite FlareSprite;
		public Color[] FlareColors;
		public float GlowTime = 0.5f;

		public float GetGlowTime()
		{
			return GlowTime;
		}
	}
}
