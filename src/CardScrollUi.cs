using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Lays the cards that pass the current filter out in a grid inside scrollrect's content.
    /// With a vertical axis the grid has as many columns as fit the viewport width and grows
    /// downwards; with a horizontal axis it has as many rows as fit the viewport height and grows
    /// to the right (cards are then numbered column by column). In slug mode the same order is
    /// shown as slugs, each in a slug cell. Positions are content-local, measured from the
    /// top-left corner of the content's rect, whatever its pivot.
    /// </summary>
    public class CardScrollUi : MonoBehaviour
    {
        public ScrollRect scrollrect;

        [Header("Card grid")]
        public Margin GridMargin = new Margin(10, 10, 10, 10);
        public Vector2 CellSpacing = new Vector2(10, 10);
        /// <summary>Local scale of a card under the content (card units to content units).</summary>
        public float CardScale = 100f;
        /// <summary>Local z of the selected card, lifting it off the grid.</summary>
        public float SelectedCardZ = -20f;

        [Header("Slugs")]
        public Vector2 SlugCellSize = new Vector2(300, 48);
        public float SlugScale = 1f;

        [Header("Scrolling")]
        public float ScrollToTargetTime = 0.25f;
        /// <summary>How many candidate cards the filter examines per frame.</summary>
        public int FilterCardsPerFrame = 250;

        protected IEditorCardContainer container;
        protected BaseEditorCard selectedCard;

        private RectTransform.Axis axis = RectTransform.Axis.Vertical;
        private readonly List<BaseEditorCard> cards = new List<BaseEditorCard>();
        private readonly List<BaseCardSlug> slugs = new List<BaseCardSlug>();
        private BaseEditorCard lastSelectedCard;
        private BaseEditorCard zoomedCard;
        private bool slugMode;
        private bool layoutPending;
        private Vector2 lastViewportSize;

        private Coroutine filterCoroutine;
        private int filterVersion;
        private bool filterPending;
        private Func<GUID, EditorCardInfo> lastGetCardInfo;
        private FilterInfo lastFilter;

        private bool scrolling;
        private float scrollFrom;
        private float scrollTo;
        private float scrollElapsed;
        private float scrollDuration;

        private static List<GUID> sortedCardGuids;
        private static CardDatabase sortedCardDatabase;
        private static int sortedCardCount;

        #region Properties
        public List<BaseEditorCard> Cards { get { return cards; } }
        public List<BaseCardSlug> Slugs { get { return slugs; } }
        public bool SlugMode { get { return slugMode; } }
        public ScrollRect ScrollRect { get { return scrollrect; } }
        public RectTransform Content { get { return scrollrect != null ? scrollrect.content : null; } }
        public bool IsVertical { get { return axis == RectTransform.Axis.Vertical; } }
        public virtual bool IsDragging { get { return false; } }
        public bool IsScrolling { get { return scrolling; } }
        public virtual bool HasPendingFilterOperation { get { return filterPending; } }
        public BaseEditorCard LastSelectedCard { get { return lastSelectedCard; } }

        public bool HasVelocity
        {
            get
            {
                if (scrollrect == null)
                    return false;
                float threshold = GlobalSingleton<GameDatabase>.IsInstantiated ? GlobalSingleton<GameDatabase>.Instance.uiData.CoastingVelocityThreshold : 1f;
                return scrollrect.velocity.sqrMagnitude > threshold * threshold;
            }
        }

        public float VerticalNormalizedPosition
        {
            get { return scrollrect != null ? scrollrect.verticalNormalizedPosition : 0f; }
            set { if (scrollrect != null) scrollrect.verticalNormalizedPosition = Mathf.Clamp01(value); }
        }

        public float HorizontalNormalizedPosition
        {
            get { return scrollrect != null ? scrollrect.horizontalNormalizedPosition : 0f; }
            set { if (scrollrect != null) scrollrect.horizontalNormalizedPosition = Mathf.Clamp01(value); }
        }

        private Vector2 viewportSize
        {
            get
            {
                if (scrollrect == null)
                    return Vector2.zero;
                RectTransform viewport = scrollrect.viewport != null ? scrollrect.viewport : scrollrect.GetComponent<RectTransform>();
                return viewport != null ? viewport.rect.size : Vector2.zero;
            }
        }

        /// <summary>
        /// Size of one grid cell in content units: a card (or slug) plus spacing.
        /// </summary>
        private Vector2 cellSize
        {
            get
            {
                if (slugMode)
                    return new Vector2(Mathf.Max(1f, SlugCellSize.x * SlugScale), Mathf.Max(1f, SlugCellSize.y * SlugScale));

                Vector3 cardSize = GlobalSingleton<GameDatabase>.IsInstantiated ? GameDatabase.UiData.CardSize : new Vector3(2.5f, 3.5f, 0f);
                return new Vector2(Mathf.Max(1f, cardSize.x * CardScale + CellSpacing.x), Mathf.Max(1f, cardSize.y * CardScale + CellSpacing.y));
            }
        }

        public float CellWidth { get { return cellSize.x; } }
        public float CellHeight { get { return cellSize.y; } }

        /// <summary>
        /// Cells across the fixed axis: columns of a vertical grid, rows of a horizontal one.
        /// </summary>
        private int cellsAcross
        {
            get
            {
                Vector2 view = viewportSize;
                Vector2 cell = cellSize;
                if (IsVertical)
                    return Mathf.Max(1, Mathf.FloorToInt((view.x - GridMargin.Left - GridMargin.Right) / cell.x));
                return Mathf.Max(1, Mathf.FloorToInt((view.y - GridMargin.Top - GridMargin.Bottom) / cell.y));
            }
        }

        /// <summary>
        /// Columns of the whole grid.
        /// </summary>
        public int GridWidth
        {
            get
            {
                int count = itemCount;
                if (IsVertical)
                    return Mathf.Min(cellsAcross, Mathf.Max(count, 1));
                return (count + cellsAcross - 1) / cellsAcross;
            }
        }

        /// <summary>
        /// Rows of the whole grid.
        /// </summary>
        public int GridHeight
        {
            get
            {
                int count = itemCount;
                if (IsVertical)
                    return (count + cellsAcross - 1) / cellsAcross;
                return Mathf.Min(cellsAcross, Mathf.Max(count, 1));
            }
        }

        /// <summary>
        /// Whole columns that fit the viewport (at least 1).
        /// </summary>
        public int PageWidth
        {
            get { return Mathf.Max(1, Mathf.FloorToInt((viewportSize.x - GridMargin.Left - GridMargin.Right) / cellSize.x)); }
        }

        /// <summary>
        /// Whole rows that fit the viewport (at least 1).
        /// </summary>
        public int PageHeight
        {
            get { return Mathf.Max(1, Mathf.FloorToInt((viewportSize.y - GridMargin.Top - GridMargin.Bottom) / cellSize.y)); }
        }

        /// <summary>
        /// The scrollable height: content height less viewport height (0 when all fits).
        /// </summary>
        public float DenormalizedHeight
        {
            get
            {
                RectTransform content = Content;
                return content == null ? 0f : Mathf.Max(0f, content.rect.height - viewportSize.y);
            }
        }

        /// <summary>
        /// The scrollable width: content width less viewport width (0 when all fits).
        /// </summary>
        public float DenormalizedWidth
        {
            get
            {
                RectTransform content = Content;
                return content == null ? 0f : Mathf.Max(0f, content.rect.width - viewportSize.x);
            }
        }

        private int itemCount { get { return cards.Count; } }
        #endregion

        #region Setup
        /// <summary>
        /// axis is the scrolling direction. The content is anchored at its parent's top-left
        /// corner; its pivot is the scene's.
        /// </summary>
        public void Init(IEditorCardContainer container, RectTransform.Axis axis)
        {
            this.container = container;
            this.axis = axis;

            if (scrollrect == null)
                scrollrect = GetComponentInChildren<ScrollRect>();

            if (!XDebug.Verify(scrollrect != null && scrollrect.content != null))
                return;

            scrollrect.vertical = IsVertical;
            scrollrect.horizontal = !IsVertical;

            RectTransform content = scrollrect.content;
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(0f, 1f);

            scrollrect.onValueChanged.RemoveListener(OnScroll);
            scrollrect.onValueChanged.AddListener(OnScroll);

            lastViewportSize = viewportSize;
            resizeContent();
            // The list starts at its top-left.
            scrollrect.normalizedPosition = new Vector2(0f, 1f);
        }

        /// <summary>
        /// Sizes the content to the grid, its top-left corner staying in place, and moves every
        /// card and slug to its cell.
        /// </summary>
        protected void resizeContent()
        {
            layoutPending = false;

            RectTransform content = Content;
            if (content == null)
                return;

            Vector2 topLeft = content.anchoredPosition + new Vector2(content.rect.xMin, content.rect.yMax);
            Vector2 view = viewportSize;
            Vector2 cell = cellSize;
            if (IsVertical)
            {
                float height = GridMargin.Top + GridMargin.Bottom + GridHeight * cell.y;
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, view.x);
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(view.y, height));
            }
            else
            {
                float width = GridMargin.Left + GridMargin.Right + GridWidth * cell.x;
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(view.x, width));
                content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, view.y);
            }
            content.anchoredPosition = topLeft - new Vector2(content.rect.xMin, content.rect.yMax);

            Vector3 cardScale = new Vector3(CardScale, CardScale, CardScale);
            for (int i = 0; i < cards.Count; ++i)
            {
                BaseEditorCard card = cards[i];
                if (card == null)
                    continue;
                if (card.info != null)
                    card.info.index = i;
                // Cards away in a zoom keep their pose; they return to their cell on unzoom.
                if (card.IsIdle || card.state == BaseEditorCard.State.Dragging)
                {
                    card.transform.localScale = cardScale;
                    card.transform.localRotation = Quaternion.identity;
                    card.transform.localPosition = CalcGridPosition(card);
                }
            }

            for (int i = 0; i < slugs.Count; ++i)
            {
                BaseCardSlug slug = slugs[i];
                if (slug == null)
                    continue;
                slug.transform.localScale = new Vector3(SlugScale, SlugScale, SlugScale);
                slug.transform.localPosition = calcCellCenter(i);
            }
        }

        /// <summary>
        /// Cell centre of the index-th item, content-local (y grows downwards as negative).
        /// </summary>
        private Vector3 calcCellCenter(int index)
        {
            Vector2 cell = cellSize;
            int across = cellsAcross;
            int col, row;
            if (IsVertical)
            {
                col = index % across;
                row = index / across;
            }
            else
            {
                col = index / across;
                row = index % across;
            }
            Rect content = Content.rect;
            float x = content.xMin + GridMargin.Left + (col + 0.5f) * cell.x;
            float y = content.yMax - (GridMargin.Top + (row + 0.5f) * cell.y);
            return new Vector3(x, y, 0f);
        }

        /// <summary>
        /// Where the card sits in the grid; the selected card is lifted to SelectedCardZ.
        /// </summary>
        public Vector3 CalcGridPosition(BaseEditorCard card)
        {
            if (card == null)
                return Vector3.zero;

            int index = cards.IndexOf(card);
            if (index < 0)
                index = card.Index;
            Vector3 pos = calcCellCenter(Mathf.Max(0, index));
            if (card == selectedCard && !slugMode)
                pos.z = SelectedCardZ;
            return pos;
        }

        /// <summary>
        /// World scale of a card of this grid (used for copies that are not parented here).
        /// </summary>
        public Vector3 GetCardScale()
        {
            RectTransform content = Content;
            Vector3 parentScale = content != null ? content.lossyScale : Vector3.one;
            return Vector3.Scale(parentScale, new Vector3(CardScale, CardScale, CardScale));
        }
        #endregion

        #region Cards
        /// <summary>
        /// False once this view has been destroyed (for callbacks that outlive the scene).
        /// </summary>
        protected bool ExistsInScene()
        {
            UnityEngine.Object self = this;
            return self != null;
        }

        public BaseEditorCard FindCard(GUID cardGuid)
        {
            foreach (BaseEditorCard card in cards)
            {
                if (card != null && card.Guid == cardGuid)
                    return card;
            }
            return null;
        }

        protected BaseCardSlug findSlug(GUID cardGuid)
        {
            foreach (BaseCardSlug slug in slugs)
            {
                if (slug == null)
                    continue;
                if ((slug.SourceCard != null && slug.SourceCard.Guid == cardGuid) || (slug.CardData != null && slug.CardData.guid == cardGuid))
                    return slug;
            }
            return null;
        }

        /// <summary>
        /// Called after a card was made and placed; subclasses show counts.
        /// </summary>
        protected virtual void onCardAdded(BaseEditorCard card)
        {
            if (card != null && container != null)
                card.SetupNewVfx();
        }

        private BaseEditorCard createCard(EditorCardInfo info)
        {
            RectTransform content = Content;
            CardData cardData = info.Data;
            if (!XDebug.Verify(content != null && cardData != null))
                return null;

            BaseEditorCard card;
            if (cardData.UsePathCard)
            {
                EditorPathCard prefab = GlobalSingleton<GameDatabase>.Instance.prefabs.EditorPathCard;
                card = XDebug.Verify(prefab != null) ? Instantiate(prefab, content, false) : null;
            }
            else
            {
                card = EditorCard.InstantiateEditorCard(info.IsFullArt, content);
            }
            if (card == null)
                return null;

            card.container = container;
            card.info = info;
            card.SetState(BaseEditorCard.State.Idle);
            card.transform.localScale = new Vector3(CardScale, CardScale, CardScale);
            card.transform.localRotation = Quaternion.identity;
            card.gameObject.SetActive(!slugMode);
            card.Setup(true);
            return card;
        }

        /// <summary>
        /// Replaces the shown cards with the given infos, in order. Cards already shown for the
        /// same card id (and the same kind of card) are reused.
        /// </summary>
        private void setCards(List<EditorCardInfo> infos)
        {
            Dictionary<GUID, BaseEditorCard> old = new Dictionary<GUID, BaseEditorCard>();
            foreach (BaseEditorCard card in cards)
            {
                if (card != null && !old.ContainsKey(card.Guid))
                    old.Add(card.Guid, card);
                else if (card != null)
                    destroyCard(card);
            }
            cards.Clear();
            clearSlugs();

            List<BaseEditorCard> added = new List<BaseEditorCard>();
            foreach (EditorCardInfo info in infos)
            {
                if (info == null || info.Data == null)
                    continue;

                BaseEditorCard card;
                if (old.TryGetValue(info.cardguid, out card) && card.IsFullArt == info.IsFullArt)
                {
                    old.Remove(info.cardguid);
                    card.info = info;
                    card.gameObject.SetActive(!slugMode);
                    card.Setup(true);
                }
                else
                {
                    card = createCard(info);
                    if (card == null)
                        continue;
                }
                info.index = cards.Count;
                cards.Add(card);
                added.Add(card);
            }

            foreach (BaseEditorCard card in old.Values)
                destroyCard(card);

            if (slugMode)
                createSlugs();

            resizeContent();

            foreach (BaseEditorCard card in added)
                onCardAdded(card);
        }

        private void destroyCard(BaseEditorCard card)
        {
            if (card == null)
                return;
            if (selectedCard == card)
                selectedCard = null;
            if (lastSelectedCard == card)
                lastSelectedCard = null;
            if (zoomedCard == card)
                zoomedCard = null;
            Destroy(card.gameObject);
        }

        /// <summary>
        /// Takes the card out of the grid and closes the gap.
        /// </summary>
        public void RemoveCard(BaseEditorCard card)
        {
            if (card == null)
                return;

            int index = cards.IndexOf(card);
            if (index < 0)
                return;

            cards.RemoveAt(index);
            BaseCardSlug slug = findSlug(card.Guid);
            if (slug != null)
            {
                slugs.Remove(slug);
                Destroy(slug.gameObject);
            }
            destroyCard(card);
            resizeContent();
        }

        /// <summary>
        /// Sets the shown count and state of a card after a deck or collection change. The card
        /// is added in sort order when it now passes the last filter, and removed when it no
        /// longer does.
        /// </summary>
        public void SetCardCount(GUID cardGuid, uint count, bool isOwned, bool playerOwned, bool overCount, bool scrollTo)
        {
            BaseEditorCard card = FindCard(cardGuid);
            EditorCardInfo info = lastGetCardInfo != null ? lastGetCardInfo(cardGuid) : null;
            bool passes = info != null && passesLastFilter(info);

            if (card == null)
            {
                if (!passes || count == 0)
                    return;

                info.Count = count;
                info.isOwned = isOwned;
                info.allowGallery = playerOwned;
                info.phantom = overCount;
                card = createCard(info);
                if (card == null)
                    return;

                int index = findInsertionIndex(cardGuid);
                cards.Insert(index, card);
                if (slugMode)
                {
                    clearSlugs();
                    createSlugs();
                }
                resizeContent();
                onCardAdded(card);
            }
            else
            {
                if (info != null && !passes && lastFilter != null)
                {
                    RemoveCard(card);
                    return;
                }

                card.info.Count = count;
                if (info != null)
                {
                    card.info.CountInDeck = info.CountInDeck;
                    card.info.CountInCollection = info.CountInCollection;
                }
                card.IsOwned = isOwned;
                card.AllowGallery = playerOwned;
                card.Phantom = overCount;
                card.Setup(true);

                EditorCard editorCard = card as EditorCard;
                if (editorCard != null)
                    editorCard.SetupCountPlate();

                if (slugMode)
                {
                    BaseCardSlug slug = findSlug(cardGuid);
                    if (slug != null)
                        slug.Init(card);
                }
            }

            if (scrollTo && !IsFullyInView(card))
                ScrollToTarget(card);
        }

        private bool passesLastFilter(EditorCardInfo info)
        {
            if (lastFilter == null)
                return true;
            CardFilterResult result = new CardFilterResult();
            CardFilters.ApplyFilter(info, lastFilter, result);
            return result.MatchingCards.Contains(info);
        }

        private int findInsertionIndex(GUID cardGuid)
        {
            CardDatabase database = MTSingleton<CardDatabase>.Instance;
            CardData cardData = database.GetCardData(cardGuid);
            for (int i = 0; i < cards.Count; ++i)
            {
                CardData other = cards[i] != null ? cards[i].CardData : null;
                if (other != null && cardData != null && CardData.Sort(cardData, other) < 0)
                    return i;
            }
            return cards.Count;
        }

        public void HideTooltipCard(GUID cardGuid)
        {
            BaseEditorCard card = FindCard(cardGuid);
            if (card != null)
                card.ShowTooltipCollection(false);

            BaseCardSlug slug = findSlug(cardGuid);
            if (slug != null && slug.Card != null)
                slug.Card.ShowTooltipCollection(false);
        }

        /// <summary>
        /// World position of this view's card (or, in slug mode, slug) for the same card id;
        /// the given card's own position when this view does not show it.
        /// </summary>
        public Vector3 GetCardOrSlugPosition(BaseEditorCard card)
        {
            if (card == null)
                return Vector3.zero;

            if (slugMode)
            {
                BaseCardSlug slug = findSlug(card.Guid);
                if (slug != null)
                    return slug.transform.position;
            }

            BaseEditorCard own = FindCard(card.Guid);
            if (own != null)
                return own.transform.position;
            return card.transform.position;
        }

        /// <summary>
        /// World position a card of that id flies to when it is added here: its card or slug
        /// when already shown, otherwise the cell it would be inserted at.
        /// </summary>
        public Vector3 GetCardDestination(BaseEditorCard card)
        {
            if (card == null)
                return Vector3.zero;

            if (FindCard(card.Guid) != null)
                return GetCardOrSlugPosition(card);

            RectTransform content = Content;
            Vector3 local = calcCellCenter(findInsertionIndex(card.Guid));
            return content != null ? content.TransformPoint(local) : local;
        }
        #endregion

        #region Slugs
        /// <summary>
        /// Switches between cards and slugs. With delayRefresh the layout is redone on the next
        /// Update instead of now.
        /// </summary>
        protected void showSlugs(bool value, bool delayRefresh = false)
        {
            if (slugMode == value)
                return;

            slugMode = value;
            clearSlugs();
            if (slugMode)
                createSlugs();

            foreach (BaseEditorCard card in cards)
            {
                if (card != null && card != zoomedCard)
                    card.gameObject.SetActive(!slugMode);
            }

            if (delayRefresh)
                layoutPending = true;
            else
                resizeContent();
        }

        private void createSlugs()
        {
            RectTransform content = Content;
            if (content == null || !GlobalSingleton<GameDatabase>.IsInstantiated)
                return;

            GameDatabase.PrefabData prefabs = GlobalSingleton<GameDatabase>.Instance.prefabs;
            ISlugContainer slugContainer = this as ISlugContainer;
            foreach (BaseEditorCard card in cards)
            {
                CardData cardData = card != null ? card.CardData : null;
                if (cardData == null)
                    continue;

                BaseCardSlug prefab;
                if (cardData.type == CardType.Power)
                    prefab = prefabs.PowerSlugV;
                else if (cardData.UsePathCard)
                    prefab = prefabs.PathSlugV;
                else
                    prefab = prefabs.CardSlug;
                if (!XDebug.Verify(prefab != null))
                    continue;

                BaseCardSlug slug = Instantiate(prefab, content, false);
                slug.SlugContainer = slugContainer;
                slug.Init(card);
                CardSlug cardSlug = slug as CardSlug;
                if (cardSlug != null)
                    cardSlug.UpdateCount((int)card.info.Count, card.Phantom);
                slug.Redraw();
                slugs.Add(slug);
            }
        }

        private void clearSlugs()
        {
            foreach (BaseCardSlug slug in slugs)
            {
                if (slug != null)
                    Destroy(slug.gameObject);
            }
            slugs.Clear();
        }
        #endregion

        #region Selection
        public void SetLastSelectedCard(BaseEditorCard card)
        {
            // A cleared selection keeps the last card as the start for keyboard moves.
            if (card != null)
                lastSelectedCard = card;
        }

        public virtual void Select(BaseEditorCard card)
        {
            if (selectedCard == card)
                return;

            BaseEditorCard previous = selectedCard;
            selectedCard = null;
            if (previous != null)
            {
                previous.Unselect();
                previous.Unfocus();
                if (previous.IsIdle)
                    previous.transform.localPosition = CalcGridPosition(previous);
            }

            selectedCard = card;
            if (card != null)
            {
                SetLastSelectedCard(card);
                card.Select();
                card.Focus();
                if (card.IsIdle)
                    card.transform.localPosition = CalcGridPosition(card);
            }
        }

        /// <summary>
        /// Selects this view's card under the pointer, through the container.
        /// </summary>
        protected virtual void selectCardUnderPointer()
        {
            BaseEditorCard card = FramePointerData.Current.GetPointerOverObject<BaseEditorCard>();
            if (card != null && container != null && card.container == container)
                container.Select(card);
        }

        /// <summary>
        /// The next card in the grid: by row steps a whole row, otherwise one cell. Past the end
        /// it wraps to the start when wrap is set, else returns null.
        /// </summary>
        public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
        {
            return stepCard(card, row, wrap, +1);
        }

        public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
        {
            return stepCard(card, row, wrap, -1);
        }

        private BaseEditorCard stepCard(BaseEditorCard card, bool row, bool wrap, int dir)
        {
            int count = cards.Count;
            if (count == 0)
                return null;

            int index = card != null ? cards.IndexOf(card) : -1;
            if (index < 0)
                return cards[dir > 0 ? 0 : count - 1];

            // Vertical grids number cards along rows, horizontal grids down columns.
            int step = (IsVertical == row) ? cellsAcross : 1;
            int next = index + dir * step;
            if (next >= 0 && next < count)
                return cards[next];

            // A row step into a partial last row lands on the last card.
            if (dir > 0 && step > 1 && (index / step) < ((count - 1) / step))
                return cards[count - 1];

            if (!wrap)
                return null;

            next = ((next % count) + count) % count;
            return cards[next];
        }
        #endregion

        #region Scrolling
        /// <summary>
        /// Scroll position of the start of a cell along the scroll axis, and the cell length.
        /// </summary>
        private void getCellSpan(int index, out float start, out float length)
        {
            Vector3 center = calcCellCenter(index);
            Vector2 cell = cellSize;
            if (IsVertical)
            {
                length = cell.y;
                start = Content.rect.yMax - center.y - cell.y * 0.5f;
            }
            else
            {
                length = cell.x;
                start = center.x - Content.rect.xMin - cell.x * 0.5f;
            }
        }

        /// <summary>
        /// Pixel offset of the view into the content along the scroll axis (0 = top or left).
        /// </summary>
        private float scrollOffset
        {
            get
            {
                float range = IsVertical ? DenormalizedHeight : DenormalizedWidth;
                if (range <= 0f)
                    return 0f;
                return IsVertical ? (1f - VerticalNormalizedPosition) * range : HorizontalNormalizedPosition * range;
            }
        }

        private float offsetToNormalized(float offset)
        {
            float range = IsVertical ? DenormalizedHeight : DenormalizedWidth;
            if (range <= 0f)
                return IsVertical ? 1f : 0f;
            float t = Mathf.Clamp01(offset / range);
            return IsVertical ? 1f - t : t;
        }

        private float normalizedPosition
        {
            get { return IsVertical ? VerticalNormalizedPosition : HorizontalNormalizedPosition; }
            set
            {
                if (IsVertical)
                    VerticalNormalizedPosition = value;
                else
                    HorizontalNormalizedPosition = value;
            }
        }

        /// <summary>
        /// True when any part of the card's cell is inside the viewport.
        /// </summary>
        public bool IsInView(BaseEditorCard card)
        {
            int index = card != null ? cards.IndexOf(card) : -1;
            if (index < 0)
                return false;

            float start, length;
            getCellSpan(index, out start, out length);
            float offset = scrollOffset;
            float view = IsVertical ? viewportSize.y : viewportSize.x;
            return start + length > offset && start < offset + view;
        }

        public bool IsFullyInView(BaseEditorCard card)
        {
            int index = card != null ? cards.IndexOf(card) : -1;
            if (index < 0)
                return false;

            float start, length;
            getCellSpan(index, out start, out length);
            float offset = scrollOffset;
            float view = IsVertical ? viewportSize.y : viewportSize.x;
            return start >= offset - 0.5f && start + length <= offset + view + 0.5f;
        }

        /// <summary>
        /// Scrolls the least distance that brings the card's cell fully into view.
        /// </summary>
        public void ScrollToTarget(BaseEditorCard card, bool instant = false)
        {
            int index = card != null ? cards.IndexOf(card) : -1;
            if (index < 0)
                return;

            float start, length;
            getCellSpan(index, out start, out length);
            float offset = scrollOffset;
            float view = IsVertical ? viewportSize.y : viewportSize.x;
            float target = offset;
            if (start < offset)
                target = start;
            else if (start + length > offset + view)
                target = start + length - view;

            ScrollToTarget(offsetToNormalized(target), instant);
        }

        /// <summary>
        /// Scrolls to a normalized position along the scroll axis (vertical: 1 is the top).
        /// </summary>
        public void ScrollToTarget(float normalized, bool instant = false)
        {
            normalized = Mathf.Clamp01(normalized);
            if (scrollrect != null)
                scrollrect.StopMovement();

            if (instant || ScrollToTargetTime <= 0f)
            {
                scrolling = false;
                normalizedPosition = normalized;
                OnScroll(Vector2.zero);
                return;
            }

            scrollFrom = normalizedPosition;
            scrollTo = normalized;
            scrollElapsed = 0f;
            scrollDuration = ScrollToTargetTime;
            scrolling = true;
        }

        protected void pagePrev()
        {
            float view = IsVertical ? viewportSize.y : viewportSize.x;
            ScrollToTarget(offsetToNormalized(scrollOffset - view));
        }

        protected void pageNext()
        {
            float view = IsVertical ? viewportSize.y : viewportSize.x;
            ScrollToTarget(offsetToNormalized(scrollOffset + view));
        }

        public void StopMovement()
        {
            scrolling = false;
            if (scrollrect != null)
                scrollrect.StopMovement();
        }

        public virtual void OnScroll(Vector2 vec)
        {
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // A press takes over from an animated scroll.
            scrolling = false;
        }

        protected void Update()
        {
            Vector2 view = viewportSize;
            if (layoutPending || view != lastViewportSize)
            {
                lastViewportSize = view;
                resizeContent();
            }

            if (scrolling)
            {
                scrollElapsed += Time.unscaledDeltaTime;
                float t = scrollDuration > 0f ? Mathf.Clamp01(scrollElapsed / scrollDuration) : 1f;
                float eased = t * t * (3f - 2f * t);
                normalizedPosition = Mathf.Lerp(scrollFrom, scrollTo, eased);
                if (t >= 1f)
                    scrolling = false;
                OnScroll(Vector2.zero);
            }
        }
        #endregion

        #region Zoom
        /// <summary>
        /// Zooms the card onto zoomTarget. Returns the card being zoomed.
        /// </summary>
        public virtual BaseEditorCard Zoom(BaseEditorCard card, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
        {
            if (!XDebug.Verify(card != null && zoomTarget != null))
                return null;

            StopMovement();
            zoomedCard = card;
            card.gameObject.SetActive(true);
            card.Zoom(zoomTarget, cardInfoPanel, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, b =>
            {
                if (onZoom != null)
                    onZoom(card, b);
            });
            return card;
        }

        /// <summary>
        /// Zooms the slug's own card copy.
        /// </summary>
        public BaseEditorCard Zoom(BaseCardSlug slug, Transform zoomTarget, CardInfoPanel cardInfoPanel, Action<BaseEditorCard, bool> onZoom = null)
        {
            if (!XDebug.Verify(slug != null))
                return null;

            StopMovement();
            BaseEditorCard card = slug.Zoom(zoomTarget, cardInfoPanel, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, onZoom);
            zoomedCard = card;
            return card;
        }

        /// <summary>
        /// Sends the card back to its cell; the card tells its container when it is idle again.
        /// </summary>
        public virtual void Unzoom(BaseEditorCard card)
        {
            if (card == null)
                return;

            if (zoomedCard == card)
                zoomedCard = null;

            RectTransform content = Content;
            Vector3 local = CalcGridPosition(card);
            Vector3 position = content != null ? content.TransformPoint(local) : local;
            Quaternion rotation = content != null ? content.rotation : Quaternion.identity;
            card.Unzoom(position, rotation, GetCardScale(), GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed, b =>
            {
                if (card != null && cards.Contains(card))
                {
                    card.transform.localPosition = CalcGridPosition(card);
                    card.gameObject.SetActive(!slugMode);
                }
            });
        }
        #endregion

        #region Filtering
        /// <summary>
        /// Runs the filter over every card of the database in sort order, spread over frames,
        /// then shows the matching cards and calls onComplete with the result. A newer call
        /// cancels a pending one (its onComplete is never called). getCardInfo returns null for
        /// cards this view never shows.
        /// </summary>
        public void ApplyFilterAsyncCancellingPrevious(Func<GUID, EditorCardInfo> getCardInfo, FilterInfo filter, Action<CardFilterResult> onComplete)
        {
            ++filterVersion;
            if (filterCoroutine != null)
            {
                StopCoroutine(filterCoroutine);
                filterCoroutine = null;
            }

            lastGetCardInfo = getCardInfo;
            lastFilter = filter;
            filterPending = true;

            IEnumerator routine = runFilter(filterVersion, getCardInfo, filter, onComplete);
            if (isActiveAndEnabled)
            {
                filterCoroutine = StartCoroutine(routine);
            }
            else
            {
                // No frames run for an inactive view: filter at once.
                while (routine.MoveNext()) { }
            }
        }

        private IEnumerator runFilter(int version, Func<GUID, EditorCardInfo> getCardInfo, FilterInfo filter, Action<CardFilterResult> onComplete)
        {
            CardFilterResult result = new CardFilterResult();
            List<GUID> candidates = getSortedCardGuids();
            int perFrame = Mathf.Max(1, FilterCardsPerFrame);

            for (int i = 0; i < candidates.Count; ++i)
            {
                if (getCardInfo != null && filter != null)
                {
                    EditorCardInfo info = getCardInfo(candidates[i]);
                    if (info != null)
                        CardFilters.ApplyFilter(info, filter, result);
                }

                if ((i + 1) % perFrame == 0 && isActiveAndEnabled)
                {
                    yield return null;
                    if (version != filterVersion)
                        yield break;
                }
            }

            if (version != filterVersion)
                yield break;

            setCards(result.MatchingCards);

            filterCoroutine = null;
            filterPending = false;

            if (onComplete != null)
                onComplete(result);
        }

        /// <summary>
        /// CardData.Sort, made a total order: ties it reports as "less" both ways fall back to
        /// the card id.
        /// </summary>
        private static int compareCards(CardData a, CardData b)
        {
            if (a == b)
                return 0;
            int order = CardData.Sort(a, b);
            if (order != 0 && order == CardData.Sort(b, a))
                order = string.CompareOrdinal(a.guid.ToString(), b.guid.ToString());
            return order;
        }

        /// <summary>
        /// Every card id of the database in display order (CardData.Sort), built once per
        /// database.
        /// </summary>
        private static List<GUID> getSortedCardGuids()
        {
            CardDatabase database = MTSingleton<CardDatabase>.Instance;
            if (sortedCardGuids == null || sortedCardDatabase != database || sortedCardCount != database.byguid.Count)
            {
                List<CardData> all = new List<CardData>();
                foreach (KeyValuePair<GUID, CardData> kv in database.byguid)
                {
                    if (kv.Value != null)
                        all.Add(kv.Value);
                }
                all.Sort(compareCards);

                List<GUID> guids = new List<GUID>(all.Count);
                foreach (CardData data in all)
                    guids.Add(data.guid);

                sortedCardGuids = guids;
                sortedCardDatabase = database;
                sortedCardCount = database.byguid.Count;
            }
            return sortedCardGuids;
        }
        #endregion
    }
}
