using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Server-side tracking of a player's achievements: which game events advance which
	/// achievement, and the player's SAchievementState for each. Every change is reported with
	/// an AchievementProgressUpdate_FeCl message.
	/// </summary>
	public class SAchievementCollection
	{
		/// <summary>
		/// What counts toward one achievement.
		/// </summary>
		public class Tracker
		{
			public GUID Guid;
			public GameScriptEventSet Events;
			/// <summary>Match types that count; null for all.</summary>
			public HashSet<MatchType> MatchTypes;
			public AchievementAggregationMethod Aggregation;
			public AchievementLevelSpec[] Levels;

			public bool Matches(GameScriptEventSet gameEvent, MatchType matchType)
			{
				if (!(Events & gameEvent).HasAnyFlags)
					return false;
				return MatchTypes == null || MatchTypes.Count == 0 || MatchTypes.Contains(matchType);
			}
		}

		readonly List<Tracker> trackers = new List<Tracker>();
		readonly Dictionary<GUID, SAchievementState> states = new Dictionary<GUID, SAchievementState>();

		public SAchievementCollection()
		{
		}

		/// <summary>
		/// Starts from saved states (copied).
		/// </summary>
		public SAchievementCollection(IEnumerable<SAchievementState> saved)
		{
			if (saved != null)
			{
				foreach (var state in saved)
				{
					if (state != null && state.Guid != GUID.Invalid)
						states[state.Guid] = state.Clone();
				}
			}
		}

		public IEnumerable<SAchievementState> States => states.Values;

		public void AddTracker(Tracker tracker)
		{
			if (XDebug.Verify(tracker != null && tracker.Guid != GUID.Invalid, "SAchievementCollection.AddTracker: invalid tracker"))
				trackers.Add(tracker);
		}

		public SAchievementState GetState(GUID guid)
		{
			SAchievementState state;
			if (!states.TryGetValue(guid, out state))
				states[guid] = state = new SAchievementState(guid);
			return state;
		}

		/// <summary>
		/// Advances every achievement that counts gameEvent in matchType by value.
		/// </summary>
		public void OnGameEvent(ref List<NetMessage> updateMessages, GameScriptEventSet gameEvent, MatchType matchType, object context, int value)
		{
			foreach (var tracker in trackers)
			{
				if (!tracker.Matches(gameEvent, matchType))
					continue;
				var state = GetState(tracker.Guid);
				if (state.AddProgress(value, tracker.Aggregation, tracker.Levels))
				{
					XList.GetAndCreateIfNull(ref updateMessages).Add(
						new AchievementProgressUpdate_FeCl(state.Guid, state.Progress, state.LevelCompleted, state.RewardClaimed));
				}
			}
		}

		public List<SAchievementState> ToPersistenceFormat()
		{
			var list = new List<SAchievementState>(states.Count);
			foreach (var state in states.Values)
				list.Add(state.Clone());
			return list;
		}
	}
}
