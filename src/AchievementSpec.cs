/*
 * Describes one achievement: its reward levels and the game events that advance it. PostProcess
 * runs once after loading, checks level order and compiles each trigger's value and condition
 * expressions. InitializeScript later turns each trigger into a session trigger in a game's
 * script, which increments the player's progress by the evaluated value. The compiled evals live
 * on the spec's own triggers, so every script built from the spec reuses them.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class AchievementSpec
    {
        public GUID Guid;
        public string Name;
        public string Instructions;
        public bool Enabled = true;
        public AchievementAggregationMethod Aggregation;
        /// <summary>Reward tiers in rising Threshold order.</summary>
        public AchievementLevelSpec[] Levels = new AchievementLevelSpec[0];
        /// <summary>Same trigger shape as daily missions: which events count, for whom, and how much.</summary>
        public List<DailyMissionData.EventTrigger> GameScriptEvents;

        public void PostProcess()
        {
            if (Levels == null)
            {
                Levels = new AchievementLevelSpec[0];
            }
            // The order is only verified. Out-of-order thresholds are reported but kept as they
            // are.
            for (int i = 1; i < Levels.Length; i++)
            {
                XDebug.Verify(Levels[i].Threshold >= Levels[i - 1].Threshold, "{0}: level {1} threshold below the previous one", this, i);
            }
            if (GameScriptEvents == null)
            {
                return;
            }
            foreach (var t in GameScriptEvents)
            {
                string error;
                if (string.IsNullOrEmpty(t.ValueEvalStr))
                {
                    // Without a value expression each matching event counts one.
                    t.ValueEval = new EvalConstant<long>(1);
                }
                else if (!EvalParser.TryParse(t.ValueEvalStr, out t.ValueEval, out error))
                {
                    // A failed parse is only logged. If it leaves ValueEval null, InitializeScript
                    // falls back to counting one per event.
                    XDebug.LogWarning("{0} failed to parse ValueEval: {1}: {2}", this, t.ValueEvalStr, error);
                }
                // A condition string that fails to parse is only logged. If no eval results, the
                // trigger fires on its events without that condition.
                if (!string.IsNullOrEmpty(t.TriggerConditionEvalStr) && !EvalParser.TryParse(t.TriggerConditionEvalStr, out t.TriggerConditionEval, out error))
                {
                    XDebug.LogWarning("{0} failed to parse TriggerCondition: {1}: {2}", this, t.TriggerConditionEvalStr, error);
                }
            }
        }

        /// <summary>
        /// Adds to the game's script one session trigger per event of the achievement, each
        /// advancing the player's progress through their server player.
        /// </summary>
        public static void InitializeScript(ScenarioScript script, GameSetup gameSetup, PlayerSetup playerSetup, GUID achievementGuid)
        {
            if (!XDebug.Verify(script != null && gameSetup != null && playerSetup != null))
            {
                return;
            }
            // Unknown or disabled achievements, and achievements without events, add no triggers.
            AchievementSpec spec = AchievementDatabase.Instance.Get(achievementGuid);
            if (spec == null || !spec.Enabled || spec.GameScriptEvents == null)
            {
                return;
            }
            int playerIndex = gameSetup.FindPlayerIndex(playerSetup.id);
            foreach (DailyMissionData.EventTrigger trigger in spec.GameScriptEvents)
            {
                GameScriptTrigger t = new GameScriptTrigger();
                // Every trigger of one achievement for one player gets this same name, e.g. player
                // 1 gives "Player[1].Achievement[<guid>]".
                t.Name = GetScriptTriggerName(playerIndex, achievementGuid);
                t.Events = trigger.GameScriptEvent;

                // The condition is an AND of whichever parts exist: actor flags, then target
                // flags, then the parsed condition. With none of them the trigger has no condition
                // and fires on every matching event.
                IEval<long> condition = null;
                if (trigger.ActorFlags != TargetFlagPreset.None)
                {
                    condition = new EvalCanTarget(playerIndex, trigger.ActorFlags, true);
                }
                if (trigger.TargetFlags != TargetFlagPreset.None)
                {
                    IEval<long> targetEval = new EvalCanTarget(playerIndex, trigger.TargetFlags, false);
                    condition = condition == null ? targetEval : new EvalBoolAnd(condition, targetEval);
                }
                if (trigger.TriggerConditionEval != null)
                {
                    condition = condition == null ? trigger.TriggerConditionEval : new EvalBoolAnd(condition, trigger.TriggerConditionEval);
                }
                if (condition != null)
                {
                    t.AddCondition(new GameScriptConditionEval(condition));
                }
                // A null ValueEval counts one per event, the same default PostProcess gives to
                // triggers without a value expression.
                t.AddAction(new GameScriptActionAchievementProgressIncrement(playerSetup, achievementGuid, trigger.ValueEval ?? new EvalConstant<long>(1)));
                script.AddSessionTrigger(t);
            }
        }

        public static string GetScriptTriggerName(int playerIndex, GUID achievementGuid)
        {
            return string.Format("Player[{0}].Achievement[{1}]", playerIndex, achievementGuid);
        }

        public override string ToString()
        {
            return string.Format("AchievementSpec({0}[{1}])", Name, Guid);
        }
    }
}
