/*
 * A serializable set of four float insets, one per side of a rectangle, with a constructor that
 * takes the horizontal sides before the vertical ones.
 */
using System;

namespace BrisaTec.Util
{
    [Serializable]
    public struct Margin
    {
        public float Left;
        public float Right;
        public float Top;
        public float Bottom;

        /// <summary>Argument order follows UnityEngine.RectOffset: left, right, top, bottom.</summary>
        public Margin(float left, float right, float top, float bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }
    }
}
