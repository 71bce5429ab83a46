/*
 * Spins the object about Axis at a steady rate.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RotorLinear : MonoBehaviour
	{
		public float RotationsPerMinute;
		public Vector3 Axis;

		private void Update()
		{
			// Degrees per second: 30 rpm / 60 × 360 = 180; scaled by deltaTime so speed ignores
			// frame rate.
			var speed = RotationsPerMinute / 60f * 360f;
			transform.Rotate(Axis, speed * Time.deltaTime);
		}
	}
}
