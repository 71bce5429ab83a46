/*
 * Moves a LayoutElement's minimum width and height between an off size and an on size as the
 * inherited lerp toggle progresses.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class DraftPicksContainerResizer : LerpToggleBase
    {
        public LayoutElement layoutElement;
        public Vector2 sizeDeltaOn;
        public Vector2 sizeDeltaOff;

        public RectTransform RectTransform { get; private set; }

        void Awake()
        {
            RectTransform = GetComponent<RectTransform>();
        }

        protected override void UpdateAffected()
        {
            if (layoutElement != null)
            {
                // At proportion 0 this gives sizeDeltaOff and at 1 sizeDeltaOn; e.g. 0.5 between
                // (100, 0) and (300, 0) gives a min width of 200.
                Vector2 sizeDelta = Vector2.Lerp(sizeDeltaOff, sizeDeltaOn, conversionProportion);
                layoutElement.minWidth = sizeDelta.x;
                layoutElement.minHeight = sizeDelta.y;
            }
        }
    }
}
