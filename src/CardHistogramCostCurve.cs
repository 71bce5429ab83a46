/*
 * Fills a cost curve from a card list: each bar is initialized with this curve as owner, each guid
 * is looked up in the card database, and its count goes to the bar for its clamped cost. With no
 * usable card, the object is hidden and false is returned.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardHistogramCostCurve : MonoBehaviour
	{
		[HideInInspector, SerializeField] public CardHistogramCostCurveBar[] Bars = new CardHistogramCostCurveBar[8];
		public float BarPadding;
		public float MaxValue;

		public bool InitEntries(CardList cards)
		{
			if (!XDebug.Verify(Bars != null && cards != null))
			{
				gameObject.SetGameObjectActive(false);
				return false;
			}

			bool foundCards = false;
			for (int i = 0; i < Bars.Length; ++i)
			{
				if (XDebug.Verify(Bars[i] != null))
					Bars[i].Init(this);
			}

			foreach (var elem in cards)
			{
				var guid = elem.Key;
				var count = elem.Value;

				CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
				if (!XDebug.Verify(card != null) || count == 0)
					continue;

				var index = XMath.Clamp(card.ConvertedManaCost-1, 0, Bars.Length-1);
				Bars[index].Add(card, (int) count);
				foundCards = true;
			}

			if (!foundCards)
				gameObject.SetGameObjectActive(false);
			return foundCards;
		}
	}
}
