// The deck editor's tooltip on the deck count — how much essence the deck's missing cards would cost out of the whole deck's cost.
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
                Text.text = Localization.TryGet("DeckBuildTooltip", out format)
                    ? Localization.Format(format, investments, total)
                    : string.Format("{0}/{1}", investments, total);
            }
        }
    }
}
