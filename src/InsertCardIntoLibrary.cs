/*
 * Creates a generated card from a GUID held in the ability's value and puts it into a targeted
 * player's library at the top, the bottom or a random position, then presents it. Activate checks
 * the target and the card data, builds the SCard, fires the scenario init event and inserts the
 * card with the scheme fixed at construction. Two presentations are then built in order. The first
 * creates the client card in the air and attaches it to the library. The second tracks that card
 * and animates its arrival. On a populate-on-reload pass the card is only tracked.
 */
using BrisaTec;
using System;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class InsertCardIntoLibrary : CardEffect
    {
        /// <summary>
        /// Fixed once at construction. It selects both the simulation insertion call and the
        /// matching animation, and Shuffled and ShuffledNotTop share one animation.
        /// </summary>
        public enum LibraryTargetT
        {
            Top = 0,
            Bottom = 1,
            Shuffled = 2,
            ShuffledNotTop = 3,
        };

        private readonly LibraryTargetT libraryTarget;

        public InsertCardIntoLibrary(LibraryTargetT libraryTarget)
        {
            this.libraryTarget = libraryTarget;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                // Any player can be targeted, and Activate rejects every target type other than
                // Player.
                return TargetFlagPreset.AnyPlayer;
            }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // During placement the effect fizzles before any card is created.
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);

            if (context.STarget.ActionTargetType != ActionTarget.Type.Player)
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid target type");

            SPlayer targetPlayer = context.STarget as SPlayer;
            if (targetPlayer == null)
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid target player");

            // The card to insert comes from the ability value at effectIndex, evaluated against
            // the context. An invalid GUID, or one with no entry in the CardDatabase, returns an
            // Error before any card exists.
            GUID targetCardGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
            if (!targetCardGuid.IsValid)
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: invalid card guid");

            if (MTSingleton<CardDatabase>.Instance.GetCardData(targetCardGuid) == null)
                return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: card data not found");

            // Stealth reveal and presentation are set up here. Success is only set at the end,
            // after insertion and presentation.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

            // Create the generated card that will be inserted into the simulation.
            SCard targetCard = new SCard(context.sgame, targetCardGuid, targetPlayer.Index, TargetZone.Library, CardFlags.Generated, false, true);
            // The new card is revealed in the simulation before the scenario init event fires and
            // before it enters the library.
            targetCard.RevealAll(context.sgame);

            ScenarioScript.FireEvent(GameScriptContext.InitCard(context.sgame, targetCard, null));

            // Insert of simulated card into appropriate zone
            switch (libraryTarget)
            {
                case LibraryTargetT.Top:
                    // Only the top insertion takes the all-players revealed mask; the other
                    // schemes pass only the card.
                    targetPlayer.library.AddCardToTop(targetCard, context.sgame.AllPlayersRevealedFlags);
                    break;

                case LibraryTargetT.Bottom:
                    targetPlayer.library.AddCardToBottom(targetCard);
                    break;

                case LibraryTargetT.Shuffled:
                    // Both shuffled schemes draw the position from the game's own rng.
                    targetPlayer.library.AddCardShuffled(context.sgame.rng, targetCard);
                    break;

                case LibraryTargetT.ShuffledNotTop:
                    targetPlayer.library.AddCardShuffledNotTop(context.sgame.rng, targetCard);
                    break;

                default:
                    // Reached only for a value outside the four named schemes, after the card was
                    // built and the init event fired; nothing is presented.
                    return new ActivationResult(ActivationResultType.Error, "simulate InsertCardIntoLibrary: unhandled insertion scheme");
            }

            // Create presentation entities so that we can get the proper animation start state for the library card
            if (context.sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(context.sgame, "InsertCardIntoLibrary"))
                {
                    // The FocusCard channel on the player is blocked while the client card is
                    // built. The factory below creates it as if drawn in the air toward the hand
                    // and then sets its logical container to the library, which gives the later
                    // animation its start state.
                    presentation.Block(targetPlayer.Iid, PresentationChannel.FocusCard);
                    targetPlayer.CreateCardPresent(context.sgame,
                                                   targetCard,
                                                   presentation,
                                                   (iid, cardGuid, burnState, revealed, revealedStealth, flags) =>
                                                   {
                                                       var card = targetPlayer.PresentDrawCardInAirIntoHand(iid, cardGuid, burnState, revealed, revealedStealth, flags);
                                                       if (XDebug.Verify(card != null))
                                                       {
                                                           var player = GameController.GetPlayer(targetPlayer.Index);
                                                           if (XDebug.Verify(player != null))
                                                               card.SetLogicalContainer(player.Library);
                                                       }
                                                       return card;
                                                   });
                }
            }
            else if (context.sgame.IsPopulateOnReload)
            {
                // A reload pass builds no presentation, so the card is recorded straight into the
                // tracker's library zone with its own stealth reveal flags.
                GameController.TrackCard(targetCard.owner, targetPlayer.Index, targetCard.Iid, targetCard.CardGuid, targetCard.BurnState, targetCard.Flags, targetCard.revealedStealth, CardTracker.TrackedZone.Library);
            }

            // Second Presentation simulation for animation steps that must occur after the library card is created
            if (context.sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(context.sgame, "InsertCardIntoLibrary"))
                {
                    // Setup the animation
                    float animLength = 1f;
                    // These values are copied into locals because the sequence callback runs
                    // later, during playback. An ephemeral card is animated as banished and does
                    // not add to the library count.
                    PresentationNode pnode = null;
                    IID libCardIid = targetCard.Iid;
                    int owner = targetCard.owner;
                    bool banish = targetCard.IsEphemeral;
                    bool addcount = !banish;
                    pnode = presentation.Sequence(targetPlayer.Iid, PresentationChannel.FocusCard, 0, animLength, false, () =>
                    {
                        var card = GameController.Instance.TryGetObject<Card>(libCardIid);
                        if (XDebug.Verify(card != null))
                        {
                            var player = GameController.GetPlayer(targetPlayer.Index);
                            if (XDebug.Verify(player != null))
                            {
                                // Tracking here uses the all-players revealed mask rather than the
                                // card's stealth flags used on the reload path.
                                uint allPlayerRevealedMask = GameController.Instance.SGame.AllPlayersRevealedFlags;
                                GameController.TrackCard(owner, player.Index, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, allPlayerRevealedMask, CardTracker.TrackedZone.Library);
                                switch (libraryTarget)
                                {
                                    case LibraryTargetT.Top:
                                        player.Library.AnimateAddCardTop(card, animLength, addcount, banish, pnode);
                                        break;

                                    case LibraryTargetT.Bottom:
                                        // The bottom animation always passes true for the count
                                        // flag, even for an ephemeral card.
                                        player.Library.AnimateAddCardBottom(card, animLength, true, banish, pnode);
                                        break;

                                    case LibraryTargetT.Shuffled:
                                    case LibraryTargetT.ShuffledNotTop:
                                        player.Library.AnimateAddCardShuffled(card, animLength, addcount, banish, pnode);
                                        break;

                                    default:
                                        XDebug.LogWarning("Unhandled library target: {0}", libraryTarget);
                                        break;
                                }
                            }
                        }
                    });
                }
            }
            
            // This runs after both presentations are queued. Their callbacks find the client card
            // through the copied IID, not through this simulation object.
            context.sgame.RemoveEntity(targetCard.Iid);

            result.Success = true;
            return result;
        }
    }
}
