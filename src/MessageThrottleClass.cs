/*
 * Categories used as keys in IServerPlayer.MessageThrottle; Emote is the only member.
 */
namespace BrisaTec.Ccg {
public enum MessageThrottleClass {
  Emote
}
}
