using System;
using BrisaTec.Util;
using UnityEngine;

// Light range ignores the transform's scale, so this script scales the range with the transform
namespace BrisaTec.Ccg
{
	/// <summary>
	/// Runs in edit mode too, so the range follows scale changes made in the editor without
	/// entering play mode.
	/// </summary>
	[ExecuteInEditMode]
	[RequireComponent(typeof(Light))]
	public class LightRangeScaler : MonoBehaviour
	{
		Light Light;

		[SerializeField] float _Range;
		public float Range
		{
			get =>
				_Range;
			set
			{
				_Range =
					value;
				UpdateRange();
			}
		}

		void
			Awake() =>
			Light =
				GetComponent<Light>();

		/// <summary>
		/// Only recomputes when the transform has moved or scaled, then clears the flag so later
		/// frames skip the work.
		/// </summary>
		void
			Update()
		{
			if (
				transform.hasChanged)
			{
				UpdateRange();
				transform.hasChanged =
					false;
			}
		}

		/// <summary>
		/// Uses only the X scale, so a transform scaled 2 on X with a range of 5 gets range 10
		/// whatever Y and Z are. Awake may not have run yet when OnValidate fires, hence the null
		/// check.
		/// </summary>
		void
			UpdateRange()
		{
			if (
				Light !=
				null)
				Light.range =
					_Range *
					transform.lossyScale.x;
		}

		void
			OnValidate() =>
			UpdateRange();
	}
}
