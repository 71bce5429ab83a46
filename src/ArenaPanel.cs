/*
 * Drives the arena lobby screen: an instruction text, the entry and action buttons, a status panel
 * (the run record or free-entry availability) and a scroll list of one draft node followed by nine
 * opponent nodes. Show subscribes to matchmaking events, disables the buttons and asks the
 * ClientController for the arena state. When that reply arrives while this panel is still the
 * active load-in panel, UpdateState rebuilds the nodes and rewires the buttons for the run's
 * state. While no run exists, a coroutine refreshes the free or paid entry buttons once per
 * second. Entering, drafting, editing, battling and collecting rewards each go through
 * ClientController calls, and their callbacks lead back into draft, the deck editor, SendDeck or
 * Show.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  public class ArenaPanel : XBandPanel<ArenaPanel>
  {
    public Text InstructionText;
    public ProxyButton ButtonA;
    public ProxyButton ButtonB;
    public ProxyButton BackButton;
    public XScrollList StagesScrollList;
    /// <summary>
    /// Font size for the second, smaller line of the entry button labels built by
    /// generateDoubleLineButtonText.
    /// </summary>
    public int DetailTextSize = 48;

    public GameObject RecordPanel;
    public Text EntryTypeText;
    public Text RecordText;
    public Text CoinText;
    public Text ExpireText;

    public GameObject AvailabilityPanel;
    public Text AvailabilityText;
    public Color AvailableColor;
    public Color CooldownColor;

    /// <summary>
    /// Placeholder art for opponent nodes that have no result yet, always indexed modulo the array
    /// length. With 9 entries, stage indexes 0 to 8 each get their own image.
    /// </summary>
    public Texture2D[] UnknownAntagonistImage = new Texture2D[9];
    public Texture2D DraftImage;
    /// <summary>
    /// Speed passed to ScrollIntoView when the list scrolls to the draft node or the current
    /// stage's node.
    /// </summary>
    public float ScrollVelocity = 0.05f;

    public int OpponentNameFontSize = 16;

    public ProxyButton RewardsButton;

    public MatchPanel MatchPanelInstance;
    public LerpToggleCanvasGroup MatchPanelLerpToggle;

    /// <summary>
    /// Every matchmaking check and MatchPanel setup on this panel uses this value, and
    /// onMatchMakingDataChanged ignores events for any other match type.
    /// </summary>
    private MatchType matchType = MatchType.Arena;
    /// <summary>
    /// The IsInstantiated check lets this property be read when no ClientController exists, and it
    /// returns false in that case.
    /// </summary>
    public bool IsMatchmaking { get { return ClientController.IsInstantiated && ClientController.Instance.MatchQueueMatchType == matchType; } }
    public bool AllowAiMatch { get { return false; } }
    public bool AllowExpandedWindow { get { return false; } }
    public bool AllowCasualPlayersInRanked { get { return false; } }

    /// <summary>
    /// Seconds between passes of updateArenaEntryButtons. The handle below is kept so later starts
    /// and stops can replace or end the running loop.
    /// </summary>
    private const float FeeUpdatePeriod = 1f;
    private Coroutine updateFeeCoroutine;

    protected override void Awake()
    {
      base.Awake();

      // Both buttons start hidden. UpdateState later decides whether the rewards button appears.
      ProxyButton.VerifySetButtonActive(RewardsButton, false);
      ProxyButton.VerifySetButtonActive(BackButton, false);
    }

    protected override void Start()
    {
      // Simplify setting the content width on init (if you want to mix and match
      // square and long images in the scroll list)...
      if(XDebug.Verify(StagesScrollList != null && StagesScrollList.Content != null))
      {
        // Sets the scroll content to the panel's Width and keeps the content's current height.
        StagesScrollList.Content.sizeDelta = new Vector2(Width, StagesScrollList.Content.sizeDelta.y);
      }

      setupInstructionText();

      base.Start();
    }

    //---

    private bool isFreeEntryAvailable()
    {
      var energy = ClientController.Instance.PlayerData.GetArenaEnergy();
      var energyCost = ClientController.Instance.GameSettings.ArenaEntryFeeEnergy;
      // For example, with 3 energy and an entry cost of 5 this returns false, and the player must
      // pay gold or mythril.
      return energy >= energyCost;
    }

    private string getFreeEntryCountdown()
    {
      var energy = ClientController.Instance.PlayerData.GetArenaEnergy();
      var energyCost = ClientController.Instance.GameSettings.ArenaEntryFeeEnergy;
      // The missing energy is read as seconds. With a cost of 100 and 40 energy, the clamp gives
      // 60, so the countdown shows one minute. Energy at or above the cost clamps to zero.
      var timeSpan = TimeSpan.FromSeconds(XMath.Clamp(energyCost - energy, 0, energyCost));

      return Localization.GetCountdownTimer("ArenaFreeEntryCountdown", timeSpan);
    }

    private void setupInstructionText()
    {
      if(!XDebug.Verify(InstructionText != null))
        return;

      //---

      var isFreeEntryAvailable = this.isFreeEntryAvailable();
      var freeEntryCountdown = getFreeEntryCountdown();

      // maxGoldReward chooses between the highlight and lowlight cost colours for the gold amount.
      var rewardGold = BaseGameMode.EstimateTrickleGoldReward(ClientController.Instance.GameSettings, ClientController.Instance.PlayerData, true, true, MatchType.Arena, 1f, out var maxGoldReward);
      var rewardGoldColor = maxGoldReward ? GameDatabase.UiData.UiCostHighlightColor : GameDatabase.UiData.UiCostLowlightColor;
      
      var arenaState = ClientController.Instance.ArenaState;
      // Previews rewards for winning the next bout: current wins plus one while Stage is below 8.
      // For example, 3 wins at Stage 5 gives 4, and Stage 8 keeps the win count as it is. With no
      // state it previews a first win.
      var wins = arenaState != null ? (arenaState.Wins + (arenaState.Stage < 8 ? 1 : 0)) : 1;
      var settings = StandaloneSettingsHandle.Instance.ServerSettings.GameSettings;
      // The paid-entry flag is !isFreeEntryAvailable, so the preview matches the entry the player
      // would use right now.
      ArenaState.GetRewardsPreview(ClientController.Instance.CreateRng(), StandaloneSettingsHandle.Instance.ServerSettings, ClientController.Instance.PlayerData, !isFreeEntryAvailable, wins,
        out var rewardSlots, out var rewardAvailable, out var rewardFirst, out var rewardAward, out var rewardSetBonus, out var rewardSet, out var rewardFirstBonus);

      // A negative set bonus means there is none, and its text part stays empty.
      var rewardSetBonusText = rewardSetBonus >= 0 ? Localization.GetFormatted("RulesSingleCard18", rewardSetBonus, settings.DailyWinRewards) : "";
      
      // The argument order must match the placeholders of the localized Arena_Instruction string.
      InstructionText.text = Localization.GetFormatted("Arena_Instruction",
        rewardGold, rewardGoldColor.ToHtmlColorString(), freeEntryCountdown, rewardAward,
        rewardSetBonusText, rewardSet, rewardFirst, rewardFirstBonus);
    }

    private string generateDoubleLineButtonText(string textA, string textB)
    {
      // For example, "Enter Arena" and "100 Gold" with size 48 give "Enter Arena <size=48>100
      // Gold</size>", which is rich text with a smaller second part.
      return string.Format("{0} <size={1}>{2}</size>", textA, DetailTextSize, textB);
    }

    public override void Show(bool immediate = false, object param = null)
    {
      base.Show(immediate, param);

      // Removing the handler before adding it keeps repeated Show calls from subscribing twice.
      // Hide and OnDestroy remove it again.
      ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
      ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

      // The buttons stay disabled until the arena state reply or the entry coroutine sets them up
      // again.
      enableButtons(false);
      updateStatusPanel();

      // With no cached arena state, the old nodes are cleared and the entry-button loop starts, so
      // the entry buttons appear at once while the state is being fetched.
      if (!ClientController.Instance.HasArenaState)
      {
        StagesScrollList.ClearItems();
        ProxyButton.VerifySetButtonActive(RewardsButton, false);

        MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateFeeCoroutine, updateArenaEntryButtons());
      }

      retrieveArenaState();

      MonoBehaviourUtil.SetGameObjectActive(MatchPanelLerpToggle, true);
      // Snaps without animation, so a queue that is already running shows the match panel at once
      // when the lobby reopens.
      MatchPanelLerpToggle.SnapTo(IsMatchmaking ? 1f : 0f);
      if (IsMatchmaking)
      {
        MatchPanelInstance.Init(matchType, null, null, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
        MatchPanelInstance.Show(true);

        MatchPanelInstance.SetSelectedDeckText(null);

        // Replays the current matchmaking state to the match panel, as MatchOnDeck when a match is
        // set to auto-ready and as a status update otherwise.
        if (ClientController.Instance.MatchTriggerAutoReady)
        {
          onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
        }
        else
        {
          onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
        }
      }
    }

    private void updateStatusPanel()
    {
      // A run in progress shows the record panel. Otherwise the availability panel shows
      // free-entry readiness or its countdown.
      var arenaState = ClientController.Instance.ArenaState;
      if(arenaState != null && arenaState.InProgress)
      {
        if(XDebug.Verify(RecordPanel != null))
        {
          MonoBehaviourUtil.SetGameObjectActive(RecordPanel, true);
        }

        if(XDebug.Verify(EntryTypeText != null))
        {
          EntryTypeText.text = Localization.Get(arenaState.PaidEntry ? "Arena_PaidEntry" : "Arena_FreeEntry");
        }

        if (XDebug.Verify(RecordText != null))
        {
          var wins = XMath.Clamp(arenaState.Wins, 0, 9);
          var losses = XMath.Clamp(arenaState.Losses, 0, 9);
          // Ties are the stages played minus wins and losses. For example, Stage 5 with 3 wins and
          // 1 loss gives 1 tie, which selects the win-loss-tie format. Each count is clamped to
          // the range 0 to 9.
          var ties = XMath.Clamp(arenaState.Stage - wins - losses, 0, 9);

          var loc = ties == 0 ? "Arena_RecordWL" : "Arena_RecordWLT";
          RecordText.text = Localization.GetFormatted(loc, wins, losses, ties);
        }

        if (XDebug.Verify(CoinText != null))
        {
          // Shows the gold held in escrow for the run, or 0 when there is no escrow.
          var escrow = arenaState.RewardsEscrow != null ? arenaState.RewardsEscrow.GetTotal(Rewards.Type.Gold) : 0;
          CoinText.text = escrow.ToString();
        }

        if (XDebug.Verify(ExpireText != null))
        {
          // Remaining time is the last play time plus ArenaState.Expiry minus now, floored at
          // zero, so an expired run shows 0 instead of a negative countdown.
          var remain = System.Math.Max(0, (arenaState.LastPlayTime + ArenaState.Expiry) - XTime.Milliseconds);
          var timeSpan = TimeSpan.FromMilliseconds(remain);

          ExpireText.text = Localization.GetCountdownTimer("GauntletExpiryCountdown", timeSpan);
        }

        if (XDebug.Verify(AvailabilityPanel != null))
        {
          MonoBehaviourUtil.SetGameObjectActive(AvailabilityPanel, false);
        }
      }
      else
      {
        if (XDebug.Verify(RecordPanel != null))
        {
          MonoBehaviourUtil.SetGameObjectActive(RecordPanel, false);
        }

        if (XDebug.Verify(AvailabilityPanel != null))
        {
          MonoBehaviourUtil.SetGameObjectActive(AvailabilityPanel, true);
        }

        if (XDebug.Verify(AvailabilityText != null))
        {
          if (isFreeEntryAvailable())
          {
            AvailabilityText.text = Localization.Get("Arena_Available");
            AvailabilityText.color = AvailableColor;
          }
          else
          {
            AvailabilityText.text = getFreeEntryCountdown();
            AvailabilityText.color = CooldownColor;
          }
        }
      }
    }

    //---

    private System.Collections.IEnumerator updateArenaEntryButtons()
    {
      // Loops every FeeUpdatePeriod seconds, so the labels and interactability follow energy
      // regeneration and changes to gold or mythril.
      if(!XDebug.Verify(ButtonA != null && ButtonB != null))
        yield break;

      while (true)
      {
        //Setup button labels.
        var playerEnergy = ClientController.Instance.PlayerData.GetArenaEnergy();
        bool freeEntry = playerEnergy >= ClientController.Instance.GameSettings.ArenaEntryFeeEnergy;
        var gold = ClientController.Instance.GameSettings.ArenaEntryFeeGold;
        var mythril = ClientController.Instance.GameSettings.ArenaEntryFeeMythril;
        // Free entry shows only ButtonA with the energy label. Paid entry shows ButtonA for gold
        // and ButtonB for mythril.
        if (freeEntry)
        {
          ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"), Localization.Get("Enter Arena Energy"));
          MonoBehaviourUtil.SetGameObjectActive(ButtonA, true);
          MonoBehaviourUtil.SetGameObjectActive(ButtonB, false);
        }
        else
        {
          ButtonA.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"), Localization.GetFormatted("Enter Arena Gold", gold));
          MonoBehaviourUtil.SetGameObjectActive(ButtonA, true);
          ButtonB.Text = generateDoubleLineButtonText(Localization.Get("Enter Arena"), Localization.GetFormatted("Enter Arena Mythril", mythril));
          MonoBehaviourUtil.SetGameObjectActive(ButtonB, true);
        }

        //Setup button click actions.
        if (!ClientController.Instance.HasArenaState)
        {
          ProxyButton.VerifySetButtonInteractable(ButtonA, false);
          if (freeEntry == false)
          {
            ProxyButton.VerifySetButtonInteractable(ButtonB, false);
          }
        }
        else if (XDebug.Verify(ClientController.Instance.ArenaState != null))
        {
          bool isBanned = false;
          // The player counts as banned when the Ranked bit is set in BanModes and BanUntil is
          // still in the future (UTC).
          if (ClientController.Instance.PlayerData != null &&
              (ClientController.Instance.PlayerData.BanModes & BannedMode.Ranked) != 0 &&
              DateTime.UtcNow < ClientController.Instance.PlayerData.BanUntil)
          {
            isBanned = true;
          }

          // ButtonA starts mode 0 on a free entry and mode 1 for gold. The mythril button below
          // starts mode 2.
          ButtonA.Instance.Interactable = !isBanned && (freeEntry || ClientController.Instance.Gold >= gold);
          if(!isBanned)
          {
            ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { StartArena(freeEntry ? 0 : 1); });
          }

          if (freeEntry == false)
          {
            ButtonB.Instance.Interactable = !isBanned && ClientController.Instance.Mythril >= mythril;
            if (!isBanned)
            {
              ProxyButton.VerifySetButtonClickHandler(ButtonB, () => { StartArena(2); });
            }
          }
          else
          {
            // With free entry available and a state present, the loop ends after wiring ButtonA.
            // Only the paid buttons keep being refreshed.
            break;
          }
        }

        yield return new WaitForSeconds(FeeUpdatePeriod);
      }
    }

    //---

    private void retrieveArenaState()
    {
      // The instance is captured here, so the reply updates the screen only while this same panel
      // is still the active load-in panel. A reply that arrives after the player has left is
      // dropped.
      var capturedInstance = XBandPanel<ArenaPanel>.instance;

      ClientController.Instance.RetrieveArenaState(() =>
      {
        if (XBandPanel<ArenaPanel>.IsInstantiated &&
            ModalStates.Instance.IsActive(ModalState.MainMenuLoadInPanel, capturedInstance))
        {
          UpdateState();
        }
      });
    }

    /// <summary>
    /// Rebuilds the whole screen from the cached arena state: the instruction text, the node list
    /// with its icons and click actions, then the buttons, the rewards button and the status panel.
    /// </summary>
    private void UpdateState()
    {
      var arenaState = ClientController.Instance.ArenaState;
      if (XDebug.Verify(arenaState != null))
      {
        setupInstructionText();

        if (XDebug.Verify(StagesScrollList != null))
        {
          XDebug.Verify(StagesScrollList.ListItemPrefab != null);

          // Nine opponent nodes, one per arena stage, shown after the single draft node.
          var antagonistCount = 9;

          StagesScrollList.ClearItems();

          // 1 node for draft/edit deck followed by 9 antagonist nodes
          StagesScrollList.Reserve(1 + antagonistCount);

          var draftNodeLabel = Localization.Get((arenaState.State == ArenaState.EState.Drafting) ? "GauntletNode_Draft" : "GauntletNode_EditDeck");
          var node = StagesScrollList.AddItem(draftNodeLabel, 0, isFixed: true) as GauntletNode;
          if (XDebug.Verify(node != null && DraftImage != null))
          {
            node.SetImage(DraftImage);
          }

          for (var i = 1; i <= antagonistCount; i++)
          {
            // Labels use the keys GauntletNode_Fight1 through GauntletNode_Fight9. Node i's
            // placeholder is UnknownAntagonistImage[i % Length], so node 9 uses index 0.
            var antagKey = "GauntletNode_Fight" + (i).ToString();
            node = StagesScrollList.AddItem(Localization.Get(antagKey), (int)i, isFixed: true) as GauntletNode;
            if (XDebug.Verify(node != null && UnknownAntagonistImage[i % UnknownAntagonistImage.Length] != null))
            {
              node.SetImage(UnknownAntagonistImage[i % UnknownAntagonistImage.Length]);
            }
          }

          GauntletNode scrollTargetNode = null;
          // The list is filled first. This second pass then sets each node from the run's stage
          // data.
          var nodes = StagesScrollList.Items;

          // 1st is the draft node
          node = nodes[0] as GauntletNode;
          if (XDebug.Verify(node != null))
          {
            // The icon uses enum order: Progress for states up to Drafting, and Check for later
            // states.
            node.SetIcon(arenaState.State <= ArenaState.EState.Drafting ? GauntletNode.IconStyle.Progress : GauntletNode.IconStyle.Check);

            // Regardless of Draft or ContinueDraft, the Draft Node is interactable because the arena draft is finished
            // and pending modification for next battle
            node.Interactable = arenaState.State == ArenaState.EState.Drafting ||
                                arenaState.State == ArenaState.EState.BonusDraft ||
                                arenaState.State == ArenaState.EState.OnDeck;

            //Another hack: This can only happen while in draft state
            //We may already be completed the draft, and trying to edit a pre-existing save.
            bool hackDraftDone = arenaState.State == ArenaState.EState.Drafting && arenaState.DraftState != null &&
                                 arenaState.DraftState.Done;
            // Drafting and BonusDraft (including a finished draft) go to ContinueDraft, which
            // opens the editor if the draft is done. OnDeck opens the editor directly. Other
            // states add no click action.
            if ((arenaState.State == ArenaState.EState.Drafting ||
                 arenaState.State == ArenaState.EState.BonusDraft) || hackDraftDone)
            {
              node.SetClickAction(() => { ContinueDraft(); });
            }
            else if ((arenaState.State == ArenaState.EState.OnDeck) || hackDraftDone)
            {
              node.SetClickAction(() => { EditDeck(); });
            }

            // The draft node is the default scroll target. An OnDeck run replaces it with the
            // current stage's node.
            scrollTargetNode = node;
          }

          for (var i = 1; i < nodes.Count; i++)
          {
            // Node i shows stage i - 1, so node 1 is the first stage.
            int stageI = i - 1;

            // 2-10th are the antagonist nodes
            node = nodes[i] as GauntletNode;
            if (XDebug.Verify(node != null))
            {
              var iconState = ArenaState.ArenaStage.EState.None;
              var antagonistArt = GUID.Invalid;
              string antagonistName = null;
              // A stage that is missing or out of range is shown as None, which means placeholder
              // art and no result.
              if (arenaState.Stages != null &&
                  XDebug.Verify(stageI < arenaState.Stages.Length) &&
                  arenaState.Stages[stageI] != null)
              {
                iconState = arenaState.Stages[stageI].State;
                antagonistArt = arenaState.Stages[stageI].Art;
                antagonistName = arenaState.Stages[stageI].CachedPlayerName.Name;
              }

              switch (iconState)
              {
                case ArenaState.ArenaStage.EState.None:
                  {
                    var index = stageI % UnknownAntagonistImage.Length;
                    if (XDebug.Verify(UnknownAntagonistImage != null && UnknownAntagonistImage.Length > 0 && UnknownAntagonistImage[index] != null))
                    {
                      node.SetImage(UnknownAntagonistImage[index]);
                    }

                    node.SetIcon(GauntletNode.IconStyle.None);

                    // Check if this node should be interactable (OnDeck & Current Stage)
                    if (arenaState.State == ArenaState.EState.OnDeck && arenaState.Stage == stageI)
                    {
                      // Stage counts the bouts already played, so it is also the index of the next
                      // bout. After two bouts, Stage is 2 and node 3 becomes clickable.
                      node.Interactable = true;
                      node.SetClickAction(() => { NextBattle(); });

                      scrollTargetNode = node;
                    }
                    else
                    {
                      node.Interactable = false;
                      node.SetClickAction(null);
                    }

                    break;
                  }

                case ArenaState.ArenaStage.EState.InProgress:
                  {
                    // An in-progress stage is reported through XDebug.Verify, and the node keeps
                    // the placeholder art it was given when added.
                    XDebug.Verify(false);
                    break;
                  }

                case ArenaState.ArenaStage.EState.Won:
                  {
                    // Finished stages show the opponent's art, a result icon and the opponent's
                    // name at OpponentNameFontSize, and cannot be clicked.
                    node.SetImage(antagonistArt);
                    node.SetIcon(GauntletNode.IconStyle.Won);
                    node.SetLabel(antagonistName);
                    node.SetLabelFontSize(OpponentNameFontSize, OpponentNameFontSize);
                    node.Interactable = false;
                    node.SetClickAction(null);
                    break;
                  }

                case ArenaState.ArenaStage.EState.Lost:
                  {
                    node.SetImage(antagonistArt);
                    node.SetIcon(GauntletNode.IconStyle.Lose);
                    node.SetLabel(antagonistName);
                    node.SetLabelFontSize(OpponentNameFontSize, OpponentNameFontSize);
                    node.Interactable = false;
                    node.SetClickAction(null);
                    break;
                  }
              }
            }
          }

          if (scrollTargetNode != null)
          {
            // Scrolls the list to the node the player acts on next.
            StagesScrollList.ScrollIntoView(scrollTargetNode, ScrollVelocity);
          }
        }

        //---

        if (XDebug.Verify(ButtonA != null && ButtonB != null))
        {
          bool isRewardsButtonActive = false;

          // The button layout depends on the run state. Only BonusDraft, OnDeck and Complete show
          // the rewards button.
          switch (arenaState.State)
          {
            case ArenaState.EState.None:
            case ArenaState.EState.Expired:
              {
                // With no run or an expired one, a new entry is possible, so the fee loop is
                // started again to drive the entry buttons.
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref updateFeeCoroutine, updateArenaEntryButtons());
                break;
              }

            case ArenaState.EState.Drafting:
              {
                // Each run state stops the fee loop first, so its next pass cannot overwrite the
                // run's own labels and handlers.
                MonoBehaviourUtil.SafeStopCoroutine(this, ref updateFeeCoroutine);

                // A draft still underway continues drafting. A finished draft opens the editor
                // instead.
                if (arenaState.DraftState == null || !arenaState.DraftState.Done)
                {
                  ButtonA.Text = Localization.Get("Continue Draft");
                  ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { ContinueDraft(); });
                }
                else
                {
                  //This can happen while in the draft state if we disconnect from the ClientController.
                  //We then have to build, deserialize, and submit our cards before re-connecting to the ClientController.
                  //The clientController doesn't become aware of the change until we submit our cards, which at that point
                  //the ArenaState.State becomes Powering up (or whatever we put after we recieve the cards from the server).
                  ButtonA.Text = Localization.Get("Edit Deck");
                  ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { EditDeck(); });
                }

                ButtonA.Instance.Interactable = true;
                ButtonA.gameObject.SetActive(true);
                ButtonB.gameObject.SetActive(false);
                break;
              }

            case ArenaState.EState.BonusDraft:
              {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref updateFeeCoroutine);

                ButtonA.Text = Localization.Get("Bonus Draft");
                ButtonA.Instance.Interactable = true;
                ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { ContinueDraft(); });
                ButtonA.gameObject.SetActive(true);
                ButtonB.gameObject.SetActive(false);
                isRewardsButtonActive = true;
                break;
              }

            case ArenaState.EState.OnDeck:
              {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref updateFeeCoroutine);

                ButtonA.Text = Localization.GetFormatted("Next Battle",
                  Localization.Get(string.Format("GauntletNode_Fight{0}", arenaState.Stage + 1)));
                // Next Battle is clickable only with a valid deck. NextBattle checks the same
                // condition again.
                ButtonA.Instance.Interactable = arenaState.IsDeckValid;
                ProxyButton.VerifySetButtonClickHandler(ButtonA, () => { NextBattle(); });
                ButtonA.gameObject.SetActive(true);

                ButtonB.Text = Localization.Get("Edit Deck");
                ButtonB.Instance.Interactable = true;
                ProxyButton.VerifySetButtonClickHandler(ButtonB, () => { EditDeck(); });
                ButtonB.gameObject.SetActive(true);

                isRewardsButtonActive = true;
                break;
              }

            case ArenaState.EState.Complete:
              {
                MonoBehaviourUtil.SafeStopCoroutine(this, ref updateFeeCoroutine);

                ButtonA.gameObject.SetActive(false);
                ButtonB.gameObject.SetActive(false);

                isRewardsButtonActive = true;
                break;
              }
          }

          if (XDebug.Verify(RewardsButton != null))
          {
            // appropriate logic for rewards button
            ProxyButton.VerifySetButtonActive(RewardsButton, isRewardsButtonActive);
            ProxyButton.VerifySetButtonInteractable(RewardsButton, isRewardsButtonActive);
            if (arenaState.State == ArenaState.EState.Complete)
            {
              ProxyButton.VerifySetButtonClickHandler(RewardsButton,  CollectReward);
              // A completed run goes straight to CollectReward. The label says Collect Reward when
              // there are wins and End Arena when there are none.
              RewardsButton.Text = arenaState.Wins > 0 ? "Collect Reward" : "End Arena";
            }
            else
            {
              RewardsButton.Text = "Abandon Arena";
              ProxyButton.VerifySetButtonClickHandler(RewardsButton, () =>
              {
                // The panel stays non-interactable while the confirmation is open; only Cancel
                // turns it back on, and OK leaves it off until the reward reply re-enables it or
                // the coin-limit warning is declined.
                Interactable = false;
                // The warning text depends on whether the run has any wins to give up.
                GameDialog.Show(Localization.Get(arenaState.Wins > 0 ? "AbandonArenaWarning" : "AbandonArenaNoRewards"),
                  Localization.Get("OK"), tok => { GameDialog.Hide(tok); CollectReward(); }, 
                  Localization.Get("Cancel"), tok => { GameDialog.Hide(tok); Interactable = true; }, 0.7f, 0f);
              });
            }
          }

          //---

          if (XDebug.Verify(ButtonA != null && ButtonA.transform.parent != null))
          {
            // Rebuilds the layout of the buttons' parent at once, so changed labels and shown or
            // hidden buttons are placed right away.
            var transform = (RectTransform)ButtonA.transform.parent.GetComponent<RectTransform>();
            if (transform != null)
            {
              LayoutRebuilder.ForceRebuildLayoutImmediate(transform);
            }
          }

          // Refreshes the record and availability panel from the same state.
          updateStatusPanel();
        }
      }
    }

    //---

    public override void Hide(bool immediate = false)
    {
      base.Hide(immediate);

      // The IsInstantiated check covers the case where the ClientController is already gone, for
      // example at shutdown.
      if(ClientController.IsInstantiated)
      {
        ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
      }
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      // Also unsubscribes here, because the panel can be destroyed without Hide having run.
      if(ClientController.IsInstantiated)
      {
        ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
      }
    }

    //---

    void onBackClicked()
    {
      ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, instance);
    }

    void enableButtons(bool value)
    {
      ButtonA.Instance.Interactable = value;
      ButtonB.Instance.Interactable = value;
    }

    //---

    public void StartArena(int mode)
    {
      enableButtons(false);
      // The callback passes the server's result to draft. Only a success plays the draft node's
      // animation and opens the draft.
      ClientController.Instance.StartArena(mode, (success) =>
      {
        draft(success);
      });
    }

    public void ContinueDraft()
    {
      enableButtons(false);
      // Calls draft(true) without a server request, because the run already exists.
      draft(true);
    }

    public void EditDeck()
    {
      enableButtons(false);
      edit();
    }

    //---

    private static void doOnComplete(Action<bool> onComplete, bool value)
    {
      if (onComplete != null)
      {
        onComplete(value);
      }
    }

    /// <summary>
    /// Static so the editor callbacks can call it without a panel. It registers a reply handler and
    /// then sends the deck. Only an ArenaAction_FeCl for the Deck action with Value 1 counts as
    /// success, and a success moves the local state to OnDeck before onComplete runs.
    /// </summary>
    public static void SendDeck(Action<bool> onComplete)
    {
      var deck = ClientController.Instance.ArenaState.Deck;
      if (XDebug.Verify(deck != null))
      {
        var token = ClientController.Instance.RegisterMessageHandler(null, (untypedMessage, callbackContext) =>
          {
            var reply = untypedMessage as ArenaAction_FeCl;
            var val = (reply != null && reply.Action == ArenaState.EAction.Deck && reply.Value == 1);
            if (val)
            {
              ClientController.Instance.ArenaState.OnDeck();
            }
            doOnComplete(onComplete, val);
          });

        // The token routes the server's reply to the handler registered above.
        ClientController.Instance.Send(new ArenaActionSendDeck_ClFe(token, ArenaState.EAction.Deck, deck.Cards, deck.PlayerModifiers, deck.Name, deck.Art, deck.Cardback));
      }
    }

    public void NextBattle()
    {
      if (!XDebug.Verify(ClientController.Instance.HasArenaState))
        return;

      var arenaState = ClientController.Instance.ArenaState;
      if (!XDebug.Verify(arenaState.IsDeckValid))
        return;

      enableButtons(false);
      // The next bout's node is Stage + 1, because node 0 is the draft node. For example, Stage 2
      // uses node 3.
      if (XDebug.Verify(getNode(arenaState.Stage + 1) != null))
      {
        MatchPanelInstance.Init(matchType, null, onBackClickedMatch, cancelMatch, AllowAiMatch, AllowExpandedWindow, AllowCasualPlayersInRanked);
        MatchPanelInstance.Show(true);
        MatchPanelInstance.ShowIntro();
        MatchPanelInstance.SetSelectedDeckText(null);

        // The token is kept in matchToken, so cancelMatch can unregister it. A value of 0 means no
        // bout request is pending.
        matchToken = ClientController.Instance.GetResponseToken();
        ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => { matchResponseFromServer(u, i); });
        ClientController.Instance.BeginArenaBout(matchToken);
      }
    }

    private void reregisterMatchHandler()
    {
      // Adds the handler for a pending bout request again, and does nothing when matchToken is 0.
      if(matchToken != 0)
      {
        ClientController.Instance.RegisterMessageHandler(this, matchToken, (u, i) => { matchResponseFromServer(u, i); });
      }
    }

    private void onBackClickedMatch()
    {
      MatchPanelLerpToggle.IsOn = false;
    }

    private void cancelMatch()
    {
      // Leaves the queue if one is running. A pending bout request re-enables the buttons and
      // drops its handler, and resetting the token to 0 keeps a second call from repeating this.
      if (IsMatchmaking)
      {
        ClientController.Instance.CancelMatchQueue();
      }

      if (matchToken != 0)
      {
        enableButtons(true);

        ClientController.Instance.UnregisterMessageHandler(matchToken);
        matchToken = 0;
      }
    }

    private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
    {
      var msgType = untypedResponse.EMessage;
      // Only an Error reply is handled here, by cancelling. Other message types are ignored.
      switch (msgType)
      {
        case EMessage.Error:
          cancelMatch();
          break;
      }
    }

    //---

    ulong matchToken;

    void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
    {
      if(eventMatchType != matchType)
      {
        return;
      }
      // Keeps the match panel's visibility in line with the queue and passes the event on to the
      // panel.
      MatchPanelLerpToggle.IsOn = IsMatchmaking;
      MatchPanelInstance.OnMatchMakingDataChanged(matchMakingEvent, IsMatchmaking);
    }

    public void CollectReward()
    {
      if (!XDebug.Verify(ClientController.Instance.HasArenaState))
        return;

      ArenaState arenaState = ClientController.Instance.ArenaState;
      // The coin-limit warning comes first. Declining it makes the panel interactable again, and
      // continuing while logged in sends the collect request.
      CoinLimitWarning.ShowIfNeeded(CoinLimitWarning.CalculateGoldRewardMax(arenaState.RewardsEscrow), MainMenu2.Instance?.LoadInPanelParent, continueAnyway =>
      {
        if (continueAnyway && XDebug.Verify(ClientController.Instance.IsLoggedIn))
        {
          enableButtons(false);

          ulong rewardToken = ClientController.Instance.RegisterMessageHandler(this, (untypedMessage, callbackContext) =>
          {
            EMessage messageType = untypedMessage.EMessage;

            if (messageType == EMessage.ArenaAction)
            {
              ArenaActionRewards_FeCl typedMessage = untypedMessage as ArenaActionRewards_FeCl;
              if (XDebug.Verify(typedMessage != null))
              {
                // The panel becomes interactable again as soon as the reply arrives.
                Interactable = true;
                if (typedMessage.Rewards != null && typedMessage.Rewards.Count > 0)
                {
                  // Rewards are applied only when the list is non-empty. The rewards screen still
                  // opens with the "No Rewards" text for an empty or null list.
                  ClientController.Instance.ApplyRewards(typedMessage.Rewards, MatchType.Arena, true);
                }

                showRewards("No Rewards", typedMessage.Rewards, () =>
                {
                  RewardsController.Instance.Hide();
                  // After the rewards screen closes, the local run is reset, the in-progress flag
                  // is cleared, and Show reloads the whole lobby from the server.
                  arenaState.Reset("collect rewards");

                  ClientController.Instance.SetPlayerDataFlag(PlayerDataStatusFlags.ArenaInProgress, false);

                  Show(false);
                });
                return;
              }
            }

            // Any other message type, or a reply that is not ArenaActionRewards_FeCl, ends up
            // here.
            XDebug.Verify(false, "Unexpected response");
          });

          ClientController.Instance.Send(new ArenaAction_ClFe(rewardToken, ArenaState.EAction.CollectReward, 0));
        }
        else
        {
          Interactable = true;
        }
      });
    }

    //---

    private void showRewards(string noRewardsText, Rewards rewards, Action onRewardsComplete)
    {
      RewardsController.InstantiateAndShow(noRewardsText, rewards, onRewardsComplete);
    }

    //---

    private void edit()
    {
      // Builds the deck from the draft the first time, with the player's favourite cardback. It
      // pushes the arena scene so the editor returns here, then opens the editor with the run's
      // relics, collection and minimum deck size.
      ArenaState arenaState = ClientController.Instance.ArenaState;
      if (XDebug.Verify(arenaState != null && (arenaState.DraftState != null || arenaState.Deck != null)))
      {
        if (arenaState.Deck == null)
        {
          arenaState.Deck = arenaState.DraftState.ConstructDeck();
          arenaState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
        }

        ClientController.Instance.PushScene("MainMenu2", "Arena");
        ClientController.Instance.ShowEditor(new EditorSettings("Title_ArenaEdit",
          arenaState.Relics, arenaState.Collection, arenaState.Deck, GauntletPanel.EditorFlags, (uint)arenaState.MinDeckSize, ui =>
          {
            editDone(ui);
          }));
      }
    }

    private void draftDone(Draft draftUi)
    {
      // Same flow as edit, but it runs when the draft screen closes and needs a draft UI.
      ArenaState arenaState = ClientController.Instance.ArenaState;
      if (XDebug.Verify(arenaState != null && (arenaState.DraftState != null || arenaState.Deck != null)))
      {
        if (arenaState.Deck == null)
        {
          arenaState.Deck = arenaState.DraftState.ConstructDeck();
          arenaState.Deck.Cardback = ClientController.Instance.FavoriteCardback;
        }

        if (XDebug.Verify(draftUi != null))
        {
          ClientController.Instance.PushScene("MainMenu2", "Arena");
          ClientController.Instance.ShowEditor(new EditorSettings("Title_ArenaEdit",
            arenaState.Relics, arenaState.Collection, arenaState.Deck, GauntletPanel.EditorFlags, (uint)arenaState.MinDeckSize, ui =>
            {
              editDone(ui);
            }));
        }
      }
    }

    private static void editDone(DeckEditorUi editorUi)
    {
      // An invalid deck shows the minimum size and stays in the editor. Otherwise the deck is
      // saved when CheckPathAndPowerEquipped returns true, and saveAndExit is also passed to that
      // check as its callback.
      if (!XDebug.Verify(editorUi != null))
        return;

      var arenaState = ClientController.Instance.ArenaState;
      if (!XDebug.Verify(arenaState != null && arenaState.Deck != null))
        return;

      if (!arenaState.IsDeckValid)
      {
        GameDialog.Show(Localization.GetFormatted("InvalidDraftDeck", arenaState.MinDeckSize), Localization.Get("OK"));
      }
      else if (editorUi.CheckPathAndPowerEquipped(() => saveAndExit(editorUi)))
      {
        saveAndExit(editorUi);
      }
    }

    private static void saveAndExit(DeckEditorUi editorUi)
    {
      // On success it pushes the arena scene and loads the last scene. On failure it shows an
      // internal error dialog.
      SendDeck((success) =>
      {
        if (editorUi != null)
        {
          if (success)
          {
            ClientController.Instance.PushScene("MainMenu2", "Arena");
            ClientController.Instance.LoadLastScene();
          }
          else
          {
            GameDialog.Show(Localization.Get("InternalError"), Localization.Get("OK"));
          }
        }
      });
    }

    //---

    private void draft()
    {
      if (!XDebug.Verify(ClientController.Instance.HasArenaState))
        return;

      ArenaState arenaState = ClientController.Instance.ArenaState;
      if (!XDebug.Verify(arenaState.DraftState != null))
        return;

      // A finished draft opens the editor. Otherwise the draft screen opens, and draftDone is
      // called when it closes.
      if (arenaState.DraftState.Done)
      {
        edit();
      }
      else
      {
        ClientController.Instance.LoadDraft(arenaState.DraftState, "Arena", null, "Title_ArenaDraft", draftPick, draftDone);
      }
    }

    private static void draftPick()
    {
    }

    private void draft(bool success)
    {
      // On success the list is locked and node 0 plays its activation, and the draft opens only
      // after that finishes.
      if(success)
      {
        var node = getNode(0);
        if (XDebug.Verify(node != null))
        {
          StagesScrollList.Interactable = false;
          node.Activate(() =>
          {
            draft();
          });
        }
      }
    }

    private GauntletNode getNode(int index)
    {
      if (!XDebug.Verify(StagesScrollList != null))
        return null;

      // Returns null when the list is missing or when the item at that index is not a
      // GauntletNode.
      return StagesScrollList.GetItem(index) as GauntletNode;
    }
  }
}
