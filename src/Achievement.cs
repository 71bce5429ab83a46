/*
 * Shared types for achievements and missions: how progress values combine, what each achievement
 * level requires and pays, and the mission categories.
 */
using System.Collections.Immutable;

using BrisaTec;

namespace BrisaTec.Ccg
{
    public enum AchievementAggregationMethod
    {
        Sum,
        Max
    }
    /// <summary>
    /// Pairs a progress Threshold with a reward given as an amount in one Currency.
    /// </summary>
    public struct AchievementLevelSpec
    {
        public long Threshold;
        public Currency RewardCurrency;
        public int RewardAmount;
    }

    public enum DailyMissionType
    {
        Breadcrumb,
        Daily,
        Elite,
        Faction,
        SpecialEvent
    }
}
