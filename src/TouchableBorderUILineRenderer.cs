/*
 * Adapts a border line to a UI Extensions UILineRenderer. Color, thickness and points are read and
 * written directly on the assigned renderer, which holds all the state, so UILineRenderer must be
 * set before any of them is used.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI.Extensions;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class TouchableBorderUILineRenderer : TouchableBorderLineRenderer
    {
        public UILineRenderer UILineRenderer;

        public override Color Color
        {
            get { return UILineRenderer.color; }
            set { UILineRenderer.color = value; }
        }

        public override float LineThickness
        {
            get { return UILineRenderer.LineThickness; }
            set { UILineRenderer.LineThickness = value; }
        }

        public override List<Vector2> Points
        {
            get { return UILineRenderer.Points; }
            set { UILineRenderer.Points = value; }
        }
    }
}
