/*
 * Wraps a BaseEditorCard as a zoomable object that holds a fixed zoom pose and a fixed unzoom
 * pose, each with a duration. Zoom and Unzoom pass these, together with the optional OnZoom
 * callback, to the card's own Zoom and Unzoom, and the zoom state and readiness are read straight
 * from the card.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Provide an adapter class to allow the legacy EditorCard to work with DraftScreen
	/// </summary>
	class EditorCardZoomAdapter : IZoomableObject
	{
		protected BaseEditorCard Card;

		protected Vector3 ZoomPosition;
		protected Quaternion ZoomRotation;
		protected Vector3 ZoomScale;
		protected float ZoomSec;

		/// <summary>
		/// Protected so that a subclass can overwrite the unzoom pose with the card's current pose
		/// just before zooming.
		/// </summary>
		protected Vector3 UnzoomPosition;
		protected Quaternion UnzoomRotation;
		protected Vector3 UnzoomScale;
		protected float UnzoomSec;

		protected System.Action<bool> OnZoom;

		/// <summary>
		/// The Transform overloads copy the world position, rotation and lossy scale at
		/// construction, so later moves of those transforms are not followed; this one takes both
		/// durations from GameDatabase's editor speeds.
		/// </summary>
		public EditorCardZoomAdapter(BaseEditorCard card, Transform zoomTransform, Transform unzoomTransform)
			: this(card, zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.EditorZoomSpeed, unzoomTransform.position, unzoomTransform.rotation, unzoomTransform.lossyScale, BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.EditorUnzoomSpeed)   
		{
		}

		public EditorCardZoomAdapter(BaseEditorCard card, Transform zoomTransform, float zoomSec, Transform unzoomTransform, float unzoomSec)
			: this(card, zoomTransform.position, zoomTransform.rotation, zoomTransform.lossyScale, zoomSec, unzoomTransform.position, unzoomTransform.rotation, unzoomTransform.lossyScale, unzoomSec)
		{
		}

		public EditorCardZoomAdapter(BaseEditorCard card, Vector3 zoomPosition, Quaternion zoomRotation, Vector3 zoomScale, float zoomSec, Vector3 unzoomPosition, Quaternion unzoomRotation, Vector3 unzoomScale, float unzoomSec, System.Action<bool> onZoom = null)
		{
			Card = card;

			ZoomPosition = zoomPosition;
			ZoomRotation = zoomRotation;
			ZoomScale = zoomScale;
			ZoomSec = zoomSec;

			UnzoomPosition = unzoomPosition;
			UnzoomRotation = unzoomRotation;
			UnzoomScale = unzoomScale;
			UnzoomSec = unzoomSec;

			OnZoom = onZoom;
		}

		public bool IsZoomed
		{
			get { return Card.IsZoomed; }
		}

		/// <summary>
		/// Same condition as IsZoomed; zooming, by contrast, requires the card to be idle.
		/// </summary>
		public bool CanBeUnzoomed()
		{
			return Card.IsZoomed;
		}

		public bool CanBeZoomed()
		{
			return Card.IsIdle;
		}

		/// <summary>
		/// Unzooms a card.
		/// </summary>
		virtual public void Unzoom()
		{
			// The same OnZoom callback is passed to both the card's Zoom and its Unzoom.
			Card.Unzoom(UnzoomPosition, UnzoomRotation, UnzoomScale, UnzoomSec, OnZoom);
		}

		/// <summary>
		/// Zooms a card.  Resets the unzoom location/rotation to where the card is at the time it is zoomed.  
		/// </summary>
		virtual public void Zoom()
		{
			Card.Zoom(ZoomPosition, ZoomRotation, ZoomScale, null, ZoomSec, OnZoom);
		}
	}
}
