namespace BrisaTec.Ccg {
// _AiOnly version is only added to keep MM divisions separate, map it to OneV1 in game MatchData.
public enum MatchQueueType {
  /// <summary>
  /// Last is a count of queue types, usable as an array size, and not a queue itself.
  /// </summary>
  OneV1,      // Activate card playing MM window to find an opponent of adequate talent.
  Arena,      // Activate card playing MM window to find an opponent of adequate talent.
  TwoHG,      // Matches with any opponent allowed, works better with alternate talent evaluator.
  TwoHGvsAi,  // Matches with any opponent allowed, works better with alternate talent evaluator.
  OneV1_AiOnly, // List remains separate from 1v1 so AI only requests do not match with live players.
  Last
}
}
