/*
 * Shows a vertical scrolling list of relic cards of one type, Path or Power, taken from the card
 * database with owned relics first, and selects the relic that the panel's deck currently uses.
 * Setup can begin from Start or from Init, and init runs only once both the ScrollRect and the
 * panel are known; it hooks the scroll listener and builds the cards. SetupCards destroys and
 * recreates every card graphic, resizeContent lays them out in one column, and RefreshSelection
 * selects the deck's relic and scrolls to it. Cards report pointer and drag events back through
 * the IEditorCardContainer members, which forward drags to the ScrollRect and turn clicks into
 * selection, zoom and sounds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
  [RequireComponent(typeof(ScrollRect))]
  public class RelicSelectionScroll : MonoBehaviour, IEditorCardContainer
  {
    /// <summary>
    /// Caches the canvas scaler and ScrollRect, and runs init only if Init has already supplied the
    /// panel, because init and SetupCards read relicSelectionPanel.
    /// </summary>
    protected void Start()
    {
      XDebug.Verify((canvasScaler = GetComponentInParent<ScreenSizeCanvasScaler>()) != null);

      XDebug.Verify((scroll = GetComponent<ScrollRect>()) != null);

      if (!initialized && relicSelectionPanel != null)
      {
        init();
      }
    }

    /// <summary>
    /// Only Path or Power is accepted; a null panel or any other type leaves all state unchanged.
    /// Calling Init again after initialization rebuilds the list for the new panel and type.
    /// </summary>
    public void Init(RelicSelectionPanel panel, CardType cardtype)
    {
      if (!XDebug.Verify(panel != null && (cardtype == CardType.Path || cardtype == CardType.Power)))
        return;

      relicSelectionPanel = panel;
      cardType = cardtype;

      // This is checking if Start has run yet
      if (scroll != null)
      {
        if (!initialized)
        {
          init();                                     // not yet initialized
        }
        else
        {
          SetupCards();                               // already initialized - so just update
        }
      }
    }

    private void init()
    {
      if (!XDebug.Verify(scroll != null && scroll.viewport != null && scroll.content != null))
        return;

      // The prefab's height is used later as a uniform local scale for each card (cardscale), not
      // as a layout size.
      editorPathCardGraphicHeight = GameDatabase.Instance.prefabs.EditorPathCardGraphic.GetComponent<RectTransform>().rect.height;

      viewportrect = scroll.viewport.rect;
      // The height is made positive so that layout and scroll math always work with a non-negative
      // viewport size.
      viewportrect.height = XMath.Abs(viewportrect.height);

      // Every scroll movement updates the visibility of the up and down arrows.
      scroll.onValueChanged.AddListener(onScroll);

      initialized = true;

      SetupCards();

    }

    /// <summary>
    /// Rebuilding on every enable picks up changes to owned relics, the filter or the deck made
    /// while the list was hidden.
    /// </summary>
    void OnEnable()
    {
      // If we were uninitialized, we may not have had a chance to setup the cards
      if (initialized)
      {
        SetupCards();
      }
    }

    /// <summary>
    /// Sorts in place, putting owned relics before unowned ones and ordering each group by
    /// ascending sortOrdering. Example: owned A (5), unowned B (1), owned C (2) sort to C, A, B.
    /// Nothing happens if either argument fails verification.
    /// </summary>
    public static void SortOwnedRelics(List<CardData> relics, ISet<GUID> ownedRelics)
    {
      if (XDebug.Verify(relics != null)
         && XDebug.Verify(ownedRelics != null))
      {
        relics.Sort((CardData a, CardData b) =>
        {
          bool hasA = ownedRelics.Contains(a.guid);
          bool hasB = ownedRelics.Contains(b.guid);

          if (hasA != hasB)
          {
            // An unowned A returns 1 so that it goes after an owned B.
            return (!hasA) ? 1 : -1;
          }

          return a.sortOrdering - b.sortOrdering;
        });
      }
    }

    /// <summary>
    /// Focus and selection are cleared first because the graphics they refer to are destroyed next.
    /// A card is shown when it matches cardType, is not hidden and its set passes the filter, but
    /// the deck's current relic is always shown. Each graphic's index equals its position in cards,
    /// which getGraphicCardFromSourceCard relies on.
    /// </summary>
    public void SetupCards()
    {
      focusCard = null;
      selectedCard = null;

      foreach (EditorPathCardGraphic existing in cards)
      {
        Object.Destroy(existing.gameObject);
      }
      cards.Clear();

      List<CardData>  cardlist = cardType == CardType.Path ? CardDatabase.Instance.Relics.Paths : CardDatabase.Instance.Relics.Powers;
      ISet<GUID>      owned    = relicSelectionPanel.Relics;
      CardFilters     filter   = relicSelectionPanel.Filter;

      if (XDebug.Verify(owned != null))
      {
        // A copy is sorted so that the database's own list keeps its order.
        List<CardData> sorted = new List<CardData>(cardlist);
        SortOwnedRelics(sorted, owned);

        foreach (CardData card in sorted)
        {
          if (XDebug.Verify(card != null))
          {
            EditorPathCardGraphic pathgraphic = null;

            if (card.type == cardType)
            {
              bool hide = false;

              if (card.Hide) {
                hide = true;
              }

              // A null filter or a null FilterSet lets every set through.
              if (filter != null && filter.FilterSet != null && !filter.FilterSet.Contains(card.set))
              {
                hide = true;
              }

              Deck deck = relicSelectionPanel.Deck;
              CardData relicCardData = deck != null ? deck.GetPlayerModifierOfType(cardType) : null;
              bool isSelectedCard = relicCardData != null && relicCardData.guid == card.guid;

              // Keeping the deck's relic visible lets RefreshSelection find and select it even
              // when it is filtered out.
              if (!hide || isSelectedCard)
              {
                pathgraphic = createPathCardGraphic();

                if (XDebug.Verify(pathgraphic != null))
                {
                  // Ownership is 0 or 1, and canschuck is true only for an owned relic; locked is
                  // true only when the client has relics and this guid is in UnlockedRelics.
                  uint        owncount  = owned.Contains(card.guid) ? 1u : 0u;
                  bool        canschuck = owncount > 0;
                  bool        locked    = ClientController.Instance.HasRelics && ClientController.Instance.UnlockedRelics.Contains(card.guid);
                  EditorPathCard pathcard  = createPathCard(pathgraphic.transform);

                  pathcard.info         = new EditorCardInfo(card.guid, owncount, canschuck, locked, false);
                  // The card info and the graphic both take the next list index, so a card's Index
                  // maps straight back into cards.
                  pathcard.info.index   = cards.Count;
                  pathcard.Setup(false, true);

                  pathcard.DisableInteractableHighlight();
                  pathcard.SetLayer(Layers.AboveOverlay);

                  pathgraphic.index = cards.Count;
                  pathgraphic.SetEditorPathCard(pathcard);

                  cards.Add(pathgraphic);

                }
              }
            }
          }
        }
      }

      // Layout must come before selection, because ScrollToTarget reads each graphic's anchored
      // position.
      resizeContent();

      RefreshSelection();
    }

    /// <summary>
    /// While a previous RefreshSelection stopped early, for example before init or while the
    /// viewport had no size, this retries it every frame.
    /// </summary>
    public void Update()
    {
        if (needsRefreshSelection)
        {
            RefreshSelection();
        }
    }

    public void RefreshSelection()
    {
        // The flag is set first and is cleared only at the end, so only the two early returns
        // below leave it set for Update to retry.
        needsRefreshSelection = true;
        if (!initialized)
            return;

        if (viewportrect.height == 0 || viewportrect.width == 0)
            return;

        Deck deck = relicSelectionPanel.Deck;
        if (XDebug.Verify(deck != null))
        {
            CardData relicCardData = deck.GetPlayerModifierOfType(cardType);
            if (XDebug.Verify(relicCardData != null))
            {
                // If no graphic matches the deck's relic, Selected is null and Select(null) clears
                // the selection without scrolling.
                EditorPathCardGraphic Selected = cards.Find((EditorPathCardGraphic entry) => { return entry.SourceCard.info.cardguid == relicCardData.guid; });
                Select(Selected, false);
                if (Selected != null)
                    ScrollToTarget(Selected.SourceCard, true);
            }
        }
        needsRefreshSelection = false;
    }

    /// <summary>
    /// Recomputes the viewport and the scales whenever the layout size changes; a scale of 0,
    /// meaning a missing dependency or a zero-size viewport, skips the layout.
    /// </summary>
    protected void OnRectTransformDimensionsChange()
    {
      if (scroll == null)
        return;

      viewportrect = scroll.viewport.rect;
      viewportrect.height = XMath.Abs(viewportrect.height);

      float graphicscale = calcGraphicScale();
      if (graphicscale <= 0)
        return;

      cardgraphicscale = new Vector3(graphicscale, graphicscale, graphicscale);
      cardscale = new Vector3(editorPathCardGraphicHeight, editorPathCardGraphicHeight, editorPathCardGraphicHeight); 

      resizeContent();
    }

    /// <summary>
    /// Returns the viewport width divided by the width of one default cell plus the left and right
    /// margins, or 0 when a dependency is missing or the screen or viewport has no size. Example:
    /// viewport 600, cell x 250 and margins of 25 each give 600 / 300 = 2.0; a result below 1
    /// shrinks the cards to fit a narrow viewport.
    /// </summary>
    private float calcGraphicScale()
    {
      if (relicSelectionPanel == null || scroll == null || scroll.viewport == null || scroll.content == null)
        return 0;

      if (Screen.height <= 0 || Screen.width <= 0)
        return 0;

      float screenscale = 1.0f;

      if (screenscale < 0.05f)
        return 0;

      if (viewportrect.height == 0 || viewportrect.width == 0)
        return 0;

      Margin  defaultmargin     = relicSelectionPanel.DefaultScrollViewMargin;
      float xdefault = (relicSelectionPanel.DefaultCardCell.x + defaultmargin.Left + defaultmargin.Right);
      float scaledviewport = viewportrect.width / xdefault;
      if (scaledviewport >= 1.0f)
      {
        screenscale *= scaledviewport;
      }
      else
      {
        // if its less than 1.0
        // the pod is larger than the viewable area
        // so shrink the pod if we need to even further
        screenscale = screenscale * scaledviewport;
      }

      return screenscale;
    }

    /// <summary>
    /// Maps a position to a normalized scroll value clamped to 0..1, or to the midpoint 0.5 when
    /// the whole content fits. Example: pos 300, content 1000 and viewport 400 give (300 + 200) /
    /// 600 ≈ 0.83.
    /// </summary>
    private float calcScrollTarget(float pos, float contentwidth, float viewportwidth)
    {
      if (viewportwidth >= contentwidth)
        return 0.5f;
      return Mathf.Clamp((pos + (viewportwidth / 2.0f)) / (contentwidth - viewportwidth), 0, 1);
    }

    /// <summary>
    /// The content height is the top and bottom margins plus one scaled cell per card, but never
    /// less than the viewport. Example: margins 20 + 20 and four cells of 300 give 1240.
    /// </summary>
    protected void resizeContent()
    {
      float graphicscale = calcGraphicScale();
      if (graphicscale <= 0)
        return;

      RectTransform content = scroll.content;
      // The normalized position is saved before the resize and restored after it, so the list
      // keeps its relative scroll position.
      float normalizedposition = scroll.verticalNormalizedPosition;

      Margin  defaultmargin     = relicSelectionPanel.DefaultScrollViewMargin;
      Vector2 scaledcell        = relicSelectionPanel.DefaultCardCell * graphicscale;

      float height              = XMath.Max(viewportrect.height, defaultmargin.Top + defaultmargin.Bottom + scaledcell.y * cards.Count);
      content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
      scroll.verticalNormalizedPosition = normalizedposition;

      // Every card shares this x: half the viewport width, minus half a scaled cell, plus the left
      // margin.
      float startoffset = defaultmargin.Left - scaledcell.x * 0.5f + viewportrect.width * 0.5f;
      
      foreach (EditorPathCardGraphic card in cards)
      {
        if (XDebug.Verify(card != null))
        {
          RectTransform cardtransform = card.GetComponent<RectTransform>();
          if (XDebug.Verify(cardtransform != null))
          {
            cardtransform.localScale  = cardgraphicscale;
            card.SourceCard.transform.localScale = cardscale;

            // Cards that are not idle keep their current position; only their scales are updated.
            if (card.SourceCard.IsIdle)
            {
              // Card i is centred (i + 0.5) cells below the top margin, measured from the
              // content's centre. Example: height 1240, top 20 and cell 300 give index 0 the value
              // 620 - 20 - 150 = 450.
              float   y                 = (height * 0.5f) - defaultmargin.Top - (card.index + 0.5f) * scaledcell.y,
                      x                 = startoffset;
              cardtransform.anchoredPosition = new Vector3(x, y, -1);
            }
          }
        }
      }

      updateScrollButtonVisibility();
    }

    /// <summary>
    /// Instantiates the card under the given parent, the graphic, and registers this object as its
    /// container so that its pointer callbacks come back here. Returns null if the prefab or scroll
    /// is missing.
    /// </summary>
    private EditorPathCard createPathCard(Transform parent)
    {
      if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null &&
        scroll != null && scroll.content != null))
        return null;      

      EditorPathCard card = Object.Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, parent);
      if (!XDebug.Verify(card != null))
        return null;

      card.container            = this;
      card.transform.localScale = cardscale;
      card.SetState(BaseEditorCard.State.Idle);

      return card;
    }

    /// <summary>
    /// The graphic is parented to the scroll content so that it moves with scrolling.
    /// </summary>
    private EditorPathCardGraphic createPathCardGraphic()
    {
      if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCardGraphic != null &&
        scroll != null && scroll.content != null))
        return null;

      EditorPathCardGraphic card = Object.Instantiate(GameDatabase.Instance.prefabs.EditorPathCardGraphic, scroll.content);
      if (!XDebug.Verify(card != null))
        return null;

      card.transform.localScale = cardgraphicscale;
      card.selectionArrowDirectionFlags = PathCardSelectionArrowDirectionFlags;

      return card;
    }

    // IEditorCardContainer part
    public bool IsDragging                 { get { return false; } }
    public bool KeyboardActive             { get { return false; } }
    public bool TouchActive                { get { return false; } }

    /// <summary>
    /// No last-selected card is kept: this setter ignores its argument and LastSelectedCard always
    /// returns null.
    /// </summary>
    public void SetLastSelectedCard(BaseEditorCard card)
    {
    }

    public BaseEditorCard LastSelectedCard { get { return null; } }

    public BaseEditorCard SelectedCard     { get { return selectedCard ? selectedCard.SourceCard : null; } }
    /// <summary>
    /// Maps the card to its graphic by index, then applies the ownership rules of the graphic
    /// overload.
    /// </summary>
    public void Select(BaseEditorCard sourcecard)
    {
      EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
      Select(card);
    }

    public BaseEditorCard CardWithFocus    { get { return focusCard ? focusCard.SourceCard : null; } }
    /// <summary>
    /// At most one card has focus, and the previous one is unfocused first. The hover sound plays
    /// whenever a non-null card is focused, even if it was already the focused card.
    /// </summary>
    public void SetFocus(EditorPathCardGraphic card)
    {
      if (focusCard)
      {
        focusCard.SetFocus(false);
      }

      focusCard = card;

      if (focusCard)
      {
        relicSelectionPanel.HoverSound?.Play2D();
        focusCard.SetFocus(true);
      }
    }

    /// <summary>
    /// Null clears the selection. A card is selected only if it is owned or the panel allows
    /// phantoms; otherwise the current selection stays.
    /// </summary>
    public void Select(EditorPathCardGraphic card, bool playSound = true)
    {
      if (card == null || (card != null && (card.IsOwned || relicSelectionPanel.AllowPhantom)))
      {
        if (selectedCard != null)
        {
          selectedCard.Select(false);
        }

        selectedCard = card;
        if (selectedCard != null)
        {
          if (playSound)
          {
            relicSelectionPanel.SelectSound?.Play2D();
          }
          selectedCard.Select(true);
        }
      }
    }
    /// <summary>
    /// Relies on the card's Index matching its position in cards, as set by SetupCards; an index
    /// out of range gives null.
    /// </summary>
    private EditorPathCardGraphic getGraphicCardFromSourceCard(BaseEditorCard card)
    {
      if (XDebug.Verify(cards != null && card.Index >= 0 && card.Index < cards.Count))
      {
        return cards[card.Index];
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// Focus follows hover only while the cursor is visible and the card is idle; KeyboardActive
    /// and TouchActive are always false here.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData, BaseEditorCard sourcecard)
    {
      EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
      if (!Cursor.visible) return;

      if (!KeyboardActive && !TouchActive)
      {
        if (card.SourceCard.IsIdle)
        {
          SetFocus(card);
        }
      }
    }

    /// <summary>
    /// Focus is cleared only if the card being left is the one that holds it.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData, BaseEditorCard sourcecard)
    {
      EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
      
      if (focusCard == card && !KeyboardActive && card.SourceCard.IsIdle)
      {
        SetFocus(null);
      }
    }

    public void OnPointerDown(PointerEventData eventData, BaseEditorCard sourcecard)
    {
      if (sourcecard.IsIdle)
      {
        relicSelectionPanel.PressSound?.Play2D();
      }
    }

    public void OnPointerUp(PointerEventData eventData, BaseEditorCard sourcecard)
    {
      if (sourcecard.IsIdle && !eventData.dragging)
      {
        relicSelectionPanel.ReleaseSound?.Play2D();
      }
    }

    /// <summary>
    /// Non-idle cards ignore clicks. A left click selects the card, and a second left click on the
    /// same card within DoublePressTimeSensitivity zooms it. A right click zooms at once.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData, BaseEditorCard sourcecard)
    {
      if (!sourcecard.IsIdle) return;

      if (eventData.button == PointerEventData.InputButton.Left)
      {
        EditorPathCardGraphic card = getGraphicCardFromSourceCard(sourcecard);
        if (XDebug.Verify(card != null))
        {
          if (selectedCard != card)
            Select(card);
        }

        // Example: with a sensitivity of 0.3 and a first click at 10.0, a second click on the same
        // card at 10.2 zooms it, while one at 10.4 only restarts the timer.
        if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickCard == sourcecard)
        {
          relicSelectionPanel.Zoom(sourcecard);

          //clear the lastClickTime and card to prevent an infinite number of double clicks
          ClearDoubleClick();
        }
        else
        {
          //hasn't been double clicked - reset doubleclick timer
          lastClickTime = Time.time;
          lastClickCard = sourcecard;
        }
      }
      else if (eventData.button == PointerEventData.InputButton.Right)
      {
        relicSelectionPanel.Zoom(sourcecard);
      }
    }

    private void ClearDoubleClick()
    {
      // Negative infinity means the next click can never be counted as the second half of a double
      // click.
      lastClickTime = float.NegativeInfinity;
      lastClickCard = null;
    }

    /// <summary>
    /// Drag events are forwarded to the ScrollRect so that dragging a card scrolls the list.
    /// </summary>
    public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scroll.OnInitializePotentialDrag(eventData);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
    }

    public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scroll.OnBeginDrag(eventData);
    }

    public void OnDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scroll.OnDrag(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
      return;
    }

    public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
    {
      scroll.OnEndDrag(eventData);
    }


    /// <summary>
    /// Focuses the first card whose object is among this frame's raycast hits, or clears focus when
    /// there is none.
    /// </summary>
    public void RefreshCardUnderPointer()
    {
      List<RaycastResult> hits = FramePointerData.Current.GetRaycastResults();
      EditorPathCardGraphic entryunderpointer = null;

      foreach (EditorPathCardGraphic entry in cards)
      {
        if (hits.ContainsGameObject(entry.gameObject))
        {
          entryunderpointer = entry;
          break;
        }
      }

      SetFocus(entryunderpointer);
    }

    // UI Controls
    public float ScrollButtonFadeThreshold = 10f;

    public LerpToggleBase ScrollUpButtonLerpToggle;
    public LerpToggleBase ScrollDownButtonLerpToggle;

    /// <summary>
    /// Measured in cards per second; pageScrollVelocity converts it to pixels.
    /// </summary>
    public float PageScrollVelocity = 2000f;

    public void StopMovement()
    {
      scroll.StopMovement();
    }

    /// <summary>
    /// Calls nest through a counter: only the first disable stops and disables the ScrollRect, and
    /// EnableScrolling re-enables it once the count falls to zero or below.
    /// </summary>
    public void DisableScrolling()
    {
      if (scrollingDisabled == 0)
      {
        StopMovement();
        scroll.enabled = false;
      }

      scrollingDisabled++;
    }

    public void EnableScrolling()
    {
      scrollingDisabled--;

      if (scrollingDisabled <= 0)
      {
        scroll.enabled = true;
      }
    }

    /// <summary>
    /// Every card is treated as fully in view.
    /// </summary>
    public bool IsFullyInView(BaseEditorCard card)
    {
      return true;
    }

    public void OnUnzoomed(BaseEditorCard card)
    {
    }

    /// <summary>
    /// Cards are interactable only while the application has focus.
    /// </summary>
    public bool Interactable        { get { return Application.isFocused; } }
    public bool IsDraggingCard      { get { return false; } }

    public ParticleSystem NewCardVfx { get { return relicSelectionPanel.NewCardVfx; } }

    public void ScrollToTarget(float value)
    {
      scroll.verticalNormalizedPosition = value;
    }

    /// <summary>
    /// Scrolls using the graphic's anchored y together with the content and viewport heights.
    /// Throws if the card has no graphic, since the null result is used directly.
    /// </summary>
    public void ScrollToTarget(BaseEditorCard sourcecard, bool instant = false)
    {
      RectTransform transform = getGraphicCardFromSourceCard(sourcecard).GetComponent<RectTransform>();
      if (XDebug.Verify(transform != null))
        ScrollToTarget(calcScrollTarget(transform.anchoredPosition.y, scroll.content.rect.height, viewportrect.height));
    }

    private float pageScrollVelocity
    {
      // Example: 2000 with a 500-pixel viewport gives 1000 pixels per second.
      get
      {
        // Convert card/second to unscaled window-space pixels/second
        return PageScrollVelocity * scroll.viewport.rect.height / 1000.0f;
      }
    }

    private void onScroll(Vector2 vector)
    {
      updateScrollButtonVisibility();
    }

    /// <summary>
    /// The up arrow is on once the content has moved more than the threshold, and the down arrow
    /// stays on while more than the threshold of travel remains. Example: content 1240, viewport
    /// 500 and threshold 10 keep the down arrow on while y &lt; 730.
    /// </summary>
    private void updateScrollButtonVisibility()
    {
      if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
      {
        // manage scroll arrow visibility -------------------

        ScrollUpButtonLerpToggle.IsOn = scroll.content.localPosition.y > ScrollButtonFadeThreshold;

        ScrollDownButtonLerpToggle.IsOn =
          scroll.content.localPosition.y < 
            ((scroll.content.rect.height - scroll.viewport.rect.height) - ScrollButtonFadeThreshold);
      }
    }

    private void setScrollRectVelocity(float velocity)
    {
      if (XDebug.Verify(scroll != null))
      {
        // The position is kept just inside the ends before the velocity is applied.
        scroll.verticalNormalizedPosition = Mathf.Clamp(scroll.verticalNormalizedPosition, 0.0001f, 0.9999f);

        scroll.velocity = new Vector2(0, velocity);
      }
    }

    /// <summary>
    /// A negative velocity pages up; PageDown uses the positive value.
    /// </summary>
    public void PageUp()
    {
      setScrollRectVelocity(-pageScrollVelocity);
    }

    public void PageDown()
    {
      setScrollRectVelocity(pageScrollVelocity);
    }

    /// <summary>
    /// There is no card-to-card navigation here; both neighbour lookups return null.
    /// </summary>
    public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
    {
      return null;
    }

    public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
    {
      return null;
    }

    /// <summary>
    /// Returns 1 when no canvas scaler was found in a parent.
    /// </summary>
    public float GetCanvasScaleFactor()
    {
      float canvasscalefactor = 1.0f;
      if (canvasScaler != null)
      {
        canvasScaler.UpdateCanvasScaleFactor();
        canvasscalefactor = canvasScaler.CanvasScaleFactor;
      }
      return canvasscalefactor;
    }

    /// <summary>
    /// Set once in init; OnEnable and RefreshSelection do nothing until it is true.
    /// </summary>
    private bool initialized = false;
    private CardType cardType;
    private Vector3 cardscale = Vector3.one;
    private Vector3 cardgraphicscale = Vector3.one;
    private RelicSelectionPanel relicSelectionPanel;
    private ScreenSizeCanvasScaler canvasScaler;
    /// <summary>
    /// Graphics in display order; an entry's position equals its index and its card's Index.
    /// </summary>
    private List<EditorPathCardGraphic> cards = new List<EditorPathCardGraphic>();
    private ScrollRect scroll;
    /// <summary>
    /// Nesting depth of DisableScrolling calls.
    /// </summary>
    private int scrollingDisabled = 0;

    private Rect viewportrect;

    private EditorPathCardGraphic focusCard = null;
    private EditorPathCardGraphic selectedCard = null;
    
    private BaseEditorCard lastClickCard = null;

    private float lastClickTime = 0;

    /// <summary>
    /// True while a RefreshSelection call has not yet completed.
    /// </summary>
    private bool needsRefreshSelection = false;

    private float editorPathCardGraphicHeight = 0;

    /// <summary>
    /// Copied into each new graphic when it is created.
    /// </summary>
    public EditorPathCardGraphic.SelectionArrowDirectionFlags PathCardSelectionArrowDirectionFlags;
  }
}
