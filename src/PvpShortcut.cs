/*
 * Shows a shortcut button while the client reports match queue activity, the current game is
 * neither a multiplayer match nor a story match, and no story mission is current. Start subscribes
 * updateButtonVisibility to the queue-flags change event and OnDestroy unsubscribes it. Each
 * refresh picks a title and an onClick action for the first matching queue type. A click opens a
 * confirmation dialog; confirming reloads MainMenu2 and runs onClick once that scene has started.
 * Cancel or Escape closes the dialog and pauses visibility updates for 300 seconds.
 */
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Shown in the MainMenu2 and provides one pvp button for simple access to a match.
	/// </summary>
	public class PvpShortcut : MonoBehaviour
	{
		public XButton Button;
		public UnityEngine.UI.Text Title;

		/// <summary>
		/// Handle returned by GameDialog.Show; 0 means no confirmation dialog is open, which Cancel
		/// and OnPvpButtonClick both test.
		/// </summary>
		private int pvpDialog;
		private Action onClick;
		/// <summary>
		/// Time.time of the last Cancel that closed a dialog; stays 0 until one does.
		/// </summary>
		private float lastCancel;

		public void Cancel()
		{
			if (pvpDialog != 0)
			{
				GameDialog.Hide(pvpDialog);
				pvpDialog = 0;
				lastCancel = Time.time;
			}
		}

		public void Start()
		{
			updateButtonVisibility();
			// Removing before adding keeps the handler from being subscribed twice.
			ClientController.Instance.OnMatchQueueActvityFlagsChanged -= updateButtonVisibility;
			ClientController.Instance.OnMatchQueueActvityFlagsChanged += updateButtonVisibility;
		}

		public void OnDestroy()
		{
			if (ClientController.IsInstantiated)
			{
				ClientController.Instance.OnMatchQueueActvityFlagsChanged -= updateButtonVisibility;
			}
		}

		public void Update()
		{
			if (Application.isFocused && Input.GetKeyUp(KeyCode.Escape))
			{
				Cancel();
			}
		}

		private void updateButtonVisibility()
		{
			// Without a current game there is no match type to test, so the button keeps its
			// current state.
			if (GameController.Instance.SGame == null)
			{
				return;
			}

			bool isVisible = ClientController.Instance.MatchQueueActivityFlags != 0
				&& !BaseGameMode.IsMultiplayerMatchType(GameController.Instance.SGame.GameSetup.MatchType);

			isVisible &= GameController.Instance.SGame.GameSetup.MatchType != MatchType.Story
				&& ClientController.Instance.HasMissionState
				&& ClientController.Instance.GetCurrentStoryMission() == null;	// do not show when the user is doing story missions.

			// Within 300 seconds of a cancel the method returns before touching the dialog or
			// button, so both keep their earlier state; e.g. cancel at 100s and a flag change at
			// 250s gives 150 < 300, so nothing updates.
			if (lastCancel > 0f && Time.time - lastCancel < 300f)
			{
				return;	// if the user canceled, do not show for the next 5 minutes.
			}

			// hide the dialog if no longer active.
			if (!isVisible && pvpDialog != 0)
			{
				GameDialog.Hide(pvpDialog);
				pvpDialog = 0;
			}

			if (isVisible)
			{
				string titleTag = null;
				// The order sets precedence: with several flags set, 2v2 beats 1v1 and 1v1 beats
				// Arena; if none match, titleTag stays null and the title and onClick keep their
				// previous values.
				if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.TwoHG))
				{
					titleTag = "PvpShortcut_2v2";
					onClick = () =>
						{
							if (MainMenu2.IsInstantiated)
							{
								MainMenu2.Instance.ShowPanel(EPanel.Casual2v2, false);
							}
						};
				}
				else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.OneV1))
				{
					titleTag = "PvpShortcut_Versus";
					onClick = () =>
						{
							if (MainMenu2.IsInstantiated)
							{
								MainMenu2.Instance.ShowPanel(EPanel.Casual1v1, false);
							}
						};
				}
				else if (MatchQueueActivityUpdate_FeCl.HasFlag(ClientController.Instance.MatchQueueActivityFlags, MatchQueueType.Arena))
				{
					titleTag = "PvpShortcut_Arena";
					onClick = () =>
						{
							if (MainMenu2.IsInstantiated)
							{
								MainMenu2.Instance.ShowPanel(EPanel.Arena, false);
							}
						};
				}

				if (XDebug.Verify(Title != null) && titleTag != null)
				{
					Title.text = Localization.Get(titleTag);
				}
			}

			if (XDebug.Verify(Button != null))
			{
				Button.gameObject.SetActive(isVisible);
			}
		}

		public void OnPvpButtonClick()
		{
			// Ignores clicks while a dialog is already open or before any queue type has assigned
			// onClick.
			if (pvpDialog != 0 || onClick == null)
			{
				return;
			}

			// want to show a dialog asking to finish PVP or not.
			Action<int> yes = delegate(int dialog)
				{
					pvpDialog = 0;
					ClientController.Instance.ClearSceneStack();
					// The handler is added once per confirm and removes itself after it runs.
					ClientController.Instance.AfterSceneStarted -= onAfterSceneStarted;
					ClientController.Instance.AfterSceneStarted += onAfterSceneStarted;
					ClientController.Instance.LoadScene("MainMenu2");
				};

			Action<int> no = delegate(int dialog)
				{
					Cancel();
				};

			// The dialog title reuses the button title, and the stored handle lets Cancel or the
			// yes callback clear it.
			pvpDialog = GameDialog.Show(Title.text, Localization.Get("QuickLaunch_PvpButton"), yes, Localization.Get("Cancel"), no);
		}

		/// <summary>
		/// Runs after the reloaded MainMenu2 starts, so the panel opens in the new scene rather
		/// than the one being left.
		/// </summary>
		private void onAfterSceneStarted(object x, EventArgs y)
		{
			ClientController.Instance.AfterSceneStarted -= onAfterSceneStarted;
			onClick();
		}
	}
}
