/*
 * Runs the deck editor's collection panel: a scrollable grid or slug list of cards from the
 * editor's collection, narrowed by a CardFilters instance, with pointer and drag events on cards
 * passed on to the owning DeckEditorUi. Filter edits, Q-mode changes and refresh requests all go
 * through applyFilterAsyncCancellingPrevious. That method starts an async filter in the base class
 * and, when it completes, restores the scroll position, updates scroll-button visibility and
 * per-filter counts, and sets the no-match text. A drag that starts on a card is first offered to
 * the deck editor; if the editor declines, the drag goes to the scroll rect until it ends. Start,
 * Show and Enable each call init, which does its setup only once.
 */
using Moona;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;
using System;
using System.Linq;
using BrisaTec;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Card-level pointer callbacks that take a BaseEditorCard come through IEditorCardContainer;
    /// the overloads without a card come straight from the event system for the panel itself.
    /// </summary>
    public class DeckEditorCollectionUi : CardScrollUi, IEditorCardContainer, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IBeginDragHandler, IEndDragHandler
    {
        public DeckEditorUi DeckEditor;
        public GameObject Panel;
        public CardFilters filters;
        public TypogenicText NoMatchText;

        public Button ScrollPrevButton, ScrollNextButton;
        public ParticleSystem newCardVfx;
        /// <summary>
        /// Margin in the content's local units that updateScrollButtonVisibility uses when deciding
        /// whether each paging button is on.
        /// </summary>
        public float ScrollButtonFadeThreshold = 10;

        public ICardCollection Collection { get { return DeckEditor.Collection; } }

        public Deck Deck { get { return DeckEditor.Deck; } }

        public CardFilters Filters { get { return filters; } }

        public BaseEditorCard SelectedCard { get { return DeckEditor.SelectedCard; } }

        /// <summary>
        /// True only while a drag that began on a card has been handed to the scroll rect, not
        /// while the deck editor drags a card.
        /// </summary>
        public override bool IsDragging { get { return routeDragsToScrollRect; } }

        /// <summary>
        /// Compares squared velocity with the squared threshold, so no square root is needed; a
        /// threshold of 5 means coasting above a squared speed of 25.
        /// </summary>
        public bool IsCoasting { get { return !routeDragsToScrollRect && scrollrect.velocity.sqrMagnitude > GlobalSingleton<GameDatabase>.Instance.uiData.CoastingVelocityThreshold.Square(); } }

        public bool IsTouchDrag { get { return touchDrag; } }

        /// <summary>
        /// Always false here; card drags from this panel are carried out by the deck editor.
        /// </summary>
        public bool IsDraggingCard { get { return false; } }

        public float GetCanvasScaleFactor() { return DeckEditor.GetCanvasScaleFactor(); }

        public ParticleSystem NewCardVfx { get { return newCardVfx; } }

        public LerpToggleBase ScrollPrevButtonLerpToggle { get; private set; }
        public LerpToggleBase ScrollNextButtonLerpToggle { get; private set; }

        private CanvasGroup canvasGroup;
        
        private bool initialized;

        /// <summary>
        /// Set in the card OnBeginDrag when DeckEditor.OnBeginDrag returns false, and cleared in
        /// the card OnEndDrag.
        /// </summary>
        private bool routeDragsToScrollRect;
        /// <summary>
        /// True when a drag began with zero mouse-axis movement, which this code treats as a touch
        /// drag.
        /// </summary>
        private bool touchDrag;

        /// <summary>
        /// Last filter result kept so that UpdateCardCount called with no argument can recompute
        /// counts against it.
        /// </summary>
        private CardFilterResult cardFilterResult;
        
        public override bool HasPendingFilterOperation { get { return base.HasPendingFilterOperation || filters != null && filters.HasPendingFilterOperation; } }
        
        public void Start()
        {
            init();
        }
        
        private void OnDestroy()
        {
            // After the application has quit, the unsubscribe is skipped so teardown does not
            // reach for the ClientController singleton.
            if(!ClientController.HasApplicationQuit)
                GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged -= OnQModeEnableChanged;
        }

        private void init()
        {
            // Guard so calls from Start, Show and Enable neither re-run base.Init nor subscribe to
            // OnQModeEnableChanged a second time.
            if(initialized)
                return;
            
            initialized = true;
            
            base.Init(this, RectTransform.Axis.Vertical);

            canvasGroup = Panel.gameObject.GetComponent<CanvasGroup>();
            
            if(XDebug.Verify(ScrollPrevButton != null))
                ScrollPrevButtonLerpToggle = ScrollPrevButton.GetComponent<LerpToggleBase>();
            
            if(XDebug.Verify(ScrollNextButton != null))
                ScrollNextButtonLerpToggle = ScrollNextButton.GetComponent<LerpToggleBase>();

            GlobalSingleton<ClientController>.Instance.OnQModeEnableChanged += OnQModeEnableChanged;
        }
        
        public void Show()
        {
            init();
            
            if(XDebug.Verify(Panel != null))
                Panel.SetActive(true);

            if(NoMatchText != null)
                NoMatchText.Text = "";
            
            if(XDebug.Verify(ScrollPrevButton != null && ScrollNextButton != null))
            {
                // Listeners are cleared before adding, so repeated Show calls don't stack handlers
                // that would page several times per click.
                ScrollPrevButton.onClick.RemoveAllListeners();
                ScrollPrevButton.onClick.AddListener(() => { pagePrev(); });

                ScrollNextButton.onClick.RemoveAllListeners();
                ScrollNextButton.onClick.AddListener(() => { pageNext(); });
            }
            
            updateScrollButtonVisibility();

            Enable(true);
        }

        public void ShowSlugs(bool value, bool delayRefresh=false)
        {
            showSlugs(value, delayRefresh);
        }

        public void RefreshCards() { applyFilterAsyncCancellingPrevious(); }

        public void ResetFilter()
        {
            // Draft filtering shows wild, regular and prestige cards regardless of saved settings;
            // otherwise the three flags come from the saved EditorShowCards mask.
            if(DeckEditor.DraftFilter)
            {
                filters.FilterWildCards = true;
                filters.FilterRegularCards = true;
                filters.FilterPrestigeCards = true;
            }
            else
            {
                filters.FilterWildCards = GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowCards.HasFlag(SettingsController.FilterShowCardsMisc.Wild);
                filters.FilterRegularCards = GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowCards.HasFlag(SettingsController.FilterShowCardsMisc.Regular);
                filters.FilterPrestigeCards = GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowCards.HasFlag(SettingsController.FilterShowCardsMisc.Prestige);
            }

            filters.InitButtons(onFiltersChanged, Collection, Deck, DeckEditor.DraftFilter);

            // The compact (slug) toggle is only wired up in the horizontal layout.
            if(!IsVertical)
                filters.InitButtonCompact((value) => { DeckEditor.ShowSlugs(value); }, GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorSlugMode);

            applyFilterAsyncCancellingPrevious();

            // Bit i of CardColorFlags maps to ManaType i for i from 0 to 5; flags 0b000101 turn on
            // gems 0 and 2 and turn off the rest. IgnoreToggle is raised around the loop and
            // lowered in finally even if SetGemFilter throws, then Apply runs once.
            if(!DeckEditor.DraftFilter && Deck.CardColorFlags != 0) // non-draft decks always get their color filters set
            {
                ++filters.IgnoreToggle;
                try { for(int i = 0; i < 6; ++i) filters.SetGemFilter((ManaType)i, (Deck.CardColorFlags & (1u << i)) != 0); }
                finally
                {
                    --filters.IgnoreToggle;
                    filters.Apply();
                }
            }
        }

        /// <summary>
        /// Outside draft mode the current wild, regular and prestige toggles are saved to settings,
        /// and the setting is written only when the mask differs. Every change then re-runs the
        /// filter.
        /// </summary>
        private void onFiltersChanged( )
        {
            if(!DeckEditor.DraftFilter)
            {
                // With wild and prestige on and regular off, filter ends as Wild | Prestige.
                SettingsController.FilterShowCardsMisc filter = 0;
                filter |= (filters.FilterWildCards ? SettingsController.FilterShowCardsMisc.Wild : 0);
                filter |= (filters.FilterRegularCards ? SettingsController.FilterShowCardsMisc.Regular : 0);
                filter |= (filters.FilterPrestigeCards ? SettingsController.FilterShowCardsMisc.Prestige : 0);

                if(GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowCards != filter)
                    GlobalSingleton<SettingsController>.GetOrCreateInstance().EditorShowCards = filter;
            }

            applyFilterAsyncCancellingPrevious();
        }

        public void Hide()
        {
            if(XDebug.Verify(Panel != null))
                Panel.SetActive(false);
        }

        public void Enable(bool value)
        {
            init();

            if(XDebug.Verify(canvasGroup != null))
            {
                canvasGroup.interactable = value;
                canvasGroup.blocksRaycasts = value;
            }
        }

        public override void OnScroll(Vector2 vec)
        {
            base.OnScroll(vec);

            updateScrollButtonVisibility();
        }
        /// <summary>
        /// Skipped while the deck editor is zooming a card. Horizontal example: content width 1000,
        /// viewport 400, threshold 10, so Next stays on while -x &lt; 590 and Prev turns on once -x
        /// &gt; 10.
        /// </summary>
        private void updateScrollButtonVisibility()
        {
            if(DeckEditor.IsZooming)
                return;

            if(XDebug.Verify(ScrollPrevButtonLerpToggle != null && ScrollNextButtonLerpToggle != null))
            {
                if(IsVertical)
                {
                    ScrollPrevButtonLerpToggle.IsOn = (-Content.localPosition.y < (Content.rect.height - ScrollButtonFadeThreshold));
                    ScrollNextButtonLerpToggle.IsOn = (-Content.localPosition.y - ScrollRect.viewport.rect.height) > ScrollButtonFadeThreshold;
                }
                else
                {
                    ScrollPrevButtonLerpToggle.IsOn = -Content.localPosition.x > ScrollButtonFadeThreshold;
                    ScrollNextButtonLerpToggle.IsOn = -Content.localPosition.x < (Content.rect.width - ScrollRect.viewport.rect.width - ScrollButtonFadeThreshold);
                }
            }
        }

        // Gets counts for each card on a per-collection basis
        private EditorCardInfo getEditorCardInfo(ICardCollection collection, Deck deck, GUID cardguid)
        {
            // Checks the Collection property, not the parameter, so no info is built while the
            // editor has no collection.
            if(Collection == null) //this is possible if somebody comes back to deck editor from replay menu in NPE
                return null;

            // Starts from a zeroed record that the lines below overwrite, so a failed collection
            // or deck check leaves that count at 0.
            EditorCardInfo cardinfo = new EditorCardInfo(cardguid, 0, false, false, false);

            uint collCardCount = 0;
            uint deckCardCount = 0;
            bool isNew = false;

            if(XDebug.Verify(collection != null))
            {
                collCardCount = collection.GetCardCount(cardguid);

                // The new flag is only queried for owned cards; unowned cards are never reported
                // as new.
                if(collCardCount > 0)
                    isNew = collection.GetIsNew(cardguid);
            }

            if(XDebug.Verify(deck != null))
                deckCardCount = deck.GetCardCount(cardguid);

            cardinfo.Count = cardinfo.CountInCollection = collCardCount;
            cardinfo.CountInDeck = deckCardCount;
            cardinfo.isNew = isNew;
            cardinfo.isOwned = collCardCount != 0u;
            // Gallery access is false whenever ClientController has not been instantiated.
            cardinfo.allowGallery = GlobalSingleton<ClientController>.IsInstantiated && GlobalSingleton<ClientController>.Instance.AllowGallery(cardguid);

            return cardinfo;
        }

        /// <summary>
        /// Shows how many copies in the deck exceed the copies owned. Deck 3 and collection 1 give
        /// a diff of 2. Deck 1 and collection 3 wrap the uint subtraction, the int cast gives -2,
        /// and Math.Max makes it 0.
        /// </summary>
        protected override void onCardAdded(BaseEditorCard card)
        {
            base.onCardAdded(card);

            EditorCard realCard = card as EditorCard;

            if(realCard != null)
            {
                uint deckCount = Deck != null ? Deck.GetCardCount(card.Guid) : 0u;
                uint collectionCount = Collection?.GetCardCount(card.Guid) ?? 0u;
                int diff = Math.Max(0, (int)(deckCount - collectionCount));
                realCard.ShowPipCount(collectionCount, deckCount, (uint)diff);
            }
        }

        private void filterCompleteCallback(CardFilterResult results, float pos)
        {
            // Restores the horizontal position captured before filtering, then OnScroll with a
            // zero delta refreshes the paging buttons.
            scrollrect.horizontalNormalizedPosition = pos;

            OnScroll(Vector2.zero);

            UpdateCardCount(results);

            if(results != null && NoMatchText != null)
            {
                // An empty match list shows the localized no-match message; any match clears it.
                bool noCards = results.MatchingCards.Count == 0;
                NoMatchText.Text = noCards ? Localization.Get("NoFilterMatch") : "";
            }
        }

        public void UpdateCardCount(CardFilterResult results = null)
        {
            // A null argument keeps the previous result, so counts can be refreshed after deck
            // edits without re-filtering.
            if(results != null)
                cardFilterResult = results;

            filters.UpdateCounts(cardFilterResult, guid => getEditorCardInfo(Collection, Deck, guid));
        }

        private void OnQModeEnableChanged(object sender, EventArgs args)
        {
            applyFilterAsyncCancellingPrevious();
        }

        //the base method accepts filter delegate, but we can't use localized rarity name (LegendaryRarity filter's QModeDelegate()) in some cases (e.g. from worker thread, like inside ICardCollection.CardMatches())
        private void applyFilterAsyncCancellingPrevious()
        {
            // Cleared because the filter rebuilds the card objects.
            DeckEditor.PendingKeyboardZoomCard = null; //the card is about to be invalidated

            // Captured now so the completion callback can put the scroll back where it was.
            float horizPos = scrollrect.horizontalNormalizedPosition;

            // Collection and deck are copied to locals so the info delegate uses the instances
            // current at the time of the call.
            ICardCollection collection = Collection;
            Deck deck = Deck;

            // The callback only touches the panel if it still exists in the scene and is active
            // and enabled when results arrive.
            ApplyFilterAsyncCancellingPrevious(guid => getEditorCardInfo(collection, deck, guid),
                                               filters.GetFilterInfo(),
                                               results => { if(this.ExistsInScene() && isActiveAndEnabled)
                                                                filterCompleteCallback(results, horizPos);
                                                          });
        }

        void Update() { base.Update(); }

        private bool isCardInThis(BaseEditorCard card) { return card != null && card.container == this; }

        public BaseEditorCard GetCardUnderPointer()
        {
            // Returns the first card in Cards whose GameObject is among this frame's raycast hits,
            // or null. Each card is cast to Component for its GameObject.
            var results = FramePointerData.Current.GetRaycastResults();

            foreach(var card in Cards)
            {
                if(results.ContainsGameObject((card as Component).gameObject))
                    return card;
            }

            return null;
        }

        /// <summary>
        /// Unselects the old card, then selects the new one. In slug mode only the slug with the
        /// matching Guid gains or loses focus. If that slug is not found in the unselect step, the
        /// method returns with nothing selected.
        /// </summary>
        public override void Select(BaseEditorCard card)
        {
            // Guard against non-change
            if(selectedCard == card)
                return;

            if(selectedCard != null) // clear current selection
            {
                BaseEditorCard cardToUnselect = selectedCard;
                // Cleared before Unselect and Unfocus run on the old card.
                selectedCard = null;

                if(SlugMode)
                {
                    BaseCardSlug slug = findSlug(cardToUnselect.Guid);

                    if(!XDebug.Verify(slug != null))
                        return;

                    slug.Focus(false);
                }
                else
                {
                    cardToUnselect.Unselect();
                    cardToUnselect.Unfocus();
                    // Puts the card back at the position CalcGridPosition gives it once its
                    // selection state has changed.
                    cardToUnselect.transform.localPosition = CalcGridPosition(cardToUnselect);

                    // The hover-off sound is silent while the deck editor is dragging.
                    if(!DeckEditor.IsDragging)
                        GlobalSingleton<AudioData>.Instance.GameplayCardHoverOff?.Play2D();
                }
            }

            if(card != null)
            {
                SetLastSelectedCard(card);

                selectedCard = card;

                if(SlugMode)
                {
                    BaseCardSlug slug = findSlug(card.Guid);

                    if(!XDebug.Verify(slug != null))
                        return;

                    slug.Focus(true);
                }
                else
                {
                    card.Select();
                    card.Focus();
                    card.transform.localPosition = CalcGridPosition(card);

                    GlobalSingleton<AudioData>.Instance.GameplayCardHoverOn?.Play2D();
                }
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Touch drags and disabled selection leave the active panel unchanged.
            if(touchDrag || !DeckEditor.IsSelectionEnabled())
                return;

            DeckEditor.SetActivePanel(this);
        }

        public void OnPointerExit(PointerEventData eventData) {}

        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            if(touchDrag)
                return;

            DeckEditor.OnPointerEnter(eventData, card);
        }

        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            DeckEditor.OnPointerExit(eventData, card);

            // Moving the pointer off a card clears its new flag in the collection.
            if(Collection != null)
                Collection.SetIsNew(card.Guid, false);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            // Pressing on the panel stops any coasting scroll.
            StopMovement();
        }

        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card) { DeckEditor.OnPointerDown(eventData, card); }
        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card) { DeckEditor.OnPointerUp(eventData, card); }
        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card) { DeckEditor.OnPointerClick(eventData, card); }

        /// <summary>
        /// Lets the scroll rect prepare for a drag that may later be routed to it.
        /// </summary>
        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card) { scrollrect.OnInitializePotentialDrag(eventData); }

        public void OnBeginDrag(PointerEventData eventData)
        {
            CardTooltipCollection.HideAll();

            // No mouse-axis movement at drag start is taken to mean a touch.
            touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0.0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0.0f);
        }

        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // Reset first, so a drag the deck editor accepts is never sent to the scroll rect.
            routeDragsToScrollRect = false;

            if(!DeckEditor.OnBeginDrag(eventData, card))
            {
                routeDragsToScrollRect = true;

                CardTooltipCollection.HideAll();

                touchDrag = Mathf.Approximately(Input.GetAxis("Mouse X"), 0.0f) && Mathf.Approximately(Input.GetAxis("Mouse Y"), 0.0f);
                scrollrect.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // While the scroll rect owns the drag, the deck editor gets no OnDrag calls.
            if(routeDragsToScrollRect)
            {
                scrollrect.OnDrag(eventData);
                return;
            }

            DeckEditor.OnDrag(eventData, card);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            touchDrag = false;
            // After any drag ends, the card now under the pointer becomes selected, if it belongs
            // to this panel.
            selectCardUnderPointer();
        }

        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            if(routeDragsToScrollRect)
            {
                scrollrect.OnEndDrag(eventData);
                routeDragsToScrollRect = false;
                touchDrag = false;
            }
            else DeckEditor.OnEndDrag(eventData, card);

            selectCardUnderPointer();
        }

        public override void Unzoom(BaseEditorCard card)
        {
            base.Unzoom(card);

            EditorCard realCard = card as EditorCard;

            // Hides the numeric copy count that may have been shown while zoomed.
            if(realCard != null)
                realCard.ShowNumericCount = false;
        }

        public void OnUnzoomed(BaseEditorCard card)
        {
            // In slug mode no card is reselected under the pointer after unzooming.
            if(!SlugMode)
                selectCardUnderPointer();

            DeckEditor.OnUnzoomed(card);
        }

        protected override void selectCardUnderPointer()
        {
            var overObj = FramePointerData.Current.GetPointerOverObject<EditorCard>();

            if(overObj != null)
            {
                var card = overObj.GetComponent<EditorCard>();

                // Only cards in this container are selected, so a card from another panel under
                // the pointer is ignored.
                if(card != null && card.container == this)
                    DeckEditor.Select(card);
            }
        }
    }
}
