/*
 * Points the base toggle's Alpha and Color hooks at a TextMeshPro component, so the inherited lerp
 * fades and tints that text; the mesh renderer is cached on each enable.
 */
using BrisaTec;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class LerpToggleTextMeshPro : LerpToggleTransformBase
    {
        private MeshRenderer _meshRenderer;

        public bool OutlineAlphaAffected;
        public float OutlineAlphaOff;
        /// <summary>
        /// The on target defaults to fully opaque, while the off value starts at zero.
        /// </summary>
        public float OutlineAlphaOn = 1f;

        public bool OutlineColorAffected;
        public Color OutlineColorOff;
        public Color OutlineColorOn;

        public bool GlowColorAffected;
        public Color GlowColorOff;
        public Color GlowColorOn;

        public bool GlobalColorMultiplierAffected;
        public Color GlobalColorMultiplierOff;
        public Color GlobalColorMultiplierOn;

        public TextMeshPro TextMeshPro;

        protected override void OnEnable()
        {
            base.OnEnable();
            // Runs after the base enable logic and needs TextMeshPro assigned beforehand, or this
            // lookup fails.
            _meshRenderer = TextMeshPro.GetComponent<MeshRenderer>();
        }

        protected override float Alpha
        {
            get
            {
                // Uses the component's own alpha property rather than reading it from Color.
                return TextMeshPro.alpha;
            }
            set
            {
                TextMeshPro.alpha = value;
            }
        }

        protected override Color Color
        {
            get
            {
                return TextMeshPro.color;
            }
            set
            {
                TextMeshPro.color = value;
            }
        }
    }
}
