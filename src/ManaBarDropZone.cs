/*
 * Detects a dragged card hovering over one team's mana bar and readies it to be burned. The owning
 * bar passes in the drag state, and the zone tests the mouse against cached screen corners. It
 * then drives threaten-burn visuals on the card and its owner's bar, and sets OnDrop as the card's
 * drop action while the card hovers. OnDrop either burns the card or shows the burn error and
 * snaps the card back, and Init must set the team first.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;
using Debug = BrisaTec.XDebug;

namespace BrisaTec.Ccg
{
	public class ManaBarDropZone : MonoBehaviour
	{
		public Graphic mask;
		/// <summary>
		/// Set by Init; only cards whose owner is on this team are handled.
		/// </summary>
		private int team;

		private Vector3 [] screenCorners = new Vector3 [4];
		private RectTransform rectTransform;
		public void Awake()
		{
			rectTransform = GetComponent<RectTransform>();
		}

		public void Init(Player player)
		{
			team = player.TeamIndex;
		}

		/// <summary>
		/// When no card is dragged or the card belongs to another team, the method returns the
		/// pointer flag with no side effects. The drop action is cleared only if it is still this
		/// zone's OnDrop, so a drop action set by another target is kept.
		/// </summary>
		public void UpdateDragDrop(bool enable, out bool pointerInDropZone)
		{
			if (!isActiveAndEnabled)
			{
				pointerInDropZone = false;
				return;
			}
			pointerInDropZone = isPointerInDropZone();
			Card draggingCard = Card.GetDraggingCard();
			if (draggingCard == null || draggingCard.Owner.TeamIndex != team)
			{
				return;
			}

			if (Debug.Verify(mask != null, default(ParamGuard)))
			{
				mask.raycastTarget = enable;
			}

			bool isPointerInFullZone = enable && pointerInDropZone && draggingCard.Owner.TeamIndex == team;

			bool isPointerInBurnZone = isPointerInFullZone && draggingCard.CanBeBurned();

			draggingCard.ThreatenBurn(isPointerInBurnZone);

			draggingCard.Owner.ManaBar?.ThreatenBurn(isPointerInBurnZone);

			if (isPointerInFullZone)
			{
				draggingCard.SetDropAction(OnDrop);
			}
			else if (draggingCard.DropAction == OnDrop)
			{
				draggingCard.SetDropAction(null);
			}
		}

		/// <summary>
		/// Screen corners are recomputed only when the transform reports a change. The front team's
		/// bar accepts the pointer below its top edge, and the other team's bar accepts it above
		/// its bottom edge. Off mobile, an overscan of a quarter of the screen height is allowed
		/// past the screen edge, for example 270 pixels on a 1080-pixel-high screen.
		/// </summary>
		private bool isPointerInDropZone()
		{
			if (this.rectTransform.hasChanged)
			{
				this.rectTransform?.GetScreenCorners(Camera.main, this.screenCorners);
				this.rectTransform.hasChanged = false;
			}
			if (Input.mousePosition.x < this.screenCorners[0].x || Input.mousePosition.x > this.screenCorners[3].x)
			{
				return false;
			}

			// This allows for cards dragged beyond the screen edge to still be dropped into the mana bar
			var overscanBufferZone = Application.platform == RuntimePlatform.IPhonePlayer || Application.platform == RuntimePlatform.Android
				? 0 : (Screen.height / 4);
			if (team == GameController.Instance.FrontTeamIdx)
			{
				return Input.mousePosition.y <= this.screenCorners[1].y && Input.mousePosition.y >= -overscanBufferZone;
			}
			else
			{
				return Input.mousePosition.y >= this.screenCorners[0].y && Input.mousePosition.y <= Screen.height + overscanBufferZone;
			}
		}

		/// <summary>
		/// Clears the drop action first so it cannot run twice. If the tutorial handles the drop
		/// error, no message is shown and the card does not snap back.
		/// </summary>
		public void OnDrop(Card card)
		{
			card.SetDropAction(null);
			var manaBar = card.Owner.ManaBar;

			if (manaBar != null && manaBar.CanReactToCard(card))
			{
				if (card.CanBeBurned())
				{
					card.BurnFromUi();
				}
				else
				{
					if( TutorialController.HandleCardDropError(card) == true )
						return;

					GameController.Instance.DisplayError(card.GetBurnError());
					card.SnapBackToHand();
				}
			}
		}
	}
}
