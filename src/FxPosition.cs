/*
 * Turns a serialized reference into a world position and orientation for an fx part. Resolve reads
 * the root's FxParams Source or Target and falls back to the root's own transform when that end is
 * missing or unset. It returns the rotated up and forward vectors, with Offset turned by the same
 * rotation.
 */
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A point an fx part refers to: the fx's source or target, or the fx root itself, plus an
    /// offset in the referred object's space.
    /// </summary>
    [Serializable]
    public class FxPosition
    {
        public enum Type
        {
            FxSource,
            FxTarget,
            FxRoot,
        }

        public Type PositionType;
        public Vector3 Offset;

        public FxPosition(Type type)
        {
            PositionType = type;
        }

        public void Resolve(FxRoot fxRoot, out Vector3 position, out Vector3 up, out Vector3 forward)
        {
            position = Vector3.zero;
            up = Vector3.up;
            forward = Vector3.forward;
            // Without a root the outputs stay at the origin, world up and world forward.
            if (fxRoot == null) {
                return;
            }

            Quaternion rotation;
            switch (PositionType) {
            case Type.FxSource:
            case Type.FxTarget:
                var fxParams = fxRoot.FxParams;
                var end = fxParams == null ? null : (PositionType == Type.FxSource ? fxParams.Source : fxParams.Target);
                if (end == null || !end.IsSet) {
                    position = fxRoot.transform.position;
                    rotation = fxRoot.transform.rotation;
                } else {
                    position = end.GetPosition();
                    rotation = end.GetRotation();
                }
                break;
            default:
                position = fxRoot.transform.position;
                rotation = fxRoot.transform.rotation;
                break;
            }
            up = rotation * Vector3.up;
            forward = rotation * Vector3.forward;
            // For example, an Offset of (0, 0, 1) on an end rotated 90 degrees about Y lands one
            // unit along world X from that end.
            position += rotation * Offset;
        }
    }
}
