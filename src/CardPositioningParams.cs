using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// How CardPositioning places a zoomed card and its tooltips beside a target.
    /// </summary>
    public class CardPositioningParams
    {
        /// <summary>May the card be nudged up or down when it fits on neither side.</summary>
        public bool AllowNudgeY = true;
        /// <summary>World z added to the card's final position.</summary>
        public float CardZOffset = 0f;
        /// <summary>Offset from the target's edge in viewport units (x is mirrored for the left side).</summary>
        public Vector3 TooltipOffset = new Vector3(0.01f, 0f, 0f);
        /// <summary>Viewport margins the card is kept within.</summary>
        public float ViewportPaddingX = 0.01f;
        public float ViewportPaddingY = 0.01f;
    }
}
