/*
 * Refreshes colored mana for the player activating the ability. After the placement and player
 * checks, it runs the shared reveal-and-present step, calls RefreshManaColored and marks that
 * step's result successful.
 */
namespace BrisaTec.Ccg {
    public class RefreshManaColoredEffect : CardEffect {
        public override TargetFlagSet ValidTargetFlags {
            get {
                return TargetFlagPreset.AnyPlayer;
            }
        }


        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            if( context.sgame.IsPlacement ) {
                return new ActivationResult( ActivationResultType.Fizzled, null );
            }

            // The acting player is refreshed, not the targeted one, even though any player is a
            // valid target.
            SPlayer player = context.ActingPlayer;
            if( player == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate RefreshManaColoredEffect: invalid activating player" );
            }

            ActivationResult activationResult = CardEffect.InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, true );
            player.RefreshManaColored( context.sgame, false );
            activationResult.Success = true;
            return activationResult;
        }
    }
}
