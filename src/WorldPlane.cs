/*
 * A scene singleton that pans its own transform with pointer drags, mapping screen x and y to
 * local x and z scaled by PanScale. It forwards node selections to OnNodeSelected, except during a
 * drag.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class WorldPlane : SceneSingleton<WorldPlane>, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		public float PanScale = 0.01f;

		bool isDragging;

		public bool IsDragging { get { return isDragging; } }

		/// <summary>Runs when a node is chosen (the story panel hooks it).</summary>
		public Action<NodeData> OnNodeSelected;

		public void OnBeginDrag(PointerEventData eventData)
		{
			isDragging = true;
		}

		public void OnDrag(PointerEventData eventData)
		{
			if (!isDragging || eventData == null)
			{
				return;
			}
			Vector2 delta = eventData.delta;
			// A 200-pixel drag to the right at the default scale of 0.01 moves the plane 2 units
			// along x.
			transform.localPosition += new Vector3(delta.x * PanScale, 0f, delta.y * PanScale);
		}

		public void OnEndDrag(PointerEventData eventData)
		{
			isDragging = false;
		}

		public void ExecuteNodeFunc(NodeData nodeData)
		{
			if (isDragging || nodeData == null)
			{
				return;
			}
			if (OnNodeSelected != null)
			{
				OnNodeSelected(nodeData);
			}
		}
	}
}
