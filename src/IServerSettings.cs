/*
 * Read-only server tuning: booster chances, matchmaking queue times and rating windows, ranked
 * limits and reward tables for each outcome and opponent standing, a new-account bonus pool and a
 * time bias.
 */
using System;

namespace BrisaTec.Ccg {
public interface IServerSettings {
  GameSettings GameSettings { get; }
  int SpecialBoosterChance { get; }
  int[] VanityCardBoosterChance { get; }
  int[] WildCardBoosterChance { get; }
  int QueueTimetoMatchDisallowPlayerSec { get; }
  /// <summary>
  /// This interface fixes no length for the array-valued settings; how they are indexed is left to
  /// the code that reads them.
  /// </summary>
  int[] QueueTimeToMatchSec { get; }
  int[] QueueTimeToMatchAnyoneSec { get; }
  int[] MatchMakerWindowMidRP { get; }
  int[] MatchMakerWindowMidMMR { get; }
  int[] MatchMakerWindowFullRP { get; }
  int[] MatchMakerWindowFullMMR { get; }
  int RankedEven { get; }
  int MmrEven { get; }
  int[] RankedLimitRP { get; }
  int[] RankedLimitMMR { get; }
  int[] RankedRewardWinVsAi { get; }
  int[] RankedRewardLossVsAi { get; }
  int[] RankedRewardWinVsEven { get; }
  int[] RankedRewardLossVsEven { get; }
  int[] RankedRewardWinVsLower { get; }
  int[] RankedRewardLossVsLower { get; }
  int[] RankedRewardWinVsHigher { get; }
  int[] RankedRewardLossVsHigher { get; }
  int NewAccountBonusPool { get; }
  TimeSpan TimeBias { get; }
}
}
