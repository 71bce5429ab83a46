using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Sits on a full-screen object under a canvas. SafeRect (this object's RectTransform
    /// unless set) is anchored to Screen.safeArea and refitted when the safe area or the screen
    /// size changes.
    /// </summary>
    public class SafeAreaFitter : MonoBehaviour
    {
        [SerializeField] private RectTransform safeRect;

        private Rect lastSafeArea;
        private Vector2 lastScreenSize;

        public RectTransform SafeRect
        {
            get
            {
                if (safeRect == null)
                    safeRect = GetComponent<RectTransform>();
                return safeRect;
            }
        }

        private void Awake()
        {
            fit();
        }

        private void Update()
        {
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            if (Screen.safeArea != lastSafeArea || screenSize != lastScreenSize)
                fit();
        }

        private void fit()
        {
            lastSafeArea = Screen.safeArea;
            lastScreenSize = new Vector2(Screen.width, Screen.height);

            RectTransform rect = SafeRect;
            if (rect == null || Screen.width <= 0 || Screen.height <= 0)
                return;

            Rect safe = lastSafeArea;
            rect.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
            rect.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// The insets of the safe area from each screen edge, divided by the canvas scale factor
        /// (so in the canvas' units). A null canvas gives pixels.
        /// </summary>
        public static Margin GetOffsetsInCanvasCoordinates(Canvas canvas)
        {
            Rect safe = Screen.safeArea;
            float scale = (canvas != null && canvas.scaleFactor > 0f) ? canvas.scaleFactor : 1f;

            float left = safe.xMin;
            float right = Screen.width - safe.xMax;
            float bottom = safe.yMin;
            float top = Screen.height - safe.yMax;

            return new Margin(
                Mathf.Max(0f, left) / scale,
                Mathf.Max(0f, right) / scale,
                Mathf.Max(0f, top) / scale,
                Mathf.Max(0f, bottom) / scale);
        }
    }
}
