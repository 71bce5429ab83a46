/*
 * Base for tutorial helper components that drive an Animator through a "Show" flag and a "Trigger"
 * trigger, with the parameter hashes computed once. Subclasses must assign HelperAnimator, and the
 * trigger fires only while Show is set.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public abstract class TutorialHelperBase : MonoBehaviour, TutorialHelper
	{
		public bool HideTutorial { get; set; }

		GameObject TutorialHelper.gameObject { get { return gameObject; } }
		protected static readonly int AnimatorParamShow = Animator.StringToHash("Show");
		protected static readonly int AnimatorParamTrigger = Animator.StringToHash("Trigger");

		protected Player TutorialPlayer;

		protected Animator HelperAnimator;

		public void ResetAnimationTrigger()
		{
			// A missing or destroyed animator counts as false, so nothing is reset.
			if (XDebug.Verify(HelperAnimator))
				HelperAnimator.ResetTrigger(AnimatorParamTrigger);
		}

		public void TriggerAnimation()
		{
			if (XDebug.Verify(HelperAnimator) && HelperAnimator.GetBool(AnimatorParamShow))
				HelperAnimator.SetTrigger(AnimatorParamTrigger);
		}
	}
}
