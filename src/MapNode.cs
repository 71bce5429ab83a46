/*
 * Makes a world map node react to pointer input. Hover, press and release recolour its marker and
 * name label through one highlight routine, a click hands the node's data to WorldPlane, and drags
 * that start on the node are passed to WorldPlane so the map still pans. Init must run first
 * because it supplies the data and label text. Two flags, pressed and pointer-over, decide which
 * highlight to restore after each event, and WorldPlane's dragging state gates enter, click and
 * release.
 */
using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
    public class MapNode : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
    {
        public MeshRenderer markerRenderer;
        public TypogenicText nameLabel;

        /// <summary>
        /// Set only by Init at runtime and not serialized by Unity, so it stays null until Init
        /// runs.
        /// </summary>
        [NonSerialized]
        public NodeData nodeData;

        private bool isPressed;
        private bool isMouseOver;

        /// <summary>
        /// Places the node at pos in the parent's local space and shows its localized name, so
        /// _nodeData must not be null.
        /// </summary>
        public void Init(Transform parent, NodeData _nodeData, Vector3 pos)
        {
            transform.SetParent(parent);
            transform.localPosition = pos;
            nodeData = _nodeData;
            nameLabel.Text = Localization.Get(nodeData.name);
        }

        /// <summary>
        /// Level 2 (pressed) and level 1 (hovered) paint label and marker in two greens, brighter
        /// for pressed. Any other value restores a white label and the default marker colour.
        /// </summary>
        private void Highlight(int value)
        {
            if (value == 2)
            {
                nameLabel.ColorTopLeft = new Color32(0, 255, 0, 255);
                markerRenderer.material.color = new Color32(0, 255, 0, 255);
            }
            else if (value == 1)
            {
                nameLabel.ColorTopLeft = new Color32(0, 205, 0, 255);
                markerRenderer.material.color = new Color32(0, 205, 0, 255);
            }
            else
            {
                nameLabel.ColorTopLeft = new Color32(255, 255, 255, 255);
                markerRenderer.material.color = new Color32(0xD0, 0x5C, 0, 255);
            }
        }

        /// <summary>On Drag Begin</summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            // A drag that starts here clears hover and press, so the node is not left lit while
            // the map pans.
            isMouseOver = false;
            isPressed = false;
            Highlight(0);
            WorldPlane.Instance.OnBeginDrag(eventData);
        }

        /// <summary>On Dragging</summary>
        public void OnDrag(PointerEventData eventData)
        {
            WorldPlane.Instance.OnDrag(eventData);
        }

        /// <summary>On Drag ending</summary>
        public void OnEndDrag(PointerEventData eventData)
        {
            WorldPlane.Instance.OnEndDrag(eventData);
        }

        /// <summary>On pointer entering this object</summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hovering is ignored while the map is dragged under the pointer.
            if (WorldPlane.Instance.IsDragging)
            {
                return;
            }
            isMouseOver = true;

            Highlight(1);
        }

        /// <summary>On Pointer Exit</summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            isMouseOver = false;

            // Leaving while still held keeps the pressed colour instead of dropping to normal.
            Highlight(isPressed ? 2 : 0);
        }

        /// <summary>On Pointer Click</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // A click that ends a drag is ignored, so panning across a node does not activate it.
            if (WorldPlane.Instance.IsDragging)
            {
                return;
            }

            Highlight(isMouseOver ? 1 : 0);

            WorldPlane.Instance.ExecuteNodeFunc(nodeData);
        }

        /// <summary>On pointer down</summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            isPressed = true;
            Highlight(2);
        }

        /// <summary>On pointer up</summary>
        public void OnPointerUp(PointerEventData eventData)
        {
            // OnBeginDrag already cleared the flags, so a release during a drag leaves them alone.
            if (WorldPlane.Instance.IsDragging)
            {
                return;
            }
            isPressed = false;
            Highlight(isMouseOver ? 1 : 0);
        }
    }
}
