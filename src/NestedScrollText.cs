/*
 * A Text that sits in a scrolling list without blocking it. Because it implements the drag and
 * scroll handlers, the event system delivers those events here. Each is passed on to the
 * ScrollRect on this object or its nearest ancestor, so dragging or wheeling over the text still
 * scrolls the list. Pointer enter, exit and click are re-raised through the public delegates, and
 * a click that ends a drag is dropped.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class NestedScrollText : Text, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler,
        IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        /// <summary>
        /// Optional handlers. While a delegate is null, its event is ignored.
        /// </summary>
        public Action<PointerEventData> onPointerEnter;
        public Action<PointerEventData> onPointerExit;
        public Action<PointerEventData> onPointerClick;

        /// <summary>
        /// Cached ScrollRect. A failed lookup leaves it null, so the search runs again on the next
        /// event.
        /// </summary>
        private ScrollRect scrollRect;

        private ScrollRect findScrollRect()
        {
            if (scrollRect == null)
            {
                scrollRect = GetComponentInParent<ScrollRect>();
            }
            return scrollRect;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (onPointerEnter != null)
            {
                onPointerEnter(eventData);
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (onPointerExit != null)
            {
                onPointerExit(eventData);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that ended a drag of the list is not a click on the text.
            if (eventData != null && eventData.dragging)
            {
                return;
            }
            if (onPointerClick != null)
            {
                onPointerClick(eventData);
            }
        }

        public void OnInitializePotentialDrag(PointerEventData eventData)
        {
            // Without a ScrollRect on this object or above it, drag and scroll events are simply
            // dropped.
            ScrollRect scroll = findScrollRect();
            if (scroll != null)
            {
                scroll.OnInitializePotentialDrag(eventData);
            }
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            ScrollRect scroll = findScrollRect();
            if (scroll != null)
            {
                scroll.OnBeginDrag(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            ScrollRect scroll = findScrollRect();
            if (scroll != null)
            {
                scroll.OnDrag(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            ScrollRect scroll = findScrollRect();
            if (scroll != null)
            {
                scroll.OnEndDrag(eventData);
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            ScrollRect scroll = findScrollRect();
            if (scroll != null)
            {
                scroll.OnScroll(eventData);
            }
        }
    }
}
