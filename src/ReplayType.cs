namespace BrisaTec.Ccg {
public enum ReplayType {
  Live,    // Real game playout
  Replay,  // Full history given to us at beginning
  Spectate // Recieving updates as they occur

}
}
