// Stand-in for Unity UI Extensions' UILineRenderer and UIParticleSystem (UnityEngine.UI.Extensions): a UI graphic that meshes a polyline, and a UI particle marker.
using System.Collections.Generic;

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        [SerializeField] private List<Vector2> m_Points = new List<Vector2>();
        [SerializeField] private float m_LineThickness = 2f;

        // Points in the RectTransform's local space.
        public List<Vector2> Points
        {
            get { return m_Points; }
            set
            {
                if (m_Points == value) return;
                m_Points = value;
                SetVerticesDirty();
            }
        }

        public float LineThickness
        {
            get { return m_LineThickness; }
            set
            {
                m_LineThickness = value;
                SetVerticesDirty();
            }
        }

        // One quad of LineThickness width per segment.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (m_Points == null || m_Points.Count < 2) return;
            Color32 c = color;
            float half = m_LineThickness * 0.5f;
            for (int i = 1; i < m_Points.Count; i++)
            {
                Vector2 a = m_Points[i - 1], b = m_Points[i];
                Vector2 dir = (b - a).normalized;
                if (dir == Vector2.zero) continue;
                Vector2 offset = new Vector2(-dir.y, dir.x) * half;
                int start = vh.currentVertCount;
                vh.AddVert(a - offset, c, new Vector4(0f, 0f, 0f, 0f));
                vh.AddVert(a + offset, c, new Vector4(0f, 1f, 0f, 0f));
                vh.AddVert(b + offset, c, new Vector4(1f, 1f, 0f, 0f));
                vh.AddVert(b - offset, c, new Vector4(1f, 0f, 0f, 0f));
                vh.AddTriangle(start, start + 1, start + 2);
                vh.AddTriangle(start + 2, start + 3, start);
            }
        }
    }

    // Draws a sibling ParticleSystem's particles as UI; the game only tests for its presence.
    [RequireComponent(typeof(ParticleSystem))]
    public class UIParticleSystem : MaskableGraphic
    {
    }
}
