/*
 * Drives one player slot of a match setup screen, showing the player's name, deck and status and
 * setting up Button0 from the slot's state. UpdateState decides whether Button0 leaves or kicks in
 * an occupied slot, or, in an empty slot, opens the find-player dialog to invite an ally or
 * challenge an opponent. The dialog filters candidates through the validity checks. A selection
 * sends the matching 2v2 social action through the social manager and disables Button0 until a
 * later UpdateState re-enables it.
 */
namespace BrisaTec.Ccg {
    public class MatchPlayerSlot : UnityEngine.MonoBehaviour {
        public UnityEngine.UI.Text PlayerNameText;
        public UnityEngine.UI.Text DeckNameText;
        public ProxyButton Button0;
        public ProxyButton ButtonX;
        public UnityEngine.UI.Text StatusText;
        public UnityEngine.Color LocalPlayerNameColor = UnityEngine.Color.white;
        public UnityEngine.Color OtherPlayerNameColor = UnityEngine.Color.grey;
        public FindPlayerDialog FindPlayerDialogPrefab;

        FindPlayerDialog findPlayerDialog = null;

        string _PlayerName;
        /// <summary>
        /// Setting the name also writes it to PlayerNameText when that label exists.
        /// </summary>
        public string PlayerName
        {
            get
            {
                return _PlayerName;
            }
            set
            {
                _PlayerName = value;
                verifySetText(PlayerNameText, _PlayerName);
            }
        }

        string _DeckName;
        /// <summary>
        /// A null or empty name hides the deck label; any other value shows it with the text.
        /// </summary>
        public string DeckName
        {
            get
            {
                return _DeckName;
            }
            set
            {
                _DeckName = value;

                if (XDebug.Verify(DeckNameText != null)) {
                    DeckNameText.gameObject.SetActive(!string.IsNullOrEmpty(_DeckName));
                    DeckNameText.text = _DeckName;
                }
            }
        }

        void verifySetText(UnityEngine.UI.Text textUi, string text)
        {
            if (XDebug.Verify(textUi != null)) {
                textUi.text = (text);
            }
        }
        /// <summary>
        /// Clears any earlier registration of this modal state first, then creates the dialog under
        /// the overlay canvas on first use only. Init runs only at that creation, so later calls
        /// reuse the title, button text, callbacks, sources and selector from the first call. The
        /// modal state is registered with a callback that hides the dialog. Nothing is shown if the
        /// overlay camera or its canvas is missing.
        /// </summary>
        void showFindPlayerDialog(string titleText, string buttonText, System.Action<NameIdPair> onFindPlayerSelected, System.Collections.Generic.IEnumerable<FindPlayerDialog.FindPlayerSource> availableSources,
                                                FindPlayerDialog.PlayerSelectDelegate selector)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
            if (XDebug.Verify(OverlayCamera.IsInstantiated) && XDebug.Verify(OverlayCamera.Instance.Canvas != null)) {
                if (findPlayerDialog == null) {

                    UnityEngine.Transform canvasTransform = OverlayCamera.Instance.Canvas.transform;
                    findPlayerDialog = UnityEngine.Object.Instantiate(FindPlayerDialogPrefab, canvasTransform, false);
                    findPlayerDialog.Init(titleText, buttonText, onFindPlayerSelected, availableSources, selector);
                }
                
                findPlayerDialog.Show(false);
                ModalStates.Instance.Set(ModalState.FindPlayerDialog, this,
                                        () => { findPlayerDialog.Hide(); });
            }
        }

        void onClickSelectAlly()
        {
            showFindPlayerDialog(Localization.Get("FindPlayerDialog_Title"), Localization.Get("MatchPlayerSlotInvite"), onSelectedAlly, new System.Collections.Generic.List<FindPlayerDialog.FindPlayerSource> { FindPlayerDialog.FindPlayerSource.Favorite, FindPlayerDialog.FindPlayerSource.Following, FindPlayerDialog.FindPlayerSource.Followers, FindPlayerDialog.FindPlayerSource.Online }, findPlayerSelectAlly);
        }

        /// <summary>
        /// Rejects the local account, any account the social manager can't look up or whose allowed
        /// time is not DateTime.MaxValue, and any account being blocked.
        /// </summary>
        bool isValidOtherPlayer(NameIdPair nameIdPair)
        {
            if (ClientController.Instance.AccountId == nameIdPair.AccountId) {
                return false;
            }

            if (!ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out string _, out System.DateTime allowedTime) || allowedTime != System.DateTime.MaxValue) {
                return false;
            }

            if (ClientSocialManager.Instance.IsBlocking(nameIdPair.AccountId)) {
                return false;
            }

