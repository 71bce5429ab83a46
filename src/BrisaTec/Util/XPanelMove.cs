using UnityEngine;

namespace BrisaTec.Util
{
	// XPanelMove works with XPanel to smoothly move a panel.
	// Attach it to gameobject with XPanel.
	public class XPanelMove : MonoBehaviour
	{
		public Vector2 TargetPosition		{ get; set; }

		// Must have an XPanel component.
		public Vector2 AnchoredPosition
		{
			get
			{
				XPanel panel = GetComponent<XPanel>();
				return !XDebug.Verify(panel != null) ? Vector2.zero : panel.AnchoredPosition;
			}
			set
			{
				XPanel panel = GetComponent<XPanel>();
				if (!XDebug.Verify(panel != null))
				{
					return;
				}
				panel.AnchoredPosition = value;
			}
		}

		/// <summary>
		/// 0 means idle; StopMovement relies on this so OnMoveEnd fires once per move.
		/// </summary>
		float endTime;

		public void Update()
		{
			if (Time.time < endTime)
			{
				// Re-read each frame so an external position change is absorbed rather than
				// overwritten.
				Vector2 expectedRange = TargetPosition - AnchoredPosition;
				// Fraction of remaining distance to cover this frame; reaches 1 on the last frame.
				float fade = XMath.Clamp(Time.deltaTime / (endTime - Time.time + Time.deltaTime), 0, 1);
				AnchoredPosition += expectedRange * fade;
			}
			else // End of move.
			{
				AnchoredPosition = TargetPosition;
				StopMovement();
			}
		}

		public void StopMovement()
		{
			if (endTime != 0)
			{
				endTime = 0;
				enabled = false;
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
				{
					panel.OnMoveEnd();
				}
			}
		}

		// Return true if complete immediately.
		bool setTargetPosition(Vector2 target)
		{
			// Within about 0.32 units the panel snaps, still raising begin and end events.
			if ((target - AnchoredPosition).sqrMagnitude < 0.1f)
			{
				XPanel panel = GetComponent<XPanel>();
				if (panel != null)
				{
					panel.OnMoveBegin();
				}
				AnchoredPosition = target;
				TargetPosition = AnchoredPosition;
				if (panel != null)
				{
					panel.OnMoveEnd();
				}
				return true;
			}
			TargetPosition = target;
			return false;
		}

		void moveBegin(float animationTime)
		{
			endTime = Time.time + animationTime;
			enabled = true;
			XPanel panel = GetComponent<XPanel>();
			if (panel != null)
			{
				panel.OnMoveBegin();
			}
		}

		// Primary animation.
		// 'target': Target position.
		// 'expectedOrigin': Where we believe the personel came from.  Relative to target.
		// Purpose of it is to calc speed if we're changing target mid-way.
		// 'amimationTime': Expected amount of time to do the move.
		// Return true if we're done (don't need maneuvering)
		public bool MoveTo(Vector2 target, Vector2 expectedOrigin, float animationTime)
		{
			if (setTargetPosition(target))
			{
				return true;
			}
			float expectedDistance = (target - expectedOrigin).magnitude;
			float actualDistance = (target - AnchoredPosition).magnitude;
			if (expectedDistance > 0 && !XMath.Approximately(expectedDistance, actualDistance))
			{
				// Keeps speed roughly constant when retargeting mid-move; e.g. expected 100,
				// actual 50 halves the time.
				animationTime *= (actualDistance / expectedDistance);
			}
			moveBegin(animationTime);
			return false;
		}

		// Move with a fixed velocity rather than a fixed time.
		// 'target': Target position.
		// 'velocity': Amount to move per second.
		// Return true if we're done (don't need maneuvering)
		public bool MoveTo(Vector2 target, float velocity)
		{
			// Near-zero velocities snap instead of producing an unbounded duration.
			if (setTargetPosition(target) || !XDebug.Verify(velocity > .01f))
			{
				return true;
			}
			float animationTime = (target - AnchoredPosition).magnitude / velocity;
			moveBegin(animationTime);
			return false;
		}
	}
}
