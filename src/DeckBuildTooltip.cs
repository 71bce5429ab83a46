/*
 * Tooltip showing two numbers, an investments count and a total, each in its own text field and
 * both in the tooltip's main text.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Shows the essence still needed (investments) and the deck's total essence value.
    /// </summary>
    public class DeckBuildTooltip : UITooltip
    {
        public Text InvestmentsText;
        public Text TotalText;

        public int Investments { get; private set; }
        public int Total { get; private set; }

        public void Init(int investments, int total)
        {
            Investments = investments;
            Total = total;

            if (InvestmentsText != null)
                InvestmentsText.text = investments.ToString();
            if (TotalText != null)
                TotalText.text = total.ToString();
            if (Text != null)
            {
                string format;
                // Uses the localized DeckBuildTooltip format, passing investments then total; if
                // no format is found, 3 and 40 show as "3/40".
                Text.text = Localization.TryGet("DeckBuildTooltip", out format)
                    ? Localization.Format(format, investments, total)
                    : string.Format("{0}/{1}", investments, total);
            }
        }
    }
}
