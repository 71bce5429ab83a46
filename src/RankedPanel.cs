/*
 * Drives the ranked-play menu screen. It has three toggle tabs (overview, ladders, match action)
 * and a promotion tab without a toggle; Awake registers each with its panel and optional scroll
 * view. Show takes the season, tier, league and tab from saved panel params or from the player's
 * ranking, subscribes to matchmaking and ranking events (Hide and OnDestroy unsubscribe), and sets
 * up the shared match panel. Ladder and action tabs fill chained season, tier and league
 * dropdowns, each step fetching data from the ranking cache before building the next, then draw
 * only the visible rows from a pool of entries. When the player's rank tier differs from their
 * league tier, a promotion flow requests a league, polls until the tiers agree, then returns to
 * the overview.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using Moona;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UI = UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Panel that shares one selected season, tier and league across the ladder and action tabs, so
    /// a choice made on one tab carries over to the other.
    /// </summary>
    public class RankedPanel : XBandPanel<RankedPanel>
    {
        /// <summary>
        /// Only Top and Bottom are read: Top shifts every medal slug down, and Top plus Bottom pad
        /// the medal content height.
        /// </summary>
        public Margin MedalsMargin = new Margin(0, 0, 4, 4);
        /// <summary>
        /// Vertical step between medal slugs. With 3 past seasons and a Top and Bottom of 4 each,
        /// the content is max(3*64+8 = 200, viewport height).
        /// </summary>
        public float MedalSpacing = 64.0f;

        /// <summary>
        /// Row height for ladder rows. It sets the content height (rows * spacing) and is the
        /// divisor for picking which rows are visible.
        /// </summary>
        public float LadderEntrySpacing = 25.0f;
        /// <summary>
        /// Same role as LadderEntrySpacing, for the match rows of the action tab.
        /// </summary>
        public float ActionEntrySpacing = 25.0f;

        public Color ColorEven = new Color32(128, 128, 128, 255);
        public Color ColorUp = new Color32(63, 255, 61, 255);
        public Color ColorDown = new Color32(255, 0, 0, 255);

        public Color Background0 = Color.gray;
        public Color Background1 = Color.black;

        public Color BackgroundIsMe0 = Color.gray;
        public Color BackgroundIsMe1 = Color.black;

        public Color GrayText = new Color32(0xB3, 0xB3, 0xB3, 0xFF);

        /// <summary>
        /// Only used in Awake to find the ToggleGroup in its parents, which every tab toggle then
        /// joins.
        /// </summary>
        public RectTransform TabContainer;
        public XToggle OverviewButton;
        public XToggle LaddersButton;
        public XToggle ActionButton;

        public Transform PanelParent;
        public XPanel OverviewPanel;
        public UI.Text SeasonName;
        public UI.Text SeasonStart;
        public UI.Text SeasonEnd;
        public UI.Text SeasonWelcome;

        public UI.Text LeagueName;

        public UI.Text Rank;
        public UI.Text RankPoints;
        public UI.Text Record;

        /// <summary>
        /// Its content is cleared and refilled with one slug per past season on every
        /// updateMedalsPanel call.
        /// </summary>
        public UnityEngine.UI.ScrollRect MedalsScroll;
        public UI.Text NoMedalsLabel;
        /// <summary>
        /// Template cloned once per past season into MedalsScroll.content; the clones are activated
        /// after positioning.
        /// </summary>
        public RankedMedalSlug MedalSlug;

        public XPanel LaddersPanel;
        /// <summary>
        /// The ladder tab's season, tier and league dropdowns. Each change rebuilds the next
        /// dropdown in that order.
        /// </summary>
        public ProxyDropdown LaddersSeasons;
        public ProxyDropdown LaddersTiers;
        public ProxyDropdown LaddersLeagues;
        public UI.ScrollRect LaddersScroll;
        /// <summary>
        /// Instantiated only when the ladderEntries pool has too few rows for the visible range.
        /// </summary>
        public RankedLadderEntry LadderEntryPrefab;

        public XPanel ActionPanel;
        /// <summary>
        /// The action tab's own season, tier and league dropdowns. They work like the ladder ones
        /// but feed the match list.
        /// </summary>
        public ProxyDropdown ActionSeasons;
        public ProxyDropdown ActionTiers;
        public ProxyDropdown ActionLeagues;
        public UI.ScrollRect ActionScroll;
        public RankedMatchEntry MatchEntryPrefab;

        /// <summary>
        /// Initialised again from Show and from the overview season callback. Each call decides
        /// whether the enter-queue action is available.
        /// </summary>
        public MatchPanel MatchPanelInstance;
        public Sprite MovementEven;
        public Sprite MovementUp;

        /// <summary>
        /// Registered as a tab with no toggle, so it can only be reached through setTab from the
        /// promotion check.
        /// </summary>
        public XPanel PromotionPanel;
        public TypogenicText PromotionText;
        public TypogenicText PromotionStatusText;

        public MatchHistoryContextMenu ContextMenu;
        public UI.Text ErrorText;

        /// <summary>
        /// Shown only while some finished, unclaimed season has non-empty rewards; see
        /// updateClaimSeasonRewardsButton.
        /// </summary>
        public ProxyButton ClaimSeasonRewardsButton;

        /// <summary>
        /// One entry per tab. Toggle is null for the promotion tab, and Scroll is null for the
        /// overview and promotion tabs. OnShow runs only when the panel changes from inactive to
        /// shown.
        /// </summary>
        private class TabData
        {
            public XToggle Toggle;
            public XPanel  Panel;
            public UI.ScrollRect Scroll;
            public Action OnShow;
        }

        /// <summary>
        /// Fixed to Ranked. It is compared with the client's queue type and with the type carried
        /// by matchmaking events.
        /// </summary>
        private MatchType matchType = MatchType.Ranked;

        /// <summary>
        /// True only while the client exists and its current matchmaking queue is of this panel's
        /// match type.
        /// </summary>
        public bool IsMatchmaking
        {
            get { return ClientController.IsInstantiated && ClientController.Instance.MatchQueueMatchType == matchType; }
        }

        /// <summary>
        /// Uses the current season only; when there is none, -1 is passed as the season index.
        /// Without a client the result is RankTier.None.
        /// </summary>
        public RankTier MyRankTier
        {
            get
            {
                if (!ClientController.IsInstantiated)
                {
                    return RankTier.None;
                }

                var selectedSeasonIndex = WorldDatabase.Instance.GetCurrentSeasonData()?.Index ?? -1;
                return Ranking.GetRankTier(ClientController.Instance.Ranking, selectedSeasonIndex);
            }
        }

        /// <summary>
        /// Indexes the settings array by the tier's integer value, so the array needs an entry for
        /// every tier value, None included. Unlike MyRankTier, it does not check that the client
        /// exists.
        /// </summary>
        public bool AllowCasualPlayersInRanked
        {
            get
            {
                return ClientController.Instance.GameSettings.RankedCanMatchVsCasual[(int) MyRankTier];
            }
        }

        /// <summary>
        /// Snapshots the state needed to restore this panel: tab index, season, tier, league and
        /// the current tab's normalized scroll position (0 when the tab has no scroll view). It
        /// adds the profile panel's own params when that panel is open. Called before the profile
        /// panel is opened, so the panel stack entry for Ranked holds this state.
        /// </summary>
        public RankedPanelParams GetPanelParams()
        {
            var            scrollPos = 0.0f;
            var            tabData   = getTabData(currentTab);
            if (tabData != null && tabData.Scroll != null)
            {
                scrollPos = tabData.Scroll.verticalNormalizedPosition;
            }

            ShowPlayerProfileParams playerProfileParams = null;
            if (PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.IsActive())
            {
                playerProfileParams = PlayerProfileDetailsPanel.Instance.GetPanelParams();
            }

            return new RankedPanelParams(tabIndex, selectedSeasonIndex, selectedTier, selectedLeague, scrollPos, playerProfileParams);
        }

        /// <summary>
        /// Returns null when no tab uses the toggle. The Find overloads compare by reference.
        /// </summary>
        private TabData getTabData(XToggle toggle)
        {
            return tabs.Find(ii => ii.Toggle == toggle);
        }

        private TabData getTabData(XPanel panel)
        {
            return tabs.Find(ii => ii.Panel == panel);
        }

        /// <summary>
        /// Position of the current tab in tabs, or 0 (overview) when no tab has been selected yet.
        /// This value is saved in panel params and clamped when read back in Show.
        /// </summary>
        private int tabIndex
        {
            get
            {
                int i = tabs.FindIndex(ii => ii.Panel == currentTab);
                if (i >= 0)
                {
                    return i;
                }

                return 0;
            }
        }

        /// <summary>
        /// Order is fixed by Awake: overview 0, ladders 1, action 2, promotion 3. Saved tab indexes
        /// depend on this order.
        /// </summary>
        private List<TabData> tabs = new List<TabData>();

        /// <summary>
        /// Registers a toggle tab: localizes the button label, hides the panel, joins the toggle to
        /// tabsToggleGroup and hooks the toggle so switching it on selects the tab. tabsToggleGroup
        /// must be found before this runs, which is why Awake looks it up first.
        /// </summary>
        private void addTab(string label, XToggle button, XPanel panel, UI.ScrollRect scroll = null, Action onShow = null)
        {
            if (XDebug.Verify(button != null && panel != null))
            {
                var text = button.gameObject.GetComponentInChildrenCreateProxies<TextMeshProUGUI>();
                if (XDebug.Verify(text != null))
                {
                    text.text = Localization.Get(label);
                }

                tabs.Add(new TabData {Toggle = button, Panel = panel, Scroll = scroll, OnShow = onShow});

                // Only switching on selects a tab. The off event that the group sends to the
                // previous toggle is ignored, so each tab change runs setTab once.
                button.onValueChanged.AddListener(delegate(bool value) {
                    if (value)
                    {
                        onTabClicked(button);
                    }
                });

                // Every panel starts hidden; setTab later shows the selected one and hides the
                // rest.
                panel.Hide(true);

                if (XDebug.Verify(tabsToggleGroup != null))
                {
                    var toggle = button.GetComponent<UI.Toggle>();
                    if (XDebug.Verify(toggle != null))
                    {
                        toggle.group = tabsToggleGroup;
                    }
                }

                // Right after the first tab is added, tabs.Count is 1, so only that toggle starts
                // on. Every later toggle is set off.
                button.isOn = tabs.Count == 1;
            }
        }

        /// <summary>
        /// Overload for a tab with no button. The panel is hidden and can only be shown through
        /// setTab with its TabData.
        /// </summary>
        private void addTab(XPanel panel, Action onShow = null)
        {
            if (XDebug.Verify(panel != null))
            {
                tabs.Add(new TabData {Toggle = null, Panel = panel, OnShow = onShow});
                panel.Hide(true);
            }
        }

        /// <summary>
        /// Hooks the scroll views to redraw their visible rows, finds the toggle group, then
        /// registers the tabs. Both scroll hooks must exist before any list data arrives.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            if (XDebug.Verify(LaddersScroll != null))
            {
                InputNormalizer.Normalize(LaddersScroll, 1.0f);
                // All existing listeners are cleared first, so onLaddersScroll is the only one and
                // is never attached twice.
                LaddersScroll.onValueChanged.RemoveAllListeners();
                LaddersScroll.onValueChanged.AddListener(onLaddersScroll);
            }

            if (XDebug.Verify(ActionScroll != null))
            {
                InputNormalizer.Normalize(ActionScroll, 1.0f);
                ActionScroll.onValueChanged.RemoveAllListeners();
                ActionScroll.onValueChanged.AddListener(onActionScroll);
            }

            if (XDebug.Verify(TabContainer != null))
            {
                // Must come before the addTab calls, because addTab puts each toggle into this
                // group.
                tabsToggleGroup = TabContainer.GetComponentInParent<UI.ToggleGroup>();
            }

            // Registration order sets the tab indexes used by panel params and by tabIndex.
            addTab("RankedTabOverview", OverviewButton, OverviewPanel);
            addTab("RankedTabLadders",  LaddersButton,  LaddersPanel,  LaddersScroll,   onShowLaddersPanel);
            addTab("RankedTabAction",   ActionButton,   ActionPanel,   ActionScroll,    onShowActionPanel);
            addTab(PromotionPanel);
        }

        /// <summary>
        /// Drops the client event subscriptions so the client does not keep calling back into a
        /// destroyed panel.
        /// </summary>
        protected override void OnDestroy()
        {
            cleanup();
            base.OnDestroy();
        }

        public static bool InstantiateAndShow(RankedPanel prefab, Transform parent, object rankedParams, bool pushed,
                                              bool        immediate = false)
        {
            // The params are set before showing an existing instance so its Show sees them. A new
            // instance only exists after InstantiateAndShow, so they are set afterwards and it is
            // shown again.
            if (instance != null)
            {
                instance.panelParams = rankedParams as RankedPanelParams;
                return InstantiateAndShow(EPanel.Ranked, prefab, parent, pushed, immediate);
            }

            // When the base call fails, the params are not applied and false is passed on.
            if (!InstantiateAndShow(EPanel.Ranked, prefab, parent, pushed, immediate))
                return false;
            instance.panelParams = rankedParams as RankedPanelParams;
            // The new instance was shown already, so it is set up again with the params.
            if (instance.panelParams != null)
            {
                // The first Show of the new instance already set initializing, so clearing it
                // makes the second Show run its setup block again, this time with the params.
                instance.initializing = false;
                instance.Show(immediate);
            }

            return true;
        }

        private UI.ToggleGroup tabsToggleGroup;
        /// <summary>
        /// Panel of the selected tab, null until the first setTab. Async callbacks and scroll
        /// handlers compare against it so they ignore data meant for a tab that is not showing.
        /// </summary>
        private XPanel currentTab;

        /// <summary>
        /// Selection shared by both dropdown sets and by the data requests. It is set from params,
        /// from the player's ranking or from dropdown changes.
        /// </summary>
        private int selectedSeasonIndex;
        /// <summary>
        /// DBID.Invalid means no league is chosen, which blocks ladder and match drawing.
        /// </summary>
        private DBID selectedLeague = DBID.Invalid;
        private RankTier selectedTier;

        private const string MatchIntro = "RankedMenu_Intro";

        /// <summary>
        /// Token of the pending matchmaking request; 0 means none, which cancelMatch and
        /// reregisterMatchHandler check.
        /// </summary>
        private ulong matchToken;

        /// <summary>
        /// Time after which Update may refresh the deck text again, at most once per
        /// UpdateInterval.
        /// </summary>
        private float nextUpdate;
        /// <summary>
        /// Seconds between throttled refreshes. The promotion coroutines also use it for their dot
        /// animation and polling.
        /// </summary>
        private const float UpdateInterval = 0.25f;

        /// <summary>
        /// Read once by Show and by update(); update() sets it back to null so later refreshes keep
        /// the user's current selection.
        /// </summary>
        private RankedPanelParams panelParams;
        /// <summary>
        /// Each of these flags is set once its dropdown has been filled, and nothing here clears
        /// them. getAndShowLadderData draws nothing until all three are set.
        /// </summary>
        private bool initializedSeasonsDropdown;
        private bool initializedLeaguesDropdown;
        private bool initializedTiersDropdown;
        /// <summary>
        /// Makes Show's setup block run only once per instance, unless InstantiateAndShow clears it
        /// to apply new params.
        /// </summary>
        private bool initializing;
        private bool initialized;
        /// <summary>
        /// Make the first data load of each list set its scroll position once. update() clears them
        /// when new params arrive.
        /// </summary>
        private bool hasInitiallyScrolledLadder;
        private bool hasInitiallyScrolledAction;
        /// <summary>
        /// A value of -1 means scroll each list to the player's own row; 0 to 1 is a saved
        /// normalized position taken from params.
        /// </summary>
        private float initialScrollTarget = -1.0f;

        /// <summary>
        /// Row pools that are reused across redraws. Unneeded rows are only deactivated, never
        /// destroyed.
        /// </summary>
        private List<RankedLadderEntry> ladderEntries = new List<RankedLadderEntry>();
        private List<RankedMatchEntry> matchEntries = new List<RankedMatchEntry>();

        /// <summary>
        /// Runs after the base Show. It subscribes to client events, performs one-time setup of the
        /// selections, picks the tab (promotion wins), resets the context menu and prepares the
        /// match panel.
        /// </summary>
        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            // Removing before adding keeps a single subscription when Show is called more than
            // once without a Hide in between.
            ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            ClientController.Instance.OnMatchMakingDataChanged += onMatchMakingDataChanged;

            ClientController.Instance.RankingUpdated -= onRankingUpdated;
            ClientController.Instance.RankingUpdated += onRankingUpdated;

            var selectTabIndex = -1;
            if (!initializing)
            {
                initializing = true;

                if (XDebug.Verify(WorldDatabase.Instance.seasondb != null))
                {
                    // A saved season wins. Otherwise the current season, or the previous one if
                    // none is running, is used. If the season db is missing, the index keeps its
                    // old value.
                    if (panelParams != null)
                    {
                        selectedSeasonIndex = panelParams.SelectedSeasonIndex;
                    }
                    else
                    {
                        var currentSeason = WorldDatabase.Instance.GetCurrentOrPrevSeasonData();
                        if (currentSeason != null)
                        {
                            selectedSeasonIndex = currentSeason.Index;
                        }
                    }
                }

                if (panelParams != null)
                {
                    selectedTier   = panelParams.Tier;
                    selectedLeague = panelParams.League;
                    // Clamped to a valid tab index; with four tabs a saved 7 becomes 3. Without
                    // params selectTabIndex stays -1 and no tab is forced.
                    selectTabIndex = XMath.Clamp(panelParams.Tab, 0, tabs.Count - 1);
                }
                else
                {
                    // Without params, tier and league come from the player's ranking for the
                    // chosen season. With no ranking they keep their previous values.
                    var ranking = ClientController.Instance.Ranking;
                    if (ranking != null)
                    {
                        selectedTier   = ranking.GetRankTier(selectedSeasonIndex);
                        selectedLeague = ranking.GetLeague(selectedSeasonIndex);
                    }
                }

                // update() applies and clears panelParams and rebuilds both season dropdowns
                // before the setOption calls below look for matches.
                update();

                // setOption leaves the dropdown untouched when no option matches. Tier and league
                // options are filled from ranking cache callbacks, so these calls only take effect
                // if those callbacks have already run.
                setOption(LaddersSeasons, (SeasonOption o) => o.Season.Index == selectedSeasonIndex);
                setOption(ActionSeasons,  (SeasonOption o) => o.Season.Index == selectedSeasonIndex);

                setOption(LaddersTiers, (TierOption o) => o.Tier == selectedTier);
                setOption(ActionTiers,  (TierOption o) => o.Tier == selectedTier);

                setOption(LaddersLeagues, (LeagueOption o) => o.LeagueId == selectedLeague);
                setOption(ActionLeagues,  (LeagueOption o) => o.LeagueId == selectedLeague);

                initialized = true;
            }

            // A pending promotion takes over the panel. Otherwise the saved tab is selected, but
            // only if it has a toggle, so a saved promotion index (3) is ignored.
            if (!tryInitiatePromotion())
            {
                if (tabs.IsValidIdx(selectTabIndex) && tabs[selectTabIndex].Toggle != null)
                {
                    // The toggle is set on and setTab is called directly as well, so the tab is
                    // shown immediately.
                    tabs[selectTabIndex].Toggle.isOn = true;
                    setTab(tabs[selectTabIndex], true);
                }
            }

            if (XDebug.Verify(ContextMenu != null))
            {
                ContextMenu.Hide(true);
            }

            // In standalone mode there is no matchmaking, so the match panel is left as it is and
            // only the views are refreshed.
            if (ClientController.Instance.IsStandAlone)
            {
                update();
            }
            else
            {
                var showAllowAi = ClientController.Instance.ShowAllowAiMatchToggle(MatchType.Ranked);
                var showAllowExpandedMatchWindow = ClientController.Instance.ShowAllowMatchExpandedWindowToggle(MatchType.Ranked);
                // The enter-queue action is null here. The overview season callback initialises
                // the panel again with clickEnterQueue once the player is known to be eligible.
                MatchPanelInstance.Init(matchType, null, onBackClicked, cancelMatch, showAllowAi, showAllowExpandedMatchWindow, AllowCasualPlayersInRanked);
                MatchPanelInstance.Show(true);

                // When the client is already queued for ranked, the match panel is brought up to
                // date: MatchOnDeck when the match auto-readies, otherwise a status update.
                if (IsMatchmaking)
                {
                    if (ClientController.Instance.MatchTriggerAutoReady)
                    {
                        onMatchMakingDataChanged(ClientController.MatchMakingEvent.MatchOnDeck, matchType);
                    }
                    else
                    {
                        onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
                    }
                }
                else
                {
                    MatchPanelInstance.ShowIntro(MatchIntro);
                }

                // Refreshes once more after the match panel is set up, so the overview callback's
                // Init with the real queue action runs after the null-action Init above.
                update();
            }

            updateClaimSeasonRewardsButton();
        }

        /// <summary>
        /// Dropdown entry for a season. text is the shown label; Season supplies the index and dbid
        /// for lookups.
        /// </summary>
        private class SeasonOption : UI.Dropdown.OptionData
        {
            public SeasonData Season;
            public string Name;

            public SeasonOption(SeasonData season, string name)
            {
                Season = season;
                Name = name;
                text = name;
            }
        }

        /// <summary>
        /// Dropdown entry for a tier, labelled with the tier name.
        /// </summary>
        private class TierOption : UI.Dropdown.OptionData
        {
            public RankTier Tier;

            public TierOption(RankTier tier)
            {
                Tier = tier;
                text = Ranking.GetTierName(tier);
            }
        }

        /// <summary>
        /// Dropdown entry for a league. A league with no name is shown as "???".
        /// </summary>
        private class LeagueOption : UI.Dropdown.OptionData
        {
            public RankTier Tier;
            public DBID LeagueId;

            public LeagueOption(SeasonInfo seasonInfo, RankTier tier, DBID id, string name)
            {
                Tier     = tier;
                LeagueId = id;
                text = name ?? "???";
            }
        }

        /// <summary>
        /// Shows the claim button when some season other than the current one is uncollected and
        /// has non-empty final rewards for the tier reached by its RP. If several seasons qualify,
        /// the last one in Data order is claimed. Example: seasons 3 (collected), 4 (unclaimed with
        /// rewards) and 5 (current) give a button that claims season 4.
        /// </summary>
        private void updateClaimSeasonRewardsButton()
        {
            if (!ClientController.IsInstantiated ||
                ClientController.Instance.Ranking == null ||
                ClientController.Instance.Ranking.Data == null)
            {
                ProxyButton.VerifySetButtonActive(ClaimSeasonRewardsButton, false);
                return;
            }

            var currentSeason = WorldDatabase.Instance.GetCurrentSeasonData();

            Ranking.Node pendingRewardNode = null;

            foreach (var ss in ClientController.Instance.Ranking.Data)
            {
                // The running season is skipped because its final rewards are not yet due.
                if (currentSeason != null && ss.Season == currentSeason.Index)
                {
                    continue;
                }
                
                if (ss.CollectedRewards)
                {
                    continue;
                }

                var rewards = Ranking.GetFinalSeasonRewards(ss.Season, Ranking.GetRankTierFromRP(ss.RP));
                if (rewards != null && !rewards.Empty)
                {
                    pendingRewardNode = ss;
                }
            }

            if (pendingRewardNode != null)
            {
                ProxyButton.VerifySetButtonActive(ClaimSeasonRewardsButton, true);
                ProxyButton.VerifySetButtonInteractable(ClaimSeasonRewardsButton, true);
                // The handler is rebound on every refresh to the season found in this pass.
                ProxyButton.VerifySetButtonClickHandler(ClaimSeasonRewardsButton, () => onClickClaimSeasonRewards(pendingRewardNode.Season));
            }
            else
            {
                ProxyButton.VerifySetButtonActive(ClaimSeasonRewardsButton, false);
            }
        }

        private void onClickClaimSeasonRewards(int season)
        {
            // Disabled until the response arrives, so repeated clicks cannot send more claims.
            // Every response path either shows rewards or recomputes the button.
            ProxyButton.VerifySetButtonInteractable(ClaimSeasonRewardsButton, false);
            ClientController.Instance.ClaimSeasonRewards(season, this, (msg, context) => { handleClaimSeasonRewards(msg); });
        }

        /// <summary>
        /// On a successful claim it marks the season collected locally, opens the rewards view with
        /// onShownRewards as its close callback, applies the rewards to client data and shows the
        /// view. On a failed cast or an error message it recomputes the button, which re-enables it
        /// if the season is still claimable.
        /// </summary>
        private void handleClaimSeasonRewards(NetMessage untypedMessage)
        {
            if (untypedMessage.EMessage == EMessage.SeasonRewardsClaim)
            {
                var message = untypedMessage as SeasonRewardsClaim_FeCl;
                if (XDebug.Verify(message != null))
                {
                    if (XDebug.Verify(ClientController.Instance.Ranking != null && ClientController.Instance.Ranking.Data != null))
                    {
                        var node = ClientController.Instance.Ranking.Data.Find(data => data.Season == message.Season);
                        if (XDebug.Verify(node != null))
                        {
                            // Marking the node collected stops the recompute in onShownRewards
                            // from offering the same season again.
                            node.CollectedRewards = true;
                        }
                    }

                    RewardsController.Instantiate(null, message.Rewards, onShownRewards);
                    ClientController.Instance.ApplyRewards(message.Rewards, MatchType.None, true);
                    SceneSingleton<RewardsController>.Instance.Show();
                }
                else
                {
                    updateClaimSeasonRewardsButton();
                }
            }
            else if (untypedMessage.EMessage == EMessage.Error)
            {
                var errorMessage = untypedMessage as ErrorMessage;
                if (errorMessage != null)
                {
                    XDebug.LogWarning($"handlClaimSeasonRewards: Error {errorMessage.Error}");
                }
                else
                {
                    XDebug.LogWarning($"handlClaimSeasonRewards: Error {errorMessage}");
                }

                updateClaimSeasonRewardsButton();
            }
        }

        private void onShownRewards()
        {
            // Hides the rewards view and refreshes the claim button, which now skips the season
            // just collected.
            SceneSingleton<RewardsController>.Instance.Hide();
            updateClaimSeasonRewardsButton();
        }

        private void onRankingUpdated(object sender, EventArgs args)
        {
            // A ranking change can open a rank tier that no league matches yet, so the promotion
            // check runs again.
            tryInitiatePromotion();
        }

        /// <summary>
        /// Promotion is needed when the player is ranked in the current season but their rank tier
        /// differs from their league's tier. In that case it switches to the promotion tab, starts
        /// the promotion flow and returns true so Show skips its normal tab choice.
        /// </summary>
        private bool tryInitiatePromotion()
        {
            var selectedSeasonIndex = WorldDatabase.Instance.GetCurrentSeasonData()?.Index ?? -1;
            bool hasRanking   = Ranking.HasRanking(ClientController.Instance.Ranking, selectedSeasonIndex);
            var  rank         = Ranking.GetRankTier(ClientController.Instance.Ranking, selectedSeasonIndex);
            var  leagueRank   = Ranking.GetLeagueTier(ClientController.Instance.Ranking, selectedSeasonIndex);

            if (hasRanking && rank != leagueRank)
            {
                setTab(getTabData(PromotionPanel), true);
                initPromotion();
                return true;
            }

            return false;
        }

        public override void Hide(bool immediate = false)
        {
            // Unsubscribes before the base Hide, so no client event reaches the panel while it is
            // hidden.
            cleanup();
            base.Hide(immediate);
        }

        /// <summary>
        /// Unsubscribes from both client events. Each step is skipped when no ClientController
        /// instance exists.
        /// </summary>
        private void cleanup()
        {
            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.OnMatchMakingDataChanged -= onMatchMakingDataChanged;
            }

            if (ClientController.IsInstantiated)
            {
                ClientController.Instance.RankingUpdated -= onRankingUpdated;
            }
        }

        /// <summary>
        /// Rebuilding the season dropdown starts the season, tier, league chain. The draw call
        /// below only proceeds once all three dropdowns have been filled at least once.
        /// </summary>
        private void onShowLaddersPanel()
        {
            updateLadders();
            getAndShowLadderData();
        }

        /// <summary>
        /// Same as onShowLaddersPanel, for the action dropdowns.
        /// </summary>
        private void onShowActionPanel()
        {
            updateAction();
            getAndShowLadderData();
        }

        /// <summary>
        /// Returns the selected option as T, or null when the dropdown is missing, empty, its value
        /// is out of range, or the option is of another type.
        /// </summary>
        private T getCurrentOption<T>(UI.Dropdown dropdown) where T : UI.Dropdown.OptionData
        {
            if (!XDebug.Verify(dropdown != null))
                return null;

            if (dropdown.options == null || dropdown.options.Count == 0 || !XDebug.Verify(dropdown.value < dropdown.options.Count))
            {
                return null;
            }

            var option = dropdown.options[dropdown.value] as T;
            if (!XDebug.Verify(option != null))
            {
                return null;
            }

            return option;
        }

        /// <summary>
        /// Selects the first option that matches, casting each option to T. The cast throws if an
        /// option is of another type. Nothing changes when no option matches.
        /// </summary>
        private void setOption<T>(ProxyDropdown dropdown, System.Predicate<T> optionMatcher) where T : UI.Dropdown.OptionData
        {
            var idx = dropdown.Instance.options.FindIndex(o => optionMatcher((T) o));
            if (idx >= 0)
            {
                dropdown.Value = idx;
            }
        }

        /// <summary>
        /// Draws only for the ladder or action tab, and only after every dropdown kind has been
        /// filled once; otherwise the selection may still be incomplete.
        /// </summary>
        private void getAndShowLadderData()
        {
            if (currentTab == LaddersPanel)
            {
                var s = LaddersSeasons.Instance;
                var t = LaddersTiers.Instance;
                var l = LaddersLeagues.Instance;
            }
            else if (currentTab == ActionPanel)
            {
                var s = ActionSeasons.Instance;
                var t = ActionTiers.Instance;
                var l = ActionLeagues.Instance;
            }
            else
            {
                return;
            }

            if (!initializedSeasonsDropdown || !initializedLeaguesDropdown || !initializedTiersDropdown)
                return;

            updateLadderOrActionData();
        }

        /// <summary>
        /// Sends the draw to whichever of the two list tabs is showing; other tabs get nothing.
        /// </summary>
        private void updateLadderOrActionData()
        {
            if (currentTab == LaddersPanel)
            {
                updateLadderData();
            }
            else if (currentTab == ActionPanel)
            {
                updateActionData();
            }
        }

        /// <summary>
        /// Keyboard input is checked every frame. The deck text refreshes at most every 0.25 s
        /// while active: at Time 10.1 the next refresh is after 10.35.
        /// </summary>
        private void Update()
        {
            updateKeyboardInput();
            if (IsActive() && Time.time > nextUpdate)
            {
                updateSelectedDeck();
                nextUpdate = Time.time + UpdateInterval;
            }
        }

        private void updateKeyboardInput()
        {
            // Ctrl+C copies the localized match-id text of the hovered match row, set by
            // OnPointerEnter, to the clipboard and logs it.
            if (InputController.IsControlC && selectedRankedMatchEntryId != DBID.Invalid)
            {
                var text = Localization.GetFormatted("MatchId", selectedRankedMatchEntryId.GetHostAndIncrementor());
                XDebug.Log(text);
                GUIUtility.systemCopyBuffer = text;
                AudioData.Instance.UiOptionsClose?.Play2D();
            }
        }

        /// <summary>
        /// Public hook that refreshes all three tab views when season data arrives.
        /// </summary>
        public void OnReceiveSeasonData()
        {
            update();
        }

        /// <summary>
        /// Public hook that redraws the visible list tab when league data arrives.
        /// </summary>
        public void OnReceiveLeagueData()
        {
            updateLadderOrActionData();
        }

        private void update()
        {
            // Don't let the context menu survive between any updates
            ModalStates.Instance.Clear(ModalState.ContextMenu);

            // Applies saved params once: tier, league and scroll target. It clears the
            // first-scroll flags so both lists jump to the saved position on their next load.
            if (panelParams != null)
            {
                selectedTier         = panelParams.Tier;
                selectedLeague       = panelParams.League;
                initialScrollTarget  = panelParams.ScrollPos;
                hasInitiallyScrolledAction = false;
                hasInitiallyScrolledLadder = false;

                if (panelParams.PlayerProfilePanelParams != null)
                {
                    var capturePlayerProfilePanelParams = panelParams.PlayerProfilePanelParams;
                    // Deferred one frame. This panel's current params are stored in the panel
                    // stack before the saved profile panel is opened again.
                    DoNextFrame(() => {
                                    ClientController.Instance.PanelStack.SetValue(EPanel.Ranked, GetPanelParams());
                                    SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, capturePlayerProfilePanelParams);
                                });
                }

                panelParams = null;
            }

            // Overview first, then both season dropdowns, each of which starts its own tier and
            // league chain.
            updateOverview();
            updateLadders();
            updateAction();
        }

        /// <summary>
        /// Fills the season name and dates at once, then fills the rank labels, the rules text, the
        /// match panel and the medals from a season-info callback. Nothing is changed when there is
        /// no current or upcoming season.
        /// </summary>
        private void updateOverview()
        {
            var seasonData = WorldDatabase.Instance.GetCurrentOrNextSeasonData();
            if (seasonData == null)
            {
                return;
            }

            if (XDebug.Verify(SeasonName != null && seasonData.Name != null))
            {
                SeasonName.text = Localization.Get(seasonData.Name);
            }

            if (XDebug.Verify(SeasonStart != null && seasonData.Start != DateTime.MinValue))
            {
                // Dates are stored in UTC and shown in local time with the localized format. An
                // unset Start fails the check and leaves the label as it was.
                SeasonStart.text = seasonData.Start.ToLocalTime().ToString(Localization.Get("SeasonDateFmt"));
            }

            if (XDebug.Verify(SeasonEnd != null && seasonData.End != DateTime.MinValue))
            {
                // DateTime.MaxValue as End means no end is set, which is shown as the localized
                // "TBD".
                SeasonEnd.text = seasonData.End != DateTime.MaxValue ? 
                    seasonData.End.ToLocalTime().ToString(Localization.Get("SeasonDateFmt")) : Localization.Get("TBD");
            }

            // Everything below runs in the callback and is dropped if the panel was destroyed or
            // deactivated meanwhile.
            ClientController.Instance.RankingCache.GetSeason(DBID.Invalid, seasonInfo =>
            {
                if (IsDestroyed() || !isActiveAndEnabled)
                {
                    return;
                }

                if (seasonInfo == null)
                {
                    return;
                }

                if (XDebug.Verify(!string.IsNullOrEmpty(seasonInfo.Welcome)))
                {
                    updateRulesText(seasonInfo.Welcome);
                }

                // Uses the current-or-next season, so before a season starts the labels reflect
                // the upcoming one, unlike MyRankTier, which uses only the current season.
                var selectedSeasonIndex = WorldDatabase.Instance.GetCurrentOrNextSeasonData()?.Index ?? -1;
                var  ranking = ClientController.Instance.Ranking;
                bool hasRanking   = Ranking.HasRanking(ranking, selectedSeasonIndex);
                // An unranked player gets tier None.
                var  rank         = hasRanking ? ranking.GetRankTier(selectedSeasonIndex) : RankTier.None;

                if (XDebug.Verify(LeagueName != null))
                {
                    // Unranked players see the localized "unassigned", and the label keeps its
                    // previous colour.
                    string leagueName = Localization.Get("unassigned");
                    if (hasRanking)
                    {
                        leagueName = ranking.GetLeagueName(seasonInfo, selectedSeasonIndex);
                        LeagueName.color = Ranking.GetRankColor(rank);
                    }
                    LeagueName.text = leagueName;
                }

                if (XDebug.Verify(Rank != null))
                {
                    Rank.text  = hasRanking ? ranking.GetRankCode(selectedSeasonIndex) : Localization.Get("unranked");
                    Rank.color = Ranking.GetRankColor(rank);
                }

                if (XDebug.Verify(RankPoints != null))
                {
                    RankPoints.text  = Ranking.GetRankPointsShort(ranking, selectedSeasonIndex);
                    RankPoints.color = Ranking.GetRankColor(rank);
                }

                if (XDebug.Verify(Record != null))
                {
                    Record.text  = Ranking.GetRecordText(ranking, selectedSeasonIndex);
                    Record.color = Ranking.GetRankColor(rank);
                }

                // The match panel is left alone on the promotion tab, where the promotion flow
                // owns the screen.
                if (currentTab != PromotionPanel)
                {
                    // Ranked needs player level 5 or higher and a usable equipped deck. When both
                    // fail, only the level message is shown.
                    var levelOk  = ClientController.Instance.PlayerLevel >= 5;
                    var deckOk   = ClientController.Instance.IsEquippedDeckUsable;
                    if (!levelOk || !deckOk)
                    {
                        if (XDebug.Verify(ErrorText != null))
                        {
                            if (!levelOk)
                            {
                                ErrorText.gameObject.SetActive(true);
                                ErrorText.text = Localization.GetFormatted("Ranked_InvalidLevel", 5);
                            }
                            else if (!deckOk)
                            {
                                ErrorText.gameObject.SetActive(true);
                                ErrorText.text = Localization.Get("Ranked_InvalidDeck");
                            }
                            else
                            {
                                ErrorText.gameObject.SetActive(false);
                            }
                        }

                        var showAllowAi              = ClientController.Instance.ShowAllowAiMatchToggle(MatchType.Ranked);
                        var showAllowExpandedMatchWindow = ClientController.Instance.ShowAllowMatchExpandedWindowToggle(MatchType.Ranked);
                        // Ineligible players get the match panel with no queue action, plus the
                        // intro text.
                        MatchPanelInstance.Init(matchType, null, onBackClicked, cancelMatch, showAllowAi, showAllowExpandedMatchWindow, AllowCasualPlayersInRanked);
                        MatchPanelInstance.ShowIntro(MatchIntro);
                    }
                    else
                    {
                        if (XDebug.Verify(ErrorText != null))
                        {
                            ErrorText.gameObject.SetActive(false);
                        }

                        var showAllowAi                  = ClientController.Instance.ShowAllowAiMatchToggle(MatchType.Ranked);
                        var showAllowExpandedMatchWindow = ClientController.Instance.ShowAllowMatchExpandedWindowToggle(MatchType.Ranked);
                        // Even for eligible players the queue action is removed during an active
                        // ranked ban, before the season starts, or within Globals.SeasonLockout of
                        // its end. Example: if End is 18:00 and the lockout is one hour, at 17:10
                        // now plus lockout is 18:10, which is past End, so queueing is disabled.
                        Action onClick                   = clickEnterQueue;
                        var now                          = DateTime.UtcNow;
                        var myself                       = ClientController.Instance.PlayerData;
                        if (myself != null &&
                            (myself.BanModes & BannedMode.Ranked) != 0 &&
                            now < myself.BanUntil)
                        {
                            onClick = null;
                        }

                        if (!XDebug.Verify(seasonData != null) ||
                            now + Globals.SeasonLockout > seasonData.End ||
                            now < seasonData.Start)
                        {
                            onClick = null;
                        }
                        MatchPanelInstance.Init
                        (matchType
                        ,onClick
                        ,onBackClicked
                        ,cancelMatch
                        ,showAllowAi
                        ,showAllowExpandedMatchWindow
                        ,AllowCasualPlayersInRanked);

                        // While already queued, the panel shows the live queue status instead of
                        // the intro.
                        if (IsMatchmaking)
                        {
                            onMatchMakingDataChanged(ClientController.MatchMakingEvent.StatusUpdate, matchType);
                        }
                        else
                        {
                            MatchPanelInstance.ShowIntro(MatchIntro);
                        }
                    }

                    // Medals are rebuilt together with the overview, inside the same callback.
                    updateMedalsPanel();
                }
            });
        }

        /// <summary>
        /// Lists one medal slug per season in the player's ranking data other than the current one.
        /// Note that the ranking here is read from PlayerData, not from ClientController.Ranking.
        /// </summary>
        private void updateMedalsPanel()
        {
            SeasonData currentSeason = WorldDatabase.Instance.GetCurrentSeasonData();
            var        ranking       = ClientController.Instance.PlayerData.Ranking;
            // FindIndex looks for any node that is not the current season; with no current season
            // every node counts. With none found, the "no medals" label is shown and existing
            // slugs stay untouched.
            if (ranking == null || ranking.Data == null ||
                ranking.Data.FindIndex(ss => currentSeason == null || !(ss.Season == currentSeason.Index)) < 0)
            {
                if (XDebug.Verify(NoMedalsLabel != null))
                {
                    NoMedalsLabel.SetGameObjectActive(true);
                }

                return;
            }

            if (!XDebug.Verify(MedalsScroll != null && MedalsScroll.content != null &&
                               MedalSlug != null))
            {
                return;
            }

            // Old slugs are destroyed and recreated on every call, not pooled.
            MedalsScroll.content.DestroyChildren();

            var count = 0;
            foreach (var node in ranking.Data)
            {
                if (currentSeason == null || node.Season != currentSeason.Index)
                {
                    var slug = Instantiate(MedalSlug, MedalsScroll.content);
                    slug.SetData(node);
                    // Slugs stack downward from the top: the third one (count 2) sits at -2*64 -
                    // Top, which is -132 if Top is 4.
                    setAnchoredPosition(slug.transform, -count * MedalSpacing - MedalsMargin.Top);
                    slug.SetGameObjectActive(true);
                    count++;
                }
            }

            // Content is at least as tall as the viewport, so a short list still fills the scroll
            // area.
            var height = XMath.Max(count * MedalSpacing + MedalsMargin.Top + MedalsMargin.Bottom, MedalsScroll.viewport.sizeDelta.y);
            MedalsScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

            if (count > 0)
            {
                if (XDebug.Verify(NoMedalsLabel != null))
                {
                    NoMedalsLabel.SetGameObjectActive(false);
                }
            }
        }

        /// <summary>
        /// Fills the season welcome format string with reward previews, one for a win and one for a
        /// loss. The argument order is: win medals, win coins, win cap colour, loss medals, loss
        /// coins, loss cap colour, win emblem text, win single-card text, loss emblem text, loss
        /// single-card text. The format string's placeholders must follow this order.
        /// </summary>
        private void updateRulesText(string formatStr)
        {
            if (XDebug.Verify(SeasonWelcome != null && formatStr != null))
            {
                var               serverSettings = MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings;
                var               gameSettings   = serverSettings.GameSettings;
                var               uiData         = GameDatabase.UiData;

                Versus.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, ClientController.Instance.PlayerData, MatchType.Ranked, true, out var winCoins, out var winCoinsCapped, out var winMedals, out var winEmblems, out var winSingleCards, out var winGameCode, out var winStackables);
                // The highlight colour marks coins that have hit their cap; otherwise the lowlight
                // colour is used.
                var          winCap       = winCoinsCapped ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                // Zero emblems give an empty string, and a negative single-card count does the
                // same for the card text, so those lines drop out of the text.
                var          emblem  = winEmblems > 0 ? Localization.GetFormatted("RulesEmblem18", winEmblems) : "";
                var          single  = winSingleCards >= 0 ? Localization.GetFormatted("RulesSingleCard18", winSingleCards, gameSettings.DailyWinRewards) : "";

                Versus.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, ClientController.Instance.PlayerData, MatchType.Ranked, false, out var lossCoins, out var lossCoinsCapped, out var lossMedals, out var lossEmblems, out var lossSingleCards, out var lossGameCode, out var lossStackables);
                var          lossCap      = lossCoinsCapped ? uiData.UiCostHighlightColor : uiData.UiCostLowlightColor;
                var          lossEmblem = lossEmblems > 0 ? Localization.GetFormatted("RulesEmblem18", lossEmblems) : "";
                var          lossSingle = lossSingleCards >= 0 ? Localization.GetFormatted("RulesSingleCard18", lossSingleCards, gameSettings.DailyWinRewards) : "";

                SeasonWelcome.text = Localization.Format(
                    formatStr
                    , winMedals
                    , winCoins
                    , winCap.ToHtmlColorString()
                    , lossMedals
                    , lossCoins
                    , lossCap.ToHtmlColorString()
                    , emblem, single
                    , lossEmblem, lossSingle
                    );
            }
        }

        /// <summary>
        /// Orders by season index, highest first; indexes 3, 5, 4 become 5, 4, 3.
        /// </summary>
        private int compareSeasonOption(UI.Dropdown.OptionData a, UI.Dropdown.OptionData b)
        {
            var ai = a as SeasonOption;
            var bi = b as SeasonOption;
            // For season selectors, descending is a better default
            return -ai.Season.Index.CompareTo(bi.Season.Index);
        }

        /// <summary>
        /// Orders tiers by ascending enum value.
        /// </summary>
        private int compareTierOption(UI.Dropdown.OptionData a, UI.Dropdown.OptionData b)
        {
            var ai = a as TierOption;
            var bi = b as TierOption;
            return ai.Tier < bi.Tier ? -1 : (ai.Tier > bi.Tier ? 1 : 0);
        }

        /// <summary>
        /// Rebuilds the tier dropdown from the season's tiers, sorted ascending, and wires its
        /// change handler. If selectedTier is not a valid tier, the first option is used. The
        /// handler is called directly when the wanted index already equals Value; otherwise
        /// assigning Value is left to fire the handler set just above.
        /// </summary>
        private void initializeTiersDropdown(SeasonInfo seasonInfo, ProxyDropdown dropdown, UnityAction<int> onValueChange)
        {
            if (XDebug.Verify(dropdown != null && seasonInfo != null && seasonInfo.Tiers != null && seasonInfo.Tiers.Count > 0))
            {
                var options = new List<UI.Dropdown.OptionData>();

                foreach (var tier in seasonInfo.Tiers)
                {
                    options.Add(new TierOption(tier.Key));
                }

                options.Sort(compareTierOption);

                if (XDebug.Verify(options != null && options.Count > 0))
                {
                    dropdown.Instance.ClearOptions();
                    dropdown.Instance.AddOptions(options);
                    dropdown.SetValueChanged(onValueChange);

                    if (!Ranked.IsValidTier(selectedTier))
                    {
                        selectedTier = (options[0] as TierOption).Tier;
                        onValueChange(0);
                    }
                    else
                    {
                        var index = options.FindIndex(ii => (ii as TierOption).Tier == selectedTier);
                        if (index == dropdown.Value)
                        {
                            onValueChange(index);
                        }
                        else
                        {
                            dropdown.Value = index;
                        }
                    }
                }

                // Marks tiers ready for getAndShowLadderData. It stays unset if the season info
                // has no tiers.
                initializedTiersDropdown = true;
            }
        }

        /// <summary>
        /// Puts the current league first and sorts the rest by displayed name with the default
        /// culture-sensitive string comparison.
        /// </summary>
        private int compareLeagueOption(UI.Dropdown.OptionData a, UI.Dropdown.OptionData b, DBID current)
        {
            LeagueOption ai = a as LeagueOption;
            LeagueOption bi = b as LeagueOption;
            if (ai.LeagueId == current)
            {
                return -1;
            }
            if (bi.LeagueId == current)
            {
                return 1;
            }
            return string.Compare(ai.text, bi.text);
        }

        /// <summary>
        /// Rebuilds the league dropdown for the tier currently selected in the tier dropdown.
        /// Because the sort puts selectedLeague first, the FindIndex below returns 0 whenever that
        /// league is in this tier, and 0 is also used when no league is selected. As with tiers,
        /// the change handler is called directly when Value already matches.
        /// </summary>
        private void initializeLeaguesDropdown(SeasonInfo seasonInfo, ProxyDropdown tiersDropdown, ProxyDropdown leagueDropdown, UnityAction<int> onValueChange)
        {
            var currentTierOption = getCurrentOption<TierOption>(tiersDropdown.Instance);
            if (!XDebug.Verify(currentTierOption != null))
            {
                return;
            }

            RankTier tier     = currentTierOption.Tier;
            var      tierInfo = seasonInfo.GetTier(tier);
            if (!XDebug.Verify(tierInfo != null && tierInfo.Leagues != null && tierInfo.Leagues.Count > 0))
            {
                return;
            }

            var options = new List<UI.Dropdown.OptionData>();
            foreach (var league in tierInfo.Leagues)
            {
                options.Add(new LeagueOption(seasonInfo, tier, league.Key, league.Value.Name));
            }

            options.Sort((a, b) => compareLeagueOption(a, b, selectedLeague));

            leagueDropdown.Instance.ClearOptions();
            leagueDropdown.Instance.AddOptions(options);
            leagueDropdown.SetValueChanged(onValueChange);

            var             value = 0;
            if (selectedLeague != DBID.Invalid)
            {
                value = options.FindIndex(a => (a as LeagueOption).LeagueId == selectedLeague);
            }

            if (leagueDropdown.Value == value)
            {
                onValueChange(value);
            }
            else
            {
                leagueDropdown.Value = value;
            }
            initializedLeaguesDropdown = true;
        }

        /// <summary>
        /// Lists only seasons whose Start is now or earlier. The current season is labelled with
        /// the localized "Active" and the others with their localized names, sorted newest first.
        /// The season matching selectedSeasonIndex is selected, and the change handler runs as in
        /// the other dropdowns.
        /// </summary>
        private void initializeSeasonsDropdown(ProxyDropdown seasonsDropdown, UnityAction<int> onValueChange)
        {
            var options         = new List<UI.Dropdown.OptionData>();
            var currentSeasonId = WorldDatabase.Instance.GetCurrentSeasonData()?.Dbid ?? DBID.Invalid;
            foreach (var season in WorldDatabase.Instance.seasondb.bydbid)
            {
                if (season.Value.Start <= DateTime.UtcNow)
                {
                    options.Add(new SeasonOption(season.Value, Localization.Get(season.Value.Dbid == currentSeasonId ? "Active" : season.Value.Name)));
                }
            }

            options.Sort(compareSeasonOption);

            seasonsDropdown.Instance.ClearOptions();
            seasonsDropdown.Instance.AddOptions(options);
            seasonsDropdown.SetValueChanged(onValueChange);

            var selectedIndex = options.FindIndex(a => (a as SeasonOption).Season.Index == selectedSeasonIndex);
            if (seasonsDropdown.Value == selectedIndex)
            {
                onValueChange(selectedIndex);
            }
            else
            {
                seasonsDropdown.Value = selectedIndex;
            }

            initializedSeasonsDropdown = true;
        }

        /// <summary>
        /// Starts the ladder tab's dropdown chain; the league handler at the end of it draws the
        /// rows.
        /// </summary>
        private void updateLadders()
        {
            initializeSeasonsDropdown(LaddersSeasons, changeLadderSeason);
        }

        /// <summary>
        /// Sets the ladder content height and the first scroll position, then draws the visible
        /// rows. A viewport with no height yet is retried next frame. That check comes before the
        /// tab check, so retries continue each frame until the viewport has height.
        /// </summary>
        private void updateLadderData()
        {
            if (!XDebug.Verify(LaddersScroll != null && LadderEntryPrefab != null))
            {
                return;
            }

            if (LaddersScroll.viewport.rect.height <= 0.0f)
            {
                DoNextFrame(updateLadderData);
                return;
            }

            if (currentTab != LaddersPanel)
            {
                return;
            }

            if (!Ranked.IsValidTier(selectedTier) || 
                selectedLeague == DBID.Invalid)
            {
                return;
            }

            // The league is fetched from the ranking cache and the result arrives in a callback.
            // With 120 ladder rows the content becomes 120*25 = 3000 high.
            ClientController.Instance.RankingCache.GetLeague(selectedLeague, (league) =>
            {
                if (IsDestroyed()      ||
                    !isActiveAndEnabled)
                {
                    return;
                }

                var count = (league == null || league.Ladder == null ? 0 : league.Ladder.Count);
                LaddersScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, count * LadderEntrySpacing);

                // Only the first load after a reset sets the position: a saved target if there is
                // one, otherwise the player's own row.
                if (!hasInitiallyScrolledLadder)
                {
                    if (initialScrollTarget >= 0)
                    {
                        LaddersScroll.verticalNormalizedPosition = initialScrollTarget;
                    }
                    else
                    {
                        scrollLadderToMe(league);
                    }

                    hasInitiallyScrolledLadder = true;
                }

                // Draws the rows for the position just set.
                onLaddersScroll(Vector2.zero);
            });
        }

        /// <summary>
        /// Normalized position 1 is the top of the list, so row idx of n maps to 1 - idx/(n-1).
        /// With 11 rows and the player at row 5 the position is 0.5. The clamp keeps it just inside
        /// the ends. Lists with one row or none, or without the player, are left alone.
        /// </summary>
        private void scrollLadderToMe(LeagueInfo league)
        {
            if (league == null || league.Ladder == null)
            {
                return;
            }

            var me = league.FindLadderEntry(ClientController.Instance.AccountId);
            if (me == null)
            {
                return;
            }

            var idx = league.Ladder.IndexOf(me);
            if (idx < 0)
            {
                idx = 0;
            }

            if (XDebug.Verify(LaddersScroll != null) && league.Ladder.Count > 1)
            {
                LaddersScroll.verticalNormalizedPosition = Mathf.Clamp(1.0f - (idx / (float) (league.Ladder.Count - 1)), 0.0001f, 0.9999f);
            }
        }

        /// <summary>
        /// Pins a row at x 0 and the given y; the content's top edge is y 0 and rows go downward.
        /// </summary>
        private static void setAnchoredPosition(Transform transform, float y)
        {
            var trans = transform.GetComponent<RectTransform>();
            if (XDebug.Verify(trans != null))
            {
                trans.anchoredPosition = new Vector2(0.0f, y);
            }
        }

        /// <summary>
        /// Draws only the ladder rows in view plus a small margin. It reuses pooled entries in
        /// order, adds new ones when the pool is short and deactivates the rest. Example: content y
        /// 500, viewport 300 and spacing 25 give rows 19 to 34, cut to the last row when the ladder
        /// is shorter.
        /// </summary>
        private void onLaddersScroll(Vector2 value)
        {
            if (!XDebug.Verify(LaddersScroll != null && LadderEntryPrefab != null))
            {
                return;
            }

            if (LaddersScroll.viewport.rect.height <= 0.0f)
            {
                return;
            }

            if (currentTab != LaddersPanel)
            {
                return;
            }

            if (!Ranked.IsValidTier(selectedTier) || 
                selectedLeague == DBID.Invalid)
            {
                return;
            }

            ClientController.Instance.RankingCache.GetLeague(selectedLeague, (league) =>
            {
                if (IsDestroyed()      ||
                    !isActiveAndEnabled)
                {
                    return;
                }

                var count = (league == null || league.Ladder == null ? 0 : league.Ladder.Count);
                // Rows use the league's own tier; the selected tier is only a fallback when no
                // league came back.
                var tier = (league == null ? selectedTier : league.Tier);
                var top     = LaddersScroll.content.anchoredPosition.y;
                var bottom  = top + LaddersScroll.viewport.rect.height;
                var start   = XMath.Max(0, (int) (top / LadderEntrySpacing) - 1);
                // With no league or an empty ladder, end is -1, so the loop never runs and every
                // pooled row is hidden.
                var end     = XMath.Min(count - 1, (int) (bottom / LadderEntrySpacing) + 2);

                var ii      = 0;
                for (int idx = start; idx <= end; ii++, idx++)
                {
                    if (ii < ladderEntries.Count)
                    {
                        var entry = ladderEntries[ii];
                        entry.SetGameObjectActive(true);
                        entry.SetData(this, idx, tier, league.Ladder[idx]);
                        setAnchoredPosition(entry.transform, -idx * LadderEntrySpacing);
                    }
                    else
                    {
                        var entry = Instantiate(LadderEntryPrefab, LaddersScroll.content);
                        entry.SetData(this, idx, tier, league.Ladder[idx]);
                        setAnchoredPosition(entry.transform, -idx * LadderEntrySpacing);
                        ladderEntries.Add(entry);
                        entry.SetGameObjectActive(true);
                    }
                }
                for (; ii < ladderEntries.Count; ii++)
                {
                    ladderEntries[ii].SetGameObjectActive(false);
                }
            });
        }

        /// <summary>
        /// Same flow as updateLadderData, for the league's match list on the action tab.
        /// </summary>
        private void updateActionData()
        {
            if (!XDebug.Verify(ActionScroll != null && MatchEntryPrefab != null))
            {
                return;
            }

            if (ActionScroll.viewport.rect.height <= 0.0f)
            {
                DoNextFrame(updateActionData);
                return;
            }

            if (currentTab != ActionPanel)
            {
                return;
            }

            if (!Ranked.IsValidTier(selectedTier) || 
                selectedLeague == DBID.Invalid)
            {
                return;
            }

            ClientController.Instance.RankingCache.GetLeague(selectedLeague, league =>
            {
                if (IsDestroyed()      ||
                    !isActiveAndEnabled)
                {
                    return;
                }

                var count = (league == null || league.Matches == null ? 0 : league.Matches.Count);
                ActionScroll.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, count * ActionEntrySpacing);

                if (!hasInitiallyScrolledAction)
                {
                    if (initialScrollTarget >= 0)
                    {
                        ActionScroll.verticalNormalizedPosition = initialScrollTarget;
                    }
                    else
                    {
                        scrollActionToMe(league);
                    }

                    hasInitiallyScrolledAction = true;
                }

                onActionScroll(Vector2.zero);
            });
        }

        /// <summary>
        /// Scrolls to the latest match, by Time, that includes the player; on equal times the
        /// earlier index wins. With no such match, index 0 (the top) is used. With 5 matches and
        /// the latest at index 2, the position is 1 - 2/4 = 0.5. Unlike the ladder, the value is
        /// not clamped.
        /// </summary>
        private void scrollActionToMe(LeagueInfo league)
        {
            if (league == null || league.Matches == null)
            {
                return;
            }

            var lastIdx = -1;
            for (var i = 0; i < league.Matches.Count; i++)
            {
                var e = league.Matches[i];
                for (int p = 0; p < e.Players.Length; p++)
                {
                    if (e.Players[p].CachedPlayerName.AccountId == ClientController.Instance.AccountId)
                    {
                        if (lastIdx == -1 || e.Time > league.Matches[lastIdx].Time)
                        {
                            lastIdx = i;
                            break;
                        }
                    }
                }
            }
            if (lastIdx < 0)
            {
                lastIdx = 0;
            }

            if (XDebug.Verify(ActionScroll != null) && league.Matches.Count > 1)
            {
                ActionScroll.verticalNormalizedPosition = 1.0f - (lastIdx / (float) (league.Matches.Count - 1));
            }
        }

        /// <summary>
        /// Same windowed drawing as onLaddersScroll, using the match pool and the match list.
        /// </summary>
        private void onActionScroll(Vector2 value)
        {
            if (!XDebug.Verify(ActionScroll != null && MatchEntryPrefab != null))
            {
                return;
            }

            if (ActionScroll.viewport.rect.height <= 0.0f)
            {
                return;
            }

            if (currentTab != ActionPanel)
            {
                return;
            }

            if (!Ranked.IsValidTier(selectedTier) || 
                selectedLeague == DBID.Invalid)
            {
                return;
            }

            ClientController.Instance.RankingCache.GetLeague(selectedLeague, league =>
            {
                if (IsDestroyed()      ||
                    !isActiveAndEnabled)
                {
                    return;
                }

                var count = (league == null || league.Matches == null ? 0 : league.Matches.Count);
                var tier    = (league == null ? selectedTier : league.Tier);
                var top     = ActionScroll.content.anchoredPosition.y;
                var bottom  = top + ActionScroll.viewport.rect.height;
                var start   = XMath.Max(0, (int) (top / ActionEntrySpacing) - 1);
                var end     = XMath.Min(count - 1, (int) (bottom / ActionEntrySpacing) + 2);
                var ii      = 0;

                for (var idx = start; idx <= end; ii++, idx++)
                {
                    if (ii < matchEntries.Count)
                    {
                        var entry = matchEntries[ii];
                        entry.SetGameObjectActive(true);
                        entry.SetData(this, idx, tier, league.Matches[idx]);
                        setAnchoredPosition(entry.transform, -idx * ActionEntrySpacing);
                    }
                    else
                    {
                        var entry = Instantiate(MatchEntryPrefab, ActionScroll.content);
                        entry.SetData(this, idx, tier, league.Matches[idx]);
                        setAnchoredPosition(entry.transform, -idx * ActionEntrySpacing);
                        matchEntries.Add(entry);
                        entry.SetGameObjectActive(true);
                    }
                }
                for (; ii < matchEntries.Count; ii++)
                {
                    matchEntries[ii].SetGameObjectActive(false);
                }
            });
        }

        /// <summary>
        /// Game id of the match row under the pointer, or DBID.Invalid; Ctrl+C copies it.
        /// </summary>
        private DBID selectedRankedMatchEntryId;

        public void OnPointerEnter(RankedMatchEntry rankedMatchEntry, PointerEventData eventData)
        {
            selectedRankedMatchEntryId = rankedMatchEntry.GameId;
        }

        public void OnPointerExit(RankedMatchEntry rankedMatchEntry, PointerEventData eventData)
        {
            // Cleared only if the row being left is still the stored one, so leaving an old row
            // after entering a new one keeps the new id.
            if (selectedRankedMatchEntryId == rankedMatchEntry.GameId)
            {
                selectedRankedMatchEntryId = DBID.Invalid;
            }
        }

        /// <summary>
        /// Stores the season index right away, then fetches that season's info and rebuilds the
        /// tier dropdown in the callback. onChange is the tier handler passed on to it.
        /// </summary>
        private void changeSeasonDropdown(ProxyDropdown seasonDropdown, ProxyDropdown tierDropdown, UnityAction<int> onChange)
        {
            var currentSeasonOption = getCurrentOption<SeasonOption>(seasonDropdown.Instance);
            if (currentSeasonOption != null)
            {
                selectedSeasonIndex = currentSeasonOption.Season.Index;
            
                ClientController.Instance.RankingCache.GetSeason(currentSeasonOption.Season.Dbid, seasonInfo =>
                {
                    if (IsDestroyed() ||
                        !isActiveAndEnabled)
                    {
                        return;
                    }

                    initializeTiersDropdown(seasonInfo, tierDropdown, onChange);
                });
            }
        }

        /// <summary>
        /// Fetches the selected season's info again. A valid selected tier becomes selectedTier and
        /// colours both captions with that tier's colour, then the league dropdown is rebuilt with
        /// onChange as its handler.
        /// </summary>
        private void changeTierDropdown(ProxyDropdown seasonDropdown, ProxyDropdown tierDropdown, ProxyDropdown leagueDropdown, UnityAction<int> onChange)
        {
            var currentSeasonOption = getCurrentOption<SeasonOption>(seasonDropdown.Instance);
            if (currentSeasonOption != null)
            {
                ClientController.Instance.RankingCache.GetSeason(currentSeasonOption.Season.Dbid, seasonInfo =>
                {
                    if (IsDestroyed() ||
                        !isActiveAndEnabled)
                    {
                        return;
                    }

                    var currentTierOption = getCurrentOption<TierOption>(tierDropdown.Instance);
                    if (currentTierOption != null && Ranked.IsValidTier(currentTierOption.Tier))
                    {
                        selectedTier = currentTierOption.Tier;
                        tierDropdown.Instance.captionText.color  = Ranking.GetRankColor(selectedTier);
                        leagueDropdown.Instance.captionText.color = Ranking.GetRankColor(selectedTier);
                    }
                
                    initializeLeaguesDropdown(seasonInfo, tierDropdown, leagueDropdown, onChange);
                });
            }
        }

        /// <summary>
        /// The dropdown handlers ignore the index argument and read the dropdowns themselves. Each
        /// passes the next handler down: season to tier to league.
        /// </summary>
        private void changeLadderSeason(int arg)
        {
            changeSeasonDropdown(LaddersSeasons, LaddersTiers, changeLadderTier);
        }

        private void changeActionSeason(int arg)
        {
            changeSeasonDropdown(ActionSeasons, ActionTiers, changeActionTier);
        }

        private void changeLadderTier(int arg)
        {
            changeTierDropdown(LaddersSeasons, LaddersTiers, LaddersLeagues, changeLadderLeague);
        }

        private void changeActionTier(int arg)
        {
            changeTierDropdown(ActionSeasons, ActionTiers, ActionLeagues, changeActionLeague);
        }

        /// <summary>
        /// Takes the league from the ladder dropdown and redraws; the draw only goes ahead when the
        /// ladder tab is current.
        /// </summary>
        private void changeLadderLeague(int arg)
        {
            var option = getCurrentOption<LeagueOption>(LaddersLeagues.Instance);
            if (XDebug.Verify(option != null))
            {
                selectedLeague = option.LeagueId;
            }
        
            getAndShowLadderData();
        }

        private void changeActionLeague(int arg)
        {
            var option = getCurrentOption<LeagueOption>(ActionLeagues.Instance);
            if (XDebug.Verify(option != null))
            {
                selectedLeague = option.LeagueId;
            }
        
            getAndShowLadderData();
        }

        private void updateAction()
        {
            initializeSeasonsDropdown(ActionSeasons, changeActionSeason);
        }

        /// <summary>
        /// The handler is registered under the token before sending, so a fast response is not
        /// lost.
        /// </summary>
        private void sendJoinLeague()
        {
            var token = ClientController.Instance.GetResponseToken();
            ClientController.Instance.RegisterMessageHandler(this, token, (r, i) => handleJoinLeagueResponse(token, r));
            ClientController.Instance.Send(new JoinLeague_ClFe(token));
        }

        /// <summary>
        /// When a league was assigned, the panel is refreshed. When none was assigned while the
        /// promotion tab is open, the handler is registered again for the same token so a later
        /// response is still handled. Any other message type shows the failure text and drops the
        /// handler.
        /// </summary>
        private void handleJoinLeagueResponse(ulong token, NetMessage untypedResponse)
        {
            XDebug.Log("Received join league response:{0}", untypedResponse);

            switch(untypedResponse.EMessage)
            {
                case EMessage.JoinRanked:
                {
                    var response = untypedResponse as JoinLeague_FeCl;
                    if (XDebug.Verify(response != null))
                    {
                        if (response.League != DBID.Invalid)
                        {
                            update();
                        }
                        else if (currentTab == PromotionPanel)
                        {
                            ClientController.Instance.RegisterMessageHandler(this, token, (r, i) => handleJoinLeagueResponse(token, r));
                        }
                    }
                    break;
                }
                default:
                {
                    // Shouldn't happen
                    XDebug.Verify(false, "Unexpected response");
                    PromotionStatusText.Text = Localization.Get("Failed!");
                    ClientController.Instance.UnregisterMessageHandler(token);
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the promotion text with the current tier's name. Once the current season's info
        /// arrives it starts two coroutines, the dot animation and the message sequence. Each is
        /// held in its own field, so starting again keeps only one of each running.
        /// </summary>
        private void initPromotion()
        {
            if (XDebug.Verify(PromotionText != null))
            {
                var tier = MyRankTier;
                PromotionText.Text = Localization.GetFormatted("PromotionText", Ranking.GetTierName(tier));
            }
        
            var currentSeason = WorldDatabase.Instance.GetCurrentSeasonData();

            if (XDebug.Verify(PromotionStatusText != null))
            {
                if (XDebug.Verify(currentSeason != null))
                {
                    ClientController.Instance.RankingCache.GetSeason(currentSeason.Dbid, seasonInfo =>
                    {
                        if (IsDestroyed()      ||
                            !isActiveAndEnabled)
                        {
                            return;
                        }

                        this.SafeStartSingleCoroutine(ref promotionTextUpdate,    updatePromotionText());
                        this.SafeStartSingleCoroutine(ref promotionMessageUpdate, updatePromotionMessages(seasonInfo));
                    });
                }
            }
        }

        private Coroutine promotionTextUpdate;
        private Coroutine promotionMessageUpdate;
        private string    lookingText;

        /// <summary>
        /// True when the last three characters are "...".
        /// </summary>
        bool endsWithEllipses(string str)
        {
            return str.Length >= 3 && string.Compare(str, str.Length - 3, "...", 0, 3) == 0;
        }

        private int dotCount;

        /// <summary>
        /// Keeps the string length fixed: it drops the last two characters, then adds dotCount dots
        /// and 2 - dotCount spaces. For "Looking..." the output cycles through "Looking.. ",
        /// "Looking..." and "Looking.  ".
        /// </summary>
        string replaceDots(string str)
        {
            dotCount = (dotCount + 1) % 3;  // 0 = "", 1 == ".", 2 == "..", 3 == ""...
            return str.Substring(0, str.Length - 2) + 
                ".." .Substring(0, dotCount) +
                "  " .Substring(0, 2 - dotCount);
        }

        /// <summary>
        /// Animates the status dots every 0.25 s while the promotion tab is current. Each frame is
        /// built from lookingText, not from the last displayed text, so the cycle stays stable.
        /// Only texts ending in "..." are animated.
        /// </summary>
        private IEnumerator updatePromotionText()
        {
            while (currentTab == PromotionPanel)
            {
                if (lookingText != null && endsWithEllipses(lookingText))
                {
                    PromotionStatusText.Text = replaceDots(lookingText);
                }
                yield return new WaitForSeconds(UpdateInterval);
            }
            // Clears the handle so the next promotion can start a fresh coroutine.
            promotionTextUpdate = null;
        }

        /// <summary>
        /// Passes the deck text for the current queue state to the match panel, or null when
        /// GetSelectedDeckText returns false.
        /// </summary>
        private void updateSelectedDeck()
        {
            if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out var playerName))
            {
                MatchPanelInstance.SetSelectedDeckText(playerName);
            }
            else
            {
                MatchPanelInstance.SetSelectedDeckText(null);
            }
        }

        /// <summary>
        /// The opposite of the promotion condition: ranked in the current season with the rank tier
        /// equal to the league tier.
        /// </summary>
        private bool hasValidLeague()
        {
            var ranking = ClientController.Instance.Ranking;
            var selectedSeasonIndex = WorldDatabase.Instance.GetCurrentSeasonData()?.Index ?? -1;
            bool hasRanking       = Ranking.HasRanking(ranking, selectedSeasonIndex);
            var  rank             = Ranking.GetRankTier(ranking, selectedSeasonIndex);
            var  leagueRank       = Ranking.GetLeagueTier(ranking, selectedSeasonIndex);
            return hasRanking && rank == leagueRank;
        }

        /// <summary>
        /// Steps: show the looking text, wait 1 s, send the join request, wait 1 s, then poll every
        /// 0.25 s until the league is valid. It then shows the league being joined for 1 s and the
        /// joined text for 0.5 s, refreshes and switches to the overview tab. lookingText follows
        /// each message so the dot animation uses the current one.
        /// </summary>
        private IEnumerator updatePromotionMessages(SeasonInfo currentSeasonInfo)
        {
            PromotionStatusText.Text = lookingText = Localization.Get("PromotionLooking");
            yield return new WaitForSeconds(1.0f);
            sendJoinLeague();
            yield return new WaitForSeconds(1.0f);
            while (!hasValidLeague())
            {
                yield return new WaitForSeconds(UpdateInterval);
            }

            PromotionStatusText.Text = lookingText = Localization.GetFormatted("PromotionJoining", ClientController.Instance.Ranking.GetLeagueName(currentSeasonInfo, currentSeasonInfo.Index));
            yield return new WaitForSeconds(1.0f);
            PromotionStatusText.Text = lookingText = Localization.Get("PromotionJoined");
            yield return new WaitForSeconds(0.5f);
            update();
            OverviewButton.isOn = true;
            setTab(getTabData(OverviewPanel), true);
            promotionMessageUpdate = null;
        }

        private void onBackClicked()
        {
            // Clears the main-menu load-in modal state for this panel's instance.
            ModalStates.Instance.Clear(ModalState.MainMenuLoadInPanel, RankedPanel.instance);
        }

        /// <summary>
        /// Works only while the panel is active. After the coin-limit warning (if shown) is
        /// confirmed, it registers a response handler under a new token and joins the ranked queue
        /// with that token.
        /// </summary>
        private void clickEnterQueue()
        {
            if (IsActive())
            {
                ShowCoinLimitWarningIfNeeded(MatchType.Ranked, SceneSingleton<MainMenu2>.Instance.LoadInPanelParent,
                continueAnyway =>
                {
                    if (continueAnyway)
                    {
                        matchToken = ClientController.Instance.GetResponseToken();
                        ClientController.Instance.RegisterMessageHandler(this, matchToken,(u, i) => matchResponseFromServer(u, i));

                        ClientController.Instance.JoinMatchmakingQueue(MatchType.Ranked, matchToken);
                    }
                });
            }
        }

        /// <summary>
        /// Warns using the larger of the win and loss coin previews for the match type; the
        /// callback reports whether to continue.
        /// </summary>
        public static void ShowCoinLimitWarningIfNeeded(MatchType matchType, Transform parent, Action<bool> callback)
        {
            Versus.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, ClientController.Instance.PlayerData, matchType, true, out var winCoins, out var winCoinsCapped, out var winMedals, out var winEmblems, out var winSingleCards, out var winGameCode, out var winStackables);
            Versus.GetRewardsPreview(MTSingleton<StandaloneSettingsHandle>.Instance.ServerSettings, ClientController.Instance.PlayerData, matchType, false, out var lossCoins, out var lossCoinsCapped, out var lossMedals, out var lossEmblems, out var lossSingleCards, out var lossGameCode, out var lossStackables);
            CoinLimitWarning.ShowIfNeeded(XMath.Max(winCoins, lossCoins), parent, callback);
        }

        /// <summary>
        /// Registers the handler again after each response, so later status messages for the same
        /// token are still handled. Nothing happens once cancelMatch has reset the token to 0.
        /// </summary>
        private void reregisterMatchHandler()
        {
            if (matchToken != 0)
            {
                ClientController.Instance.RegisterMessageHandler(this, matchToken,(u, i) => matchResponseFromServer(u, i));
            }
        }

        /// <summary>
        /// Leaves the queue only if the client is in the ranked queue, then drops the response
        /// handler and resets the token so reregisterMatchHandler stops.
        /// </summary>
        private void cancelMatch()
        {
            if (IsMatchmaking)
            {
                ClientController.Instance.CancelMatchQueue();
            }

            if (matchToken != 0)
            {
                ClientController.Instance.UnregisterMessageHandler(matchToken);
                matchToken = 0;
            }
        }

        /// <summary>
        /// Events for other match types are ignored. For ranked events the deck text is refreshed
        /// before the match panel gets the event.
        /// </summary>
        private void onMatchMakingDataChanged(ClientController.MatchMakingEvent matchMakingEvent, MatchType eventMatchType)
        {
            if (eventMatchType == matchType)
            {
                if (MatchPanel.GetSelectedDeckText(IsMatchmaking, out var playerName))
                {
                    MatchPanelInstance.SetSelectedDeckText(playerName);
                }
                else
                {
                    MatchPanelInstance.SetSelectedDeckText(null);
                }

                MatchPanelInstance.OnMatchMakingDataChanged(matchMakingEvent, IsMatchmaking);
            }
        }

        /// <summary>
        /// A JoinRanked response shows its status text with a Cancel button and refreshes the panel
        /// when a league was assigned. The handler is then registered again to wait for the next
        /// response. An Error response cancels the match.
        /// </summary>
        private void matchResponseFromServer(NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
        {
            switch(untypedResponse.EMessage)
            {
                case EMessage.JoinRanked:
                {
                    if (XDebug.Verify(MatchPanelInstance != null))
                    {
                        var response = untypedResponse as JoinLeague_FeCl;
                        if (XDebug.Verify(response != null))
                        {
                            if (response.Status != null)
                            {
                                MatchPanelInstance.SetMessageText(response.Status, 0.5f, false, false, "Cancel", cancelMatch, null, null);
                            }

                            if (response.League != DBID.Invalid)
                            {
                                update();
                            }
                        }
                    
                        reregisterMatchHandler();
                    }
                    break;
                }
                case EMessage.Error:
                {
                    cancelMatch();
                    break;
                }
            }
        }

        /// <summary>
        /// The panel check uses Unity's object test, so a destroyed panel is skipped. OnShow runs
        /// only when the panel goes from inactive to shown, so picking the visible tab again does
        /// not reload its data.
        /// </summary>
        private void showTab(TabData tabData, bool immediate)
        {
            if (tabData.Panel && !tabData.Panel.IsActive())
            {
                tabData.Panel.Show(immediate);

                if (tabData.OnShow != null)
                {
                    tabData.OnShow();
                }
            }
        }

        private void hideTab(TabData tabData, bool immediate)
        {
            if (tabData.Panel.IsActive())
            {
                tabData.Panel.Hide(immediate);
            }
        }

        /// <summary>
        /// currentTab is set before showTab runs, because OnShow handlers and the data loads they
        /// start check currentTab and would otherwise return early.
        /// </summary>
        private void setTab(TabData tab, bool immediate)
        {
            foreach (var ii in tabs)
            {
                if (ii == tab)
                {
                    currentTab = ii.Panel;
                    showTab(ii, immediate);
                }
                else
                {
                    hideTab(ii, immediate);
                }
            }
        }

        /// <summary>
        /// Toggles that belong to no tab are ignored.
        /// </summary>
        private void onTabClicked(XToggle toggle, bool immediate = false)
        {
            var tabData = getTabData(toggle);
            if (tabData != null)
            {
                setTab(tabData, immediate);
            }
        }

        /// <summary>
        /// Turns the time since last into a localized count, rounding up, with a minimum of 1.
        /// Examples: 400 days gives 2 years, 40 days gives 2 months, 5.2 hours gives 6 hours, 30
        /// seconds gives 1 minute. DateTime.MinValue gives the localized current key, or null when
        /// current is null.
        /// </summary>
        internal static string getAgeString(DateTime last, string current = null)
        {
            if (last == DateTime.MinValue)
            {
                return current == null ? null : Localization.Get(current);
            }

            var span = DateTime.UtcNow - last;
            if (span.TotalDays >= 365)
                return Localization.GetFormattedCount("AgeInYears", (int) XMath.Max(1, Math.Ceiling(span.TotalDays / 365)));
            if (span.TotalDays >= 30)
                return Localization.GetFormattedCount("AgeInMonths", (int) XMath.Max(1, Math.Ceiling(span.TotalDays / 30)));
            if (span.TotalDays >= 1)
                return Localization.GetFormattedCount("AgeInDays", (int) XMath.Max(1, Math.Ceiling(span.TotalDays)));
            if (span.TotalHours >= 1)
                return Localization.GetFormattedCount("AgeInHours", (int) XMath.Max(1, Math.Ceiling(span.TotalHours)));
            return Localization.GetFormattedCount("AgeInMinutes", (int) XMath.Max(1, Math.Ceiling(span.TotalMinutes)));
        }

        /// <summary>
        /// Builds the context menu for a clicked player in this order: watch (only when there is a
        /// game id), profile (always), then challenge, follow, unfollow, block and unblock. Social
        /// entries appear only for other, non-mob players and only when the client's social data
        /// exists.
        /// </summary>
        public void OnClickPlayer(PlayerEntryContext playerEntry, RectTransform clickedTransform, PointerEventData data)
        {
            if (!XDebug.Verify(playerEntry         != null &&
                              clickedTransform     != null &&
                              ContextMenu != null))
            {
                return;
            }

            var          accountId                  = playerEntry.Id;
            var          showWatchOption            = playerEntry.GameId != DBID.Invalid;
            var          showProfileOption          = true;

            var          showSocialOptions          = accountId != ClientController.Instance.AccountId && !playerEntry.IsMob && ClientController.Instance.Social != null;
            var          showChallengeOption        = showSocialOptions && ClientSocialManager.Instance.CanChallenge(accountId);
            var          showBlockOption            = showSocialOptions && !ClientController.Instance.Social.IsBlocking(accountId);
            var          showUnblockOption          = showSocialOptions && ClientController.Instance.Social.IsBlocking(accountId);
            // Follow is offered only to players who are neither blocked nor already followed.
            var          showFollowOption           = showSocialOptions && showBlockOption && !ClientController.Instance.Social.IsFollowing(accountId);
            var          showUnfollowOption         = showSocialOptions && ClientController.Instance.Social.IsFollowing(accountId);

            var menu = new List<STuple<string, Action<MatchEntryContext>, bool>>();
            if (showWatchOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Watch", e => onClickContextWatch(e, accountId), showWatchOption));
            }

            if (showProfileOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Profile", onClickContextProfile, showProfileOption));
            }

            if (showChallengeOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Challenge", ctx => 
                    ClientSocialManager.Instance.ConfirmChallenge(accountId, act => onClickContextSocialAction(ctx, act)), true));
            }
            if (showFollowOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Follow", ctx => 
                    onClickContextSocialAction(ctx, SocialAction.Follow), true));
            }
            if (showUnfollowOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unfollow", ctx => 
                    onClickContextSocialAction(ctx, SocialAction.Unfollow), true));
            }
            if (showBlockOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Block", ctx => 
                    ClientSocialManager.Instance.ConfirmBlock(accountId, () => onClickContextSocialAction(ctx, SocialAction.Block)), true));
            }
            if (showUnblockOption)
            {
                menu.Add(new STuple<string, Action<MatchEntryContext>, bool>("ContextMenu_Unblock", ctx => 
                    onClickContextSocialAction(ctx, SocialAction.Unblock), true));
            }

            ContextMenu.Show(clickedTransform.position, playerEntry, menu);
        }

        private void onClickContextWatch(MatchEntryContext entry, DBID pov)
        {
            WatchMatch(entry, pov);
        }

        /// <summary>
        /// Online and not standalone only. It registers a response handler first to get a token,
        /// then requests the replay for the entry's game. The replay is played from the pov
        /// account's view, which is the clicked player when reached from the context menu.
        /// </summary>
        internal void WatchMatch(MatchEntryContext entry, DBID pov)
        {
            if (!ClientController.Instance.IsStandAlone &&
                ClientController.Instance.IsLoggedIn)
            {
                if (XDebug.Verify(entry != null))
                {
                    var token = ClientController.Instance.RegisterMessageHandler(this,
                                  (untypedResponse, callbackContext) =>
                                  {
                                      switch (untypedResponse.EMessage)
                                      {
                                          case EMessage.Replay:
                                          {
                                              ClientController.Instance.HandleReplayMessage(untypedResponse as Replay_FeCl, pov);
                                              break;
                                          }
                                          case EMessage.Error:
                                          {
                                              var error = untypedResponse as ErrorMessage;
                                              var text  = error == null ? "Cast error" : error.Error;
                                              XDebug.LogWarning("WatchMatch() error=" + text);
                                              break;
                                          }
                                          default:
                                          {
                                              XDebug.Verify(false, "Unexpected response");
                                              break;
                                          }
                                      }
                                  });

                    ClientController.Instance.Send(new Replay_ClFe(token, entry.GameId));
                }
            }
        }

        /// <summary>
        /// Stores this panel's state in the panel stack before opening the profile, so the Ranked
        /// entry holds the current tab, selections and scroll.
        /// </summary>
        private void onClickContextProfile(MatchEntryContext entry)
        {
            var playerEntry = entry as PlayerEntryContext;
            if (XDebug.Verify(playerEntry != null))
            {
                ClientController.Instance.PanelStack.SetValue(EPanel.Ranked, GetPanelParams());
                SceneSingleton<MainMenu2>.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(playerEntry, "MatchHistoryPanel", true));
            }
        }

        /// <summary>
        /// Social actions run only when not standalone and only for player entries, using the
        /// entry's name, id and picture and the current UTC time.
        /// </summary>
        private void onClickContextSocialAction(MatchEntryContext entry, SocialAction action)
        {
            if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
            {
                return;
            }

            var playerEntry = entry as PlayerEntryContext;
        
            if (!XDebug.Verify(playerEntry != null))
            {
                return;
            }

            ClientSocialManager.Instance.PerformSocialAction(action, playerEntry.Name, playerEntry.Id, playerEntry.Pic, System.DateTime.UtcNow);
        }
    }
}
