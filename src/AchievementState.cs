using System;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class AchievementState : SAchievementState
    {
        public AchievementState()
        {
        }

        public AchievementState(GUID guid) : base(guid)
        {
        }

        /// <summary>True when every completed level's reward has been taken.</summary>
        public bool Claimed
        {
            get { return RewardClaimed >= LevelCompleted; }
        }

        /// <summary>Takes the next completed level's reward, once: its currency as rewards, or null when none is left to take.</summary>
        public Rewards ClaimNextReward(AchievementSpec spec)
        {
            if (spec == null || RewardClaimed >= spec.Levels.Length || !ClaimReward())
                return null;
            AchievementLevelSpec level = spec.Levels[RewardClaimed - 1];
            var rewards = new Rewards();
            switch (level.RewardCurrency)
            {
                case Currency.Gold: rewards.AddGold(level.RewardAmount); break;
                case Currency.Mythril: rewards.AddPremium(level.RewardAmount); break;
                case Currency.Essence: rewards.AddEssence(level.RewardAmount); break;
                case Currency.Emblem: rewards.AddEmblems(level.RewardAmount); break;
            }
            return rewards;
        }
    }
}
