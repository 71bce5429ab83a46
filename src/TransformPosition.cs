/*
 * Adapts a Transform to IPosition: reads and writes of Position go straight to the transform's
 * world-space position, and the transform itself stays reachable.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TransformPosition : IPosition
    {
        private readonly Transform transform;

        public TransformPosition(Transform transform)
        {
            this.transform = transform;
        }

        public Vector3 Position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Transform Transform { get { return transform; } }
    }
}
