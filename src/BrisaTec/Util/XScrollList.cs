using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Ccg;

namespace BrisaTec.Util
{
	public class XScrollList : XPanel
	{
		public XScrollListItem ListItemPrefab;
		public ScrollRect ScrollRect;

		/// <summary>
		/// The panel under the list; the list's owners disable it while a popup list is open.
		/// </summary>
		public GameObject ParentPanel;

		/// <summary>
		/// Largest height Fit gives the list; 0 means no limit.
		/// </summary>
		public float MaxFitHeight;

		public Action<XScrollListItem> OnClick { get; set; }

		/// <summary>
		/// True while the pointer is over the list.
		/// </summary>
		public bool IsPointerOver { get; private set; }

		private readonly List<XScrollListItem> items = new List<XScrollListItem>();
		private readonly HashSet<XScrollListItem> multiselectItems = new HashSet<XScrollListItem>();
		private bool interactable = true;
		private Coroutine scrollCoroutine;

		public List<XScrollListItem> Items
		{
			get { return items; }
		}

		public RectTransform Content
		{
			get
			{
				if (ScrollRect == null)
					ScrollRect = GetComponentInChildren<ScrollRect>(true);
				return ScrollRect != null ? ScrollRect.content : null;
			}
		}

		public override bool Interactable
		{
			get { return interactable; }
			set
			{
				interactable = value;
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				if (canvasGroup != null)
				{
					canvasGroup.interactable = value;
					canvasGroup.blocksRaycasts = value;
				}
			}
		}

		/// <summary>
		/// Adds an item made from ListItemPrefab. The label is a localization key unless isFixed.
		/// Clicking a multiselect item leaves the list open; any other click hides it after OnClick.
		/// </summary>
		public XScrollListItem AddItem(string label, int value, bool interactable = true, bool isFixed = false, bool multiselect = false)
		{
			RectTransform content = Content;
			if (!XDebug.Verify(ListItemPrefab != null && content != null))
				return null;

			XScrollListItem item = Instantiate(ListItemPrefab, content, false);
			item.gameObject.SetActive(true);
			item.List = this;
			item.Value = value;
			if (item.Label != null)
				item.Label.Text = isFixed || string.IsNullOrEmpty(label) ? label : Localization.Get(label);
			item.Interactable = interactable;
			items.Add(item);
			if (multiselect)
				multiselectItems.Add(item);
			return item;
		}

		public XScrollListItem GetItem(int index)
		{
			return index >= 0 && index < items.Count ? items[index] : null;
		}

		/// <summary>
		/// Makes room for count items.
		/// </summary>
		public void Reserve(int count)
		{
			if (items.Capacity < count)
				items.Capacity = count;
		}

		public void ClearItems()
		{
			this.SafeStopCoroutine(ref scrollCoroutine);
			foreach (XScrollListItem item in items)
			{
				if (item != null)
					Destroy(item.gameObject);
			}
			items.Clear();
			multiselectItems.Clear();
		}

		/// <summary>
		/// Sizes the list to its items' total height (capped at MaxFitHeight when set).
		/// </summary>
		public void Fit()
		{
			RectTransform content = Content;
			RectTransform rt = RectTransform;
			if (content == null || rt == null)
				return;
			LayoutRebuilder.ForceRebuildLayoutImmediate(content);
			float height = 0f;
			foreach (XScrollListItem item in items)
			{
				RectTransform itemRect = item.GetComponent<RectTransform>();
				if (itemRect != null && item.gameObject.activeSelf)
					height += itemRect.rect.height;
			}
			VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
			if (layout != null)
				height += layout.padding.top + layout.padding.bottom + layout.spacing * Mathf.Max(0, items.Count - 1);
			if (MaxFitHeight > 0f)
				height = Mathf.Min(height, MaxFitHeight);
			float chrome = ScrollRect != null && ScrollRect.viewport != null ? rt.rect.height - ScrollRect.viewport.rect.height : 0f;
			rt.sizeDelta = new Vector2(rt.sizeDelta.x, height + Mathf.Max(0f, chrome));
		}

		/// <summary>
		/// Scrolls until item is inside the view, at velocity (content units per second; 0 or less
		/// jumps), then calls onComplete.
		/// </summary>
		public void ScrollIntoView(XScrollListItem item, float velocity, Action onComplete = null)
		{
			this.SafeStopCoroutine(ref scrollCoroutine);
			if (item == null || ScrollRect == null || Content == null)
			{
				if (onComplete != null)
					onComplete();
				return;
			}
			float target = targetPosition(item);
			if (velocity <= 0f || !gameObject.activeInHierarchy)
			{
				setPosition(target);
				if (onComplete != null)
					onComplete();
				return;
			}
			scrollCoroutine = StartCoroutine(scrollTo(target, velocity, onComplete));
		}

