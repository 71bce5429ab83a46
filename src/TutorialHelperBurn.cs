/*
 * Presents a display-only copy of a card for the tutorial step that teaches burning a card. Init
 * builds the copy once under a child named BurnCardTarget, re-initialises it from the card data on
 * each call and starts it transparent. OnAnimationStart moves the lerp's start to the matching
 * card in the player's hand. ShowCard, HideCard, BurnThreaten and Burn switch the copy's alpha and
 * burn highlight, while Update drives the animator's show flag.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TutorialHelperBurn : TutorialHelperBase
	{
		private Card						BurnHelperCard;

		public LerpToggleTransform			lerpToggleTransform;

		/// <summary>
		/// Linear search of the hand by card GUID; returns the first match, or null when no card
		/// matches.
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

		/// <summary>
		/// Moves the lerp's Off end to the real hand card, then snaps the toggle at its
		/// ConversionProportion; if the card is not in hand, positions stay unchanged.
		/// </summary>
		private void OnAnimationStart()
		{
			var matchCard = findMatchingCardInHand(BurnHelperCard.CardGuid);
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
			if (XDebug.Verify(BurnHelperCard != null)) {
				BurnHelperCard.ShowCard(0.65f);
			}
		}
		public void HideCard()
		{
			if (XDebug.Verify(BurnHelperCard != null)) {
				BurnHelperCard.ThreatenBurn(false);
				BurnHelperCard.ShowCard(0f);
			}
		}

		public void BurnThreaten()
		{
			// Threatens only while the copy is shown, so the burn highlight never goes on a
			// transparent card.
			if (XDebug.Verify(BurnHelperCard != null) && BurnHelperCard.IsCardShown) {
				BurnHelperCard.ThreatenBurn(true);
			}
		}
		
		public void Burn()
		{
			if (XDebug.Verify(BurnHelperCard != null)) {
				BurnHelperCard.ThreatenBurn(false);
				BurnHelperCard.ShowCard(0f);
			}
		}


		public void Init (Player tutorialPlayer, CardData cardData)
		{
			gameObject.SetActive(true);

			TutorialPlayer = tutorialPlayer;
			HideTutorial = false;
			HelperAnimator = GetComponent<Animator>();
			if (XDebug.Verify(HelperAnimator != null)) {
				HelperAnimator.SetBool(AnimatorParamShow, false);
			}

			if (XDebug.Verify(lerpToggleTransform != null)) {
				var targetTransform = lerpToggleTransform.transform.Find("BurnCardTarget");
				if (XDebug.Verify(targetTransform != null)) {
					// Built once and parented to the target, with its x and y scale multiplied by
					// the target's; later calls reuse it.
					if (BurnHelperCard == null) {
						BurnHelperCard = Card.Instantiate(cardData);
						BurnHelperCard.transform.position = targetTransform.position;
						BurnHelperCard.transform.rotation = targetTransform.rotation;
						BurnHelperCard.transform.SetParent(targetTransform);
						BurnHelperCard.transform.localScale = new Vector3(BurnHelperCard.transform.localScale.x * targetTransform.transform.localScale.x,
							BurnHelperCard.transform.localScale.y * targetTransform.transform.localScale.y, 1.0f);
					}

					var allRevealed = GameController.Instance.SGame.AllPlayersRevealedFlags;
					// Re-initialised every call with an invalid instance ID and the
					// all-players-revealed flags for both reveal arguments.
					BurnHelperCard.Init(IID.Invalid, cardData, BurnState.Available, 0, CardFlags.None, allRevealed, allRevealed, false, false);

					BurnHelperCard.SetDisplayOnly();
					BurnHelperCard.SetLayer(targetTransform.gameObject.layer);
					BurnHelperCard.SetActive(true);
					// Starts at alpha 0; ShowCard later raises it to 0.65.
					BurnHelperCard.ShowCard(0f, false);
					BurnHelperCard.LerpToggle.TransitionSec = 0.7f;

					if (XDebug.Verify(lerpToggleTransform != null)) {
						// Both ends start at the target, so the lerp has no travel until
						// OnAnimationStart replaces the Off position.
						lerpToggleTransform.PositionOff = targetTransform.position;
						lerpToggleTransform.PositionOn = targetTransform.position;
					}
				}
			}
		}

		void Update ()
		{
			// Never display the card while dragging a card or zooming one
			if (BurnHelperCard != null) {

				var hideIt = false;
				// Only a selected object that is a Card with Dragging set counts as a drag.
				var draggedCard = TutorialPlayer.SelectionController.SelectedObject as Card;
				if (draggedCard != null && draggedCard.Dragging) {
					hideIt = true;
				}
				if (ModalStates.Instance.IsActive(ModalState.CardZoom)) {
					hideIt = true;
				}

				hideIt |= HideTutorial;

				if (HelperAnimator != null) {
					HelperAnimator.SetBool(AnimatorParamShow, !hideIt);
				}
			}
		}
	}
}
