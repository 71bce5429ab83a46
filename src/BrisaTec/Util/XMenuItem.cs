using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Util
{
    public class XMenuItem: XAnimatedPanel, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        /// <summary>
        /// Order must match EState and animBools, since a state is used as an index into both
        /// arrays.
        /// </summary>
        private static string[] animClips = new[]
        {
            "MainMenuItemNormal",
            "MainMenuItemHighlighted",
            "MainMenuItemPressed",
            "MainMenuItemDisabled",
            "MainMenuItemDismiss",
            "MainMenuItemAppear"
        };

        /// <summary>
        /// Entry i is the animator bool for EState value i; six entries, one per state.
        /// </summary>
        private static int[] animBools = new[]
        {
            Animator.StringToHash("Normal"),
            Animator.StringToHash("Highlighted"),
            Animator.StringToHash("Pressed"),
            Animator.StringToHash("Disabled"),
            Animator.StringToHash("Dismiss"),
            Animator.StringToHash("Appear")
        };


        //------------------------------------------------------------
        //
        // Inspector fields
        //
        //------------------------------------------------------------ 
        public XPanel   VisiblePanel;
        public XTextLabel Label;
        public GameObject Icon;
        public XPanel   DestinationPanel;
        public bool     Enabled;
        public Action<XMenuItem> Validate;
        public Action   OnClick;
        public string   Tooltip;
        public string   Tooltip2;
        public Color    Tooltip2Color;

        
        //------------------------------------------------------------
        //
        // Public Types
        //
        //------------------------------------------------------------
        public enum EState
        {
            Normal,
            Highlighted,
            Pressed,
            Disabled,
            Dismiss,
            Appear
        }


        //------------------------------------------------------------
        //
        // Private fields
        //
        //------------------------------------------------------------ 
        // Keeping MenuPanel reference in child, so anim behaviours could use it.
        // It might not very pretty design solution, but more sophisticated solution
        // with delegates will be not safe in this case (events could be lost, which 
        // could affect gameplay or scene description, like infinite MainMenu states/animations), 
        // if scene or control will unexpectedly unload (so it`s actually crappy design solution :).
        public XMenuPanel   MenuPanel;


        //------------------------------------------------------------
        //
        // Properties
        //
        //------------------------------------------------------------
        public EState State { get{ return (EState)state; } set{ state = (int)value; } }

        //------------------------------------------------------------
        public bool IsInitialized
        {
            // An item counts as initialized only after Init has given it its MenuPanel.
            get{ return MenuPanel != null; }
        }

        //------------------------------------------------------------
        public bool IsDisabled
        {
            // An item that has not been initialized is treated as disabled, so pointer down and up
            // are ignored until Init runs.
            get{ return State == EState.Disabled || !IsInitialized; }
        }

        //------------------------------------------------------------
        //
        // Public Methods
        //
        //------------------------------------------------------------
        public float GetAnimLength(EState state)
        {
            return base.GetAnimLength((int)state);
        }

        //------------------------------------------------------------ 
        public void Init(XMenuPanel menuPanel)
        {
            // MenuPanel is set before any state change, so IsInitialized already holds when the
            // first state is set.
            MenuPanel = menuPanel;
            initAnimatorData(animBools, animClips);
            SetState( Enabled ? EState.Normal : EState.Disabled);

            if (Icon != null)
            {
                // Out of box, icon MUST be disabled.
                // It can be enabled later by customs
                Icon.gameObject.SetActive(false);
            }
        }

        //------------------------------------------------------------
        public void SetState(EState state)
        {
            // Normal on a disabled item becomes Disabled, so callers can ask for Normal without
            // checking Enabled.
            if(state == EState.Normal && !Enabled)
            {
                state = EState.Disabled; // for convenience 
            }

            // Setting the current state again does nothing, so the animation is not restarted.
            if(State == state)
                return;

            SetAnimState((int)state);

            // Highlighted and Pressed leave Interactable as it is; only the resting states turn it
            // back on.
            switch(state)
            {
                case EState.Normal:
                case EState.Disabled:
                    Interactable = true;
                    break;
                case EState.Dismiss:
                case EState.Appear:
                    Interactable = false;
                    break;
            }
            
        }


        //------------------------------------------------------------
        public void Enable(bool value)
        {
            // Only the animation changes here; the State value stays the same, so a later
            // SetState(Normal) compares against the old state.
            Enabled = value;
            
            switch((EState)state)
            {
                case EState.Normal:
                    if(!value)
                        SetAnimState((int)EState.Disabled); // Because we don't transit to Disabled state in this case, but enabled == false
                    break;
                case EState.Disabled:
                    if(value)
                        SetAnimState((int)EState.Normal);
                    break;
            }
        }

        //------------------------------------------------------------
        public void Preshow(bool immediate)
        {
            // we should always Validate item, during preshow,
            // so we could be sure, that state of item 
            // is actual and natural
            if(Validate != null)
            {
                // Validate runs before the state change, so it can change Enabled and the item
                // then shows as Normal or Disabled to match.
                Validate(this);
            }

            if(immediate)
            {
                SetState(EState.Normal);
            }
            else
            {
                SetState(EState.Appear);
            }
        }

        public void Refresh()
        {
            if(Validate != null)
            {
                Validate(this);
            }
        }

        //------------------------------------------------------------
        //
        // Protected methods
        //
        //------------------------------------------------------------        
        protected override void onAnimSetState()
        {
            // The extra 0.1 seconds gives the appear animation time to finish before the item
            // turns Normal.
            if(State == EState.Appear)
            {
                // This is really crappy design 
                // because we have to know the length of our animation.
                // We must be sure, that menu item will be fully visible, before menu
                // begin to move, otherwise menu item will be invisible, when cursor
                // reaches it and our custom alignment will happen.
                MonoBehaviourUtil.DoAfterDelay(this, GetAnimLength(EState.Appear) + 0.1f, delegate {
                    SetState(EState.Normal);
                });
            }
        }

        //------------------------------------------------------------
        //
        // IPointerHandler interface methods 
        //
        //------------------------------------------------------------ 
        public void OnPointerEnter(PointerEventData eventData)
        {
            MenuPanel.PointerEnter(this, eventData);
        }

        //------------------------------------------------------------
        public void OnPointerExit(PointerEventData eventData)
        {
            MenuPanel.PointerExit(this, eventData);
        }

        //------------------------------------------------------------
        public void OnPointerDown(PointerEventData eventData)
        {
            // Down and up events are dropped for disabled items; enter and exit still reach the
            // panel so tooltips and highlighting work.
            if(!IsDisabled)
            {
                MenuPanel.PointerDown(this, eventData);
            }
        }

        //------------------------------------------------------------
        public void OnPointerUp(PointerEventData eventData)
        {
            if(!IsDisabled)
            {
                MenuPanel.PointerUp(this, eventData);
            }
        }

        //------------------------------------------------------------
        public bool Click()
        {
            // Returns false when no action is set, which tells the panel to open DestinationPanel
            // instead.
            if(OnClick != null)
            {
                OnClick();
                return true;
            }
            return false;
        }

        //------------------------------------------------------------
        public void EnableIcon(bool value)
        {
            if(XDebug.Verify(Icon != null))
            {
                Icon.gameObject.SetActive(value);
            }
        }

        //------------------------------------------------------------
        public bool IsIconEnabled
        {
            get
            {
                // Assumes Icon is set; unlike EnableIcon there is no check here.
                return Icon.gameObject.activeSelf;
            }
        }

        //------------------------------------------------------------
        public void SetLabelKey(string value)
        {
            if(XDebug.Verify(Label != null))
            {
                Label.SetKey(value);
            }
        }
    }
}
