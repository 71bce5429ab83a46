/*
 * Declares a flags enum for tournament filters whose only member is None.
 */
using System;

namespace BrisaTec.Ccg
{
  [Flags]
  public enum TournamentFilter
  {
    None = 0
  }
}
