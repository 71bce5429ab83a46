/*
 * Keeps a record of each trackable card instance, keyed by instance id and fed by InitLibrary and
 * TrackCard, and shows it as a scrollable list of slugs for one selected player. Updates only
 * raise a dirty flag when the displayed player is affected. Update rebuilds the list at most once
 * per frame, and only while the panel is shown. A rebuild groups cards by base card, reuses
 * existing slug objects by display guid, sorts them by the saved style and reorders them,
 * optionally under per-zone headers. The class also slides the panel in and out, shows hover
 * tooltips and pages the scroll view by setting its velocity.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Slide-in panel that aggregates tracked card states into slugs for the currently selected
  /// player.
  /// </summary>
  public class CardTracker : XPanel
  {
    public RectTransform SubPanel;

    public ScrollRect ScrollRect;
    public LerpToggleBase ScrollUpButtonLerpToggle;
    public LerpToggleBase ScrollDownButtonLerpToggle;
    /// <summary>
    /// Distance in content units from the top or bottom within which the matching scroll button is
    /// switched off.
    /// </summary>
    public float ScrollButtonFadeThreshold = 30f;
    /// <summary>
    /// Velocity added per page-button press, scaled by viewport height relative to 500 units in
    /// pageScrollVelocity.
    /// </summary>
    public float PageScrollVelocity = 2000f;
    /// <summary>
    /// Upper bound on the magnitude that repeated page presses can build up to.
    /// </summary>
    public float MaxPageScrollVelocity = 10000f;
    /// <summary>
    /// Multiplier applied to a new slug's local scale once, when it is instantiated.
    /// </summary>
    public float SlugScale = 1f;

    public Text Name;
    public XUIEventHandler LeftButton;
    public XUIEventHandler RightButton;

    public Text Sort;
    public XUIEventHandler SortButton;

    public Text DeckCount;

    public XButton SideButton;

    public CardTrackerCardSlug CardTrackerCardSlugPrefab;
    public CardTrackerSectionHeader SectionHeaderPrefab;
    /// <summary>
    /// Live slugs for the displayed player; each rebuild replaces this list with a new one and uses
    /// the old list as a reuse pool.
    /// </summary>
    List<CardTrackerCardSlug> slugs = new List<CardTrackerCardSlug>();
    /// <summary>
    /// One header per real zone, created once and stored in TrackedZone order so headers[(int)zone]
    /// finds the right one.
    /// </summary>
    List<CardTrackerSectionHeader> headers = new List<CardTrackerSectionHeader>();

    /// <summary>
    /// Stays -1 until Start reads the front player, so no update can match it and raise slugsDirty
    /// before then.
    /// </summary>
    int currentPlayerIndex = -1;
    /// <summary>
    /// Raised whenever a change touches the displayed player, and consumed by Update.
    /// </summary>
    bool slugsDirty;

    public RectTransform Content
    {
      get { return ScrollRect.content; }
    }

    /// <summary>
    /// Every tracked card instance by IID; entries are only removed when a generated card is
    /// banished.
    /// </summary>
    Dictionary<IID, CardStatus> data = new Dictionary<IID, CardStatus>();

    /// <summary>
    /// Mutable state of one card instance as last reported.
    /// </summary>
    class CardStatus
    {
      public IID Iid;
      GUID _CardGuid;
      public GUID CardGuid
      {
        get { return _CardGuid; }
        // Setting the guid also recomputes BaseCardGuid, which keeps grouping by base card in
        // step; the constructor goes through this setter too.
        set
        {
          _CardGuid = value;
          BaseCardGuid = MTSingleton<CardDatabase>.Instance.GetBaseCard(value);
        }
      }

      public GUID BaseCardGuid { get; private set; }
      
      public int Owner;
      public int Controller;
      public BurnState BurnState;
      public CardFlags Flags;
      public TrackedZone Zone;

      public CardStatus(IID iid, GUID cardguid, int owner, int controller, BurnState burnState, CardFlags flags, TrackedZone zone)
      {
        Iid = iid;
        CardGuid = cardguid;
        Owner = owner;
        Controller = controller;
        BurnState = burnState;
        Flags = flags;
        Zone = zone;
      }
    }

    /// <summary>
    /// Last is a count sentinel, not a selectable style; onClickSort wraps before reaching it.
    /// </summary>
    enum SortingStyle
    {
      Default,
      Cost,
      Alpha,
      Last
    }

    SortingStyle sort;
    bool zones;

    /// <summary>
    /// Registers a player's starting library with owner and controller both playerIndex. Revealed
    /// is passed as 0, so visibility comes from the library rule in shouldTrackCard.
    /// </summary>
    public void InitLibrary(int playerIndex, List<SLibCard> library, List<CardCount> deck)
    {
      foreach (var lcard in library)
      {
        // An untrackable library card is skipped; the cards after it are still registered.
        if (!shouldTrackCard(playerIndex, lcard.iid, lcard.Guid, 0, TrackedZone.Library)) { continue; }

        CardStatus card;
        // Verify asserts the iid is new; a duplicate iid keeps its existing record unchanged.
        if (XDebug.Verify(!data.TryGetValue(lcard.iid, out card)))
        {
            card = new CardStatus(lcard.iid, lcard.Guid, playerIndex, playerIndex, lcard.BurnState, lcard.Flags, TrackedZone.Library);
            data.Add(lcard.iid, card);
        }
      }
      slugsDirty |= (currentPlayerIndex == playerIndex);
    }

    /// <summary>
    /// Updates or creates the record for one card; zone NoChange keeps the stored zone.
    /// </summary>
    public void TrackCard(int ownerIndex, int controllerIndex, IID iid, GUID cardGuid, BurnState burnState, CardFlags flags, uint revealed, TrackedZone zone = TrackedZone.NoChange)
    {
      if (!shouldTrackCard(controllerIndex, iid, cardGuid, revealed, zone))
      {
        return;
      }

      CardStatus card;
      // If unknown card slips in, create information for it filled out with what we know
      if (!data.TryGetValue(iid, out card))
      {
        // An unknown card with no zone has nowhere to be placed, so it is dropped.
        if (zone == TrackedZone.NoChange) { return; }

        // A generated card first seen as banished is never recorded.
        if (zone == TrackedZone.Banished && (flags & CardFlags.Generated) != 0) { return; }

        card = new CardStatus(iid, cardGuid, ownerIndex, controllerIndex, burnState, flags, zone);
        data.Add(iid, card);
        slugsDirty |= (currentPlayerIndex == ownerIndex || currentPlayerIndex == controllerIndex);
        return;
      }

      // A known generated card that is banished is removed outright rather than moved to the
      // Banished zone, dirtying if its old owner or controller was displayed.
      if (zone == TrackedZone.Banished && (flags & CardFlags.Generated) != 0)
      {
        slugsDirty |= (currentPlayerIndex == card.Owner || currentPlayerIndex == card.Controller);
        data.Remove(iid);
        return;
      }

      bool dirtied = false;
      if (card.CardGuid != cardGuid)
      {
        card.CardGuid = cardGuid;
        dirtied = true;
      }
      if (card.Owner != ownerIndex)
      {
        slugsDirty |= (currentPlayerIndex == card.Owner);
        card.Owner = ownerIndex;
        dirtied = true;
      }
      if (card.Controller != controllerIndex)
      {
        slugsDirty |= (currentPlayerIndex == card.Controller);
        card.Controller = controllerIndex;
        dirtied = true;
      }
      if (card.BurnState != burnState)
      {
        card.BurnState = burnState;
        dirtied = true;
      }
      if (card.Flags != flags)
      {
        card.Flags = flags;
        dirtied = true;
      }
      if (zone != TrackedZone.NoChange && card.Zone != zone)
      {
        card.Zone = zone;
        dirtied = true;
      }

      // Dirty only if some field changed and the new owner or controller is the displayed player.
      slugsDirty |= dirtied && (currentPlayerIndex == ownerIndex || currentPlayerIndex == controllerIndex);
    }

    /// <summary>
    /// Rejects invalid ids, cards with no data and types at or past CardTypeVisible.Last, then
    /// requires the revealed bitmask to include the local player.
    /// </summary>
    static bool shouldTrackCard(int controllerIndex, IID iid, GUID cardGuid, uint revealed, TrackedZone zone)
    {
      if (iid == IID.Invalid || cardGuid == GUID.Invalid) { return false; }

      CardData card = MTSingleton<CardDatabase>.Instance.GetCardData(cardGuid);
      if (card == null || card.type >= CardTypeVisible.Last) { return false; }

      // Library cards get their controller's bit, and in four-player games the ally's bit, added
      // unless the active special event's deck style turns this off. Example: controllerIndex 2
      // sets bit 0b100.
      if (zone == TrackedZone.Library)
      {
        bool hide = true;
        if (SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.GameSetup != null && SceneSingleton<GameController>.Instance.GameSetup.SpecialEvent != GUID.Invalid)
        {
          GameSetup setup = SceneSingleton<GameController>.Instance.GameSetup;
          var specialEvent = WorldDatabase.SpecialEventsDatabase.GetByGuid(setup.SpecialEvent, setup.MatchType);
          if (specialEvent != null)
          {
            switch (specialEvent.DeckStyle)
            {
              case DeckStyle.WinterHoliday2019:
                hide = false;
                break;
            }
          }
        }

        if (hide)
        {
          revealed |= 1u << controllerIndex;
          if (SceneSingleton<GameController>.IsInstantiated && SceneSingleton<GameController>.Instance.IsFourPlayer)
          {
            int alliedPlayerIndex = SceneSingleton<GameController>.Instance.GetAlliedPlayerIndex(controllerIndex);
            revealed |= 1u << alliedPlayerIndex;
          }
        }
      }

      // Visibility is decided by Player.IsRevealedToLocalPlayer on the combined mask.
      if (!Player.IsRevealedToLocalPlayer(revealed))
      {
        return false;
      }
      return true;
    }

    bool trackerShown;
    public bool IsOpen
    {
      get { return trackerShown; }
    }

    public void ToggleShow()
    {
      ShowTracker(!trackerShown);
    }

    /// <summary>
    /// Does nothing if already in the requested state. The shown position is offset left by the
    /// panel's own width. SubPanel is activated before the slide so it is visible while moving. A
    /// rebuild is forced when opening.
    /// </summary>
    public void ShowTracker(bool value)
    {
      if (trackerShown == value){return;}

      Vector2 shownPos = new Vector2(-RectTransform.rect.width, 0f);
      Vector2 hiddenPos = Vector2.zero;
      trackerShown = value;
      if (trackerShown)
      {
        if (XDebug.Verify(SubPanel != null)) { SubPanel.gameObject.SetActive(true); }
        MoveTo(shownPos, hiddenPos, 0.3f);
        slugsDirty = true;
      }
      else
      {
        MoveTo(hiddenPos, shownPos, 0.3f);
      }

      if ( XDebug.Verify(SideButton != null) )
      {
        // Flips the side button image horizontally: positive x scale while shown, negative while
        // hidden, keeping its magnitude.
        SideButton.image.transform.localScale = new Vector3(Mathf.Abs(SideButton.image.transform.localScale.x) * (trackerShown ? 1 : -1), SideButton.image.transform.localScale.y, SideButton.image.transform.localScale.z);
      }
    }

    public override void OnMoveBegin()
    {
      base.OnMoveBegin();

      // The transition sound is optional; with none set, the move stays silent.
      Moona.MSound sound = GlobalSingleton<AudioData>.Instance.UiPanelTransitionMinor;
      if (sound == null) { return; }
      sound.Play2D();
    }

    public override void OnMoveEnd()
    {
      base.OnMoveEnd();
      // Deactivates only after a hide slide ends; if the panel was reopened meanwhile,
      // trackerShown is true and SubPanel stays active.
      if (!trackerShown)
      {
        if (XDebug.Verify(SubPanel != null)) { SubPanel.gameObject.SetActive(false); }
      }
    }

    /// <summary>
    /// Picks the front player, wires the buttons, loads the saved sort settings, matches SubPanel's
    /// active state to trackerShown and requests a first rebuild.
    /// </summary>
    protected override void Start()
    {
      base.Start();

      if (GameController.IsGameValid)
      {
        currentPlayerIndex = SceneSingleton<GameController>.Instance.FrontPlayerIdx;
      }

      if (XDebug.Verify(LeftButton != null))
      {
        LeftButton.OnClick = onClickNameLeft;
      }

      if (XDebug.Verify(RightButton != null))
      {
        RightButton.OnClick = onClickNameRight;
      }

      sort = PlayerPrefsSortOrder;
      zones = PlayerPrefsSortZones;

      if (XDebug.Verify(SortButton != null))
      {
        SortButton.OnClick = onClickSort;
      }

      // Unity panel only instantiates the scroll rect's viewport, not the full scroll rect, so 
      // we have to search the scroll rect for its children.
      if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
      {
        var upbutton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
        var downbutton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();

        if (XDebug.Verify(upbutton != null && downbutton != null))
        {
          // Clearing listeners first means each scroll button runs exactly one page handler,
          // whatever was assigned before.
          upbutton.onClick.RemoveAllListeners();
          upbutton.onClick.AddListener(() => pageUp());
          downbutton.onClick.RemoveAllListeners();
          downbutton.onClick.AddListener(() => pageDown());
        }
      }

      if (XDebug.Verify(SubPanel != null))
      {
        SubPanel.gameObject.SetActive(trackerShown);
      }

      slugsDirty = true;
    }

    /// <summary>
    /// Moves forward with wraparound, for example index 3 of 4 players goes to 0. Old slugs are
    /// destroyed so none are reused for the new player.
    /// </summary>
    void onClickNameRight()
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SceneSingleton<GameController>.Instance.Players.Count <= 0) { return; }

      currentPlayerIndex = (currentPlayerIndex + 1) % SceneSingleton<GameController>.Instance.Players.Count;
      clearSlugs();
      slugsDirty = true;
    }

    void onClickNameLeft()
    {
      if (!SceneSingleton<GameController>.IsInstantiated || SceneSingleton<GameController>.Instance.Players.Count <= 0) { return; }

      // Adding Count before subtracting keeps the operand non-negative for %, so index 0 of 4
      // players goes to 3.
      currentPlayerIndex = (currentPlayerIndex + SceneSingleton<GameController>.Instance.Players.Count - 1) % SceneSingleton<GameController>.Instance.Players.Count;
      clearSlugs();
      slugsDirty = true;
    }

    /// <summary>
    /// Cycles Default, Cost, Alpha, then back to Default while toggling zone grouping, giving six
    /// combinations. Both are saved immediately.
    /// </summary>
    void onClickSort()
    {
      if (sort + 1 >= SortingStyle.Last)
      {
        sort = SortingStyle.Default;
        zones = !zones;
      }
      else
      {
        sort = sort + 1;
      }

      PlayerPrefsSortOrder = sort;
      PlayerPrefsSortZones = zones;

      slugsDirty = true;
    }

    /// <summary>
    /// Clears the flag before rebuilding. While hidden, changes build up in the flag and are
    /// applied once the panel opens.
    /// </summary>
    public void Update()
    {
      if (trackerShown && slugsDirty)
      {
        slugsDirty = false;
        updateSlugs();
      }

      // debug method for opening library
      if (Input.GetKeyDown(KeyCode.F2))
      {
        ToggleShow();
      }
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();
      CardTooltipController.Hide(this);
    }

    /// <summary>
    /// Always hides this tracker's tooltip first, then optionally shows one for the slug, delayed
    /// or immediately.
    /// </summary>
    void ShowCardTooltip(CardTrackerCardSlug slug, bool show, bool delay = true, bool lerp = true)
    {
      CardTooltipController.Hide(this, lerp);
      if (show && slug != null)
      {
        if (delay)
        {
          CardTooltipController.ShowDelayed(this, CardTooltipTarget, slug.CardData, currentPlayerIndex);
        }
        else
        {
          CardTooltipController.Show(this, CardTooltipTarget, slug.CardData, currentPlayerIndex);
        }
      }
    }

    public Transform CardTooltipTarget;

    /// <summary>
    /// Hides the tooltip when there is no valid slug, card or player; otherwise retargets the
    /// existing tooltip to the slug's card.
    /// </summary>
    void setTooltipCard(CardTrackerCardSlug slug)
    {
      if (slug == null || slug.CardData == null || currentPlayerIndex < 0)
      {
        ShowCardTooltip(null, false);
      }
      else
      {
        CardTooltipController.UpdateCard(this, CardTooltipTarget, slug.CardData, currentPlayerIndex);
      }
    }

    void showCardTooltip(CardTrackerCardSlug slug, bool delay)
    {
      if ( XDebug.Verify(slug != null) )
      {
        setTooltipCard(slug);
      }
      ShowCardTooltip(slug, true, delay);
    }

    void hideCardTooltip(CardTrackerCardSlug slug)
    {
      ShowCardTooltip(null, false);
    }

    public void OnPointerEnter(CardTrackerCardSlug slug)
    {
      showCardTooltip(slug, true);
    }

    /// <summary>
    /// The tooltip stays up while the tracker zoom modal state is active.
    /// </summary>
    public void OnPointerExit(CardTrackerCardSlug slug)
    {
      if ( !ModalStates.Instance.IsActive(ModalState.CardTrackerZoom) )
      {
        hideCardTooltip(slug);
      }
    }

    public void OnPointerClick(CardTrackerCardSlug slug)
    {
    }

    /// <summary>
    /// Destroys every live slug and empties the list, so the next rebuild has no pool and creates
    /// all slugs fresh.
    /// </summary>
    void clearSlugs()
    {
      foreach (CardTrackerCardSlug slug in slugs)
      {
        CardTrackerCardSlug _slug = slug;
        GameObjectUtil.SafeDestroy(ref _slug);
      }

      slugs.Clear();
    }

    /// <summary>
    /// The deck count comes from the player's library size in the game controller, not from the
    /// tracked records.
    /// </summary>
    void updateHeader()
    {
      var player = GameController.GetPlayer(currentPlayerIndex);
      if (XDebug.Verify(player != null))
      {
        if (XDebug.Verify(Name != null))
        {
          Name.text = player.Name;
        }

        if (XDebug.Verify(DeckCount != null && player.Library != null))
        {
          DeckCount.text = player.Library.Count.ToString();
        }
      }

      if (XDebug.Verify(Sort != null))
      {
        switch (sort)
        {
          case SortingStyle.Default: Sort.text = Localization.Get(zones ? "DeckTrackerSort_Zf" : "DeckTrackerSort_F1"); break;
          case SortingStyle.Cost: Sort.text = Localization.Get(zones ? "DeckTrackerSort_Z1" : "DeckTrackerSort_1"); break;
          case SortingStyle.Alpha: Sort.text = Localization.Get(zones ? "DeckTrackerSort_Za" : "DeckTrackerSort_A"); break;
        }
      }
    }
    
    void updateSlugs()
    {
      updateHeader();

      if (zones) { updateSlugsZoned(); }
      else { updateSlugsUnzoned(); }
    }

    /// <summary>
    /// Headers must be added in TrackedZone order because later code looks them up by (int)zone.
    /// </summary>
    void initHeaders()
    {
      if (headers.Count == 0)
      {
        initHeader(TrackedZone.Library, "DeckTrackerZone_Library");
        initHeader(TrackedZone.Hand, "DeckTrackerZone_Hand");
        initHeader(TrackedZone.InPlay, "DeckTrackerZone_InPlay");
        initHeader(TrackedZone.Graveyard, "DeckTrackerZone_Graveyard");
        initHeader(TrackedZone.Stolen, "DeckTrackerZone_Stolen");
        initHeader(TrackedZone.Banished, "DeckTrackerZone_Banished");
      }
    }

    void initHeader(TrackedZone zone, string key)
    {
      var header = Instantiate(SectionHeaderPrefab, Content);
      header.Init(zone, key);
      headers.Add(header);
    }

    /// <summary>
    /// Running totals for one base card within one zone.
    /// </summary>
    struct CardInZone
    {
      public GUID displayCardGuid;
      public uint burnedCount;
      public uint totalCount;

      public CardInZone(GUID displayCardGuid, uint burnedCount, uint totalCount)
      {
        this.displayCardGuid = displayCardGuid;
        this.burnedCount = burnedCount;
        this.totalCount = totalCount;
      }
    }

    /// <summary>
    /// Groups the displayed player's cards in one zone by base card. Stolen is derived rather than
    /// stored: cards they own that a non-ally controls. Other zones need a matching zone and the
    /// displayed player as controller, or an ally controller for InPlay.
    /// </summary>
    Dictionary<GUID, CardInZone> getCardsInZone(TrackedZone zone)
    {
      var ret = new Dictionary<GUID, CardInZone>();

      SGame sgame = GameController.Instance.SGame;

      foreach (var kv in data)
      {
        var card = kv.Value;

        if (zone == TrackedZone.Stolen)
        {
          if (card.Owner != currentPlayerIndex || card.Controller == currentPlayerIndex) { continue; }
          if (sgame.GetRelation(card.Controller, currentPlayerIndex) == Relation.Ally) { continue; }
        }
        else
        {
          if (card.Zone != zone) { continue; }
          if (card.Controller != currentPlayerIndex && (zone != TrackedZone.InPlay || sgame.GetRelation(card.Controller, currentPlayerIndex) != Relation.Ally)) { continue; }
        }

        CardInZone other;
        if (ret.TryGetValue(card.BaseCardGuid, out other))
        {
          var displayCardGuid = other.displayCardGuid;
          // When a vanity variant is met, it becomes the card shown for the whole group.
          if (MTSingleton<CardDatabase>.Instance.GetCardData(card.CardGuid).IsVanity)
          {
            displayCardGuid = card.CardGuid;
          }

          // Example: two copies of one base card, one of them burned, give burnedCount 1 and
          // totalCount 2.
          ret[card.BaseCardGuid] = new CardInZone(displayCardGuid, other.burnedCount + (uint)((card.BurnState == BurnState.Burned) ? 1 : 0), other.totalCount + 1);
        }
        else
        {
          ret.Add(card.BaseCardGuid, new CardInZone(card.CardGuid, (uint)((card.BurnState == BurnState.Burned) ? 1 : 0), 1));
        }
      }
      return ret;
    }

    /// <summary>
    /// The old slugs become a pool. getOrCreateSlug takes matches out of it, and whatever is left
    /// afterwards is destroyed. Each zone's section is built and sorted, then headers and sections
    /// are ordered by sibling index.
    /// </summary>
    void updateSlugsZoned()
    {
      initHeaders();

      var prevSlugs = slugs;
      slugs = new List<CardTrackerCardSlug>();

      // NoChange doubles as the count of real zones, since it comes after all of them.
      var sections = new List<CardTrackerCardSlug>[(int)TrackedZone.NoChange];
      // create our sections
      for (TrackedZone zone = TrackedZone.Library; zone < TrackedZone.NoChange; ++zone)
      {
        var section = new List<CardTrackerCardSlug>();
        foreach (var kv in getCardsInZone(zone))
        {
          if (XDebug.Verify(kv.Value.totalCount != 0))
          {
            var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(kv.Value.displayCardGuid);
            if (XDebug.Verify(cardData != null))
            {
              var slug = getOrCreateSlug(prevSlugs, slugs, kv.Value.displayCardGuid);
              // In zoned mode the total count is passed in the deck-count position as well.
              slug.UpdateData(cardData, false, kv.Value.totalCount, kv.Value.burnedCount, kv.Value.totalCount);
              section.Add(slug);
            }
          }
        }

        sections[(int)zone] = section;
        sortSlugs(section);
      }

      destroyStore(prevSlugs);

      // order things into place
      int siblingIndex = 0;
      // Orders each non-empty zone as its header followed by its slugs. Example: Library 3, Hand
      // 0, InPlay 2 gives Library header 0, slugs 1 to 3, Hand header hidden, InPlay header 4,
      // slugs 5 and 6.
      for (TrackedZone zone = TrackedZone.Library; zone < TrackedZone.NoChange; ++zone)
      {
        var header = headers[(int)zone];
        var section = sections[(int)zone];
        if (section.Count == 0)
        {
          header.SetGameObjectActive(false);
          continue;
        }
        header.SetGameObjectActive(true);
        header.transform.SetSiblingIndex(siblingIndex++);
        siblingIndex = setSiblingIndeces(section, siblingIndex);
      }
    }

    /// <summary>
    /// Totals for one base card across all zones in the ungrouped view.
    /// </summary>
    struct CardUnzoned
    {
      public GUID displayCardGuid;
      public uint deckCount;
      public uint burnedCount;
      public uint totalCount;

      public  CardUnzoned(GUID displayCardGuid, uint deckCount, uint burnedCount, uint totalCount)
      {
        this.displayCardGuid = displayCardGuid;
        this.deckCount = deckCount;
        this.burnedCount = burnedCount;
        this.totalCount = totalCount;
      }
    }

    /// <summary>
    /// Counts only non-generated cards owned by the displayed player. deckCount counts copies still
    /// in their own library under their own control, and burned counts only those. Example: three
    /// copies, two in library with one burned: deck 2, burned 1, total 3.
    /// </summary>
    Dictionary<GUID, CardUnzoned> getCardsUnzoned()
    {
      var ret = new Dictionary<GUID, CardUnzoned>();

      SGame sgame = GameController.Instance.SGame;

      foreach (var kv in data)
      {
        var card = kv.Value;

        if (card.Owner != currentPlayerIndex) { continue; }
        if ((card.Flags & CardFlags.Generated) != 0) { continue; }

        uint deckCount = (card.Controller == currentPlayerIndex && card.Zone == TrackedZone.Library) ? 1u : 0u;
        uint burnedCount = (deckCount != 0 && card.BurnState == BurnState.Burned) ? 1u : 0u;

        CardUnzoned other;
        if (ret.TryGetValue(card.BaseCardGuid, out other))
        {
          var displayCardGuid = other.displayCardGuid;
          if (MTSingleton<CardDatabase>.Instance.GetCardData(card.CardGuid).IsVanity)
          {
            displayCardGuid = card.CardGuid;
          }

          ret[card.BaseCardGuid] = new CardUnzoned(displayCardGuid, other.deckCount + deckCount, other.burnedCount + burnedCount, other.totalCount + 1);
        }
        else
        {
          ret.Add(card.BaseCardGuid, new CardUnzoned(card.CardGuid, deckCount, burnedCount, 1));
        }
      }
      return ret;
    }

    /// <summary>
    /// Hides every header, reuses slugs from the pool as in zoned mode, then sorts and orders one
    /// flat list. The flag passed to UpdateData is true when no copies remain in the library.
    /// </summary>
    void updateSlugsUnzoned()
    {
      foreach(var header in headers)
      {
        header.SetGameObjectActive(false);
      }

      var prevSlugs = slugs;
      slugs = new List<CardTrackerCardSlug>();

      foreach (var kv in getCardsUnzoned())
      {
        if (XDebug.Verify(kv.Value.totalCount != 0))
        {
          var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(kv.Value.displayCardGuid);
          if (XDebug.Verify(cardData != null))
          {
            var slug = getOrCreateSlug(prevSlugs, slugs, kv.Value.displayCardGuid);
            slug.UpdateData(cardData, kv.Value.deckCount == 0, kv.Value.deckCount, kv.Value.burnedCount, kv.Value.totalCount);
          }
        }
      }

      destroyStore(prevSlugs);

      sortSlugs(slugs);
      setSiblingIndeces(slugs, 0);
    }

    /// <summary>
    /// Cost ties and Alpha both compare the slug's displayed name text ordinally, so UpdateData
    /// must run before sorting.
    /// </summary>
    void sortSlugs(List<CardTrackerCardSlug> sluglist)
    {
      switch (sort)
      {
        case SortingStyle.Default:
          sluglist.Sort((a, b) => CardData.Sort(a.CardData, b.CardData));
          break;

        case SortingStyle.Cost:
          sluglist.Sort((a, b) => 
          {
            int ac = a.CardData.ClearCost, bc = b.CardData.ClearCost; 
            return (ac != bc) ? ((ac < bc) ? -1 : 1) : string.CompareOrdinal(a.Name.text, b.Name.text);
          });
          break;

        case SortingStyle.Alpha:
          sluglist.Sort((a, b) => string.CompareOrdinal(a.Name.text, b.Name.text));
          break;
      }
    }

    /// <summary>
    /// Returns the next free sibling index. If the list would run past Content's child count,
    /// Verify fails and nothing is reordered.
    /// </summary>
    int setSiblingIndeces(List<CardTrackerCardSlug> sluglist, int index)
    {
      if ( !XDebug.Verify(index + sluglist.Count <= Content.childCount) ) { return index; }

      for (int i = 0; i < sluglist.Count; ++i, ++index)
      {
        sluglist[i].transform.SetSiblingIndex(index);
      }
      return index;
    }

    /// <summary>
    /// Matches pool slugs by their current card guid against the display guid, moving a hit from
    /// store to slugs. Otherwise it instantiates a new slug under Content. The slugs parameter
    /// receives the fresh list.
    /// </summary>
    CardTrackerCardSlug getOrCreateSlug(List<CardTrackerCardSlug> store, List<CardTrackerCardSlug> slugs, GUID cardguid)
    {
      var index = store.FindIndex(ii => ii.CardData.guid == cardguid);
      if (index == -1)
      {
        CardTrackerCardSlug slug = Instantiate(CardTrackerCardSlugPrefab, Content);
        slug.Init(this);
        slug.transform.localScale *= SlugScale;
        slugs.Add(slug);
        return slug;
      }

      CardTrackerCardSlug ret = store[index];
      store.RemoveAt(index);

      slugs.Add(ret);
      return ret;
    }

    void destroyStore(List<CardTrackerCardSlug> store)
    {
      foreach(var slug in store)
      {
        Destroy(slug.gameObject);
      }
      store.Clear();
    }

    public void OnScroll(Vector2 delta)
    {
      updateScrollButtonVisibility();
    }

    /// <summary>
    /// Skipped while card zoom is active. Example: content 1000, viewport 400, threshold 30: up is
    /// on above y 30, down is on below y 570.
    /// </summary>
    void updateScrollButtonVisibility()
    {
      if ( !ModalStates.Instance.IsActive(ModalState.CardZoom) )
      {
        if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
        {
          ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
          ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold;
        }
      }
    }

    void setScrollRectVelocity(float velocity)
    {
      if (XDebug.Verify(ScrollRect != null))
      {
        ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, .001f, .999f);
        ScrollRect.velocity = new Vector2(0f, velocity);
      }
    }

    /// <summary>
    /// Example: viewport height 250 with the default 2000 gives 1000.
    /// </summary>
    float pageScrollVelocity
    {
      get { return PageScrollVelocity * ScrollRect.viewport.rect.height / 500.0f; }
    }

    /// <summary>
    /// Discards any downward-scrolling velocity, then adds one page more upward, so presses stack
    /// up to -MaxPageScrollVelocity. Example: -500 becomes -2500.
    /// </summary>
    void pageUp()
    {
      float velocity = XMath.Clamp(XMath.Min(0f, ScrollRect.velocity.y) - pageScrollVelocity, -MaxPageScrollVelocity, 0f);
      setScrollRectVelocity(velocity);
    }

    /// <summary>
    /// Mirror of pageUp: keeps positive velocity, adds one page and caps it at
    /// MaxPageScrollVelocity.
    /// </summary>
    void pageDown()
    {
      float velocity = XMath.Clamp(XMath.Max(0f, ScrollRect.velocity.y) + pageScrollVelocity, 0f, MaxPageScrollVelocity);
      setScrollRectVelocity(velocity);
    }

    /// <summary>
    /// The stored integer is clamped into Default through Alpha, so an out-of-range saved value
    /// falls back to the nearest valid style.
    /// </summary>
    SortingStyle PlayerPrefsSortOrder
    {
      get { return (SortingStyle)XMath.Clamp(PlayerPrefs.GetInt("DeckTrackerSort", (int)SortingStyle.Default), (int)SortingStyle.Default, (int)(SortingStyle.Last - 1)); }
      set { PlayerPrefs.SetInt("DeckTrackerSort", (int)value); }
    }

    bool PlayerPrefsSortZones
    {
      // Defaults to zone grouping when nothing is saved.
      get { return PlayerPrefs.GetInt("DeckTrackerZoned", 1) != 0; }
      set { PlayerPrefs.SetInt("DeckTrackerZoned", value ? 1 : 0); }
    }

    /// <summary>
    /// Values index the headers and sections and drive the Library to NoChange loops, so NoChange
    /// must stay last; Stolen is computed, never stored on a card by this class.
    /// </summary>
    public enum TrackedZone
    {
      Library,
      Hand,
      InPlay,
      Graveyard,
      Stolen,
      Banished,

      NoChange
    }
  }
}
