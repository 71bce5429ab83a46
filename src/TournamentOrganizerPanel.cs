/*
 * Lets an organizer set up a tournament match: pick one-versus-one or two-headed play, fill the
 * player and commentator slots, choose whether hands are revealed, and send a challenge to the
 * server. Awake finds the slots and wires the tab toggles. Show restores the commentator and
 * reveal-hand choice from a static config that Update writes back every frame, so these choices
 * survive hiding the panel. startMatch sends the challenge and moves tourneyState out of None,
 * which makes Update lock the controls. Server updates arrive through the static
 * HandleTourneyOrganizerMessage and move the state to waiting or back to None.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec.Util;

using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class TournamentOrganizerPanel : XBandPanel<TournamentOrganizerPanel>
    {
        #region Class TournamentConfig

        /// <summary>
        /// Holds choices kept across panel visits; one static instance is shared through
        /// StaticTournamentState.
        /// </summary>
        public class TournamentConfig
        {
            public NameIdPair CurrentCommentator;

            public bool RevealHand;

            public List<GameResult> Results = new List<GameResult>();
        }

        #endregion

        enum TourneyState
        {
            None,
            ChallengeSent,
            WaitingForPlayers,
            GameStarted
        }

        public ToggleGroup TabToggleGroup;

        public XToggle Setup1v1Button;
        public XToggle Setup2v2Button;

		public ProxyButton ButtonA;

        public Text StatusText;

        public ProxyToggle RevealHandToggle;

		public RectTransform PlayerSlot2v2Container;

        public GameObject CommentatorSlotContainer;

        public GameObject PlayerSlotContainer0;
        public GameObject PlayerSlotContainer1;
        public GameObject PlayerSlotContainer2;
        public GameObject PlayerSlotContainer3;

        /// <summary>
        /// Player slots in container order 0 to 3; a match uses only the first PlayerCount of them.
        /// </summary>
        List<TourneyPlayerSlot> playerSlots = new List<TourneyPlayerSlot>();

        TourneyPlayerSlot commentatorSlot;

        TourneyState tourneyState = TourneyState.None;

        /// <summary>
        /// Game id from the last GameStarted update, which spectateMatch uses to request a replay.
        /// </summary>
        DBID tourneyGameId;

		private MatchType CurrentMatchType
		{
			get {
				// Versus when the 1v1 tab is on; otherwise TwoHG.
				return (Setup1v1Button.isOn ? MatchType.Versus : MatchType.TwoHG) ;

			}
		}

        static public TournamentConfig StaticTournamentState =
            new TournamentConfig();

        /// <summary>
        /// Finds the slot component under the container, gives it the shared duplicate filter and
        /// appends it, so the call order in Awake fixes each slot's index.
        /// </summary>
        private void addPlayerSlot(GameObject playerSlotContainer)
        {
            if (XDebug.Verify(playerSlotContainer != null))
            {
                var playerSlot = GameObjectUtil.GetComponentInChildrenCreateProxies<TourneyPlayerSlot>(playerSlotContainer);
                if (XDebug.Verify(playerSlot != null))
                {
                    playerSlot.FindPlayerFilter = findPlayerFilter;
                    playerSlots.Add(playerSlot);
                }
            }
        }

        /// <summary>
        /// Slot searches use this to reject a player whose account is already in a player slot; it
        /// returns false on the first match. Only the player slots are searched, not the
        /// commentator slot.
        /// </summary>
        bool findPlayerFilter(NameIdPair player)
        {
            foreach (var playerSlot in playerSlots)
            {
                if (playerSlot.PlayerAccountId == player.AccountId)
                {
                    return false;
                }
            }

            return true;
        }

        override protected void Awake()
        {
            base.Awake();

            commentatorSlot = GameObjectUtil.GetComponentInChildrenCreateProxies<TourneyPlayerSlot>(CommentatorSlotContainer);
            commentatorSlot.FindPlayerFilter = findPlayerFilter;

            addPlayerSlot(PlayerSlotContainer0);
            addPlayerSlot(PlayerSlotContainer1);
            addPlayerSlot(PlayerSlotContainer2);
            addPlayerSlot(PlayerSlotContainer3);

            // All four player slots start empty, with invalid ids and no name.
            playerSlots[0].UpdateState(true, false, DBID.Invalid, DBID.Invalid, DBID.Invalid, "");
            playerSlots[1].UpdateState(true, false, DBID.Invalid, DBID.Invalid, DBID.Invalid, "");
            playerSlots[2].UpdateState(true, false, DBID.Invalid, DBID.Invalid, DBID.Invalid, "");
            playerSlots[3].UpdateState(true, false, DBID.Invalid, DBID.Invalid, DBID.Invalid, "");

            Setup1v1Button.onValueChanged.AddListener(onSetup1v1TabClicked);
            Setup2v2Button.onValueChanged.AddListener(onSetup2v2TabClicked);

            // With both toggles in TabToggleGroup, turning one on turns the other off. Setting 1v1
            // on here also runs its listener, which hides the 2v2 container.
            Setup1v1Button.group = TabToggleGroup;
            Setup2v2Button.group = TabToggleGroup;

            Setup1v1Button.isOn = true;
        }

        override public void Show(bool immediate, object param = null)
        {
            base.Show(immediate, param);

            // Each showing starts idle, so a challenge still in flight when the panel was hidden
            // no longer locks the controls.
            tourneyState = TourneyState.None;

            commentatorSlot.UpdateState(true, false, DBID.Invalid, StaticTournamentState.CurrentCommentator.AccountId, DBID.Invalid, "");
            RevealHandToggle.isOn = StaticTournamentState.RevealHand;

            if (StaticTournamentState.CurrentCommentator.AccountId.IsValid)
            {
                // The name is set only for a valid commentator account; an empty commentator slot
                // is left as UpdateState set it.
                commentatorSlot.PlayerName = StaticTournamentState.CurrentCommentator.Name;
            }

            StatusText.text = string.Empty;
        }

        private void onSetup1v1TabClicked(bool value)
        {
            // Only the toggle turning on acts; the off event fired when the other tab is chosen is
            // ignored.
            if (value)
            {
                MonoBehaviourUtil.SetGameObjectActive(PlayerSlot2v2Container, false);
            }
        }

        private void onSetup2v2TabClicked(bool value)
        {
            if (value)
            {
                MonoBehaviourUtil.SetGameObjectActive(PlayerSlot2v2Container, true);
            }
        }

        private void startMatch()
        {
			// The handler is registered first because its handle goes into the challenge message,
			// so the reply is routed to onStartMatchResponse.
			ulong messageHandle = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, onStartMatchResponse);

            var players = new List<NameIdPair>();
			var PlayerCount = GameSetup.GetPlayerCountFromMatchType(CurrentMatchType);
            // Filled slots are taken only from the first PlayerCount. For example, with
            // PlayerCount 2, slots 2 and 3 are ignored even if they are filled.
            for (int i = 0; i < playerSlots.Count && i < PlayerCount; i++)
            {
                if (playerSlots[i].PlayerAccountId != DBID.Invalid)
                {
                    players.Add(new NameIdPair(playerSlots[i].PlayerAccountId, playerSlots[i].PlayerName));
                }
            }

			// Sends only when every needed slot was filled; Update keeps the button disabled
			// otherwise.
			if (XDebug.Verify(players.Count == PlayerCount))
			{
	            GlobalSingleton<ClientController>.Instance.Send(new TourneyOrganizerChallenge_ClFe(
					messageHandle, CurrentMatchType, players, StaticTournamentState.CurrentCommentator.AccountId, RevealHandToggle.isOn));

				StatusText.text = "Waiting for server...";
			}

            // Set after the send attempt, which makes Update disable the start button and the
            // reveal-hand toggle until a reply or update returns the state to None.
            tourneyState = TourneyState.ChallengeSent;
        }

        private void spectateMatch()
        {
            if (tourneyGameId.IsValid)
            {
                // An Error reply shows its text and returns the panel to idle. A Replay reply is
                // handed to the client controller. Any other message type fails a debug check.
                ulong messageHandle = GlobalSingleton<ClientController>.Instance.RegisterMessageHandler(this, (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext) =>
                {
                    switch (untypedResponse.EMessage)
                    {
                        case EMessage.Error:
                            {
                                ErrorMessage errorResponse = untypedResponse as ErrorMessage;
                                string errorText = (errorResponse == null) ? "Cast error" : errorResponse.Error;
                                StatusText.text = "Error: " + errorText;
                                tourneyState = TourneyState.None;
                                break;
                            }
                        case EMessage.Replay:
                            GlobalSingleton<ClientController>.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, DBID.Invalid);
                            break;
                        default:
                            XDebug.Verify(false, "Unexpected response");
                            break;
                    }
                });

                GlobalSingleton<ClientController>.Instance.Send(new Replay_ClFe(messageHandle, tourneyGameId));
            }
            else
            {
                tourneyState = TourneyState.None;
            }
        }

        void onStartMatchResponse(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            // Game updates (challenge issued, started) come through HandleTourneyOrganizerMessage;
            // a refused challenge resets the panel, the main menu's error message telling why.
            ErrorMessage errorResponse = untypedResponse as ErrorMessage;
            if (errorResponse != null)
            {
                StatusText.text = string.Empty;
                tourneyState = TourneyState.None;
            }
        }

        void handleTourneyOrganizerMessage(TourneyOrganizerGameUpdate_FeCl message)
        {
            // Maps each update type to a state and a status line; update types not listed here
            // leave both unchanged.
            if (message.UpdateType == TourneyOrganizerGameUpdate.Error)
            {
                tourneyState = TourneyState.None;
                StatusText.text = "Unknown error.";
            }
            else if (message.UpdateType == TourneyOrganizerGameUpdate.ChallengeCanceled)
            {
                tourneyState = TourneyState.None;
                StatusText.text = "Player canceled.";
            }
            else if (message.UpdateType == TourneyOrganizerGameUpdate.ChallengeIssued)
            {
                tourneyState = TourneyState.WaitingForPlayers;
                StatusText.text = "Waiting for players...";
            }
            else if (message.UpdateType == TourneyOrganizerGameUpdate.GameStarted)
            {
                tourneyState = TourneyState.None;

                // Kept so spectateMatch can ask for a replay of this game.
                tourneyGameId = message.GameId;

                StatusText.text = "Match started!";

                // Clear the player slots now that the match has been started.
                for (int i = 0; i < playerSlots.Count; i++)
                {
                    playerSlots[i].UpdateState(true, false, DBID.Invalid, DBID.Invalid, DBID.Invalid, "");
                }
            }
        }

        static public void HandleTourneyOrganizerMessage(TourneyOrganizerGameUpdate_FeCl message)
        {
            // Updates that arrive while no panel exists, or while it is inactive, are dropped and
            // not queued.
            if (IsInstantiated && Instance.IsActive())
            {
                Instance.handleTourneyOrganizerMessage(message);
            }
        }

        void Update()
        {
            // Copies the current UI choices into the static config every frame so Show can restore
            // them later. A missing commentator slot stores a default pair.
            StaticTournamentState.RevealHand = RevealHandToggle.isOn;
            StaticTournamentState.CurrentCommentator =
                (commentatorSlot != null) ? new NameIdPair(commentatorSlot.PlayerAccountId, commentatorSlot.PlayerName) : new NameIdPair();

            if (tourneyState == TourneyState.None)
            {
                // Verify settings are valid for starting a match.
                bool valid = true;
				var PlayerCount = GameSetup.GetPlayerCountFromMatchType(CurrentMatchType);
                // A match can start only when each of the first PlayerCount slots holds a valid
                // account. If PlayerCount is 2, an empty slot 1 disables Start Match, while slot 3
                // does not matter.
                for (int i = 0; i < playerSlots.Count && i < PlayerCount; i++)
                {
                    if (playerSlots[i].PlayerAccountId == DBID.Invalid)
                    {
                        valid = false;
                    }
                }

                ProxyButton.VerifySetButtonText(ButtonA, "Start Match");
                ProxyButton.VerifySetButtonInteractable(ButtonA, valid);
                // Text, interactability and click handler are applied again on each idle frame,
                // which restores the start button after a lock.
                ProxyButton.VerifySetButtonClickHandler(ButtonA, startMatch);

                ProxyToggle.VerifySetInteractable(RevealHandToggle, true);
            }
            else if (tourneyState == TourneyState.ChallengeSent || tourneyState == TourneyState.WaitingForPlayers)
            {
                // While a challenge is pending, the start button and the reveal-hand toggle stay
                // locked; other states leave them as they were.
                ProxyButton.VerifySetButtonInteractable(ButtonA, false);

                ProxyToggle.VerifySetInteractable(RevealHandToggle, false);
            }
        }
    }
}
