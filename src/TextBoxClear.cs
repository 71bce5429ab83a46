using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Toggle clear button's visibility.
    /// Shrink/expand text to prevent it from conflicting with the clear button.
    /// Clear the text box when the clear button is pressed.
    /// </summary>
    public class TextBoxClear : MonoBehaviour
    {
        public InputField TextBox;
        public RectTransform Text;
        public Button ClearButton;

        /// <summary>
        /// These widths are cached; call CalculateSizes again if the box or button is resized at
        /// runtime.
        /// </summary>
        private float TextBoxWidth;
        private float ClearButtonWidth;
        private float PivotDx;  // pivot delta relative to TextBox center

        void Awake()
        {
            CalculateSizes();
        }

        public void CalculateSizes()
        {
            ClearButtonWidth = ClearButton.GetComponent<RectTransform>().sizeDelta.x;
            TextBoxWidth = TextBox.GetComponent<RectTransform>().sizeDelta.x;
            // Shifts the pivot by half the button's share of the width. Example: box 200, button
            // 40 gives (1 - 160/200) * 0.5 = 0.1. A zero-width box gives 0 to avoid dividing by
            // zero.
            PivotDx = (TextBoxWidth != 0) ? (1 - (TextBoxWidth - ClearButtonWidth) / TextBoxWidth) * 0.5f : 0;
        }

        public void OnTextChanged(string value)
        {
            // Acts only when the state flips, so the text is narrowed and widened exactly once
            // each way.
            if (!string.IsNullOrEmpty(value) && !ClearButton.gameObject.activeSelf)
            {
                ClearButton.gameObject.SetActive(true);

                // Need to store initial left and right position because the pivot update also updates them.
                var maxX = Text.offsetMax.x;
                var minX = Text.offsetMin.x;
                Text.pivot = new Vector2(Text.pivot.x + PivotDx, Text.pivot.y);
                // Don't need to compensate for pivot update since it equals putting back to initial
                Text.offsetMax = new Vector2(maxX - ClearButtonWidth, Text.offsetMax.y);
                Text.offsetMin = new Vector2(minX, Text.offsetMin.y);
            }
            else if (string.IsNullOrEmpty(value) && ClearButton.gameObject.activeSelf)
            {
                ClearButton.gameObject.SetActive(false);

                var maxX = Text.offsetMax.x;
                var minX = Text.offsetMin.x;
                // Exactly undoes the show branch: the pivot moves back and the right edge regains
                // the button width.
                Text.pivot = new Vector2(Text.pivot.x - PivotDx, Text.pivot.y);
                Text.offsetMax = new Vector2(maxX + ClearButtonWidth, Text.offsetMax.y);
                Text.offsetMin = new Vector2(minX, Text.offsetMin.y);
            }
        }

        public void Clear()
        {
            TextBox.text = string.Empty;
        }
    }
}
