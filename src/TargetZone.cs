/*
 * Zone where a target lies; Invalid is 0, the default value.
 */
namespace BrisaTec.Ccg {
public enum TargetZone {
  Invalid,
  InPlay,
  Hand,
  Graveyard,
  Library,
  Banished
}
}
