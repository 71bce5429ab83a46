using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {
    /// <summary>
    /// Extended toggle
    /// </summary>
    public class XToggle : Toggle {

        /// <summary>
        /// Sound played on Toggle On
        /// </summary>
        public MObject ToggleOnSound;

        /// <summary>
        /// Sound played on Toggle Off
        /// </summary>
        public MObject ToggleOffSound;

        /// <summary>
        /// Sound played on Pressed state
        /// </summary>
        public MObject PressSound;

        /// <summary>
        /// Sound played when hovering over
        /// </summary>
        public MObject HoverSound;

        /// <summary>
        /// The image component for the background element which displays the icon.
        /// </summary>
        public Image Icon;

        /// <summary>
        /// Hash computed once; the animator controller needs a bool parameter named "Toggled".
        /// </summary>
        private static readonly int AnimatorParamToggled = Animator.StringToHash("Toggled");

        public bool AutoUpdateInteractable;

        /// <summary>
        /// Needed only when AutoUpdateInteractable is set; a missing group fails the Verify check.
        /// </summary>
        private CanvasGroup CanvasGroup;

        protected override void Awake() {
            base.Awake();
            this.CanvasGroup = GetComponent<CanvasGroup>();

            // Listener added in Awake so state changes made by code also update the animator.
            onValueChanged.AddListener(onValueChangedCallback);
        }

        private void updateState() {
            // Animator parameters are only set while active, so OnEnable reapplies the state.
            if ((animator != null) && isActiveAndEnabled) {
                animator.SetBool(AnimatorParamToggled, isOn);
            }

            if (AutoUpdateInteractable) {
                if (XDebug.Verify(CanvasGroup != null)) {
                    // While on, the toggle stops taking raycasts so it cannot be clicked off
                    // again.
                    CanvasGroup.blocksRaycasts = !isOn;

                    if (isOn) {
                        // Drops UI focus from a toggle that just became non-interactive;
                        // EventSystem.current may be null.
                        var selectedObject = EventSystem.current?.currentSelectedGameObject;
                        if (selectedObject == gameObject) {
                            EventSystem.current.SetSelectedGameObject(null);
                        }
                    }
                }
            }
        }

        protected override void OnEnable() {
            base.OnEnable();
            updateState();
        }

        // Events

        /// <summary>
        /// On Toggle value changed event callback. Updates the animator and interactable state.
        /// </summary>
        /// <param name="value">If set to <c>true</c> value.</param>
        private void onValueChangedCallback(bool value) {
            updateState();
        }

        /// <summary>
        /// Raises the Pointer subevent of Click event which this time will
        /// play click sound if Interactable is enabled.
        /// </summary>
        /// <param name="eventData">Event data from the Unity's UI Event System.</param>
        public override void OnPointerClick(PointerEventData eventData) {
            // Captured before the base call, which may change state; the sound follows the new
            // isOn value.
            var wasInteractable = interactable;
            // We call the base's implementation so the click logic is not altered.
            base.OnPointerClick(eventData);
            // If the Toggle was interractable then we play it's click sound.
            if (wasInteractable) {
                if (isOn) {
                    ToggleOnSound?.Play2D();
                } else {
                    ToggleOffSound?.Play2D();
                }
            }
        }

        /// <summary>
        /// Raises the Pointer subevent of Down event which this time will play
        /// pressed sound if Interactable is enabled.
        /// </summary>
        /// <param name="eventData">Event data from the Unity's UI Event System.</param>
        public override void OnPointerDown(PointerEventData eventData) {
            // The press sound plays before the base handling of the press.
            if (interactable) { 
                PressSound?.Play2D();
            }
            base.OnPointerDown(eventData);
        }

        /// <summary>
        /// Raises the pointer subevent of Up event.
        /// </summary>
        /// <param name="eventData">Event data from the Unity's UI Event System.</param>
        public override void OnPointerUp(PointerEventData eventData) {
            base.OnPointerUp(eventData);
        }

        /// <summary>
        /// Raises the pointer subevent of Enter event which this time will play
        /// hover sound if Interactable is enabled.
        /// </summary>
        /// <param name="eventData">Event data from the Unity's UI Event System.</param>
        public override void OnPointerEnter(PointerEventData eventData) {
            if (interactable) {
                HoverSound?.Play2D();
            }

            base.OnPointerEnter(eventData);
        }
    }
}
