/*
 * Runs a tabbed community window that lists the players the user follows, the user's followers and
 * blocked players, plus a guild tab that is disabled and has empty handlers. Show creates or
 * reuses the static Instance, and on creation initialize registers the tabs and defers scroll
 * hookup and setup by one frame. Turning a tab toggle on calls setTab, which shows that panel and
 * runs its OnShow. OnShow pulls filtered, sorted data from ClientController.Instance.Social and
 * lays out only the rows near the viewport, reusing pooled entries. Scrolling and filter edits
 * re-run that layout, clicking a player opens a context menu of social actions, and Hide fades out
 * through CanvasGroupLerpToggle before raising Closed.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


namespace BrisaTec.Ccg
{
  public class CommunityPanel : XPanel
  {
    /// <summary>
    /// Vertical distance between rows: content height is count * EntrySpacing and row ii sits at y
    /// = -ii * EntrySpacing, so with 10 rows at 34 the content is 340 tall and row 3 sits at -102.
    /// </summary>
    public float EntrySpacing = 34f;

    /// <summary>
    /// Drives the show and hide fade. IsActive needs it to be on, Show turns it on, and Hide turns
    /// it off or snaps it to 0.
    /// </summary>
    public LerpToggleBase CanvasGroupLerpToggle = null;

    /// <summary>
    /// The parent container of the toggle panel buttons.
    /// </summary>
    public RectTransform TabContainer = null;

    /// <summary>
    /// Each tab toggle is paired in initialize with the panel and scroll rect of the same name, and
    /// that pairing order sets the tab indices 0 to 3 stored in CommunityPanelParams.
    /// </summary>
    public XToggle FollowingButton = null;
    public XToggle FollowersButton = null;
    public XToggle BlockingButton = null;
    public XToggle GuildButton = null;

    public XPanel FollowingPanel = null;
    public XPanel FollowersPanel = null;
    public XPanel BlockingPanel = null;
    public XPanel GuildPanel = null;

    public ScrollRect FollowingScroll = null;
    public ScrollRect FollowersScroll = null;
    public ScrollRect BlockingScroll = null;
    public ScrollRect GuildScroll = null;

    /// <summary>
    /// Each filter field re-runs its own tab's data update on every edit, wired in Awake. The guild
    /// tab has no filter field.
    /// </summary>
    public ProxyInputField FollowingFilterInputField = null;
    public ProxyInputField FollowersFilterInputField = null;
    public ProxyInputField BlockingFilterInputField = null;

    public ProxyButton FollowingFindPlayerButton = null;
    public ProxyButton BlockingFindPlayerButton = null;

    /// <summary>
    /// The find-player dialog is created on the overlay canvas. Entry prefabs are created under the
    /// scroll content by onScroll when the pool is too small.
    /// </summary>
    public FindPlayerDialog FindPlayerDialogPrefab = null;
    public CommunityFriendEntry FriendEntryPrefab = null;
    public CommunityRelationEntry RelationEntryPrefab = null;

    public Sprite FavoriteOff = null;
    public Sprite FavoriteOn = null;

    public SocialContextMenu ContextMenu = null;

    /// <summary>
    /// Assigned only by Show when it creates a new panel from the prefab.
    /// </summary>
    public static CommunityPanel Instance = null;

    public static bool IsInstantiated => Instance != null;

    /// <summary>
    /// Raised at once when Hide is called on an active panel, before the fade starts.
    /// </summary>
    public event EventHandler Closing;

    /// <summary>
    /// Raised once per Hide, when the fade-out lerp reports completion with IsOn false.
    /// </summary>
    public event EventHandler Closed;

    /// <summary>
    /// Snapshots the state that setup can restore later: the current tab index, that tab's
    /// normalized vertical scroll, and the profile details params if that panel is open and active.
    /// onClickContextProfile and setup's deferred call store the result under EPanel.Community
    /// before opening the profile panel.
    /// </summary>
    public CommunityPanelParams GetPanelParams()
    {
      float scrollPos = 0;
      // Returns null when no tab is current, because every registered tab has a non-null panel.
      // scrollPos then stays 0 and tabIndex falls back to 0.
      var tabData = getTabData(currentTab);
      if (tabData != null && tabData.Scroll != null)
      {
        scrollPos = tabData.Scroll.verticalNormalizedPosition;
      }

      ShowPlayerProfileParams profilePanelParams = null;
      if (PlayerProfileDetailsPanel.IsInstantiated && PlayerProfileDetailsPanel.Instance.IsActive())
      {
        profilePanelParams = PlayerProfileDetailsPanel.Instance.GetPanelParams();
      }

      return new CommunityPanelParams(tabIndex, scrollPos, profilePanelParams);
    }

    /// <summary>
    /// Lowercased filter strings, or empty when the field is empty. They are read fresh by each
    /// getData call.
    /// </summary>
    private string FollowingFilterText => getFilterText(FollowingFilterInputField);
    private string FollowersFilterText => getFilterText(FollowersFilterInputField);
    private string BlockingFilterText => getFilterText(BlockingFilterInputField);

    /// <summary>
    /// The handlers ignore the text argument; each update re-reads the field through getFilterText.
    /// The toggle group must be found here, before initialize, because addTab puts each tab toggle
    /// into it.
    /// </summary>
    protected override void Awake()
    {
      ProxyInputField.VerifySetValueChangedHandler(FollowingFilterInputField, (filterText) => updateFollowingData());
      ProxyInputField.VerifySetValueChangedHandler(FollowersFilterInputField, (filterText) => updateFollowersData());
      ProxyInputField.VerifySetValueChangedHandler(BlockingFilterInputField, (filterText) => updateBlockingData());

      if (XDebug.Verify(TabContainer != null))
      {
        tabsToggleGroup = TabContainer.GetComponentInParent<ToggleGroup>();
      }
    }

    /// <summary>
    /// On first use it instantiates the prefab under parent, stores the params for setup and fades
    /// in. Later calls reuse the existing panel: they only replace panelParams, reactivate it and
    /// turn the fade on. initialize, and so tab registration and listener hookup, runs only on the
    /// creating path. The creating path returns null if the prefab is missing.
    /// </summary>
    public static CommunityPanel Show(CommunityPanel prefab, Transform parent, CommunityPanelParams panelParams)
    {
      if (!Instance.ExistsInScene())
      {
        if (!XDebug.Verify(prefab != null))
        {
          return null;
        }

        Instance = Instantiate(prefab, parent, false);
        // Stored before initialize so that setup, which runs a frame later from
        // delayedInitializeScrollRect, can read and then clear it.
        Instance.panelParams = panelParams;
        Instance.SetActive(true);

        // Runs after activation. Registering the first tab turns its toggle on, which already
        // routes through setTab.
        Instance.initialize();
        if(XDebug.Verify(Instance.CanvasGroupLerpToggle != null))
        {
          Instance.CanvasGroupLerpToggle.IsOn = true;
        }
        return Instance;
      }
      else
      {
        Instance.panelParams = panelParams;
        Instance.SetActive(true);
        Instance.CanvasGroupLerpToggle.IsOn = true;
        return Instance;
      }
    }

    protected override void Start()
    {
      base.Start();
    }

    public override void Hide(bool immediate = false)
    {
      // Clears this panel's find-player modal state whether or not the panel is active.
      ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

      if (IsActive())
      {
        Closing?.Invoke(this, EventArgs.Empty);

        if (!immediate)
        {
          CanvasGroupLerpToggle.IsOn = false;
        }
        else
        {
          CanvasGroupLerpToggle.SnapTo(0);
        }

        // The handler removes itself on the first completion that has IsOn false, so Closed fires
        // once for this Hide. Completions with IsOn true, such as a Show that interrupts the fade,
        // are ignored.
        EventHandler<LerpCompleteArgs> closedHandler = null;

        closedHandler = (object sender, LerpCompleteArgs args) =>
        {
          if (!args.IsOn)
          {
            CanvasGroupLerpToggle.OnLerpComplete -= closedHandler;
            closedHandler = null;
            Closed?.Invoke(this, EventArgs.Empty);
          }
        };

        CanvasGroupLerpToggle.AddOnCompleteHandlerAndCallIfComplete(closedHandler);
      }
      else if (immediate && !CanvasGroupLerpToggle.IsLerpComplete)
      {
        // The panel already counts as inactive here (object inactive or toggle off) but a fade may
        // still be running. An immediate hide snaps it shut without raising Closing again.
        CanvasGroupLerpToggle.SnapTo(0);
      }
    }

    /// <summary>
    /// Registers the tabs in fixed order (Following 0, Followers 1, Blocked 2, Guild 3). It then
    /// disables the guild toggle, wires the two find-player buttons, and schedules scroll hookup
    /// plus setup for the next frame through the delayedInitialize field.
    /// </summary>
    private void initialize()
    {
      addTab("Social_Following", FollowingButton, FollowingPanel, FollowingScroll, onShowFollowingPanel, updateFollowingData);
      addTab("Social_Followers", FollowersButton, FollowersPanel, FollowersScroll, onShowFollowersPanel, updateFollowersData);
      addTab("Social_Blocked", BlockingButton, BlockingPanel, BlockingScroll, onShowBlockingPanel, updateBlockingData);
      addTab("Social_Guild", GuildButton, GuildPanel, GuildScroll, onShowGuildPanel, updateGuildData);

      // The guild tab stays registered, so the indices of the tabs after it would be unaffected,
      // but the user cannot select it.
      GuildButton.interactable = false;

      ProxyButton.VerifySetButtonClickHandler(FollowingFindPlayerButton, onClickFindPlayerFollow);
      ProxyButton.VerifySetButtonClickHandler(BlockingFindPlayerButton, onClickFindPlayerBlock);

      // setup runs from this deferred call, so the restored tab and its first data pull happen one
      // frame after creation. updateData bails out while the viewport height is still 0 or less.
      this.SafeDoNextFrame(ref delayedInitialize, delayedInitializeScrollRect);
    }

    /// <summary>
    /// Applies the saved params once. For example, a saved Tab of 7 with 4 tabs clamps to 3, and -1
    /// clamps to 0. With no params it selects the first tab only if no tab is current yet.
    /// </summary>
    private void setup()
    {
      if (panelParams != null)
      {
        int tabIndex = XMath.Clamp(panelParams != null ? panelParams.Tab : 0, 0, tabs.Count - 1);
        tabs[tabIndex].Button.isOn = true;
        // This is a pending restore value. The next updateData that passes its guards applies it
        // and resets it to -1.
        currentScroll = panelParams.ScrollPos;

        if (panelParams.PlayerProfilePanelParams != null)
        {
          // Captured into a local because panelParams is set to null below, before the deferred
          // lambda runs.
          var capturePlayerProfilePanelParams = panelParams.PlayerProfilePanelParams;

          DoNextFrame(() =>
          {
            // Records this panel's current state under EPanel.Community before the profile panel
            // is reopened on top.
            ClientController.Instance.PanelStack.SetValue(EPanel.Community, GetPanelParams());
            MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, capturePlayerProfilePanelParams);
          });
        }

        // Cleared so the same params are never applied twice.
        panelParams = null;
      }
      else
      {
        if (XDebug.Verify(tabs.Count > 0) && currentTab == null)
        {
          tabs[0].Button.isOn = true;
        }
      }
    }

    private void SetActive(bool active)
    {
      gameObject.SetActive(active);
    }

    /// <summary>
    /// A panel that is fading out already has IsOn false, so it reports inactive even while still
    /// visible.
    /// </summary>
    public override bool IsActive()
    {
      if (!gameObject.activeSelf)
      {
        return false;
      }
      else if (!CanvasGroupLerpToggle.IsOn)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Per-row callback for the follow dialog. The row's button is enabled only when CanFollow
    /// holds. The blocking message takes priority over already-following, so a blocked player who
    /// is also followed shows SocialError_Blocking. The callback returns true for every player.
    /// </summary>
    bool findPlayerSelectFollow(NameIdPair player, out bool interactable, out string statusText)
    {
      interactable = CanFollow(player.AccountId);

      if (ClientController.Instance.Social.IsBlocking(player.AccountId))
      {
        statusText = Localization.Get("SocialError_Blocking");
      }
      else if (ClientController.Instance.Social.IsFollowing(player.AccountId))
      {
        statusText = Localization.Get("SocialError_AlreadyFollowing");
      }
      else
      {
        statusText = string.Empty;
      }
      return true;
    }

    /// <summary>
    /// Builds the follow dialog once on the overlay canvas and reuses it, so Init runs only on
    /// first creation. It then shows the dialog and registers a modal state whose callback hides
    /// it.
    /// </summary>
    private void onClickFindPlayerFollow()
    {
      ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

      if (XDebug.Verify(IsInstantiated)
     && XDebug.Verify(OverlayCamera.IsInstantiated)
     && XDebug.Verify(OverlayCamera.Instance.Canvas != null))
      {
        if (findPlayerDialogFollow == null)
        {
          var canvasTransform = OverlayCamera.Instance.Canvas.transform;
          findPlayerDialogFollow = Instantiate(FindPlayerDialogPrefab, canvasTransform, false);
          findPlayerDialogFollow.Init(Localization.Get("FindPlayerDialog_Title"), Localization.Get("ContextMenu_Follow"), onFindPlayerSelectFollow, new List<FindPlayerDialog.FindPlayerSource>()
          {
            FindPlayerDialog.FindPlayerSource.All,
            FindPlayerDialog.FindPlayerSource.Online
          }, findPlayerSelectFollow);
        }
        findPlayerDialogFollow.Show();
        ModalStates.Instance.Set(ModalState.FindPlayerDialog,
          this,
          () =>
          {
            findPlayerDialogFollow.Hide();
          });
      }
    }

    /// <summary>
    /// Follows straight from the dialog without a confirmation step, unlike Block from the context
    /// menu, which goes through ConfirmBlock.
    /// </summary>
    void onFindPlayerSelectFollow(NameIdPair nameId)
    {
      ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
      onClickContextSocialAction(nameId.AccountId, SocialAction.Follow);
    }

    /// <summary>
    /// The block dialog's row callback enables the button only when CanBlock holds and shows
    /// SocialError_AlreadyBlocking for players already blocked.
    /// </summary>
    bool findPlayerSelectBlock(NameIdPair player, out bool interactable, out string statusText)
    {
      interactable = CanBlock(player.AccountId);

      if (ClientController.Instance.Social.IsBlocking(player.AccountId))
      {
        statusText = Localization.Get("SocialError_AlreadyBlocking");
      }
      else
      {
        statusText = string.Empty;
      }
      return true;
    }

    /// <summary>
    /// Same lazy-create-and-reuse flow as the follow dialog, with its own instance and the Block
    /// action label.
    /// </summary>
    private void onClickFindPlayerBlock()
    {
      ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);

      if (XDebug.Verify(IsInstantiated)
     && XDebug.Verify(OverlayCamera.IsInstantiated)
     && XDebug.Verify(OverlayCamera.Instance.Canvas != null))
      {
        if (findPlayerDialogBlock == null)
        {
          var canvasTransform = OverlayCamera.Instance.Canvas.transform;
          findPlayerDialogBlock = Instantiate(FindPlayerDialogPrefab, canvasTransform, false);
          findPlayerDialogBlock.Init(Localization.Get("FindPlayerDialog_Title"), Localization.Get("ContextMenu_Block"), onFindPlayerSelectBlock, new List<FindPlayerDialog.FindPlayerSource>()
          {
            FindPlayerDialog.FindPlayerSource.All,
            FindPlayerDialog.FindPlayerSource.Online
          }, findPlayerSelectBlock);
        }
        findPlayerDialogBlock.Show();
        ModalStates.Instance.Set(ModalState.FindPlayerDialog,
          this,
          () =>
          {
            findPlayerDialogBlock.Hide();
          });
      }
    }

    /// <summary>
    /// Blocks straight from the dialog, with no ConfirmBlock step.
    /// </summary>
    void onFindPlayerSelectBlock(NameIdPair nameId)
    {
      ModalStates.Instance.Clear(ModalState.FindPlayerDialog, this);
      onClickContextSocialAction(nameId.AccountId, SocialAction.Block);
    }

    /// <summary>
    /// Only the Following tab passes canFav true and uses friend entries. Followers and Blocked use
    /// relation entries.
    /// </summary>
    private void onShowFollowingPanel()
    {
      onShowPanel(FollowingPanel, FollowingScroll, true, FriendEntryPrefab, followingData, followingEntries, getFollowingData, setFriendEntry);
    }

    private void onShowFollowersPanel()
    {
      onShowPanel(FollowersPanel, FollowersScroll, false, RelationEntryPrefab, followersData, followersEntries, getFollowersData, setRelationEntry);
    }

    private void onShowBlockingPanel()
    {
      onShowPanel(BlockingPanel, BlockingScroll, false, RelationEntryPrefab, blockingData, blockingEntries, getBlockingData, setRelationEntry);
    }

    private void onShowGuildPanel()
    {
    }

    /// <summary>
    /// Pure forwarder: showing a tab and refreshing it take the same path through updateData.
    /// </summary>
    private void onShowPanel<T, U>(XPanel panel, ScrollRect scrollRect, bool canFav, T entryPrefab, List<U> data, List<T> entriesCache, Action<List<U>> getData, Action<T, U, int, bool> setData) where T : MonoBehaviour
    {
      updateData(panel, scrollRect, canFav, entryPrefab, data, entriesCache, getData, setData);
    }

    /// <summary>
    /// Refills the tab's data list in place and resizes the scroll content to fit it. It then
    /// applies any pending scroll restore and lays out the visible rows. It returns early when an
    /// argument is null, when the viewport has no height yet, or when this panel is not the current
    /// tab, so refreshes of hidden tabs are skipped.
    /// </summary>
    private void updateData<T, U>(XPanel panel, ScrollRect scrollRect, bool canFav, T entryPrefab, List<U> data, List<T> entriesCache, Action<List<U>> getData, Action<T, U, int, bool> setData) where T : MonoBehaviour
    {
      if (!XDebug.Verify(panel != null && scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
      {
        return;
      }

      if (scrollRect.viewport.rect.height <= 0f)
      {
        return;
      }

      if (currentTab != panel)
      {
        return;
      }

      getData(data);

      scrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, data.Count * EntrySpacing);

      // currentScroll starts at 1, the top in normalized ScrollRect terms. It is then set to -1 so
      // later refreshes, such as typing in a filter, keep the user's scroll position.
      if (currentScroll >= 0f)
      {
        scrollRect.verticalNormalizedPosition = currentScroll;
        currentScroll = -1;
      }

      onScroll(panel, scrollRect, entryPrefab, data, entriesCache, setData, canFav, Vector2.zero);
    }

    private void updateFollowingData()
    {
      onShowPanel(FollowingPanel, FollowingScroll, true, FriendEntryPrefab, followingData, followingEntries, getFollowingData, setFriendEntry);
    }

    private void updateFollowersData()
    {
      onShowPanel(FollowersPanel, FollowersScroll, false, RelationEntryPrefab, followersData, followersEntries, getFollowersData, setRelationEntry);
    }

    private void updateBlockingData()
    {
      onShowPanel(BlockingPanel, BlockingScroll, false, RelationEntryPrefab, blockingData, blockingEntries, getBlockingData, setRelationEntry);
    }

    private void updateGuildData()
    {
    }

    /// <summary>
    /// Refreshes only the current tab. It fails verification if no tab has been shown yet, and does
    /// nothing for the guild tab's empty handler.
    /// </summary>
    public void UpdateData()
    {
      var tab = getTabData(currentTab);
      if (!XDebug.Verify(tab != null))
      {
        return;
      }

      if (tab.UpdateData != null)
      {
        tab.UpdateData();
      }
    }

    /// <summary>
    /// Uses ToLowerInvariant so the lowering does not depend on the user's culture. A null field
    /// fails verification and yields an empty filter.
    /// </summary>
    private string getFilterText(ProxyInputField proxyInputField)
    {
      if (XDebug.Verify(proxyInputField != null) && !string.IsNullOrEmpty(proxyInputField.Text))
      {
        return proxyInputField.Text.ToLowerInvariant();
      }

      return string.Empty;
    }

    /// <summary>
    /// The filter text is read once and captured, so every name in one fill is tested against the
    /// same text. Without a social client the list is cleared, leaving an empty tab.
    /// </summary>
    private void getFollowingData(List<ClientSocialFriend> data)
    {
      if (ClientController.Instance.Social != null)
      {
        var filter = FollowingFilterText;
        ClientController.Instance.Social.GetFollowingData(data,
          filterResult: (string name) =>
          {
            return ClientSocial.DefaultNameFilter(name, filter);
          },
          sortResult: ClientSocial.DefaultSortFriend);
      }
      else
      {
        data.Clear();
      }
    }

    private void getFollowersData(List<ClientSocialFriend> data)
    {
      if (ClientController.Instance.Social != null)
      {
        var filter = FollowersFilterText;
        ClientController.Instance.Social.GetFollowersData(data,
          filterResult: (string name) =>
          {
            return ClientSocial.DefaultNameFilter(name, filter);
          },
          sortResult: ClientSocial.DefaultSortFriend);
      }
      else
      {
        data.Clear();
      }
    }

    private void getBlockingData(List<ClientSocialRelation> data)
    {
      if (ClientController.Instance.Social != null)
      {
        var filter = BlockingFilterText;
        ClientController.Instance.Social.GetBlockingData(data,
          filterResult: (string name) =>
          {
            return ClientSocial.DefaultNameFilter(name, filter);
          },
          sortResult: ClientSocial.DefaultSortRelation);
      }
      else
      {
        data.Clear();
      }
    }

    /// <summary>
    /// Virtualized layout that ignores value and reads scroll state directly. Rows run from one
    /// before the first visible row to two past the last. For example, at spacing 34, y0 = 100, a
    /// viewport of 300 and 50 rows, y1 is 400, start = max(0, 2-1) = 1 and end = min(49, 11+2) =
    /// 13. Pool slot jj shows row start + jj. With empty data, end is -1 and every pooled entry is
    /// hidden.
    /// </summary>
    private void onScroll<T, U>(XPanel panel, ScrollRect scrollRect, T entryPrefab, List<U> data, List<T> entriesCache, Action<T, U, int, bool> setData, bool canFav, Vector2 value) where T : MonoBehaviour
    {
      if (!XDebug.Verify(panel != null && scrollRect != null && entryPrefab != null && data != null && entriesCache != null && setData != null))
      {
        return;
      }

      if (scrollRect.viewport.rect.height <= 0f)
      {
        return;
      }

      if (currentTab != panel)
      {
        return;
      }

      var numCacheEntries = data.Count;
      var y0 = scrollRect.content.anchoredPosition.y;
      var y1 = y0 + scrollRect.viewport.rect.height;
      var start = XMath.Max(0, (int)(y0 / EntrySpacing) - 1);
      var end = XMath.Min(numCacheEntries - 1, (int)(y1 / EntrySpacing) + 2);

      int ii;
      int jj = 0;
      // Reuses pooled entries first, in slot order.
      for (ii = start; ii <= end && jj < entriesCache.Count; ++ii, ++jj)
      {
        T entry = entriesCache[jj];
        setData(entry, data[ii], ii, canFav);
      }

      // Creates entries only for rows the pool could not cover. The pool never shrinks.
      for (; ii <= end; ++ii, ++jj)
      {
        T entry = Instantiate(entryPrefab, scrollRect.content);
        setData(entry, data[ii], ii, canFav);
        entriesCache.Add(entry);
      }

      // Hides the pool entries left over from a previous, larger layout instead of destroying
      // them.
      for (; jj < entriesCache.Count; ++jj)
      {
        entriesCache[jj].gameObject.SetActive(false);
      }
    }

    private void onFollowingScroll(Vector2 value)
    {
      onScroll(FollowingPanel, FollowingScroll, FriendEntryPrefab, followingData, followingEntries, setFriendEntry, true, value);
    }

    private void onFollowersScroll(Vector2 value)
    {
      onScroll(FollowersPanel, FollowersScroll, RelationEntryPrefab, followersData, followersEntries, setRelationEntry, false, value);
    }

    private void onBlockingScroll(Vector2 value)
    {
      onScroll(BlockingPanel, BlockingScroll, RelationEntryPrefab, blockingData, blockingEntries, setRelationEntry, false, value);
    }

    /// <summary>
    /// Reactivates the pooled entry, since onScroll may have hidden it, then places it at its row
    /// offset.
    /// </summary>
    private void setFriendEntry(CommunityFriendEntry entry, ClientSocialFriend data, int ii, bool showFav)
    {
      entry.gameObject.SetActive(true);
      entry.SetData(data, showFav);
      setAnchoredPosition(entry.transform, -ii * EntrySpacing);
    }

    /// <summary>
    /// The showFav flag is part of the shared delegate shape but is not passed to relation entries.
    /// </summary>
    private void setRelationEntry(CommunityRelationEntry entry, ClientSocialRelation data, int ii, bool showFav)
    {
      entry.gameObject.SetActive(true);
      entry.SetData(data);
      setAnchoredPosition(entry.transform, -ii * EntrySpacing);
    }

    /// <summary>
    /// Keeps x at 0, so every row is aligned on the same vertical line.
    /// </summary>
    private static void setAnchoredPosition(Transform transform, float y)
    {
      var rectTransform = transform.GetComponent<RectTransform>();
      if (XDebug.Verify(rectTransform != null))
      {
        rectTransform.anchoredPosition = new Vector2(0.0f, y);
      }
    }

    /// <summary>
    /// Hooks scrolling only after the one-frame delay, then applies the saved or default tab.
    /// </summary>
    private void delayedInitializeScrollRect()
    {
      delayedInitializeScrollRect(FollowingScroll, onFollowingScroll);
      delayedInitializeScrollRect(FollowersScroll, onFollowersScroll);
      delayedInitializeScrollRect(BlockingScroll, onBlockingScroll);

      setup();
    }

    private void delayedInitializeScrollRect(ScrollRect scrollRect, UnityEngine.Events.UnityAction<Vector2> onScroll)
    {
      if (XDebug.Verify(scrollRect != null))
      {
        InputNormalizer.Normalize(scrollRect, 1.0f);
        // Removes earlier runtime listeners so repeated setup cannot stack duplicate scroll
        // handlers. Persistent listeners set in the editor are not affected by RemoveAllListeners.
        scrollRect.onValueChanged.RemoveAllListeners();
        scrollRect.onValueChanged.AddListener(onScroll);
      }
    }

    /// <summary>
    /// Binds one tab's toggle, panel and scroll rect to its callbacks. showTab runs OnShow, and the
    /// public UpdateData runs UpdateData.
    /// </summary>
    class TabData
    {
      public XToggle Button = null;
      public XPanel Panel = null;
      public ScrollRect Scroll = null;
      public Action OnShow = null;
      public Action UpdateData = null;
    }

    List<TabData> tabs = new List<TabData>();

    /// <summary>
    /// Returns null for a panel that is not a registered tab, including null.
    /// </summary>
    TabData getTabData(XPanel panel)
    {
      return tabs.Find((ii) => ii.Panel == panel);
    }

    /// <summary>
    /// Index of the current tab in registration order, or 0 when no tab is current.
    /// </summary>
    private int tabIndex
    {
      get
      {
        var tabIndex = tabs.FindIndex((ii) => ii.Panel == currentTab);
        return tabIndex >= 0 ? tabIndex : 0;
      }
    }

    /// <summary>
    /// Skips the tab entirely if the button or panel is missing, which shifts the index of every
    /// later tab. The listener reacts only to a toggle turning on; setTab then hides every other
    /// tab.
    /// </summary>
    private void addTab(string label, XToggle button, XPanel panel, ScrollRect scroll, Action onShow = null, Action updateData = null)
    {
      if (XDebug.Verify(button != null && panel != null))
      {
        var labelText = button.gameObject.GetComponentInChildrenCreateProxies<TMPro.TextMeshProUGUI>();
        if (XDebug.Verify(labelText != null))
        {
          labelText.text = Localization.Get(label);
        }

        var tabData = new TabData();
        tabData.Button = button;
        tabData.Panel = panel;
        tabData.Scroll = scroll;
        tabData.OnShow = onShow;
        tabData.UpdateData = updateData;
        tabs.Add(tabData);
        button.onValueChanged.AddListener(value =>
        {
          if (value)
          {
            setTab(tabData, false);
          }
        });
        // Hides the panel immediately so that no tab starts visible until its toggle selects it.
        panel.Hide(true);

        // Add tab to tabs toggle group, so only one tab can be selected at a time.
        if (XDebug.Verify(tabsToggleGroup != null))
        {
          var toggle = button.GetComponent<Toggle>();
          if (XDebug.Verify(toggle != null))
          {
            toggle.group = tabsToggleGroup;
          }
        }

        // Only the first registered tab starts on. Its listener is already attached, so it fires
        // setTab as it turns on.
        button.isOn = tabs.Count == 1;
      }
    }

    /// <summary>
    /// The data pull in OnShow runs only when the panel goes from inactive to active. Re-selecting
    /// a visible tab does not refresh it.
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
    /// currentTab is set before showTab because OnShow's updateData returns early unless the panel
    /// is current.
    /// </summary>
    private void setTab(TabData tab, bool immediate)
    {
      // Switch to a different tab.
      foreach (var tabData in tabs)
      {
        if (tabData == tab)
        {
          currentTab = tabData.Panel;
          showTab(tabData, immediate);
        }
        else
        {
          hideTab(tabData, immediate);
        }
      }
    }

    public bool IsMob(DBID accountId)
    {
      return accountId.IsMob;
    }
    /// <summary>
    /// The shared gate for every action: the account is not the user's own, not a mob, and a social
    /// client exists. Because &amp;&amp; stops early, the predicates below call Social only when it
    /// is non-null.
    /// </summary>
    public bool CanSocialize(DBID accountId)
    {
      return (accountId != ClientController.Instance.AccountId)
             && !IsMob(accountId)
             && (ClientController.Instance.Social != null);
    }
    public bool CanBlock(DBID accountId)
    {
      return CanSocialize(accountId)
             && !ClientController.Instance.Social.IsBlocking(accountId);
    }
    public bool CanUnblock(DBID accountId)
    {
      return CanSocialize(accountId)
             && ClientController.Instance.Social.IsBlocking(accountId);
    }
    /// <summary>
    /// A blocked player cannot be followed. Such a player gets Unblock but neither Follow nor
    /// Block.
    /// </summary>
    public bool CanFollow(DBID accountId)
    {
      return CanSocialize(accountId)
             && !ClientController.Instance.Social.IsBlocking(accountId)
             && !ClientController.Instance.Social.IsFollowing(accountId);
    }

    public bool CanUnfollow(DBID accountId)
    {
      return CanSocialize(accountId)
             && ClientController.Instance.Social.IsFollowing(accountId);
    }

    /// <summary>
    /// Builds the menu entries in a fixed order: Profile, Watch, Accept, Decline, Challenge or
    /// Cancel, Follow, Unfollow, Block, Unblock. Challenge is offered only when no accept or
    /// decline is pending, and Cancel only when Challenge was not added. Every action except
    /// Profile requires CanSocialize.
    /// </summary>
    public void OnClickPlayer(DBID accountId, string name, RectTransform clickedTransform, UnityEngine.EventSystems.PointerEventData data)
    {
      if (!XDebug.Verify(accountId != DBID.Invalid && clickedTransform != null && ContextMenu != null))
      {
        return;
      }

      var viewProfileAction = new Action<DBID>(onClickContextProfile);

      bool addViewProfileAction = true;
      var isSocialized = CanSocialize(accountId);

      bool addWatchAction = isSocialized && ClientSocialManager.Instance.CanWatch(accountId);
      var watchAction = new Action<DBID>(onClickContextWatch);

      var addAcceptChallengeAction = isSocialized && ClientSocialManager.Instance.CanAcceptChallenge(accountId);
      var acceptChallengeAction = new Action<DBID>(onClickAcceptChallenge);

      var addDeclineChallengeAction = isSocialized && ClientSocialManager.Instance.CanDeclineChallenge(accountId);
      var declineChallengeAction = new Action<DBID>(onClickDeclineChallenge);

      var addChallengeAction = isSocialized && !addAcceptChallengeAction && !addDeclineChallengeAction && ClientSocialManager.Instance.CanChallenge(accountId);

      var addCancelChallengeAction = isSocialized && ClientSocialManager.Instance.CanCancelChallenge(accountId);
      var cancelChallengeAction = new Action<DBID>(onClickCancelChallenge);

      var addBlockAction = CanBlock(accountId);
      var blockAction = new Action<DBID>((DBID acctid) => ClientSocialManager.Instance.ConfirmBlock(acctid, () => onClickContextSocialAction(acctid, SocialAction.Block)));

      var addUnblockAction = CanUnblock(accountId);
      var unblockAction = new Action<DBID>((DBID acctid) => onClickContextSocialAction(acctid, SocialAction.Unblock));

      var addFollowAction = CanFollow(accountId);
      var followAction = new Action<DBID>((DBID acctid) => onClickContextSocialAction(acctid, SocialAction.Follow));

      var addUnfollowAction = CanUnfollow(accountId);
      var unfollowAction = new Action<DBID>((DBID acctid) => onClickContextSocialAction(acctid, SocialAction.Unfollow));

      var actionDescriptions = new List<STuple<string, Action<DBID>, bool>>();
      actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Profile", viewProfileAction, addViewProfileAction));
      if (addWatchAction)
      {
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Watch", watchAction, true));
      }
      if (addAcceptChallengeAction)
      {
        // The label depends on whether the pending request is an invite. If the challenge info
        // cannot be read, the entry is left out.
        if (XDebug.Verify(ClientSocialManager.Instance.TryGetChallengeInfo(accountId, out MatchType type, out bool isInvite, out bool inGroup)))
        {
          actionDescriptions.Add(new STuple<string, Action<DBID>, bool>(isInvite ? "ContextMenu_AcceptInvite" : "ContextMenu_AcceptChallenge", acceptChallengeAction, true));
        }
      }
      if (addDeclineChallengeAction)
      {
        if (XDebug.Verify(ClientSocialManager.Instance.TryGetChallengeInfo(accountId, out MatchType type, out bool isInvite, out bool inGroup)))
        {
          actionDescriptions.Add(new STuple<string, Action<DBID>, bool>(isInvite ? "ContextMenu_DeclineInvite" : "ContextMenu_DeclineChallenge", declineChallengeAction, true));
        }
      }
      if (addChallengeAction)
      {
        // ConfirmChallenge supplies the SocialAction to perform once the user confirms.
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Challenge", (acctid) => ClientSocialManager.Instance.ConfirmChallenge(acctid, (act) => onClickContextSocialAction(acctid, act)), true));
      }
      else if (addCancelChallengeAction)
      {
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_CancelChallenge", cancelChallengeAction, true));
      }
      if (addFollowAction)
      {
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Follow", followAction, true));
      }
      if (addUnfollowAction)
      {
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Unfollow", unfollowAction, true));
      }
      if (addBlockAction)
      {
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Block", blockAction, true));
      }
      if (addUnblockAction)
      {
        actionDescriptions.Add(new STuple<string, Action<DBID>, bool>("ContextMenu_Unblock", unblockAction, true));
      }

      // Converts the clicked rect's local center to world space to anchor the menu.
      ContextMenu.Show(clickedTransform.TransformPoint(clickedTransform.rect.center), accountId, actionDescriptions);
    }

    /// <summary>
    /// Does nothing if the social manager is absent. Otherwise it saves this panel's state and
    /// opens the player's profile details panel.
    /// </summary>
    private void onClickContextProfile(DBID accountId)
    {
      if (!ClientSocialManager.IsInstantiated)
      {
        return;
      }

      var entryContext = ClientSocialManager.Instance.GetPlayerEntryContext(accountId);

      if (XDebug.Verify(entryContext != null))
      {
        ClientController.Instance.PanelStack.SetValue(EPanel.Community, GetPanelParams());
        MainMenu2.Instance.ShowPanel(EPanel.PlayerProfileDetails, false, new ShowPlayerProfileParams(entryContext, "MatchHistoryPanel", true));
      }
    }

    private void onClickContextWatch(DBID dbid)
    {
      ClientSocialManager.Instance.WatchMatch(dbid);
    }

    private void onClickAcceptChallenge(DBID dbid)
    {
      ClientSocialManager.Instance.AcceptChallenge(dbid);
    }

    private void onClickDeclineChallenge(DBID dbid)
    {
      ClientSocialManager.Instance.DeclineChallenge(dbid);
    }

    /// <summary>
    /// Runs only outside standalone mode and only while the current challenge includes this
    /// account. It passes the challenge's group id with MatchType.None.
    /// </summary>
    private void onClickCancelChallenge(DBID accountId)
    {
      if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
      {
        return;
      }

      var social = ClientController.Instance.Social;

      if (!XDebug.Verify(social.CurrentChallenge != null))
      {
        return;
      }

      if (!XDebug.Verify(social.CurrentChallenge.ContainsOther(accountId)))
      {
        return;
      }

      ClientSocialManager.Instance.Lookup(accountId, out var name, out var uid, out var lastSeenSecs);
      var groupId = social.CurrentChallenge.MatchGroupId;
      ClientSocialManager.Instance.PerformSocialAction(SocialAction.CancelChallenge, name, accountId, uid, DateTime.UtcNow, MatchType.None, groupId);
    }

    /// <summary>
    /// Shared path for follow, unfollow, block, unblock and confirmed challenges. It looks up the
    /// player's name and uid and stamps the action with the current UTC time.
    /// </summary>
    private void onClickContextSocialAction(DBID accountId, SocialAction action)
    {
      if (!XDebug.Verify(!ClientController.Instance.IsStandAlone))
      {
        return;
      }

      ClientSocialManager.Instance.Lookup(accountId, out var name, out var uid, out var lastSeenSecs);
      ClientSocialManager.Instance.PerformSocialAction(action, name, accountId, uid, DateTime.UtcNow);
    }

    /// <summary>
    /// Each tab keeps its own data list, refilled in place, and its own entry pool, reused across
    /// layouts.
    /// </summary>
    private List<ClientSocialFriend> followingData = new List<ClientSocialFriend>();
    private List<CommunityFriendEntry> followingEntries = new List<CommunityFriendEntry>();

    private List<ClientSocialFriend> followersData = new List<ClientSocialFriend>();
    private List<CommunityRelationEntry> followersEntries = new List<CommunityRelationEntry>();

    private List<ClientSocialRelation> blockingData = new List<ClientSocialRelation>();
    private List<CommunityRelationEntry> blockingEntries = new List<CommunityRelationEntry>();

    /// <summary>
    /// A value of -1 means no scroll position is waiting to be applied.
    /// </summary>
    private float currentScroll = 1f;
    /// <summary>
    /// Null until the first tab is shown. updateData and onScroll compare against it to skip work
    /// for tabs that are not current.
    /// </summary>
    private XPanel currentTab = null;
    private ToggleGroup tabsToggleGroup = null;

    private Coroutine delayedInitialize;

    private CommunityPanelParams panelParams;

    /// <summary>
    /// Created on first use and kept for the life of the panel.
    /// </summary>
    private FindPlayerDialog findPlayerDialogFollow = null;
    private FindPlayerDialog findPlayerDialogBlock = null;
  }
}
