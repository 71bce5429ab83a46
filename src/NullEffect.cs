/*
 * Changes no game state and only reports whether the activation had a target, so an ability can
 * resolve with or without targets.
 */
using BrisaTec;

namespace BrisaTec.Ccg
{
    public class NullEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.None;
            }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            ActivationResult result = new ActivationResult(ActivationResultType.Success);
            // With no ability, the stealth mask is all players revealed.
            InitializeActivationResultStealth(ref result, context.sactor, ability == null ? context.sgame.AllPlayersRevealedFlags : ability.revealedStealth);

            // A singular target that is null or the NullSEntity placeholder counts as having no
            // target.
            if (context.TargetCount == 0 || (context.IsSingularTarget && (context.STarget == null || context.STarget == NullSEntity.Instance)))
            {
                result.NoTargets = true;
            }
            else
            {
                result.Success = true;
                result.NoTargets = false;
            }

            return result;
        }
    }
}
