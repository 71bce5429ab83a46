/*
 * Implements a store tile where the player types a redemption code and submits it for rewards.
 * Initialize wires the product button, its state listener and the submit button, then marks the
 * tile initialized one frame later. A product-button click hands the tile to
 * StorePanel.OnPointerClick, and Zoom and Unzoom swap the product and details lerp toggles.
 * Submitting sets the StoreConfirmationProcessing modal state, shows the processing overlay and
 * sends the code to ClientController.RedeemCode. A failed response shows a localized dialog, while
 * a successful one applies and displays the rewards, and both paths finish in HideProcessing.
 */
using BrisaTec.Util;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class RedemptionCodeTile : MonoBehaviour, IStoreTile
	{
		#region Animator Parameters
		/// <summary>
		/// Hashed once so tryAnimatorSetBool can compare it against each parameter's nameHash.
		/// </summary>
		private static readonly int AnimatorBoolHighlight = Animator.StringToHash("Highlight");
		#endregion

		#region Public Fields

		public UnityEngine.UI.Text Title;

		public MainMenuProxyButton ProductButton;

		public Animator ProductAnimator;

		public ProxyInputField ProxyCodeInputField;

		public ProxyButton ProxySubmitButton;

		public LerpToggleBase ProductButtonLerpToggle;

		public LerpToggleBase DetailsLerpToggle;

		public LerpToggleBase ProcessingLerpToggle;

		public RectTransform animRoot;

		#endregion

		#region Private Fields

		/// <summary>
		/// Set to true only on the frame after Initialize; until then OnStoreOpening keeps
		/// rescheduling itself while the object is active.
		/// </summary>
		private bool Initialized = false;

		#endregion

		#region Public Interface Properties

		public StorePanel StorePanel { get; private set; }

		public StoreDisplayData StoreDisplayData { get; private set; }

		#endregion //Public Interface Properties

		#region Public Properties

		public MonoBehaviour MonoBehaviour { get { return this; } }

		public bool IsZoomable { get { return true; } }

		public RectTransform AnimRoot { get { return animRoot; } }

		public Vector2 ZoomOffset { get { return Vector2.zero; } }

		#endregion

		#region Private Methods

		/// <summary>
		/// The StoreConfirmation modal state counts as zoomed, and while it is active the hover
		/// highlight is suppressed.
		/// </summary>
		private bool IsZoomed()
		{
			return ModalStates.Instance.IsActive(ModalState.StoreConfirmation);
		}

		#endregion

		#region Public methods

		public bool IsQualifiedToShow
		{
			get { return true; }
		}

		public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
		{
			this.StorePanel = storePanel;
			this.StoreDisplayData = storeDisplayData;

			// Uses DisplayName when it is non-empty, otherwise Name, and localizes whichever key
			// was chosen.
			UITextUtility.VerifySetText(Title, Localization.Get(!string.IsNullOrEmpty(StoreDisplayData.DisplayName) ? StoreDisplayData.DisplayName : StoreDisplayData.Name));

			ProxyButton.VerifySetButtonClickHandler(ProductButton, () => StorePanel.OnPointerClick(this, new PointerEventData(EventSystem.current)));

			// Button state changes drive the highlight animation and the panel info text through
			// onProductButtonStateTransition.
			ProductButton.Instance.OnStateTransitionEvent.AddListener(onProductButtonStateTransition);

			ProxyButton.VerifySetButtonClickHandler(ProxySubmitButton, OnSubmitButtonClicked);

			// Details start fully collapsed; the product toggle is snapped to its off end and then
			// switched on, so it lerps in from there.
			if (DetailsLerpToggle != null)
				DetailsLerpToggle.SnapTo(0.0f);

			if (ProductButtonLerpToggle != null)
			{
				ProductButtonLerpToggle.SnapTo(0.0f);
				ProductButtonLerpToggle.IsOn = true;
			}

			OnStoreOpening();

			// Because the flag flips a frame later, an OnStoreOpening call made now defers itself
			// instead of returning.
			MonoBehaviourUtil.DoNextFrame(this, DeferredInitialized);
		}

		private void DeferredInitialized()
		{
			Initialized = true;
		}

		public void OnStoreOpening()
		{
			// Retries every frame until initialized; once initialized, or if the object is
			// inactive, it returns without doing anything.
			if (!Initialized && gameObject.activeInHierarchy)
			{
				MonoBehaviourUtil.DoNextFrame(this, OnStoreOpening);
				return;
			}
		}

		public void OnStoreOpened()
		{
		}

		public void OnStoreClosing()
		{
		}

		public void OnStoreClosed()
		{
		}

		private void onZoomed(object sender, LerpCompleteArgs args)
		{
			if (args.IsOn)
			{
				// Unsubscribes on the first completion that reaches on, so later details lerps
				// don't refocus the field; completions that reach off leave it attached.
				DetailsLerpToggle.OnLerpComplete -= onZoomed;

				if (XDebug.Verify(ProxyCodeInputField != null))
				{
					ProxyCodeInputField.Instance.Select();
				}
			}
		}

		public void Zoom()
		{
			tryAnimatorSetBool(AnimatorBoolHighlight, false);

			if (ProductButtonLerpToggle != null)
			{
				ProductButtonLerpToggle.IsOn = false;
			}

			if (DetailsLerpToggle != null)
			{
				// onZoomed runs when the lerp completes and then focuses the code input field.
				DetailsLerpToggle.SetIsOnWithComplete(true, onZoomed);
			}

			if (XDebug.Verify(ProductButton != null))
			{
				// Holds the selected look and blocks clicks while zoomed; Unzoom restores both.
				ProductButton.SetButtonForceSelected(true);
				ProductButton.Interactable = false;
			}

			StorePanel.SetInfoText(null, null);
		}

		public void Unzoom()
		{
			if (ProductButtonLerpToggle != null)
			{
				ProductButtonLerpToggle.IsOn = true;
			}

			if (DetailsLerpToggle != null)
			{
				DetailsLerpToggle.IsOn = false;
			}

			if (XDebug.Verify(ProductButton != null))
			{
				ProductButton.SetButtonForceSelected(false);
				ProductButton.Interactable = true;
			}
		}

		#endregion

		#region Private Methods

		private void onProductButtonStateTransition(XButton.EState state)
		{
			// Highlights only when not zoomed and the state is Highlighted, and any other state
			// clears the highlight.
			var isHighlighted = !IsZoomed() && (state == XButton.EState.Highlighted);
			tryAnimatorSetBool(AnimatorBoolHighlight, isHighlighted);

			if (isHighlighted)
			{
				updateStoreInfoText();
			}
		}

		private void updateStoreInfoText()
		{
			StorePanel.SetInfoText(StoreTile.GetProductName(this.StoreDisplayData), StoreTile.GetShortProductDescription(this.StoreDisplayData));
		}

		private void OnSubmitButtonClicked()
		{
			// HideProcessing clears this same state on both the failure and success paths.
			ModalStates.Instance.Set(ModalState.StoreConfirmationProcessing);

			// The overlay is reactivated first because OnProcessingLerpToggleComplete deactivates
			// it after each fade-out.
			ProcessingLerpToggle.gameObject.SetActive(true);
			ProcessingLerpToggle.IsOn = true;

			if (XDebug.Verify(ProxyCodeInputField != null))
			{
				GlobalSingleton<ClientController>.Instance.RedeemCode(ProxyCodeInputField.Text, OnCodeRedeemResponse);
			}
		}

		private void OnCodeRedeemResponse(XResult<Rewards> result)
		{
			if (result.IsFaulted)
			{
				// Starts from the generic message; a redemption-code error overwrites it through
				// the out parameter with its Error key formatted using Data as a literal.
				var errorMsg = Localization.TryLocalize(result.Error.ErrorMsg);

				var xResultError = result.Error as XResultErrorRedemptionCode;
				if (xResultError != null)
				{
					var redemptionCodeString = new LocaleString(xResultError.Data, LocaleString.EConstructType.LS_Lit);
					Localization.TryGetLocaleStringFormatted(xResultError.Error, out errorMsg, redemptionCodeString);
				}

				GameDialog.ShowOk(errorMsg);
				HideProcessing();
				return;
			}

			// Cleared only on success, so a rejected code stays in the field for editing.
			ProxyCodeInputField.Text = string.Empty;

			// The last argument is true unless the client runs stand-alone.
			GlobalSingleton<ClientController>.Instance.ApplyRewards(result.Result, MatchType.None, !GlobalSingleton<ClientController>.Instance.IsStandAlone);

			// The processing overlay stays up until OnShownRewards hides the rewards and calls
			// HideProcessing.
			RewardsController.InstantiateAndShow(null, result.Result, OnShownRewards);
		}

		private void OnShownRewards()
		{
			SceneSingleton<RewardsController>.Instance.Hide();
			HideProcessing();
		}

		private void HideProcessing()
		{
			ModalStates.Instance.Clear(ModalState.StoreConfirmationProcessing);

			ProcessingLerpToggle.gameObject.SetActive(true);
			ProcessingLerpToggle.SetIsOnWithComplete(false, OnProcessingLerpToggleComplete);
		}

		public bool IsActiveSelf
		{
			get { return gameObject.activeSelf; }
		}

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}

		private void OnProcessingLerpToggleComplete(object sender, LerpCompleteArgs args)
		{
			if (!args.IsOn)
			{
				ProcessingLerpToggle.OnLerpComplete -= OnProcessingLerpToggleComplete;
				ProcessingLerpToggle.gameObject.SetActive(false);
			}
		}

		public void OnNotQualifiedToShow()
		{ 
			this.SetActive(false);
		}

		private void tryAnimatorSetBool(int animParam, bool paramValue)
		{
			// Skips the call when there is no animator, it is inactive or disabled, or its
			// controller has no parameter with that hash.
			if (ProductAnimator != null && ProductAnimator.isActiveAndEnabled && ProductAnimator.parameters.Any(value => value.nameHash == animParam))
				ProductAnimator.SetBool(animParam, paramValue);
		}
		#endregion
	}
}
