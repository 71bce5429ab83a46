/*
 * Snaps the target toggle to Value whenever it changes. lastValue starts as NaN, which never
 * compares equal, so the first Update always snaps.
 */
using System;

using UnityEngine;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class AnimateLerpToggle : MonoBehaviour
	{
		float lastValue = Single.NaN;
		public float Value;
		public LerpToggleBase TargetLerpToggle;

		protected virtual void OnEnable()
		{
			if (TargetLerpToggle == null)
				TargetLerpToggle = this.GetComponent<LerpToggle>();
		}
		
		public void Update()
		{
			if (lastValue != Value)
			{
				if (TargetLerpToggle != null)
				{
					TargetLerpToggle.SnapTo(Value);
				}
				lastValue = Value;
			}
		}
	}
}
