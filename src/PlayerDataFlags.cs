/*
 * Player status and setup bits. PlayerDataStatusFlags keeps progress markers in the low twelve
 * bits and role bits from 0x1000 upward, plus two masks. PlayerSetupFlags is a separate small set
 * whose values do not match the same-named status bits; Developer, for example, is 0x1000 there
 * but 1 here.
 */
using System;

namespace BrisaTec.Ccg {
[Flags]
public enum PlayerDataStatusFlags : int {
  None                         = 0,
  GauntletInProgress           = 0x000001,
  HasNewCards                  = 0x000002,
  IsGuestAccount               = 0x000004,
  IsAccountPendingVerification = 0x000008,
  StoryGameInProgress          = 0x000010,
  BrawlGameInProgress          = 0x000020,
  DailyMissionsUnlocked        = 0x000040,
  ArenaInProgress              = 0x000080,
  PracticeGameInProgress       = 0x000100,
  PuzzleGameInProgress         = 0x000200,
  TrialsInProgress             = 0x000400,
  HasPlayed2v2                 = 0x000800,

  // player setup flags
  Developer                    = 0x001000,
  ExternalTester               = 0x002000,
  QMode                        = 0x004000,
  Partner                      = 0x008000,
  Champion                     = 0x010000,
  UsedNameChange               = 0x020000,
  Translator                   = 0x040000,
  TourneyOrganizer             = 0x080000,

  /// <summary>
  /// AccountBadges = 0x1000 | 0x2000 | 0x8000 | 0x80000 = 0x8B000, so (flags &amp; AccountBadges)
  /// != 0 tests for any badge; a Partner-only value gives 0x8000.
  /// </summary>
  AccountBadges                = Developer | ExternalTester | Partner | TourneyOrganizer,
  /// <summary>
  /// QModeAvailable = 0x3000, which does not include the QMode bit 0x4000 itself.
  /// </summary>
  QModeAvailable               = Developer | ExternalTester
}
[Flags]
public enum PlayerSetupFlags {
  Developer      = 1,
  QMode          = 2,
  Champion       = 4,
}

}
