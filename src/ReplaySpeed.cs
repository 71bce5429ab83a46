/*
 * Playback speed for replays: original, short or fast.
 */
namespace BrisaTec.Ccg {
public enum ReplaySpeed {
  Original,
  Short,
  Fast
}
}
