/*
 * Keeps a deck's card counts as bar columns: one per mana cost, one per card type, and a totals
 * bar, plus a CardList of guid counts. Add and Remove route each card through AddToBar into the
 * matching bars, and AddToBar raises the shared MaxValue, whose setter asks every bar to rescale.
 * Init must run before UpdateSafeArea, since it stores the resizer and orientation that the sizing
 * reads. Start fills in the tooltip labels, and Clear empties everything and restores the default
 * scale.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class CardHistogram : MonoBehaviour
	{
		/// <summary>
		/// Starting scale for every bar. Awake and Clear reset maxValue to it, so bars scale
		/// against at least this value until a larger count appears.
		/// </summary>
		public float DefaultMaxValue = 40;
		private float maxValue;
		/// <summary>
		/// Setting a different value pushes it to every bar so that existing segments rescale.
		/// AddToBar only ever raises it, so removing cards never shrinks the scale.
		/// </summary>
		public float MaxValue
		{
			get
			{
				return maxValue;
			}
			set
			{
				if (maxValue != value)
				{
					maxValue = value;
					foreach (var bar in Bars)
						bar.OnMaxValueChanged(maxValue);
				}
			}
		}

		/// <summary>
		/// Yields the mana bars in array order, then the creature, spell, enchantment, artifact and
		/// totals bars.
		/// </summary>
		private IEnumerable<CardHistogramBar> Bars
		{
			get
			{
				foreach (var bar in ManaBars)
					yield return bar;
				yield return CreatureBar;
				yield return SpellBar;
				yield return EnchantmentBar;
				yield return ArtifactBar;
				yield return TotalsBar;
			}
		}

		public RectTransform RectTransform;
		public LayoutElement LayoutElement;
		public float AspectRatioH = 0.8f;
		public float AspectRatioV = 0.8f;
		public float MaxRatioH = 0.3f;
		public float MaxRatioV = 0.3f;
		public DraftPicksContainerResizer Resizer { get; private set; }
		public bool IsVertical { get; private set; }
		public float TogglePadding = 10;

		private CardList cardList = new CardList();
		public CardList CardList { get { return cardList; } }

		/// <summary>
		/// For constructed, we use the same card histogram in both lobby/battle and deck editor.
		/// For drafting, we have a separate histogram in deck editor only.
		/// So each histogram's visibility is set based on whether it's in vertical or horizontal mode, and then its toggle is shown.
		/// </summary>
		public SpriteToggle Toggle { get; private set; }

		/// <summary>
		/// Shows the vertical or horizontal toggle and hides the other, then sets its initial
		/// state. It calls onToggled once right away with histogramVisible, so the caller starts in
		/// sync before any click. If resizer fails the check, Resizer stays unset and
		/// UpdateSafeArea later does nothing.
		/// </summary>
		public void Init(DraftPicksContainerResizer resizer, bool isVertical, UnityAction<bool> onToggled, bool histogramVisible)
		{
			if (XDebug.Verify(resizer != null))
				Resizer = resizer;
			IsVertical = isVertical;

			if (XDebug.Verify(ToggleV != null && ToggleH != null))
			{
				if (isVertical)
				{
					Toggle = ToggleV;
					ToggleH.gameObject.SetActive(false);
				}
				else
				{
					Toggle = ToggleH;
					ToggleV.gameObject.SetActive(false);
				}

				Toggle.gameObject.SetActive(true);

				Toggle.IsOn = histogramVisible;
				if (onToggled != null)
				{
					Toggle.OnToggled.AddListener(onToggled);

					onToggled(histogramVisible);
				}
			}
		}

		public SpriteToggle ToggleH;
		public SpriteToggle ToggleV;

		public CardHistogramBar[] ManaBars;
		public CardHistogramBar CreatureBar;
		public CardHistogramBar SpellBar;
		public CardHistogramBar EnchantmentBar;
		public CardHistogramBar ArtifactBar;
		public CardHistogramBar TotalsBar;

		public float BarPadding;

		private void Awake()
		{
			maxValue = DefaultMaxValue;
		}

		public void Start()
		{
			if (XDebug.Verify(TotalsBar != null))
				TotalsBar.TooltipLabel = Localization.Get("Hist_Totals");

			for (int i = 0; i < ManaBars.Length; i++)
				if (XDebug.Verify(ManaBars[i] != null))
				{
					// The last mana bar collects every higher cost, so with seven bars the labels
					// read 1 to 6 and then 7+.
					ManaBars[i].TooltipLabel = Localization.GetFormatted("Hist_ManaCost", i < ManaBars.Length - 1 ? (i + 1).ToString() : string.Format("{0}+", i + 1));
				}

			if (XDebug.Verify(CreatureBar != null))
				CreatureBar.TooltipLabel = Localization.Get("Hist_Creatures");
			if (XDebug.Verify(SpellBar != null))
				SpellBar.TooltipLabel = Localization.Get("Hist_Spells");
			if (XDebug.Verify(EnchantmentBar != null))
				EnchantmentBar.TooltipLabel = Localization.Get("Hist_Enchantments");
			if (XDebug.Verify(ArtifactBar != null))
				ArtifactBar.TooltipLabel = Localization.Get("Hist_Artifacts");
		}

		public void Clear()
		{
			// The field is set directly rather than through MaxValue, so bars get no rescale call;
			// each bar is emptied right after.
			maxValue = DefaultMaxValue;

			if (XDebug.Verify(TotalsBar != null))
				TotalsBar.Clear();

			foreach (var bar in ManaBars)
				bar.Clear();

			if (XDebug.Verify(CreatureBar != null))
				CreatureBar.Clear();
			if (XDebug.Verify(SpellBar != null))
				SpellBar.Clear();
			if (XDebug.Verify(EnchantmentBar != null))
				EnchantmentBar.Clear();
			if (XDebug.Verify(ArtifactBar != null))
				ArtifactBar.Clear();

			cardList.Clear();
		}

		/// <summary>
		/// The histogram's extent is AspectRatio times its cross dimension, capped at MaxRatio
		/// times the resizer's matching dimension once that exceeds 100. Vertical example: width
		/// 400 times 0.8 gives 320, and resizer height 800 times 0.3 caps it at 240, so the resizer
		/// opens to 240 and snaps.
		/// </summary>
		public void UpdateSafeArea(Margin safeAreaMargin)
		{
			if (XDebug.Verify(Resizer != null && RectTransform != null && LayoutElement != null))
			{
				var sizeLeft = 0f;

				if (IsVertical)
				{
					var size = (RectTransform.rect.width - sizeLeft) * AspectRatioV;

					if (Resizer.RectTransform.rect.height > 100)
					{
						var maxSize = Resizer.RectTransform.rect.height * MaxRatioV;
						size = XMath.Min(size, maxSize);
					}

					RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);

					LayoutElement.minHeight = size;
					LayoutElement.minWidth = sizeLeft;

					Resizer.sizeDeltaOff = new Vector2(0f, 0f);
					Resizer.sizeDeltaOn = new Vector2(0, size + sizeLeft);
					Resizer.Snap();
				}
				else
				{
					var size = (RectTransform.rect.height - sizeLeft) * AspectRatioH;

					if (Resizer.RectTransform.rect.width > 100)
					{
						var maxSize = Resizer.RectTransform.rect.width * MaxRatioH;
						size = XMath.Min(size, maxSize);
					}

					RectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);

					LayoutElement.minHeight = sizeLeft;
					LayoutElement.minWidth = size;

					Resizer.sizeDeltaOff = new Vector2(0f, 0f);
					Resizer.sizeDeltaOn = new Vector2(size + sizeLeft, 0);
					Resizer.Snap();
				}
			}
		}

		/// <summary>
		/// Path cards and entries with a zero count are ignored.
		/// </summary>
		public void Add(BaseEditorCard card)
		{
			if (XDebug.Verify(card.info != null) && card.info.Count > 0)
			{
				if (!card.IsPathCard)
					Add(card.CardData, card.info.Count);
			}
		}

		/// <summary>
		/// Each card lands in the totals bar, exactly one mana bar and at most one type bar; types
		/// other than the four listed go to no type bar. The histogram's own cardList keeps the
		/// overall guid counts that tooltips compare against.
		/// </summary>
		public void Add(CardData cardData, uint count)
		{
			if (!XDebug.Verify(cardData != null && count > 0))
				return;

			AddToBar(TotalsBar, cardData, (int) count);

			// Cost is clamped to 1..ManaBars.Length and then shifted to an index. With seven bars,
			// cost 0 goes to index 0 and cost 9 to index 6.
			int manaTypeIdx = XMath.Clamp(cardData.ConvertedManaCost, 1, ManaBars.Length) - 1;
			AddToBar(ManaBars[manaTypeIdx], cardData, (int) count);

			switch (cardData.type)
			{
			case CardType.Creature:
				AddToBar(CreatureBar, cardData, (int) count);
				break;

			case CardType.Spell:
				AddToBar(SpellBar, cardData, (int) count);
				break;

			case CardType.LaneEnchantment:
				AddToBar(EnchantmentBar, cardData, (int) count);
				break;

			case CardType.Artifact:
				AddToBar(ArtifactBar, cardData, (int) count);
				break;
			default:
				break;
			}

			cardList.AddCard(cardData.guid, count);
		}

		public void Remove(CardData cardData, uint count)
		{
			if (!XDebug.Verify(cardData != null && count > 0))
				return;

			// Uses the same routing as Add with a negated count, and each bar's own clamping keeps
			// its count at zero or above.
			var incremCount = -((int) count);

			AddToBar(TotalsBar, cardData, incremCount);

			int manaTypeIdx = XMath.Clamp(cardData.ConvertedManaCost, 1, ManaBars.Length) - 1;
			AddToBar(ManaBars[manaTypeIdx], cardData, incremCount);

			switch (cardData.type)
			{
			case CardType.Creature:
				AddToBar(CreatureBar, cardData, incremCount);
				break;

			case CardType.Spell:
				AddToBar(SpellBar, cardData, incremCount);
				break;

			case CardType.LaneEnchantment:
				AddToBar(EnchantmentBar, cardData, incremCount);
				break;

			case CardType.Artifact:
				AddToBar(ArtifactBar, cardData, incremCount);
				break;
			default:
				break;
			}

			cardList.RemoveCard(cardData.guid, count);
		}

		/// <summary>
		/// Raises MaxValue when this bar now exceeds it, which rescales all bars.
		/// </summary>
		void AddToBar(CardHistogramBar bar, CardData cardData, int count)
		{
			bar.Add(cardData, count);

			if (bar.Count > MaxValue)
				MaxValue = bar.Count;
		}
	}
}
