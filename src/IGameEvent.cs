/*
 * Contract for a game event that is performed on the client or against an SGame on the server,
 * validated first, cloned, throttled by a cost and possibly broadcast.
 */
namespace BrisaTec.Ccg {
public interface IGameEvent {
  void Perform();
  bool SPerform(SGame sgame, IServerPlayer serverPlayer, GameHistory history, bool isLive, bool isLocal);
  bool IsNetReliable();
  bool Validate(SGame sgame, IServerPlayer serverPlayer);
  bool CanPerformDuringReplay { get; }
  bool Broadcast { get; }
  int ThrottleCost { get; }
  IGameEvent Clone();
}
}
