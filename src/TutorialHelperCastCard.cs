/*
 * Shows a semi-transparent copy of a card travelling toward a lane, for the tutorial step that
 * teaches casting a card. Init builds the copy once under a descendant named CastCardTarget,
 * re-initialises it on each call and sets the lerp from the lerp object's current position to the
 * target lane. OnAnimationStart swaps that start point for the matching card in the player's hand.
 * Update hides the helper through the animator while a card is dragged, a card is zoomed,
 * targeting is in progress or the tutorial is hidden.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TutorialHelperCastCard : TutorialHelperBase
	{
		private Card						HelperCard;

		public LerpToggleTransform			lerpToggleTransform;

		/// <summary>
		/// Returns the first hand card whose GUID equals cardGuid, or null.
		/// </summary>
		protected Card findMatchingCardInHand(GUID cardGuid)
		{
			foreach (var card in TutorialPlayer.Hand.Cards) {
				if (card.CardGuid == cardGuid) {
					return card;
				}
			}

			return null;
		}

		private void OnAnimationStart()
		{
			// If the card is in hand, the lerp starts from it and is snapped at its
			// ConversionProportion; otherwise positions are left as Init set them.
			var matchCard = findMatchingCardInHand(HelperCard.CardGuid);
			if (matchCard != null) {
				var playerHandTransform = matchCard.transform;
				if (XDebug.Verify(lerpToggleTransform != null)) {
					lerpToggleTransform.PositionOff = playerHandTransform.position;
					lerpToggleTransform.SnapTo(lerpToggleTransform.ConversionProportion);
				}
			}
		}

		public void ShowCard()
		{
			if (XDebug.Verify(HelperCard != null)) {
				HelperCard.ShowCard(0.65f);
			}
		}
		public void HideCard()
		{
			if (XDebug.Verify(HelperCard != null)) {
				HelperCard.ShowCard(0f);
			}
		}


		public void Init(Player tutorialPlayer, CardData cardData, Lane targetLane)
		{
			gameObject.SetActive(true);

			TutorialPlayer = tutorialPlayer;
			HideTutorial = false;
			HelperAnimator = GetComponent<Animator>();
			if (XDebug.Verify(HelperAnimator != null)) {
				HelperAnimator.SetBool(AnimatorParamShow, false);
			}

			// The target is looked up from this helper's own transform, not from the lerp object.
			var targetTransform = GameObjectUtil.FindTransform(transform, "CastCardTarget");
			if (XDebug.Verify(targetTransform != null)) {
				var lane = targetLane;

				// Created once and parented to the target with its x and y scale multiplied by the
				// target's; reused by later calls.
				if (HelperCard == null) {
					HelperCard = Card.Instantiate(cardData);
					HelperCard.transform.position = targetTransform.position;
					HelperCard.transform.rotation = targetTransform.rotation;
					HelperCard.transform.SetParent(targetTransform);
					HelperCard.transform.localScale = new Vector3(HelperCard.transform.localScale.x * targetTransform.transform.localScale.x,
						HelperCard.transform.localScale.y * targetTransform.transform.localScale.y, 1.0f);
				}

				var allRevealed = GameController.Instance.SGame.AllPlayersRevealedFlags;
				HelperCard.Init(IID.Invalid, cardData, BurnState.Available, 0, CardFlags.None, allRevealed, allRevealed, false, false);

				HelperCard.SetDisplayOnly();
				// The copy takes this helper's layer.
				HelperCard.SetLayer(gameObject.layer);
				HelperCard.SetActive(true);
				HelperCard.ShowCard(0f, false);
				HelperCard.LerpToggle.TransitionSec = 0.7f;

				if (XDebug.Verify(lerpToggleTransform != null)) {
					// Off is the lerp object's current position and On is the lane passed to Init,
					// so the card travels onto that lane.
					lerpToggleTransform.PositionOff = lerpToggleTransform.transform.position;
					lerpToggleTransform.PositionOn = lane.transform.position;
				}
			}
		}

		void Update ()
		{
			// Never display the card in picking modal and in targeting mode
			if (HelperCard != null) {

				var hideIt = false;
				var draggedCard = TutorialPlayer.SelectionController.SelectedObject as Card;
				if (draggedCard != null && draggedCard.Dragging) {
					hideIt = true;
				}
				if (ModalStates.Instance.IsActive(ModalState.CardZoom)) {
					hideIt = true;
				}
				// Targeting also hides the helper, on top of dragging and zoom.
				if (TargetingController.Instance.IsTargeting) {
					hideIt = true;
				}

				hideIt |= HideTutorial;

				if (HelperAnimator) {
					HelperAnimator.SetBool(AnimatorParamShow, !hideIt);
				}
			}
		}
	}
}
