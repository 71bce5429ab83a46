/*
 * Maps Twitch overlay hotspot kinds to fixed integer values zero through two.
 */
namespace BrisaTec.Ccg
{
  internal enum TwitchOverlayHotspotType
  {
    Card = 0,
    Boneyard = 1,
    Deck = 2,
  }
}
