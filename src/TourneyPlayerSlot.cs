/*
 * Drives one player slot in a tournament view: it shows the player's name, deck and a status line,
 * and a single action button. UpdateState decides the button: an empty slot shows a select button
 * that opens a find-player dialog, and an occupied slot shows leave or kick, which clears the slot
 * again. Picking a player in the dialog closes it through ModalStates and feeds the chosen account
 * back through UpdateState.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using static BrisaTec.Util.MonoBehaviourUtil;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TourneyPlayerSlot : MonoBehaviour
	{
		public Color LocalPlayerNameColor = Color.white;
		public Color OtherPlayerNameColor = Color.grey;
		public Text PlayerNameText;
		public Text DeckNameText;
		public ProxyButton Button0;
		public ProxyButton ButtonX;
		public Text StatusText;
		public FindPlayerDialog FindPlayerDialogPrefab;
		private FindPlayerDialog findPlayerDialog;

		/// <summary>
		/// Optional extra test a player must pass to be selectable; when null every player is
		/// accepted.
		/// </summary>
		public Func<NameIdPair, bool> FindPlayerFilter { get; set; }

		private string _PlayerName;
		public string PlayerName
		{
			get { return _PlayerName; }
			set
			{
				_PlayerName = value;
				verifySetText(PlayerNameText, _PlayerName);
			}
		}

		public DBID PlayerAccountId { get; private set; }

		private string _DeckName;
		public string DeckName
		{
			get { return _DeckName; }
			set
			{
				_DeckName = value;
				if (XDebug.Verify(DeckNameText != null))
				{
					// The deck label is hidden whenever the name is null or empty.
					DeckNameText.gameObject.SetActive(!string.IsNullOrEmpty(_DeckName));
					DeckNameText.text = _DeckName;
				}
			}
		}

		private void verifySetText(Text textUi, string text)
		{
			if (XDebug.Verify(textUi != null))
			{
				textUi.text = text;
			}
		}

		/// <summary>
		/// Any earlier find-player modal state owned by this slot is cleared first. The dialog is
		/// created once under the overlay camera canvas, and Init runs only at that creation, so
		/// later calls reuse the dialog with its first title, button and callbacks. The hide action
		/// is registered with ModalStates so clearing that state closes the dialog.
		/// </summary>
		private void showFindPlayerDialog(string titleText, string buttonText, Action<NameIdPair> onFindPlayerSelected, IEnumerable<FindPlayerDialog.FindPlayerSource> availableSources, FindPlayerDialog.PlayerSelectDelegate selector)
		{
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
			if (XDebug.Verify(SceneSingleton<OverlayCamera>.IsInstantiated))
			{
				if (XDebug.Verify(SceneSingleton<OverlayCamera>.Instance.Canvas != null))
				{
					if (findPlayerDialog == null)
					{
						var canvasParent = SceneSingleton<OverlayCamera>.Instance.Canvas.transform;
						findPlayerDialog = Instantiate(FindPlayerDialogPrefab, canvasParent, false);
						findPlayerDialog.Init(titleText, buttonText, onFindPlayerSelected, availableSources, selector);
					}
					findPlayerDialog.Show(false);
					ModalStates.Instance.Set(ModalState.FindPlayerDialog, this, () =>
						{
							findPlayerDialog.Hide(false);
						});
				}
			}
		}

		private bool isValidOtherPlayer(NameIdPair nameIdPair)
		{
			if (FindPlayerFilter != null && !FindPlayerFilter(nameIdPair))
			{
				return false;
			}
			return true;
		}

		// challenger

		private void onClickSelectChallenger()
		{
			showFindPlayerDialog(
				Localization.Get("FindPlayerDialog_Title"),
				Localization.Get("MatchPlayerSlotSelect"),
				onSelectedChallenger,
				new List<FindPlayerDialog.FindPlayerSource>() { FindPlayerDialog.FindPlayerSource.Online, FindPlayerDialog.FindPlayerSource.Favorite, FindPlayerDialog.FindPlayerSource.Following, FindPlayerDialog.FindPlayerSource.Followers },
				findPlayerSelectChallenger);
		}


		private bool isValidChallenger(NameIdPair nameIdPair)
		{
			if (!isValidOtherPlayer(nameIdPair))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Matches the dialog's selection delegate: every listed player is shown interactable with
		/// no status text, and the return value is whether the filter accepts them.
		/// </summary>
		private bool findPlayerSelectChallenger(NameIdPair player, out bool interactable, out string statusText)
		{
			interactable = true;
			statusText = string.Empty;
			return isValidChallenger(player);
		}

		private void onSelectedChallenger(NameIdPair nameIdPair)
		{
			// Closes the dialog through its modal state, then fills the slot with the chosen
			// account as an interactive, non-local player.
			ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
			UpdateState(true, false, DBID.Invalid, nameIdPair.AccountId, DBID.Invalid, "");
			PlayerName = nameIdPair.Name;
		}

		// cancel a pending tournament slot
		private void onClickCancelChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
		{
			// Resets to an empty interactive slot, which in turn restores the unknown-player name
			// and the select button.
			UpdateState(true, false, DBID.Invalid, DBID.Invalid, DBID.Invalid, "");
		}

		// update player slot according to the current state
		public void UpdateState(bool isInteractable, bool isLocalPlayer, DBID challengerAccountId, DBID slotAccountId, DBID gameId, string statusText)
		{
			// The secondary button is hidden in every state, and status, account id and name color
			// are updated before the interactable check so they also apply to read-only slots.
			ProxyButton.VerifySetButtonActive(ButtonX, false);

			verifySetText(StatusText, statusText);
			PlayerAccountId = slotAccountId;
			PlayerNameText.color = isLocalPlayer ? LocalPlayerNameColor : OtherPlayerNameColor;
			if (!isInteractable)
			{
				ProxyButton.VerifySetButtonActive(Button0, false);
				return;
			}

			// An occupied slot offers leave for the local player and kick for anyone else, both
			// clearing the slot. An empty slot shows a placeholder name and opens the player
			// picker.
			if (slotAccountId != DBID.Invalid)
			{
				ProxyButton.VerifySetButtonActive(Button0, true);
				ProxyButton.VerifySetButtonInteractable(Button0, true);
				ProxyButton.VerifySetButtonText(Button0, isLocalPlayer ? "MatchPlayerSlotLeave" : "MatchPlayerSlotKick");
				ProxyButton.VerifySetButtonClickHandler(Button0, () =>
				{
					onClickCancelChallenge(challengerAccountId, slotAccountId, gameId);
				});
			}
			else
			{
				PlayerName = Localization.Get("MatchPlayerSlotPlayerUnknown");
				ProxyButton.VerifySetButtonActive(Button0, true);
				ProxyButton.VerifySetButtonInteractable(Button0, true);
				ProxyButton.VerifySetButtonText(Button0, "MatchPlayerSlotSelect");
				ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectChallenger);
			}
		}
	}
}
