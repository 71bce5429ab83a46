/*
 * Runs the deck panel of the deck editor. It lists the cards of the editor's current deck in a
 * scrolling view, either as cards or as slugs. Pointer, click and drag events from the panel, its
 * cards and its slugs are sent either to the owning DeckEditor or to the scroll rect. It also
 * totals the deck's card count, the copies that are not in the collection (phantoms) and the
 * essence needed to make the cards. Setup is lazy: Start, Show and Enable all call init, which
 * runs once and needs DeckEditor already assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The deck-side card container. It is the view (see IEditorCardContainer) that DeckEditorUi
    /// drives, and routes events back to it. The `routeDragsToScrollRect` and `touchDrag` flags
    /// carry drag state from begin-drag to end-drag.
    /// </summary>
    public class DeckEditorDeckUi :
        CardScrollUi,
        IEditorCardContainer,
        ISlugContainer,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerDownHandler,
        IBeginDragHandler, IEndDragHandler
    {
        // Scroll button fade threshold (when hide/show buttons)
        public float ScrollButtonFadeThreshold = 10f;

        /// <summary>
        /// Set from code, not the inspector. It must be assigned before init runs, because init
        /// reads IsVerticalDeckEditor; almost every member dereferences it.
        /// </summary>
        [NonSerialized] public DeckEditorUi DeckEditor;
        [SerializeField] public RectTransform FilterPanel;
        [SerializeField] public GameObject Panel;
        [SerializeField] public TextMeshProUGUI NameLabel;
        [SerializeField] public Text DeckCount;
        [SerializeField] public UITooltip DeckCountTooltip;
        [SerializeField] public Vector2 DeckCountTooltipBias;
        [SerializeField] public Button ScrollPrevButton;
        [SerializeField] public Button ScrollNextButton;
        /// <summary>
        /// Optional; played in 2D only when a new card is selected.
        /// </summary>
        [SerializeField] public MObject SelectSound;

        /// <summary>
        /// Fetched from Panel in init; Enable toggles it to turn input on or off for every card on
        /// the panel at once.
        /// </summary>
        private CanvasGroup canvasGroup = null;
        private bool initialized = false;
        /// <summary>
        /// True from OnBeginDrag(card), when DeckEditor declines the drag, until OnEndDrag(card).
        /// While true, card drags move the list instead of the card.
        /// </summary>
        private bool routeDragsToScrollRect = false;
        /// <summary>
        /// Set at drag start when both mouse axes read about zero. While true, pointer-enter events
        /// neither activate the panel nor reach the editor. Cleared at end of drag.
        /// </summary>
        private bool touchDrag = false;

        /// <summary>
        /// phantomCount, essenceOwned and essenceTotal are reset and rebuilt by each
        /// UpdateCardCount call; the deck-count tooltip reads the two essence totals.
        /// </summary>
        private uint phantomCount = 0;
        private uint essenceOwned = 0;
        private uint essenceTotal = 0;
        /// <summary>
        /// Holds the label's inspector colour, captured on first use, so the phantom colour can be
        /// undone later.
        /// </summary>
        private Color? defaultCountColor = null;
        /// <summary>
        /// The slug that SetFocusSlug last recorded; it is unfocused when replaced.
        /// </summary>
        private BaseCardSlug focusSlug = null;

        public Deck Deck { get { return DeckEditor.Deck; } }
        public BaseEditorCard SelectedCard { get { return DeckEditor.SelectedCard; } }

        public override bool IsDragging { get { return routeDragsToScrollRect; } }

        /// <summary>
        /// Coasting means the list is still moving after release. Checked only when no scroll drag
        /// is running, by comparing squared velocity against the squared threshold. Example:
        /// threshold 5 gives 25; velocity (3,4) has sqrMagnitude 25, which is not greater, so not
        /// coasting.
        /// </summary>
        public bool IsCoasting
        {
            get
            {
                if (!routeDragsToScrollRect)
                {
                    Vector2 velocity = scrollrect.velocity;
                    return velocity.sqrMagnitude > GlobalSingleton<GameDatabase>.Instance.uiData.CoastingVelocityThreshold.Square();
                }
                else
                    return false;
            }
        }

        public bool IsTouchDrag { get { return touchDrag; } }

        public float GetCanvasScaleFactor()
        {
            return DeckEditor.GetCanvasScaleFactor();
        }

        public bool IsDraggingCard { get { return DeckEditor.IsDragging; } }

        /// <summary>
        /// The deck panel plays no new-card effect, so callers get null.
        /// </summary>
        public ParticleSystem NewCardVfx { get { return null; } }

        public LerpToggleBase ScrollPrevButtonLerpToggle { get; private set; }
        public LerpToggleBase ScrollNextButtonLerpToggle { get; private set; }

        /// <summary>
        /// Cards can't take focus while a drag is scrolling the list.
        /// </summary>
        public bool CanFocus
        {
            get { return !IsDragging; }
        }

        /// <summary>
        /// Adds enter and exit entries to the EventTrigger on the count label, so hovering it shows
        /// the essence tooltip. Each call appends new entries, so this relies on Start running
        /// once.
        /// </summary>
        public void Start()
        {
            // Deck count tooltip
            if (XDebug.Verify(DeckCount != null))
            {
                EventTrigger eventTrigger = DeckCount.transform.GetComponent<EventTrigger>();
                if (XDebug.Verify(eventTrigger != null))
                {
                    EventTrigger.Entry eventEnter = new EventTrigger.Entry();
                    eventEnter.eventID = EventTriggerType.PointerEnter;
                    eventEnter.callback.AddListener((data) => { onPointerEnterDeckCount((PointerEventData)data); });
                    eventTrigger.triggers.Add(eventEnter);
                    EventTrigger.Entry eventExit = new EventTrigger.Entry();
                    eventExit.eventID = EventTriggerType.PointerExit;
                    eventExit.callback.AddListener((data) => { onPointerExitDeckCount((PointerEventData)data); });
                    eventTrigger.triggers.Add(eventExit);
                }
            }

            // Due to the way prefabs and gameObject activations work, sometimes
            // Start() callback is not getting called... So we need to 
            // delay-load these references and use on-demand lazy call-until-success initialization.
            init();
        }

        /// <summary>
        /// The flag is set before any work, so a failed lookup below is not retried on the next
        /// call.
        /// </summary>
        private void init()
        {
            if (!initialized)
            {
                // Needs to be initialized only once
                initialized = true;

                // The axis passed is the opposite of the editor's layout: a vertical deck editor
                // gives the horizontal axis.
                Init(this, DeckEditor.IsVerticalDeckEditor ?
                    RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical);

                canvasGroup = Panel.gameObject.GetComponent<CanvasGroup>();

                if (XDebug.Verify(ScrollPrevButton != null))
                    ScrollPrevButtonLerpToggle = ScrollPrevButton.GetComponent<LerpToggleBase>();

                if (XDebug.Verify(ScrollNextButton != null))
                    ScrollNextButtonLerpToggle = ScrollNextButton.GetComponent<LerpToggleBase>();
            }
        }

        /// <summary>
        /// Calls init first so canvasGroup and the button toggles exist. Listeners are removed
        /// before being added so repeated Show calls don't stack page handlers. Then the deck is
        /// refiltered, labels refreshed and input enabled.
        /// </summary>
        public void Show()
        {
            init();

            // Show scroll panel
            if (XDebug.Verify(Panel != null))
                Panel.SetActive(true);

            // Set scroll buttons
            if (XDebug.Verify(ScrollPrevButton != null && ScrollNextButton != null))
            {
                ScrollPrevButton.onClick.RemoveAllListeners();
                ScrollPrevButton.onClick.AddListener(() => { pagePrev(); });
                ScrollNextButton.onClick.RemoveAllListeners();
                ScrollNextButton.onClick.AddListener(() => { pageNext(); });
            }
            // Sets the fade state right away instead of waiting for the first scroll.
            updateScrollButtonVisibility();

            // Add deck cards
            toggleDeckFilter();
            UpdateCardCount();
            UpdateDeckName();

            // Enable all cards
            Enable(true);

            // Show Filter
            if (XDebug.Verify(FilterPanel != null))
            {
                FilterPanel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Only deactivates the panel and filter; the canvas group's interactable state is left as
        /// is, so the next Show turns it back on.
        /// </summary>
        public void Hide()
        {
            // Hide scroll panel
            if (XDebug.Verify(Panel != null))
                Panel.SetActive(false);

            // Hide filter
            if (XDebug.Verify(FilterPanel != null))
            {
                FilterPanel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Input flags are set on the panel's CanvasGroup, so they reach every child card and slug.
        /// </summary>
        public void Enable(bool value)
        {
            init();

            if (XDebug.Verify(canvasGroup != null))
            {
                canvasGroup.interactable = value;
                canvasGroup.blocksRaycasts = value;
            }
        }

        /// <summary>
        /// Calls the base scroll handling first, so the fade check reads the updated content
        /// position.
        /// </summary>
        public override void OnScroll(Vector2 vec)
        {
            base.OnScroll(vec);
            updateScrollButtonVisibility();
        }

        /// <summary>
        /// Skipped during zoom so the buttons keep their state. Horizontal example: content width
        /// 1000, viewport 400, threshold 10. At x=0, Prev is off (0 &gt; 10 fails) and Next is on
        /// (0 &lt; 590). At x=-595, Prev is on and Next is off (595 &lt; 590 fails). The vertical
        /// branch doesn't check `enabled`.
        /// </summary>
        private void updateScrollButtonVisibility()
        {
            if (!DeckEditor.IsZooming)
            {
                if (XDebug.Verify(ScrollPrevButtonLerpToggle != null && ScrollNextButtonLerpToggle != null))
                {
                    if (IsVertical)
                    {
                        ScrollPrevButtonLerpToggle.IsOn = (-Content.localPosition.y < Content.rect.height - ScrollButtonFadeThreshold);
                        ScrollNextButtonLerpToggle.IsOn = ((-Content.localPosition.y) - ScrollRect.viewport.rect.height > ScrollButtonFadeThreshold);
                    }
                    else
                    {
                        ScrollPrevButtonLerpToggle.IsOn = (enabled && -Content.localPosition.x > ScrollButtonFadeThreshold);
                        ScrollNextButtonLerpToggle.IsOn = (enabled && -Content.localPosition.x < Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold);
                    }
                }
            }
        }

        /// <summary>
        /// The normalized (0..1) position on the active axis. Reads give 0, and writes are dropped,
        /// if the scroll rect or editor is missing.
        /// </summary>
        private float scrollPosition
        {
            get
            {
                if (!XDebug.Verify(ScrollRect != null && DeckEditor != null))
                    return 0;

                if (IsVertical)
                    return ScrollRect.verticalNormalizedPosition;
                else
                    return ScrollRect.horizontalNormalizedPosition;
            }
            set
            {
                if (XDebug.Verify(ScrollRect != null && DeckEditor != null))
                {
                    if (IsVertical)
                        ScrollRect.verticalNormalizedPosition = value;
                    else
                        ScrollRect.horizontalNormalizedPosition = value;
                }
            }
        }

        /// <summary>
        /// Clamps the position just inside 0..1 before setting velocity, so the inertial slide
        /// slows to a stop instead of hitting the edge. The velocity is set on x only.
        /// </summary>
        private void setScrollRectVelocity(float velocity)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                // Clamp scroll position first so that the movement will come to a graceful stop after decceleration
                scrollPosition = Mathf.Clamp(scrollPosition, .0001f, .9999f);

                ScrollRect.velocity = new Vector2(velocity, 0);
            }
        }

        /// <summary>
        /// Filter callback: returns null to leave a card out of the deck list. Paths and Powers
        /// show only if the deck has them as a player modifier, with count 1. They are phantom when
        /// a relic set is given that lacks them; with a null set they are never phantom. Other
        /// cards show only if the deck holds at least one copy, and are phantom when the collection
        /// holds fewer. Example: 3 in deck and 1 owned gives Count 3 and phantom. A null collection
        /// counts as 0 owned.
        /// </summary>
        private EditorCardInfo getEditorCardInfo(Deck deck, ICardCollection collection, HashSet<GUID> relics, GUID cardguid)
        {
            if (deck == null)
                return null;

            CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid);
            if (data == null)
                return null;

            if (data.type == CardType.Path || data.type == CardType.Power)
            {
                if (!deck.HasPlayerModifier(cardguid))
                    return null;

                return new EditorCardInfo(cardguid, 0U, false, false, false)
                {
                    Count = 1,
                    isNew = false,
                    isOwned = true,
                    phantom = relics != null && !relics.Contains(cardguid),
                    allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid)
                };
            }

            uint countInCollection = collection == null ? 0 : collection.GetCardCount(cardguid);
            uint countInDeck = deck.GetCardCount(cardguid);
            if(countInDeck > 0)
            {
                return new EditorCardInfo(cardguid, 0U, false, false, false)
                {
                    Count = countInDeck,
                    CountInDeck = countInDeck,
                    CountInCollection = countInCollection,
                    isNew = false,
                    isOwned = true,
                    phantom = countInCollection < countInDeck,
                    allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid)
                };
            }
            else
                return null;
        }

        /// <summary>
        /// Replaces the base collection-style count with deck pips on each EditorCard.
        /// </summary>
        protected override void onCardAdded(BaseEditorCard card)
        {
            base.onCardAdded(card);

            //Ensure that we get pip count behaviors when filtering the deck, otherwise we just get
            //card count like in the collection
            EditorCard editorCard = card as EditorCard;
            if(editorCard != null)
            {
                uint countInCollection = DeckEditor.getCollectionCount(card.Guid);

                uint countInDeck = editorCard.Count;

                // The int cast stops the uint subtraction wrapping. Deck 2 and collection 5 wrap
                // to a huge uint, which casts to -3 and is clamped to 0; deck 3 and collection 1
                // give 2 unowned.
                uint unownedCount = (uint)Math.Max(0, (int)(countInDeck - countInCollection));

                editorCard.ShowPipCount(/*count in deck*/countInDeck, /*count in deck*/countInDeck, unownedCount);
            }
        }

        /// <summary>
        /// Rebuilds the deck list with a wide fixed filter, so the rules in getEditorCardInfo
        /// mostly decide what appears. The scroll position is saved first and restored when results
        /// arrive.
        /// </summary>
        private void toggleDeckFilter()
        {
            float pos = scrollPosition;

            FilterInfo filter = new FilterInfo
            {
                FilterFlags = EditorFilterFlags.ShowMana0 | EditorFilterFlags.ShowMana1 | EditorFilterFlags.ShowMana2 | EditorFilterFlags.ShowMana3
                    | EditorFilterFlags.ShowMana4 | EditorFilterFlags.ShowMana5
                    | EditorFilterFlags.ShowCreatures | EditorFilterFlags.ShowSpells | EditorFilterFlags.ShowLaneEnchantments | EditorFilterFlags.ShowArtifacts
                    | EditorFilterFlags.ShowCommons | EditorFilterFlags.ShowUncommons | EditorFilterFlags.ShowRares | EditorFilterFlags.ShowMythics
                    | EditorFilterFlags.ShowCost1 | EditorFilterFlags.ShowCost2 | EditorFilterFlags.ShowCost3 | EditorFilterFlags.ShowCost4 | EditorFilterFlags.ShowCost5 | EditorFilterFlags.ShowCost6Plus
                    | EditorFilterFlags.ShowPathsAndPowers
                    | EditorFilterFlags.ShowRegular | EditorFilterFlags.ShowPrestige,
                SearchString = null,
                dbgSearchString = ""
            };

            // Deck, collection and relics are read into locals now, so the async lambda uses the
            // values from the time of the request.
            var deck = Deck;
            var collection = DeckEditor.Collection;
            var relics = DeckEditor.Relics;

            // Cancels any filter still in flight, so rapid refreshes don't apply stale results
            // over newer ones.
            ApplyFilterAsyncCancellingPrevious(
                (GUID guid) => { return getEditorCardInfo(deck, collection, relics, guid); },
                filter,
                (results) =>
                {
                    //Restore scroll to previous position
                    scrollPosition = pos;
                });
        }

        public void RefreshCards()
        {
            toggleDeckFilter();
        }

        /// <summary>
        /// Slug mode hit-tests each slug against the screen mouse position. Card mode checks this
        /// frame's raycast results. The first match wins; returns null if nothing is under the
        /// pointer.
        /// </summary>
        public BaseEditorCard GetCardUnderPointer()
        {
            if (SlugMode)
            {
                foreach (BaseCardSlug slug in Slugs)
                    if (slug.ContainsPoint(UnityEngine.Input.mousePosition))
                    {
                        return slug.SourceCard;
                    }
            }
            else
            {
                var results = FramePointerData.Current.GetRaycastResults();
                foreach (BaseEditorCard card in Cards)
                    if (results.ContainsGameObject(card.gameObject))
                    {
                        return card;
                    }
            }
            return null;
        }

        /// <summary>
        /// Reselecting the current card does nothing. The old selection is cleared before its
        /// visuals are reset. If a slug can't be found, the method returns early and no card stays
        /// selected.
        /// </summary>
        public override void Select(BaseEditorCard card)
        {
            if (selectedCard == card)
                return;

            // Deselect current card
            if (selectedCard != null)
            {
                // Adjust the card's position on unselection
                var prevSelectedCard = selectedCard;
                selectedCard = null;

                if (SlugMode)
                {
                    var slug = findSlug(prevSelectedCard.Guid);
                    if (!XDebug.Verify(slug != null))
                        return;
                    slug.Focus(false);
                }
                else
                {
                    prevSelectedCard.Unselect();
                    prevSelectedCard.Unfocus();
                    // Selecting or focusing can move the card, so it is snapped back to its
                    // computed grid slot.
                    prevSelectedCard.transform.localPosition = CalcGridPosition(prevSelectedCard);
                }
            }

            if (card != null)
            {
                // Recorded before `selectedCard` is assigned, as the base type's last-selected
                // card.
                SetLastSelectedCard(card);

                selectedCard = card;
                if (SlugMode)
                {
                    var slug = findSlug(card.Guid);
                    if (!XDebug.Verify(slug != null))
                        return;
                    slug.Focus(true);
                }
                else
                {
                    card.Select();
                    card.Focus();
                    card.transform.localPosition = CalcGridPosition(card);
                }

                if (SelectSound != null)
                    SelectSound.Play2D();
            }
        }

        /// <summary>
        /// Makes this the editor's active panel on hover, unless a touch drag is running or the
        /// editor has selection turned off.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!touchDrag && DeckEditor.IsSelectionEnabled())
                DeckEditor.SetActivePanel(this);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
        }

        /// <summary>
        /// Card hovers are dropped during touch drags; exits always pass through so the editor can
        /// clear hover state.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if (!touchDrag)
                DeckEditor.OnPointerEnter(eventData, card);
        }

        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerExit(eventData, card);
        }

        /// <summary>
        /// The slug overloads map the slug to its source card and reuse the card handlers.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null))
                return;

            OnPointerEnter(eventData, slug.SourceCard);
        }

        public void OnPointerExit(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null))
                return;

            OnPointerExit(eventData, slug.SourceCard);
        }

        /// <summary>
        /// Stops any coasting as soon as the list is touched, so a press doesn't land on a moving
        /// card.
        /// </summary>
        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            // Stop movement immediately
            StopMovement();
        }

        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerDown(eventData, card);
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerUp(eventData, card);
        }

        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerClick(eventData, card);
        }

        public void OnPointerClick(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null && slug.SourceCard != null))
                return;

            DeckEditor.OnPointerClick(eventData, slug.SourceCard);
        }

        /// <summary>
        /// Always primes the scroll rect, because it isn't yet known whether the editor will take
        /// the drag as a card drag.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // Always pass initial drag to scroll rect since initial drag can still be non-horizontal/non-vertical movement (user may change their mind)
            scrollrect.OnInitializePotentialDrag(eventData);
        }

        /// <summary>
        /// Panel-level drag, with no card under it: hides card tooltips. Zero mouse-axis movement
        /// marks it as a touch drag.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            CardTooltipCollection.HideAll();
            touchDrag = (Mathf.Approximately(Input.GetAxis("Mouse X"), 0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0f));
        }

        /// <summary>
        /// DeckEditor.OnBeginDrag returns false when it does not take the card drag. In that case
        /// the drag is sent to the scroll rect for the rest of the gesture.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            routeDragsToScrollRect = false;
            if (!DeckEditor.OnBeginDrag(eventData, card))
            {
                routeDragsToScrollRect = true;
                CardTooltipCollection.HideAll();
                touchDrag = (Mathf.Approximately(Input.GetAxis("Mouse X"), 0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0f));
                scrollrect.OnBeginDrag(eventData);
            }
        }

        /// <summary>
        /// Follows the routing chosen at begin-drag, so a single gesture never switches between
        /// scrolling and card dragging.
        /// </summary>
        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
                scrollrect.OnDrag(eventData);
            else
                DeckEditor.OnDrag(eventData, card);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            touchDrag = false;
            selectCardUnderPointer();
        }

        /// <summary>
        /// Ends the scroll drag, or hands the end to the editor, then reselects whatever is now
        /// under the pointer.
        /// </summary>
        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if (routeDragsToScrollRect)
            {
                scrollrect.OnEndDrag(eventData);
                routeDragsToScrollRect = false;
                touchDrag = false;
            }
            else
                DeckEditor.OnEndDrag(eventData, card);
            selectCardUnderPointer();
        }

        /// <summary>
        /// Only selects cards owned by this panel, so cards from the collection side under the
        /// pointer are ignored.
        /// </summary>
        protected override void selectCardUnderPointer()
        {
            // Select EditorCard under pointer
            var card = FramePointerData.Current.GetPointerOverObject<EditorCard>();
            if (card != null)
            {
                var editorCard = card.GetComponent<EditorCard>();
                if (editorCard != null && editorCard.container == this)
                    DeckEditor.Select(editorCard);
            }
        }

        /// <summary>
        /// In slug mode the matching slug is zoomed instead of the card; if no slug exists, the
        /// result is null and nothing zooms.
        /// </summary>
        public override BaseEditorCard Zoom(BaseEditorCard card, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
        {
            // In deck view, zoom the corresponding slug
            if (SlugMode)
            {
                var slug = findSlug(card.Guid);
                if (slug == null)
                    return null;

                return base.Zoom(slug, zoomTarget, cardInfoPanel, onZoom);
            }

            // Zoom the card normally
            return base.Zoom(card, zoomTarget, cardInfoPanel, onZoom);
        }

        /// <summary>
        /// Mirrors Zoom: slug mode unzooms the slug, card mode uses the base unzoom.
        /// </summary>
        public override void Unzoom(BaseEditorCard card)
        {
            // In deck view, unzoom the corresponding slug
            if (SlugMode)
            {
                var slug = findSlug(card.Guid);
                if (slug != null)
                    slug.Unzoom();
            }
            else
                base.Unzoom(card);
        }

        public void OnUnzoomed(BaseEditorCard card)
        {
            DeckEditor.OnUnzoomed(card);
        }

        /// <summary>
        /// Skipped while no deck is loaded.
        /// </summary>
        public void UpdateDeckName()
        {
            if(XDebug.Verify(NameLabel != null) && Deck != null)
            {
                NameLabel.text = Deck.Name;
            }
        }

        /// <summary>
        /// Returns 0 when the editor or collection is missing, so callers can treat it as "none
        /// owned".
        /// </summary>
        private uint getCountInCollection(GUID cardGuid)
        {
            if (!XDebug.Verify(DeckEditor != null && DeckEditor.Collection != null))
                return 0;

            return DeckEditor.Collection.GetCardCount(cardGuid);
        }

        /// <summary>
        /// Example: 3 copies of a card, 1 owned, make amount 40. count grows by 3, essenceTotal by
        /// 120, phantomCount by 2 and essenceOwned by 40. Cards with no database entry add nothing.
        /// Each player modifier missing from the relic set adds one phantom. The label shows
        /// "count/minimum" and turns the phantom colour when any phantom exists.
        /// </summary>
        public void UpdateCardCount()
        {
            uint count = 0;
            phantomCount = 0;
            essenceOwned = 0;
            essenceTotal = 0;

            if (Deck != null)
            {
                foreach (var kv in Deck)
                {
                    var guid = kv.Key;
                    var c = kv.Value;

                    CardData data = MTSingleton<CardDatabase>.Instance.GetCardData(guid);
                    if (XDebug.Verify(data != null))
                    {
                        count += c;

                        CardCollection.ErrorReport makeError;
                        int makeAmount = CardCollection.GetMakeAmount(GlobalSingleton<ClientController>.Instance.GameSettings, data, out makeError);
                        essenceTotal += (uint)makeAmount * c;
                        // With no collection loaded, ownership is unknown, so neither phantoms nor
                        // owned essence are counted.
                        if (DeckEditor.Collection != null)
                        {
                            var ownedCount = DeckEditor.Collection.GetCardCount(guid);
                            if (ownedCount < c)
                            {
                                phantomCount += c - ownedCount;
                            }

                            // Math.Min keeps owned essence from exceeding the deck's needs: owning
                            // 5 of a card the deck uses twice counts only 2.
                            essenceOwned += (uint)makeAmount * Math.Min(c, ownedCount);
                        }
                    }
                }

                if(DeckEditor.Relics != null && Deck.PlayerModifiers != null)
                {
                    foreach(var relic in Deck.PlayerModifiers)
                    {
                        if (!DeckEditor.Relics.Contains(relic))
                        {
                            phantomCount++;
                        }
                    }
                }
            }

            if (XDebug.Verify(DeckCount != null))
            {
                DeckCount.text = string.Format("{0}/{1}", count, DeckEditor.MinDeckSize);
                // Captured once, before the first recolour, so later calls restore the original
                // colour and not the phantom one.
                if(defaultCountColor == null)
                {
                    defaultCountColor = DeckCount.color;
                }

                DeckCount.color = (phantomCount > 0) ? GameDatabase.UiData.CardNameColorPhantom : defaultCountColor.Value;
            }
        }

        /// <summary>
        /// Lowers a card's count to at most `count` and returns the resulting count. Example: 3
        /// capped to 2 returns 2; 3 capped to 0 removes the card and returns 0; 1 capped to 2 is
        /// unchanged and returns 1. A card that isn't listed returns 0.
        /// </summary>
        public uint SetCardMax(GUID cardguid, uint count)
        {
            var card = FindCard(cardguid) as EditorCard;
            if (card != null)
            {
                if (card.Count > count)
                {
                    card.Count = count;
                    card.SetupCountPlate();
                    if (count > 0)
                        return count;
                    else
                    {
                        RemoveCard(card);
                        return 0;
                    }
                }
                else
                    return card.Count;
            }
            else
                return 0;
        }

        public void ShowSlugs(bool value, bool delayRefresh = false)
        {
            showSlugs(value, delayRefresh);
        }

        /// <summary>
        /// Refreshes one card's pips and flags, using the same unowned clamp as onCardAdded. In
        /// slug mode it also updates the slug and the card inside it, which are kept in step for
        /// overlap display.
        /// </summary>
        public void UpdateCount(GUID cardGuid, uint numInCollection, uint numInDeck, bool phantom)
        {
            var card = FindCard(cardGuid) as EditorCard;
            if (card != null)
            {
                card.Phantom = phantom;
                card.SetupPipCount(numInDeck, numInDeck, (uint)System.Math.Max(0, (int)(numInDeck - numInCollection)));
                card.AllowGallery = card.IsOwned;

                // If in deck view, update its corresponding slug
                if (SlugMode)
                {
                    var slug = findSlug(cardGuid) as CardSlug;
                    if (slug != null)
                    {
                        slug.UpdateCount((int)numInDeck, (numInDeck > numInCollection));
                        // Update EditorCard for overlapping purposes.
                        var cardInSlug = slug.EditorCard;
                        if (XDebug.Verify(cardInSlug != null))
                        {
                            cardInSlug.IsOwned = (numInCollection != 0);
                            cardInSlug.Phantom = (numInDeck > numInCollection);
                            cardInSlug.AllowGallery = cardInSlug.IsOwned;
                            cardInSlug.SetupCount(numInCollection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the deck count from the deck itself and takes only the new collection count. A
        /// zoomed card shows its collection count; otherwise it gets deck pips with the unowned
        /// part.
        /// </summary>
        public void UpdateCountAfterCraft(GUID cardGuid, uint numInCollection)
        {
            var card = FindCard(cardGuid) as EditorCard;
            if (card == null)
                return;

            uint numInDeck = this.Deck.GetCardCount(cardGuid);
            card.IsOwned = (numInCollection != 0);
            card.Phantom = (numInDeck > numInCollection);
            card.AllowGallery = card.IsOwned;
            if (card.IsZoomed)
                card.SetupCount(numInCollection);
            else
                card.SetupPipCount(numInDeck, numInDeck, (uint)System.Math.Max(0, (int)(numInDeck - numInCollection)));

            // If in deck view, update its corresponding slug
            if (SlugMode)
            {
                var slug = findSlug(cardGuid) as CardSlug;
                if (slug != null)
                {
                    slug.UpdateCount((int)numInDeck, (numInDeck > numInCollection));
                    // Update EditorCard for overlapping purposes.
                    var cardInSlug = slug.EditorCard;
                    if (XDebug.Verify(cardInSlug != null))
                    {
                        cardInSlug.IsOwned = (numInCollection != 0);
                        cardInSlug.Phantom = (numInDeck > numInCollection);
                        cardInSlug.AllowGallery = cardInSlug.IsOwned;
                        cardInSlug.SetupCount(numInCollection);
                    }
                }
            }
        }

        /// <summary>
        /// The tooltip shows the essence shortage against the total. Example: total 120 and owned
        /// 40 gives 80. Owned can't exceed total, because each card adds its make amount times
        /// min(copies, owned) ≤ copies.
        /// </summary>
        private void onPointerEnterDeckCount(PointerEventData data)
        {
            if (XDebug.Verify(DeckCountTooltip != null))
            {
                TooltipManager<UITooltip>.ShowTooltip(DeckCount.gameObject, DeckCountTooltipBias
                , DeckCountTooltip,
                (t) =>
                {
                    DeckBuildTooltip deckBuildTooltip = t as DeckBuildTooltip;
                    if (XDebug.Verify(deckBuildTooltip != null))
                    {
                        //Investments = shortage
                        int investments = (int)(essenceTotal - essenceOwned);
                        deckBuildTooltip.Init(investments, (int)(essenceTotal));
                    }
                    return true;
                }
                );
            }
        }

        /// <summary>
        /// Hides the tooltip anchored on the count label.
        /// </summary>
        private void onPointerExitDeckCount(PointerEventData data)
        {
            if(DeckCountTooltip != null)
            {
                TooltipManager<UITooltip>.HideTooltip(DeckCount.gameObject);
            }
        }

        /// <summary>
        /// The slug drag overloads ignore null slugs and forward to the matching card handlers, so
        /// slugs and cards share one routing path.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug == null)
                return;

            OnInitializePotentialDrag(eventData, slug.SourceCard);
        }

        public void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug == null)
                return;

            // Clears the focused slug before the drag starts, so no slug stays highlighted while
            // the drag moves things.
            SetFocusSlug(null);

            OnBeginDrag(eventData, slug.SourceCard);
        }

        public void OnDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug == null)
                return;

            OnDrag(eventData, slug.SourceCard);
        }

        public void OnEndDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (slug == null)
                return;

            OnEndDrag(eventData, slug.SourceCard);
        }

        /// <summary>
        /// Unfocuses the old slug only if it is still active, to avoid touching a hidden one. The
        /// new slug is stored but not focused here.
        /// </summary>
        public void SetFocusSlug(BaseCardSlug slug)
        {
            if (this.focusSlug != null && focusSlug.isActiveAndEnabled)
                focusSlug.Unfocus();
            focusSlug = slug;
        }
    }
}
