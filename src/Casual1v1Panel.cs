/*
 * Runs the casual 1v1 (Versus) matchmaking panel on top of CasualBasePanel, supplying its
 * localization keys and match type. While shown it is subscribed to ClientController's matchmaking
 * events, turning each into a queued status state for the panel. Show replays an event at once so
 * the panel reflects a queue or match already in progress. The rules text is built from two server
 * reward previews, and the server reply handler for entering the queue re-registers itself until
 * an error cancels the match.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using UnityEngine;
using UnityEngine.Events;
using static BrisaTec.Ccg.ClientController;

namespace BrisaTec.Ccg
{
    public class Casual1v1Panel : CasualBasePanel<Casual1v1Panel>
    {
        const string Rules = "1v1Rules";

        protected override string MatchMakingIntro          { get { return "CasualMenu_Intro1v1"; } }
        protected override string EnteringQueue             { get { return "Match_EnteringQueue"; } }
        protected override string LookingForOpponent        { get { return "Match_Looking"; } }
        protected override string MatchMakingQueueUpdate    { get { return "CasualMenu_QueueUpdate1v1"; } }
        protected override string MatchOnDeckUpdate         { get { return "Match_OnDeckUpdate"; } }
        protected override string MatchOnDeckReady          { get { return "Match_OnDeckReady"; } }
        protected override MatchType matchType { get { return MatchType.Versus; } }

        /// <summary>
        /// False when no ClientController exists; otherwise true only while the client's queued
        /// match type is Versus.
        /// </summary>
        public override bool IsMatchmaking
        {
            get
            {
                return ClientController.IsInstantiated && ClientController.Instance.MatchQueueMatchType == matchType;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            init();
        }

        public override void Show(bool immediate, object param = null)
        {
            base.Show(immediate, param);

            updateRulesText();

            // Unsubscribing before subscribing keeps a single subscription when Show runs more
            // than once.
            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

            flushStatusStateQueue();

            // With MatchTriggerAutoReady a MatchOnDeck event is replayed, which may send the ready
            // signal; otherwise a status update just refreshes the displayed state.
            if ( ClientController.Instance.MatchTriggerAutoReady )
            {
                onMatchMakingDataChanged(MatchMakingEvent.MatchOnDeck, matchType);
            }
            else
            {
                onMatchMakingDataChanged(MatchMakingEvent.StatusUpdate, matchType);
            }
        }

        public override void Hide(bool immediate=false)
        {
            base.Hide(immediate);

            // Guarded because the ClientController may be gone at shutdown.
            if ( ClientController.IsInstantiated )
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if ( ClientController.IsInstantiated )
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }
        }

        protected override void init()
        {
            base.init();
            updateRulesText();
        }

        /////////////////////////////////////////////////////////////////////
        private void updateRulesText()
        {
            if ( XDebug.Verify( RulesText != null ) )
            {
                var gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;

                var uiData = GameDatabase.UiData;

                int winEmblems, winMaat, winCards;
                bool winMaatCapd;

                int lossEmblems, lossMaat, lossCards;
                bool lossMaatCapd;

                int winBotSlots, lossBotSlots;

                // First preview, with humanOpponent true, fills the win values.
                Versus.GetRewardsPreview(   MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings,
                                            BrisaTec.Util.GlobalSingleton<ClientController>.Instance.PlayerData,
                                            matchType, 
                                            humanOpponent: true,
                                            out winMaat,
                                            out winMaatCapd,
                                            out winEmblems,
                                            out winBotSlots,
                                            out winCards,
                                            out _,
                                            out _ );

                // The highlight color is used when the preview reports the amount as capped.
                var winColor  = winMaatCapd ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

                // Emblem text appears only when there are slots; card text only when winCards is 0
                // or more, so -1 leaves it empty.
                var winEmblemText = winBotSlots > 0 ? Localization.GetFormatted("RulesEmblem20", winBotSlots) : "";
                var winCardText = winCards >= 0 ? Localization.GetFormatted("RulesSingleCard20", winCards, gameSettings.DailyWinRewards) : "";

                // Second preview, with humanOpponent false, fills the loss values.
                Versus.GetRewardsPreview(   MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings,
                                            BrisaTec.Util.GlobalSingleton<ClientController>.Instance.PlayerData,
                                            matchType,
                                            humanOpponent: false,
                                            out lossMaat,
                                            out lossMaatCapd,
                                            out lossEmblems,
                                            out lossBotSlots,
                                            out lossCards,
                                            out _,
                                            out _ );

                var lossColor = lossMaatCapd ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

                var lossEmblemText = lossBotSlots > 0 ? Localization.GetFormatted("RulesEmblem20", lossBotSlots) : "";
                var lossCardText = lossCards >= 0 ? Localization.GetFormatted("RulesSingleCard20", lossCards, gameSettings.DailyWinRewards) : "";

                // The "1v1Rules" string is formatted positionally, so the order of these ten
                // arguments must match its placeholders.
                RulesText.text = Localization.GetFormatted( Rules, winEmblems, winMaat, winColor.ToHtmlColorString(), lossEmblems, lossMaat, lossColor.ToHtmlColorString(),
                                                            winEmblemText, winCardText, lossEmblemText, lossCardText );
            }
        }

        /////////////////////////////////////////////////////////////////////
        protected override void EnterQueue()
        {            
            // Server replies go to matchResponseFromServer, which keeps the handler registered
            // until an error arrives.
            enterMatchQueue( matchType, (u,i) => { matchResponseFromServer(u,i); } );
            queueStatusState(   EnteringQueue, true, false, true, 
                                true, true, 1, null, EnterQueueButtonText, 
                                null, CancelButtonText, cancelMatch );
        }

        protected override void clickBackCancel()
        {
            MainMenu2.Instance.PopPanel(EPanel.Casual1v1);
        }

        protected void onMatchMakingDataChanged(MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
        {            
            // Ignore casual events if we are not viewing the casual menu
            if ( eventMatchType != matchType )
                return;
            
            switch ( matchMakingEvent )
            {
                // After the cancel state is queued, the code below still queues the state matching
                // the current queue status.
                case MatchMakingEvent.ReturnToQueue:
                case MatchMakingEvent.Cancelled:
                {
                    queueStatusState(   MatchCanceled, true, false, false, 
                                        false, true, 0.5f, null, EnterQueueButtonText,
                                        null, CancelButtonText, cancelMatch );
                    break;
                }

                case MatchMakingEvent.MatchOnDeck:
                    // Sends ready automatically only while this panel is active, auto ready is
                    // allowed and the local player is not ready yet.
                    if ( IsMatchmaking && IsActive() && ClientController.Instance.MatchAllowAutoReady && !ClientController.Instance.MatchLocalPlayerReady )
                        ClientController.Instance.MatchReady( ready: true );
                    break;
            }

            // After the event is handled, the panel state comes from the client: match on deck,
            // still queued, or neither.
            if ( IsMatchmaking && ClientController.Instance.IsMatchOnDeck )
            {
                UnityAction onClickHandler = null;

                // The play button gets a click action only before the local player is ready;
                // afterwards it has none.
                if ( !ClientController.Instance.MatchLocalPlayerReady )
                    onClickHandler = ()=>startMatch(OkButton);

                // The on-deck text shows the ready count over the player count, using the ready
                // wording once the local player has readied.
                var onDeckString = Localization.GetFormatted(   ClientController.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate,    
                                                                ClientController.Instance.MatchReadyCount, 
                                                                ClientController.Instance.MatchPlayerCount );

                queueStatusState(   onDeckString, false, false, true, 
                                    false, false, 0.25f, null, PlayButtonText,
                                    onClickHandler, CancelButtonText, cancelMatch );       
            }
            else if ( IsMatchmaking && ClientController.Instance.InMatchQueue )
            {
                bool requireQueueUpdateString = true;

                queueStatusState(   LookingForOpponent, true, false, true, 
                                    requireQueueUpdateString, true, 0.25f, null, EnterQueueButtonText,
                                    null, CancelButtonText, cancelMatch );
            }
            else
            {
                queueDefaultStatusState();
            }
        }

        /// <summary>
        /// Default state with the enter-queue button, whose action is removed while the player
        /// holds a Casual ban and UtcNow is before BanUntil.
        /// </summary>
        protected override void queueDefaultStatusState()
        {
            var clickEnterQueueAction = new UnityAction(clickEnterQueue);

            var thisPlayer = ClientController.Instance.PlayerData;
            // BanModes is tested as a flag set, so other bans alongside Casual still match.
            if ( thisPlayer != null && (thisPlayer.BanModes & BannedMode.Casual) != 0 && DateTime.UtcNow < thisPlayer.BanUntil ) 
                clickEnterQueueAction = null;

            queueStatusState(   MatchMakingIntro, true, false, false, 
                                false, true, 0, null, EnterQueueButtonText,
                                clickEnterQueueAction );
        }
        
        private void matchResponseFromServer( BrisaTec.NetMessage untypedResponse, BrisaTec.ResponseTable.CallbackContext callbackContext )
        {
            // An Error reply cancels the match; any other reply re-registers this same method so
            // later replies for the match still reach it.
            EMessage emsg = (EMessage)untypedResponse.EMessage;
            switch ( emsg )
            {
                case EMessage.Error:
                {
                    cancelMatch();
                    break;
                }
                default:
                    reregisterMatchHandler(new System.Action<BrisaTec.NetMessage, BrisaTec.ResponseTable.CallbackContext>(matchResponseFromServer));
                    break;
            }
        }
    }
}
