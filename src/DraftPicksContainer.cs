/*
 * Shows the drafted picks as a scrollable vertical list of slugs under Content, with card slugs
 * first and path slugs below them. AnimateAndAdd flies a card toward its slot and then AddSlug
 * places it, while Add places it at once. Both binary-search the list in sort order, so a repeated
 * card raises an existing CardSlug's count instead of adding a row.
 * OnRectTransformDimensionsChange derives every scale, cell and margin from the screen height,
 * which then feed getSlugPosition and updateContentSize. Slug pointer and drag events call back
 * here: drags go to the ScrollRect, and a double click zooms a card under the CardZoom modal
 * state, which also locks scrolling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class DraftPicksContainer : MonoBehaviour, ISlugContainer
    {
        public ScrollRect ScrollRect;
        public RectTransform DeckList;
        public RectTransform Content;
        public ScreenSizeCanvasScaler CanvasScaler;
        public LayoutElement LayoutElement;

        public float DefaultSlugScale;
        public float DefaultPathSlugScale;
        public Margin DefaultSlugMargin;
        public Vector2 DefaultSlugCell;
        public Margin DefaultPathSlugMargin;
        public Vector2 DefaultPathSlugCell;

        /// <summary>
        /// Fraction of the scaled screen height used as the LayoutElement's preferred and min
        /// width; e.g. with a scaled height of 1080, 0.425 gives 459.
        /// </summary>
        public float LayoutWidth = 0.425f;

        public Draft Draft;
        public int RowCount;

        /// <summary>
        /// True while any card passed to AnimateAndAdd has not yet been placed by AddSlug or
        /// dropped by CancelPendingAnimations.
        /// </summary>
        public bool HasCardsInFlight
        {
            get { return pendingAdds.Count > 0; }
        }

        public int CardInFlightCount
        {
            get { return pendingAdds.Count; }
        }

        public bool IsDragging { get; private set; }
        /// <summary>
        /// Slugs should not take focus while the list is being dragged or while any card is zoomed.
        /// </summary>
        public bool CanFocus
        {
            get { return !IsDragging && !ModalStates.Instance.IsActive(ModalState.CardZoom); }
        }

        public Image DropTarget;
        public int DropTargetActiveOrderInLayer;
        public int DropTargetInactiveOrderInLayer;
        public float AddCardSpeed;
        public float AddCardZOffset;

        public Transform ZoomTarget;

        /// <summary>
        /// Kept in sort order; a slug's list index is also its sibling index under Content and its
        /// slot in getSlugPosition.
        /// </summary>
        private List<BaseCardSlug> slugs = new List<BaseCardSlug>();
        /// <summary>
        /// Cards whose add animation is still running; because this is a set, adding the same card
        /// twice counts once.
        /// </summary>
        private HashSet<BaseEditorCard> pendingAdds = new HashSet<BaseEditorCard>();
        /// <summary>
        /// Number of path slugs in slugs; getSlugPosition and updateContentSize treat the last this
        /// many entries as the path section below the card rows.
        /// </summary>
        private int pathslugcount;

        /// <summary>
        /// These scales, cells and margins are set only by OnRectTransformDimensionsChange.
        /// </summary>
        private Vector3 slugScale;
        private Margin slugMargin;
        private Vector2 slugCell;

        private Vector3 pathScale;
        private Margin pathMargin;
        private Vector2 pathCell;

        private BaseCardSlug focusSlug;
        private BaseCardSlug zoomedSlug;
        private BaseCardSlug lastClickSlug;
        private float lastClickTime;

        /// <summary>
        /// Nesting counter for DisableScrolling and EnableScrolling; the ScrollRect is enabled only
        /// when it is zero.
        /// </summary>
        private int scrollingDisabled = 0;

        /// <summary>
        /// Inverse of the canvas scaler's factor, or 1 when there is no scaler, so Screen.height
        /// times this gives the height in canvas units; e.g. a factor of 2 with 2160 pixels gives
        /// 1080.
        /// </summary>
        private float canvasScaleFactor
        {
            get
            {
                float factor = 1;
                if (CanvasScaler != null)
                {
                    CanvasScaler.UpdateCanvasScaleFactor();
                    factor = 1 / CanvasScaler.CanvasScaleFactor;
                }
                return factor;
            }
        }

        public void Start()
        {
            // The drop target starts out ignoring raycasts; afterwards the LerpToggle's completion
            // event keeps raycastTarget in step with the toggle's final state.
            if (XDebug.Verify(DropTarget != null))
            {
                DropTarget.raycastTarget = false;
                var toggle = DropTarget.transform.GetComponent<LerpToggle>();
                if (toggle != null)
                {
                    toggle.OnLerpComplete += OnDropTargetLerpComplete;
                }
            }
            InputNormalizer.Normalize(ScrollRect);
        }

        /// <summary>
        /// Marks the card as in flight and animates it toward its slug's slot; the slot is looked
        /// up again on arrival, because other adds may change the list during the flight.
        /// </summary>
        public void AnimateAndAdd(BaseEditorCard card, CardData carddata, Action onAnimateFinished)
        {
            pendingAdds.Add(card);

            int idx = findSlugInsertionIndex(card.CardData);
            // A miss comes back as ~(low + 1), so ~idx - 1 recovers low, the slot the new slug
            // will take; a hit targets the row of the existing slug.
            int slugidx = (idx < 0) ? ~idx - 1 : idx;
            Vector3 target = getSlugPosition(slugidx);
            // Turns the Content-local slot into an approximate world point by scaling and
            // offsetting it; Content's rotation is not applied.
            target.Scale(Content.lossyScale);
            target += Content.position;
            // Travel time is distance divided by speed; a speed of zero gives a zero duration
            // rather than a division by zero.
            float duration = (AddCardSpeed == 0) ? 0 : (target - card.transform.position).magnitude / AddCardSpeed;

            List<AnimPath.Node> animpath = new List<AnimPath.Node>();
            RectTransform rect = DropTarget.gameObject.GetComponent<RectTransform>();
            Camera cam = Camera.main;
            Vector3 screenpoint = cam.WorldToScreenPoint(card.transform.position);
            // When the card starts outside the drop target on screen, it first passes through the
            // midpoint, pushed along the forward axis by AddCardZOffset, and that leg takes half
            // the duration.
            if (!RectTransformUtility.RectangleContainsScreenPoint(rect, screenpoint, cam))
            {
                Vector3 peak = (card.transform.position + target) * 0.5f + Vector3.forward * AddCardZOffset;
                animpath.Add(new AnimPath.Node(peak, duration / 2));
            }

            animpath.Add(new AnimPath.Node(target, duration));
            AnimPath.Animate(card.gameObject, animpath,
                () => OnCardReachedSlugDestination(card, carddata, onAnimateFinished));
        }

        /// <summary>
        /// Adds a card without any animation.
        /// If carddata is null, the card's CardData is used.
        /// </summary>
        public void Add(BaseEditorCard card, CardData carddata = null)
        {
            if (!BrisaTec.XDebug.Verify(card != null)) return;
            if (carddata == null)
                carddata = card.CardData;
            if (!BrisaTec.XDebug.Verify(carddata != null)) return;

            // Unlike AnimateAndAdd, this never puts the card in pendingAdds, so AddSlug's removal
            // from the set finds nothing to remove.
            AddSlug(card, carddata, findSlugInsertionIndex(carddata), null);
        }

        void OnCardReachedSlugDestination(BaseEditorCard card, CardData carddata, Action onAnimateFinished)
        {
            if (!BrisaTec.XDebug.Verify(card != null)) return;
            if (carddata == null)
                carddata = card.CardData;
            if (!BrisaTec.XDebug.Verify(carddata != null)) return;

            // The index is looked up now rather than reused from AnimateAndAdd, because slugs
            // inserted during the flight shift the positions.
            AddSlug(card, carddata, findSlugInsertionIndex(carddata), onAnimateFinished);
        }

        // Instantiate a slug and initialize it
        BaseCardSlug instantiateSlug(BaseEditorCard card)
        {
            // Returns null without instantiating anything when the card has no data, no info, or a
            // zero count.
            if (!XDebug.Verify(
                  card.CardData != null
               && card.info != null
               && card.info.Count != 0))
            {
                return null;
            }

            if (card.IsPathCard)
            {
                // Power cards use the power slug prefab; other path cards use the path slug
                // prefab.
                PathCardSlug pathcardslug = Instantiate(card.CardData.type == CardType.Power ?
                    GlobalSingleton<GameDatabase>.Instance.prefabs.PowerSlugV :
                    GlobalSingleton<GameDatabase>.Instance.prefabs.PathSlugV,
                    Content, false);
                // Path slugs do not change in size regardless of resolution due to revealing details like runes (consistency is best)
                pathcardslug.transform.localScale = pathScale;
                return pathcardslug;
            }
            else
            {
                CardSlug cardslug = Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.CardSlug, Content, false);
                cardslug.transform.localScale = slugScale;
                // A new card slug starts from the count in the card's info.
                cardslug.UpdateCount((int)card.info.Count, false);
                return cardslug;
            }
        }

        void AddSlug(BaseEditorCard card, CardData carddata, int idx, Action onAnimateFinished)
        {
            if (!XDebug.Verify(card != null)) return;
            if (carddata == null)
                carddata = card.CardData;
            if (!XDebug.Verify(carddata != null)) return;

            // The card has landed, so it stops counting as in flight whichever branch follows.
            pendingAdds.Remove(card);
            if (idx < 0)
            {
                // For a miss encoded as ~(low + 1), ~idx - 1 equals low; e.g. with 3 slugs and a
                // new card sorting between the first and the second, low is 1, idx is -3 and
                // siblingidx is 1.
                int siblingidx = ~idx - 1;
                BaseCardSlug slug = instantiateSlug(card);
                slug.Init(carddata);
                slug.SlugContainer = this;
                // Set the new slug at the sibling index and shift everything else down
                // Perform in increasing order to ensure the correct index
                slug.transform.SetSiblingIndex(siblingidx);
                slugs.Insert(siblingidx, slug);
                if (slug.IsPathSlug)
                {
                    // The path count must go up before the repositioning loop, because
                    // getSlugPosition splits the card and path sections using slugs.Count minus
                    // pathslugcount.
                    pathslugcount++;
                    slug.Card.ShowLockPlate(false);
                }
                // Only slots from the insertion point onward move; earlier slugs keep their
                // positions.
                for (int i = siblingidx; i < slugs.Count; i++)
                {
                    slugs[i].transform.localPosition = getSlugPosition(i);
                }
                slug.Redraw();
                updateContentSize();
            }
            else
            {
                // A hit on a path slug is not a CardSlug, so a duplicate path card adds no row and
                // changes no count.
                CardSlug cardslug = slugs[idx] as CardSlug;
                if (cardslug != null)
                {
                    cardslug.UpdateCount(cardslug.Count + 1);
                }
            }
            // The caller's callback runs whether a slug was inserted or a count was raised, but
            // not when a Verify check returned early.
            if (onAnimateFinished != null)
                onAnimateFinished();
        }

        void updateContentSize()
        {
            // Height is card rows times cell height plus the card margins, plus the path margins
            // and path rows when path slugs exist, and never less than the viewport height; e.g. 3
            // card slugs of 40 with margins 10 and 10 give 140, and one path slug of 60 with
            // margins 5 and 5 brings it to 210.
            int ncardslugs = XMath.Max(0, slugs.Count - pathslugcount);
            float size = slugCell.y * ncardslugs + slugMargin.Top + slugMargin.Bottom;
            if (pathslugcount > 0 && pathCell.y != 0)
                size += pathMargin.Top + pathMargin.Bottom + pathslugcount * pathCell.y;
            size = XMath.Max(ScrollRect.viewport.sizeDelta.y, size);
            Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
        }

        public void CancelPendingAnimations()
        {
            // Need to clear pendingAdds before calling AnimPath.Cancel on each object
            HashSet<BaseEditorCard> tmp = new HashSet<BaseEditorCard>(pendingAdds);
            pendingAdds.Clear();
            // Looping over the copy means the loop never enumerates the set that AddSlug removes
            // cards from.
            foreach (BaseEditorCard card in tmp)
            {
                AnimPath.Cancel(card.gameObject, true);
            }
        }

        /// <summary>
        /// Card slugs fill rows from the top, and path slugs follow below the whole card section,
        /// each centred in its cell, with y growing more negative downward; e.g. a top margin of 10
        /// and a cell height of 40 put index 1 at y = -10 - 40 × 1.5 = -70.
        /// </summary>
        Vector3 getSlugPosition(int index)
        {
            int ncardslugs = XMath.Max(0, slugs.Count - pathslugcount);
            float x, y;
            if (index < ncardslugs)
            {
                x = slugMargin.Left + slugCell.x * 0.5f;
                y = -slugMargin.Top - slugCell.y * (index + 0.5f);
                return new Vector3(x, y, 0);
            }
            else
            {
                // Path slots start below all card rows, so their y also depends on how many card
                // slugs exist.
                y = -slugMargin.Top - slugCell.y * ncardslugs;
                index -= ncardslugs;
                x = pathMargin.Left + pathCell.x * 0.5f;
                y = y - pathMargin.Top - pathCell.y * (index + 0.5f);
                return new Vector3(x, y, 0);
            }
        }

        #region DropTarget

        public void OnDropTargetLerpComplete(object sender, LerpCompleteArgs args)
        {
            // Once a lerp finishes, the target takes raycasts only if the toggle ended in the on
            // state.
            DropTarget.raycastTarget = args.IsOn;
        }

        public void SetDropTargetActive(bool enabled)
        {
            // Raycasts switch at once here, and OnDropTargetLerpComplete reapplies the final state
            // when the lerp completes.
            DropTarget.raycastTarget = enabled;
            var toggle = DropTarget.transform.GetComponent<LerpToggle>();
            if (toggle != null)
            {
                toggle.IsOn = enabled;
            }
        }

        #endregion

        #region CardSlug Interactions

        /// <summary>
        /// Binary search over slugs using sort; returns the index of an equal slug, or ~(low + 1)
        /// for a miss, which is always -2 or lower, so any negative result means insert at low.
        /// </summary>
        int findSlugInsertionIndex(CardData cardData)
        {
            int n = slugs.Count;
            int low = 0;
            int high = n;
            while (low < high)
            {
                int mid = (high + low) / 2;
                int order = sort(cardData, slugs[mid].CardData);
                if (order < 0)
                {
                    high = mid;
                }
                else if (order > 0)
                {
                    low = mid + 1;
                }
                else
                {
                    return mid;
                }
            }
            return ~(low + 1);
        }

        /// Sort order matches HandInfoPanel display order
        /// KeyCard < Main < Support < Seed < Path < Power
        /// Then sorted by title
        static int sort(CardData a, CardData b)
        {
            // If the left is a path better have path or power on the right
            if (a.type == CardType.Path)
            {
                // Path sorts after every type other than Power and before Power; two paths fall
                // through to CardData.Sort.
                if (b.type != CardType.Path)
                {
                    if (b.type != CardType.Power)
                        return 1;
                    else
                        return -1;
                }
            }
            // If the left is a power better have power on the right
            else if (a.type == CardType.Power)
            {
                // Power sorts after every other type; two powers fall through to CardData.Sort.
                if (b.type != CardType.Power)
                {
                    return 1;
                }
            }
            // We know the left is not a path or power.
            // Therefore if the right is path or power, the left comes first.
            else if (b.type == CardType.Path || b.type == CardType.Power)
            {
                return -1;
            }
            // Two paths, two powers, or any two types other than Path and Power are ordered by
            // CardData.Sort.
            return CardData.Sort(a, b);
        }

        protected void OnRectTransformDimensionsChange()
        {
            // this event may occur on application start before instance is created in loading initializer
            if (GlobalSingleton<GameDatabase>.Instance == null)
            {
                return;
            }

            // A zero screen dimension would make every derived scale zero, so nothing is
            // recomputed.
            if (Screen.height == 0 || Screen.width == 0)
            {
                return;
            }

            float factor = canvasScaleFactor;

            Rect rect = GetComponent<RectTransform>().rect;
            // A negative height is measured by its magnitude.
            rect.height = XMath.Abs(rect.height);
            if (rect.height == 0 || rect.width == 0)
            {
                // Wait for actual dimensions before doing this
                return;
            }

            // recompute all the child scales and positions
            float viewscale = Screen.height * factor;
            // Calculate slug scale
            float scale = DefaultSlugScale * viewscale;
            // viewscale is the screen height in canvas units, so each default is a fraction of it;
            // e.g. a viewscale of 1080 and a DefaultSlugScale of 0.001 give a scale of 1.08.
            slugScale = new Vector3(scale, scale, scale);
            slugCell = DefaultSlugCell * viewscale;
            slugMargin = Geometry.Scale(DefaultSlugMargin, viewscale);

            // Calculate path scale
            scale = DefaultPathSlugScale * viewscale;
            pathScale = new Vector3(scale, scale, scale);
            pathCell = DefaultPathSlugCell * viewscale;
            pathMargin = Geometry.Scale(DefaultPathSlugMargin, viewscale);

            if (XDebug.Verify(LayoutElement != null))
            {
                LayoutElement.enabled = false;
                // Preferred width and min width both become viewscale × LayoutWidth while the
                // component is briefly disabled.
                LayoutElement.preferredWidth = LayoutElement.minWidth = viewscale * LayoutWidth;
                LayoutElement.enabled = true;
            }

            updateContentSize();

            // Every existing slug takes the path scale or the card scale according to its kind and
            // is moved to its slot under the new metrics.
            for (int i = 0; i < slugs.Count; i++)
            {
                BaseCardSlug slug = slugs[i];
                if (XDebug.Verify(slug != null))
                {
                    slug.transform.localScale = slug.IsPathSlug ? pathScale : slugScale;
                    slug.transform.localPosition = getSlugPosition(i);
                }
            }
        }

        // BaseCardSlug callbacks for Drag/Drop and Mouse events

        public void OnInitializePotentialDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                ScrollRect.OnInitializePotentialDrag(eventData);
            }
        }

        /// <summary>
        /// Drags that start on a slug are forwarded to the ScrollRect so the list scrolls, and
        /// IsDragging blocks focus while they last.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                IsDragging = true;
                ScrollRect.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                ScrollRect.OnDrag(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData, BaseCardSlug slug)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                IsDragging = false;
                ScrollRect.OnEndDrag(eventData);
            }
        }

        /// <summary>
        /// Only unfocuses the previous slug; the new slug is just recorded, and passing the current
        /// slug does nothing.
        /// </summary>
        public void SetFocusSlug(BaseCardSlug slug)
        {
            if (slug == focusSlug)
                return;

            if (focusSlug != null)
                focusSlug.Unfocus();
            focusSlug = slug;
        }

        public void OnPointerEnter(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null)) return;
            slug.Focus();
        }

        public void OnPointerExit(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null)) return;
            // A slug keeps its focus while a zoom is active or while it is the zoomed slug.
            if (ModalStates.Instance.IsActive(ModalState.CardZoom)
                || zoomedSlug == slug)
                return;
            slug.Unfocus();
        }

        public void OnPointerClick(PointerEventData eventData, BaseCardSlug slug)
        {
            if (!XDebug.Verify(slug != null && slug.Card != null)) return;
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                if (!ModalStates.Instance.IsActive(ModalState.CardZoom)
                    && zoomedSlug == null)
                {
                    // A zoom needs a second left click on the same slug within
                    // DoublePressTimeSensitivity of the previous click, and no zoom already in
                    // progress.
                    if (Time.time < lastClickTime + InputNormalizer.DoublePressTimeSensitivity && lastClickSlug == slug)
                    {
                        Zoom(slug);
                        ClearDoubleClick();
                    }
                }
                // Every left click is recorded, including clicks ignored because a zoom was
                // active.
                lastClickTime = Time.time;
                lastClickSlug = slug;
            }
        }

        void Zoom(BaseCardSlug slug)
        {
            BaseEditorCard card = slug.Card;
            EditorCard editorcard = card as EditorCard;
            if (!XDebug.Verify(card != null && zoomedSlug == null)) return;

            Transform zoomTarget = card.IsPathCard ? ZoomTarget : ZoomTarget;
            // The card is reset to its parent's origin and made active before the zoom animation
            // starts.
            card.transform.localPosition = Vector3.zero;
            MonoBehaviourUtil.SetGameObjectActive(card, true);

            // Scrolling stays off while the card is zoomed; unzoom turns it back on through the
            // same counter.
            DisableScrolling();

            zoomedSlug = slug;
            // The callback registered with the modal state is unzoom(slug), which clears
            // zoomedSlug and releases the scrolling lock.
            ModalStates.Instance.Set(ModalState.CardZoom, card, () => unzoom(slug));

            if (editorcard != null)
            {
                editorcard.HideCount();
            }

            slug.Zoom(zoomTarget, null, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed,
                (z, b) => { }
            );
                
        }

        /// Unzoom without animating. Called when a modal state (the unzoomProximity soft lock screen) times out and forces unzoom.
        void unzoom(BaseCardSlug slug)
        {
            // A null slug leaves zoomedSlug and the scrolling counter unchanged.
            if (slug == null)
                return;
            zoomedSlug = null;
            slug.Unzoom();
            EditorCard editorcard = slug.Card as EditorCard;
            if (editorcard != null)
            {
                editorcard.HideCount();
            }
            EnableScrolling();
        }

        /// Zoom will unzoom now part of UnzoomProximityBehaviour
        void Unzoom()
        {
            // Only clears the modal state; zoomedSlug and scrolling are restored in unzoom, the
            // callback that Zoom registered with that state.
            ModalStates.Instance.Clear(ModalState.CardZoom);
        }

        void ClearDoubleClick()
        {
            // Negative infinity plus any sensitivity is still negative infinity, so no click
            // counts as a double click until a new click is recorded.
            lastClickTime = float.NegativeInfinity;
            lastClickSlug = null;
        }
        #endregion

        public void StopMovement()
        {
            ScrollRect.StopMovement();
        }

        /// <summary>
        /// Nested calls are counted, and only the first one stops movement and disables the
        /// ScrollRect; e.g. two disables followed by one enable leave scrolling disabled.
        /// </summary>
        public void DisableScrolling()
        {
            if (scrollingDisabled == 0)
            {
                StopMovement();
                ScrollRect.enabled = false;
            }
            scrollingDisabled++;
        }

        public void EnableScrolling()
        {
            // An unmatched enable fails the check and leaves the count at zero, which still
            // re-enables the ScrollRect.
            if (XDebug.Verify(scrollingDisabled > 0))
            {
                scrollingDisabled--;
            }
            if (scrollingDisabled == 0)
            {
                ScrollRect.enabled = true;
            }
        }
    }
}
