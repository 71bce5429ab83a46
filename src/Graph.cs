/*
 * Turns a series of values into points spread across this object's RectTransform rectangle. Each
 * call replaces Points and reads the rectangle as it is at that moment, so the points do not
 * follow later resizes until UpdateData runs again.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class Graph : MonoBehaviour
    {
        /// <summary>The values as points in the graph's local rectangle, oldest on the left.</summary>
        public Vector2[] Points { get; private set; } = new Vector2[0];

        public void UpdateData(float[] values, float min, float max)
        {
            // A null or empty series leaves an empty array, never null.
            if (values == null || values.Length == 0)
            {
                Points = new Vector2[0];
                return;
            }
            RectTransform rt = transform as RectTransform;
            // An object without a RectTransform falls back to a unit rectangle, so points stay in
            // 0..1.
            Rect rect = rt != null ? rt.rect : new Rect(0f, 0f, 1f, 1f);
            float range = max - min;
            var points = new Vector2[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Values are evenly spaced left to right; with one value it sits at the left edge.
                // For example, three values go to x = 0, 0.5 and 1 of the width.
                float x = values.Length > 1 ? i / (float)(values.Length - 1) : 0f;
                // Values outside min..max are clamped to the edges. For example, with min 0, max
                // 10 and a height of 50, the value 4 lands 20 above yMin. When max is not above
                // min, every point sits on the bottom edge.
                float y = range > 0f ? Mathf.Clamp01((values[i] - min) / range) : 0f;
                points[i] = new Vector2(rect.xMin + x * rect.width, rect.yMin + y * rect.height);
            }
            Points = points;
        }
    }
}
