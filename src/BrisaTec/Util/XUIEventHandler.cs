using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Util {

    /// <summary>
    /// Concrete subclass so the generic UnityEvent can be serialized and shown in the inspector.
    /// </summary>
    [System.Serializable] public class UnityEvent_PointerEventData : UnityEvent<PointerEventData> { }

    /// <summary>
    /// Common UI Event Handler class, to handle pointer/touch events.
    /// For clicking, need a raycast target enabled.
    /// OnPointerUp will get events even though released over a different element with raycast enabled.
    /// </summary>
    public class XUIEventHandler : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler {

        /// <summary>
        /// Inspector handlers run before the OnClick action.
        /// </summary>
        public UnityEvent_PointerEventData OnPointerClickHandler; // name this to avoid clash with OnClick built into Buttons directly
        public UnityEvent_PointerEventData OnPointerDownHandler;
        public UnityEvent_PointerEventData OnPointerUpHandler;
        /// <summary>
        /// Code-only callback; it is not serialized, so it must be assigned at runtime.
        /// </summary>
        public System.Action OnClick; // extra lambda for convenience

        public void OnPointerClick(PointerEventData eventData) {
            if (OnPointerClickHandler != null) {
                OnPointerClickHandler.Invoke(eventData);
            }
            // also expose Action version
            if (OnClick != null) {
                OnClick();
            }
        }

        public void OnPointerDown(PointerEventData eventData) {
            if (OnPointerDownHandler != null) {
                OnPointerDownHandler.Invoke(eventData);
            }
        }

        public void OnPointerUp(PointerEventData eventData) {
            if (OnPointerUpHandler != null) {
                OnPointerUpHandler.Invoke(eventData);
            }
        }
    }
}
