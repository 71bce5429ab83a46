/*
 * Runs the 2v2 casual matchmaking panel. It keeps up to four player slots, shows the queue and
 * challenge status, and fills in the rules text. Awake collects the slot components in container
 * order. Show subscribes to matchmaking and social events and then calls onMatchMakingDataChanged
 * at once to build the first state; Hide and OnDestroy unsubscribe again. Each matchmaking event
 * for this panel's match type picks a status state (on-deck, in queue or default), then
 * RefreshChallengeState repaints every slot. EnterQueue sends the queue request, and
 * matchResponseFromServer re-registers itself for later replies unless an Error reply arrives.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class Casual2v2Panel : CasualBasePanel<Casual2v2Panel>
  {
    /// <summary>
    /// Default localization key for the rules text, used as a format string in updateRulesText
    /// unless an active special event supplies its own rules key.
    /// </summary>
    const string Rules = "2v2Rules";

    /// <summary>
    /// The four slot containers are read in order 0 to 3, so a slot's index in playerSlots matches
    /// its index in the challenge state's PlayerStates.
    /// </summary>
    public GameObject PlayerSlotContainer0;
    public GameObject PlayerSlotContainer1;
    public GameObject PlayerSlotContainer2;
    public GameObject PlayerSlotContainer3;

    /// <summary>
    /// Error label written only through setErrorText; init and EnterQueue clear it, and
    /// queueDefaultStatusState and queue replies may fill it.
    /// </summary>
    public Text ErrorText;

    #region Overrides

    /// <summary>
    /// Uses the challenge intro key only when an active challenge of this match type exists and the
    /// local player is on the challenged side (challenger is non-null); otherwise it uses the plain
    /// 2v2 intro.
    /// </summary>
    protected override string MatchMakingIntro
    {
      get
      {
        Challenge challenge;
        Challenger challenger;
        if (ClientController.GetActiveChallengeState(out challenge, out challenger, matchType))
        {
          if (challenger != null)
            return "CasualMenu_IntroChallenge2v2";
        }
        return "CasualMenu_Intro2v2";
      }
    }

    protected override string EnteringQueue
    {
      get
      {
        return "Match_EnteringQueue";
      }
    }

    protected override string LookingForOpponent
    {
      get
      {
        return "Match_Looking2v2";
      }
    }

    protected override string MatchMakingQueueUpdate
    {
      get
      {
        return "CasualMenu_QueueUpdate2v2";
      }
    }

    protected override string MatchOnDeckUpdate
    {
      get
      {
        return "Match_OnDeckUpdate";
      }
    }

    protected override string MatchOnDeckReady
    {
      get
      {
        return "Match_OnDeckReady";
      }
    }

    protected override MatchType matchType
    {
      get
      {
        return MatchType.TwoHG;
      }
    }

    /// <summary>
    /// True only when the controller exists and its current queue is for this panel's match type,
    /// so a queue for another mode never counts as matchmaking here.
    /// </summary>
    public override bool IsMatchmaking
    {
      get
      {
        return GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.MatchQueueMatchType == matchType;
      }
    }

    #endregion // Overrides

    #region Unity callbacks

    /// <summary>
    /// Adds the container's MatchPlayerSlot to playerSlots; a null container or a missing slot is
    /// reported through XDebug.Verify and skipped, which leaves the list shorter.
    /// </summary>
    void addPlayerSlot(GameObject playerSlotContainer)
    {
      if (XDebug.Verify(playerSlotContainer != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\Casual2v2Panel.cs", 51))
      {
        var playerSlot = playerSlotContainer.GetComponentInChildrenCreateProxies<MatchPlayerSlot>();
        if (XDebug.Verify(playerSlot != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\Casual2v2Panel.cs", 54))
        {
          playerSlots.Add(playerSlot);
        }
      }
    }

    /// <summary>
    /// Slots are added before init so that playerSlots holds them in container order before any
    /// status refresh can run.
    /// </summary>
    protected override void Awake()
    {
      base.Awake();

      addPlayerSlot(PlayerSlotContainer0);
      addPlayerSlot(PlayerSlotContainer1);
      addPlayerSlot(PlayerSlotContainer2);
      addPlayerSlot(PlayerSlotContainer3);

      init();
    }

    /// <summary>
    /// Refreshes the rules text on every show, so changes to rewards or special events made while
    /// the panel was hidden are picked up.
    /// </summary>
    public override void Show(bool immediate, object param = null)
    {
      base.Show(immediate, param);

      updateRulesText();

      // Removing the handler before adding it keeps a single subscription even when Show runs
      // twice without a Hide in between.
      GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
      GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

      GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse -= OnSocialActionResponse;
      GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse += OnSocialActionResponse;

      flushStatusStateQueue();

      // Sending MatchOnDeck makes the handler take its auto-ready branch, so the ready command
      // goes out as soon as the panel opens.
      if (GlobalSingleton<ClientController>.Instance.MatchTriggerAutoReady)
      {
        // invoke on-deck immediately, so that the ready button is invoked immediately.
        onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
      }
      else
      {
        // StatusUpdate matches no case in the switch, so it only rebuilds the status state and the
        // slots.
        onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
      }
    }

    /// <summary>
    /// Clears the find-player modal and detaches both handlers; each unsubscribe is guarded by
    /// IsInstantiated because either singleton may already be gone.
    /// </summary>
    public override void Hide(bool immediate = false)
    {
      base.Hide(immediate);

      ModalStates.Instance.Clear(ModalState.FindPlayerDialog, null);

      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
      }

      if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
      {
        GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse -= OnSocialActionResponse;
      }
    }

    /// <summary>
    /// Repeats the unsubscription for a panel destroyed while still shown, so the singletons keep
    /// no handler pointing at a destroyed panel.
    /// </summary>
    protected override void OnDestroy()
    {
      base.OnDestroy();

      if (GlobalSingleton<ClientController>.IsInstantiated)
      {
        GlobalSingleton<ClientController>.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
      }

      if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
      {
        GlobalSingleton<ClientSocialManager>.Instance.SocialActionResponse -= OnSocialActionResponse;
      }
    }

    #endregion // Unity callbacks

    #region Social event handlers

    private void OnSocialActionResponse(SocialAction action, DBID gameId, ClientSocialRelation other, string error)
    {
      // nop.
    }

    #endregion // Social event handlers

    void setErrorText(string errorMsg)
    {
      if (XDebug.Verify(ErrorText != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\Casual2v2Panel.cs", 136))
      {
        ErrorText.text = errorMsg;
      }
    }

    /// <summary>
    /// Works out the local player's role (host or challenged), their slot index and their deck. It
    /// then walks every slot and sets its name, its status text, whether it can be challenged, and
    /// its deck name.
    /// </summary>
    public void RefreshChallengeState()
    {
      Challenge challengeAsChallenger;
      Challenger challengeAsChallenged;
      ClientController.GetActiveChallengeState(out challengeAsChallenger, out challengeAsChallenged, matchType);

      // get current challenge state fromhost or client and check some things
      ClientChallengeState challengeState = null;
      DBID deckId = DBID.Invalid;
      bool isHost = true;
      int playerSlotIndex = 0;
      DBID challengeAccountId = DBID.Invalid;
      DBID challengeMatchGroupId = DBID.Invalid;

      // As host, the local player owns the challenge: the account id is their own, and
      // playerSlotIndex stays 0, so slot 0 is "you".
      if (challengeAsChallenger != null)
      {
        challengeAccountId = GlobalSingleton<ClientController>.Instance.AccountId;
        challengeMatchGroupId = challengeAsChallenger.MatchGroupId;
        deckId = challengeAsChallenger.ChallengerDeckId;
        challengeState = challengeAsChallenger.ToClientChallengeState();
      }
      else if (challengeAsChallenged != null)
      {
        // As the challenged player, the slot is found by matching the local account id in
        // PlayerStates; it stays -1 if the state is missing or the account is absent, and then no
        // slot counts as "you".
        isHost = false;
        playerSlotIndex = -1; // default value in case it's just a partial challenge state.
        challengeAccountId = challengeAsChallenged.Other.AccountId;
        challengeMatchGroupId = challengeAsChallenged.MatchGroupId;
        deckId = challengeAsChallenged.DeckId;
        challengeState = challengeAsChallenged.ChallengeState;
        if (challengeState != null)
        {
          playerSlotIndex = System.Array.FindIndex(challengeState.PlayerStates, playerState => { return playerState.Player != null && playerState.Player.AccountId == GlobalSingleton<ClientController>.Instance.AccountId; });
        }
      }

      // A state whose player count differs from the slot count can't be mapped index by index, so
      // the refresh stops and the slots keep their old contents.
      if (!XDebug.Verify(challengeState == null || challengeState.PlayerStates.Count() == playerSlots.Count, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\Casual2v2Panel.cs", 176))
        return;

      // calculation whether a challenge can be issued
      bool challengeStartAllowed = false;

      PlayerData playerData = GlobalSingleton<ClientController>.Instance.PlayerData;
      // challengeStartAllowed is set when the TwoHG ban flag is present and BanUntil is still in
      // the future; canChallenge needs it to be false, so the ban turns off challenging on every
      // slot.
      if (playerData != null && (playerData.BanModes & BannedMode.TwoHG) != 0 && System.DateTime.UtcNow < playerData.BanUntil)
      {
        challengeStartAllowed = true;
      }

      // Counts the slots that are taken or found so far. Example: matchmaking with
      // MatchPlayerCount 2 and you in slot 0 gives slot 0 counter 1; slot 1 shows Found (1<2) with
      // counter 2; slots 2 and 3 show Looking.
      int playerSlotIncludingChallenger = 0;
      for (int playerSlotIndexIncludingChallenger = 0; playerSlotIndexIncludingChallenger < playerSlots.Count; ++playerSlotIndexIncludingChallenger)
      {
        MatchPlayerSlot playerSlot = playerSlots[playerSlotIndexIncludingChallenger];

        bool isSlotYou = playerSlotIndexIncludingChallenger == playerSlotIndex;
        // A host can act on every slot but their own; a challenged player can act only on their
        // own slot. Nobody can act while matchmaking or banned.
        bool canChallenge = !challengeStartAllowed && !IsMatchmaking && ((isHost && !isSlotYou)
          || (!isHost && isSlotYou));

        // Marks slots that are allies of the local player's slot, which changes the "challenging"
        // wording; it is always false when the local slot is unknown (-1).
        bool challengeOther = playerSlotIndex >= 0 && Challenge.IsAllySlot(matchType, playerSlotIndex, playerSlotIndexIncludingChallenger);

        if (challengeState != null && challengeState.PlayerStates[playerSlotIndexIncludingChallenger].Player != null)
        {
          ClientChallengeState.PlayerState playerState = challengeState.PlayerStates[playerSlotIndexIncludingChallenger];
          playerSlot.PlayerName = playerState.Player.Name;

          string challengeStatus = string.Empty;
          // No status is shown for your own slot, for slot 0, or while matchmaking, because the
          // queue status takes over then.
          if (!IsMatchmaking && !isSlotYou && playerSlotIndexIncludingChallenger != 0) // [0] will always have PlayerState.Player null and will get out of date.
          {
            challengeStatus = playerState.Accepted ? Localization.Get("SocialStatus_Accepted") :
              (challengeOther ? Localization.Get("SocialStatus_ChallengingAlly") : Localization.Get("SocialStatus_Challenging"));
          }

          playerSlot.UpdateState(canChallenge, isSlotYou, challengeAccountId, playerState.Player.AccountId, challengeMatchGroupId, challengeOther, challengeStatus);
          ++playerSlotIncludingChallenger;
        }
        else
        {
          // An empty slot shows your own name and account if it is yours; otherwise it shows the
          // unknown-player text and an invalid account id.
          DBID playerAccountId = isSlotYou ? GlobalSingleton<ClientController>.Instance.AccountId : DBID.Invalid;
          playerSlot.PlayerName = isSlotYou ? GlobalSingleton<ClientController>.Instance.PlayerName : Localization.Get("MatchPlayerSlotPlayerUnknown");

          string statusText;
          // Outside matchmaking, and for your own slot, the slot counts as taken with no status
          // text; other slots compare the running count with the matched player count.
          if (!IsMatchmaking || isSlotYou)
          {
            statusText = string.Empty;
            ++playerSlotIncludingChallenger;
          }
          else
          {
            if (playerSlotIncludingChallenger < GlobalSingleton<ClientController>.Instance.MatchPlayerCount)
            {
              statusText = Localization.Get("MatchPlayerSlotStatus_Found");
              ++playerSlotIncludingChallenger;
            }
            else
            {
              statusText = Localization.Get("MatchPlayerSlotStatus_Looking");
            }
          }
          playerSlot.UpdateState(canChallenge, isSlotYou, challengeAccountId, playerAccountId, challengeMatchGroupId, challengeOther, statusText);
        }

        // Update deck name per player slot as we find cards info, defaulting to empty string for no deck.
        DeckDigest playerSlotDeck = null;
        // Only your own slot gets a deck; every other slot ends up with an empty deck name.
        if (isSlotYou)
        {
          // With known digests and a specific deck id, the deck is looked up by Dbid, and a miss
          // leaves it null so the name is empty. In every other case the equipped digest is used.
          if (GlobalSingleton<ClientController>.Instance.DeckDigests != null && deckId != DBID.Invalid)
          {
            playerSlotDeck = GlobalSingleton<ClientController>.Instance.DeckDigests.Find(entry => entry.Dbid == deckId);
          }
          else
          {
            playerSlotDeck = GlobalSingleton<ClientController>.Instance.EquippedDigest;
          }
        }

        // We need to always update the DeckName, so that it's the correct value even for empty strings.
        if (playerSlotDeck != null)
        {
          playerSlot.DeckName = playerSlotDeck.Name;
        }
        else
        {
          playerSlot.DeckName = string.Empty;
        }
      }
    }

    /// <summary>
    /// Runs the base setup, then fills the rules text and clears any leftover error message.
    /// </summary>
    protected override void init()
    {
      base.init();

      updateRulesText();

      // Clear out error messages.
      setErrorText(string.Empty);
    }

    /// <summary>
    /// Gets a rewards preview for the current player and settings and formats the rules key with
    /// it. The arguments go in this order: per-match wins, crystal earn, a highlight colour as an
    /// HTML string, the emblem line and the single-card line.
    /// </summary>
    void updateRulesText()
    {
      if (XDebug.Verify(RulesText != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\Casual2v2Panel.cs", 268))
      {
        var gameSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings.GameSettings;

        int localCrystalEarn;
        bool isPreferentialCrystals;
        int perMatchWins;
        int dailyWinRewards;
        int singleCardRewardWins;
        int totalRewardedWins;
        int maxDailyWinRewardCount;

        TwoHG.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, GlobalSingleton<ClientController>.Instance.PlayerData, true, out localCrystalEarn, out isPreferentialCrystals, out perMatchWins, out dailyWinRewards, out singleCardRewardWins, out totalRewardedWins, out maxDailyWinRewardCount);

        var uiData = GameDatabase.UiData;
        // The highlight colour is used when preferential crystals apply and the lowlight colour
        // when they don't.
        UnityEngine.Color32 highlightColor = isPreferentialCrystals ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;

        // The emblem line is left out when dailyWinRewards is 0 or less. The single-card line is
        // left out only for a negative win count, so 0 still shows it.
        string rewardsEmblem = dailyWinRewards > 0 ? Localization.GetFormatted("RulesEmblem20", dailyWinRewards) : "";
        string rewardsSingleCard = singleCardRewardWins >= 0 ? Localization.GetFormatted("RulesSingleCard20", singleCardRewardWins, gameSettings.DailyWinRewards) : "";

        var rulesString = Rules;
        // An active special event for this match type with non-empty rules replaces the default
        // rules key; the same format arguments are still passed.
        var info = MTSingleton<WorldDatabase>.Instance.GetSpecialEvent(matchType, System.DateTime.UtcNow, GlobalSingleton<ClientController>.Instance.GameSettings);
        if(info != null && !string.IsNullOrEmpty(info.Rules))
        {
          rulesString = info.Rules;
        }
        RulesText.text = Localization.GetFormatted(rulesString, perMatchWins, localCrystalEarn, highlightColor.ToHtmlColorString(), rewardsEmblem, rewardsSingleCard);
      }
    }

    #region Red collider button delegates

    /// <summary>
    /// Clears the error, then joins the challenge queue for the current challenge's match group if
    /// that challenge is for this match type, or the plain queue if not. Both paths show the same
    /// entering-queue status with a cancel button.
    /// </summary>
    protected override void EnterQueue()
    {
      setErrorText(string.Empty);

      // Social may be null, which is treated the same as having no current challenge.
      Challenge challenge = GlobalSingleton<ClientController>.Instance.Social != null ? GlobalSingleton<ClientController>.Instance.Social.CurrentChallenge : null;
      if (challenge != null && challenge.MatchType == matchType)
      {
        enterMatchQueueChallenge(matchType, challenge.MatchGroupId, matchResponseFromServer);

        queueStatusState(EnteringQueue, true, false, true, false, true, 1.0f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
      }
      else
      {
        enterMatchQueue(matchType, matchResponseFromServer);

        queueStatusState(EnteringQueue, true, false, true, false, true, 1.0f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
      }
    }

    /// <summary>
    /// TryEscape always returns false here, so the back/cancel button always pops the 2v2 panel.
    /// </summary>
    protected override void clickBackCancel()
    {
      if (!TryEscape())
      {
        MainMenu2.Instance.PopPanel(EPanel.Casual2v2, false, false);
      }
    }

    #endregion // Red collider button delegates

    #region Buttons

    /// <summary>
    /// The host cancels the whole challenge by match group, while the challenged player declines it
    /// by the other player's account. Each path cancels any matchmaking first.
    /// </summary>
    void cancelChallenge()
    {
      Challenge challengeHosted;
      Challenger challengeClient;
      if (ClientController.GetActiveChallengeState(out challengeHosted, out challengeClient, matchType))
      {
        if (challengeHosted != null)
        {
          cancelMatch();
          GlobalSingleton<ClientSocialManager>.Instance.CancelChallenge(challengeHosted.MatchGroupId);
        }
        if (challengeClient != null)
        {
          cancelMatch();
          GlobalSingleton<ClientSocialManager>.Instance.DeclineChallenge(challengeClient.Other.AccountId);
        }
      }
    }

    public bool TryEscape()
    {
      return false;
    }
    #endregion // Buttons

    #region ClientController.OnMatchMakingDataChanged handlers

    /// <summary>
    /// Ignores events for other match types. It handles cancel and auto-ready first, then chooses
    /// one status state, and always finishes with a slot refresh.
    /// </summary>
    protected void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
    {
      // Only update if the matchtype lines up.
      if (eventMatchType != matchType)
        return;

      switch (matchMakingEvent)
      {
        // Going back to the queue and a cancel both show the canceled status with the Enter Queue
        // button.
        case ClientController.MatchMakingEvent.ReturnToQueue:
        case ClientController.MatchMakingEvent.Cancelled:
          queueStatusState(MatchCanceled, true, false, false, false, true, 0.5f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
          break;
        // Auto-ready sends MatchReady(true) only once: MatchLocalPlayerReady turns true after
        // that, so later on-deck events skip the call.
        case ClientController.MatchMakingEvent.MatchOnDeck:
          // Always invoke the ready command on a match on deck when matchmaking as long as this panel is visible. Only invoke once.
          if (IsMatchmaking && IsActive() && GlobalSingleton<ClientController>.Instance.MatchAllowAutoReady && !GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady)
          {
            GlobalSingleton<ClientController>.Instance.MatchReady(true);
          }
          break;
      }

      // The match-on-deck state is checked first, then the in-queue state; if neither applies, the
      // default state runs.
      if (IsMatchmaking && GlobalSingleton<ClientController>.Instance.IsMatchOnDeck)
      {
        UnityEngine.Events.UnityAction playButtonAction = null;

        // Add the action we need to trigger when the player clicks "Play" from the queue.
        // IMPORTANT!: We can't check the ClientController.MatchLocalPlayerReady in this case, because it's no set ready until the invoke
        // and we don't want to invoke match ready multiple times (for AI matches, that would increment the countdown timer and slow down the queue).
        if (!GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady)
        {
          playButtonAction = () => startMatch(OkButton);
        }
        // Formats the ready count against the player count, for example 1 ready of 4. The ready
        // text is used once the local player is ready, otherwise the update text.
        string statusText = Localization.GetFormatted(GlobalSingleton<ClientController>.Instance.MatchLocalPlayerReady ? MatchOnDeckReady : MatchOnDeckUpdate, GlobalSingleton<ClientController>.Instance.MatchReadyCount, GlobalSingleton<ClientController>.Instance.MatchPlayerCount);

        queueStatusState(statusText, false, false, true, false, false, 0.25f, null, PlayButtonText, playButtonAction, CancelButtonText, cancelMatch);
      }
      else if (IsMatchmaking && GlobalSingleton<ClientController>.Instance.InMatchQueue)
      {
        // Don't show Enter Queue if solo queueing.
        bool showQueueButton = false;
        // A solo queue shows the looking-for-opponent text; a group queue shows the queue text
        // with its player count.
        if (GlobalSingleton<ClientController>.Instance.MatchPlayerCount == 1)
        {
          queueStatusState(LookingForOpponent, true, false, true, showQueueButton, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
        }
        else
        {
          string statusText = Localization.GetFormatted(MatchMakingQueueUpdate, GlobalSingleton<ClientController>.Instance.MatchPlayerCount);

          queueStatusState(statusText, false, false, true, showQueueButton, true, 0.25f, null, EnterQueueButtonText, null, CancelButtonText, cancelMatch);
        }
      }
      else
      {
        queueDefaultStatusState();
      }

      // The slots are refreshed after every event, including ignored switch cases, so the names
      // and Found/Looking labels follow the queue.
      RefreshChallengeState();
    }

    #endregion // ClientController.OnMatchMakingDataChanged handlers

    /// <summary>
    /// Builds the idle status with an Enter Queue action. The action is set to null, which disables
    /// it, when the player has an active TwoHG ban or when a hosted challenge fails validation.
    /// </summary>
    protected override void queueDefaultStatusState()
    {
      UnityEngine.Events.UnityAction enterQueueAction = clickEnterQueue;

      PlayerData playerData = GlobalSingleton<ClientController>.Instance.PlayerData;
      if (playerData != null && (playerData.BanModes & BannedMode.TwoHG) != 0 && System.DateTime.UtcNow < playerData.BanUntil)
      {
        // Disallow challenge.
        enterQueueAction = null;
      }
      else
      {
        Challenge challenge;
        Challenger challengeClient;
        // Only a challenge the local player hosts is checked; for a challenged player, or with no
        // challenge, the default action stays as it is.
        if (ClientController.GetActiveChallengeState(out challenge, out challengeClient, matchType) && challenge != null)
        {
          string errKey;
          // On failure, errKey is passed to setErrorText as it is, without localization.
          if (!challenge.ValidateChallenge(out errKey))
          {
            // Disallow challenge.
            setErrorText(errKey);
            enterQueueAction = null;
          }
          else
          {
            // Allow challenge.
            setErrorText(string.Empty);
            enterQueueAction = clickEnterQueue;
          }
        }
      }

      queueStatusState(MatchMakingIntro, true, false, false, false, true, 0.0f, null, EnterQueueButtonText, enterQueueAction, null, null);
    }


    /// <summary>
    /// Handles replies to queue requests. An Error reply cancels the match and stops, so no further
    /// replies are listened for. A challenge-queue reply that carries an error cancels the match
    /// and shows that error.
    /// </summary>
    void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
    {
      // Only change status to error state if on error
      switch (untypedResponse.EMessage)
      {
        // An Error response cancels the match and returns before the handler is registered
        // again.
        case EMessage.Error:
          cancelMatch();
          return;

        case EMessage.QueueChallengeGame:
        {
          QueueChallengeGame_FeCl queueResponse = untypedResponse as QueueChallengeGame_FeCl;
          if (XDebug.Verify(queueResponse != null, default(ParamGuard), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\WorldUi\\Casual2v2Panel.cs", 459))
          {
            if (!string.IsNullOrEmpty(queueResponse.Error))
            {
              cancelMatch();
              // The reply's error is treated as a localization key.
              setErrorText(Localization.Get(queueResponse.Error));
            }
          }
          break;
        }
      }

      // Re-registers the handler for the next reply; every path except Error reaches this line.
      reregisterMatchHandler(matchResponseFromServer);
    }

    #region Private members

    /// <summary>
    /// Player slots in container order. RefreshChallengeState requires its count to equal the
    /// challenge state's PlayerStates count.
    /// </summary>
    List<MatchPlayerSlot> playerSlots = new List<MatchPlayerSlot>();

    #endregion // Private members
  }
}
