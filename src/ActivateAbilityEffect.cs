/*
 * Runs another ability as the effect of a card ability. CanTarget does a dry run and Activate does
 * the real run, and both go through InternalActivate. InternalActivate checks the game state and
 * the effect data, and can evaluate the ability's values on the spot. It then builds a new
 * SCardAbility from the effect's secondary ability and activates it in a copy of the caller's
 * context.
 */
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ActivateAbilityEffect : CardEffect
    {
        /// <summary>
        /// When true, values that are not all constant are evaluated once at activation time and
        /// handed on as constants, so the secondary ability sees the numbers as they stood when
        /// this effect ran.
        /// </summary>
        bool freezeValues;

        public ActivateAbilityEffect(bool freezeValues = true)
        {
            this.freezeValues = freezeValues;
        }

        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation;

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            // A dry run with perform set to false at the given effect index. Targeting is allowed only
            // when no error comes back.
            return InternalActivate(ref context, ability, effectIndex, false).Error == null;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        /// <summary>
        /// With perform false, every check below still runs but nothing is activated, which is how
        /// CanTarget tests an effect without side effects.
        /// </summary>
        ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            // A missing or finished game reports GameOver before placement is considered; during
            // placement the effect fizzles rather than erroring.
            if (context.sgame == null || context.sgame.IsGameOver)
                return new ActivationResult(ActivationResultType.GameOver);
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled);

            if (!XDebug.Verify(ability != null))
                return new ActivationResult(ActivationResultType.Error, "null ability");
            // The effect index must fall inside the ability's effects array.
            if (!XDebug.Verify(ability.Data.effects != null && ability.Data.effects.Length > effectIndex))
                return new ActivationResult(ActivationResultType.Error, "invalid effect index");

            var data = ability.Data.effects[effectIndex];
            if (!XDebug.Verify(data != null && data.secondaryEffectType == Type.ActivateAbility))
                return new ActivationResult(ActivationResultType.Error, "invalid effect");

            if (!XDebug.Verify(data.SecondaryAbility != null))
                return new ActivationResult(ActivationResultType.Error, "missing secondary ability");

            var flags = data.secondaryAbilityFlags;
            // Values set on the effect itself take precedence over the owning ability's values.
            var values = data.Values ?? ability.Values;

            if (freezeValues)
            {
                // If every value is constant the original array is kept as is; otherwise the
                // evaluated copy replaces it, and entries with neither evaluator stay at their
                // default in that copy.
                bool allconst = true;
                var evald = new AbilityValue[values.Length];
                for (int i = 0; i < values.Length; ++i)
                {
                    allconst &= values[i].IsConstant;
                    if (values[i].EvalLong != null)
                    {
                        // Example: a value that currently evaluates to 3 becomes
                        // EvalConstant<long>(3) with String "3".
                        long eval = values[i].EvaluateLong(ref context);
                        evald[i].EvalLong = new EvalConstant<long>(eval);
                        evald[i].String = eval.ToString();
                    }
                    else if (values[i].EvalString != null)
                    {
                        string eval = values[i].EvaluateString(ref context);
                        evald[i].EvalString = new EvalConstant<string>(eval);
                        evald[i].String = eval;
                    }
                }
                if (!allconst)
                    values = evald;
            }

            // The new ability keeps the original card GUID and source, gets IID.Invalid, and is
            // revealed to all players.
            var newability = new SCardAbility(data.SecondaryAbility, ability.CardGuid, null, flags, values, ability.Source, IID.Invalid, context.sgame.AllPlayersRevealedFlags);

            // A copied context is used so that swapping in the new ability leaves the caller's
            // context unchanged.
            var subcontext = new SActivationContext(context);
            subcontext.Ability = newability;
            // Any non-null return from the nested Activate is reported as an Error result; the dry
            // run skips this call entirely.
            if (perform && newability.Activate(subcontext, out _) != null)
                return new ActivationResult(ActivationResultType.Error, "missing secondary ability");

            return new ActivationResult(ActivationResultType.Success);
        }
    }
}
