/*
 * Chooses whether an imposter is placed in world space or in screen space.
 */
namespace BrisaTec.Ccg {
public enum ImposterRenderMode {
  WorldSpace,
  ScreenSpace
}
}
