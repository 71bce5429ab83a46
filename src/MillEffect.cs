/*
 * Mills the targeted player's library by a count evaluated from the ability value at effectIndex,
 * using SPlayer.MillCards. Placement fizzles, and any target that is not a player returns an
 * Error.
 */
using BrisaTec;
using System;

namespace BrisaTec.Ccg
{
    public class MillEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.AnyRelation | TargetFlag.Player;
            }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);

            if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
                return new ActivationResult(ActivationResultType.Error, "simulate MillEffect: invalid target type");

            SPlayer starget = context.STarget as SPlayer;
            if (starget == null)
                return new ActivationResult(ActivationResultType.Error, "simulate MillEffect: invalid target player");

            // The result starts as NoTargets with stealth initialised and is marked successful
            // after the mill call, whatever count was evaluated.
            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref result, context.sactor, ability);

            var millCount = ability.Values[effectIndex].EvaluateInteger(ref context);
            var millResult = starget.MillCards(context.sgame, millCount);

            result.Success = true;
            return result;
        }
    }
}
