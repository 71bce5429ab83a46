/*
 * Sizes the Fill rect inside the Background rect to show currentValue out of maximumValue. It can
 * also show a formatted "current/max" text and move an anchor to the fill's right edge. The
 * setters for the maximum, the current value and the text toggle redraw only when the value
 * actually changes. Enabling the component or resizing its rect also redraws. UpdateDisplay does
 * nothing while the maximum is zero or negative, so the bar keeps its last layout until a positive
 * maximum is set.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ProgressBar : MonoBehaviour
    {
        public RectTransform Background;
        public RectTransform Fill;
        public RectTransform Filled;
        public Text Text;
        public RectTransform FillRightAnchor;

        /// <summary>
        /// How much of the image is the initial glow on the edges in pixels.
        /// </summary>
        [Tooltip("How much of the image is the initial glow on the edges in pixels.")]
        public float InitialMaskSize;

        [SerializeField]
        private float maximumValue = 0f;
        [SerializeField]
        private float currentValue = 0f;

        public float MaximumValue
        {
            get { return this.maximumValue; }
            set
            {
                if (this.maximumValue != value)
                {
                    this.maximumValue = value;
                    this.UpdateDisplay();
                }
            }
        }

        public float CurrentValue
        {
            get { return this.currentValue; }
            set
            {
                if (this.currentValue != value)
                {
                    this.currentValue = value;
                    this.UpdateDisplay();
                }
            }
        }

        public bool ShowTextValues
        {
            get { return this.showTextValues; }
            set
            {
                if (this.showTextValues != value)
                {
                    this.showTextValues = value;
                    this.UpdateDisplay();
                }
            }
        }
        
        public string TextFormatter = "{0}/{1}";

        /// <summary>
        /// Returns 1 when the maximum is zero, so an empty-range bar reads as complete. Otherwise
        /// it returns the ratio clamped to 0..1, e.g. 30/120 gives 0.25 and 150/100 gives 1.
        /// </summary>
        public float CompletedProportion
        {
            get
            {
                if (this.maximumValue == 0f)
                {
                    return 1f;
                }
                return Mathf.Clamp(this.currentValue / this.maximumValue, 0, 1);
            }
        }

        // Whether to show text values for the bar
        private bool showTextValues = true;

        private void OnEnable()
        {
            this.UpdateDisplay();
        }

        private void OnRectTransformDimensionsChange()
        {
            this.UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            if (this.maximumValue > 0)
            {
                // The background's current width is the reference for every size computed below.
                float backgroundWidth = this.Background.rect.width;

                if ( XDebug.Verify( this.Filled != null) )
                {
                    // Fill representing the full size.
                    this.Filled.sizeDelta = new Vector2(backgroundWidth, this.Filled.sizeDelta.y);
                }

                float emptyMaskWidth = this.InitialMaskSize;
                // With a 200 wide background and InitialMaskSize 10, the fill may range from 10 to
                // 190 here.
                float filledMaskWidth = backgroundWidth - this.InitialMaskSize;

                float fillWidth = 0;
                // Initial glow pop
                if (emptyMaskWidth <= filledMaskWidth)
                {
                    // Maps the proportion onto the span between the two glow edges. With width
                    // 200, mask 10 and proportion 0.25 the result is (200-20)*0.25+10 = 55,
                    // clamped to 10..190. Zero progress still shows the 10 pixel glow.
                    fillWidth = XMath.Clamp( ((backgroundWidth - (this.InitialMaskSize * 2f)) * this.CompletedProportion) + this.InitialMaskSize, emptyMaskWidth, filledMaskWidth );
                }

                // Special case
                if (this.CompletedProportion >= 1f)
                {
                    // Only a complete bar reaches the full width; otherwise the clamp above stops
                    // it at width minus the mask. If the mask is wider than half the background,
                    // the clamp is skipped and an incomplete bar stays at width 0.
                    fillWidth = backgroundWidth;
                }

                this.Fill.sizeDelta = new Vector2(fillWidth, this.Fill.sizeDelta.y);

                if (this.Text != null)
                {
                    if (this.ShowTextValues)
                    {
                        this.Text.gameObject.SetActive(true);
                        // Both values are truncated to long before formatting, so 2.7 shows as 2.
                        // The current value fills {0} and the maximum fills {1}.
                        this.Text.text = string.Format(this.TextFormatter, Localization.GetFormattedNumber((long)this.currentValue), Localization.GetFormattedNumber((long)this.maximumValue));
                    }
                    else
                    {
                        this.Text.gameObject.SetActive(false);
                    }
                }

                if (this.FillRightAnchor != null)
                {
                    // The anchor's x follows the fill's width, while its y is copied from
                    // localPosition.
                    this.FillRightAnchor.anchoredPosition = new Vector2(fillWidth, this.FillRightAnchor.localPosition.y);
                }
            }
        }
    }
}
