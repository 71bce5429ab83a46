using System;
using UnityEngine;

namespace BrisaTec.Util
{
	// XPanelFade works with XPanel to smoothly fade in and out a panel.
	// Attach it to gameobject with XPanel.
	public class XPanelFade : MonoBehaviour
	{
		public float FadeTime = 0.3f;
		public bool DisableOnFadeOut = true;

		float endTime = -1;

		Action endAction;

		public float TargetAlpha		{ get; set; }

		/// <summary>
		/// endTime is -1 when idle, so any positive value means a fade is running.
		/// </summary>
		public bool Fading				{ get { return endTime > 0; } }
		public bool FadingIn			{ get { return Fading && TargetAlpha > Alpha; } }
		public bool FadingOut			{ get { return Fading && TargetAlpha < Alpha; } }

		public float Alpha
		{
			get
			{
				XPanel panel = GetComponent<XPanel>();
				return panel != null ? panel.Alpha : (gameObject.activeSelf ? 1 : 0);
			}
			set
			{
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
				{
					panel.Alpha = value;
				}
				// Zero alpha deactivates the object when DisableOnFadeOut is set; any other value
				// re-activates it.
				bool active = value != 0 || !DisableOnFadeOut;
				gameObject.SetActive(active);
			}
		}

		public void Update()
		{
			if (Time.time < endTime)
			{
				// Step fraction is this frame's share of the remaining time, so the final frame
				// reaches 1; e.g. 0.1s left, 0.02s frame gives 0.2.
				float fade = XMath.Clamp(Time.deltaTime / (endTime - Time.time + Time.deltaTime), 0, 1);
				Alpha = XMath.Lerp(Alpha, TargetAlpha, fade);
			}
			else // End of fade.
			{
				// State is cleared before callbacks so an end action may start a new fade.
				endTime = -1;
				enabled = false;
				Alpha = TargetAlpha;
				doEndAction();
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
				{
					panel.OnFadeEnd();
				}
			}
		}

		void doEndAction()
		{
			if (endAction != null)
			{
				Action action = endAction;
				// Cleared before the call, so an end action may set a new one during its run.
				endAction = null;
				action();
			}
		}
		
		// Set target and returns true if we're done (doesn't need fading).
		public bool setTargetAlpha(float alpha)
		{
			if (XMath.Approximately(Alpha, alpha))
			{
				Alpha = TargetAlpha = alpha;
				return true;
			}
			TargetAlpha = alpha;
			return false;
		}

		void fadeBegin(float animationTime)
		{
			endTime = Time.time + animationTime;
			enabled = true;
			XPanel panel = GetComponent<XPanel>();
			if (panel != null)
			{
				panel.OnFadeBegin();
			}
		}

		// Primary alpha animation.
		// 'target': Target alpha.
		// 'expectedOrigin': Where we believe the alpha came from.
		// 'amimationTime': Expected amount of time to do the fade in.
		// Return true if we're done (doesn't need fading)
		public bool FadeTo(float target, float expectedOrigin, float animationTime, Action endAction = null)
		{
			// Any pending end action is replaced without being called.
			this.endAction = endAction;
			XPanel panel = GetComponent<XPanel>();
			if (!XDebug.Verify(panel != null))
			{
				doEndAction();
				return true;
			}
			// Zero or negative time still raises both begin and end events.
			if (animationTime <= 0)
			{
				panel.OnFadeBegin();
				endTime = -1;
				enabled = false;
				Alpha = TargetAlpha = target;
				doEndAction();
				panel.OnFadeEnd();
				return true;
			}
			if (setTargetAlpha(target))
			{
				doEndAction();
				return true;
			}

			float expectedRange = target - expectedOrigin;
			float acutalRange = target - panel.Alpha;
			if (!XMath.Approximately(expectedRange, acutalRange))
			{
				// Scales the time to the remaining distance; e.g. origin 0, target 1, alpha 0.5
				// halves the time.
				animationTime *= (acutalRange / expectedRange);
			}

			fadeBegin(animationTime);
			return false;
		}

		// Fade with a fixed alpha velocity rather than a fixed time.
		// 'target': Target alpha.
		// 'velocity': Amount to change alpha per second.
		// Return true if we're done (doesn't need fading)
		public bool FadeTo(float target, float velocity, Action endAction)
		{
			this.endAction = endAction;
			// Velocities at or below 0.01 finish immediately to avoid near-infinite durations.
			if (!XDebug.Verify(GetComponent<XPanel>() != null) || setTargetAlpha(target) || !XDebug.Verify(velocity > .01f))
			{
				doEndAction();
				return true;
			}
			float animationTime = Mathf.Abs(target - Alpha) / velocity;
			fadeBegin(animationTime);
			return false;
		}
	}
}
