/*
 * A component that holds a single Vector3 offset set in the inspector.
 */
using BrisaTec;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class VectorOffset : MonoBehaviour
    {
        public Vector3 Offset;
    }
}
