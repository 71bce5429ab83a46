/*
 * Bundles the pointer and selection callbacks that an interactable object raises, so they can be
 * wired up in the Inspector.
 */
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
	[Serializable]
	public class InteractableEvents
	{
		/// <summary>
		/// These concrete subclasses exist because Unity serializes and shows event types only
		/// through non-generic subclasses of UnityEvent&lt;T&gt;.
		/// </summary>
		[Serializable]
		public class BaseEvent : UnityEvent<BaseEventData> { }

		[Serializable]
		public class PointerEvent : UnityEvent<PointerEventData> { }

		/// <summary>
		/// Every event starts as an empty instance, so listeners can be added without a null check.
		/// </summary>
		public PointerEvent onClick = new PointerEvent();
		public PointerEvent onPointerEnter = new PointerEvent();
		public PointerEvent onPointerExit = new PointerEvent();
		public PointerEvent onPointerDown = new PointerEvent();
		public BaseEvent onSubmit = new BaseEvent();
		public BaseEvent onSelect = new BaseEvent();
		public BaseEvent onDeselect = new BaseEvent();
	}
}
