/*
 * Object exposing a settable Vector3 Position alongside its Transform.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public interface IPosition {
  Vector3 Position { get; set; }
  Transform Transform { get; }
}
}