            return true;
        }

        bool isValidAlly(NameIdPair nameIdPair)
        {
            if (!isValidOtherPlayer(nameIdPair)) {
                return false;
            }

            if (ClientSocialManager.Instance.IsChallenging(nameIdPair.AccountId)) { // can't add players you are challenging
                return false;
            }

            return true;
        }

        /// <summary>
        /// Selector for the dialog: every row stays interactable with no status text, and the
        /// return value is whether the player passes isValidAlly.
        /// </summary>
        bool findPlayerSelectAlly(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = true;
            statusText = string.Empty;
            return isValidAlly(player);
        }

        /// <summary>
        /// Clears the modal state set by showFindPlayerDialog and looks up the account's username
        /// and player id. It then sends a Challenge2v2Ally action timestamped with the current UTC
        /// time and disables Button0.
        /// </summary>
        void onSelectedAlly(NameIdPair nameIdPair)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out string username, out GUID playerId, out long _);
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.Challenge2v2Ally, username, nameIdPair.AccountId, playerId, System.DateTime.UtcNow);
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        void onClickSelectChallenger()
        {
            showFindPlayerDialog(Localization.Get("FindPlayerDialog_Title"), Localization.Get("MatchPlayerSlotChallenge"), onSelectedChallenger, new System.Collections.Generic.List<FindPlayerDialog.FindPlayerSource> { FindPlayerDialog.FindPlayerSource.Favorite, FindPlayerDialog.FindPlayerSource.Following, FindPlayerDialog.FindPlayerSource.Followers, FindPlayerDialog.FindPlayerSource.Online }, findPlayerSelectChallenger);
        }

        bool isValidChallenger(NameIdPair nameIdPair)
        {
            if (!isValidOtherPlayer(nameIdPair)) {
                return false;
            }

            if (ClientSocialManager.Instance.IsChallenging(nameIdPair.AccountId)) { // can't challenge the same person twice
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as findPlayerSelectAlly, but the check is isValidChallenger.
        /// </summary>
        bool findPlayerSelectChallenger(NameIdPair player, out bool interactable, out string statusText)
        {
            interactable = true;
            statusText = string.Empty;
            return isValidChallenger(player);
        }

        /// <summary>
        /// Same flow as onSelectedAlly, but the action sent is Challenge2v2.
        /// </summary>
        void onSelectedChallenger(NameIdPair nameIdPair)
        {
            ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

            ClientSocialManager.Instance.Lookup(nameIdPair.AccountId, out string username, out GUID playerId, out long _);
            ClientSocialManager.Instance.PerformSocialAction(SocialAction.Challenge2v2, username, nameIdPair.AccountId, playerId, System.DateTime.UtcNow);
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        /// <summary>
        /// Bound to the local player's own occupied slot; only the challenger id is passed on.
        /// </summary>
        void onClickDeclineChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
        {
            ClientSocialManager.Instance.DeclineChallenge(challengerAccountId);
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        /// <summary>
        /// Cancels the challenge to the slot's account, looking up its username and player id
        /// first.
        /// </summary>
        void onClickCancelChallenge(DBID challengerAccountId, DBID slotAccountId, DBID gameId)
        {
            ClientSocialManager.Instance.Lookup(slotAccountId, out string Username, out GUID PlayerId, out long _);
            ClientSocialManager.Instance.CancelChallenge(Username, slotAccountId, PlayerId, gameId);
            ProxyButton.VerifySetButtonInteractable(Button0, false);
        }

        /// <summary>
        /// ButtonX is always hidden and the status text is always updated, and the name colour
        /// marks the local player. A non-interactable slot hides Button0. An occupied slot, one
        /// with a valid slotAccountId, offers leave to the local player, which declines the
        /// challenge, or kick to others, which cancels it. An empty slot offers invite for an ally
        /// slot and challenge otherwise.
        /// </summary>
        public void UpdateState(bool isInteractable, bool isLocalPlayer, DBID challengerAccountId, DBID slotAccountId, DBID gameId, bool isAlly, string statusText)
        {
            ProxyButton.VerifySetButtonActive(ButtonX, false);
            verifySetText(StatusText, statusText);

            PlayerNameText.color = isLocalPlayer ? LocalPlayerNameColor : OtherPlayerNameColor;

            if (!isInteractable) {
                ProxyButton.VerifySetButtonActive(Button0, false);
                return;
            }

            if (slotAccountId != DBID.Invalid) {
                ProxyButton.VerifySetButtonActive(Button0, true);
                ProxyButton.VerifySetButtonInteractable(Button0, true);
                ProxyButton.VerifySetButtonText(Button0, isLocalPlayer ? "MatchPlayerSlotLeave" : "MatchPlayerSlotKick");
                if (isLocalPlayer) {
                    ProxyButton.VerifySetButtonClickHandler(Button0, () => onClickDeclineChallenge(challengerAccountId, slotAccountId, gameId));
                } else {
                    ProxyButton.VerifySetButtonClickHandler(Button0, () => onClickCancelChallenge(challengerAccountId, slotAccountId, gameId));
                }
            } else {
                ProxyButton.VerifySetButtonActive(Button0, true);
                ProxyButton.VerifySetButtonInteractable(Button0, true);
                ProxyButton.VerifySetButtonText(Button0, isAlly ? "MatchPlayerSlotInvite" : "MatchPlayerSlotChallenge");
                if (isAlly) {
                    ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectAlly);
                } else {
                    ProxyButton.VerifySetButtonClickHandler(Button0, onClickSelectChallenger);
                }
            }
        }
    }
}
