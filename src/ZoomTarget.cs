using UnityEngine;

namespace BrisaTec.Ccg
{
	public class ZoomTarget : MonoBehaviour
	{
		public Transform MainTarget;
		public Transform AltTarget;
		public Vector3 MainScale = Vector3.one;

		BaseCard main;
		BaseCard alt;
		bool clickEnabled;

		public BaseCard Main { get { return main; } }
		public BaseCard Alt { get { return alt; } }
		public bool ClickEnabled { get { return clickEnabled; } }

		public void SetMain(BaseCard card)
		{
			main = card;
		}

		public void SetAlt(BaseCard card)
		{
			alt = card;
		}

		public void EnableClick(bool value)
		{
			clickEnabled = value;
		}

		public void GetMainCardPosition(out Vector3 pos, out Quaternion rot, out Vector3 scale)
		{
			Transform target = MainTarget != null ? MainTarget : transform;
			pos = target.position;
			rot = target.rotation;
			scale = MainScale;
		}

		/// <summary>A card leaves the zoom: it is forgotten wherever it was held.</summary>
		public void OnUnzoom(BaseCard card)
		{
			if (main == card)
			{
				main = null;
			}
			if (alt == card)
			{
				alt = null;
			}
		}

		/// <summary>Ends the zoom of the main card (the card then returns to its container).</summary>
		public void Unzoom()
		{
			var card = main;
			main = null;
			clickEnabled = false;
			if (card != null && card.gameObject != null)
			{
				card.OnZoomTargetUnzoom();
			}
		}
	}
}
