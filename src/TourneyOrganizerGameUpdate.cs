/*
 * Lists the game update events a tourney organizer can report, including Error.
 */
namespace BrisaTec.Ccg
{
  public enum TourneyOrganizerGameUpdate
  {
    Error,
    ChallengeIssued,
    ChallengeCanceled,
    GameStarted,
    GameEnded
  }
}
