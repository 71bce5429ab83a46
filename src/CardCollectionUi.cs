/*
 * Shows the player's card collection as a scrollable vertical grid built on CardScrollUi, and
 * turns keyboard, mouse, gamepad and pointer input into selection, scrolling and zooming.
 * ShowCardCollection stores a clone of a collection in a static field and loads the scene. In the
 * new scene, Awake keeps the instance only in CardCollection mode, and Start either uses that
 * clone or fetches one from ClientController before onCollectionLoaded enables input and runs the
 * first asynchronous filter. Filter results come back through UpdateCardCount, which refreshes the
 * count text, the filter counts, the no-match text and the auto-unmake button. Zooming goes
 * through the CardZoom modal state, which must stay in step with the zoomedCard field.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Moona;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  /// <summary>
  /// Acts as its own card container (Start assigns container = this), so the grid cards call back
  /// into the pointer and drag handlers below.
  /// </summary>
  public class CardCollectionUi : CardScrollUi, IEditorCardContainer, IBeginDragHandler, IEventSystemHandler, IEndDragHandler
  {
    public Transform zoomTarget;
    public CardFilters filters;
    public Text cardCount;
    public ParticleSystem newCardVfx;
    public TypogenicText NoMatchText;
    public Button ScrollUpButton;
    public Button ScrollDownButton;
    public LerpToggleBase ScrollUpButtonLerpToggle;
    public LerpToggleBase ScrollDownButtonLerpToggle;
    /// <summary>
    /// Distance in content units used by updateScrollButtonVisibility to decide when each scroll
    /// button turns off near an end of the content.
    /// </summary>
    public float ScrollButtonFadeThreshold = 30;
    public CardInfoPanel CardInfoPanel;
    public CraftingPanel CraftingPanel;
    public MObject HoverSound;
    public ProxyButton AutoUnmakeButton;
    public AutoUnmakePanel AutoUnmakePanel;

    /// <summary>
    /// Static so ShowCardCollection can hand data across the scene load to the new instance; it
    /// holds the Clone() result, not the caller's object, and OnDestroy resets it to null.
    /// </summary>
    private static ICardCollection s_collection;
    /// <summary>
    /// Set only in Awake when the scene mode is CardCollection, and cleared in OnDestroy.
    /// </summary>
    private static CardCollectionUi instance;

    private CardFilterResult cardFilterResult;
    private Canvas canvas;
    private CanvasGroup canvasGroup;
    private BaseEditorCard zoomedCard;
    /// <summary>
    /// Together with lastClickTime, records the previous left click so OnPointerClick can detect a
    /// double click on the same card.
    /// </summary>
    private BaseEditorCard lastClickCard;
    /// <summary>
    /// Card that was selected when Return went down; the zoom toggle fires on key-up only if the
    /// selection is still that card, and ToggleFilter clears it.
    /// </summary>
    private BaseEditorCard pendingKeyboardZoomCard;
    /// <summary>
    /// Set by arrow, page and stick selection and cleared by mouse movement; while set, pointer
    /// enter and exit leave the selection alone.
    /// </summary>
    private bool keyboardActivated;
    private bool dragging;
    private bool touchDrag;
    private float lastClickTime;
    /// <summary>
    /// These four fields are per-axis accumulators for handleJoystickDirection, where 0 means the
    /// axis is released.
    /// </summary>
    private float controllerDpadX;
    private float controllerDpadY;
    private float controllerLeftStickX;
    private float controllerLeftStickY;
    /// <summary>
    /// Last trigger value that fired an action; stays nonzero until the axis returns to exactly 0,
    /// so one pull gives one action.
    /// </summary>
    private float controllerLRTrigger;

    private const int downloadBufferSize = 4096; 

    public static bool IsInstantiated
    {
      get { return instance != null; }
    }

    public static CardCollectionUi Instance
    {
      get { return instance; }
    }

    public bool KeyboardActive
    {
      // Currently, it is only true when keyboard controls were last used.
      get { return keyboardActivated; }
    }

    public override bool IsDragging
    {
      get { return dragging; }
    }

    public bool IsTouchDrag
    {
      get { return touchDrag; }
    }

    public bool Interactable
    {
      // False while the app is unfocused or the canvas group is disabled, which Start does until
      // the collection arrives; Update then skips all input.
      get { return Application.isFocused && canvasGroup.interactable; }
    }

	public bool IsDraggingCard
	{
		get { return false; }
	}

    public ParticleSystem NewCardVfx { get { return newCardVfx; } }
    public BaseEditorCard SelectedCard { get { return selectedCard; } }

	  public ICardCollection Cards
	  {
		  get { return s_collection; }
	  }

    public override bool HasPendingFilterOperation
    {
      get { return base.HasPendingFilterOperation || (filters != null && filters.HasPendingFilterOperation); }
    }

    /// <summary>
    /// Does nothing if collection is null. The mode is set before the scene loads because Awake in
    /// the new scene reads it to decide whether this component stays active.
    /// </summary>
    public static void ShowCardCollection(ICardCollection collection)
    {
      if (XDebug.Verify(collection != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 95))
      {
        s_collection = collection.Clone();
              Util.GlobalSingleton<CollectionSceneParameters>.Instance.Mode = CollectionSceneParameters.CollectionMode.CardCollection;
        Util.GlobalSingleton<ClientController>.Instance.LoadScene("CardCollection");
      }
    }

  	/// <summary>
  	/// In any other mode the component deactivates itself and leaves instance untouched.
  	/// </summary>
  	private void Awake()
    {
      if (Util.GlobalSingleton<CollectionSceneParameters>.Instance.Mode != CollectionSceneParameters.CollectionMode.CardCollection)
      {
        gameObject.SetActive(false);
      }
      else
      {
        instance = this;
      }
    }
    
    /// <summary>
    /// The canvas group starts non-interactable and the auto-unmake button disabled;
    /// onCollectionLoaded enables them once data exists.
    /// </summary>
    private void Start()
    {
      ClientController.ApplicationInitialize();
      canvas = GetComponentInParent<Canvas>();
      canvasGroup = GetComponentInParent<CanvasGroup>();

      container = this;
      canvasGroup.interactable = false;
      keyboardActivated = false;

      // Base class setup
      Init(this, RectTransform.Axis.Vertical);

      TopBar.Init("Title_Collection", true, NavButtonType.Back, OnBackButtonPressed, EscapeKeyHandler);

      if (NoMatchText != null)
        NoMatchText.Text = "";

      if (XDebug.Verify(ScrollUpButton != null && ScrollDownButton != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 132))
      {
        // Removing listeners first leaves paging as the only click handler on each scroll button.
        ScrollUpButton.onClick.RemoveAllListeners();
        ScrollUpButton.onClick.AddListener(() => pagePrev());

        ScrollDownButton.onClick.RemoveAllListeners();
        ScrollDownButton.onClick.AddListener(() => pageNext());
      }

      ProxyButton.VerifySetButtonInteractable(AutoUnmakeButton, false);

      // Collection data retrieval
      if (s_collection == null)
      {
        // Scene was opened without ShowCardCollection, so the player's collection is requested and
        // cloned before the grid is built.
        Util.GlobalSingleton<ClientController>.Instance.RetrieveCollection(collection =>
          {
            if (XDebug.Verify(Util.GlobalSingleton<ClientController>.Instance.HasCollection, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 145))
            {
              s_collection = Util.GlobalSingleton<ClientController>.Instance.Collection.Clone();
              onCollectionLoaded();
            }
          });
      }
      else
      {
        onCollectionLoaded();
      }

      // The fade-in runs immediately, even while the collection request is still pending.
      Util.SceneSingleton<FullScreenOverlay>.Instance.FadeInScene();
    }

    /// <summary>
    /// Returns null for a null collection; otherwise an unowned card gets count 0 and isOwned
    /// false. A card held three times gets Count and CountInCollection 3, isOwned true, its new
    /// flag, and allowGallery only if ClientController exists and allows it.
    /// </summary>
    public static EditorCardInfo getEditorCardInfo(ICardCollection collection, GUID cardguid)
    {
      if(collection == null)
        return null;

      EditorCardInfo cardInfo = new EditorCardInfo(cardguid, 0, false, false, false);
      uint cardCount = collection.GetCardCount(cardguid);
      if (cardCount > 0)
      {
        cardInfo.Count = cardInfo.CountInCollection = cardCount;
        cardInfo.isNew = collection.GetIsNew(cardguid);
        cardInfo.isOwned = true;
        cardInfo.allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);
      }

      return cardInfo;
    }

    /// <summary>
    /// Selection is blocked by a modal state, by any zoomed card, or while the selected card is
    /// animating.
    /// </summary>
    public bool IsSelectionEnabled()
    {
      return !ModalStates.Instance.IsSelectionDisabled()
        && zoomedCard == null
        && (selectedCard == null || selectedCard.IsIdle);
    }

    protected override void onCardAdded(BaseEditorCard card)
    {
      base.onCardAdded(card);

      EditorCard editorCard = card as EditorCard;
      if (editorCard != null)
      {
        // Shows zero pips when no collection is set.
        uint cardCount = (uint)(Cards?.GetCardCount(card.Guid) ?? 0);
        editorCard.ShowPipCount(cardCount, 0, 0);
      }
    }

    #region Filters
    /// <summary>
    /// Static and given the ui explicitly; the ExistsInScene check stops results that finish after
    /// the UI is gone from touching it.
    /// </summary>
    private static void filterCompleteCallback(CardCollectionUi ui, CardFilterResult results)
    {
      if (ui.ExistsInScene())
      {
        ui.UpdateCardCount(results);
      }
    }

    /// <summary>
    /// The first filter runs only after this call, so no cards appear before the collection exists.
    /// </summary>
    private void onCollectionLoaded()
    {
      if (XDebug.Verify(s_collection != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 213))
      {
        canvasGroup.interactable = true;
        // Each filter toggle comes from one bit of the saved setting: with Wild and Prestige set,
        // wild and prestige cards are on and regular cards off.
        filters.FilterWildCards = (GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowCards & SettingsController.FilterShowCardsMisc.Wild) != 0;
        filters.FilterRegularCards = (GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowCards & SettingsController.FilterShowCardsMisc.Regular) != 0;
        filters.FilterPrestigeCards = (GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowCards & SettingsController.FilterShowCardsMisc.Prestige) != 0;
        filters.InitButtons(onFiltersChanged, s_collection);

        // The lambda captures this local instead of reading the static field, so it keeps using
        // the collection present when the filter started.
        var collection = s_collection;
        ApplyFilterAsyncCancellingPrevious(
          guid => getEditorCardInfo(collection, guid),
          filters.GetFilterInfo(),
          results => filterCompleteCallback(this, results)
        );
        resizeContent();
      }

      // These run even if the verify above fails.
      updateScrollButtonVisibility();
      updateAutoUnmakeButton();
      ProxyButton.VerifySetButtonClickHandler(AutoUnmakeButton, autoUnmake);
    }

    /// <summary>
    /// Rebuilds the saved bit flags from the three toggles, writes the setting only when it
    /// differs, then filters again.
    /// </summary>
    private void onFiltersChanged()
    {
      SettingsController.FilterShowCardsMisc cardsStates = 0;

      cardsStates |= filters.FilterWildCards ? SettingsController.FilterShowCardsMisc.Wild : 0;
      cardsStates |= filters.FilterRegularCards ? SettingsController.FilterShowCardsMisc.Regular : 0;
      cardsStates |= filters.FilterPrestigeCards ? SettingsController.FilterShowCardsMisc.Prestige : 0;

      if (GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowCards != cardsStates)
        GlobalSingleton<SettingsController>.GetOrCreateInstance().CollectionShowCards = cardsStates;

      ToggleFilter();
    }
    #endregion
    #region Input

    /// <summary>
    /// Falls back to 1 when no parent canvas was found.
    /// </summary>
    public float GetCanvasScaleFactor()
    {
      if (canvas == null)
        return 1f;
     return canvas.scaleFactor;
    }

    /// <summary>
    /// base.Update also runs only while interactable.
    /// </summary>
    private void Update()
    {
      if (Interactable)
      {
        base.Update();

        handleKeyboardInput();
        handleMouseInput();
        handleJoystickInput();
      }
    }

	/// <summary>
	/// Keyboard mode is entered even when there is no card to move to; scrolling happens only when
	/// the card is not fully visible.
	/// </summary>
	private void directionArrowHelper(BaseEditorCard card)
	{
		keyboardActivated = true;
		if (card != null)
		{
			Select(card);
			if (!IsFullyInView(card))
			{
				ScrollToTarget(card);
			}
		}
	}

    /// <summary>
    /// Starts from LastSelectedCard and steps abs(dir) cards, stopping early at an edge. If nothing
    /// is selected right now, it only reselects the last card without moving. For example, dir -3
    /// with row true goes up three rows.
    /// </summary>
    private void selectInDirection(int dir, bool row, bool wrap = true)
    {
      if (!IsSelectionEnabled())
        return;

      BaseEditorCard card = LastSelectedCard;
      if (selectedCard != null)
      {
        BaseEditorCard nextCard;
        for (int i = 0; card != null && i < XMath.Abs(dir); card = nextCard, i++)
        {
          nextCard = (dir < 0) ? GetPrevCard(card, row, wrap) : GetNextCard(card, row, wrap);
          if (nextCard == null)
            break;
        }
      }
      directionArrowHelper(card);
    }

    /// <summary>
    /// A fresh push (register 0) moves once at once; holding then adds delta times sensitivity each
    /// frame until 100. Example: delta 0.5, sensitivity 20: first frame sets 100, moves, and leaves
    /// max(1, 0) = 1; later frames add 10, so the next move comes about ten frames later. Keeping
    /// the register at least 1 in size stops a held axis from counting as a fresh push. Wrap is
    /// off, so held input stops at grid edges.
    /// </summary>
    private void handleJoystickDirection(
      string name, bool row,
      float delta, ref float register,
      float deadzone, float sensitivity)
    {
      if (!IsSelectionEnabled())
        return;

      if (delta < -deadzone)
      {
        register = (register == 0) ? -100 : (register + delta * sensitivity);
        if (register <= -100)
        {
          selectInDirection(-1, row, wrap: false);
          register = XMath.Min(-1, register + 100);
        }
      }
      else if (delta > deadzone)
      {
        register = (register == 0) ? 100 : (register + delta * sensitivity);
        if (register >= 100)
        {
          selectInDirection(1, row, wrap: false);
          register = XMath.Max(1, register - 100);
        }
      }
      else
      {
        register = 0;
      }
    }

	/// <summary>
	/// Skipped during filtering. A pull past the negative threshold zooms an idle selected card or
	/// unzooms a zoomed one; a pull past the positive threshold only unzooms.
	/// </summary>
	private void handleLeftRightTriggerZoom()
	{
		if (HasPendingFilterOperation)
		{
			return;
		}

		float axisValue = Input.GetAxis("LRTrigger");
		if (axisValue == 0)
		{
			controllerLRTrigger = 0;
			return;
		}

		if (axisValue < -GlobalSingleton<GameDatabase>.Instance.uiData.LRTriggerSensitivity 
			&& controllerLRTrigger == 0)
		{
			controllerLRTrigger = axisValue;
			if (selectedCard != null)
			{
				if (selectedCard.IsIdle)
				{
					Zoom(selectedCard);
				}
				else if (selectedCard.Zoomed || selectedCard.Zooming)
				{
					Unzoom();
				}
			}
		}
		else if (axisValue > GlobalSingleton<GameDatabase>.Instance.uiData.LRTriggerSensitivity 
			&& controllerLRTrigger == 0)
		{
			controllerLRTrigger = axisValue;
			if (selectedCard != null)
			{
				if (selectedCard.Zoomed || selectedCard.Zooming)
				{
					Unzoom();
				}
			}
		}
	}

    private void handleJoystickInput()
    {
      // The D-pad deadzone is 0, so any nonzero value counts.
      handleJoystickDirection(
        "DpadX", false,
        Input.GetAxis("DpadX"), ref controllerDpadX,
        0,
        GlobalSingleton<GameDatabase>.Instance.uiData.DPadSensitivityX);

      // DpadY is negated, so a positive axis value moves to the previous row, whereas a positive
      // LeftStickY moves to the next row.
      handleJoystickDirection(
        "DpadY", true,
        -Input.GetAxis("DpadY"), ref controllerDpadY,
        0,
        GlobalSingleton<GameDatabase>.Instance.uiData.DPadSensitivityY);

      handleJoystickDirection(
        "LeftStickX", false,
        Input.GetAxis("LeftStickX"), ref controllerLeftStickX,
        GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickDeadZone,
        GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickSensitivityX);

      handleJoystickDirection(
        "LeftStickY", true,
        Input.GetAxis("LeftStickY"), ref controllerLeftStickY,
        GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickDeadZone,
        GlobalSingleton<GameDatabase>.Instance.uiData.LeftStickSensitivityY);

      handleLeftRightTriggerZoom();
    }

    /// <summary>
    /// A wheel event while a card is zoomed only unzooms it, and one during unzooming is ignored.
    /// Otherwise the view moves one cell height: with DenormalizedHeight 1000, position 0.5 and
    /// CellHeight 200, scrolling down targets (500 - 200) / 1000 = 0.3, clamped to 0..1.
    /// </summary>
    private void OnGUI()
    {
      if (Event.current.type == EventType.ScrollWheel)
      {
        if (selectedCard != null)
        {
          if (selectedCard.Zoomed || selectedCard.Zooming)
          {
            Unzoom();
            return;
          }
          else if (selectedCard.Unzooming)
          {
            return;
          }
        }

        if (Input.GetAxis("Mouse ScrollWheel") < 0)
        {
          if (DenormalizedHeight > 0)
          {
            float prevScroll = scrollrect.verticalNormalizedPosition * DenormalizedHeight - CellHeight;
            ScrollToTarget(XMath.Max(0, prevScroll / DenormalizedHeight));
          }

          return;
        }
        else if (Input.GetAxis("Mouse ScrollWheel") > 0)
        {
          if (DenormalizedHeight > 0)
          {
            float nextScroll = scrollrect.verticalNormalizedPosition * DenormalizedHeight + CellHeight;
            ScrollToTarget(XMath.Min(1, nextScroll / DenormalizedHeight));
          }

          return;
        }

        // Reached only when the wheel axis reads 0; the event's own delta then scrolls directly,
        // scaled by frame time and grid height, unless a scroll animation is running.
        if (!IsScrolling)
        {
          float amountPerUnit = -Event.current.delta.y * Time.deltaTime * 500 / XMath.Max(GridHeight, 1);
          scrollrect.verticalNormalizedPosition = XMath.Clamp(scrollrect.verticalNormalizedPosition + amountPerUnit, 0, 1);
        }
      }
    }

	/// <summary>
	/// Any mouse movement leaves keyboard mode, so hovering selects cards again.
	/// </summary>
	private void handleMouseInput()
	{
		if (!IsSelectionEnabled())
			return;

		if (Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0)
		{
			keyboardActivated = false;
		}
	}
    
    /// <summary>
    /// Skipped while typing in the search field or filtering, so keys do not move the selection
    /// then.
    /// </summary>
    private void handleKeyboardInput()
    {
      if ((filters != null && filters.IsSearchFieldFocused) || HasPendingFilterOperation)
        return;

      if (Input.GetKeyDown(KeyCode.Return))
      {
        pendingKeyboardZoomCard = selectedCard;
      }

      if (Input.GetKeyUp(KeyCode.Return)
      && selectedCard != null
      && selectedCard == pendingKeyboardZoomCard)
      {
        if (!ModalStates.Instance.IsActive(ModalState.CardZoom)
          && zoomedCard == null
          && selectedCard.IsIdle)
        {
          Zoom(selectedCard);
        }
        else if (selectedCard.Zoomed || selectedCard.Zooming)
        {
          Unzoom();
        }
      }
      
      // Arrows act on key-up, while Page Up and Page Down act on key-down.
      if (Input.GetKeyUp(KeyCode.LeftArrow)) selectInDirection(-1, row: false);
      if (Input.GetKeyUp(KeyCode.RightArrow)) selectInDirection(1, row: false);
      if (Input.GetKeyUp(KeyCode.UpArrow)) selectInDirection(-1, row: true);
      if (Input.GetKeyUp(KeyCode.DownArrow)) selectInDirection(1, row: true);

      // Pages move PageHeight - 1 rows, at least 2: PageHeight 5 moves 4 rows, PageHeight 2 moves
      // 2.
      if (Input.GetKeyDown(KeyCode.PageUp)) selectInDirection(-(XMath.Max(PageHeight - 1, 2)), row: true);
      if (Input.GetKeyDown(KeyCode.PageDown)) selectInDirection(XMath.Max(PageHeight - 1, 2), row: true);
    }
    #endregion
    #region Scroll
    public override void OnScroll(Vector2 vec)
    {
      base.OnScroll(vec);
      updateScrollButtonVisibility();
    }

    /// <summary>
    /// Left unchanged while a card is zoomed. Vertically, with content height 2000 and threshold
    /// 30, the up toggle is on while -y is below 1970, and the down toggle is on while -y minus the
    /// viewport height exceeds 30.
    /// </summary>
    private void updateScrollButtonVisibility()
    {
      if(!ModalStates.Instance.IsActive(ModalState.CardZoom))
      {
      if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 514))
      {
        if (IsVertical)
        {
           ScrollUpButtonLerpToggle.IsOn = -Content.localPosition.y < Content.rect.height - ScrollButtonFadeThreshold;
           ScrollDownButtonLerpToggle.IsOn = -Content.localPosition.y - ScrollRect.viewport.rect.height > ScrollButtonFadeThreshold;
        }
        else
        {
           ScrollUpButtonLerpToggle.IsOn = -Content.localPosition.x > ScrollButtonFadeThreshold;
           ScrollDownButtonLerpToggle.IsOn = -Content.localPosition.x < Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold;
        }
       }
      }
    }
    #endregion

    #region ICardContainer
    /// <summary>
    /// A null results argument, as sent by UpdateCard, keeps the previous filter result so counts
    /// are recomputed from it, and leaves the no-match text as it was.
    /// </summary>
    public void UpdateCardCount(CardFilterResult results)
    {
      if (cardCount != null)
      {
        cardCount.text = s_collection.Count.ToString();
      }

      var collection = s_collection;
      if(results != null)
        cardFilterResult = results;

      filters.UpdateCounts(
        cardFilterResult,
        guid => getEditorCardInfo(collection, guid));

      if (results != null && NoMatchText != null)
      {
        bool show = results.MatchingCards.Count == 0;
        NoMatchText.Text = show ? Localization.Get("NoFilterMatch") : "";
      }
      updateAutoUnmakeButton();
    }

    /// <summary>
    /// Saves the scroll position and restores it when results arrive, so filtering again keeps the
    /// view in place; does nothing before the collection exists.
    /// </summary>
    public void ToggleFilter()
    {
      pendingKeyboardZoomCard = null;

      if (s_collection != null)
      {
        float scroll = scrollrect.verticalNormalizedPosition;
        var collection = s_collection;
        ApplyFilterAsyncCancellingPrevious(
          guid => getEditorCardInfo(collection, guid),
          filters.GetFilterInfo(),
          results => {
            if (ExistsInScene())
            {
              scrollrect.verticalNormalizedPosition = scroll;
              UpdateCardCount(results);
            }
          });

      }
    }

    /// <summary>
    /// The old card is unselected and put back to its grid position even during a drag or while
    /// scrolling with velocity, but the new card is selected only when neither is happening.
    /// </summary>
    public override void Select(BaseEditorCard card)
    {
      if (selectedCard != null && selectedCard != card)
      {
        // Hide the grid-cell appearance of the card and unfocus
        BaseEditorCard selectedBaseCard = selectedCard;
        selectedCard = null;
        selectedBaseCard.Unselect();
        selectedBaseCard.Unfocus();

        selectedBaseCard.transform.localPosition = CalcGridPosition(selectedBaseCard);

        if (!(SlugMode))
        {
          GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff?.Play2D();
        }
      }

      if (IsDragging || HasVelocity)
      {
        return;
      }

      selectedCard = card;
      SetLastSelectedCard(card);

      if (card != null)
      {
        card.Select();
        card.Focus();

        if (!(SlugMode))
        {
          card.transform.localPosition = CalcGridPosition(card);

          GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn?.Play2D();
        }
      }
    }

    /// <summary>
    /// The hover sound plays even during a touch drag; selection follows the pointer only outside
    /// keyboard mode and for idle cards.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
    {
      if (!IsSelectionEnabled())
        return;

      GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn?.Play2D();

      if (IsTouchDrag)
        return;

      if (!KeyboardActive && card.IsIdle)
      {
        Select(card);
      }
    }

    /// <summary>
    /// Leaving a card clears its new flag in the collection each time; the selection is dropped
    /// only in mouse mode.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
    {
      if (selectedCard == card && !keyboardActivated && card.IsIdle)
      {
        Select(null);
      }

      if (s_collection != null)
        s_collection.SetIsNew(card.Guid, false);
    }

    public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
    {
      if (selectedCard != card)
      {
        Select(card);
      }
    }

    public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
    {
    }

    /// <summary>
    /// Two left clicks on the same card within DoublePressTimeSensitivity seconds zoom it; clicks
    /// are ignored while a filter is pending.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
    {
      if (!HasPendingFilterOperation && eventData.button == PointerEventData.InputButton.Left)
      {
        if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity
        && lastClickCard == card)
        {
          Zoom(card);
          ClearDoubleClick();
        }

        lastClickTime = Time.time;
        lastClickCard = card;
      }
    }

    /// <summary>
    /// Negative infinity makes the time test in OnPointerClick fail for any later click.
    /// </summary>
    private void ClearDoubleClick()
    {
      lastClickTime = float.NegativeInfinity;
      lastClickCard = null;
    }

    public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scrollrect.OnInitializePotentialDrag(eventData);
    }

    /// <summary>
    /// A drag with no mouse axis movement counts as a touch drag, which stops hover from changing
    /// the selection.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
      CardTooltipCollection.HideAll();

      dragging = true;
      touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0)
        && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0);
    }

    /// <summary>
    /// Drags that start on a card are forwarded to the scroll rect so the grid scrolls under them.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scrollrect.OnBeginDrag(eventData);
      CardTooltipCollection.HideAll();

      dragging = true;
      touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0)
        && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0);
    }

    public void OnDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scrollrect.OnDrag(eventData);
    }

    /// <summary>
    /// Clears both flags, then selects whatever card is now under the pointer.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
      touchDrag = false;
      dragging = false;
      selectCardUnderPointer();
    }

    /// <summary>
    /// Unlike the handler above, this one leaves touchDrag as it is.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scrollrect.OnEndDrag(eventData);
      dragging = false;
      selectCardUnderPointer();
    }

    /// <summary>
    /// GUID.Invalid is ignored. Reads the count from ClientController's collection into
    /// s_collection, refreshes the card if it is shown, then updates counts with the previous
    /// filter result.
    /// </summary>
    public void UpdateCard(GUID cardGuid)
    {
      if (cardGuid == GUID.Invalid)
      {
        return;
      }

      uint count = GlobalSingleton<ClientController>.Instance.Collection.GetCardCount(cardGuid);
      s_collection.SetCardCount(cardGuid, count);

      EditorCard card = FindCard(cardGuid) as EditorCard;
      if (card != null)
      {
        card.Count = count;
        card.IsOwned = (count != 0);
        card.Phantom = false;
        card.AllowGallery = card.IsOwned;
        card.Setup();
      }

      UpdateCardCount(null);
    }
    #endregion

    /// <summary>
    /// Passed to CardInfoPanel.Init as the callback, and refreshes the card's count and state.
    /// </summary>
    private void craftingUpdate(GUID cardGuid, bool unmake)
    {
      if (XDebug.Verify(s_collection != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 829))
      {
        UpdateCard(cardGuid);
      }
    }

    /// <summary>
    /// Ignored while a zoom is active. The modal state stores Unzoom(baseCard) as its action, and
    /// the count stays hidden until the zoom callback shows it together with the info panel.
    /// </summary>
    private void Zoom(BaseEditorCard baseCard)
    {
      if (!ModalStates.Instance.IsActive(ModalState.CardZoom)
        && zoomedCard == null)
      {
        zoomedCard = baseCard;
        ModalStates.Instance.Set(ModalState.CardZoom, baseCard, () => Unzoom(baseCard));
        EditorCard editorCard = baseCard as EditorCard;
        if (editorCard != null)
        {
          editorCard.HideCount();
        }

        base.Zoom(baseCard, zoomTarget, CardInfoPanel, (z, b) =>
        {
          EditorCard ze = z as EditorCard;
          if (ze != null)
          {
            if (ze != null)
            {
              if (XDebug.Verify(CardInfoPanel != null && CraftingPanel != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 852))
              {
                ze.ShowCount(ze.Count);
                // Tells the info panel whether the crafting filter toggle is on.
                bool filterSelected = filters != null && filters.filterCrafting.isOn;
                CardInfoPanel.Init(ze, filterSelected, CraftingPanel, craftingUpdate, Cards);
                CardInfoPanel.Show(immediate: false);
              }
            }
          }
        });
      }
    }

    /// <summary>
    /// Clears the CardZoom modal state set up in Zoom, whose stored action is Unzoom(baseCard).
    /// </summary>
    private void Unzoom()
    {
      ModalStates.Instance.Clear(ModalState.CardZoom);
    }

    /// <summary>
    /// Resetting zoomedCard lets Zoom and IsSelectionEnabled work again; the info panel is hidden
    /// and the crafting panel's card cleared.
    /// </summary>
    public override void Unzoom(BaseEditorCard basecard)
    {
      base.Unzoom(basecard);
      zoomedCard = null;

      EditorCard baseCardAsEditorCard = basecard as EditorCard;
      if (baseCardAsEditorCard != null)
      {
        baseCardAsEditorCard.HideCount();
      }

      if (XDebug.Verify(CardInfoPanel != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 880))
      {
        CardInfoPanel.Hide(immediate: false);
        if (XDebug.Verify(CraftingPanel != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 883))
          CraftingPanel.ClearCard();
      }
    }

    /// <summary>
    /// Puts the pip count back and selects the card under the pointer, since the pointer may have
    /// moved during the animation.
    /// </summary>
    public void OnUnzoomed(BaseEditorCard card)
    {
      EditorCard editorCard = card as EditorCard;
      if (editorCard != null)
      {
        editorCard.ShowPipCount(editorCard.Count, 0, 0);
      }
      selectCardUnderPointer();
    }

    #region UI

    public void OnBackButtonPressed()
    {
      GlobalSingleton<ClientController>.Instance.ClearNewCards();
      GlobalSingleton<ClientController>.Instance.LoadLastScene();
    }

    /// <summary>
    /// Escape first closes a modal state such as a zoom, then lets the filters use it, and only
    /// then leaves the scene.
    /// </summary>
    public void EscapeKeyHandler()
    {
      if (Application.isFocused)
      {
        if (ModalStates.TryEscape())
          return;
        if (filters != null && filters.TryEscape())
          return;
        OnBackButtonPressed();
      }
    }
    #endregion

    #region Vfx
    /// <summary>
    /// Clears both static fields so a later visit starts without stale data.
    /// </summary>
    public void OnDestroy()
    {
      s_collection = null;
      instance = null;
    }
    #endregion

    #region Crafting
   
    /// <summary>
    /// False below player level 1. True as soon as a card valid in a deck is owned more times than
    /// its rarity allows in a deck, e.g. 4 copies with a limit of 3; cards with no data are
    /// skipped.
    /// </summary>
    private bool hasCardsToAutoUnmake()
    {
      if(GlobalSingleton<ClientController>.Instance.PlayerLevel < 1)
      {
        return false;
      }
      if (XDebug.Verify(s_collection != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 944))
      {
        foreach (KeyValuePair<GUID, uint> card in s_collection)
        {
          GUID guid = card.Key;
          uint count = card.Value;
          CardData cardData = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
          if (cardData != null && cardData.IsValidInDeck(GlobalSingleton<ClientController>.Instance.GameSettings))
          {
            if (XDebug.Verify(cardData != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 955) && count > GameDatabase.GetMaxCountInDeckByRarity(cardData.rarity))
            {
              return true;
            }
          }
        }
      }
      return false;
    }

    private void updateAutoUnmakeButton()
    {
      // Called after load and after every count update, so the button follows the current counts.
      ProxyButton.VerifySetButtonInteractable(AutoUnmakeButton, hasCardsToAutoUnmake());
    }

    /// <summary>
    /// Opens the auto-unmake panel with this UI as its owner.
    /// </summary>
    private void autoUnmake()
    {
      if (XDebug.Verify(AutoUnmakePanel != null, new ParamGuard(), "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v17.3\\CCG\\Assets\\Scripts\\DeckEditor\\CardCollectionUi.cs", 973))
        AutoUnmakePanel.Show(this);
    }
    #endregion
  }
}
