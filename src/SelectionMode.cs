/*
 * How selection behaves: none, a single choice, or toggling.
 */
namespace BrisaTec.Ccg {
public enum SelectionMode {
  None,
  Single,
  Toggle
}
}
