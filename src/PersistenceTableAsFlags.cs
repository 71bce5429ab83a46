/*
 * Gives each persisted table one bit, so a set of tables fits in a single int. The nineteen named
 * tables each take a distinct power of two from 0x1 to 0x40000, so any combination stays
 * distinguishable; None is 0.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
[Flags]
public enum PersistenceTableAsFlags : int {
  None                       = 0x00000,

  // these need to remain
  AccountLookupByEmail       = 0x00001,
  AccountLookupByPlayerName  = 0x00002,

  Account                    = 0x00004,
  AccountAux                 = 0x00008,

  Collection                 = 0x00010,
  DeckList                   = 0x00020,
  Deck                       = 0x00040,
  Player                     = 0x00080,
  Inventory                  = 0x00100,
  Gauntlet                   = 0x00200,

  GameRecordings             = 0x00400,

  RankedSeason               = 0x00800,
  RankedLeague               = 0x01000,

  Arena                      = 0x02000,

  ExternalTxn                = 0x04000,

  OAuthGoogleIdToAccountId   = 0x08000,
  OAuthFacebookIdToAccountId = 0x10000,

  MatchHistory               = 0x20000,

  /// <summary>
  /// The highest bit in use is 0x40000 (bit 18), so a positive int still has bits 19 to 30 free for
  /// more tables.
  /// </summary>
  CodeRedeems                = 0x40000,
}
}
