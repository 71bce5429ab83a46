/*
 * Shows a full card as a tooltip by building a display-only card under itself and rendering the
 * card's face into a RawImage through CardTooltip's static helpers. Init hides the image until the
 * render coroutine assigns the texture, and OnDestroy frees that texture. The height comes from
 * the rect as laid out, not from the given width.
 */
using System;
using BrisaTec;
using BrisaTec.Util;
using unity = UnityEngine;

namespace BrisaTec.Ccg
{
	public class CardTooltipCard : unity.MonoBehaviour, ICardTooltip
	{
		public unity.UI.RawImage Image;
		public unity.UI.LayoutElement LayoutElement;

		unity.Coroutine renderCardCoroutine = null;

		public void Init(CardData carddata, int owner, bool isEditor)
		{
			if (!XDebug.Verify(carddata != null && Image != null))
			{
				return;
			}

			// instantiate the base card
			Image.enabled = false;

			BaseCard baseCard = CardTooltip.instantiateCard(carddata);
			if (!XDebug.Verify(baseCard != null))
			{
				return;
			}

			CardTooltip.initCard(this.transform, baseCard, carddata, owner, isEditor);

			// The render runs as a coroutine tracked in renderCardCoroutine, so the image is
			// filled in at least a frame later.
			this.SafeStartSingleCoroutine(ref renderCardCoroutine, CardTooltip.renderCard(Image, baseCard));
		}

		void OnDestroy()
		{
			// the raw image's texture must be manually destroyed
			// (usually this is done in an effect, but we don't have one)
			if(Image != null && Image.texture != null)
			{
				unity.Object.Destroy(Image.texture);
				Image.texture = null;
			}
		}

		// ICardTooltip implementation

		public float CalculateHeight(float width)
		{
			float height = 0.0f;

			unity.RectTransform rt = this.GetComponent<unity.RectTransform>();
			if (rt != null)
			{
				// The width is ignored; the height is whatever the rect already has, or 0 when
				// there is no RectTransform.
				height += rt.rect.height;
			}

			return height;
		}

		public void SetPositionAndHeight(float ypos, float height)
		{
			if (XDebug.Verify(LayoutElement != null))
			{
				LayoutElement.preferredHeight = LayoutElement.minHeight = height;
			}

			unity.RectTransform rt = this.GetComponent<unity.RectTransform>();
			if (XDebug.Verify(rt != null))
			{
				// Unlike the text tooltip, only the layout element gets the height; the rect's own
				// size is left unchanged.
				rt.localPosition = new unity.Vector2(rt.localPosition.x, -ypos);
			}
		}

		public void Destroy()
		{
			unity.Object.Destroy(this.gameObject);
		}
	}
}
