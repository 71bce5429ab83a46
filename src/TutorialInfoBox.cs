/*
 * Controls one tutorial text box: which of its four pointer arrows is active, fading it in and out
 * through a LerpToggleCanvasGroup, and reading or writing the alignment and text of the first Text
 * in its children. Alignment maps between TextAnchor and TextAlignment by horizontal column only,
 * and text written through Text is passed through TutorialController.ConvertToRichText.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using static BrisaTec.Util.Extensions;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TutorialInfoBox : MonoBehaviour
	{
		// MonoBehaviour Flow
		void Awake()
		{

		}

		void Start()
		{

		}

		/// <summary>
		/// Maps a direction to exactly one active arrow, or none; a value outside the five cases
		/// changes nothing.
		/// </summary>
		public void SetActiveArrows(TutorialHintInfoArrow arrowDir)
		{
			switch (arrowDir) {
			case TutorialHintInfoArrow.None:	SetActiveArrows(false, false, false, false);	break;
			case TutorialHintInfoArrow.Up:		SetActiveArrows(true, false, false, false);		break;
			case TutorialHintInfoArrow.Down:	SetActiveArrows(false, true, false, false);		break;
			case TutorialHintInfoArrow.Left:	SetActiveArrows(false, false, true, false);		break;
			case TutorialHintInfoArrow.Right:	SetActiveArrows(false, false, false, true);		break;
			}
		}
		public void SetActiveArrows(bool upArrow, bool downArrow, bool leftArrow, bool rightArrow)
		{
			// Requires a Layout child holding ArrowUp, ArrowDown, ArrowLeft and ArrowRight.
			Transform layout = transform.Find("Layout");

			Transform arrowUp = layout.Find("ArrowUp");
			Transform arrowDown = layout.Find("ArrowDown");
			Transform arrowLeft = layout.Find("ArrowLeft");
			Transform arrowRight = layout.Find("ArrowRight");

			arrowUp.gameObject.SetActive(upArrow);
			arrowDown.gameObject.SetActive(downArrow);
			arrowLeft.gameObject.SetActive(leftArrow);
			arrowRight.gameObject.SetActive(rightArrow);
		}

		public void Show(float delay = 0f)
		{
			var lerpToggle = GetComponent<LerpToggleCanvasGroup>();
			if (XDebug.Verify(lerpToggle != null)) {
				// Snapping to 0 first makes every Show fade in from fully hidden, even if the box
				// was already visible.
				lerpToggle.SnapTo(0f);
				if (delay == 0f) {
					lerpToggle.IsOn = true;
				} else {
					// With a delay, the box stays fully hidden until the delay elapses.
					lerpToggle.DoAfterDelay(delay, () => { lerpToggle.IsOn = true; });
				}
			}
		}
		public void Hide(Action onComplete = null)
		{
			var lerpToggle = GetComponent<LerpToggleCanvasGroup>();
			if (XDebug.Verify(lerpToggle != null)) {
				// If the box is already off, onComplete runs at once; otherwise it runs when the
				// fade-out completes.
				if (lerpToggle.IsOn) {
					lerpToggle.SetIsOnWithComplete(false, (s, a) => onComplete?.Invoke());
				} else {
					onComplete?.Invoke();
				}
			}
		}

		public UnityEngine.TextAlignment Alignment
		{
			get
			{
				var text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null)) {
					// Vertical placement is dropped: UpperLeft, MiddleLeft and LowerLeft all read
					// as Left.
					switch (text.alignment) {
					case TextAnchor.UpperLeft:
					case TextAnchor.MiddleLeft:
					case TextAnchor.LowerLeft:
						{
							return UnityEngine.TextAlignment.Left;
						}
					case TextAnchor.UpperCenter:
					case TextAnchor.MiddleCenter:
					case TextAnchor.LowerCenter:
						{
							return UnityEngine.TextAlignment.Center;
						}
					case TextAnchor.UpperRight:
					case TextAnchor.MiddleRight:
					case TextAnchor.LowerRight:
						{
							return UnityEngine.TextAlignment.Right;
						}
					}
				}

				// Center is returned when no Text is found or its anchor matches none of the
				// cases.
				return UnityEngine.TextAlignment.Center;
			}
			set
			{
				var text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null)) {
					// Writing always uses the middle row, so an UpperLeft text set to Left becomes
					// MiddleLeft.
					switch (value) {
					case UnityEngine.TextAlignment.Left:
						{
							text.alignment = TextAnchor.MiddleLeft;
							break;
						}
					case UnityEngine.TextAlignment.Center:
						{
							text.alignment = TextAnchor.MiddleCenter;
							break;
						}
					case UnityEngine.TextAlignment.Right:
						{
							text.alignment = TextAnchor.MiddleRight;
							break;
						}
					}
				}
			}
		}

		public string Text
		{
			get
			{
				var text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null)) {
					return text.text;
				}

				return string.Empty;
			}
			set
			{
				var text = GetComponentInChildren<Text>();
				if (XDebug.Verify(text != null)) {
					// The converted form is stored, so the getter returns the rich-text string
					// rather than the value set.
					text.text = TutorialController.ConvertToRichText(value);
				}
			}
		}
	}
}
