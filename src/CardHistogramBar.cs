/*
 * One histogram column that counts cards and draws them as colored segments, one per mana type,
 * stacked inside its rect. Add adjusts Count, the count label and the segment counts, then
 * UpdatePositions restacks. Segment heights scale against the owning CardHistogram's MaxValue and
 * BarPadding, and the owner calls OnMaxValueChanged when that scale rises. Its own CardList is
 * passed to the hover tooltip together with the owner's.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardHistogramBar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		RectTransform Background;
		public CardHistogram CardHistogram;

		public int Count { get; private set; }
		public Text CountText;
		public string TooltipLabel { get; set; }

		/// <summary>
		/// Count is fractional because a card's copies are split across all mana types it costs.
		/// </summary>
		class ColorSegment
		{
			public RectTransform Segment;
			public float Count;
			public ColorSegment(RectTransform segment)
			{
				Segment = segment;
			}
		}
		Dictionary<ManaType, ColorSegment> manaTypeToSegment = new Dictionary<ManaType, ColorSegment>();	// --> Regular mana cost (not cost per type)

		private CardList cardList	= new CardList();
		public CardList CardList	{ get { return cardList; } }
		/// <summary>
		/// Prefab for that card's tooltip
		/// </summary>
		public CardHistogramTooltipBase	TooltipPrefab;

		void Awake() { Background = GetComponent<RectTransform>(); }

		void Start()
		{
			if (Count <= 0)
			{
				if (XDebug.Verify(CountText != null))
					CountText.gameObject.SetActive(false);
			}
		}

		public void Clear()
		{
			foreach (var item in manaTypeToSegment)
				if (XDebug.Verify(item.Value != null && item.Value.Segment != null))
					Destroy(item.Value.Segment.gameObject);
			manaTypeToSegment.Clear();

			Count = 0;
			CountText.gameObject.SetActive(false);
			cardList.Clear();
		}

		public void	Add(CardData cardData, int count)	// "count" can be negative
		{
			// A removal larger than the current Count is cut to -Count, so Count never goes
			// negative; if Count is already 0, nothing happens. Example: Count 2 with count -5
			// becomes count -2, leaving Count at 0.
			if (!XDebug.Verify(Count + count >= 0))
			{
				count = -Count;
				if (count == 0)
					return;
			}

			Count += count;

			if (XDebug.Verify(CountText != null))
			{
				CountText.gameObject.SetActive(Count > 0);
				CountText.text = Count.ToString();
			}

			// Copies are split evenly over the mana types with a nonzero cost, so 3 copies of a
			// card costing two types add 1.5 to each segment. A card with no such cost changes
			// Count but no segment.
			int manaTypes = 0;
			for (int i = 0; i < 6; ++i)
				if (cardData.GetCost(i) > 0)
					++manaTypes;

			for (int i = 0; i < 6; ++i)
				if (cardData.GetCost(i) > 0)
					increment((ManaType)i, (manaTypes != 0 ? 1f / manaTypes : 1f) * count);

			UpdatePositions();

			if (count > 0)
				cardList.AddCard(cardData.guid, (uint) count);
			else
				cardList.RemoveCard(cardData.guid, (uint) (-count));
		}

		/// <summary>
		/// Creates the segment from the per-type prefab on first use, with Clear placed first among
		/// siblings. Height is the segment count over MaxValue, clamped to 0..1, times the bar
		/// height minus the CountText width. Example: count 10, MaxValue 40 and 200 usable height
		/// give 50.
		/// </summary>
		void increment(ManaType manaType, float count)
		{
			var seg = default(ColorSegment);
			if (!manaTypeToSegment.TryGetValue(manaType, out seg))
			{
				var colorSegments = GlobalSingleton<GameDatabase>.Instance.prefabs.CardHistogramColorSegments;
				if (XDebug.Verify(colorSegments.IsValidIdx((int)manaType)))
				{
					var segment = Instantiate(colorSegments[(int)manaType], Background, false);
					if (manaType == ManaType.Clear)
						segment.SetAsFirstSibling();

					seg = new ColorSegment(segment);
					manaTypeToSegment[manaType] = seg;
				}
			}

			seg.Count += count;

			float barWidth	= Background.rect.width;
			float barHeight	= Background.rect.height - (CountText != null ? CountText.GetComponent<RectTransform>().rect.width : 0f);	// Achtung. Note that CountText.rect.height is not good, use width instead (is square).
			seg.Segment.sizeDelta = new Vector2(barWidth - CardHistogram.BarPadding, XMath.Clamp(seg.Count / CardHistogram.MaxValue, 0f, 1f) * barHeight);
		}

		public void	OnMaxValueChanged(float newMaxValue)
		{
			// Heights here use the full rect height; UpdatePositions restacks afterwards.
			float barWidth	= Background.rect.width;
			float barHeight	= Background.rect.height;

			foreach (var item in manaTypeToSegment.Values)
				item.Segment.sizeDelta = new Vector2(barWidth - CardHistogram.BarPadding, XMath.Clamp(item.Count / CardHistogram.MaxValue, 0f, 1f) * barHeight);
			UpdatePositions();
		}

		/// <summary>
		/// Stacks segments bottom up in mana-type order, anchoring each at the summed heights below
		/// it, then places the Clear segment at the running height.
		/// </summary>
		void UpdatePositions()
		{
			var width	= Background.rect.width;
			var height	= Background.rect.height;

			float lastHeight	= 0f;
			for (int i = 0; i < 6; ++i)
			{
				var segment = default(ColorSegment);
				if (manaTypeToSegment.TryGetValue((ManaType)i, out segment))
				{
					segment.Segment.anchoredPosition = new Vector2(0f, lastHeight);
					segment.Segment.sizeDelta = new Vector2(width - CardHistogram.BarPadding, XMath.Clamp(segment.Count / CardHistogram.MaxValue, 0f, 1f) * height);

					lastHeight += segment.Segment.sizeDelta.y;
				}
			}

			var segmentClear = default(ColorSegment);
			if (manaTypeToSegment.TryGetValue(ManaType.Clear, out segmentClear))
			{
				segmentClear.Segment.anchoredPosition = new Vector2(0f, lastHeight);
				segmentClear.Segment.sizeDelta = new Vector2(width - CardHistogram.BarPadding, XMath.Clamp(segmentClear.Count / CardHistogram.MaxValue, 0f, 1f) * height);

				lastHeight += segmentClear.Segment.sizeDelta.y;
			}
		}

		/// <summary>
		/// Background is set in Awake; the null check skips layout callbacks that arrive before it.
		/// </summary>
		public void	OnRectTransformDimensionsChange()
		{
			if (Background != null)
				UpdatePositions();
		}

		/// <summary>
		/// Offsets the tooltip left by half the bar width and half the computed tooltip width, then
		/// adds the shared XBias. The tooltip is shown relative to the parent object, which
		/// OnPointerExit also uses to hide it.
		/// </summary>
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(CardHistogram != null && TooltipPrefab != null))
			{
				var xBias = 0f;

				// Non Mana Cost bars; This column is centered vertically, but bar widths are not constant, so we must bias its tooltip to the left or right accordingly.
				var rect = GetComponent<RectTransform>();
				if (XDebug.Verify(rect != null))
				{
					xBias -= rect.rect.width / 2;
				}
				xBias += CardHistogramTooltipBase.XBias;

				xBias -= CardHistogramTooltipBase.CalculateWidth(TooltipPrefab, CardHistogram.CardList, cardList) / 2f;

				var basePos = new Vector3(xBias, 0f, -1f);
				TooltipManager<UITooltip>.ShowTooltip(transform.parent.gameObject, basePos, TooltipPrefab, t =>
				{
					var hist = t as CardHistogramTooltipBase;
					if (XDebug.Verify(hist != null))
						hist.Init(CardHistogram.CardList, cardList, TooltipLabel);

					return true;
				});
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			if (CardHistogram != null)
				TooltipManager<UITooltip>.HideTooltip(transform.parent.gameObject);
		}
	}
}
