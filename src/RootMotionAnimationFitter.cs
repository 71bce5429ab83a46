/*
 * Animator state behaviour that moves the animated transform in a straight line from where it
 * stood on entering the state to DesiredEndPosition, following the state's normalized time, and
 * then calls OnFinishAnimation once. The running flag stops movement after finishing and keeps the
 * end from being handled twice when the state both reaches its end and is exited.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class RootMotionAnimationFitter : StateMachineBehaviour
    {
        /// <summary>World position the animated transform must reach when the state ends.</summary>
        public Vector3 DesiredEndPosition;
        /// <summary>Called once, with the animator, when the state has played to its end or is left.</summary>
        public Action<Animator> OnFinishAnimation;

        private Vector3 startPosition;
        private bool running;

        public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            startPosition = animator.transform.position;
            running = true;
        }

        public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (!running)
            {
                return;
            }
            // Clamped so the position never overshoots: a normalized time of 0.5 puts the
            // transform halfway, and 1 or more holds it at the end.
            float t = Mathf.Clamp01(stateInfo.normalizedTime);
            animator.transform.position = Vector3.Lerp(startPosition, DesiredEndPosition, t);
            // A looping state never finishes here; only leaving it ends the move, snapping to the
            // end position.
            if (!stateInfo.loop && stateInfo.normalizedTime >= 1f)
            {
                finish(animator);
            }
        }

        public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
        {
            if (running)
            {
                animator.transform.position = DesiredEndPosition;
                finish(animator);
            }
        }

        private void finish(Animator animator)
        {
            running = false;
            Action<Animator> handler = OnFinishAnimation;
            // The handler is cleared before it is called, so it runs at most once even if the
            // state is entered again later.
            OnFinishAnimation = null;
            if (handler != null)
            {
                handler(animator);
            }
        }
    }
}
