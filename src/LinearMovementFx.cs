/*
 * Moves this object's transform from a resolved origin to a resolved destination. The endpoints
 * are recomputed every LateUpdate while running, so moving endpoints are followed. Progress is
 * elapsed time divided by Duration, clamped to 0..1 and optionally offset by SpeedCurve. The
 * position can then be lifted into a parabolic arc, pushed sideways by a spinning twist and turned
 * to face the movement. OnInitializeNode fixes IntrinsicDuration and the curve span from the
 * endpoints at that moment; OnStartFx records the start time.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class LinearMovementFx : FxNode
	{
		public FxPosition OriginPosition = new FxPosition(FxPosition.Type.FxSource);
		public FxPosition DestinationPosition = new FxPosition(FxPosition.Type.FxTarget);

		[Tooltip("This value sets the speed of movement in a straight line from the source to the destination, not considering any ancillary movement from the arc curve. This is really just used to compute the total time the linear movement will take.")]
		public float Speed = 1.0f;

		[Tooltip("This curve sets the relative position along the straight line from source to destination. So, where the curve is below 0, it will be lagging behind linear and where the curve is above 0, it will be ahead of linear. The beginning and ending of the curve should usually be at 0. Note that the time scale on this curve will be automatically rescaled to match the length of the linear movement.")]
		public AnimationCurve SpeedCurve;

		[Tooltip("Set arc height > 0 to cause movement in a parabolic arc rather than a straight line.")]
		public float ArcHeight;

		[Tooltip("Sets the angular speed (in degrees / second) of the twist.")]
		public float TwistRate;

		[Tooltip("Sets the maximum position offset from the plane arc when twist is used.")]
		public float TwistOffset;

		[Tooltip("Change the transform rotation so the forward vector points in the direction of movement.")]
		public bool PointInDirectionOfMovement;

		/// <summary>
		/// Time.time at start; elapsed time drives both progress and the twist angle.
		/// </summary>
		float startTime;
		/// <summary>
		/// Time span of SpeedCurve's keys; 0 means the curve is ignored.
		/// </summary>
		float speedCurveTime;

		protected override bool OnInitializeNode()
		{
			// Progress divides elapsed time by Duration, so this movement needs a finite length.
			if (IsInfinite)
			{
				XDebug.LogWarning("LinearMovementFx cannot have infinite duration.");
				return false;
			}

			Vector3 origin, destination;
			computeEndPoints(out origin, out destination);

			// Example: endpoints 10 apart at Speed 2 give 5 seconds. Speed 0 gives infinity, or
			// NaN if the endpoints coincide.
			IntrinsicDuration = Vector3.Distance(origin, destination) / Speed;

			speedCurveTime = 0;
			// A span needs at least two keys. With keys at 0 and 2 the span is 2, so progress 0.5
			// samples the curve at time 1.
			if (SpeedCurve != null && SpeedCurve.length > 1)
			{
				speedCurveTime = SpeedCurve[SpeedCurve.length - 1].time - SpeedCurve[0].time;
			}

			return true;
		}

		protected override void OnStartFx()
		{
			startTime = Time.time;
			// Places the object in the same frame the FX starts instead of waiting for LateUpdate.
			updatePosition();
		}

		protected override bool OnStopFx(bool hardStop)
		{
			return true;
		}

		#region Mono
		public void LateUpdate()
		{
			// LateUpdate runs after all Update calls, so endpoints that moved this frame are
			// already in place.
			if (IsRunning)
			{
				updatePosition();
			}
		}
		#endregion // Mono

		private void computeEndPoints(out Vector3 origin, out Vector3 destination)
		{
			Vector3 unusedUp, unusedForward;
			// Only the positions are used; the resolved up and forward vectors are discarded.
			OriginPosition.Resolve(FxRoot, out origin, out unusedUp, out unusedForward);
			DestinationPosition.Resolve(FxRoot, out destination, out unusedUp, out unusedForward);
		}

		private void updatePosition()
		{
			Vector3 origin, destination;
			computeEndPoints(out origin, out destination);
			float time = Time.time - startTime;

			// This is the current progress of the motion, from 0 to 1
			float progress = time / Duration;
			// Clamping keeps the object at the destination after Duration, unless the curve's last
			// value is non-zero.
			progress = Mathf.Clamp01(progress);

			Vector3 surfaceNormal = (destination - origin).normalized;

			Quaternion rotation = Quaternion.identity;
			Vector3 originalPosition = transform.position;
			Vector3 newPosition = transform.position;
			float progressWithOffset = progress;

			if (SpeedCurve != null && speedCurveTime > 0)
			{
				// The curve value is added to linear progress. At progress 0.5 a curve value of
				// 0.1 places the object 60% of the way along; LerpUnclamped lets values outside
				// 0..1 overshoot either end.
				progressWithOffset += SpeedCurve.Evaluate(progress * speedCurveTime);
			}

			newPosition = Vector3.LerpUnclamped(origin, destination, progressWithOffset);

			// Apply arc
			if (ArcHeight > 0)
			{
				// This computes a simple ballistic trajectory from origin to destination with a
				// maximum idempotent peak ArcHeight.
				float deltaHeight = destination.y - origin.y;
				// Example with equal heights and ArcHeight 2: peak 2, gs 4, vy 8, vs -8, so
				// yOffset = -8p² + 8p. That gives 2 at p = 0.5 and 0 at p = 1. In general
				// yOffset(1) = vs + vy = deltaHeight, so the arc ends at the destination height.
				float peakHeight = ArcHeight + Mathf.Max(0, deltaHeight);
				float gs = 2 * Mathf.Sqrt(peakHeight * peakHeight - peakHeight * deltaHeight);
				float vy = 2 * peakHeight + gs;
				float vs = deltaHeight - vy;
				float yOffset = vs * (progressWithOffset * progressWithOffset) + vy * progressWithOffset;

				// Replaces the height from the straight-line lerp instead of adding to it.
				newPosition.y = origin.y + yOffset;

				// For on-surface transformation, the heading must account for the slope of the surface.
				// So we really need to transform the heading vector, not just point it along the surface normal.
				float tangentSlope = 2 * vs * progressWithOffset + vy;
				// The derivative of yOffset with respect to progress tilts the travel direction up
				// or down. That direction is only used to orient the twist.
				surfaceNormal.y += tangentSlope;
			}

			// Apply twist
			if (TwistRate > 0)
			{
				// The angle grows with elapsed time, not progress, so it keeps spinning at
				// TwistRate degrees per second.
				float twistDegrees = time * TwistRate;
				Quaternion twistRotation = Quaternion.Euler(0f, 0f, twistDegrees);
				rotation = rotation * twistRotation;

				// The factor 4p(1-p) is 0 at both ends and 1 at p = 0.5, so the sideways offset
				// peaks at TwistOffset midway.
				float twistMagnitude = TwistOffset * 4 * progressWithOffset * (1.0f - progressWithOffset);

				// Apply twist only in the plane of the surface normal surfaceNormal
				Vector3 twistDirection = twistRotation * Vector3.up;
				// The spun up vector lies in the plane perpendicular to forward. Mapping forward
				// onto the travel direction keeps the offset perpendicular to that direction.
				twistDirection = Quaternion.FromToRotation(Vector3.forward, surfaceNormal) * twistDirection;
				newPosition += twistDirection * twistMagnitude;
			}

			if (PointInDirectionOfMovement)
			{
				// Faces from last frame's position toward the new one.
				rotation *= Quaternion.LookRotation(newPosition - originalPosition);
			}

			// Rotation is rebuilt from identity each frame, so with neither twist nor pointing
			// enabled the object is set to identity rotation.
			transform.SetPositionAndRotation(newPosition, rotation);
		}

	}
}
