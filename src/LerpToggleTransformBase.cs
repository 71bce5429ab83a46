/*
 * Extends LerpToggle with optional lerps of world position, local Euler rotation and local scale.
 * Each is applied after the colour update on every UpdateAffected. Subclasses must say where
 * colour goes.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
	public abstract class LerpToggleTransformBase : LerpToggle
	{
		/// <summary>
		/// Positions are world positions; rotation and scale are local.
		/// </summary>
		public bool PositionAffected;
		public Vector3 PositionOff;
		public Vector3 PositionOn;

		public bool RotationAffected;
		public Vector3 RotationOff;
		public Vector3 RotationOn;

		public bool ScaleAffected;
		public Vector3 ScaleOff = Vector3.one;
		public Vector3 ScaleOn = Vector3.one;

		/// <summary>
		/// Set in the constructor, so it applies before serialized values load. A saved inspector
		/// value therefore still takes effect.
		/// </summary>
		protected LerpToggleTransformBase()
		{
			// Transform toggles drive colour only when asked to.
			AlphaAffected = false;
		}

		protected override void OnEnable()
		{
			base.OnEnable();
		}

		protected override void UpdateAffected()
		{
			base.UpdateAffected();

			if (PositionAffected)
				transform.position = Vector3.Lerp(PositionOff, PositionOn, conversionProportion);
			// The Euler angles are lerped component-wise and then converted. For example, 0 to 90
			// on Y gives 45 at proportion 0.5.
			if (RotationAffected)
				transform.localRotation = Quaternion.Euler(Vector3.Lerp(RotationOff, RotationOn, conversionProportion));
			if (ScaleAffected)
				transform.localScale = Vector3.Lerp(ScaleOff, ScaleOn, conversionProportion);
		}

		/// <summary>
		/// Re-declaring Color as abstract makes each subclass supply its own colour target instead
		/// of LerpToggle's component search.
		/// </summary>
		protected abstract override Color Color { get; set; }
	}
}
