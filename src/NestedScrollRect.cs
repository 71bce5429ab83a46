/*
 * A ScrollRect that can sit inside another ScrollRect. A drag mostly along an axis this view does
 * not scroll goes to the nearest enclosing ScrollRect for its whole length, and other drags scroll
 * this view. routeToOuter is decided once in OnBeginDrag and kept until OnEndDrag, so every drag
 * event goes to the same target. Scroll positions are also re-raised through ScrollHandler.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class NestedScrollRect : ScrollRect
	{
		/// <summary>
		/// Called with the normalized position whenever the view scrolls.
		/// </summary>
		public Action<Vector2> ScrollHandler { get; set; }

		private ScrollRect outer;
		private bool routeToOuter;

		protected override void Awake()
		{
			base.Awake();
			onValueChanged.AddListener(onScrolled);
		}

		protected override void OnDestroy()
		{
			onValueChanged.RemoveListener(onScrolled);
			base.OnDestroy();
		}

		public override void OnInitializePotentialDrag(PointerEventData eventData)
		{
			ScrollRect parent = findOuter();
			// Both views are primed so that either one can take the drag that OnBeginDrag picks.
			if (parent != null)
				parent.OnInitializePotentialDrag(eventData);
			base.OnInitializePotentialDrag(eventData);
		}

		public override void OnBeginDrag(PointerEventData eventData)
		{
			Vector2 delta = eventData.delta;
			// Example: delta (3, 10) on a horizontal-only view fails 3 > 10, so vertical is read.
			// It is false, so the drag goes outward. Equal components count as vertical.
			bool alongOwnAxis = Mathf.Abs(delta.x) > Mathf.Abs(delta.y) ? horizontal : vertical;
			routeToOuter = !alongOwnAxis && findOuter() != null;
			if (routeToOuter)
				outer.OnBeginDrag(eventData);
			else
				base.OnBeginDrag(eventData);
		}

		public override void OnDrag(PointerEventData eventData)
		{
			if (routeToOuter)
				outer.OnDrag(eventData);
			else
				base.OnDrag(eventData);
		}

		public override void OnEndDrag(PointerEventData eventData)
		{
			if (routeToOuter)
				outer.OnEndDrag(eventData);
			else
				base.OnEndDrag(eventData);
			routeToOuter = false;
		}

		private ScrollRect findOuter()
		{
			// The search starts at the parent because GetComponentInParent also checks the object
			// itself and would find this view. Once found, the outer view is cached.
			if (outer == null && transform.parent != null)
				outer = transform.parent.GetComponentInParent<ScrollRect>();
			return outer;
		}

		private void onScrolled(Vector2 position)
		{
			if (ScrollHandler != null)
				ScrollHandler(position);
		}
	}
}
