/*
 * Keeps a list of AchievementState entries, found by Guid, and applies progress updates to them.
 * An entry is created the first time its Guid is updated, and completion is derived from the level
 * count of the AchievementDatabase spec.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class CAchievementCollection
    {
        private readonly List<AchievementState> achievements = new List<AchievementState>();

        public CAchievementCollection()
        {
        }

        public CAchievementCollection(IEnumerable<AchievementState> states)
        {
            // A null sequence gives an empty collection and null entries are dropped, so the
            // lambda in Get never reads Guid from null.
            if (states != null)
            {
                foreach (AchievementState state in states)
                {
                    if (state != null)
                    {
                        achievements.Add(state);
                    }
                }
            }
        }

        public IEnumerable<AchievementState> Achievements
        {
            get { return achievements; }
        }

        /// <summary>
        /// Linear search; returns the first entry with this Guid, or null when none matches.
        /// </summary>
        public AchievementState Get(GUID guid)
        {
            return achievements.Find(a => a.Guid == guid);
        }

        /// <summary>Applies an AchievementProgressUpdate_FeCl's values to the achievement it names.</summary>
        public AchievementState Update(GUID guid, long progress, int levelCompleted, int rewardClaimed)
        {
            AchievementState state = Get(guid);
            if (state == null)
            {
                state = new AchievementState(guid);
                achievements.Add(state);
            }
            state.Progress = progress;
            state.LevelCompleted = levelCompleted;
            state.RewardClaimed = rewardClaimed;
            AchievementSpec spec = AchievementDatabase.Instance.Get(guid);
            // Complete once levelCompleted reaches the spec's level count; e.g. with 3 levels, 3
            // is complete and 2 is not. With no spec or no levels it is never complete.
            state.IsComplete = spec != null && spec.Levels != null && levelCompleted >= spec.Levels.Length;
            return state;
        }
    }
}
