/*
 * Moves each targeted creature, lane enchantment, player modifier or card out of where it is and
 * sends its card to the owner's hand, or into the owner's library at the top, at the bottom or at
 * a shuffled position. Activate and CanTarget both call InternalActivate, which walks the targets,
 * picks a handler by target type and collects every outcome in one ActivationResult passed by ref.
 * The perform flag decides whether game state changes or only the checks run and the result flags
 * are set. In-play entities are removed with ReturnFromPlay, their card is sent on, and then
 * LeavePlay abilities fire, while hand and graveyard cards are first taken out of their zone. In
 * presentation games the hand, graveyard and destination steps also queue animation sequences that
 * repeat the move on scene objects found by instance id.
 */
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class BounceEffect : CardEffect
    {
        /// <summary>
        /// Where every bounced card goes. It is set by the constructor and shared by all targets of
        /// one activation.
        /// </summary>
        private readonly BounceEffect.Destination destination;
        /// <summary>
        /// Used only by AddCardToTop for TopOfOwnersLibrary. The other destinations ignore it, and
        /// it defaults to 0.
        /// </summary>
        private readonly int offset;

        public BounceEffect(BounceEffect.Destination destination, int offset = 0)
        {
            this.destination = destination;
            this.offset = offset;
        }

        public override TargetFlagSet ValidTargetFlags { get {
                // Any owner relation qualifies, as long as the entity is a creature, a lane
                // enchantment or a card.
                return TargetFlagPreset.AnyRelation |
                    new TargetFlagSet(TargetFlag.Creature,
                                      TargetFlag.LaneEnchantment,
                                      TargetFlag.Card);
        } }

        /// <summary>
        /// Dry run: InternalActivate runs with perform false, so the checks run but the
        /// state-changing calls are skipped. Any outcome without an Error counts as targetable,
        /// including NoTargets, Destroyed or CantTarget. evaluateForTriggerScheduling is not
        /// consulted.
        /// </summary>
        public override bool CanTarget(SActivationContext context,
                                       SCardAbility ability,
                                       int effectIndex,
                                       bool evaluateForTriggerScheduling)
        {
            var result = InternalActivate(ref context, ability, effectIndex, false);

            return result.Error == null;
        }

        /// <summary>
        /// Shared worker for CanTarget, Activate and BounceCard. The result starts as NoTargets,
        /// and each handler writes Success, Destroyed, CantTarget or Error into that same result,
        /// so with several targets the flags build up across targets. An error set inside a handler
        /// does not stop the loop. Only an unhandled target type returns early.
        /// </summary>
        private ActivationResult InternalActivate(ref SActivationContext context,
                                                  SCardAbility ability,
                                                  int effectIndex,
                                                  bool perform)
        {
            // Placement games fizzle before any target is looked at.
            if (context.sgame.IsPlacement)
            {
                return new ActivationResult(ActivationResultType.Fizzled, null);
            }

            var result = new ActivationResult(ActivationResultType.NoTargets, null);
            // Seeds the stealth fields of the result from the actor and ability before any target
            // handler runs.
            CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability);

            foreach (ISEntity target in context.GetTargets())
            {
                switch (target.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        // An as-cast gives null when the runtime type does not match. Every
                        // handler checks for that null and sets an error.
                        bounceCreature(ref context, target as SCreature, destination, ability, effectIndex, perform, ref result);
                        break;
                    case ActionTarget.Type.LaneEnchantment:
                        bounceLaneEnchantment(ref context, target as SLaneEnchantment, destination, ability, effectIndex, perform, ref result);
                        break;
                    case ActionTarget.Type.PlayerModifier:
                        bounceArtifact(ref context, target as SPlayerModifier, destination, ability, effectIndex, perform, ref result);
                        break;
                    case ActionTarget.Type.Card:
                        bounceCard(ref context, target as SCard, destination, ability, effectIndex, perform, ref result);
                        break;
                    default:
                        // Ends the whole activation at once, so later targets are not handled.
                        result.SetError("BounceEffect - unhandled target type");
                        return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Static way to bounce an entity without a card ability. It builds a new effect and a
        /// context with no triggers around the single target, then runs with perform true, a null
        /// ability and effect index -1. It returns the error text, or null when no error was set.
        /// With a null ability, sendToHand skips the secondary effect and removeCardFromSource
        /// skips the graveyard-only rule.
        /// </summary>
        public static string BounceCard(SGame sgame,
                                        SPlayer splayer,
                                        ISEntity target,
                                        BounceEffect.Destination destination,
                                        int offset = 0)
        {
            var effect = new BounceEffect(destination, offset);
            var context = new SActivationContext(sgame, splayer, TriggerSet.None, target, null);
            var result = effect.InternalActivate(ref context, null, -1, true);
            return result.Error;
        }

        /// <summary>
        /// Creature path: check the cast and the card, reveal stealth, handle ephemeral creatures,
        /// remove from play, send the card on, then fire LeavePlay.
        /// </summary>
        private void bounceCreature(ref SActivationContext context,
                                    SCreature screature,
                                    BounceEffect.Destination destination,
                                    SCardAbility ability,
                                    int effectIndex,
                                    bool perform,
                                    ref ActivationResult result)
        {
            if (screature == null)
            {
                result.SetError("BounceEffect - error casting creature");
                return;
            }

            var scard = screature.SCard;
            // A creature with no card is reported as Destroyed, not as an error, so CanTarget
            // still returns true for it.
            if (scard == null)
            {
                result.Destroyed = true;
                return;
            }

            // An already-destroyed creature also ends as Destroyed. The log line prints only in
            // presentation games.
            if (screature.Destroyed)
            {
                if (context.sgame.IsPresentation)
                {
                    XDebug.Log("BounceEffect failed to activate on {0} because creature is destroyed ({1}).", screature, screature.Destroyed);
                }
                result.Destroyed = true;
                return;
            }

            // Stealth is revealed before the creature leaves play.
            CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

            // Ephemeral creatures are killed instead of returned. In a dry run only the Destroyed
            // flag is set.
            if (screature.IsEphemeral)
            {
                if (perform)
                {
                    GameSimulator.KillCreature(context.sgame, screature, true);
                }

                result.Destroyed = true;
                return;
            }

            var sowner = context.sgame.players[scard.owner];
            var splayer = context.sgame.players[screature.GetPlayerIdx(context.sgame)];

            // The LeavePlay context is built before removal and is only fired at the end, after
            // the card has reached its destination.
            var context2 = new SActivationContext(context.sgame, screature, Trigger.LeavePlay, screature);

            // Ugh. We have to do this now before Presentation or else the snapshot will be wrong on reload.
            if (perform && !screature.ReturnFromPlay(context))
            {
                result.SetError("bounceCreature failed to remove creature from play");
                return;
            }

            // In a dry run this still checks the destination and sets Success.
            sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);

            // A destination error skips the LeavePlay trigger. When performing, the creature has
            // already been removed from play at this point.
            if (result.Error != null)
            {
                return;
            }

            if (perform)
            {
                SAbilities.TriggerAbilities(context2);
            }
        }

        /// <summary>
        /// Lane enchantment version of the creature path with stricter checks. A missing card, a
        /// null player or an invalid lane index is an Error rather than Destroyed.
        /// </summary>
        private void bounceLaneEnchantment(ref SActivationContext context,
                                           SLaneEnchantment slaneEnchantment,
                                           BounceEffect.Destination detistination,
                                           SCardAbility ability,
                                           int effectIndex,
                                           bool perform,
                                           ref ActivationResult result)
        {
            if (slaneEnchantment == null)
            {
                result.SetError("BounceEffect - error casting lane enchantment");
                return;
            }

            var scard = slaneEnchantment.SCard;
            if (scard == null)
            {
                result.SetError("BounceEffect: lane enchantment missing scard");
                return;
            }

            var splayer = context.sgame.GetPlayer(slaneEnchantment.GetPlayerIdx(context.sgame));
            // XDebug.Verify turns a null player into a failed check. The enchantment's lane must
            // be a valid index on its player's team.
            if (XDebug.Verify(splayer != null) == false ||
                splayer.Team.lanes.IsValidIdx(slaneEnchantment.Lane) == false)
            {
                result.SetError("BounceEffect: invalid lane enchantment lane");
                return;
            }

            // Stealth is revealed before removal, as in the creature path.
            CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

            // Ephemeral enchantments are destroyed through GameSimulator and counted as Success,
            // while ephemeral creatures are reported as Destroyed.
            if (slaneEnchantment.IsEphemeral)
            {
                if (perform)
                {
                    GameSimulator.DestroyEnchantment(context.sgame, slaneEnchantment, true);
                }

                result.Success = true;
                return;
            }

            var sgame = context.sgame;
            var sowner = sgame.players[scard.owner];
            var splayer2 = sgame.players[slaneEnchantment.GetPlayerIdx(context.sgame)];

            // LeavePlay context for the enchantment, built before removal and fired after the card
            // is sent.
            var context2 = new SActivationContext(sgame, slaneEnchantment, Trigger.LeavePlay, slaneEnchantment);

            // Ugh. We have to do this now before Presentation or else the snapshot will be wrong on reload.
            if (perform && !slaneEnchantment.ReturnFromPlay(context))
            {
                result.SetError("bounceLaneEnchantment failed to remove enchantment from play");
                return;
            }

            // Sends the enchantment's card to the bounce destination.
            sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);

            if (perform)
            {
                SAbilities.TriggerAbilities(context2);
            }
        }

        /// <summary>
        /// Player modifier version of the same sequence. The modifier's slot index must be below
        /// the player's PlayerModifiersMax.
        /// </summary>
        private void bounceArtifact(ref SActivationContext context,
                                    SPlayerModifier sartifact,
                                    BounceEffect.Destination detistination,
                                    SCardAbility ability,
                                    int effectIndex,
                                    bool perform,
                                    ref ActivationResult result)
        {
            if (sartifact == null)
            {
                result.SetError("BounceEffect - error casting player modifier");
                return;
            }

            var scard = sartifact.SCard;
            if (scard == null)
            {
                result.SetError("BounceEffect: artifact missing scard");
                return;
            }

            // XDebug.Verify turns a null player into a failed check before the slot bound is
            // compared.
            var play = context.sgame.GetPlayer(sartifact.GetPlayerIdx(context.sgame));
            if (XDebug.Verify(play != null) == false ||
                sartifact.SlotIndex >= play.PlayerModifiersMax)
            {
                result.SetError("BounceEffect: invalid artifact slot");
                return;
            }

            CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

            // Ephemeral modifiers are destroyed through GameSimulator and counted as Success
            // without reaching any destination.
            if (sartifact.IsEphemeral)
            {
                if (perform)
                {
                    GameSimulator.DestroyPlayerModifier(context.sgame, sartifact, true, false);
                }

                result.Success = true;
                return;
            }

            var sgame = context.sgame;
            var sowner = sgame.players[scard.owner];
            var scontroller = sgame.players[scard.owner];

            // LeavePlay context for the modifier, fired only after its card has been sent.
            var context2 = new SActivationContext(sgame, sartifact, Trigger.LeavePlay, sartifact);

            // Ugh. We have to do this now before Presentation or else the snapshot will be wrong on reload.
            if (perform && !sartifact.ReturnFromPlay(context))
            {
                result.SetError("BounceEffect failed to remove artifact from play");
                return;
            }

            sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);

            if (perform)
            {
                SAbilities.TriggerAbilities(context2);
            }
        }

        /// <summary>
        /// Card path for cards in hand or graveyard. No LeavePlay trigger fires here, and the card
        /// must be removed from its source before it is sent on.
        /// </summary>
        private void bounceCard(ref SActivationContext context,
                                SCard scard,
                                BounceEffect.Destination destination,
                                SCardAbility ability,
                                int effectIndex,
                                bool perform,
                                ref ActivationResult result)
        {
            if (scard == null)
            {
                result.SetError("BounceEffect - error casting card");
                return;
            }

            // Only contexts carrying the CastSpell trigger take this branch. The card is left in
            // place with CantTarget set and no Error.
            if (context.triggers.HasAny(Trigger.CastSpell) &&
                scard.BanishAfterUse)
            {
                // Fail quietly (targeting is already verified, so this only occurs when called through a triggered ability)
                result.CantTarget = true;
                return;
            }

            // The card is taken out of hand or graveyard before it is placed at its destination.
            // Failure for this card stops here, and Success keeps its value from earlier targets.
            var priorSuccess = result.Success;
            // Example: the first target succeeded, so Success is true. The second card has
            // CanBeBounced false, so removeCardFromSource sets CantTarget and leaves Success
            // false. Success goes back to true, and the second card is not sent.
            result.Success = false;
            this.removeCardFromSource(ref context, scard, ability, effectIndex, perform, ref result);
            if (!result.Success)
            {
                result.Success = priorSuccess;
                return;
            }

            // Reached only after a successful removal.
            this.sendCardToDestination(ref context, scard, destination, ability, effectIndex, perform, ref result);
        }

        private enum CardSource
        {
            None,
            Hand,
            Graveyard
        }

        /// <summary>
        /// Checks in order: the entity must still be registered in the game (else Destroyed), the
        /// card must allow bouncing (else CantTarget), and the owner must resolve (else Error).
        /// Only the last line sets Success, so every early return leaves it false, which bounceCard
        /// uses to stop.
        /// </summary>
        private void removeCardFromSource(ref SActivationContext context,
                                          SCard scard,
                                          SCardAbility ability,
                                          int effectIndex,
                                          bool perform,
                                          ref ActivationResult result)
        {
            // A card no longer found among the game's entities has already left the game.
            if (context.sgame.GetEntity(scard.Iid) == null)
            {
                result.Destroyed = true;
                return;
            }

            if (scard.CanBeBounced == false)
            {
                result.CantTarget = true;
                return;
            }

            var sowner = context.sgame.GetPlayer(scard.owner);
            if (sowner == null)
            {
                result.SetError("simulate BounceEffect: invalid card owner");
                return;
            }

            // With graveyard targeting, a card outside the graveyard sets an error and stops here.
            if (ability != null &&
                ability.Data != null &&
                ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
            {
                if (sowner.graveyard.Contains(scard) == false)
                {
                    result.SetError("simulate BounceEffect: card not in graveyard");
                    return;
                }
                // Removal only happens once graveyard membership is confirmed.
                this.removeFromGraveyard(ref context, ref ability, scard, sowner, perform, ref result);
            }
            else
            {
                // Hand is checked before graveyard. A card found in neither zone is not moved
                // here.
                if (sowner.hand.Contains(scard))
                {
                    this.removeFromHand(ref context, ref ability, scard, sowner, perform, ref result);
                }
                else if (sowner.graveyard.Contains(scard))
                {
                    this.removeFromGraveyard(ref context, ref ability, scard, sowner, perform, ref result);
                }
            }

            // Success is set even after a removal that did nothing. Callers must check
            // Error as well.
            result.Success = true;
        }

        /// <summary>
        /// Takes the card out of the owner's graveyard and fires the scenario event. In
        /// presentation games it also queues a DrawZoomStart-long sequence on the card's Position
        /// channel that removes the scene card from the graveyard view and reapplies its reveal
        /// state.
        /// </summary>
        private void removeFromGraveyard(ref SActivationContext context,
                                         ref SCardAbility ability,
                                         SCard scard,
                                         SPlayer sowner,
                                         bool perform,
                                         ref ActivationResult result)
        {
            // Stealth is revealed whether or not perform is set.
            CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

            if (perform)
            {
                // remove card from simulated graveyard
                sowner.graveyard.Remove(context.sgame, scard);

                ScenarioScript.FireEvent(GameScriptContext.RemoveCardFromGraveyard(context.sgame, context.sactor, scard, null));

                if (context.sgame.IsPresentation)
                {
                    // The values are copied into locals when the presentation is built. The
                    // deferred callback reads these and never reads scard.
                    var cardIid = scard.Iid;
                    var ownerIndex = scard.owner;
                    var revealed = scard.revealed;
                    var revealedStealth = scard.revealedStealth;
                    using (var presentation = Presentation.Build(context.sgame, "BounceEffect.RemoveFromSource"))
                    {
                        float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;
                        presentation.Sequence(cardIid,
                                              PresentationChannel.Position,
                                              0.0f,
                                              animationLength,
                                              () =>
                                              {
                                                  // The scene player and card are looked up by owner
                                                  // index and instance id. If either is missing,
                                                  // Verify fails and the step is skipped.
                                                  var player = GameController.GetPlayer(ownerIndex);
                                                  if (XDebug.Verify(player != null) == false)
                                                  {
                                                      return;
                                                  }
                                                  var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(cardIid);
                                                  if (XDebug.Verify(card != null) == false)
                                                  {
                                                      return;
                                                  }
                                                  player.Graveyard.TryRemove(card);
                                                  card.SetReveal(revealed, revealedStealth, true);
                                              });
                    }
                }
            }
            // Set in dry runs too, so CanTarget sees a successful removal.
            result.Success = true;
        }

        /// <summary>
        /// Hand version of removeFromGraveyard. It uses TryRemoveCardFromHand, fires no scenario
        /// event, and the scene callback removes the card from the Hand view instead.
        /// </summary>
        private void removeFromHand(ref SActivationContext context,
                                    ref SCardAbility ability,
                                    SCard scard,
                                    SPlayer sowner,
                                    bool perform,
                                    ref ActivationResult result)
        {
            // Stealth is revealed whether or not perform is set.
            CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);

            if (perform)
            {
                // remove card from simulated hand
                sowner.TryRemoveCardFromHand(scard);

                if (context.sgame.IsPresentation)
                {
                    // Copied into locals for the deferred callback, as in removeFromGraveyard.
                    var cardIid = scard.Iid;
                    var ownerIndex = scard.owner;
                    var revealed = scard.revealed;
                    var revealedStealth = scard.revealedStealth;
                    using (var presentation = Presentation.Build(context.sgame, "BounceEffect.RemoveFromSource"))
                    {
                        float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.DrawZoomStart;
                        presentation.Sequence(cardIid,
                                              PresentationChannel.Position,
                                              0.0f,
                                              animationLength,
                                              () =>
                                              {
                                                  // A missing scene player or card fails Verify and
                                                  // the callback returns without changing the view.
                                                  var player = GameController.GetPlayer(ownerIndex);
                                                  if (XDebug.Verify(player != null) == false)
                                                  {
                                                      return;
                                                  }
                                                  var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(cardIid);
                                                  if (XDebug.Verify(card != null) == false)
                                                  {
                                                      return;
                                                  }
                                                  player.Hand.TryRemove(card);
                                                  card.SetReveal(revealed, revealedStealth, false);
                                              });
                    }
                }
            }
            // Set in dry runs too.
            result.Success = true;
        }

        /// <summary>
        /// Send target card to its hand or library.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="scard"></param>
        /// <param name="destination"></param>
        /// <param name="result"></param>
        /// <param name="perform"></param>
        private void sendCardToDestination(ref SActivationContext context,
                                           SCard scard,
                                           BounceEffect.Destination destination,
                                           SCardAbility ability,
                                           int effectIndex,
                                           bool perform,
                                           ref ActivationResult result)
        {
            // Reached with null only from callers that did not check the card first. It is
            // reported as an error, not as Destroyed.
            if (scard == null)
            {
                result.SetError("BounceEffect.SendToDestination() scard was null");
                return;
            }

            // The four library destinations share sendToLibrary, which switches on the value
            // again. Any value not listed falls through to the error below.
            switch (destination)
            {
                case BounceEffect.Destination.ToOwnersHand:
                    sendToHand(ref context, scard, ability, effectIndex, perform, ref result);
                    return;
                case BounceEffect.Destination.ShuffledIntoOwnersLibrary:
                case BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop:
                case BounceEffect.Destination.TopOfOwnersLibrary:
                case BounceEffect.Destination.BottomOfOwnersLibrary:
                    sendToLibrary(ref context, scard, destination, ability, effectIndex, perform, ref result);
                    return;
            }

            var error = string.Format("Unhandled bounce destination: {0}", destination);
            result.SetError(error);
        }

        /// <summary>
        /// In a dry run this only sets NoTargets false and Success true. When performing, the card
        /// enters the hand, or is banished if ephemeral. Then the ability's secondary effect runs
        /// in an AddCardToHand context, and the card's own AddCardToHand abilities fire.
        /// </summary>
        private void sendToHand(ref SActivationContext context,
                                SCard scard,
                                SCardAbility ability,
                                int effectIndex,
                                bool perform,
                                ref ActivationResult result)
        {
            if (perform)
            {
                // add card to owners hand
                var sowner = context.sgame.GetPlayer(scard.owner);
                // Missing owner is checked only when performing, so dry runs skip this error.
                if (sowner == null)
                {
                    result.SetError("BounceEffect.sendToHand() null owner");
                    return;
                }

                // Ephemeral cards never reach the hand. They are marked Banished and removed from
                // the game's entity table.
                if (scard.IsEphemeral)
                {
                    scard.Zone = TargetZone.Banished;
                    context.sgame.RemoveEntity(scard.Iid);
                }
                else
                {
                    sowner.AddCardToHand(scard, -1);
                }

                if (context.sgame.IsPresentation)
                {
                    var cardIid = scard.Iid;
                    var ownerIndex = scard.owner;
                    var revealed = scard.revealed;
                    var revealedStealth = scard.revealedStealth;
                    // Captured for the callback, which picks the banish or hand animation and puts
                    // the turn in its error log.
                    var banish = scard.IsEphemeral;
                    var turn = context.sgame.turn;
                    using (var presentation = Presentation.Build(context.sgame, "BounceEffect.sendToHand"))
                    {
                        float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.BoardToHandTime;
                        presentation.Sequence(cardIid,
                                              PresentationChannel.Position,
                                              0.0f,
                                              animationLength,
                                              () =>
                                              {
                                                  var player = GameController.GetPlayer(ownerIndex);
                                                  if (XDebug.Verify(player != null))
                                                  {
                                                      var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(cardIid);

                                                      // A missing scene card is logged with game id, turn
                                                      // and action count, and the step is skipped.
                                                      if (card == null)
                                                      {
                                                          var game = SceneSingleton<GameController>.Instance.SGame;
                                                          var moveIdx = SceneSingleton<GameController>.Instance.History.GameActionCount;
                                                          var message = string.Format("BounceEffect() failed to get card during presentation. GameId={0}; Turn={1}; MoveIndex={2}",
                                                                                      game.GameId,
                                                                                      turn,
                                                                                      moveIdx);
                                                          XDebug.LogError(message);

                                                          return;
                                                      }

                                                      // Add card to player's hand
                                                      player.Graveyard.TryRemove(card);
                                                      card.SetReveal(revealed, revealedStealth, true);
                                                      if (banish)
                                                      {
                                                          card.BanishFromGame();
                                                      }
                                                      else
                                                      {
                                                          player.Hand.PutCardInHand(card, animationLength);
                                                      }
                                                  }
                                              });
                    }
                }

                // The secondary context starts with the caller's value store. After the secondary
                // effect, the store is copied back into the ref context, so values written there
                // reach InternalActivate's caller.
                var context2 = new SActivationContext(context.sgame, context.sactor, Trigger.AddCardToHand, scard, context.ValueStore);

                if (ability != null && ability.Data != null)
                {
                    // Applied only when there is ability data. BounceCard's null ability skips it.
                    var result2 = CardEffect.ApplySecondaryEffect(this, ref context2, ability, effectIndex);

                    // The error is copied onto the result, and the card's AddCardToHand trigger is
                    // skipped. The card is already in hand or banished at this point.
                    if (result2.Error != null)
                    {
                        result.SetError(result2.Error);
                        return;
                    }

                    // Merges the secondary effect's result type into the stealth part of this
                    // result.
                    CardEffect.MergeStealthActivationResult(ref result, result2.Type);
                }

                context.ValueStore = context2.ValueStore;

                // Fires AddCardToHand abilities on the bounced card itself, with no target.
                SAbilities.TriggerAbilities(new SActivationContext(context.sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance));
            }

            // Reached in dry runs as well, marking that a target was handled.
            result.NoTargets = false;
            result.Success = true;
        }

        /// <summary>
        /// Inserts non-ephemeral cards into the owner's library by destination, then removes every
        /// sent card, ephemeral or not, from the game's entity table. It then animates the move, or
        /// records it for tracking on reload.
        /// </summary>
        private void sendToLibrary(ref SActivationContext context,
                                   SCard scard,
                                   BounceEffect.Destination destination,
                                   SCardAbility ability,
                                   int effectIndex,
                                   bool perform,
                                   ref ActivationResult result)
        {
            var sowner = context.sgame.GetPlayer(scard.owner);
            // The owner is checked even in dry runs, so a card with no owner fails CanTarget.
            if (sowner == null)
            {
                result.SetError("BounceEffect.sendToLibrary() null owner");
                return;
            }

            if (perform)
            {
                if (scard.IsEphemeral == false)
                {
                    switch (destination)
                    {
                        case BounceEffect.Destination.BottomOfOwnersLibrary:
                            sowner.library.AddCardToBottom(scard);
                            break;
                        case BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop:
                            // Both shuffled placements draw from the game's rng.
                            sowner.library.AddCardShuffledNotTop(context.sgame.rng, scard);
                            break;
                        case BounceEffect.Destination.ShuffledIntoOwnersLibrary:
                            sowner.library.AddCardShuffled(context.sgame.rng, scard);
                            break;
                        case BounceEffect.Destination.TopOfOwnersLibrary:
                            // The card's revealed state and the offset field go to the top
                            // placement. No other destination uses offset.
                            sowner.library.AddCardToTop(scard, scard.revealed, this.offset);
                            break;
                    }
                }

                // Runs for ephemeral cards too. For them this is the only step, so they leave the
                // game rather than entering the library.
                context.sgame.RemoveEntity(scard.Iid);

                if (context.sgame.IsPresentation)
                {
                    var cardIid = scard.Iid;
                    var libIid = sowner.Iid;
                    var ownerIndex = scard.owner;
                    var banish = scard.IsEphemeral;
                    var addcount = banish == false;
                    using (var presentation = Presentation.Build(context.sgame, "BounceEffect.sendToLibrary"))
                    {
                        float animationLength = GlobalSingleton<GameDatabase>.Instance.uiData.BoardToLibraryTime;
                        // pnode is declared before Sequence so the callback can refer to the node
                        // it runs in. This overload takes false, and the callback sets released on
                        // every early exit and on the default case. Otherwise the Animate call
                        // receives pnode.
                        var pnode = (PresentationNode)null;
                        pnode = presentation.Sequence(cardIid,
                                                      PresentationChannel.Position,
                                                      0.0f,
                                                      animationLength + 0.1f,
                                                      false,
                                                      () =>
                                                      {
                                                          var player = GameController.GetPlayer(ownerIndex);
                                                          if (XDebug.Verify(player != null) == false)
                                                          {
                                                              pnode.released = true;
                                                              return;
                                                          }
                                                          var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(cardIid);
                                                          if (XDebug.Verify(card != null) == false)
                                                          {
                                                              pnode.released = true;
                                                              return;
                                                          }

                                                          card.HideTooltipCollection(true);
                                                          // TryRemove on both views covers a card coming from
                                                          // either zone before the library animation starts.
                                                          player.Hand.TryRemove(card);
                                                          player.Graveyard.TryRemove(card);
                                                          switch (destination)
                                                          {
                                                              case BounceEffect.Destination.ShuffledIntoOwnersLibrary:
                                                              case BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop:
                                                                  player.Library.AnimateAddCardShuffled(card, animationLength, addcount, banish, pnode);
                                                                  break;
                                                              case BounceEffect.Destination.TopOfOwnersLibrary:
                                                                  player.Library.AnimateAddCardTop(card, animationLength, addcount, banish, pnode);
                                                                  break;
                                                              case BounceEffect.Destination.BottomOfOwnersLibrary:
                                                                  player.Library.AnimateAddCardBottom(card, animationLength, addcount, banish, pnode);
                                                                  break;
                                                              default:
                                                                  pnode.released = true;
                                                                  break;
                                                          }
                                                      });
                        // Shuffled destinations also queue a shuffle animation on the Library
                        // channel, keyed by the owner's instance id.
                        if (destination == BounceEffect.Destination.ShuffledIntoOwnersLibrary
                            || destination == BounceEffect.Destination.ShuffledIntoOwnersLibraryNotTop)
                        {
                            float shuffleAnimLength = GlobalSingleton<GameDatabase>.Instance.uiData.LibraryShuffleAnimLength;
                            presentation.Sequence(libIid,
                                                  PresentationChannel.Library,
                                                  0.0f,
                                                  shuffleAnimLength,
                                                  () =>
                                                  {
                                                      var player = GameController.GetPlayer(ownerIndex);
                                                      if (XDebug.Verify(player != null) == false)
                                                      {
                                                          return;
                                                      }
                                                      player.Library.AnimateShuffle(null);
                                                  });
                        }
                        // Added to the same presentation after the card and shuffle sequences.
                        Library.PresentKnownList(presentation, sowner);
                    }
                }
                else if (context.sgame.IsPopulateOnReload)
                {
                    // In a populate-on-reload game without presentation, the card is recorded with
                    // GameController.TrackCard in the Library zone instead of being animated.
                    GameController.TrackCard(scard.owner, sowner.Index, scard.Iid, scard.CardGuid,
                                             scard.BurnState, scard.Flags, scard.revealedStealth,
                                             CardTracker.TrackedZone.Library);
                }
            }

            // Reached in dry runs too. An ephemeral card also counts as a success here.
            result.NoTargets = false;
            result.Success = true;
        }

        /// <summary>
        /// Performing entry point. Each target goes through the same checks as CanTarget again
        /// before its state changes.
        /// </summary>
        public override ActivationResult Activate(ref SActivationContext context,
                                                  SCardAbility ability,
                                                  int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        /// <summary>
        /// Only TopOfOwnersLibrary uses offset. The two shuffled values differ only in the library
        /// insert call and share their animations.
        /// </summary>
        public enum Destination
        {
            ToOwnersHand,
            ShuffledIntoOwnersLibrary,
            ShuffledIntoOwnersLibraryNotTop,
            TopOfOwnersLibrary,
            BottomOfOwnersLibrary
        }
    }
}
