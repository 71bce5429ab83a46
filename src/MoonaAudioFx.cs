/*
 * Plays the Moona sound when the FX starts, either in 2D or attached to this transform, and stops
 * it through the returned handle. A playable sound's Length sets the intrinsic duration.
 */
using Moona;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class MoonaAudioFx : FxNode
	{
		[Header("Moona Audio Object"), Space(10)]
		public MObject Sound;

		public bool Play2D;

		private MHandle _handle;

		protected override bool OnInitializeNode()
		{
			if (Sound != null && Sound is MPlayable)
			{
				IntrinsicDuration = (Sound as MPlayable).Length;
			}

			return true;
		}

		protected override void OnStartFx()
		{
			_handle = Play2D ? Sound?.Play2D() : Sound?.Play(transform);
		}

		protected override bool OnStopFx(bool hardStop)
		{
			if (MManager.Instance != null)
			{
				_handle?.Stop(hardStop ? 0.0f : -1.0f);
			}

			_handle = null;

			return true;
		}

	}
}
