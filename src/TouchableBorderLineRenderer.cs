/*
 * Abstract base that lets TouchableBorder set a line's colour, thickness and points without
 * knowing how the line is drawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public abstract class TouchableBorderLineRenderer : MonoBehaviour
	{
		public abstract Color Color { get; set; }
		public abstract float LineThickness { get; set; }
		public abstract List<Vector2> Points { get; set; }
	}
}
