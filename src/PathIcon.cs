/*
 * Shows a player's path as an icon that switches between a normal and a hover sprite under the
 * pointer, and shows a card tooltip for the player's current path card while hovered. Init must
 * run first: it stores the player, hides the object and finds the child Image that SetIcon and the
 * pointer handlers depend on. SetIcon loads both sprites from one sprite sheet by the relic's icon
 * name plus a suffix, and shows the object only when both load. Tooltips go through
 * CardTooltipController keyed by this component, and OnDestroy hides any still showing.
 */
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	//----------------------------------------------------------------------------
	public class PathIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public Transform CardTooltipTarget;
		public Text Text;
		public const string SpriteSheetPath = "Sprites/pathicons";
		public const string NormalSuffix = "_normal";
		public const string HoverSuffix = "_hover";
		Player player;
		Image image;
		Sprite normal;
		Sprite hover;
		PathCard tooltipPathCard;

		/// <summary>
		/// Null when there is no player, no path, or the path's card is not a PathCard, so the
		/// pointer handlers need only one check.
		/// </summary>
		PathCard PathCard { get => (player == null || player.Path == null) ? null : player.Path.Card as PathCard; }

		public RectTransform PointerHitRect { get => image?.rectTransform; }

		//------------------------------------------------------------------------
		public void Init(Player player)
		{
			this.player = player;
			gameObject.SetActive(false);
			// The true argument includes inactive children, which matters because the object was
			// deactivated on the line above.
			XDebug.Verify(((image = GetComponentInChildren<Image>(true)) != null));
			if (XDebug.Verify((Text != null)))
			{
				Text.text = "";
			}
		}

		//------------------------------------------------------------------------
		public void InitTooltipCard(PathCard card)
		{
			if (!XDebug.Verify((CardTooltipTarget != null)))
				return;

			// Only the first card passed is reparented under the tooltip target and hidden; later
			// calls skip this and only update the icon.
			if (tooltipPathCard == null)
			{
				tooltipPathCard = card;
				tooltipPathCard.transform.SetParent(CardTooltipTarget);
				tooltipPathCard.transform.localPosition = Vector3.zero;
				tooltipPathCard.transform.localRotation = Quaternion.identity;
				tooltipPathCard.transform.localScale = Vector3.one;
				tooltipPathCard.gameObject.SetActive(false);
			}
			if (card != null)
			{
				SetIcon(card.CardGuid);
			}
		}

		//------------------------------------------------------------------------
		public virtual void OnDestroy()
		{
			CardTooltipController.Hide(this, true);
		}

		//------------------------------------------------------------------------
		public static Sprite LoadIcon(GUID cardGuid, string suffix = NormalSuffix)
		{
			RelicData data = CardDatabase.Instance.Relics.GetRelicData(cardGuid);
			// Missing relic data is reported through Verify, but an empty icon name quietly gives
			// no sprite.
			if (!XDebug.Verify(data != null) || string.IsNullOrEmpty(data.icon))
				return null;

			var list = AssetBundleLoader.Instance.LoadAssetWithSubAssets(SpriteSheetPath);
			string icon = data.icon + suffix;
			// The match ignores case, so an icon name "x" with HoverSuffix matches a sub-asset
			// named "x_hover" or "X_HOVER"; no match, or a match that is not a Sprite, gives null.
			return System.Array.Find(list, (s) => string.Compare(s.name, icon, true) == 0) as Sprite;
		}

		//------------------------------------------------------------------------
		public void SetIcon(GUID cardGuid)
		{
			// An invalid GUID hides the icon.
			if (!XDebug.Verify(player != null) || cardGuid == GUID.Invalid)
			{
				gameObject.SetActive(false);
			}
			else
			{
				normal = LoadIcon(cardGuid, NormalSuffix);
				hover = LoadIcon(cardGuid, HoverSuffix);

				// Both sprites are required because the pointer handlers swap between them; a
				// missing hover sprite is also reported through Verify.
				if (normal != null && XDebug.Verify(hover != null) && XDebug.Verify(image != null))
				{
					image.sprite = normal;
					gameObject.SetActive(true);
				}
				else
				{
					gameObject.SetActive(false);
				}
			}
		}

		//------------------------------------------------------------------------
		void ShowCardTooltip(bool show, bool delay = true, bool lerp = true)
		{
			// Hiding first means show=false only hides, and show=true replaces any tooltip this
			// icon already has.
			CardTooltipController.Hide(this, lerp);

			PathCard card = PathCard;
			if (show && card != null)
			{
				// add a delay for path tooltips to push them back in idle state to start comming in from the top at a steady pace
				if (delay)
					CardTooltipController.ShowDelayed(this, CardTooltipTarget, card, false);
				else
					CardTooltipController.Show(this, CardTooltipTarget, card);
			}

		}

		#region IPointerHandling
		//------------------------------------------------------------------------
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(image != null && hover != null))
			{
				image.sprite = hover;
			}

			PathCard card = PathCard;
			// Default relics get no tooltip; OnPointerExit makes the same check before hiding.
			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid))
				ShowCardTooltip(true);
		}

		//------------------------------------------------------------------------
		public void OnPointerExit(PointerEventData eventData)
		{
			if (XDebug.Verify(image != null && normal != null))
			{
				image.sprite = normal;
			}

			PathCard card = PathCard;
			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid))
				ShowCardTooltip(false);
		}
		#endregion IPointerHandling
	}
}
