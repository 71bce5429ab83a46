/*
 * Wraps a RectTransform panel with show, hide, toggle, fade and move operations, handing the
 * animation to sibling XPanelFade and XPanelMove components that it looks up with GetComponent on
 * each call. Show and Hide drive XPanelFade.FadeTo. The fade component in turn sets Alpha here,
 * which toggles CanvasGroup interactivity, and calls OnFadeBegin and OnFadeEnd back. IsActive and
 * Toggle read the fade direction, so a panel mid-fade counts as its destination state. One field
 * holds a delayed-hide coroutine, which Show and zero-time hides cancel.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Util
{
	// XPanel is a UI panel with basic animation support for position and alpha.
	[RequireComponent(typeof(RectTransform))]
	public class XPanel : UIBehaviour
	{
		// The color, position, or scale changed during a move.
		public virtual void OnMoveBegin()				{}
		// The color, position, or scale changed as a result of a move.
		public virtual void OnMoveEnd()					{}
		public virtual void OnFadeBegin()				{}
		/// <summary>
		/// Overrides must call the base to keep OnFadeEndAction firing.
		/// </summary>
		public virtual void OnFadeEnd()					{ OnFadeEndAction?.Invoke(); }

		// Can be used on panels which don't derive this class.
		public Action OnFadeEndAction					{ get; set; }

		public RectTransform RectTransform				{ get { return GetComponent<RectTransform>(); } }
		public virtual bool Interactable
		{
			get
			{
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				// The CanvasGroup check short-circuits before its fields are read, whereas the
				// setter below skips silently when the group is missing.
				return XDebug.Verify(canvasGroup != null) && canvasGroup.interactable && canvasGroup.blocksRaycasts;
			}
			set
			{
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				if (canvasGroup != null)
				{
					canvasGroup.interactable = value;
					canvasGroup.blocksRaycasts = value;
				}
			}
		}

		/// <summary>
		/// A running fade overrides activeSelf: fading in counts as active, and fading out counts
		/// as inactive even though the object stays active until the fade ends.
		/// </summary>
		public override bool IsActive()
		{
			XPanelFade fade = GetComponent<XPanelFade>();
			if (fade != null)
			{
				if (fade.FadingIn)
				{
					return true;
				}
				if (fade.FadingOut)
				{
					return false;
				}
			}
			return gameObject.activeSelf;
		}

		// Set visibility in high level, player intent driven ways.

		public virtual void Show(bool immediate = false)
		{
			// Stops a pending HideAfterDelay so it cannot hide the panel after it has been shown.
			MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHideCoroutine);
			gameObject.SetActive(true);
			XPanelFade fade = GetComponent<XPanelFade>();
			if (fade != null)
			{
				// The object is activated first so XPanelFade's Update can run; a time of 0 makes
				// FadeTo jump straight to alpha 1.
				fade.FadeTo(1, 0, immediate ? 0 : fade.FadeTime);
			}
		}

		public virtual void Hide(bool immediate = false)
		{
			Hide(null, immediate);
		}

		public virtual void Hide(Action onEndAction, bool immediate = false)
		{
			XPanelFade fade = GetComponent<XPanelFade>();
			float fadeTime = 0;
			// An immediate hide, or a missing fade component, gives a fade time of 0, so the last
			// overload deactivates the object at once.
			if (!immediate && fade != null)
			{
				fadeTime = fade.FadeTime;
			}
			Hide(onEndAction, fadeTime);
		}

		public virtual void Hide(float fadeTime)
		{
			Hide(null, fadeTime);
		}

		public virtual void Hide(Action onEndAction, float fadeTime)
		{
			XPanelFade fade = GetComponent<XPanelFade>();
			if (fade != null)
			{
				// The expected origin is 1, so FadeTo shortens the time in proportion to the
				// current alpha: at alpha 0.5 with time 0.3, the ranges are -1 and -0.5 and the
				// fade takes 0.15.
				fade.FadeTo(0, 1, fadeTime, onEndAction);
			}
			// With zero time the object is deactivated here whatever DisableOnFadeOut says; with a
			// nonzero time, deactivation is left to the fade component.
			if (XMath.Approximately(fadeTime, 0))
			{
				MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedHideCoroutine);
				gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// When true, the Alpha setter turns CanvasGroup interaction off as alpha drops below 1 and
		/// back on when it returns to 1.
		/// </summary>
		public bool DisableInteractableDuringFade = true;

		// Return true if toggled to show state.
		public virtual bool Toggle()
		{
			bool show = false;
			XPanelFade fade = GetComponent<XPanelFade>();
			if (fade != null)
			{
				// Mid-fade, the direction decides the result: fading in reverses to a hide, and
				// fading out reverses to a show, even though activeSelf is true in both cases.
				if (fade.FadingIn)
				{
					Hide(false);
					return false;
				}
				else if (fade.FadingOut)
				{
					Show(false);
					return true;
				}
			}
			if (gameObject.activeSelf)
			{
				Hide(false);
			}
			else
			{
				Show(false);
				show = true;
			}
			return show;
		}

		Coroutine delayedHideCoroutine;
		/// <summary>
		/// The coroutine is kept in delayedHideCoroutine through SafeStartSingleCoroutine so that
		/// Show and zero-time Hide can stop it.
		/// </summary>
		public void HideAfterDelay(float delay)
		{
			MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref delayedHideCoroutine, delayedHide(delay));
		}
		
		IEnumerator delayedHide(float delay)
		{
			yield return new WaitForSeconds(delay);
			// After the delay the panel hides with the normal fade time.
			Hide(false);
		}

		// Still under development. Use at your own risk.
		public void Fade(float alphaBegin, float alphaEnd, Action endAction, float fadeTime = -1)
		{
			XPanelFade fade = GetComponent<XPanelFade>();
			if (fade != null)
			{
				// FadeTo takes the target before the origin, and a negative fadeTime selects the
				// component's own FadeTime.
				fade.FadeTo(alphaEnd, alphaBegin, fadeTime >= 0 ? fadeTime : fade.FadeTime, endAction);
			}
		}

		public Vector2 AnchoredPosition
		{
			get
			{
				RectTransform rt = GetComponent<RectTransform>();
				return !XDebug.Verify(rt != null) ? Vector2.zero : rt.anchoredPosition;
			}
			set
			{
				RectTransform rt = GetComponent<RectTransform>();
				if (!XDebug.Verify(rt != null))
				{
					return;
				}
				rt.anchoredPosition = value;
			}
		}

		public void MoveTo(Vector2 target, Vector2 expectedOrigin, float animationTime)
		{
			XPanelMove move = GetComponent<XPanelMove>();
			// XPanelMove is added on first use, so moves work without setting it up beforehand;
			// the check relies on Unity's overloaded bool conversion.
			if (!move)
			{
				move = gameObject.AddComponent<XPanelMove>();
			}
			if (!XDebug.Verify(move != null))
			{
				return;
			}
			move.MoveTo(target, expectedOrigin, animationTime);
		}

		public void MoveTo(Vector2 target, float velocity)
		{
			XPanelMove move = GetComponent<XPanelMove>();
			if (!move)
			{
				move = gameObject.AddComponent<XPanelMove>();
			}
			if (!XDebug.Verify(move != null))
			{
				return;
			}
			move.MoveTo(target, velocity);
		}

		public void StopMovement()
		{
			XPanelMove move = GetComponent<XPanelMove>();
			if (move != null)
			{
				move.StopMovement();
			}
		}

		public float Height
		{
			get
			{
				RectTransform rt = GetComponent<RectTransform>();
				// The getter reads rect.height but the setter writes sizeDelta.y, and these agree
				// only when the vertical anchors coincide.
				return !XDebug.Verify(rt != null) ? 0 : rt.rect.height;
			}
			set
			{
				RectTransform rt = GetComponent<RectTransform>();
				if (!XDebug.Verify(rt != null))
				{
					return;
				}
				rt.sizeDelta = new Vector2(rt.sizeDelta.x, value);
			}
		}

		public float Width
		{
			get
			{
				RectTransform rt = GetComponent<RectTransform>();
				return !XDebug.Verify(rt != null) ? 0 : rt.rect.width;
			}
			set
			{
				RectTransform rt = GetComponent<RectTransform>();
				if (!XDebug.Verify(rt != null))
				{
					return;
				}
				rt.sizeDelta = new Vector2(value, rt.sizeDelta.y);
			}
		}

		public float Alpha
		{
			get
			{
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				// Without a CanvasGroup the getter falls back to 1 for an active object and 0 for
				// an inactive one.
				return !XDebug.Verify(canvasGroup != null) ? (gameObject.activeSelf ? 1 : 0) : canvasGroup.alpha;
			}
			set
			{
				CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
				if (!XDebug.Verify(canvasGroup != null))
				{
					return;
				}
				if (DisableInteractableDuringFade)
				{
					// Interactivity changes only when alpha crosses 1: going from 1 to 0.8
					// disables it, 0.8 to 0.5 changes nothing, and 0.5 to 1 re-enables it.
					if (canvasGroup.alpha >= 1 && value < 1)
					{
						canvasGroup.interactable = false;
						canvasGroup.blocksRaycasts = false;
					}
					else if (value >= 1 && canvasGroup.alpha < 1)
					{
						canvasGroup.interactable = true;
						canvasGroup.blocksRaycasts = true;
					}
				}
				canvasGroup.alpha = value;
			}
		}

		public Color ImageColor
		{
			get
			{
				Image image = GetComponent<Image>();
				return image != null ? image.color : Color.black;
			}
			set
			{
				Image image = GetComponent<Image>();
				if (image != null)
				{
					image.color = value;
				}
			}
		}

		// Delayed layout functions

		public void DoNextFrame(Action action)
		{
			// The coroutine runs on this panel, so deactivating the object before it resumes drops
			// the action.
			StartCoroutine(doNextFrame(action));
		}

		IEnumerator doNextFrame(Action action)
		{
			yield return TempObject.WaitForFixedUpdate;
			action();
		}

		// Static utils.
		public static Vector2 WorldToCanvasPosition(Vector3 worldPos, Canvas canvas)
		{
			if (!XDebug.Verify(canvas != null))
			{
				return Vector2.zero;
			}

			Camera camera = canvas.worldCamera;
			if (!XDebug.Verify(camera != null))
			{
				return Vector2.zero;
			}

			RectTransform canvasRect = canvas.GetComponent<RectTransform>();
			if (!XDebug.Verify(canvasRect != null))
			{
				return Vector2.zero;
			}

			Vector2 viewportPos = camera.WorldToViewportPoint(worldPos);
			// Viewport coordinates from 0 to 1 are recentred on the canvas middle and scaled by
			// the canvas size, so viewport (0.75, 0.5) on a 1920x1080 canvas gives (480, 0).
			return new Vector2((viewportPos.x - 0.5f) * canvasRect.rect.width, (viewportPos.y - 0.5f) * canvasRect.rect.height);
		}

		public static Vector3 CanvasToWorldPoint(Vector2 canvasPos, Canvas canvas, float dist)
		{
			if (!XDebug.Verify(canvas != null))
			{
				return Vector2.zero;
			}

			Camera camera = canvas.worldCamera;
			if (!XDebug.Verify(camera != null))
			{
				return Vector2.zero;
			}

			RectTransform canvasRect = canvas.GetComponent<RectTransform>();
			if (!XDebug.Verify(canvasRect != null))
			{
				return Vector2.zero;
			}

			// Reverses WorldToCanvasPosition, so (480, 0) maps back to viewport (0.75, 0.5); the
			// point returned lies dist along the camera ray through that point.
			Vector2 viewportPos = new Vector2((canvasPos.x / canvasRect.rect.width) + 0.5f, (canvasPos.y / canvasRect.rect.height) + 0.5f);
			Ray ray = camera.ViewportPointToRay(viewportPos);
			return ray.origin + (ray.direction * dist);
		}

		public static bool VerifySetButtonClickHandler(Button button, UnityEngine.Events.UnityAction clickHandler)
		{
			if (!XDebug.Verify(button != null))
			{
				return false;
			}
			// Runtime listeners are cleared first so repeated calls do not stack handlers, while
			// Inspector-assigned persistent listeners survive RemoveAllListeners.
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(clickHandler);
			return true;
		}
	}
}
