/*
 * Maps Twitch overlay game scenes to fixed integer values zero through four.
 */
namespace BrisaTec.Ccg
{
  internal enum TwitchOverlayGameStateScene
  {
    MainMenu = 0,
    Combat = 1,
    Collection = 2,
    Draft = 3,
    DeckEditor = 4,
  }
}
