/*
 * Base for histogram tooltips: it groups cards by their six-slot gem cost and tallies copies per
 * cost in sorted lists. It also picks a width from the concrete tooltip type. buildKey looks up
 * each card in the card database singleton and passes its count to addTooltipCount, so cards with
 * identical costs merge into one entry.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public abstract class CardHistogramTooltipBase : UITooltip
	{
		/// <summary>
		/// Keys with equal gem counts compare as equal, which lets SortedList merge them.
		/// Single-color and zero costs sort before multicolor ones; ties are broken slot by slot.
		/// </summary>
		public class TooltipKey : System.IComparable
		{
			public int[] GemCounts = new int[6];
			public TooltipKey(CardData cardData)
			{
				for (int i=0; i<6; i++)
				{
					GemCounts[i] = cardData.cost[i];
				}
			}

			/// <summary>
			/// Returns true on the second slot with a positive count; a cost of all zeros is not
			/// multicolor.
			/// </summary>
			public bool isMulticolor()
			{
				bool foundGem = false;
				for (int i=0; i<GemCounts.Length; i++)
				{
					if (GemCounts[i] > 0)
					{
						if (foundGem)
						{
							return true;
						}

						foundGem = true;
					}
				}

				return false;
			}

			public int CompareTo(object obj)
			{
				TooltipKey key = obj as TooltipKey;
				if (key == null)
				{
					return 0;
				}

				bool diffMulticolor = isMulticolor();
				bool otherMulticolor = key.isMulticolor();
				if (diffMulticolor != otherMulticolor)
				{
					return (diffMulticolor) ? 1 : -1;
				}

				for (int i=0; i<6; i++)
				{
					if (GemCounts[i] > key.GemCounts[i])
						return 1;
					if (GemCounts[i] < key.GemCounts[i])
						return -1;
				}

				return 0;
			}
		}
		public static float XBias = -5.0f;
		public static float HorizontalMargin = 12.0f;

		public abstract void Init(CardList deck, CardList bar, string tooltipLabel);

		/// <summary>
		/// Dispatches on the prefab's concrete type; null input or an unknown subtype returns 0.
		/// </summary>
		public static float CalculateWidth(CardHistogramTooltipBase prefab, CardList deck, CardList bar)
		{
			if (!XDebug.Verify((prefab != null) &&
							  (deck != null) &&
							  (bar != null)))
			{
				return 0.0f;
			}

			if (prefab as CardHistogramTooltip != null)
			{
				return HorizontalMargin + CardHistogramTooltip.CalculateWidth(deck, bar);
			}
			else if (prefab as CardHistogramTooltipCost != null)
			{
				return HorizontalMargin + CardHistogramTooltipCost.CalculateWidth(deck, bar);
			}
			else if (prefab as CardHistogramTooltipType != null)
			{
				return HorizontalMargin + CardHistogramTooltipType.CalculateWidth(deck, bar);
			}

			XDebug.LogError("Unhandled tooltip prefab");
			return 0.0f;
		}
		
		protected static void addTooltipCount(SortedList<TooltipKey, int> tooltipCounts, CardData cardData, int count)
		{
			TooltipKey key = new TooltipKey(cardData);

			// A new key is added only for a non-negative count. For an existing key a negative sum
			// is clamped to 0, and the key is removed at 0; e.g. 3 then -3 drops the entry.
			if (!tooltipCounts.ContainsKey(key))
			{
				if (XDebug.Verify((count >= 0)))
				{
					tooltipCounts.Add(key, count);
				}
			}
			else
			{
				int newCount = tooltipCounts[key] + count;
				if (!XDebug.Verify((newCount >= 0)))
				{
					newCount = 0;
				}

				if (newCount > 0)
				{
					tooltipCounts[key] = newCount;
				}
				else
				{
					tooltipCounts.Remove(key);
				}
			}
		}

		protected static void buildKey(CardList deck, CardList bar, SortedList<TooltipKey, int> deckCounts, SortedList<TooltipKey, int> barCounts)
		{
			if (XDebug.Verify(deck != null))
			{
				foreach (var entry in deck)
				{
					CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(entry.Key);
					addTooltipCount(deckCounts, cardData, (int)entry.Value);
				}
			}

			if (XDebug.Verify(bar != null))
			{
				foreach (var entry in bar)
				{
					CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(entry.Key);
					addTooltipCount(barCounts, cardData, (int)entry.Value);
				}
			}
		}
	}
}
