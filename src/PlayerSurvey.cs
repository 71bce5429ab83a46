/*
 * Two yes/no answers about which other card games a player has played.
 */
using System.Xml.Serialization;

namespace BrisaTec.Ccg {
public struct PlayerSurvey {
  public bool PlayedHearthstone;
  public bool PlayedMagicTheGathering;
}
}
