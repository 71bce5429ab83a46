/*
 * Refreshes the activating player's mana. It fizzles during placement and fails with an error when
 * there is no acting player.
 */
namespace BrisaTec.Ccg {
    public class RefreshManaEffect : CardEffect {
        public override TargetFlagSet ValidTargetFlags {
            get {
                return TargetFlagPreset.AnyPlayer;
            }
        }


        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            if( context.sgame.IsPlacement ) {
                return new ActivationResult( ActivationResultType.Fizzled, null );
            }

            SPlayer player = context.ActingPlayer;
            if( player == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate RefreshManaEffect: invalid activating player" );
            }

            // Unlike the colored variant, no reveal or presentation step runs, and a new Success
            // result is returned.
            player.RefreshMana( context.sgame, false );
            return new ActivationResult( ActivationResultType.Success, null );
        }
    }
}
