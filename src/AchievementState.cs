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
    }
}
