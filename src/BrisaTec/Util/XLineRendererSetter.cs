/*
 * Copies the inspector-set Vertices into the XLineRenderer on the same object at Start, or
 * whenever Apply is called, then rebuilds the line.
 */
using UnityEngine;

namespace BrisaTec.Util
{
    [RequireComponent(typeof(XLineRenderer))]
    public class XLineRendererSetter: MonoBehaviour
    {
        public Vector3[] Vertices;

        // Use this for initialization
        protected void Start()
        {
            Apply();
        }

        public void Apply()
        {
            var lr = GetComponent<XLineRenderer>();
            if(!XDebug.Verify(lr != null))
                return;

            // At least three vertices are needed, or exactly two on an open line; two vertices on
            // a Closed line are rejected, and the renderer keeps its old vertices.
            if(!XDebug.Verify(Vertices != null && (Vertices.Length > 2 || (!lr.Closed && Vertices.Length == 2))))
                return;

            lr.ClearVertices();
            lr.AddVertices(Vertices);
            lr.Build();
        }
    }
}
