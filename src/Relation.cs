/*
 * How one party relates to another: owner, ally, opponent or opponent's ally; Invalid is 0.
 */
namespace BrisaTec.Ccg {
public enum Relation {
  Invalid,
  Owner,
  Ally,
  Opponent,
  OpponentAlly
}
}
