using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A player's progress on one achievement: the running value, how many levels it has
	/// reached, and how many of those levels' rewards were claimed (the next level to claim).
	/// </summary>
	[Serializable]
	public class SAchievementState
	{
		public GUID Guid;
		public long Progress;
		public int LevelCompleted;
		public int RewardClaimed;
		public bool IsComplete;

		public SAchievementState()
		{
		}

		public SAchievementState(GUID guid)
		{
			Guid = guid;
		}

		/// <summary>
		/// Folds value into Progress (adding it, or keeping the larger for Max) and updates the
		/// completed levels against levels' thresholds. Returns whether anything changed.
		/// </summary>
		public bool AddProgress(long value, AchievementAggregationMethod method, AchievementLevelSpec[] levels)
		{
			if (IsComplete)
				return false;
			long old = Progress;
			if (method == AchievementAggregationMethod.Max)
				Progress = Math.Max(Progress, value);
			else
				Progress += value;

			int oldLevel = LevelCompleted;
			if (levels != null)
			{
				while (LevelCompleted < levels.Length && Progress >= levels[LevelCompleted].Threshold)
					LevelCompleted++;
				IsComplete = LevelCompleted >= levels.Length;
			}
			return Progress != old || LevelCompleted != oldLevel;
		}

		/// <summary>
		/// Claims the reward of the next completed, unclaimed level; false when there is none.
		/// </summary>
		public bool ClaimReward()
		{
			if (RewardClaimed >= LevelCompleted)
				return false;
			RewardClaimed++;
			return true;
		}

		public SAchievementState Clone()
		{
			return (SAchievementState)MemberwiseClone();
		}

		public override string ToString() => $"SAchievementState({Guid}: {Progress}, level {LevelCompleted}, claimed {RewardClaimed}{(IsComplete ? ", complete" : "")})";
	}
}
