/*
 * Contract for a card shown in a gallery: it exposes its scene objects, art mesh, colliders,
 * ownership and name, and has calls to set its alpha and to react when the gallery shows or hides
 * it.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public interface IGalleryCard {
  GameObject GameObject { get; }
  Transform Transform { get; }
  GUID Framing { get; }
  MeshRenderer ArtMesh { get; }
  float ArtInverseAspectRatio { get; }
  Transform ArtMeshParent { get; }
  IGalleryCard Prefab { get; }
  Collider Collider { get; }
  Collider GalleryButtonCollider { get; }
  bool Owned { get; }
  string Name { get; }
  void ShowCard(float alpha, bool lerp);
  void OnGalleryShow(bool show);
}
}
