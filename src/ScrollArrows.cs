using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	// Attaches a pair of arrows to a scroll rectangle to used instead of scroll bars. Attach a LerpToggleBase, from which the
	// arrow buttons will fade in. Each button is expected to be parented beneath the LerpToggleBase.
	public class ScrollArrows : MonoBehaviour
	{
		public float ScrollButtonFadeThreshold = 30f; // pixels
		public float PageScrollVelocity = 2000f; // how quickly the content scrolls when the button is pressed, in pixels / second.
		public float MaxPageScrollVelocity = 10000f; // preventing velocity from exceeding this value makes different options more balanced

		public UnityEngine.UI.ScrollRect ScrollRect; // the scroll rect we're utilizing
		public LerpToggleBase ScrollUpButtonLerpToggle; // pair of buttons that automagically fade in based on whether more can be scrolled
		public LerpToggleBase ScrollDownButtonLerpToggle;

		public RectTransform Content { get { return ScrollRect.content; } }

		private void Start()
		{
			// set up buttons
			if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
			{
				Button scrollUpButton = ScrollUpButtonLerpToggle.GetComponentInChildren<Button>();
				Button scrollDownButton = ScrollDownButtonLerpToggle.GetComponentInChildren<Button>();
				if (scrollUpButton != null && scrollDownButton != null)
				{
					// Clearing first keeps a page press from being handled twice if inspector
					// listeners were also set.
					scrollUpButton.onClick.RemoveAllListeners();
					scrollUpButton.onClick.AddListener(() => { pageUp(); });
					scrollDownButton.onClick.RemoveAllListeners();
					scrollDownButton.onClick.AddListener(() => { pageDown(); });
				}
			}

			// listen for when the scrolling has stopped to fade arrows in
			if (XDebug.Verify(ScrollRect != null))
			{
				ScrollRect.onValueChanged.AddListener(OnScroll);
			}
		}

		private void OnEnable()
		{
			// Waits a frame so the arrows are judged against the content's settled size.
			MonoBehaviourUtil.DoNextFrame(this, updateScrollButtonVisibility);
		}

		/// <summary>
		/// Scales the configured speed to the viewport: a 500-pixel viewport gets
		/// PageScrollVelocity as is, a 1000-pixel one gets twice that, so a press covers about the
		/// same share of a page.
		/// </summary>
		private float pageScrollVelocity { get { return PageScrollVelocity * ScrollRect.viewport.rect.height / 500.0f; } }
		/// <summary>
		/// Only the negative part of the current velocity is kept, so paging adds to a scroll
		/// already heading the same way and cancels one heading the other way.
		/// </summary>
		private float curScrollVelocity { get { return ScrollRect.vertical ? Mathf.Min(0, ScrollRect.velocity.y) : Mathf.Min(0, ScrollRect.velocity.x); } } // always <= 0
		
		private void setScrollRectVelocity(float velocity)
		{
			if (XDebug.Verify(ScrollRect != null))
			{
				if (ScrollRect.vertical)
				{
					// Pulls the position just off either end before setting velocity, so the
					// content still has room to move from an end.
					ScrollRect.verticalNormalizedPosition = Mathf.Clamp(ScrollRect.verticalNormalizedPosition, 0.001f, 0.999f);
					ScrollRect.velocity = new Vector2(0, velocity);
				}
				else
				{
					ScrollRect.horizontalNormalizedPosition = Mathf.Clamp(ScrollRect.horizontalNormalizedPosition, 0.001f, 0.999f);
					ScrollRect.velocity = new Vector2(velocity, 0);
				}
			}
		}

		// called whenever the scroll rectangle is moved, to fade arrows in/out
		public void OnScroll(Vector2 delta)
		{
			updateScrollButtonVisibility();
		}
		
		// show or hide the scroll buttons depending on the current position of the content
		private void updateScrollButtonVisibility()
		{
			if (XDebug.Verify(ScrollUpButtonLerpToggle != null && ScrollDownButtonLerpToggle != null))
			{
				if (ScrollRect.vertical)
				{
					// The up arrow shows once the content has moved more than the threshold from
					// its start.
					ScrollUpButtonLerpToggle.IsOn = Content.localPosition.y > ScrollButtonFadeThreshold;
					// The down arrow shows while more than the threshold of content lies past the
					// bottom of the viewport.
					ScrollDownButtonLerpToggle.IsOn = Content.localPosition.y < (Content.rect.height - ScrollRect.viewport.rect.height - ScrollButtonFadeThreshold);
				}
				else
				{
					// On a horizontal list the content moves left, so offsets are negative x.
					ScrollUpButtonLerpToggle.IsOn = Content.localPosition.x < -ScrollButtonFadeThreshold;
					ScrollDownButtonLerpToggle.IsOn = (Content.localPosition.x + Content.rect.width) > (ScrollRect.viewport.rect.width + ScrollButtonFadeThreshold);
				}
			}
		}

		// scroll up one page in terms of height
		private void pageUp()
		{
			// Page up drives velocity negative, clamped to [-MaxPageScrollVelocity, 0].
			float newVelocity = XMath.Clamp(curScrollVelocity - pageScrollVelocity, -MaxPageScrollVelocity, 0.0f);
			setScrollRectVelocity(newVelocity);
		}

		// scroll down one page in terms of height
		private void pageDown()
		{
			// Page down drives velocity positive, clamped to [0, MaxPageScrollVelocity].
			float newVelocity = XMath.Clamp(curScrollVelocity + pageScrollVelocity, 0.0f, MaxPageScrollVelocity);
			setScrollRectVelocity(newVelocity);
		}
	}
}
