using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class LerpToggleBase : MonoBehaviour
	{
		/// <summary>
		/// State at first enable; the conversion starts at 1 when set, else 0.
		/// </summary>
		[SerializeField]
		private bool isOn;

		public float TransitionSec = 0.25f;

		protected float conversionProportion;
		private float targetConversion;
		private bool initialized;

		public event EventHandler<LerpCompleteArgs> OnLerpComplete;

		public bool IsOn
		{
			get { return isOn; }
			set { LerpTo(value ? 1f : 0f); }
		}

		public float ConversionProportion
		{
			get { return conversionProportion; }
			set
			{
				initialized = true;
				conversionProportion = Mathf.Clamp01(value);
				UpdateAffected();
			}
		}

		public float TargetConversion
		{
			get { return targetConversion; }
		}

		public bool IsLerping
		{
			get { return !Mathf.Approximately(conversionProportion, targetConversion) && conversionProportion != targetConversion; }
		}

		public bool IsLerpComplete
		{
			get { return !IsLerping; }
		}

		/// <summary>
		/// Sets the starting state from the serialized isOn once; later calls do nothing.
		/// </summary>
		public virtual void Initialize()
		{
			if (initialized)
				return;
			initialized = true;
			targetConversion = conversionProportion = isOn ? 1f : 0f;
			UpdateAffected();
		}

		protected virtual void OnEnable()
		{
			Initialize();
			UpdateAffected();
		}

		protected virtual void Update()
		{
			if (!IsLerping)
				return;

			float step = TransitionSec > 0f ? Time.deltaTime / TransitionSec : 1f;
			conversionProportion = Mathf.MoveTowards(conversionProportion, targetConversion, step);
			if (Mathf.Approximately(conversionProportion, targetConversion))
				conversionProportion = targetConversion;
			UpdateAffected();

			if (!IsLerping)
				raiseLerpComplete();
		}

		/// <summary>
		/// Starts a blend toward target (0..1) from the current conversion; OnLerpComplete fires when it
		/// is reached. Any target above 0 counts as on.
		/// </summary>
		public void LerpTo(float target)
		{
			initialized = true;
			targetConversion = Mathf.Clamp01(target);
			isOn = targetConversion > 0f;
			if (TransitionSec <= 0f && IsLerping)
			{
				conversionProportion = targetConversion;
				UpdateAffected();
				raiseLerpComplete();
			}
		}

		/// <summary>
		/// Jumps to target at once without raising OnLerpComplete.
		/// </summary>
		public void SnapTo(float target)
		{
			initialized = true;
			targetConversion = conversionProportion = Mathf.Clamp01(target);
			isOn = targetConversion > 0f;
			UpdateAffected();
		}

		/// <summary>
		/// Finishes the current blend at once.
		/// </summary>
		public void Snap()
		{
			SnapTo(targetConversion);
		}

		public void SetIsOnWithComplete(bool value, EventHandler<LerpCompleteArgs> onComplete = null)
		{
			if (onComplete != null)
				OnLerpComplete += onComplete;
			IsOn = value;
			if (onComplete != null && IsLerpComplete)
				onComplete(this, new LerpCompleteArgs(isOn));
		}

		public void AddOnCompleteHandlerAndCallIfComplete(EventHandler<LerpCompleteArgs> onComplete)
		{
			if (onComplete == null)
				return;
			OnLerpComplete += onComplete;
			if (IsLerpComplete)
				onComplete(this, new LerpCompleteArgs(isOn));
		}

		public void ClearOnLerpComplete()
		{
			OnLerpComplete = null;
		}

		/// <summary>
		/// Applies conversionProportion to whatever the toggle drives.
		/// </summary>
		protected virtual void UpdateAffected()
		{
		}

		private void raiseLerpComplete()
		{
			EventHandler<LerpCompleteArgs> handler = OnLerpComplete;
			if (handler != null)
				handler(this, new LerpCompleteArgs(isOn));
		}
	}
}
