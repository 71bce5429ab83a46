using UnityEngine;

namespace BrisaTec.Util
{
	public class XAnimatedPanel : XPanel
	{
		/// <summary>
		/// Current state index into the bool and clip tables.
		/// </summary>
		protected int state;

		private int[] animatorBools;
		private string[] animatorClips;

		/// <summary>
		/// bools[i] is the animator parameter raised for state i; clips[i] names its clip.
		/// </summary>
		protected void initAnimatorData(int[] bools, string[] clips)
		{
			animatorBools = bools;
			animatorClips = clips;
		}

		/// <summary>
		/// Length in seconds of the clip of the state, 0 when it cannot be found.
		/// </summary>
		protected float GetAnimLength(int animState)
		{
			if (animatorClips == null || animState < 0 || animState >= animatorClips.Length)
				return 0f;
			Animator animator = GetComponent<Animator>();
			if (animator == null || animator.runtimeAnimatorController == null)
				return 0f;
			foreach (AnimationClip clip in animator.runtimeAnimatorController.animationClips)
			{
				if (clip != null && clip.name == animatorClips[animState])
					return clip.length;
			}
			return 0f;
		}

		/// <summary>
		/// Switches to the state: its bool goes up, all others down.
		/// </summary>
		protected void SetAnimState(int animState)
		{
			state = animState;
			Animator animator = GetComponent<Animator>();
			if (animator != null && animatorBools != null)
			{
				for (int i = 0; i < animatorBools.Length; ++i)
					animator.SetBool(animatorBools[i], i == animState);
			}
			onAnimSetState();
		}

		/// <summary>
		/// Called after every state change.
		/// </summary>
		protected virtual void onAnimSetState()
		{
		}
	}
}
