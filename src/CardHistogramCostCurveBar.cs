using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CardHistogramCostCurveBar : MonoBehaviour
    {
        /// <summary>Stretched from the bottom to the bar's share of the chart height.</summary>
        public RectTransform Fill;
        public Text CountText;

        public int Count { get; private set; }

        private CardHistogramCostCurve curve;

        /// <summary>Empties the bar before the chart is refilled.</summary>
        public void Init(CardHistogramCostCurve curve)
        {
            this.curve = curve;
            Count = 0;
            refresh();
        }

        public void Add(CardData card, int count)
        {
            if (!XDebug.Verify(card != null && count >= 0))
            {
                return;
            }
            Count += count;
            refresh();
        }

        /// <summary>Bar height as a share of the chart: Count over the chart's MaxValue, at most 1.</summary>
        public float Proportion
        {
            get
            {
                float max = curve != null ? curve.MaxValue : 0f;
                if (max <= 0f)
                {
                    return Count > 0 ? 1f : 0f;
                }
                return Mathf.Clamp01(Count / max);
            }
        }

        private void refresh()
        {
            if (Fill != null)
            {
                Fill.anchorMin = new Vector2(Fill.anchorMin.x, 0f);
                Fill.anchorMax = new Vector2(Fill.anchorMax.x, Proportion);
                float padding = curve != null ? curve.BarPadding : 0f;
                Fill.offsetMin = new Vector2(padding, 0f);
                Fill.offsetMax = new Vector2(-padding, 0f);
            }
            if (CountText != null)
            {
                CountText.text = Count > 0 ? Count.ToString() : string.Empty;
            }
        }
    }
}
