/*
 * Drives a matchmaking panel in which subclasses supply the match type, status texts and queue
 * entry, while this base manages the server response token, a timed queue of status screens and
 * the preference toggles. Entering the queue takes a fresh token from ClientController and
 * registers a handler under it. Cancelling or destroying the panel unregisters that handler and
 * resets the token to 0. Status screens are queued and shown one at a time once the previous
 * screen's minimum time has passed. Each screen sets the status text, dots, timer, buttons and
 * whether the preference toggles can be edited. About four times a second the dots, timer and
 * selected deck text are refreshed.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using BrisaTec.Util;
using BrisaTec;


namespace BrisaTec.Ccg
{
	public abstract class CasualBasePanel<T> : XBandPanel<T>
		where T : CasualBasePanel<T>
	{
		#region unity references
		public RawImage Header;
		public Text MatchMakingText;
		public Text MatchMakingTime;
		public ProxyToggle AllowAiMatchToggle;
		public ProxyToggle AllowPlayerMatchToggle;
		public ProxyToggle AllowExpandedWindowToggle;
		public ProxyToggle AllowRankedPlayersInCasual;
		public Text DiscordText;
		public Text SelectedDeckText;
		public XButton DiscordButton;
		public ProxyButton CancelButton;
		public ProxyButton OkButton;
		public Text RulesText;

		public ProxyGameObject LoadingTipsProxy;
		/// <summary>
		/// Resolved in Awake from LoadingTipsProxy and stays null if the proxy is missing; the
		/// status queue then skips showing or hiding tips.
		/// </summary>
		private LoadingTipsController LoadingTipsController;
		#endregion

		#region unity interface
		protected override void Awake()
		{
			base.Awake();

			if (XDebug.Verify(LoadingTipsProxy != null))
			{
				LoadingTipsController = LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
			}
			
			initDiscordText();
		}

		protected override void OnDestroy()
		{
			// Unregisters any handler still held under matchToken, so ClientController keeps no
			// callback into a destroyed panel.
			cleanupMessageHandler();

			base.OnDestroy();
		}
		#endregion

		public override void Show(bool immediate = false, object param = null)
		{
			base.Show(immediate, param);

			var clientController = GlobalSingleton<ClientController>.Instance;
			// The special event for this match type at the current UTC time supplies a header
			// texture name, loaded from the SpecialEvents folder; with no event or an empty
			// header, Header keeps its existing texture.
			SpecialEventsData.MatchInfo specialEvent = MTSingleton<WorldDatabase>.Instance.GetSpecialEvent(matchType, DateTime.UtcNow, GlobalSingleton<ClientController>.Instance.GameSettings);

			if (specialEvent != null && !string.IsNullOrEmpty(specialEvent.Header))
			{
				if (XDebug.Verify(Header != null))
				{
					String headerName = "SpecialEvents/" + specialEvent.Header;
					Texture2D tex = GlobalSingleton<TextureManager>.GetOrCreateInstance().LoadTexture(headerName);

					if (XDebug.Verify(tex != null))
					{
						Header.texture = tex;
					}
				}
			}

			if (AllowAiMatchToggle != null)
			{
				// When ClientController reports that the AI-match option does not apply to this
				// match type, the toggle is hidden.
				if (!clientController.ShowAllowAiMatchToggle(matchType))
				{
					AllowAiMatchToggle.gameObject.SetActive(false);
				}
				else
				{
					// The handler is detached, the stored preference is loaded into isOn, and then
					// a handler is reattached that writes later changes back for this match type;
					// each toggle below follows the same order.
					AllowAiMatchToggle.SetValueChanged(null);
					AllowAiMatchToggle.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
					AllowAiMatchToggle.SetValueChanged((allow) =>
					{
						GlobalSingleton<ClientController>.Instance.SetPlayerPrefs_AllowAiMatch(matchType, allow);
					});
				}

			}

			if (AllowPlayerMatchToggle != null)
			{
				AllowPlayerMatchToggle.SetValueChanged(null);
				AllowPlayerMatchToggle.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowPlayerMatch(matchType);
				AllowPlayerMatchToggle.SetValueChanged((allow) =>
				{
					GlobalSingleton<ClientController>.Instance.SetPlayerPrefs_AllowPlayerMatch(matchType, allow);
				});
			}

			if (AllowExpandedWindowToggle != null)
			{
				if (!clientController.ShowAllowMatchExpandedWindowToggle(matchType))
				{
					AllowExpandedWindowToggle.gameObject.SetActive(false);
				}
				else
				{
					AllowExpandedWindowToggle.gameObject.SetActive(true);
					AllowExpandedWindowToggle.SetValueChanged(null);
					AllowExpandedWindowToggle.isOn = clientController.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
					AllowExpandedWindowToggle.SetValueChanged((allow) =>
					{
						clientController.SetPlayerPrefs_AllowMatchExpandedWindow(matchType, allow);
					});
				}
			}

			if (AllowRankedPlayersInCasual != null)
			{
				AllowRankedPlayersInCasual.SetValueChanged(null);
				AllowRankedPlayersInCasual.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowRankedPlayersInCasual(matchType);
				AllowRankedPlayersInCasual.SetValueChanged((allow) =>
				{
					GlobalSingleton<ClientController>.Instance.SetPlayerPrefs_AllowRankedPlayersInCasual(matchType, allow);
				});
			}
		}

		public override void Hide(bool immediate = false)
		{
			base.Hide(immediate);
		}

		private void Update()
		{
			if (IsActive())
			{
				updateStatusStateQueue();

				// Per frame only the status queue advances; dots, time and deck text update at
				// most every UpdateInterval (0.25 s), about four times a second.
				if (Time.time > nextUpdate)
				{
					updateStatusDots();
					updateStatusTime();
					updateSelectedDeck();

					nextUpdate = Time.time + UpdateInterval;
				}
			}
		}

		/// <summary>
		/// Hook for subclasses to reset their own matchmaking state; cancelMatch calls it after the
		/// handler is removed and before the default status is queued.
		/// </summary>
		protected virtual void init()
		{
		}

		/// <summary>
		/// Gets a new response token, stores it as matchToken and registers the callback under it
		/// unless running standalone; the same callback is also handed to JoinMatchmakingQueue.
		/// </summary>
		protected void enterMatchQueue(MatchType matchType, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			matchToken = GlobalSingleton<ClientController>.Instance.GetResponseToken();

			if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
			{
				GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, matchToken, callback);
			}

			GlobalSingleton<ClientController>.Instance.JoinMatchmakingQueue(matchType, matchToken, callback);
		}

		/// <summary>
		/// Uses the same token and handler setup as enterMatchQueue, but joins by sending a
		/// QueueChallengeGame_ClFe message that carries matchGroupId instead of calling the
		/// matchmaking queue.
		/// </summary>
		protected void enterMatchQueueChallenge(MatchType matchType, DBID matchGroupId, Action<NetMessage, ResponseTable.CallbackContext> callback)
		{
			matchToken = GlobalSingleton<ClientController>.Instance.GetResponseToken();

			if (!GlobalSingleton<ClientController>.Instance.IsStandAlone)
			{
				GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, matchToken, callback);
			}
			GlobalSingleton<ClientController>.Instance.Send(new QueueChallengeGame_ClFe(matchToken, matchGroupId));
		}

		/// <summary>
		/// Swaps in a new handler for the current matchToken; it does nothing when no token is held
		/// (0) or when standalone, where no handler is registered.
		/// </summary>
		protected void reregisterMatchHandler(Action<NetMessage, ResponseTable.CallbackContext> handler)
		{
			if (matchToken != 0 && !GlobalSingleton<ClientController>.Instance.IsStandAlone)
			{
				GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, matchToken,
					(u, i) => { handler(u, i); });
			}
		}

		private void cleanupMessageHandler()
		{
			if (matchToken != 0)
			{
				// ClientController may already be gone during teardown; this check avoids touching
				// it then, and the token is cleared either way.
				if (GlobalSingleton<ClientController>.IsInstantiated)
				{
					GlobalSingleton<ClientController>.Instance.UnregisterMessageHandler(matchToken);
				}
				matchToken = 0;
			}
		}

		/// <summary>
		/// Order matters: the queue is left only if still matchmaking, the response handler is
		/// dropped so replies under the old token are no longer routed here, the subclass resets
		/// through init, and then the default status screen is queued.
		/// </summary>
		protected void cancelMatch()
		{
			if (IsMatchmaking)
			{
				GlobalSingleton<ClientController>.Instance.CancelMatchQueue();
			}

			cleanupMessageHandler();
			init();

			queueDefaultStatusState();
		}

		#region message queue
		private void updateStatusStateQueue()
		{
			// At most one state is taken per call, and only once statusStateTime has passed; the
			// new state's minTime then holds it on screen. For example, a state with minTime 2
			// shown at time 10 keeps the next queued state waiting until time 12.
			if (statusStateQueue.Count > 0 && Time.time >= statusStateTime)
			{
				var statusState = statusStateQueue.Dequeue();
				statusStateTime = Time.time + statusState.minTime;

				var text = MatchMakingText;
				var matchTime = MatchMakingTime;
				var button1 = OkButton;
				var button2 = CancelButton;

				if (XDebug.Verify(text != null))
				{
					text.text = statusState.statusText;
					// showDots changes only when the text label exists; without the label, the
					// previous dots setting carries over.
					showDots = statusState.showDots;
				}

				if (XDebug.Verify(matchTime != null))
				{
					// Hiding the time label also stops updateStatusTime, which runs only while the
					// label is active.
					matchTime.gameObject.SetActive(statusState.showTime);
				}

				if (DiscordButton != null)
				{
					DiscordButton.gameObject.SetActive(statusState.enableDiscord);
				}

				if (XDebug.Verify(LoadingTipsController != null))
				{
					// Loading tips follow enableDiscord and are switched only when their current
					// visibility differs from it.
					if(statusState.enableDiscord != LoadingTipsController.IsShowing)
					{
						if(statusState.enableDiscord)
						{
							LoadingTipsController.ShowLoadingTips();
						}
						else
						{
							LoadingTipsController.HideLoadingTips();
						}
					}
				}
				
				// Each toggle is re-read from stored preferences and made interactable only when
				// the state allows preferences to be edited.
				if (AllowAiMatchToggle != null)
				{
					ProxyToggle.VerifySetInteractable(AllowAiMatchToggle, statusState.enableMatchmakingPreferences);
					AllowAiMatchToggle.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
				}

				if (AllowPlayerMatchToggle != null)
				{
					ProxyToggle.VerifySetInteractable(AllowPlayerMatchToggle, statusState.enableMatchmakingPreferences);
					AllowPlayerMatchToggle.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowPlayerMatch(matchType);
				}

				if (AllowExpandedWindowToggle != null)
				{
					ProxyToggle.VerifySetInteractable(AllowExpandedWindowToggle, statusState.enableMatchmakingPreferences);
					AllowExpandedWindowToggle.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
				}

				if (AllowRankedPlayersInCasual != null)
				{
					ProxyToggle.VerifySetInteractable(AllowRankedPlayersInCasual, statusState.enableMatchmakingPreferences);
					AllowRankedPlayersInCasual.isOn = GlobalSingleton<ClientController>.Instance.GetPlayerPrefs_AllowRankedPlayersInCasual(matchType);
				}

				// A null button label hides that button; otherwise the button gets the label and
				// click action, and it stays non-interactable when no action was given.
				if (statusState.button1 == null)
				{
					if (button1 != null)
					{
						button1.gameObject.SetActive(false);
					}
				}
				else if (XDebug.Verify(button1 != null))
				{
					button1.gameObject.SetActive(true);
					button1.Text = statusState.button1;
					button1.SetButtonClickHandler(statusState.action1);
					button1.Interactable = (statusState.action1 != null);
				}

				if (statusState.button2 == null)
				{
					if (button2 != null)
					{
						button2.gameObject.SetActive(false);
					}
				}
				else if (XDebug.Verify(button2 != null))
				{
					button2.gameObject.SetActive(true);
					button2.Text = statusState.button2;
					button2.SetButtonClickHandler(statusState.action2);
					button2.Interactable = (statusState.action2 != null);
				}

				// onActivate runs last, after both buttons are configured, so it can adjust them
				// further.
				if (statusState.onActivate != null)
				{
					statusState.onActivate(button1, button2);
				}
			}
		}

		/// <summary>
		/// Drops pending states and resets the timer to 0, so the next queued state shows at the
		/// next check without waiting out the old minTime.
		/// </summary>
		protected void flushStatusStateQueue()
		{
			statusStateQueue.Clear();
			statusStateTime = 0f;
		}

		/// <summary>
		/// Builds a state, localizing statusText through Localization.Get when localize is true,
		/// appends it and tries to show it at once; it appears immediately only if the queue was
		/// empty and the previous state's minTime has passed.
		/// </summary>
		protected void queueStatusState(
			string statusText, bool localize, bool dots, bool showTime, bool enableDiscord, bool enableMatchmakingPreferences,
			float minTime,
			Action<ProxyButton, ProxyButton> onActivate,
			string button1, UnityEngine.Events.UnityAction action1,
			string button2 = null, UnityEngine.Events.UnityAction action2 = null)
		{
			var statusState = new StatusState()
			{
				statusText = localize ? Localization.Get(statusText) : statusText,
				showTime = showTime,
				showDots = dots,
				enableDiscord = enableDiscord,
				enableMatchmakingPreferences = enableMatchmakingPreferences,
				minTime = minTime,
				onActivate = onActivate,
				button1 = (button1 != null) ? button1 : null,
				button2 = (button2 != null) ? button2 : null,
				action1 = action1,
				action2 = action2,
			};

			// Refreshes the time text now, which takes effect only when the time label is already
			// active.
			if (showTime)
			{
				updateStatusTime();
			}

			statusStateQueue.Enqueue(statusState);

			updateStatusStateQueue();
		}

		/// <summary>
		/// First-in, first-out list of status screens waiting to be shown; queueStatusState fills
		/// it and updateStatusStateQueue drains it.
		/// </summary>
		private Queue<StatusState> statusStateQueue = new Queue<StatusState>();

		private class StatusState
		{
			public string statusText;
			public bool showDots;
			public bool showTime;
			public bool enableDiscord;
			public bool enableMatchmakingPreferences;
			public Action<ProxyButton, ProxyButton> onActivate;
			public string button1;
			public UnityEngine.Events.UnityAction action1;
			public string button2;
			public UnityEngine.Events.UnityAction action2;
			public float minTime;
		}
		#endregion

		#region image dots
		private void updateStatusDots()
		{
			if (showDots)
			{
				var text = MatchMakingText;
				if (!XDebug.Verify(text != null))
				{
					return;
				}

				var s = text.text;
				// Cycles the trailing dots: "Searching" becomes "Searching.", then "Searching..",
				// then "Searching...", and on the next tick two dots are cut to give "Searching."
				// again.
				text.text = s.EndsWith("...") ? s.Substring(0, s.Length - 2) : s + ".";
			}
		}
		#endregion

		#region time text
		private void updateStatusTime()
		{
			if (timeTextEnabled)
			{
				// While a match is on deck the timer shows MatchOnDeckExpiry, otherwise the time
				// spent in the queue; both values are in milliseconds.
				var milliseconds = GlobalSingleton<ClientController>.Instance.IsMatchOnDeck
					? GlobalSingleton<ClientController>.Instance.MatchOnDeckExpiry
					: GlobalSingleton<ClientController>.Instance.TimeInMatchQueue;
				setTimeText(milliseconds);
			}
		}

		private void updateSelectedDeck()
		{
			String selectedDeckText;
			// Passes whether matchmaking is in progress; when no deck text comes back, the label
			// is hidden through a null text.
			if(MatchPanel.GetSelectedDeckText(IsMatchmaking, out selectedDeckText))
			{
				setSelectedDeckText(selectedDeckText);
			}
			else
			{
				setSelectedDeckText(null);
			}
		}

		private bool timeTextEnabled
		{
			get
			{
				var text = MatchMakingTime;
				return (text != null) && text.gameObject.activeSelf;
			}
		}

		private void setTimeText(long milliseconds)
		{
			var text = MatchMakingTime;
			if (XDebug.Verify(text != null) && text.gameObject.activeSelf)
			{
				// A negative value hides the label, and because timeTextEnabled then reads false,
				// it stays hidden until a status state with showTime reactivates it.
				if (milliseconds < 0)
				{
					text.gameObject.SetActive(false);
					return;
				}

				// The span becomes a DateTime with the same ticks only so it can be formatted:
				// 125000 ms gives "2:05", and 3725000 ms (1 h 2 min 5 s) switches to "H:mm:ss" and
				// gives "1:02:05".
				var ts = TimeSpan.FromMilliseconds(milliseconds);
				string format = "m:ss";
				if (ts.Hours > 0)
				{
					format = "H:mm:ss";
				}
				var dateTime = new DateTime(ts.Ticks);

				text.text = dateTime.ToString(format);
			}
		}

		private void setSelectedDeckText(String text)
		{
			if (SelectedDeckText != null)
			{
				// The label is active only for non-empty text; null is written as an empty string.
				MonoBehaviourUtil.SetGameObjectActive(SelectedDeckText, !string.IsNullOrEmpty(text));
				SelectedDeckText.VerifySetText(text ?? string.Empty);
			}
		}
		#endregion

		#region discord
		private void initDiscordText()
		{
			// Both the text and the button must be assigned; the button is given a fixed link to
			// open.
			if (DiscordText != null && DiscordButton != null)
			{
				DiscordText.text = Localization.Get("DiscordText");
				ProxyButton.VerifySetOpenUrl(DiscordButton, "https://discord.gg/example");
			}
		}
		#endregion

		protected abstract void queueDefaultStatusState();

		protected void startMatch(ProxyButton button)
		{
			// Acts only when a match is on deck: it reports ready and disables the pressed button
			// so it cannot be pressed again.
			if (GlobalSingleton<ClientController>.Instance.IsMatchOnDeck)
			{
				GlobalSingleton<ClientController>.Instance.MatchReady(true);
				if (button != null)
				{
					button.Instance.interactable = false;
				}
			}
		}

		protected abstract string MatchMakingIntro { get; }
		protected abstract string EnteringQueue { get; }
		protected abstract string LookingForOpponent { get; }
		protected abstract string MatchMakingQueueUpdate { get; }
		protected abstract string MatchOnDeckUpdate { get; }
		protected abstract string MatchOnDeckReady { get; }
		protected abstract MatchType matchType { get; }

		/// <summary>
		/// Response token for the current queue request; 0 means none is held, which
		/// cleanupMessageHandler and reregisterMatchHandler rely on.
		/// </summary>
		protected ulong matchToken { get; private set; }
		public abstract bool IsMatchmaking { get; }
		protected abstract void EnterQueue();

		protected void clickEnterQueue()
		{
			// The queue is entered only if the coin-limit check's callback reports continueAnyway;
			// declining leaves the panel unchanged.
			RankedPanel.ShowCoinLimitWarningIfNeeded(matchType, MainMenu2.Instance.LoadInPanelParent, (continueAnyway) =>
			{
				if (continueAnyway)
				{
					EnterQueue();
				}
			});
		}

		#region constants
		private const float UpdateInterval = 0.25f;

		protected const string BackButtonText = "BACK";
		protected const string CancelButtonText = "CANCEL";
		protected const string EnterQueueButtonText = "ENTER";
		protected const string PlayButtonText = "PLAY";

		protected const string MatchCanceled = "Match_Canceled";
		#endregion

		protected abstract void clickBackCancel();

		/// <summary>
		/// Time.time before which the current status state must stay on screen.
		/// </summary>
		private float statusStateTime = 0f;
		private bool showDots = false;
		/// <summary>
		/// Time.time after which the periodic dots, time and deck update runs next.
		/// </summary>
		private float nextUpdate = 0f;
	}
}
