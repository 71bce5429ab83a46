/*
 * Kind of navigation button: none, settings or back.
 */
namespace BrisaTec.Ccg {
public enum NavButtonType {
  None,
  Settings,
  Back
}
}
