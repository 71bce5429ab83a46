/*
 * Tracks a tournament's request lifecycle: none, requested, valid, or error.
 */
namespace BrisaTec.Ccg
{
  public enum TournamentState
  {
    None,
    Requested,
    Valid,
    Error
  }
}
