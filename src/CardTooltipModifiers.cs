/*
 * Shows a tooltip that lists modifier lines, one text label per modifier, stacked downward by
 * cloning the first label. In full-zoom mode, a line tied to a card GUID becomes clickable and
 * renders a preview of that card below the list. Init must run first: it fills the labels, places
 * both card images one row below the last line, hides them and wires the footer button to onClose.
 * A click picks the relic or the regular image, reuses a cached card object and starts a render.
 * The render's callback shows the image, grows the layout height, shows the footer and asks the
 * collection to resize. CalculateHeight stores bottomMargin and SetPositionAndHeight stores
 * closedHeight, which the callback and onClose use to expand and restore the height.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
	public class CardTooltipModifiers : MonoBehaviour, ICardTooltip {
		public static Color orange = new Color32(242, 128,   0, 255);
		public static Color blue   = new Color32(  0, 137, 215, 255);
		/// <summary>
		/// Palette handed to the markup conversion for every modifier line.
		/// </summary>
		public static Color[] colors = { Color.black, orange, blue, BaseCard.textgray, BaseCard.linkgray, BaseCard.glyphsgray };
		// Card Fields
		public TMP_Text      Title;
		public TMP_Text      Text;
		public LayoutElement LayoutElement;
		public RawImage      Card;
		public RawImage      RelicCard;
		public Button        Footer;
		
		private CardTooltipCollection                tooltipCollection;
		/// <summary>
		/// Each entry pairs markup text with a card GUID; GUID.Invalid leaves the line unclickable.
		/// </summary>
		private System.Collections.Generic.List<STuple<string, GUID>> modifiers;
		private GUID                                 curguid;
		/// <summary>
		/// The cached card for each preview kind is created on first need and re-initialized on
		/// later clicks: curcard is regular, curcardex is full-art, curreliccard is path cards.
		/// </summary>
		private BaseCard                             curcard, curcardex, curreliccard;
		private Coroutine                            renderCardCoroutine;
		/// <summary>
		/// Written by CalculateHeight and read when the preview height is computed.
		/// </summary>
		private float                                bottomMargin;
		/// <summary>
		/// Height from the last SetPositionAndHeight, restored by onClose.
		/// </summary>
		private float                                closedHeight;

		//      My Methods
		public void Init(CardTooltipCollection tooltipCollection, string title, System.Collections.Generic.List<STuple<string, GUID>> modifiers, int owner) {
			this.tooltipCollection = tooltipCollection;
			if (!string.IsNullOrEmpty(title)) {
				if (XDebug.Verify(Title != null)) { Title.text = title; }
			}
			this.modifiers         = modifiers;

			if (XDebug.Verify(Text != null)) {
				// A null or empty list blanks the text, creates no clones and leaves the card
				// images at their prefab positions.
				if (modifiers == null || modifiers.Count == 0) {
					Text.text = "";
				} else {
					setText(tooltipCollection, Text, modifiers[0], owner);
					RectTransform rt      = Text.GetComponent<RectTransform>();
					float         y       = rt.anchoredPosition.y;
					float         myheight = rt.rect.height;
					// Example: with the first label at y=-20, height 30 and three modifiers, the
					// clones go to -50 and -80, and the card images go to -110.
					for (int i = 1; i < modifiers.Count; i++) {
						y -= myheight;
						TMP_Text clone = Instantiate<TMP_Text>(Text, Text.transform.parent);
						setText(tooltipCollection, clone, modifiers[i], owner);
						rt = clone.GetComponent<RectTransform>();
						if (XDebug.Verify(rt != null)) {
							rt.anchoredPosition = new Vector2(0.0f, y);
						}
					}
					if (XDebug.Verify(Card != null)) {
						rt = Card.GetComponent<RectTransform>();
						rt.anchoredPosition = new Vector2(0.0f, y - myheight);
					}
					if (XDebug.Verify(RelicCard != null)) {
						rt = RelicCard.GetComponent<RectTransform>();
						rt.anchoredPosition = new Vector2(0.0f, y - myheight);
					}
				}
			}
			// Previews stay hidden until a click finishes rendering.
			if (XDebug.Verify(Card != null)) { Card.SetGameObjectActive(false); }
			if (XDebug.Verify(RelicCard != null)) { RelicCard.SetGameObjectActive(false); }
			if (XDebug.Verify(Footer != null)) {
				Footer.SetGameObjectActive(false);
				// Clearing first keeps a repeated Init from stacking several onClose handlers.
				Footer.onClick.RemoveAllListeners();
				Footer.onClick.AddListener(onClose);
			}
		}

		//      Instance Methods
		private void setText(CardTooltipCollection tooltipCollection, TMP_Text label, STuple<string, GUID> item, int owner) {
			if (!XDebug.Verify(tooltipCollection != null && label != null && item.Item1 != null)) { return; }
			label.text = Localization.ConvertTypogenicMarkupToTextMeshProMarkup(item.Item1, colors, false, true);
			// Plain lines ignore pointer events; only card-linked lines in full zoom take clicks.
			label.raycastTarget = false;
			if (item.Item2 != GUID.Invalid && tooltipCollection.IsFullZoom) {
				label.raycastTarget = true;
				XUIEventHandler xuieh = label.transform.GetComponent<XUIEventHandler>();
				if (XDebug.Verify(xuieh != null)) {
					// The GUID is copied to a local so each closure keeps its own line's value.
					GUID guid = item.Item2;
					xuieh.OnClick = () => { onClickModifier(guid, owner); };
				}
			}
		}

		private void onClickModifier(GUID guid, int owner) {
			CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(guid, "");
			if (!XDebug.Verify(cardData != null)) { return; }
			RawImage  image;
			BaseCard  card;

			// Path cards use RelicCard. The other image is hidden first so that only one preview
			// is visible.
			if (cardData.UsePathCard) {
				if ( Card.gameObject.activeSelf) {        Card.SetGameObjectActive(false); }
				bool  active2 = RelicCard.gameObject.activeSelf;
				// Clicking the relic card that is already shown does nothing.
				if (curreliccard != null && active2 && curreliccard.CardData.guid == guid) { return; }
				if (curreliccard == null) {                 curreliccard    = CardTooltip.instantiateCard(cardData); }
				image   = RelicCard;
				card    = curreliccard;
			}
			else {
				if (RelicCard.gameObject.activeSelf) { RelicCard.SetGameObjectActive(false); }
				// Clicking the card that is already shown does nothing. Full-art and regular cards
				// keep separate cached objects.
				if (!(Card.gameObject.activeSelf && curguid == guid)) { 
					if (cardData.IsFullArt) {
						if (curcardex == null) { curcardex = CardTooltip.instantiateCard(cardData); }
						card  = curcardex;
					} else {
						if (curcard == null)   { curcard   = CardTooltip.instantiateCard(cardData); }
						card  = curcard;
					}
					image = Card;
				} else { return; }
			}
			// Set before rendering because the callback and onClose look up the card data by
			// curguid.
			curguid = guid;
			CardTooltip.initCard(this.transform, card, cardData, owner, false);
			// Passes the handle field by reference so the helper can track this component's
			// render.
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref renderCardCoroutine,
			  CardTooltip.renderCard(image, card, renderCompleteCallback));
		}
		
		private void renderCompleteCallback(Texture generatedTexture) {
			CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(curguid);
			if (!XDebug.Verify(cardData != null)) { return; }
			bool  wasActive;
			if (cardData.UsePathCard) {
				if (!XDebug.Verify(RelicCard != null)) { return; }
				wasActive = RelicCard.gameObject.activeSelf;
				RelicCard.SetGameObjectActive(true);
				if (XDebug.Verify(LayoutElement != null)) {
					RectTransform rt       = RelicCard.GetComponent<RectTransform>();
					// Height is the image's depth plus its height plus the margin. Example:
					// y=-110, height 200, margin 10 gives 320.
					float         y        = Mathf.Abs(rt.anchoredPosition.y);
					float         myHeight = y + rt.rect.height + bottomMargin;
					LayoutElement.preferredHeight = LayoutElement.minHeight = myHeight;
				}
			} else {
				if (!XDebug.Verify(Card != null)) { return; }
				wasActive = Card.gameObject.activeSelf;
				Card.SetGameObjectActive(true);
				if (XDebug.Verify(LayoutElement != null)) {
					RectTransform rt       = Card.GetComponent<RectTransform>();
					float         y        = Mathf.Abs(rt.anchoredPosition.y);
					float         myHeight = y + rt.rect.height + bottomMargin;
					LayoutElement.preferredHeight = LayoutElement.minHeight = myHeight;
				}
			}
			
			if (XDebug.Verify(Footer != null)) {
				Footer.SetGameObjectActive(true);
			}
			// Re-layout happens only when the preview has just been opened. Swapping cards in an
			// open image skips it.
			if (XDebug.Verify(tooltipCollection != null) && !wasActive) {
				tooltipCollection.Resize();
			}
		}

		private void onClose() {
			CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(curguid);
			if (!XDebug.Verify(cardData != null)) { return; }
			// The card kind of curguid decides which image to hide. The height goes back to
			// closedHeight either way.
			if (cardData.UsePathCard) {
				if (!XDebug.Verify(RelicCard != null)) { return; }
				if (XDebug.Verify(LayoutElement != null)) {
					RectTransform card       = RelicCard.GetComponent<RectTransform>();
					LayoutElement.preferredHeight = LayoutElement.minHeight = closedHeight;
				}
				RelicCard.SetGameObjectActive(false);
			} else {
				if (!XDebug.Verify(Card != null)) { return; }
				if (XDebug.Verify(LayoutElement != null)) {
					RectTransform card       = Card.GetComponent<RectTransform>();
					LayoutElement.preferredHeight = LayoutElement.minHeight = closedHeight;
				}
				Card.SetGameObjectActive(false);
			}
			if (XDebug.Verify(Footer != null)) {
				Footer.SetGameObjectActive(false);
			}
			if (XDebug.Verify(tooltipCollection != null)) {
				tooltipCollection.Resize();
			}
		}
		
		//      Interface Methods
		public float CalculateHeight(float width) {
			// Result = label top offset + bottom margin + one label height per extra modifier.
			// Example: y=-20, offsetMax.y=-10, height 30, three modifiers gives 20+10+60=90.
			float height = 0.0f;
			if (Text != null) {
				RectTransform rt = GetComponent<RectTransform>();
				float myHeight = rt.rect.height;
				RectTransform trans = Text.GetComponent<RectTransform>();
				// Stored as a side effect, so this must run before a preview renders for the
				// expanded height to be right.
				bottomMargin = XMath.Abs(trans.offsetMax.y);
				float   y        = XMath.Abs(trans.anchoredPosition.y) + bottomMargin, x = XMath.Abs(trans.offsetMin.x) + XMath.Abs(trans.offsetMax.x);
				height += y;
				width =  XMath.Max( (width - x), 100f);
				float textHeight = trans.rect.height;
				height +=  XMath.Max(0, (modifiers == null ? 0 : modifiers.Count - 1)) * textHeight;
			}
			return height;
		}
		
		public void SetPositionAndHeight(float ypos, float height) {
			if (XDebug.Verify(LayoutElement != null)) { LayoutElement.preferredHeight = LayoutElement.minHeight = height; }
			// This becomes the height that onClose returns to after a preview closes.
			closedHeight = height;
			RectTransform it = this.GetComponent<RectTransform>();
			if (XDebug.Verify(it != null)) {
				it.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
				// The position is negated because tooltips stack downward from ypos.
				it.localPosition = new Vector2(it.localPosition.x, -ypos);
			}
		}

		public void Destroy() {
			// Removes the whole tooltip object, not only this component.
			Destroy(this.gameObject);
		}
	}
}
