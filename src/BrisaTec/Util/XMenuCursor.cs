/*
 * Drives a menu cursor's animator through five states, where each EState value is used as an index
 * into the two static tables of bool hashes and clip names, so the enum and both arrays must stay
 * in the same order. Init must run before any state change so the base panel has the animator
 * data. The owning menu then calls Preshow, SetState and the move callbacks. Entering Appear
 * schedules a return to Idle once the Appear clip's length has passed.
 */
using UnityEngine;

namespace BrisaTec.Util
{
    public class XMenuCursor : XAnimatedPanel
    {
        private static string[] animClips = new[]
        {
            "MainMenuCursorIdle",
            "MainMenuCursorMove",
            "MainMenuCursorPress",
            "MainMenuCursorDismiss",
            "MainMenuCursorAppear"
        };

        private static int[] animBools = new[]
        {
            Animator.StringToHash("Idle"),
            Animator.StringToHash("Move"),
            Animator.StringToHash("Press"),
            Animator.StringToHash("Dismiss"),
            Animator.StringToHash("Appear")
        };

        //------------------------------------------------------------
        //
        // Public Types
        //
        //------------------------------------------------------------
        public enum EState
        {
            Idle,
            Move,
            Press,
            Dismiss,
            Appear
        }

        //------------------------------------------------------------
        //
        // Properties
        //
        //------------------------------------------------------------
        public EState State { get {return (EState)state;} set{ state = (int)value;}}

        //------------------------------------------------------------
        //
        // Public Methods
        //
        //------------------------------------------------------------
        public float GetAnimLength(EState state)
        {
            // The enum value is the table index, e.g. Dismiss is 3, which selects the
            // MainMenuCursorDismiss clip.
            return base.GetAnimLength((int)state);
        }

        public void SetState(EState state)
        {
            base.SetAnimState((int)state);
        }

        public void Init()
        {
            initAnimatorData(animBools, animClips);
            // This writes the stored state directly rather than calling SetAnimState, so no
            // animation bool is set here.
            State = EState.Idle;
        }

        public void Preshow(bool immediate)
        {
            // Immediate showing skips the Appear clip, which also skips the delayed switch to Idle
            // in onAnimSetState.
            if (immediate)
            {
                SetState(EState.Idle);
            }
            else
            {
                SetState(EState.Appear);
            }
        }

        //------------------------------------------------------------
        //
        // Protected methods
        //
        //------------------------------------------------------------
                
        protected override void onAnimSetState()
        {
            if (State == EState.Appear)
            {
                // The timer is started on every entry into Appear. Any later state change does not
                // cancel it, so the cursor is still set to Idle when the timer ends.
                MonoBehaviourUtil.DoAfterDelay(this, GetAnimLength(EState.Appear), delegate {
                    SetState(EState.Idle);
                });
            }
        }        

        //------------------------------------------------------------ 
        public override void OnMoveBegin()
        {
            SetState(EState.Move);
        }

        //------------------------------------------------------------       
        public override void OnMoveEnd()
        {
            // A finished move always returns to Idle, not to any state held before the move began,
            // such as Press.
            SetState(EState.Idle);
        }
    }
}
