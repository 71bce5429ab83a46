// A player's saved progress on one achievement, as kept in the player data and save (the SAchievementState fields plus what the client asks of it).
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