		public override void Hide(bool immediate = false)
		{
			this.SafeStopCoroutine(ref scrollCoroutine);
			base.Hide(immediate);
		}

		// Pointer handlers: the list takes the presses made on it, so they do not reach what lies
		// under it, and tracks whether the pointer is over it.
		public virtual void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData)
		{
			IsPointerOver = true;
		}

		public virtual void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData)
		{
			IsPointerOver = false;
		}

		public virtual void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
		{
			if (eventData != null)
				eventData.Use();
		}

		public virtual void OnPointerUp(UnityEngine.EventSystems.PointerEventData eventData)
		{
			if (eventData != null)
				eventData.Use();
		}

		internal void ItemClicked(XScrollListItem item)
		{
			if (!interactable)
				return;
			if (OnClick != null)
				OnClick(item);
			if (!multiselectItems.Contains(item) && isPopup)
				Hide();
		}

		/// <summary>
		/// A list with a parent panel is a popup, closed by a single choice.
		/// </summary>
		private bool isPopup
		{
			get { return ParentPanel != null; }
		}

		private bool vertical
		{
			get { return ScrollRect.vertical || !ScrollRect.horizontal; }
		}

		// Normalized position (1 = top / 0 = left) that brings the item fully into the viewport.
		private float targetPosition(XScrollListItem item)
		{
			RectTransform content = Content;
			RectTransform viewport = ScrollRect.viewport != null ? ScrollRect.viewport : ScrollRect.GetComponent<RectTransform>();
			RectTransform itemRect = item.GetComponent<RectTransform>();
			if (viewport == null || itemRect == null)
				return currentPosition();

			if (vertical)
			{
				float range = content.rect.height - viewport.rect.height;
				if (range <= 0f)
					return 1f;
				// Distance of the item's top below the content's top.
				float itemTop = content.InverseTransformPoint(itemRect.TransformPoint(new Vector3(0f, itemRect.rect.yMax, 0f))).y;
				float top = content.rect.yMax - itemTop;
				float bottom = top + itemRect.rect.height;
				float scrolled = (1f - ScrollRect.verticalNormalizedPosition) * range;
				if (top < scrolled)
					scrolled = top;
				else if (bottom > scrolled + viewport.rect.height)
					scrolled = bottom - viewport.rect.height;
				return 1f - Mathf.Clamp01(scrolled / range);
			}
			else
			{
				float range = content.rect.width - viewport.rect.width;
				if (range <= 0f)
					return 0f;
				float itemLeft = content.InverseTransformPoint(itemRect.TransformPoint(new Vector3(itemRect.rect.xMin, 0f, 0f))).x;
				float left = itemLeft - content.rect.xMin;
				float right = left + itemRect.rect.width;
				float scrolled = ScrollRect.horizontalNormalizedPosition * range;
				if (left < scrolled)
					scrolled = left;
				else if (right > scrolled + viewport.rect.width)
					scrolled = right - viewport.rect.width;
				return Mathf.Clamp01(scrolled / range);
			}
		}

		private float currentPosition()
		{
			return vertical ? ScrollRect.verticalNormalizedPosition : ScrollRect.horizontalNormalizedPosition;
		}

		private void setPosition(float position)
		{
			ScrollRect.StopMovement();
			if (vertical)
				ScrollRect.verticalNormalizedPosition = position;
			else
				ScrollRect.horizontalNormalizedPosition = position;
		}

		private IEnumerator scrollTo(float target, float velocity, Action onComplete)
		{
			RectTransform content = Content;
			RectTransform viewport = ScrollRect.viewport != null ? ScrollRect.viewport : ScrollRect.GetComponent<RectTransform>();
			float range = vertical ? content.rect.height - viewport.rect.height : content.rect.width - viewport.rect.width;
			float step = range > 0f ? velocity / range : 1f;
			while (!Mathf.Approximately(currentPosition(), target))
			{
				setPosition(Mathf.MoveTowards(currentPosition(), target, step * Time.deltaTime));
				yield return null;
			}
			setPosition(target);
			scrollCoroutine = null;
			if (onComplete != null)
				onComplete();
		}
	}
}
