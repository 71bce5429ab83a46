/*
 * Drives a dialog box with a portrait, a text field and an advance indicator through an Animator,
 * and raises OnClickEvent when clicked. Show sets the portrait and text and sets the Show bool;
 * Hide clears it and runs a completion callback once the dialog deactivates, either at once or
 * when OnHideTrigger is called. ChangeText buffers text and fires one trigger, and
 * OnChangeTextTrigger later applies the newest buffered text. The clickable area takes pointer
 * hits only after ShowAdvanceIndicator(true) and until HideAdvanceIndicator.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class CharacterDialog : MonoBehaviour
    {
        private static readonly int AnimatorParamChangeText = Animator.StringToHash("Change Text");
        private static readonly int AnimatorParamShow = Animator.StringToHash("Show");

        public Animator DialogAnimator;
        public RawImage DialogPortrait;

        public TextMeshProUGUI DialogText;
        public LerpToggleCanvasGroup AdvanceIndicatorLerp;

        public GameObject ClickableArea;

        string PendingDialogText;
        /// <summary>
        /// True while a change-text trigger is set but not yet applied, which keeps repeated
        /// ChangeText calls to a single trigger.
        /// </summary>
        bool ChangeTextTriggered;

        public event EventHandler OnClickEvent;

        public Texture portrait {
            get { return DialogPortrait != null ? DialogPortrait.texture : null; }
        }

        public bool Shown {
            get; private set;
        }

        private void Awake()
        {
            if(XDebug.Verify(AdvanceIndicatorLerp != null))
            {
                AdvanceIndicatorLerp.gameObject.SetActive(false);
            }
            // The indicator starts hidden, and the clickable area ignores pointer hits until
            // ShowAdvanceIndicator.
            setClickable(false);
        }

        public void SetDuration(float duration)
        {
        }
        public void Click()
        {
            if(OnClickEvent != null)
            {
                OnClickEvent(this, EventArgs.Empty);
            }
        }

        void setClickable(bool clickable)
        {
            if(XDebug.Verify(ClickableArea != null))
            {
                var clickableGraphic = ClickableArea.GetComponent<BrisaTec.Util.TouchableGraphic>();
                if(XDebug.Verify(clickableGraphic != null))
                {
                    clickableGraphic.raycastTarget = clickable;
                }
            }
        }

        public void ChangeText(string text)
        {
            PendingDialogText = text;
            // ChangeText("a") then ChangeText("b") before the trigger is handled sets one trigger,
            // and OnChangeTextTrigger then shows "b".
            if(!ChangeTextTriggered)
            {
                DialogAnimator.SetTrigger(AnimatorParamChangeText);
                ChangeTextTriggered = true;
            }
        }
        public void ShowAdvanceIndicator(bool clickable = true)
        {
            if(XDebug.Verify(AdvanceIndicatorLerp != null))
            {
                // Clearing completion handlers first keeps a deactivation queued by an earlier
                // HideAdvanceIndicator from switching the indicator off after it is shown again.
                AdvanceIndicatorLerp.ClearOnLerpComplete();
                AdvanceIndicatorLerp.gameObject.SetActive(true);
                AdvanceIndicatorLerp.IsOn = true;
            }
            setClickable(clickable);
        }
        public void HideAdvanceIndicator()
        {
            if(XDebug.Verify(AdvanceIndicatorLerp != null))
            {
                // The indicator is deactivated only when the fade-out completes, so it stays
                // visible while fading.
                AdvanceIndicatorLerp.SetIsOnWithComplete(false,
                    (s,a)=>
                    {
                        AdvanceIndicatorLerp.gameObject.SetActive(false);
                    }
                );
            }
            setClickable(false);
        }
        public void Show(BrisaTec.GUID framing, string text, float duration)
        {
            var portrait = CardUtil.LoadTexture(framing, ArtTextureQuality.Default);
            var uvRect = ArtDatabase.Instance.GetUVRect(framing, portrait);

            Show(portrait, uvRect, text, duration);
        }

        public void SetPortrait(Texture2D portrait, Rect uvRect)
        {
            if(XDebug.Verify(DialogPortrait != null))
            {
                DialogPortrait.texture = portrait;
                DialogPortrait.uvRect = uvRect;
            }
        }

        public void Show(Texture2D portrait, Rect uvRect, string text, float duration)
        {
            SetPortrait(portrait, uvRect);
            Show(text, duration);
        }

        public void Show(string text, float duration)
        {
            // A callback still pending from an earlier Hide is dropped, so it will not run when
            // this showing ends.
            XDebug.Verify(onHideComplete == null);
            onHideComplete = null;

            Shown = true;
            gameObject.SetActive(true);
            if(XDebug.Verify(DialogText != null))
            {
                DialogText.text = text;
            }
            if(XDebug.Verify(DialogAnimator != null))
            {
                // Clearing the buffered text and the trigger stops an earlier ChangeText from
                // replacing the text just set.
                PendingDialogText = "";
                DialogAnimator.ResetTrigger(AnimatorParamChangeText);
                ChangeTextTriggered = false;

                DialogAnimator.SetBool(AnimatorParamShow, true);
            }

            SetDuration(duration);
        }

        void OnChangeTextTrigger()
        {
            // Does nothing when Show cleared the pending change in between.
            if(ChangeTextTriggered)
            {
                if(XDebug.Verify(DialogText != null))
                {
                    DialogText.text = PendingDialogText;
                }
                PendingDialogText = "";
                ChangeTextTriggered = false;
            }
        }

        void OnHideTrigger()
        {
            onHidden();
        }
        void onHidden()
        {
            gameObject.SetActive(false);
            if(onHideComplete != null)
            {
                // The field is cleared before the call so that the callback may call Show or Hide
                // again without failing their check that no callback is pending.
                var hideComplete = onHideComplete;
                onHideComplete = null;
                hideComplete();
            }
        }
        public void Hide(bool immediate = false, Action hideComplete = null)
        {
            XDebug.Verify(Shown);
            XDebug.Verify(onHideComplete == null);
            // Shown turns false at once, before any hide animation ends.
            Shown = false;

            // An already inactive dialog completes its hide at once instead of waiting on the
            // animator.
            if(!gameObject.activeSelf)
            {
                immediate = true;
            }

            onHideComplete = hideComplete;
            DialogAnimator.SetBool(AnimatorParamShow, false);

            if(immediate)
            {
                onHidden();
            }
        }

        private Action onHideComplete;
    }
}
