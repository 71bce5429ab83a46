using BrisaTec.Util;

using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Provide an adapter class to allow the legacy EditorCard to work with DraftScreen
	/// </summary>
	class DraftOptionContainerZoomAdapter : EditorCardZoomAdapter
	{
		private DraftOptionContainer container;

		/// <summary>
		/// The unzoomed scale combines the unzoom transform's world scale with unzoomedCardScale
		/// per axis, so (2,2,1) times (0.5,0.5,1) gives (1,1,1).
		/// </summary>
		public DraftOptionContainerZoomAdapter(DraftOptionContainer container, BaseEditorCard card, Transform zoomTransform, Transform unzoomTransform, Vector3 unzoomedCardScale, System.Action<bool> onZoom = null)
			 : base(card,
					zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed,
					unzoomTransform.position, unzoomTransform.rotation, Vector3.Scale(unzoomTransform.lossyScale, unzoomedCardScale), GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed,
					onZoom)
		{
			this.container = container;
		}

		/// <summary>
		/// Zooms a card.  Resets the unzoom location/rotation to where the card is at the time it is zoomed.  
		/// </summary>
		override public void Zoom()
		{
			// Capturing the card's current pose here makes unzoom return the card to wherever it
			// sat when zoomed, not to the constructor's unzoom transform.
			UnzoomPosition = Card.transform.position;
			UnzoomRotation = Card.transform.localRotation;
			UnzoomScale = Card.transform.lossyScale;
			container.OnCardZoomBegin();
			base.Zoom();
			// The modal clear callback lets the modal system end the zoom; OnCardZoomEnd then
			// unzooms only if the card is still zoomed.
			ModalStates.Instance.Set(ModalState.CardZoom, Card, OnCardZoomEnd);

		}

		/// <summary>
		/// Unzooms a card.
		/// </summary>
		override public void Unzoom()
		{
			base.Unzoom();
			// The modal is cleared after the unzoom animation starts, so the zoom state is
			// released whether or not OnCardZoomEnd also fires.
			ModalStates.Instance.Clear(ModalState.CardZoom);
		}

		private void OnCardZoomEnd()
		{
			// Calls the base Unzoom rather than the override, so clearing the modal from here does
			// not clear it a second time.
			if (CanBeUnzoomed())
				base.Unzoom();
		}
	}
}
