/*
 * Plays an animation clip on a scene object found by name, for the length of that clip. At start
 * it looks up the object and its Animation component, registers the clip on the chosen layer and
 * plays it. If any of these is missing, it logs a warning and skips playback. On stop, a clip that
 * is still visibly playing is faded out briefly and Stopped is reported afterwards; otherwise the
 * stop completes at once.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class LightAnimationFx : FxNode
	{
		public string LightName = "MainLight";
		public AnimationClip AnimationClip;
		public int AnimationLayer;						// Disambiguate multiple light FX

		private Animation referenceAnimation;

		protected override bool OnInitializeNode()
		{
			if (AnimationClip != null)
			{
				// With no clip assigned, IntrinsicDuration is left as it was.
				IntrinsicDuration = AnimationClip.length;
			}
			return true;
		}

		protected override void OnStartFx()
		{
			var animatedLight = GameObject.Find(LightName);
			if (animatedLight == null)
			{
				XDebug.LogWarning("LightAnimationFx.StartFx: failed to find light named {0}", LightName);
				return;
			}

			referenceAnimation = animatedLight.GetComponent<Animation>();
			if (referenceAnimation == null)
			{
				XDebug.LogWarning("LightAnimationFx.StartFx: failed to animation component on {0}", LightName);
				return;
			}

			if (AnimationClip == null)
			{
				XDebug.LogWarning("LightAnimationFx.StartFx: AnimationClip is null");
				return;
			}

			// The clip's name is the key for the state lookup below and in OnStopFx.
			referenceAnimation.AddClip(AnimationClip, AnimationClip.name);
			referenceAnimation[AnimationClip.name].layer = AnimationLayer;
			referenceAnimation.Play(AnimationClip.name);
		}

		protected override bool OnStopFx(bool hardStop)
		{
			if (referenceAnimation == null || AnimationClip == null)
				return true;

			AnimationState state = referenceAnimation[AnimationClip.name];
			// A missing, disabled or zero-weight state has nothing to fade, so the stop completes
			// immediately.
			if (state == null || state.enabled == false || state.weight <= 0.0f)
				return true;

			// Blending to weight 0 over 0.01 s fades the clip out. Returning false leaves the stop
			// pending until the callback, scheduled with the same delay, sets Status to Stopped.
			referenceAnimation.Blend(AnimationClip.name, 0, 0.01f);
			this.DoAfterDelay(0.01f, () => Status = StatusT.Stopped);
			return false;
		}
	}
}
