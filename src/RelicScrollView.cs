/*
 * Shows a scrolling list of relic cards. Each card sits inside an EditorPathCardGraphic holder
 * that is sized to the viewport. Init rebuilds the list from relic GUIDs, and each holder's index
 * matches its position in cardholders. Clicking a card or scrolling the wheel forward zooms it.
 * The unzoom step is handed to ModalStates as the CardZoom callback, and OnUnzoomed re-enables
 * scrolling. Hovering selects a card, drags on a card are passed on to the ScrollRect, and the
 * IEditorCardContainer members for navigation and selection memory return fixed values.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class RelicScrollView : BaseScrollView, IEditorCardContainer
    {
        public Transform ZoomTarget;

        /// <summary>
        /// Only one card can be zoomed at a time. This field is null when no card is zoomed, and
        /// TryZoom checks it before zooming another.
        /// </summary>
        private BaseEditorCard zoomedCard;
        private BaseEditorCard selectedCard;

        /// <summary>
        /// Holders are kept in the order they were added. Each one's index equals its position in
        /// this list.
        /// </summary>
        private List<EditorPathCardGraphic> cardholders = new List<EditorPathCardGraphic>();

        public override void Awake()
        {
            base.Awake();
        }

        public void Clear()
        {
            // Destroys every holder, and the card parented under it, before emptying the list, so
            // Init can rebuild from scratch.
            if (cardholders != null)
            {
                foreach (EditorPathCardGraphic cardholder in cardholders)
                {
                    var graphic = cardholder;
                    GameObjectUtil.SafeDestroy(ref graphic);
                }

                cardholders.Clear();
            }
        }

        public void Init(IEnumerable<GUID> availableRelics, ICollection<GUID> ownedRelics)
        {
            Clear();

            if (availableRelics != null)
            {
                foreach (GUID guid in availableRelics)
                {
                    // When ownedRelics is null, every relic is treated as owned.
                    AddCard(guid, ownedRelics == null || ownedRelics.Contains(guid));
                }
            }
        }

        protected void OnRectTransformDimensionsChange()
        {
            // Runs when the view's rect changes. It re-sizes each holder to the new viewport and
            // rescales its card to the holder's height in pixels, so a holder 240 tall gives the
            // card a scale of 240.
            foreach (EditorPathCardGraphic cardholder in cardholders)
            {
                RectTransform rectTransform = cardholder.GetComponent<RectTransform>();
                rectTransform.sizeDelta = getCardSize(GameDatabase.Instance.uiData.PathCardAspectRatio);

                if (cardholder.SourceCard != null)
                {
                    float scale = Mathf.Max(0, rectTransform.rect.height);
                    cardholder.SourceCard.transform.localScale = new Vector3(scale, scale, scale);
                }
            }
        }

        private Vector2 getCardSize(float aspectRatio)
        {
            if (XDebug.Verify(ScrollRect != null))
            {
                var height = Mathf.Max(0, ScrollRect.viewport.rect.height);
                var width = Mathf.Max(0, ScrollRect.viewport.rect.width);

                // In a vertical list a card fills the viewport's width and the height follows from
                // the aspect ratio. For example, width 300 with aspect 0.75 gives 300x400. The
                // 0.01 floor avoids dividing by zero.
                if (!ScrollRect.horizontal)
                {
                    return new Vector2(width, width / Mathf.Max(0.01f, aspectRatio));
                }
                else
                {
                    // In a horizontal list a card fills the viewport's height instead. For
                    // example, height 400 with aspect 0.75 gives 300x400.
                    return new Vector2(height * aspectRatio, height);
                }
            }

            // A fixed 100x100 size is returned when no ScrollRect is assigned.
            return new Vector2(100, 100);
        }

        public void AddCard(GUID cardGuid, bool owned)
        {
            if (!(XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCard != null && Content != null)))
            {
                return;
            }

            if (!(XDebug.Verify(GameDatabase.Instance.prefabs.EditorPathCardGraphic != null && Content != null)))
            {
                return;
            }

            EditorPathCardGraphic graphic = Instantiate(GameDatabase.Instance.prefabs.EditorPathCardGraphic, Content);

            RectTransform rectTransform = graphic.GetComponent<RectTransform>();
            rectTransform.sizeDelta = getCardSize(GameDatabase.Instance.uiData.PathCardAspectRatio);
            rectTransform.SetParent(Content, false);

            // The card is parented under the holder's RectTransform, so it moves with the holder
            // inside Content.
            EditorPathCard card = Instantiate(GameDatabase.Instance.prefabs.EditorPathCard, rectTransform);

            if (!XDebug.Verify(card != null))
            {
                // When the card cannot be created, the empty holder is destroyed, so cardholders
                // only ever holds holders that have a card.
                GameObjectUtil.SafeDestroy(ref graphic);
                return;
            }

            float scale = Mathf.Max(0, rectTransform.rect.height);

            card.container = this;
            card.SetState(BaseEditorCard.State.Idle);
            card.transform.localScale = new Vector3(scale, scale, scale);
            card.info = new EditorCardInfo(cardGuid, 1, owned, owned, false);
            // cardholders.Count is read before the Add at the end, which gives zero-based indices
            // in the order cards are added.
            card.info.index = cardholders.Count;
            card.Setup(false, true);
            card.DisableInteractableHighlight();

            graphic.index = cardholders.Count;

            graphic.SetEditorPathCard(card);

            cardholders.Add(graphic);
        }

        public void OnPointerClick(PointerEventData eventData, BaseEditorCard card)
        {
            // A click that ends a drag does not zoom, so scrolling by dragging a card leaves it
            // unzoomed.
            if (!eventData.dragging)
            {
                TryZoom(card);
            }
        }

        private void TryZoom(BaseEditorCard card)
        {
            if (zoomedCard == null && card.CanBeZoomed())
            {
                // Stopping the scroll's momentum and disabling the ScrollRect keeps the list still
                // while a card is zoomed. OnUnzoomed enables it again.
                ScrollRect.StopMovement();
                ScrollRect.enabled = false;

                zoomedCard = card;

                // The world position and lossy scale are captured before zooming, so the unzoom
                // callback can send the card back to where it started.
                Vector3 originalPosition = card.transform.position;
                Vector3 originalScale = card.transform.lossyScale;

                ModalStates.Instance.Set(ModalState.CardZoom, card, () => unzoom(card, originalPosition, originalScale));

                card.SetActive(true);
                card.Zoom(ZoomTarget, null, GameDatabase.Instance.uiData.EditorZoomSpeed);
            }
        }

        private void unzoom(BaseEditorCard card, Vector3 pos, Vector3 sca)
        {
            // Once the unzoom animation finishes, OnUnzoomed runs. It clears zoomedCard so another
            // card can be zoomed.
            card.Unzoom(pos, card.transform.rotation, sca, GameDatabase.Instance.uiData.EditorUnzoomSpeed, b => OnUnzoomed(card));
        }

        public void OnUnzoomed(BaseEditorCard card)
        {
            ScrollRect.enabled = true;
            zoomedCard = null;
            card.SetActive(false);
        }

        public void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card)
        {
            // Cards sit on top of the scroll area, so the drag events they receive are passed to
            // the ScrollRect to keep the list scrollable by dragging a card.
            ScrollRect.OnInitializePotentialDrag(eventData);
        }

        public void OnBeginDrag(PointerEventData eventData, BaseEditorCard card)
        {
            ScrollRect.OnBeginDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData, BaseEditorCard card)
        {
            ScrollRect.OnDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData, BaseEditorCard card)
        {
            ScrollRect.OnEndDrag(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData, BaseEditorCard card)
        {
            Select(card);
        }

        public void OnPointerExit(PointerEventData eventData, BaseEditorCard card)
        {
            // The selection is cleared only if the card being left is the current one. A late exit
            // from a previously hovered card therefore cannot clear a newer selection.
            if (selectedCard == card)
            {
                Select(null);
            }
        }

        public void Select(BaseEditorCard card)
        {
            // Setting the same card again does nothing. Otherwise the old card is unselected
            // before the new one is selected.
            if (selectedCard != card)
            {
                if (selectedCard != null)
                {
                    selectedCard.Unselect();
                }

                selectedCard = card;

                if (selectedCard != null)
                {
                    selectedCard.Select();
                }
            }
        }

        private void OnGUI()
        {
            // OnGUI can run several times per frame. Only scroll-wheel events are handled here.
            if (Event.current.type == EventType.ScrollWheel)
            {
                // Scrolling the wheel back returns the zoomed card when it can be unzoomed. If it
                // cannot and a gallery is active, the gallery is ended instead.
                if (Input.GetAxis("Mouse ScrollWheel") < 0)
                {
                    if (zoomedCard != null)
                    {
                        if (zoomedCard.CanBeUnzoomed())
                        {
                            ModalStates.Instance.Clear(ModalState.CardZoom);
                            return;
                        }
                        else if (ModalStates.Instance.IsActive(ModalState.Gallery))
                        {
                            SceneSingleton<GalleryController>.Instance.GalleryEnd();
                            return;
                        }
                    }
                }
                else if (Input.GetAxis("Mouse ScrollWheel") > 0)
                {
                    // Scrolling the wheel forward zooms the card under the pointer, which
                    // OnPointerEnter keeps as selectedCard.
                    if (selectedCard != null)
                    {
                        TryZoom(selectedCard);
                        return;
                    }
                }
            }
        }

        public BaseEditorCard SelectedCard => selectedCard;
        public BaseEditorCard LastSelectedCard => null;

        public void OnPointerDown(PointerEventData eventData, BaseEditorCard card)
        {
        }

        public void OnPointerUp(PointerEventData eventData, BaseEditorCard card)
        {
        }

        /// <summary>
        /// This list has no keyboard navigation or scroll-to-card. Every card counts as fully in
        /// view, neighbour lookups return null, and the canvas scale factor is fixed at 1.
        /// </summary>
        public bool IsFullyInView(BaseEditorCard card)
        {
            return true;
        }

        public bool IsDraggingCard => false;

        public void ScrollToTarget(BaseEditorCard card, bool instant = false)
        {
        }

        public void SetLastSelectedCard(BaseEditorCard card)
        {
        }

        public BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap)
        {
            return null;
        }

        public BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap)
        {
            return null;
        }

        public float GetCanvasScaleFactor()
        {
            return 1;
        }

        public ParticleSystem NewCardVfx => null;
    }
}
