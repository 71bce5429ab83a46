/*
 * Holds the static definition of a mission: type, faction, level limits, progress threshold,
 * rewards and the game events that advance it. After loading, PostProcess compiles each trigger's
 * expression strings into evaluators, so it must run before ValueEval or TriggerConditionEval is
 * used.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	using System;
	using System.Collections.Generic;

	public class DailyMissionData
	{

		public GUID Guid;
		public string Name;
		public string Instructions;
		public DailyMissionType Type;
		public MatchContext MatchContext;
		public HashSet<string> ExclusiveTags;
		public ManaType Faction;
		public int FactionLevel;
		public int MinLevel;
		public int UnlockLevel;
		public int MinEliteLevel;
		public int MaxEliteLevel;
		/// <summary>
		/// Read by IsExpired; a value of 0 means an elite mission never expires.
		/// </summary>
		public int TimeLimit;
		public enum SpecialPick
		{
			None,
			IxEmote
		}
		public SpecialPick specialPick;

		public int PickWeight;

		public GUID SpecialEvent;

		public List<EventTrigger> GameScriptEvents;

		public long Threshold;

		public int RewardGold;

		public Rewards Rewards;

		public HashSet<GUID> FollowedByGuid;
	
		/// <summary>
		/// An empty value expression becomes the constant 1, so each matching event adds one. Parse
		/// failures only log a warning.
		/// </summary>
		public void PostProcess()
		{
			if (GameScriptEvents != null)
			{
				foreach (var t in GameScriptEvents)
				{
					string error;
					if (string.IsNullOrEmpty(t.ValueEvalStr))
					{
						t.ValueEval = new EvalConstant<long>(1);
					}
					else
					{
						if (!EvalParser.TryParse(t.ValueEvalStr, out t.ValueEval, out error))
						{
							XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, t.ValueEvalStr, error);
						}
					}
					// The trigger condition is parsed without an empty-string check, unlike the
					// value expression.
					if (!EvalParser.TryParse(t.TriggerConditionEvalStr, out t.TriggerConditionEval, out error))
					{
						XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, t.TriggerConditionEvalStr, error);
					}
				}
			}
		}

		public override string ToString()
		{
			return string.Format("DailyMissionData({0}[{1}])", Name, Guid);
		}

		public class EventTrigger
		{
			public GameScriptEventSet GameScriptEvent;

			public TargetFlagSet ActorFlags;

			public TargetFlagSet TargetFlags;

			public string TriggerConditionEvalStr;

			public string ValueEvalStr;

			/// <summary>
			/// Used with CompleteMission triggers: the event counts only when this GUID is the
			/// mission that was completed.
			/// </summary>
			public GUID MissionGuid;

			public IEval<long> ValueEval;

			public IEval<long> TriggerConditionEval;
		}
	}
}
