/*
 * Display and interaction state of a slug, from disabled to selected.
 */
namespace BrisaTec.Ccg {
public enum SlugState {
  Disabled,
  Normal,
  Highlighted,
  Selected
}
}
