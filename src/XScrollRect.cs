/*
 * A ScrollRect that runs its normal drag start and drag end, then calls optional callbacks with
 * the same event, so other code can watch drags without subclassing.
 */
using System;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class XScrollRect : ScrollRect
	{
		public Action<PointerEventData> OnBeginDragHandler { get; set; }
		public Action<PointerEventData> OnEndDragHandler { get; set; }

		public override void OnBeginDrag(PointerEventData eventData)
		{
			base.OnBeginDrag(eventData);
			if (OnBeginDragHandler != null)
				OnBeginDragHandler(eventData);
		}

		public override void OnEndDrag(PointerEventData eventData)
		{
			base.OnEndDrag(eventData);
			if (OnEndDragHandler != null)
				OnEndDragHandler(eventData);
		}
	}
}
