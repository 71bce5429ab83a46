/*
 * Builds a horizontally scrolling 30-day schedule: Awake sizes the scroll content and the month
 * headers from today's date, fills the subtitle row and both tracks with one cell per day, and
 * wires the left and right buttons to push the ScrollRect velocity. OnScroll then keeps the two
 * month-year labels readable inside the visible part of their month spans and fades the scroll
 * buttons in or out. Width fields set in init (ButtonLeftRightWidth, Month1Width, Month2Width) are
 * read by the label-positioning code, so init must run before any scroll update.
 */
using System;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class TournamentSchedulePanel : XBandPanel<TournamentSchedulePanel>
	{
		protected RectTransform Content { get { return ScrollRect.content; } }

		public UnityEngine.UI.ScrollRect ScrollRect;
		/// <summary>
		/// Distance in pixels the content must be scrolled away from an end before that end's
		/// scroll button turns on.
		/// </summary>
		public float ScrollButtonFadeThreshold = 30f;
		public float PageScrollVelocity = 2000;
		public float MaxPageScrollVelocity = 10000f;
		public LerpToggleBase ScrollLeftButtonLerpToggle;
		public LerpToggleBase ScrollRightButtonLerpToggle;
		public RectTransform ButtonLeft;
		public RectTransform ButtonRight;
		public LayoutElement MonthYear1;
		public LayoutElement MonthYear2;
		public TMP_Text MonthYearText1;
		public TMP_Text MonthYearText2;
		public HorizontalLayoutGroup SubTitle;
		public HorizontalLayoutGroup TrackA;
		public HorizontalLayoutGroup TrackB;
		public GameObject DaySubTitlePrefab;
		public GameObject DayPrefab;
		public TournamentScheduleEvent EventPrefab;
		/// <summary>
		/// Pixel width of one day column; month header widths, content width and the label edge
		/// margin all scale from it.
		/// </summary>
		public float DayWidth = 200;
		/// <summary>
		/// Number of days the schedule shows, starting from today.
		/// </summary>
		public const int Period = 30;
		protected float ButtonLeftRightWidth { get; set; }
		protected int Month1Days { get; set; }
		protected int Month2Days { get; set; }
		protected float Month1Width { get; set; }
		protected float Month2Width { get; set; }

		protected override void Awake()
		{
			base.Awake();
			init();
		}

		/// <summary>
		/// Left button gets direction 1 (positive velocity moves content right, toward the start)
		/// and right gets -1. Listeners are removed first so repeated init calls do not stack
		/// handlers.
		/// </summary>
		protected void init()
		{
			if (XDebug.Verify(ScrollLeftButtonLerpToggle != null && ScrollRightButtonLerpToggle != null))
			{
				var buttonLeft = ScrollLeftButtonLerpToggle.GetComponentInChildren<Button>();
				var buttonRight = ScrollRightButtonLerpToggle.GetComponentInChildren<Button>();
				if (XDebug.Verify(buttonLeft != null && buttonRight != null))
				{
					buttonLeft.onClick.RemoveAllListeners();
					buttonLeft.onClick.AddListener(() => { onClickScrollButton(1); });
					buttonRight.onClick.RemoveAllListeners();
					buttonRight.onClick.AddListener(() => { onClickScrollButton(-1); });
				}
			}

			if (XDebug.Verify(ButtonLeft != null && ButtonRight != null))
			{
				var layoutElement = ButtonLeft.GetComponent<LayoutElement>();
				if(XDebug.Verify(layoutElement != null))
				{
					// Both side buttons are pinned to the left button's preferred width with no
					// flex, so this stored width matches their real layout size.
					ButtonLeftRightWidth = layoutElement.preferredWidth;
					layoutElement.minWidth = ButtonLeftRightWidth;
					layoutElement.flexibleWidth = 0;
				}

				layoutElement = ButtonRight.GetComponent<LayoutElement>();
				if (XDebug.Verify(layoutElement != null))
				{
					layoutElement.preferredWidth = ButtonLeftRightWidth;
					layoutElement.minWidth = ButtonLeftRightWidth;
					layoutElement.flexibleWidth = 0;
				}
			}

			if(XDebug.Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null))
			{
				// Content holds both buttons plus one column per day, e.g. a 100-pixel button and
				// DayWidth 200 give 2 * 100 + 30 * 200 = 6200.
				ScrollRect.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ButtonLeftRightWidth * 2 + Period * DayWidth);
			}

			var now = DateTime.Now;
			if(XDebug.Verify(MonthYear1 != null && MonthYear2 != null))
			{
				// Days left in the current month including today, e.g. day 20 of a 31-day month
				// gives 31 - 20 + 1 = 12, so Month2Days becomes 18.
				Month1Days = DateTime.DaysInMonth(now.Year, now.Month) - now.Day + 1;
				MonthYear1.preferredWidth = MonthYear1.minWidth = (Month1Width = Month1Days * DayWidth);
				if (XDebug.Verify(MonthYearText1 != null))
				{
					MonthYearText1.text = now.ToString("MMMM yyyy");
				}
				// When the rest of this month already covers the whole period, the second header
				// is hidden and its width is zero.
				if (Month1Days < Period)
				{
					MonoBehaviourUtil.SetGameObjectActive(MonthYear2, true);
					Month2Days = Period - Month1Days;
					MonthYear2.preferredWidth = MonthYear2.minWidth = (Month2Width = Month2Days * DayWidth);
					if (XDebug.Verify(MonthYearText2 != null))
					{
						MonthYearText2.text = now.AddDays(Month1Days).ToString("MMMM yyyy");
					}
				}
				else
				{
					Month2Days = 0;
					Month2Width = 0;
					BrisaTec.Util.MonoBehaviourUtil.SetGameObjectActive(MonthYear2, false);
				}
			}

			if (XDebug.Verify(SubTitle != null && DaySubTitlePrefab != null && TrackA != null && TrackB != null && DayPrefab != null))
			{
				// Each pass adds one subtitle and one cell per track for the same date, so all
				// three rows stay column-aligned as long as their prefabs share DayWidth.
				for (int i = 0; i < Period; ++i)
				{
					var tmpText = GameObject.Instantiate(DaySubTitlePrefab, SubTitle.transform).GetComponentInChildren<TMP_Text>();
					if (XDebug.Verify(tmpText != null))
					{
						tmpText.text = now.ToString("ddd d");
					}
					GameObject.Instantiate(DayPrefab, TrackA.transform);
					GameObject.Instantiate(DayPrefab, TrackB.transform);
					now = now.AddDays(1);
				}

				// Two event entries are placed at fixed local x offsets, one per track.
				if (XDebug.Verify(EventPrefab != null))
				{
					var rectTransform = GameObject.Instantiate(EventPrefab, TrackA.transform).GetComponent<RectTransform>();
					if (XDebug.Verify(rectTransform != null))
					{
						rectTransform.localPosition = new Vector2(400, 0);
					}
					rectTransform = GameObject.Instantiate(EventPrefab, TrackB.transform).GetComponent<RectTransform>();
					if (XDebug.Verify(rectTransform != null))
					{
						rectTransform.localPosition = new Vector2(500, 0);
					}
				}
			}
		}

		public virtual void OnScroll(Vector2 delta)
		{
			updateScrollButtonVisibility();
			positionMonthYearText();
		}

		/// <summary>
		/// Each label's target center is found in content coordinates, then written as an offset
		/// from its span's midpoint, since the label sits centered in its header element. The left
		/// button's width is counted only while that button is active.
		/// </summary>
		private void positionMonthYearText()
		{
			if (!XDebug.Verify(ScrollRect != null && ScrollRect.viewport != null && ScrollRect.content != null))
			{
				return;
			}

			var viewportWidth = ScrollRect.viewport.rect.width;
			if (viewportWidth <= 0)
			{
				return;
			}

			var buttonWidth = (ButtonLeft != null && ButtonLeft.gameObject.activeSelf) ? ButtonLeftRightWidth : 0;

			var month1Center = positionMonthYearText(buttonWidth, buttonWidth + Month1Width);
			if (XDebug.Verify(MonthYearText1 != null))
			{
				MonthYearText1.transform.localPosition = new Vector2(month1Center - (buttonWidth + Month1Width / 2), MonthYearText1.transform.localPosition.y);
			}
			var month2Center = positionMonthYearText(buttonWidth + Month1Width, buttonWidth + Month1Width + Month2Width);
			if (XDebug.Verify(MonthYearText2 != null))
			{
				MonthYearText2.transform.localPosition = new Vector2(month2Center - (buttonWidth + Month1Width + Month2Width / 2), MonthYearText2.transform.localPosition.y);
			}
		}

		/// <summary>
		/// Returns where to center a label for the content span [left, right] given the visible
		/// window. Example with viewport 1000, scrollLeft 500, DayWidth 200: span [100, 2500]
		/// covers the window and gets 1000; span [100, 900] runs off the left edge, giving max(600,
		/// 900 - 800 / 2) = 600, clamped into [200, 800] and kept at 600.
		/// </summary>
		private float positionMonthYearText(float left, float right)
		{
			var viewport = ScrollRect.viewport.rect.width;
			// Content moves left as it scrolls, so its negated x is the content coordinate at the
			// viewport's left edge.
			var scrollLeft = -ScrollRect.content.localPosition.x;
			var scrollRight = scrollLeft + viewport;

			float result;
			if (left <= scrollLeft && right >= scrollRight)
			{
				result = scrollLeft + (viewport / 2);
			}
			else if (left >= scrollLeft && right <= scrollRight)
			{
				result = left + (right - left) / 2;
			}
			else if (left < scrollLeft)
			{
				result = XMath.Max(scrollLeft + (DayWidth / 2), right - XMath.Min(viewport, (right - left)) / 2);
			}
			else
			{
				result = XMath.Min(scrollRight - (DayWidth / 2), left + XMath.Min(viewport, (right - left)) / 2);
			}

			// Keeps the center at least half a day inside the span, so a label never drifts past
			// its own month.
			return XMath.Clamp(result, left + (DayWidth / 2), right - (DayWidth / 2));
		}

		private void updateScrollButtonVisibility()
		{
			// Buttons are left unchanged while a card is zoomed. Example with threshold 30:
			// content x of -20 leaves the left button off, -40 turns it on.
			if (!ModalStates.Instance.IsActive(ModalState.CardZoom) && ScrollLeftButtonLerpToggle != null && ScrollRightButtonLerpToggle != null)
			{
				ScrollLeftButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;

				ScrollRightButtonLerpToggle.IsOn = Content.localPosition.x +
					Content.rect.width > ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold;
			}
		}


		private float pageScrollVelocity
		{
			get
			{
				// scroll speed needs to be proportional to page size, and authored on a 500 height viewport
				return PageScrollVelocity * ScrollRect.viewport.rect.height / 500f;
			}
		}

		private void setScrollRectVelocity(float velocity)
		{
			if (XDebug.Verify(ScrollRect != null))
			{
				// Nudges the position just inside both ends before the new velocity is applied.
				ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
				ScrollRect.velocity = new Vector2(velocity, 0f);
			}
		}

		private void onClickScrollButton(float direction)
		{
			// Only a rightward current velocity is carried forward, e.g. current 1500 and page
			// 2000 give 3500 for direction 1 and -500 for -1, while a current -3000 with direction
			// -1 gives -2000.
			float velocity =
				XMath.Clamp(XMath.Max(0f, ScrollRect.velocity.x) + pageScrollVelocity * direction, -MaxPageScrollVelocity, MaxPageScrollVelocity);

			setScrollRectVelocity(velocity);
		}
	}
}
