/*
 * Counts down a given number of seconds, turning Rotator from 360 to 0 degrees, draining Fill and
 * showing whole seconds left, then invokes the stored action. SetTimer shows the toggle and starts
 * the countdown. CancelTimer hides it, clears the action and stops the coroutine, so the action
 * does not fire.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class GameTimer : MonoBehaviour
	{
		public GameObject Rotator;
		public Image Fill;
		public LerpToggleBase LerpToggle;
		public TextMeshProUGUI Text;
		public Animator Animator;					
		Coroutine timerUpdate;
		Action onTimerAction;

		IEnumerator updateTimer(float timer)
		{
			var timeStart = Time.time;
			var timeEnd = timeStart + timer;
			var timeCurrent = Time.time;

			// Time is sampled each frame, and the action runs once timeEnd has passed.
			while ((timeCurrent = Time.time) < timeEnd)
			{
				if (Rotator != null)
				{
					var angle = XMath.LerpRef(360f, 0f, timeCurrent, timeStart, timeEnd);
					Rotator.transform.localEulerAngles = new Vector3(Rotator.transform.localEulerAngles.x, Rotator.transform.localEulerAngles.y, angle);
				}

				if (Fill != null)
				{
					Fill.fillAmount = XMath.LerpRef(1f, 0f, timeCurrent, timeStart, timeEnd);
				}

				if (Text != null)
				{
					// With a 10 second timer and 3.4 seconds elapsed, RoundToInt(6.6) shows 7.
					// Math.Max keeps the display from going below zero.
					Text.text = Math.Max(0, Mathf.RoundToInt(timer - (timeCurrent - timeStart))).ToString();
				}

				yield return null;
			}

			if (onTimerAction != null)
			{
				onTimerAction();
			}
		}

		private void Awake()
		{
		}

		private void Start()
		{
			if (XDebug.Verify(LerpToggle != null))
			{
				LerpToggle.SnapTo(0f);
			}
		}

		public void SetTimer(float timerValue, Action action = null)
		{
			onTimerAction = action;

			if (XDebug.Verify(LerpToggle != null))
			{
				LerpToggle.IsOn = true;
			}

			// The coroutine handle is kept by ref so CancelTimer can stop it.
			this.SafeStartSingleCoroutine(ref timerUpdate, updateTimer(timerValue));
		}

		public void CancelTimer()
		{
			if (XDebug.Verify(LerpToggle != null))
			{
				LerpToggle.IsOn = false;
			}

			onTimerAction = null;
			this.SafeStopCoroutine(ref timerUpdate);			
		}
	}
}
