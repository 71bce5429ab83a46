/*
 * Bit flags for match options. AllowAny is AllowAi | AllowPlayer (0x3), so testing it for both
 * needs (flags & AllowAny) == AllowAny.
 */
using System;

namespace BrisaTec.Ccg {
[Flags]
public enum MatchFlags {
  AllowAi             = 0x001,
  AllowPlayer         = 0x002,
  QMode               = 0x004,
  AllowQmode          = 0x008,
  AllowExpandedWindow = 0x010,
  FeaturedDeck        = 0x020,
  AllowCasualInRanked = 0x040,
  AllowRankedInCasual = 0x080,
  AllowAny            = AllowAi | AllowPlayer
}
}
