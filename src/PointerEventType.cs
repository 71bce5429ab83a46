/*
 * One value for each pointer and drag callback of Unity's event system.
 */
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg {
public enum PointerEventType {
  Enter,
  Exit,
  Down,
  Up,
  Click,
  InitializePotentialDrag,
  BeginDrag,
  Drag,
  EndDrag
}
}
