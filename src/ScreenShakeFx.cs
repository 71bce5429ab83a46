/*
 * Shakes the camera (the override, else Camera.main) along a randomized direction near a
 * camera-space hit direction. Each frame it moves the camera by the change in a scalar offset. The
 * offset comes either from a damped spring solution, whose coefficients OnInitializeNode
 * precomputes, or from a curve scaled by ValueScaler. OnStartFx records the start position and
 * runs a coroutine while Status is Started. OnStopFx restores the camera either to that absolute
 * position or by undoing the accumulated offset. The ClientController ScreenShake setting disables
 * both start and stop.
 */
using System.Collections;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class ScreenShakeFx : FxNode
	{
		public enum StyleT
		{
			SpringSystem,
			Curve
		}

		public StyleT Style;

		[Header("Tuning Parameters")]
		public Vector3 HitDirectionCameraSpace = Vector3.down;

		[Tooltip("Maximum arc distance (in degrees) from the provided hit direction. 0 = use hit direction. 360 = ignore hit direction, since any angle is valid.")]
		public float RandomArcSize = 30.0f;

		public float InitialPosition;

		[Header("Spring System Parameters"), Tooltip("Power of the initial hit.")]
		public float InitialVelocity = 5.0f;

		[Tooltip("Stiffness of the spring system. Low stiffness will allow longer, slower movement.")]
		public float SpringConstant = 1000;

		[Tooltip("Amount of damping in the spring system. Low damping will allow more oscillation.")]
		public float DampingCoefficient = 20;

		public float Mass = 1.0f;

		/// <summary>
		/// Only scales the curve's duration; ComputePosition evaluates the curve on unscaled time.
		/// </summary>
		public float TimeScaler = 1.0f;

		public float ValueScaler = 1.0f;

		[Header("Curve Parameters")]
		public AnimationCurve Curve;

		[Header("Generally Ignorable Parameters")]
		public float PositionEpsilon = 0.001f;

		public bool ResetAbsoluatePositionOnStop = true;

		public Camera CameraOverride;

		private Coroutine updateCameraPositionCoroutine;
		private Vector3 direction;
		private float startTime;
		/// <summary>
		/// The offset already applied. Each frame moves by the difference, so the total can be
		/// undone on stop.
		/// </summary>
		private float lastPosition;
		/// <summary>
		/// Spring terms: damping ratio, natural frequency, damped frequency, the cosine and sine
		/// coefficients of position, and the coefficients of velocity.
		/// </summary>
		private float zeta, omega0, omegaD, a, b, c, d;
		private Vector3 startPosition;

		private Camera Camera => CameraOverride != null ? CameraOverride : Camera.main;

		protected override bool OnInitializeNode()
		{
			if (Camera == null)
			{
				XDebug.LogWarning("ScreenShakeFx has no camera to shake.");
				return false;
			}

			if (Style == StyleT.SpringSystem)
			{
				// Example with the defaults (mass 1, spring 1000, damping 20): zeta ≈ 0.316,
				// omega0 ≈ 31.6, omegaD ≈ 30.0. Clamping below 1 keeps the square root positive,
				// so overdamped settings behave as nearly critical.
				zeta = DampingCoefficient / (2.0f * Mathf.Sqrt(Mass * SpringConstant));
				zeta = XMath.Clamp(zeta, 0, 0.999f);
				omega0 = Mathf.Sqrt(SpringConstant / Mass);
				omegaD = omega0 * Mathf.Sqrt(1 - zeta * zeta);
				a = InitialPosition;
				// Solves the starting velocity: y'(0) = -zeta·omega0·a + b·omegaD. With
				// InitialPosition 0 and velocity 5, b ≈ 5/30 ≈ 0.167.
				b = 1.0f / omegaD * (zeta * omega0 * InitialPosition + InitialVelocity);
				c = a * omegaD + b * zeta * omega0;
				d = a * zeta * omega0 - b * omegaD;

				// This can be incorporated into a recursive solution for the wake-time.
				float maxTime = Mathf.Atan(b / a) / omegaD;
				float maxAmplitude = Mathf.Abs(a * Mathf.Cos(omegaD * maxTime) + b * Mathf.Sin(omegaD * maxTime));

				// Lower bound on the time for the envelope to cross under the PositionEpsilon line.
				float t = Mathf.Log(PositionEpsilon / maxAmplitude) / (-zeta * omega0);
				IntrinsicDuration = t;
				return true;
			}
			else
			{
				// A curve with no keys gives zero duration.
				float lastTime = Curve != null && Curve.keys.Length != 0 ? Curve.keys[Curve.keys.Length - 1].time : 0;
				IntrinsicDuration = lastTime * TimeScaler;
				return true;
			}
		}

		protected override void OnStartFx()
		{
			// When shaking is disabled, nothing is recorded and no coroutine starts.
			if (!GlobalSingleton<ClientController>.Instance.ScreenShake)
			{
				return;
			}

			if (HitDirectionCameraSpace == Vector3.zero)
			{
				// A zero hit direction is replaced with forward, and the field keeps that value.
				HitDirectionCameraSpace = Vector3.forward;
			}

			direction = XMath.RandomVectorWithinSolidAngle(HitDirectionCameraSpace, RandomArcSize).normalized;
			startTime = Time.time;

			startPosition = Camera.transform.position;

			lastPosition = 0;
			this.SafeStartSingleCoroutine(ref updateCameraPositionCoroutine, updateCameraPosition());
		}

		protected override bool OnStopFx(bool hardStop)
		{
			if (!GlobalSingleton<ClientController>.Instance.ScreenShake)
			{
				return true;
			}

			if (Camera != null)
			{
				if (ResetAbsoluatePositionOnStop)
				{
					Camera.transform.position = startPosition;
				}
				else
				{
					// Reverses only this shake's net displacement, keeping any other camera
					// movement made meanwhile.
					MoveCamera(-lastPosition);
				}
			}

			this.SafeStopCoroutine(ref updateCameraPositionCoroutine);
			return true;
		}

		public IEnumerator updateCameraPosition()
		{
			// The loop ends as soon as Status leaves Started.
			while (Status == StatusT.Started)
			{
				float time = Time.time - startTime;
				float position = ComputePosition(time);
				MoveCamera(position - lastPosition);
				lastPosition = position;

				yield return 0;
			}
		}

		private void MoveCamera(float positionDelta)
		{
			Camera camera = Camera;
			// The direction is in camera space and is rotated into world space by the camera's
			// current rotation.
			camera.transform.position += camera.transform.rotation * direction * positionDelta;
		}

		// Regular solution
		// y(t) = a cos(wt) + b sin(wt)
		private float ComputePosition(float t)
		{
			if (Style == StyleT.SpringSystem)
			{
				// An exponential envelope multiplies the oscillation, so the amplitude decays at
				// rate zeta·omega0.
				return Mathf.Exp(-zeta * omega0 * t) * (a * Mathf.Cos(omegaD * t) + b * Mathf.Sin(omegaD * t));
			}
			else
			{
				return Curve != null ? Curve.Evaluate(t) * ValueScaler : 0;
			}
		}

		// Regular solution
		// y'(t) = -(c*sin(wt) + d*cos(wt)) {implicit exponential dimming}
		private float ComputeVelocity(float t)
		{
			if (Style == StyleT.SpringSystem)
			{
				return -Mathf.Exp(-zeta * omega0 * t) * (c * Mathf.Sin(omegaD * t) + d * Mathf.Cos(omegaD * t));
			}
			else
			{
				// Curve style has no closed form, so this takes a forward difference over 0.01 s.
				float deltaT = 0.01f;
				return (ComputePosition(t + deltaT) - ComputePosition(t)) / deltaT;
			}
		}

	}
}
