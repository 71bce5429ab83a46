/*
 * Drives the matchmaking status panel. Callers queue status messages, each with button labels and
 * actions, and Update shows at most one queued message per frame, only after the previous one has
 * stayed for its minimum time. Init binds the matchmaking preference toggles to player prefs and
 * wraps the enter-queue, back and cancel callbacks. ShowIntro and OnMatchMakingDataChanged then
 * turn client matchmaking state into queued messages through queueStatusState. Every 0.25 seconds
 * the status dots animate and the time label is refreshed from the client's queue time or on-deck
 * expiry. Toggle interactivity and the DiscordPanel change at once, while the text and buttons
 * follow the queue.
 */
namespace BrisaTec.Ccg {
    public class MatchPanel : Util.XPanel {
        public UnityEngine.UI.Text Text;
        public UnityEngine.UI.Text TimeText;
        public ProxyButton Button0;
        public ProxyButton Button1;
        public UnityEngine.GameObject DiscordPanel;
        public UnityEngine.UI.Text DiscordText;
        public Util.XButton DiscordButton;
        public Util.ProxyGameObject LoadingTipsProxy;
        /// <summary>
        /// Looked up in Awake from LoadingTipsProxy and stays null if the proxy is missing, in
        /// which case SetDiscordPanelActive leaves the tips alone.
        /// </summary>
        LoadingTipsController LoadingTipsController = null;
        public ProxyToggle AllowAiMatchToggle;
        public ProxyToggle AllowExpandedWindowToggle;
        public ProxyToggle AllowCasualPlayerInRanked;
        public UnityEngine.UI.Text SelectedDeckText;
        public UnityEngine.UI.Text ErrorText;
        MatchType matchType;
        /// <summary>
        /// True only when Init received an enter-queue callback. queueStatusState ANDs it with each
        /// state's own flag, so without that callback the preference toggles are never
        /// interactable.
        /// </summary>
        bool matchmakingPreferencesInteractable;
        UnityEngine.Events.UnityAction clickEnterQueueAction;
        UnityEngine.Events.UnityAction clickBackAction;
        UnityEngine.Events.UnityAction clickCancelAction;
        /// <summary>
        /// Localization key of the intro message, kept by ShowIntro so OnMatchMakingDataChanged can
        /// return to it when matchmaking ends.
        /// </summary>
        string MatchIntro;
        const string MatchEnteringQueue = "Match_EnteringQueue";
        const string MatchLooking = "Match_Looking";
        const string MatchOnDeckUpdate = "Match_OnDeckUpdate";
        const string MatchOnDeckReady = "Match_OnDeckReady";
        protected const string MatchCanceled = "Match_Canceled";
        protected const string BackButtonText = "BACK";
        protected const string CancelButtonText = "CANCEL";
        protected const string EnterQueueButtonText = "ENTER";
        protected const string PlayButtonText = "PLAY";
        /// <summary>
        /// One queued panel state: message text, minimum display time, whether dots animate and
        /// whether the time shows, plus up to two button labels with actions. A null label hides
        /// that button.
        /// </summary>
        class Pending {
            public bool ShowDots;
            public bool ShowTime;
            public string MessageText;
            public string Button0Text;
            public UnityEngine.Events.UnityAction OnButton0Click;
            public string Button1Text;
            public UnityEngine.Events.UnityAction OnButton1Click;
            public float MinTimeToDisplay;
            public Pending(string message, float minTimeToDisplay, bool showDots, bool showTime, string button0, UnityEngine.Events.UnityAction onClick0, string button1 = null, UnityEngine.Events.UnityAction onClick1 = null) {
                ShowDots = showDots;
                ShowTime = showTime;
                MessageText = message;
                MinTimeToDisplay = minTimeToDisplay;
                Button0Text = button0;
                OnButton0Click = onClick0;
                Button1Text = button1;
                OnButton1Click = onClick1;
            }
        }
        /// <summary>
        /// FIFO of states waiting to be shown; updatePendingMessages takes at most one per call.
        /// </summary>
        System.Collections.Generic.Queue<Pending> pendingMessages = new System.Collections.Generic.Queue<Pending>();
        /// <summary>
        /// Text currently shown. It is compared case-insensitively with the next queued message to
        /// decide whether that message's minimum display time applies.
        /// </summary>
        string messageText;
        UnityEngine.Events.UnityAction onButtonClickAction;
        const float UpdateInterval = 0.25f;
        /// <summary>
        /// Time after which Update next refreshes the dots and the time label.
        /// </summary>
        float nextUpdate;
        /// <summary>
        /// Time before which the next queued message may not replace the current one. Show and
        /// ShowIntro reset it to 0 so the queue starts draining on the next frame.
        /// </summary>
        float pendingTime;
        /// <summary>
        /// Hold time for the canceled message, so the state queued right after it waits half a
        /// second.
        /// </summary>
        const float PendingBuffer = 0.5f;
        bool showDots;
        /// <summary>
        /// Besides finding the tips controller, this clears both text fields and hides both
        /// buttons, so nothing shows until the first queued message is applied.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            if (XDebug.Verify(LoadingTipsProxy != null)) {
                LoadingTipsController = LoadingTipsProxy.Instance.GetComponent<LoadingTipsController>();
            }
            ProxyButton.VerifySetButtonClickHandler(Button0, onButtonClick);
            ProxyButton.VerifySetOpenUrl(DiscordButton, "https://chat.example/invite");
            Util.UITextUtility.VerifySetText(DiscordText, Localization.Get("DiscordText"));
            Util.UITextUtility.VerifySetText(Text, string.Empty);
            Util.UITextUtility.VerifySetText(ErrorText, string.Empty);
            ProxyButton.VerifySetButtonActive(Button0, false);
            ProxyButton.VerifySetButtonActive(Button1, false);
        }
        /// <summary>
        /// Only enqueues. Nothing changes on screen until updatePendingMessages picks the message
        /// up in a later Update. Null text is rejected and nothing is queued.
        /// </summary>
        public void SetMessageText(string text, float minTimeToDisplay, bool showDots, bool showTime, string button0Text = null, UnityEngine.Events.UnityAction onButton0Click = null, string button1Text = null, UnityEngine.Events.UnityAction onButton1Click = null)
        {
            if (XDebug.Verify(text != null)) {
                pendingMessages.Enqueue(new Pending(text, minTimeToDisplay, showDots, showTime, button0Text, onButton0Click, button1Text, onButton1Click));
            }
        }
        public void SetErrorText(string text)
        {
            Util.UITextUtility.VerifySetText(ErrorText, text);
        }
        /// <summary>
        /// Queued messages are applied every frame, but dot and time updates are throttled to
        /// UpdateInterval, so the dots advance four times a second.
        /// </summary>
        protected void Update()
        {
            updatePendingMessages();
            if (UnityEngine.Time.time > nextUpdate) {
                updateStatusDots();
                updateStatusTime();
                nextUpdate = UnityEngine.Time.time + UpdateInterval;
            }
        }
        /// <summary>
        /// A null label hides the button and clears its handler. A label with a null action shows
        /// the button but makes it non-interactable, as ENTER is while entering the queue.
        /// </summary>
        void initButton(ProxyButton button, string text, UnityEngine.Events.UnityAction action)
        {
            if (button != null) {
                bool active = (text != null);
                if (active) {
                    button.Text = (text);
                    ProxyButton.VerifySetButtonActive(button, true);
                    ProxyButton.VerifySetButtonClickHandler(button, action);
                    ProxyButton.VerifySetButtonInteractable(button, action != null);
                } else {
                    button.Text = ("");
                    ProxyButton.VerifySetButtonActive(button, false);
                    ProxyButton.VerifySetButtonClickHandler(button, null);
                }
            }
        }
        void updatePendingMessages()
        {
            float now = UnityEngine.Time.time;
            // Only one message leaves the queue per call, and only once pendingTime has passed.
            if (pendingMessages.Count > 0 && now >= pendingTime) {
                Pending pending = pendingMessages.Dequeue();
                float extraTime = pending.MinTimeToDisplay;
                // Repeating the current text, ignoring case, sets no hold time, so repeated
                // identical statuses don't block the queue. A new text with MinTimeToDisplay 1.0
                // dequeued at time 10 holds the next message until 11.
                if (messageText != null && string.Compare(messageText, pending.MessageText, true) == 0) {
                    extraTime = 0;
                }

                messageText = pending.MessageText;
                if (Text != null) {
                    Text.text = (messageText);
                }
                if (XDebug.Verify(TimeText != null)) {
                    TimeText.gameObject.SetActive(pending.ShowTime);
                }
                showDots = pending.ShowDots;

                initButton(Button0, pending.Button0Text, pending.OnButton0Click);
                initButton(Button1, pending.Button1Text, pending.OnButton1Click);
                pendingTime = now + extraTime;
            }
        }
        void updateStatusDots()
        {
            if (!showDots) {
                return;
            }
            var text = Text;
            if (!XDebug.Verify(text != null)) {
                return;
            }
            string str = text.text;
            // Cycles the trailing dots: 'Looking' becomes 'Looking.', then 'Looking..', then
            // 'Looking...'. From three dots, two characters are dropped, giving 'Looking.' again,
            // so the count runs 1-2-3-1.
            text.text = (str.EndsWith("...") ? str.Substring(0, str.Length - 2) : (str + "."));
        }
        void updateStatusTime()
        {
            // While a match is on deck the label counts down the ready expiry; otherwise it shows
            // the time spent in the queue. Both values are milliseconds.
            long time = (ClientController.Instance.IsMatchOnDeck ? ClientController.Instance.MatchOnDeckExpiry : ClientController.Instance.TimeInMatchQueue);
            setTimeText(time);
        }
        /// <summary>
        /// Prefers the match's selected deck when asked for and valid, and otherwise falls back to
        /// the equipped digest's deck. Returns false with empty text when neither gives a valid id.
        /// Otherwise it returns true, with the formatted deck name, or with the invalid-deck
        /// message when the name is empty or the deck is not usable.
        /// </summary>
        public static bool GetSelectedDeckText(bool useMatchSelectedDeckId, out string text)
        {
            var dbid = (useMatchSelectedDeckId ? ClientController.Instance.MatchSelectedDeckId : DBID.Invalid);
            if (!dbid.IsValid) {
                if (ClientController.Instance.EquippedDigest != null) {
                    dbid = ClientController.Instance.EquippedDigest.Dbid;
                }
            }
            if (dbid.IsValid) {
                text = (ClientController.Instance.DeckList.GetDeckName(dbid));
                if (string.IsNullOrEmpty(text) || !ClientController.Instance.IsDeckUsable(dbid)) {
                    text = Localization.Get("Match_SelectedDeckInvalid");
                } else {
                    text = Localization.GetFormatted("Match_SelectedDeck", text);
                }
                return true;
            } else {
                text = (string.Empty);
                return false;
            }
        }
        public void SetSelectedDeckText(string text)
        {
            // The label is hidden for null or empty text, and null is written as empty.
            Util.MonoBehaviourUtil.SetGameObjectActive(SelectedDeckText, !string.IsNullOrEmpty(text));
            Util.UITextUtility.VerifySetText(SelectedDeckText, text ?? string.Empty);
        }
        void setTimeText(long milliseconds)
        {
            UnityEngine.UI.Text timeText = TimeText;
            // Does nothing while the label is inactive, so the time only shows for states queued
            // with showTime. A negative value hides the label until a later message with ShowTime
            // turns it back on.
            if (XDebug.Verify(timeText != null) && timeText.gameObject.activeSelf) {
                if (milliseconds < 0) {
                    timeText.gameObject.SetActive(false);
                } else {
                    // Formats through a DateTime built from the span's ticks. 75000 ms gives
                    // '1:15'; 3723000 ms has Hours 1, so it gives '1:02:03'.
                    System.TimeSpan timeSpan = System.TimeSpan.FromMilliseconds(milliseconds);
                    string numfmt = "m:ss";
                    if (timeSpan.Hours > 0) {
                        numfmt = "H:mm:ss";
                    }
                    var dt = new System.DateTime(timeSpan.Ticks);
                    timeText.text = (dt.ToString(numfmt));
                }
            }
        }
        /// <summary>
        /// Must run before ShowIntro, because the intro's ENTER button uses the action built here.
        /// Each toggle is shown only when its enable flag is set. It starts on only when enabled
        /// and the stored pref for this match type is set, and user changes are written back to the
        /// prefs for that match type.
        /// </summary>
        public void Init(MatchType matchType, System.Action clickEnterQueue, System.Action clickBack, System.Action clickCancel, bool enableAllowAiMatch, bool enableAllowExpandedWindow, bool enableAllowCasualPlayerInRanked)
        {
            matchmakingPreferencesInteractable = clickEnterQueue != null;

            ProxyToggle.VerifySetActive(AllowAiMatchToggle, enableAllowAiMatch);
            if (XDebug.Verify(AllowAiMatchToggle != null)) {
                // The handler is removed before isOn is assigned and reattached afterwards, so the
                // assignment runs with no handler attached that would write to prefs.
                AllowAiMatchToggle.SetValueChanged(null);
                AllowAiMatchToggle.isOn = enableAllowAiMatch && ClientController.Instance.GetPlayerPrefs_AllowAiMatch(matchType);
                AllowAiMatchToggle.interactable = matchmakingPreferencesInteractable;
                AllowAiMatchToggle.SetValueChanged(allow => { ClientController.Instance.SetPlayerPrefs_AllowAiMatch(matchType, allow); });
            }

            ProxyToggle.VerifySetActive(AllowExpandedWindowToggle, enableAllowExpandedWindow);
            if (XDebug.Verify(AllowExpandedWindowToggle != null)) {
                AllowExpandedWindowToggle.SetValueChanged(null);
                AllowExpandedWindowToggle.isOn = enableAllowExpandedWindow && ClientController.Instance.GetPlayerPrefs_AllowMatchExpandedWindow(matchType);
                AllowExpandedWindowToggle.interactable = matchmakingPreferencesInteractable;
                AllowExpandedWindowToggle.SetValueChanged(allow => { ClientController.Instance.SetPlayerPrefs_AllowMatchExpandedWindow(matchType, allow); });
            }

            ProxyToggle.VerifySetActive(AllowCasualPlayerInRanked, enableAllowCasualPlayerInRanked);
            if (XDebug.Verify(AllowCasualPlayerInRanked != null)) {
                AllowCasualPlayerInRanked.SetValueChanged(null);
                AllowCasualPlayerInRanked.isOn = enableAllowCasualPlayerInRanked && ClientController.Instance.GetPlayerPrefs_AllowCasualPlayersInRanked(matchType);
                AllowCasualPlayerInRanked.interactable = matchmakingPreferencesInteractable;
                AllowCasualPlayerInRanked.SetValueChanged(allow => { ClientController.Instance.SetPlayerPrefs_AllowCasualPlayersInRanked(matchType, allow); });
            }

            this.matchType = matchType;

            if (clickEnterQueue != null) {
                // The entering-queue state is queued before the caller's callback runs, so any
                // state the callback queues shows after it. That state holds for 1 second, with
                // ENTER inactive and CANCEL on Button0 calling cancelMatch.
                clickEnterQueueAction = () =>
                {
                    queueStatusState(MatchEnteringQueue, true, false, true, true, false, 1.0f, null, EnterQueueButtonText,
                        null, CancelButtonText, cancelMatch);

                    clickEnterQueue();
                };
            } else {
                clickEnterQueueAction = null;
            }

            if (clickBack != null) {
                clickBackAction = () => { clickBack(); };
            } else {
                clickBackAction = null;
            }

            if (clickCancel != null) {
                clickCancelAction = () => { clickCancel(); };
            } else {
                clickCancelAction = null;
            }
        }
        public override void Show(bool immediate = false)
        {
            base.Show(immediate);
            // Lets a message queued while the panel was hidden appear on the next frame instead of
            // waiting out an old hold time.
            pendingTime = 0;
        }
        /// <summary>
        /// Drops every queued message and the hold time, so the intro replaces whatever was pending
        /// on the next frame. A null matchIntro shows empty text. The intro's ENTER button and the
        /// preference toggles are enabled only if Init was given an enter-queue callback.
        /// </summary>
        public void ShowIntro(string matchIntro = null)
        {
            pendingMessages.Clear();
            pendingTime = 0;

            MatchIntro = matchIntro;
            bool hasOnClick = (clickEnterQueueAction != null);
            queueStatusState(MatchIntro, true, false, false, false, hasOnClick, 0, null, EnterQueueButtonText, clickEnterQueueAction);
        }
        /// <summary>
        /// Toggle interactivity and the DiscordPanel are applied at once, but the text and buttons
        /// go through the message queue. statusText is a localization key when localize is true and
        /// is shown as given otherwise; null or empty becomes empty text. With showTime set, the
        /// time label is refreshed now rather than at the next interval.
        /// </summary>
        void queueStatusState(string statusText, bool localize, bool dots, bool showTime, bool enableDiscord, bool enableMatchmakingPreferences, float minTime, System.Action<ProxyButton, ProxyButton> onActivate, string button1, UnityEngine.Events.UnityAction action1, string button2 = null, UnityEngine.Events.UnityAction action2 = null)
        {
            ProxyToggle.VerifySetInteractable(AllowAiMatchToggle, enableMatchmakingPreferences && matchmakingPreferencesInteractable);
            ProxyToggle.VerifySetInteractable(AllowExpandedWindowToggle, enableMatchmakingPreferences && matchmakingPreferencesInteractable);
            ProxyToggle.VerifySetInteractable(AllowCasualPlayerInRanked, enableMatchmakingPreferences && matchmakingPreferencesInteractable);

            string localizedText = (!string.IsNullOrEmpty(statusText)
                                    ? (localize ? Localization.Get(statusText) : statusText)
                                    : string.Empty);
            // Queued messages put the first button of this call on Button1 and the optional second
            // one on Button0. Cancel is therefore always on Button0, and startMatch is given
            // Button1, where PLAY sits, to disable.
            SetMessageText(localizedText, minTime, dots, showTime, button2, action2, button1, action1);

            SetDiscordPanelActive(enableDiscord);
            if (showTime) {
                updateStatusTime();
            }
        }
        /// <summary>
        /// Only acts while a match is on deck. It reports the local player ready and disables the
        /// given button, which is Button1 carrying PLAY.
        /// </summary>
        void startMatch(ProxyButton button)
        {
            if (ClientController.Instance.IsMatchOnDeck) {
                ClientController.Instance.MatchReady(true);
                if (button != null) {
                    button.Instance.interactable = false;
                }
            }
        }
        /// <summary>
        /// Forwards to the cancel callback from Init; does nothing when none was given.
        /// </summary>
        void cancelMatch()
        {
            clickCancelAction?.Invoke();
        }
        /// <summary>
        /// Handles the event first, then always queues a state from the current client status: on
        /// deck, in the queue, or otherwise the intro. After Cancelled or ReturnToQueue, the
        /// canceled message holds for PendingBuffer, so that following state shows half a second
        /// later.
        /// </summary>
        public void OnMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, bool isMatchmaking)
        {
            switch (matchMakingEvent) {
            case ClientController.MatchMakingEvent.ReturnToQueue:
            case ClientController.MatchMakingEvent.Cancelled: {
                queueStatusState(MatchCanceled, true, false, false, false, false, PendingBuffer, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
                break;
            }
            case ClientController.MatchMakingEvent.MatchOnDeck: {
                // Auto-ready happens only while matchmaking, with the panel active, the client
                // allowing auto ready, and the local player not yet ready.
                if (isMatchmaking && IsActive() && ClientController.Instance.MatchAllowAutoReady && !ClientController.Instance.MatchLocalPlayerReady) {
                    ClientController.Instance.MatchReady(true);
                }
                break;
            }
            }
            if (isMatchmaking && ClientController.Instance.IsMatchOnDeck) {
                UnityEngine.Events.UnityAction action = null;
                // Once the local player is ready, PLAY gets no action and so shows as
                // non-interactable.
                if (!ClientController.Instance.MatchLocalPlayerReady) {
                    action = () => { startMatch(Button1); };
                }
                // The text is already formatted with the ready and total player counts, so it is
                // queued with localize false. A change in either count changes the text and is
                // held for UpdateInterval.
                string text = Localization.GetFormatted(ClientController.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate,
                                                        ClientController.Instance.MatchReadyCount, ClientController.Instance.MatchPlayerCount);
                queueStatusState(text, false, false, true, false, false, UpdateInterval, null, PlayButtonText, action, CancelButtonText, cancelMatch);
            } else if (isMatchmaking && ClientController.Instance.InMatchQueue) {
                queueStatusState(MatchLooking, true, false, true, true, true, UpdateInterval, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
            } else {
                // Intro with the enter-queue action. The preference toggles are interactable only
                // if Init received an enter-queue callback.
                queueStatusState(MatchIntro, true, false, false, false, true, 0, null, EnterQueueButtonText, clickEnterQueueAction);
            }
        }
        /// <summary>
        /// Invokes onButtonClickAction if set, otherwise hides the panel.
        /// </summary>
        void onButtonClick()
        {
            if (onButtonClickAction != null) {
                onButtonClickAction();
            } else {
                Hide();
            }
        }
        /// <summary>
        /// Affects Button0 only, which is where queued messages put CANCEL.
        /// </summary>
        public void SetButtonInteractable(bool value)
        {
            ProxyButton.VerifySetButtonInteractable(Button0, value);
        }
        /// <summary>
        /// Shows or hides the DiscordPanel and keeps the loading tips in step. ShowLoadingTips or
        /// HideLoadingTips is called only when the requested state differs from IsShowing.
        /// </summary>
        public void SetDiscordPanelActive(bool active)
        {
            if (XDebug.Verify(DiscordPanel != null)) {
                DiscordPanel.SetActive(active);
            }

            if (XDebug.Verify(LoadingTipsController != null) && active != LoadingTipsController.IsShowing) {
                if (active) {
                    LoadingTipsController.ShowLoadingTips();
                } else {
                    LoadingTipsController.HideLoadingTips();
                }
            }
        }
    }
}
