// The combat scene's mana bar of a player: the ManaBarBase with the sprites and colours its gems glow and flare with.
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
