/*
 * Draws the points of the Graph component as a UI polyline, one quad of width LineWidth per
 * segment, and rebuilds it when Reset marks the vertices dirty.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CanvasMesh : MaskableGraphic
    {
        public float LineWidth = 2f;

        public new void Reset()
        {
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Graph graph = GetComponent<Graph>();
            if (graph == null || graph.Points.Length < 2)
            {
                return;
            }
            Vector2[] points = graph.Points;
            float half = LineWidth * 0.5f;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Vector2 a = points[i];
                Vector2 b = points[i + 1];
                Vector2 dir = (b - a).normalized;
                // The perpendicular, scaled to half the width, offsets both ends; e.g. LineWidth 2
                // from (0,0) to (4,0) gives corners (0,-1), (0,1), (4,1), (4,-1). Two equal
                // consecutive points give a zero direction and so a zero-width quad.
                Vector2 normal = new Vector2(-dir.y, dir.x) * half;
                int start = vh.currentVertCount;
                vh.AddVert(a - normal, color, Vector4.zero);
                vh.AddVert(a + normal, color, Vector4.zero);
                vh.AddVert(b + normal, color, Vector4.zero);
                vh.AddVert(b - normal, color, Vector4.zero);
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }
}
