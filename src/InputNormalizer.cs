using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public static class InputNormalizer
	{
		/// <summary>
		/// Two presses closer than this many seconds make a double press.
		/// </summary>
		public const float DoublePressTimeSensitivity = 0.3f;

		/// <summary>
		/// A press held this many seconds is a long press.
		/// </summary>
		public const float LongPressSeconds = 0.5f;

		/// <summary>
		/// Scroll distance, in points, of one mouse-wheel step.
		/// </summary>
		public const float ScrollPointsPerStep = 30f;

		/// <summary>
		/// Drag threshold in points.
		/// </summary>
		public const float DragThresholdPoints = 7f;

		private const float ReferenceDpi = 96f;

		/// <summary>
		/// Converts typographic points (1/72 inch at the reference density) to pixels of this screen.
		/// </summary>
		public static float PointsToPixels(float points)
		{
			return points * ScreenScale;
		}

		/// <summary>
		/// Sets the event system's drag threshold for this screen's density.
		/// </summary>
		public static void Normalize()
		{
			EventSystem eventSystem = EventSystem.current;
			if (eventSystem != null)
				eventSystem.pixelDragThreshold = Mathf.Max(1, Mathf.RoundToInt(PointsToPixels(DragThresholdPoints)));
		}

		/// <summary>
		/// Sets the scroll rect's wheel speed for this screen's density, times multiplier.
		/// </summary>
		public static void Normalize(ScrollRect scrollRect, float multiplier = 1f)
		{
			if (scrollRect == null)
				return;
			scrollRect.scrollSensitivity = PointsToPixels(ScrollPointsPerStep) * multiplier;
		}

		/// <summary>
		/// Sets the wheel speed of the dropdown's popup list (the scroll rect on its template).
		/// </summary>
		public static void Normalize(Dropdown dropdown, float multiplier = 1f)
		{
			if (dropdown == null || dropdown.template == null)
				return;
			Normalize(dropdown.template.GetComponentInChildren<ScrollRect>(true), multiplier);
		}

		/// <summary>
		/// The context action: right button, or left with Control held (one-button mice).
		/// </summary>
		public static bool IsContextButtonClicked(PointerEventData data)
		{
			if (data == null)
				return false;
			if (data.button == PointerEventData.InputButton.Right)
				return true;
			return data.button == PointerEventData.InputButton.Left && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl));
		}

		/// <summary>
		/// The alternate action: middle button, or left with Alt held. For a click (isClick), a press
		/// that turned into a drag does not count.
		/// </summary>
		public static bool IsAltMouseButtonClicked(PointerEventData data, bool isClick)
		{
			if (data == null)
				return false;
			if (isClick && data.dragging)
				return false;
			if (data.button == PointerEventData.InputButton.Middle)
				return true;
			return data.button == PointerEventData.InputButton.Left && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
		}

		private static float ScreenScale
		{
			get
			{
				float dpi = Screen.dpi;
				return dpi > 0f ? dpi / ReferenceDpi : 1f;
			}
		}
	}
}
