/*
 * Mirrors Unity's keepWaiting property, so custom wait objects can report whether to keep waiting.
 */
namespace BrisaTec.Ccg {
public interface IYieldInstruction {
  bool keepWaiting { get; }
}
}
