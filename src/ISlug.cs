using UnityEngine;
using UnityEngine.EventSystems;

// Slug: A thing you can transfer/copy from a source to a target.  Even if the thing being
//       dragged is the same object, from the perspective of the target it is still a SLUG

namespace BrisaTec.Ccg {

/// <summary>
/// Draggable or clickable item tracked by its selection, validity and display state.
/// </summary>
public interface ISlug {
  GameObject GameObject { get; }
  Transform  Transform { get; }
  bool Selected { get; set; }
  bool Invalid { get; set; }

  SlugState State { get; set; }

  void OnPointerClick(PointerEventData eventData);
}
}
