/*
 * Provides a header entry in the store's tile list that meets IStoreTile but has no behaviour of
 * its own. Initialize only stores the panel and the display data, every lifecycle and zoom
 * callback is empty, and the header always reports itself as qualified to show.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class StoreHeader : MonoBehaviour, IStoreTile
	{
		#region Public Fields

		public RectTransform animRoot;

		#endregion

		#region Public Interface Properties

		public bool IsActiveSelf
		{
			get { return gameObject.activeSelf; }
		}

		public void SetActive(bool active)
		{
			gameObject.SetActive(active);
		}

		public StorePanel StorePanel { get; private set; }

		public StoreDisplayData StoreDisplayData { get; private set; }

		#endregion //Public Interface Properties

		#region Public Properties

		public MonoBehaviour MonoBehaviour { get { return this; } }

		/// <summary>
		/// Reports false, unlike RedemptionCodeTile, and matches the empty Zoom and Unzoom below.
		/// </summary>
		public bool IsZoomable { get { return false; } }

		public RectTransform AnimRoot { get { return animRoot; } }

		public Vector2 ZoomOffset { get { return Vector2.zero; } }

		#endregion

		#region Public Methods

		public bool IsQualifiedToShow
		{
			get { return true; }
		}

		public void Initialize(StorePanel storePanel, StoreDisplayData storeDisplayData)
		{
			this.StorePanel = storePanel;
			this.StoreDisplayData = storeDisplayData;
		}

		public void OnStoreOpening()
		{
		}

		public void OnStoreOpened()
		{
		}

		public void OnStoreClosing()
		{
		}

		public void OnStoreClosed()
		{
		}

		/// <summary>
		/// Left empty, so unlike RedemptionCodeTile the header does not deactivate itself here.
		/// </summary>
		public void OnNotQualifiedToShow()
		{
		}

		public void Zoom()
		{
		}

		public void Unzoom()
		{
		}
		#endregion
	}
}
