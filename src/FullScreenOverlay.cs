using System;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// While a modal state that takes clicks is up, the overlay catches clicks: OnPointerClickEvent
    /// is raised and ModalStates handles the click (click action or click-to-clear). Darken and
    /// blur follow the modal states unless forced on.
    /// </summary>
    public class FullScreenOverlay : SceneSingleton<FullScreenOverlay>, IPointerClickHandler
    {
        [Tooltip("Drawn over the scene while it fades in (alpha 1 to 0).")]
        public Graphic FadeGraphic;
        [Tooltip("Drawn behind modal UI to darken the scene.")]
        public Graphic DarkenGraphic;
        public float FadeInTime = 0.5f;
        public float DefaultDarkenAlpha = 0.6f;

        public event EventHandler OnPointerClickEvent;

        private bool forceBlur;
        private bool forceDarken;
        private float forceDarkenAlpha = -1f;
        private float fadeStartTime = -1f;

        public bool ForceBlur
        {
            get { return forceBlur; }
            set { forceBlur = value; }
        }

        public bool ForceDarken
        {
            get { return forceDarken; }
            set { forceDarken = value; }
        }

        /// <summary>The darkness used while ForceDarken is on; below 0 means DefaultDarkenAlpha.</summary>
        public float ForceDarkenAlpha
        {
            get { return forceDarkenAlpha; }
            set { forceDarkenAlpha = value; }
        }

        /// <summary>True while a modal state that consumes clicks is up.</summary>
        public bool IsClickEnabled
        {
            get { return ModalStates.IsInstantiated && ModalStates.Instance.IsSelectionDisabled(); }
        }

        public bool IsBlurred
        {
            get { return forceBlur || IsClickEnabled; }
        }

        /// <summary>Current darkness of the scene behind modal UI (0 = none).</summary>
        public float DarkenAlpha
        {
            get
            {
                if (forceDarken)
                {
                    return forceDarkenAlpha >= 0f ? forceDarkenAlpha : DefaultDarkenAlpha;
                }
                return IsClickEnabled ? DefaultDarkenAlpha : 0f;
            }
        }

        /// <summary>Current alpha of the fade-in cover (1 = scene hidden).</summary>
        public float FadeAlpha
        {
            get
            {
                if (fadeStartTime < 0f)
                {
                    return 0f;
                }
                if (FadeInTime <= 0f)
                {
                    return 0f;
                }
                return Mathf.Clamp01(1f - (Time.time - fadeStartTime) / FadeInTime);
            }
        }

        /// <summary>Starts the scene hidden and fades it in over FadeInTime.</summary>
        public void FadeInScene()
        {
            fadeStartTime = Time.time;
            apply();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!IsClickEnabled)
            {
                return;
            }
            EventHandler handler = OnPointerClickEvent;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            ModalStates.Instance.HandleClick();
        }

        /// <summary>A click on the overlay from code.</summary>
        public void Click()
        {
            OnPointerClick(null);
        }

        public void Update()
        {
            apply();
        }

        private void apply()
        {
            if (FadeGraphic != null)
            {
                float alpha = FadeAlpha;
                Color c = FadeGraphic.color;
                c.a = alpha;
                FadeGraphic.color = c;
                FadeGraphic.raycastTarget = alpha > 0f;
            }
            if (DarkenGraphic != null)
            {
                Color c = DarkenGraphic.color;
                c.a = DarkenAlpha;
                DarkenGraphic.color = c;
                DarkenGraphic.raycastTarget = IsClickEnabled;
            }
        }
    }
}
