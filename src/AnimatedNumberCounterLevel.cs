/*
 * Serializable settings for one counter level: minimum value, timing and sound.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class AnimatedNumberCounterLevel
	{
		public int MinimumValue;
		public float AnimationTime;
		public float AnimationUpdateInterval;
		public UISoundBank SoundFx;
	}
}
