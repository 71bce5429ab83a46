/*
 * Drives a clickable pip's color from three flags: on/off, pointer hover and press. The pointer
 * event handlers write those flags through their properties, and every setter calls updateGraphic,
 * which cross-fades Graphic to one of six colors. A click reports the pip's Index through OnClick,
 * so one handler can serve a whole row of pips.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    [RequireComponent(typeof(RectTransform))]
    public class Pip : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        public Graphic Graphic;

        public Color NormalOffColor;
        public Color HighlightOffColor;
        public Color PressedOffColor;
        public Color NormalOnColor;
        public Color HighlightOnColor;
        public Color PressedOnColor;

        public float CrossFadeTime;

        /// <summary>
        /// Set in Start. Until then updateGraphic does nothing, so properties set earlier only
        /// record state, and Start applies the first color.
        /// </summary>
        private bool started;
        private bool isOn;
        private bool isPointerInside;
        private bool isPressed;

        public bool IsOn
        {
            get { return isOn; }
            set
            {
                isOn = value;
                updateGraphic();
            }
        }

        public bool IsPointerInside
        {
            get { return isPointerInside; }
            set
            {
                isPointerInside = value;
                updateGraphic();
            }
        }

        public bool IsPressed
        {
            get { return isPressed; }
            set
            {
                isPressed = value;
                updateGraphic();
            }
        }

        /// <summary>
        /// Receives Index rather than the pip itself. While it is unset, clicks are ignored.
        /// </summary>
        public Action<int> OnClick { get; set; }
        public int Index { get; set; }

        protected override void Start()
        {
            base.Start();
            started = true;

            updateGraphic();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            IsPointerInside = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            IsPointerInside = false;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            IsPressed = true;
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            IsPressed = false;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (OnClick != null)
            {
                OnClick(Index);
            }
        }

        public Rect Rect
        {
            // Size in the pip's local RectTransform space, read fresh on each access.
            get { return GetComponent<RectTransform>().rect; }
        }

        private void updateGraphic()
        {
            if (started)
            {
                if (XDebug.Verify(Graphic != null))
                {
                    Color color;

                    // Pressed takes priority over hover, and hover over normal. For example, a pip
                    // that is on, not pressed and hovered gets HighlightOnColor.
                    if (IsOn)
                    {
                        color = IsPressed ? PressedOnColor : (IsPointerInside ? HighlightOnColor : NormalOnColor);
                    }
                    else
                    {
                        color = IsPressed ? PressedOffColor : (IsPointerInside ? HighlightOffColor : NormalOffColor);
                    }

                    // Fades over CrossFadeTime seconds, scaled by game time, and includes alpha,
                    // so the alpha values of the six colors also take effect.
                    Graphic.CrossFadeColor(color, CrossFadeTime, false, true);
                }
            }
        }
    }
}
