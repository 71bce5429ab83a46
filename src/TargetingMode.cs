/*
 * How targets are picked: none, single, single by dragging, toggle or serial.
 */
namespace BrisaTec.Ccg {
public enum TargetingMode {
  None,
  Single,
  DragSingle,
  Toggle,
  Serial
}
}
