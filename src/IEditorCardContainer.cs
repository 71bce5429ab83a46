/*
 * Contract for the deck editor's card container. Its pointer, click, drag and unzoom callbacks
 * each take the card they concern, and it also tracks selection, scrolls a card into view and
 * finds neighboring cards.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using BrisaTec;

namespace BrisaTec.Ccg
{
    public interface IEditorCardContainer
    {
        BaseEditorCard SelectedCard { get; }
        /// <summary>
        /// LastSelectedCard is separate from SelectedCard and is set through SetLastSelectedCard.
        /// </summary>
        BaseEditorCard LastSelectedCard { get; }

        void Select(BaseEditorCard card);

        void OnPointerEnter(PointerEventData eventData, BaseEditorCard card);
        void OnPointerExit(PointerEventData eventData, BaseEditorCard card);
        void OnPointerClick(PointerEventData eventData, BaseEditorCard card);

        /// <summary>
        /// The four drag callbacks follow Unity's drag sequence: potential drag, begin, drag, end.
        /// </summary>
        void OnInitializePotentialDrag(PointerEventData eventData, BaseEditorCard card);
        void OnBeginDrag(PointerEventData eventData, BaseEditorCard card);
        void OnDrag(PointerEventData eventData, BaseEditorCard card);
        void OnEndDrag(PointerEventData eventData, BaseEditorCard card);

        void OnPointerDown(PointerEventData eventData, BaseEditorCard card);
        void OnPointerUp(PointerEventData eventData, BaseEditorCard card);

        void OnUnzoomed(BaseEditorCard card);

        bool IsFullyInView(BaseEditorCard card);
        /// <summary>
        /// IsDraggingCard is a property beside the drag callbacks, readable at any time.
        /// </summary>
        bool IsDraggingCard { get; }

        /// <summary>
        /// instant defaults to false when the caller leaves it out.
        /// </summary>
        void ScrollToTarget(BaseEditorCard card, bool instant = false);
        void SetLastSelectedCard(BaseEditorCard card);

        /// <summary>
        /// GetPrevCard and GetNextCard take the same row and wrap flags, so stepping backward and
        /// forward follow matching rules.
        /// </summary>
        BaseEditorCard GetPrevCard(BaseEditorCard card, bool row, bool wrap);
        BaseEditorCard GetNextCard(BaseEditorCard card, bool row, bool wrap);

        float GetCanvasScaleFactor();

        ParticleSystem NewCardVfx { get; }
    }
}
