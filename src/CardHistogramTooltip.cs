/*
 * Lays out a two-column tooltip of card costs, one row per distinct gem cost with its card count,
 * with deck rows on the left and bar rows on the right. Init builds both tallies through buildKey,
 * sizes the tooltip and both panels from them, then fills each panel with rows. The static
 * CalculateWidth repeats only the width part, so it needs no instance.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CardHistogramTooltip : CardHistogramTooltipBase
	{
		public CardHistogramTooltipEntry EntryPrefab;
		public RectTransform LeftPanel;
		public RectTransform RightPanel;

		public Text RightLabel;

		/// <summary>
		/// Rows start TopMargin below the panel top and sit Spacing apart; VerticalMargin only adds
		/// to the total height.
		/// </summary>
		public static float TopMargin = 36.0f;
		public static float VerticalMargin = 12.0f;
		public static float Spacing = 30.0f;

		/// <summary>
		/// A column is BaseWidth plus GemSpacing per gem in its widest row, and never narrower than
		/// MinWidth.
		/// </summary>
		public static float BaseWidth = 78.0f;
		public static float MinWidth = 120.0f;
		public static float GemSpacing = 26.0f;
		public static int MaxWidthInGems = 4;
		
		public static float CalculateWidth(CardList deck, CardList bar)
		{
			SortedList<TooltipKey, int> deckCounts = new SortedList<TooltipKey, int>();
			SortedList<TooltipKey, int> barCounts = new SortedList<TooltipKey, int>();

			buildKey(deck, bar, deckCounts, barCounts);

			float width1 = calculateWidth(deckCounts);
			float width2 = calculateWidth(barCounts);
			float totalWidth = HorizontalMargin + width1 + width2;
			return totalWidth;
		}

		private static float calculateWidth(SortedList<TooltipKey, int> counts)
		{
			// Example: a widest row of 5 gems is capped to 4, giving 78 + 26*4 = 182; a 1-gem row
			// gives 104, which is raised to 120.
			return XMath.Max<float>(MinWidth, BaseWidth + (GemSpacing * getMaxGems(counts)));
		}

		public override void Init(CardList deck, CardList bar, string tooltipLabel)
		{
			if (!XDebug.Verify((EntryPrefab != null) &&
							  (deck != null) &&
							  (bar != null) &&
							  (LeftPanel != null) &&
							  (RightPanel != null)))
			{
				return;
			}
			
			RectTransform rt = GetComponent<RectTransform>();
			if (!XDebug.Verify(rt != null))
			{
				return;
			}

			SortedList<TooltipKey, int> deckCounts = new SortedList<TooltipKey, int>();
			SortedList<TooltipKey, int> barCounts = new SortedList<TooltipKey, int>();

			buildKey(deck, bar, deckCounts, barCounts);
			float width1 = calculateWidth(deckCounts);
			float height1 = Spacing * deckCounts.Count;

			float width2 = calculateWidth(barCounts);
			float height2 = Spacing * barCounts.Count;

			float totalWidth = HorizontalMargin + width1 + width2;
			// Example: 3 deck rows and 5 bar rows give 36 + 12 + 5*30 = 198.
			float totalHeight = TopMargin + VerticalMargin + XMath.Max<float>(height1, height2);


			rt.sizeDelta = new Vector2(totalWidth, totalHeight);
								
			LeftPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width1);
			RightPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width2);

			if (XDebug.Verify(RightLabel != null))
			{
				RightLabel.text = tooltipLabel;
			}

			initEntries(LeftPanel, deckCounts);
			initEntries(RightPanel, barCounts);
		}

		private void initEntries(RectTransform panel, SortedList<TooltipKey, int> counts)
		{
			List<CardHistogramTooltipEntry> children = getExistingChildren(panel);

			// Existing rows are reused in order, surplus rows destroyed and missing ones made from
			// EntryPrefab; i carries across the three loops, so at most one of the last two runs.
			// Row i sits at y = -36 - 30*i, e.g. -96 for i = 2.
			int i = 0;
			for (; i < children.Count && i < counts.Count; i++)
			{
				children[i].Init(counts.Keys[i], counts.Values[i], -TopMargin - (i * Spacing));
			}

			for (; i < children.Count; i++)
			{
				Destroy(children[i].gameObject);
			}

			for (; i < counts.Count; i++)
			{
				Instantiate<CardHistogramTooltipEntry>(EntryPrefab, panel).Init(counts.Keys[i], counts.Values[i], -TopMargin - (i * Spacing));
			}
		}

		/// <summary>
		/// Each key's gems are summed, so costs {2,0,1,...} count as 3; an empty list gives 0.
		/// </summary>
		public static int getMaxGems(SortedList<TooltipKey, int> counts)
		{
			int maxCount = 0;
			foreach (var tooltipCount in counts)
			{
				int count = 0;
				foreach (int gem in tooltipCount.Key.GemCounts)
				{
					count += gem;
				}
				maxCount = XMath.Max<int>(maxCount, count);
			}

			return XMath.Min<int>(maxCount, MaxWidthInGems);
		}

		private List<CardHistogramTooltipEntry> getExistingChildren(RectTransform panel)
		{
			List<CardHistogramTooltipEntry> children = new List<CardHistogramTooltipEntry>();

			// Collects only direct children that have an entry component, in sibling order.
			foreach (Transform child in panel)
			{
				var entry = child.GetComponent<CardHistogramTooltipEntry>();
				if (entry != null)
				{
					children.Add(entry);
				}
			}

			return children;
		}
	}
}
