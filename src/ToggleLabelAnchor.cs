/*
 * Keeps a label's RectTransform inset beside a companion rect, re-applying it at Start and every
 * Update, in edit mode too; the inset is the companion's width plus Padding, or zero without one.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
    [ExecuteInEditMode]
    public class ToggleLabelAnchor : MonoBehaviour {
        public enum LabelAnchor { Left, Right };
        public LabelAnchor Anchor = LabelAnchor.Right;

        public RectTransform AnchorTransform;
        public float Padding;

        private RectTransform rectTransform;

        /// <summary>
        /// Caches the RectTransform that updateAnchor edits, so Awake must run before Start or
        /// Update.
        /// </summary>
        void Awake() {
            rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Right moves the left edge in, Left moves the right edge in, keeping vertical offsets;
        /// width 20 and Padding 4 give offsetMin.x 24 or offsetMax.x -24.
        /// </summary>
        private void updateAnchor() {
            if (Anchor == LabelAnchor.Right) {
                float offset = 0;
                if (AnchorTransform != null) {
                    offset = AnchorTransform.sizeDelta.x + Padding;
                }

                rectTransform.offsetMin = new Vector2(offset, rectTransform.offsetMin.y);
                rectTransform.offsetMax = new Vector2(0, rectTransform.offsetMax.y);
            } else {
                float offset = 0;
                if (AnchorTransform != null) {
                    offset = AnchorTransform.sizeDelta.x + Padding;
                }

                rectTransform.offsetMin = new Vector2(0, rectTransform.offsetMin.y);
                rectTransform.offsetMax = new Vector2(-offset, rectTransform.offsetMax.y);
            }
        }

        public void Start() {
            updateAnchor();
        }

        public void Update() {
            updateAnchor();
        }
    }
}
