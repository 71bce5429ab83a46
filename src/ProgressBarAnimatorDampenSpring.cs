using UnityEngine;

namespace BrisaTec.Ccg
{
	// Move a progress bar toward a target value with a critically dampened spring.
	// Should overshoot if damping pulls the spring too fast. 
	public class ProgressBarAnimatorDampenSpring : MonoBehaviour
	{
		/// <summary>
		/// Either a direct bar or a proxy supplies the bar; the direct one wins when both are set.
		/// </summary>
		public ProgressBar ProgressBar;
		public ProxyProgressBar ProxyProgressBar;

		public float SpringConstant;
		public float Damping;

		// Velocity of the progress bar value
		private float velocity;

		public float target;

		public float Target
		{
			get { return target; }
			set
			{
				// Setting a new target re-enables the component and steps once immediately.
				if (target != value)
				{
					target = value;
					enabled = true;
					Update();
				}
			}
		}

		private void Update()
		{
			ProgressBar progressBar = ProgressBar != null ? ProgressBar : (ProxyProgressBar != null ? ProxyProgressBar.Instance : null);
			if (progressBar == null)
			{
				// With no bar the component disables itself until the target changes.
				enabled = false;
				return;
			}

			// Spring and damping are scaled by the frame time, so both are velocity changes for
			// this frame.
			float spring = -(progressBar.CurrentValue - Target) * SpringConstant * Time.deltaTime;
			float damping = -velocity * Damping * Time.deltaTime;

			velocity += spring;

			// If the damping force is strong enough to fully negate the velocity, we will have an oscillation loop.
			// We want to stop this oscillation. With an undamped system with no energy decay, once the bar stops, 
			// the spring will pull it back forward, and it will just undergo perpetual harmonic energy loss, never arriving.
			// If we stop the oscillation, we assume the bar has arrived at the target, snap to it, and stop Updating.
			if (((velocity * velocity) <= (damping * damping)))
			{
				velocity = 0;
				progressBar.CurrentValue = Target;
				enabled = false;
			}
			else
			{
				velocity += damping;
				progressBar.CurrentValue += velocity * Time.deltaTime;
			}
		}

	}
}
