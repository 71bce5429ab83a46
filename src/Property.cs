/*
 * Numeric player properties numbered from Gold = 0 in declaration order, so inserting a member
 * shifts every later value.
 */
namespace BrisaTec.Ccg {

public enum Property {
  Gold = 0,
  Essence,
  Mythril,
  Experience,
  Maat,
  Emblems,
  RP,
  MMR,
  PveBonusEarnedToday,
  PvpBonusEarnedToday,
  PersistentBonusEarnedToday,
  PersistentBonus,
  DailyWins,
  Karma,
  TotalSpendUsd
}

}
