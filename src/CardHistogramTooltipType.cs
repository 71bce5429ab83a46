/*
 * Tooltip of fixed width that shows the bar's cards as a gem-cost pie and a cost curve under the
 * given label.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardHistogramTooltipType : CardHistogramTooltipBase
	{
		public static float Width = 260.0f;

		public CardHistogramPieGems GemsPie;
		public CardHistogramCostCurve CostCurve;

		public GameObject[] Separators;

		public static float CalculateWidth(CardList deck, CardList bar)
		{
			// Always Width, whatever the lists hold.
			return Width;
		}

		public override void Init(CardList deck, CardList bar, string tooltipLabel)
		{
			if (XDebug.Verify(Text != null))
			{
				Text.text = tooltipLabel;
			}

			bool separatorsVisible = false;
			if (XDebug.Verify(GemsPie != null))
			{
				SortedList<TooltipKey, int> deckCounts = new SortedList<TooltipKey, int>();
				SortedList<TooltipKey, int> barCounts = new SortedList<TooltipKey, int>();

				buildKey(deck, bar, deckCounts, barCounts);
				// Only the bar tally feeds the pie. Separators are shown if the pie or the curve
				// reports true from InitEntries, and hidden otherwise, even when both are missing.
				separatorsVisible |= GemsPie.InitEntries(barCounts);
			}
			if (XDebug.Verify(CostCurve != null))
			{
				separatorsVisible |= CostCurve.InitEntries(bar);
			}

			showSeparators(separatorsVisible);
		}

		private void showSeparators(bool value)
		{
			if (Separators != null)
			{
				foreach (var separator in Separators)
				{
					if (separator != null)
					{
						separator.SetGameObjectActive(value);
					}
				}
			}
		}
	}
}
