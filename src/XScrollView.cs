/*
 * A panel around a child ScrollRect, found lazily and cached, that turns value changes, snaps and
 * a timed horizontal ScrollTo into onScroll calls for subclasses. It reports clicks that were not
 * drags through onClick. Update advances the animation each frame; StopMovement cancels both the
 * animation and the ScrollRect's inertia.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class XScrollView : XPanel, IBeginDragHandler, IEndDragHandler, IPointerClickHandler
	{
		public ScrollRect ScrollRect;

		/// <summary>
		/// Played by subclasses when the selection changes.
		/// </summary>
		public MObject SelectSound;

		/// <summary>
		/// Seconds an animated ScrollTo takes.
		/// </summary>
		public float ScrollTime = 0.3f;

		public bool IsDragging { get; private set; }
		public bool HasStarted { get; private set; }

		private bool interactable = true;
		/// <summary>
		/// Animated ScrollTo state: the start and target normalized positions and the seconds
		/// elapsed; it ends on completion, on StopMovement or when a drag starts.
		/// </summary>
		private bool scrolling;
		private float scrollFrom;
		private float scrollTarget;
		private float scrollElapsed;

		public RectTransform Content
		{
			get
			{
				ScrollRect scrollRect = getScrollRect();
				return scrollRect != null ? scrollRect.content : null;
			}
		}

		public Vector2 Velocity
		{
			get
			{
				ScrollRect scrollRect = getScrollRect();
				return scrollRect != null ? scrollRect.velocity : Vector2.zero;
			}
			set
			{
				ScrollRect scrollRect = getScrollRect();
				if (scrollRect != null)
					scrollRect.velocity = value;
			}
		}

		public float horizontalNormalizedPosition
		{
			get
			{
				ScrollRect scrollRect = getScrollRect();
				return scrollRect != null ? scrollRect.horizontalNormalizedPosition : 0f;
			}
			set
			{
				ScrollRect scrollRect = getScrollRect();
				if (scrollRect != null)
					scrollRect.horizontalNormalizedPosition = value;
			}
		}

		public override bool Interactable
		{
			get { return interactable; }
			set
			{
				// The flag is stored even when no ScrollRect exists, and it still gates drags and
				// clicks here.
				interactable = value;
				ScrollRect scrollRect = getScrollRect();
				if (scrollRect != null)
					scrollRect.enabled = value;
			}
		}

		protected override void Awake()
		{
			base.Awake();
			ScrollRect scrollRect = getScrollRect();
			if (scrollRect != null)
				scrollRect.onValueChanged.AddListener(onValueChanged);
		}

		protected override void Start()
		{
			base.Start();
			HasStarted = true;
		}

		protected override void OnDestroy()
		{
			if (ScrollRect != null)
				ScrollRect.onValueChanged.RemoveListener(onValueChanged);
			base.OnDestroy();
		}

		public virtual void Update()
		{
			if (!scrolling)
				return;
			scrollElapsed += Time.deltaTime;
			// With a ScrollTime of 0.3, t is 0.5 after 0.15 seconds and SmoothStep gives the
			// midpoint; a non-positive ScrollTime finishes in one frame.
			float t = ScrollTime > 0f ? Mathf.Clamp01(scrollElapsed / ScrollTime) : 1f;
			horizontalNormalizedPosition = Mathf.SmoothStep(scrollFrom, scrollTarget, t);
			if (t >= 1f)
				scrolling = false;
			onScroll(Vector2.zero, false);
		}

		/// <summary>
		/// Scrolls horizontally to the normalized position, over ScrollTime unless immediate.
		/// </summary>
		public void ScrollTo(float normalizedPosition, bool immediate)
		{
			// Cancels any running animation and inertia first, so a new target always starts from
			// the current position.
			StopMovement();
			if (immediate || ScrollTime <= 0f)
			{
				horizontalNormalizedPosition = normalizedPosition;
				onScroll(Vector2.zero, true);
				return;
			}
			scrollFrom = horizontalNormalizedPosition;
			scrollTarget = normalizedPosition;
			scrollElapsed = 0f;
			scrolling = true;
		}

		/// <summary>
		/// Jumps to the normalized position; a negative component leaves that axis alone.
		/// </summary>
		public void SnapTo(Vector2 normalizedPosition)
		{
			StopMovement();
			ScrollRect scrollRect = getScrollRect();
			if (scrollRect == null)
				return;
			// For example, (0.5, -1) centres horizontally and leaves the vertical position as it
			// is.
			if (normalizedPosition.x >= 0f)
				scrollRect.horizontalNormalizedPosition = normalizedPosition.x;
			if (normalizedPosition.y >= 0f)
				scrollRect.verticalNormalizedPosition = normalizedPosition.y;
			onScroll(Vector2.zero, true);
		}

		/// <summary>
		/// Stops an animated scroll and the scroll rect's inertia.
		/// </summary>
		public new void StopMovement()
		{
			scrolling = false;
			ScrollRect scrollRect = getScrollRect();
			if (scrollRect != null)
				scrollRect.StopMovement();
			// This calls XPanel's StopMovement, which this method hides with new; a call made
			// through an XPanel reference skips the scroll handling here.
			base.StopMovement();
		}

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			// A view that is not interactable never marks a drag; starting a drag cancels an
			// animated scroll.
			if (!interactable)
				return;
			scrolling = false;
			IsDragging = true;
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{
			IsDragging = false;
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			// A press counts as a click only when both this view's drag flag and the event's
			// dragging state are clear.
			if (interactable && !IsDragging && !eventData.dragging)
				onClick(eventData);
		}

		/// <summary>
		/// A click on the view that was not part of a drag.
		/// </summary>
		public virtual void onClick(PointerEventData eventData)
		{
		}

		/// <summary>
		/// The view scrolled by scrollDelta; subclasses place their content. False when there is
		/// nothing to scroll.
		/// </summary>
		protected virtual bool onScroll(Vector2 scrollDelta, bool immediate)
		{
			return Content != null;
		}

		private void onValueChanged(Vector2 position)
		{
			onScroll(position, false);
		}

		private ScrollRect getScrollRect()
		{
			// Searches the children, inactive ones included, and caches the result in the public
			// field; a null result is searched for again on the next call.
			if (ScrollRect == null)
				ScrollRect = GetComponentInChildren<ScrollRect>(true);
			return ScrollRect;
		}
	}
}
