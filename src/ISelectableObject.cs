/*
 * Zoomable object that a SelectionController can ask about selectability and notify on select and
 * unselect.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
public interface ISelectableObject : IZoomableObject {
  bool IsSelectable(SelectionController controller);
  void OnSelected(SelectionController controller);
  void OnUnselected(SelectionController controller);
}
}
