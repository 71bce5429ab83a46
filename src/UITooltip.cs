/*
 * Tooltip view that fades in and out through a lerp toggle, reports fade completion through
 * OnFade, and stays inside the screen margins supplied by TooltipManager<UITooltip>. Setting the
 * bias, or a change in the rect's size, repositions it: the bias becomes the anchored position,
 * then the rect is shifted back inside the margin area converted into the parent's local space.
 */
using UnityEngine;
using UnityEngine.UI;

using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{

	public class UITooltip : MonoBehaviour, ITooltip
	{
		public Text Text;
		public LerpToggleBase LerpToggle;
		public LayoutElement TextLayoutElement;

		/// <summary>
		/// Offset from the trigger, written by SetBias and reapplied on every clamp.
		/// </summary>
		protected Vector3 Bias;

		public Action<bool> OnFade { get; set; }

		/// <summary>
		/// Fade in the tooltip.
		/// </summary>
		public void FadeIn()
		{
			// The object is activated before fading so the toggle can animate; FadeOut leaves it
			// active.
			gameObject.SetActive(true);

			if (XDebug.Verify(LerpToggle != null))
			{
				LerpToggle.SetIsOnWithComplete(true, OnFadeComplete);
			}
		}

		/// <summary>
		/// Fade out the tooltip.
		/// </summary>
		public void FadeOut()
		{
			if (XDebug.Verify(LerpToggle != null))
			{
				LerpToggle.SetIsOnWithComplete(false, OnFadeComplete);
			}
		}

		protected void OnFadeComplete(object sender, LerpCompleteArgs args)
		{
			if (OnFade != null)
			{
				// Passes the final on-state so the listener can tell a completed fade-in from a
				// fade-out.
				OnFade(args.IsOn);
			}
		}

		public void Destroy()
		{
			Destroy(gameObject);
		}

		/// <summary>
		/// Set the bias value on the tooltip (used to position it relative to the trigger).
		/// </summary>
		public virtual void SetBias(Vector3 bias)
		{
			Bias = bias;
			clampToScreen();
		}

		/// <summary>
		/// Set the values of the tooltip.
		/// </summary>
		public bool SetValues(string text, TextAnchor alignment = TextAnchor.MiddleCenter)
		{
			if (XDebug.Verify(Text != null))
			{
				Text.text = text;
				Text.alignment = alignment;
			}
			// Returns true even when Text is missing.
			return true;
		}

		public void SetPreferredSize(float? width = null, float? height = null)
		{
			if (XDebug.Verify(TextLayoutElement != null))
			{
				// A null size maps to -1, which LayoutElement treats as no preferred size.
				TextLayoutElement.preferredWidth = width ?? -1;
				TextLayoutElement.preferredHeight = height ?? -1;
			}
		}

		protected void clampToScreen()
		{
			if (XDebug.Verify(transform.parent != null))
			{
				// get the 'screen space' rect
				var rectParent = transform.parent.GetComponentInParent<RectTransform>();
				if (rectParent == null)
				{
					return;
				}

				// get the tooltip rect
				var rect = GetComponent<RectTransform>();
				if (XDebug.Verify(rect != null))
				{
					transform.localPosition = Bias;
					rect.anchoredPosition = Bias;

					// get the bounds to test against (as offset from childRect)
					var margins = TooltipManager<UITooltip>.GetMargins();
					// The screen corners inside the margins are mapped into the parent's local
					// space through Camera.main, then offset by the parent rect's position to
					// match the tooltip rect's frame.
					var min = new Vector2(margins.left, margins.bottom);
					var max = new Vector2(Screen.width - margins.right, Screen.height - margins.top);
					Vector2 localPointMin;
					RectTransformUtility.ScreenPointToLocalPointInRectangle(rectParent, min, Camera.main,
						out localPointMin);
					Vector2 localPointMax;
					RectTransformUtility.ScreenPointToLocalPointInRectangle(rectParent, max, Camera.main,
						out localPointMax);
					localPointMin -= rectParent.rect.position;
					localPointMax -= rectParent.rect.position;

					// clamp (adjust the position of the rect)
					var pos = Vector2.zero;
					var testRect = rect.rect;
					testRect.position += rect.anchoredPosition;
					// Left overflow is checked before right, so a tooltip wider than the area ends
					// up aligned to the left margin. For example, xMin -10 against a bound of 0
					// shifts it +10.
					if (testRect.xMin < localPointMin.x)
					{
						pos.x += localPointMin.x - testRect.xMin;
					}
					else if (testRect.xMax > localPointMax.x)
					{
						pos.x -= testRect.xMax - localPointMax.x;
					}

					// Top overflow takes priority over bottom, so a tooltip taller than the area
					// aligns to the top margin.
					if (testRect.yMax > localPointMax.y)
					{
						pos.y -= testRect.yMax - localPointMax.y;
					}
					else if (testRect.yMin < localPointMin.y)
					{
						pos.y += localPointMin.y - testRect.yMin;
					}

					if (pos != Vector2.zero)
					{
						rect.anchoredPosition += pos;
					}
				}
			}
		}

		protected void OnRectTransformDimensionsChange()
		{
			// Clamping runs only while the tooltip itself is active.
			if (gameObject.activeSelf)
			{
				clampToScreen();
			}
		}
	}
}
