/*
 * Shuffles a player's library with the game's random generator. The target may be a player or a
 * library, each is resolved to the other, and the effect fails if either cannot be found. In
 * presentation games it then queues a shuffle animation on the library channel and presents the
 * known card list.
 */
namespace BrisaTec.Ccg {
    public class ShuffleLibraryEffect : CardEffect {
        public override TargetFlagSet ValidTargetFlags {
            get {
                return TargetFlagPreset.AnyPlayer | TargetFlag.Library;
            }
        }


        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            if( context.sgame.IsPlacement ) {
                return new ActivationResult( ActivationResultType.Fizzled, null );
            }

            // Any other target type fails before the game state changes.
            if( context.STarget.ActionTargetType != ActionTarget.Type.Player &&
                context.STarget.ActionTargetType != ActionTarget.Type.Library ) {
                return new ActivationResult( ActivationResultType.Error, "simulate ShuffleLibraryEffect: invalid target type" );
            }

            SLibrary slibrary = null;
            SPlayer splayer = context.STarget as SPlayer;
            if( splayer != null ) {
                slibrary = splayer.Library;
            }

            // Reached when the target is a library rather than a player, or when the player has no
            // library.
            if( slibrary == null ) {
                slibrary = context.STarget as SLibrary;
            }

            if( slibrary == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate ShuffleLibraryEffect: failed to get library" );
            }

            if( splayer == null ) {
                splayer = slibrary.SPlayer;
            }

            if( splayer == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate ShuffleLibraryEffect: failed to get player" );
            }

            ActivationResult result = CardEffect.InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, true );

            // Shuffling with context.sgame.rng keeps the new order tied to the game's own random
            // state.
            slibrary.Shuffle( context.sgame.rng );

            if( context.sgame.IsPresentation ) {
                using var pbuilder = Presentation.Build( context.sgame, "ShuffleLibraryEffect" );
                int playerIndex = splayer.Index;
                // Set to null first so the callback can refer to the node that Sequence returns
                // and pass it to AnimateShuffle.
                PresentationNode pnode = null;
                pnode = pbuilder.Sequence( splayer.Iid, PresentationChannel.Library, 0, 1, false, () => {
                    Player player = GameController.GetPlayer( playerIndex );
                    if( XDebug.Verify( player != null ) ) {
                        player.Library.AnimateShuffle( pnode );
                    }
                } );

                Library.PresentKnownList( pbuilder, splayer, 0 );
            }

            return result;
        }
    }
}
