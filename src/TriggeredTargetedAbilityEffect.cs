/*
 * Resolves a triggered secondary ability whose targets are either implied or picked by the acting
 * player. Activate validates the game, actor and secondary ability, pre-evaluates an optional
 * value into a new value store, and tries a default activation when the target is fixed or unique;
 * otherwise it pushes an ActivateTargetedAbilityPhaseState. ActivatePhaseState starts that state,
 * cancels it when nothing is targetable and reveals eligible hand cards. PresentTriggeredTargeting
 * then opens a battle-mat cursor or a card wheel over hand, graveyard or library. The choice
 * returns as a GamePerformer action, and ApplyAction validates it, triggers the ability and pops
 * the phase state.
 */
namespace BrisaTec.Ccg
{
    using System.Collections.Generic;
    using BrisaTec.Util;
    using UnityEngine;
    using XDebug = BrisaTec.XDebug;

    public class TriggeredTargetedAbilityEffect : CardEffect
    {
        /// <summary>
        /// Passed as the last argument to TargetingController.StartTargeting for battle-mat
        /// targeting; it carries the IID of the phase state that opened the targeting session.
        /// </summary>
        public class TargetingParams
        {
            public IID phaseStateIid;

            public TargetingParams()
            {
            }
        }

        /// <summary>
        /// Snapshot of one card taken right after the simulation reveals it: IID, reveal masks, a
        /// cloned ability set and the zone to show it in. Presentation closures run when their
        /// queued sequence plays, so they apply these captured values instead of reading SGame
        /// state that may have moved on by then.
        /// </summary>
        private class PresentationContext
        {
            public readonly IID Iid;
            public readonly uint Revealed;
            public readonly uint RevealedStealth;
            public readonly SAbilities Abilities;
            public readonly CardTracker.TrackedZone Zone;

            /// <summary>
            /// Zone defaults to NoChange, but every construction in this file passes
            /// TrackedZone.Hand.
            /// </summary>
            public PresentationContext(IID iid, uint revealed, uint revealedStealth, SAbilities abilities, CardTracker.TrackedZone zone = CardTracker.TrackedZone.NoChange)
            {
                Iid = iid;
                Revealed = revealed;
                RevealedStealth = revealedStealth;
                Abilities = abilities;
                Zone = zone;
            }
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                // This preset describes the effect itself; the targets the player actually picks
                // come from the secondary ability's own targetFlags.
                return TargetFlagPreset.AnyPlayer;
            }
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // Always the performing path; with perform false, InternalActivate returns Success
            // after all checks, without evaluating values, activating or pushing a phase state.
            return InternalActivate(ref context, ability, effectIndex, true/*perform*/);
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex,
                                                  bool perform)
        {
            // Checks run in a fixed order and each returns a distinct result type: no game or game
            // over gives GameOver, placement gives Fizzled, a missing player or actor gives Error,
            // and a destroyed creature gives Destroyed.
            if (context.sgame == null || context.sgame.IsGameOver)
            {
                return new ActivationResult(ActivationResultType.GameOver);
            }

            if (context.sgame.IsPlacement)
            {
                return new ActivationResult(ActivationResultType.Fizzled);
            }

            // A splayer is required to be the owner of the triggered ability.
            var actingSplayer = context.ActingPlayer;
            if (actingSplayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid acting splayer");
            }

            // A sactor is required since activating the secondary ability will wipe out SEffect if the actor of the secondary ability is the cleared
            // context actor.
            var sactor = context.sactor;
            if (sactor == null || !sactor.HasCard)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid actor");
            }

            // Only a creature actor can be rejected as destroyed; other actor types skip this
            // check.
            var screature = sactor as SCreature;
            if (screature != null && screature.Destroyed)
            {
                return new ActivationResult(ActivationResultType.Destroyed);
            }

            // get index of the triggered ability
            int triggeredAbilityIndex = getTriggeredAbilityIndex(sactor, ability, effectIndex);
            // A negative index covers both an unset secondary-ability GUID on the effect and a
            // GUID the actor's abilities do not hold.
            if (triggeredAbilityIndex < 0)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid triggered ability index");
            }

            // The index was found by searching this same actor and card data, so it refers to the
            // list returned here.
            var abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            var secondaryAbility = abilities[triggeredAbilityIndex];
            if (!XDebug.Verify(secondaryAbility != null))
            {
                return new ActivationResult(ActivationResultType.Error, "simulate TriggeredTargetedAbilityEffect: invalid triggered ability");
            }

            // The secondary ability's own activation condition, checked against the triggering
            // context; if it fails, the effect fizzles before anything is revealed, activated or
            // pushed.
            if (!CardAbilityData.EvaluateConditionEval(secondaryAbility.Data.activationConditionEval, ref context))
            {
                return new ActivationResult(ActivationResultType.Fizzled);
            }

            if (!perform)
            {
                return new ActivationResult(ActivationResultType.Success);
            }

            IEval<long> secondaryAbilityValueEval = null;
            // The value expression is looked up first in the ability data's effect Values at
            // effectIndex and, if that gives nothing, in the runtime ability.Values at the same
            // index. For example, a data effect with no Values array falls through to
            // ability.Values[effectIndex].
            AbilityValue[] clientAbilityValues = ability.Data.effects[effectIndex]?.Values;
            if (clientAbilityValues != null && effectIndex < clientAbilityValues.Length)
            {
                secondaryAbilityValueEval = clientAbilityValues[effectIndex].EvalLong;
            }

            if (secondaryAbilityValueEval == null)
            {
                secondaryAbilityValueEval = ability.Values[effectIndex].EvalLong;
            }

            IDictionary<string, object> secondaryAbilityValueStore = null;

            // When there is no value expression the store stays null, and both default activation
            // and the phase state then run without pre-evaluated values.
            if (secondaryAbilityValueEval != null)
            {
                // Need to clone the context to avoid AlreadyCleared on the stored context in this ability.
                secondaryAbilityValueStore = EvalValueStore.Create();
                var newContext = new SActivationContext(context, secondaryAbilityValueStore);
                // Evaluation writes into secondaryAbilityValueStore through the cloned context;
                // that store is later passed to GetTargets, to the ability trigger, and copied
                // into the phase state.
                secondaryAbilityValueEval.Evaluate(ref newContext);
            }

            // Default processing
            ActivationResult result;
            // A true return means the target was implied or unique, or there was none, and result
            // is final; false means the player must choose, so a targeting phase state follows.
            if (defaultActivateTriggeredTargetedAbility(ref context, secondaryAbilityValueStore, actingSplayer, sactor, triggeredAbilityIndex, out result))
            {
                return result;
            }

            // Continue with ungathered targets state. This will gather the targets when it enters next and skip over if there are no valid targets.
            var phaseState = new ActivateTargetedAbilityPhaseState(context.sgame.GenerateIID(), context.sgame, actingSplayer, context.sactor, abilities[triggeredAbilityIndex]);
            if (secondaryAbilityValueStore != null)
            {
                foreach (var kv in secondaryAbilityValueStore)
                {
                    // Values are copied key by key so later target filtering through
                    // phaseState.ValueStore sees the same evaluated values; IDictionary.Add
                    // requires each key to be absent from the new store.
                    phaseState.ValueStore.Add(kv.Key, kv.Value);
                }
            }
            context.sgame.PushPhaseState(phaseState);

            // Success here only means the phase state was queued; the secondary ability has not
            // resolved yet.
            return new ActivationResult(ActivationResultType.Success);
        }

        /// <summary>
        /// Get the index of the triggered ability expected to exist on the actor's card data's inherent abilities.
        /// </summary>
        /// <param name="sactor"></param>
        /// <param name="triggeringAbility"></param>
        /// <param name="effectIndex"></param>
        /// <returns></returns>
        private static int getTriggeredAbilityIndex(ISEntity sactor, SCardAbility triggeringAbility, int effectIndex)
        {
            // The triggering ability's effect names the secondary ability by GUID; an invalid GUID
            // fails the verify and returns -1 without searching.
            var cardAbilityGuid = triggeringAbility.Data.effects[effectIndex].secondaryAbility;
            if (!XDebug.Verify(cardAbilityGuid != GUID.Invalid))
            {
                return -1;
            }
            // Returns the index of the first ability on the actor's card data with that GUID;
            // InternalActivate treats any negative value as an error.
            return sactor.Abilities.GetFirstAbilityWithGuid(sactor.CardData, cardAbilityGuid);
        }

        /// <summary>
        /// Default activation of TriggeredTargetedAbility
        /// </summary>
        /// <param name="context"></param>
        /// <param name="valueStore"></param>
        /// <param name="actingSplayer"></param>
        /// <param name="sactor"></param>
        /// <param name="triggeredAbilityIndex"></param>
        /// <param name="result"></param>
        /// <returns>False if this is not a default activation.</returns>
        private bool defaultActivateTriggeredTargetedAbility(ref SActivationContext context, IDictionary<string, object> valueStore, SPlayer actingSplayer, ISEntity sactor, int triggeredAbilityIndex, out ActivationResult result)
        {
            // On a false return InternalActivate does not read result; it only reads result on
            // true.
            if (!XDebug.Verify(sactor.HasCard))
            {
                result = new ActivationResult(ActivationResultType.Error, "defaultActivateTriggeredTargetedAbility - actor missing card");
                return false;
            }

            var abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            var ability = abilities[triggeredAbilityIndex];
            var triggeredAbilityData = ability.Data;

            // Evaluate target as default.
            ISEntity defaultTarget = null;

            // No target flags means the ability needs no target, so it is activated at once
            // against NullSEntity unless it may be declined, in which case the player still gets a
            // prompt.
            if (triggeredAbilityData.targetFlags == TargetFlagPreset.None)
            {
                if (!triggeredAbilityData.CanDeclineActivation)
                {
                    defaultTarget = NullSEntity.Instance;
                }
            }
            else if (triggeredAbilityData.targetFlags.TargetsEffectController || triggeredAbilityData.targetFlags == (TargetFlagPreset.Owner | TargetFlag.Player)
                || (context.sgame.SinglularEnemy && triggeredAbilityData.targetFlags == (TargetFlagPreset.Friendly | TargetFlag.Player)))
            {
                if (!triggeredAbilityData.CanDeclineActivation)
                {
                    defaultTarget = actingSplayer;
                }
            }
            else if (triggeredAbilityData.targetFlags.TargetsOpposingPlayer || triggeredAbilityData.targetFlags == (TargetFlagPreset.Opponent | TargetFlag.Player)
                     || (context.sgame.SinglularEnemy && triggeredAbilityData.targetFlags == (TargetFlagPreset.Enemy | TargetFlag.Player)))
            {
                if (!triggeredAbilityData.CanDeclineActivation)
                {
                    defaultTarget = context.sgame.GetOppositePlayer(actingSplayer.Index);
                }
            }
            else if (triggeredAbilityData.targetFlags.TargetsActivator)
            {
                // An ability aimed at its own activator resolves to the actor unless it may be
                // declined.
                if (!triggeredAbilityData.CanDeclineActivation)
                {
                    defaultTarget = sactor;
                }
            }
            else
            {
                // Could be creature lanes or card.
                bool hasPossibleTargets = false;

                // Remaining flag sets are checked by enumerating the live target list. Enumeration
                // stops at the second target, so the cost does not grow with the number of
                // candidates.
                var targets = context.sgame.GetTargets(actingSplayer, sactor, abilities[triggeredAbilityIndex], triggeredAbilityIndex, valueStore);
                if (targets != null)
                {
                    foreach (var target in targets)
                    {
                        // Trace: zero targets leaves hasPossibleTargets false; one target leaves
                        // it as defaultTarget; a second target resets defaultTarget to null and
                        // breaks, with hasPossibleTargets still true, so the player must choose.
                        if (defaultTarget != null)
                        {
                            // More than one targetable until proven otherwise since enumerator might yield multiple others.
                            defaultTarget = null;
                            break;
                        }
                        defaultTarget = target;
                        hasPossibleTargets = true;
                    }
                }

                // If no targets, treat as fizzle;
                if (!hasPossibleTargets)
                {
                    // With nothing to target, the effect ends here with NoTargets and no phase
                    // state is pushed.
                    result = new ActivationResult(ActivationResultType.NoTargets);
                    return true;
                }

                // A unique target is still offered as a choice when the ability can be declined,
                // so the player can pass.
                if (defaultTarget != null && triggeredAbilityData.CanDeclineActivation)
                {
                    defaultTarget = null;
                }
            }

            // A non-null default means the ability resolves now against that one target, with no
            // player choice.
            if (defaultTarget != null)
            {
                // Activate ability with single valid target option.
                if (triggeredAbilityData.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
                {
                    // With hand-card flags, the single target must be an SCard; otherwise the
                    // verify fails and the hand reveal is skipped, but activation still goes
                    // ahead.
                    var targetHandCard = defaultTarget as SCard;
                    if (XDebug.Verify(targetHandCard != null))
                    {
                        int targetPlayerIndex = defaultTarget.GetPlayerIdx(context.sgame);
                        if (targetPlayerIndex >= 0)
                        {
                            var targetSplayer = context.sgame.GetPlayer(targetPlayerIndex);

                            // Must evaluate reveal condition while the hand card is visible since the criteria likely includes
                            // the player since trigger flags are forced to include the player.
                            var activationContext = new SActivationContext(context.sgame, actingSplayer, Trigger.TriggeredActivation, defaultTarget, valueStore);
                            // The target condition is checked with the target as the activation
                            // target; only a card that passes is revealed, face and stealth, to
                            // the acting player's team.
                            if (ability.IsTriggeredOnTarget(activationContext))
                            {
                                targetHandCard.RevealCardFaceAndStealthToTeam(context.sgame, actingSplayer.Index);
                                if (context.sgame.IsPresentation)
                                {
                                    using (var presentation = Presentation.Build(context.sgame, "TriggeredTargetedAbilityEffect.InternalActivate"))
                                    {
                                        // Captured before the closure so the presentation shows
                                        // the reveal state of this moment, not SGame values read
                                        // when the sequence finally plays.
                                        var iid = targetHandCard.Iid;
                                        var revealed = targetHandCard.revealed;
                                        var revealedStealth = targetHandCard.revealedStealth;
                                        // The sequence runs over HandAdjustTime on all channels of
                                        // the card; it re-lays out the card owner's hand and then
                                        // the target player's hand.
                                        presentation.Sequence(targetHandCard.Iid, PresentationChannel.All, 0.0f, GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime, () =>
                                        {
                                            var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(iid);
                                            if (card != null)
                                            {
                                                card.SetReveal(revealed, revealedStealth, true, null);
                                                card.Owner.Hand.AdjustCardPositions(false);
                                            }

                                            var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
                                            if (targetPlayer != null)
                                            {
                                                targetPlayer.Hand.AdjustCardPositions(false);
                                            }
                                        });
                                    }
                                }
                            }
                        }
                    }
                }

                // A null phase state is passed because this path never pushed one; isLocalUIAction
                // keeps its default of true.
                string errmsg = activateTriggeredTargetedAbility(
                    context.sgame, null, actingSplayer, sactor, abilities[triggeredAbilityIndex], triggeredAbilityIndex,
                    new[] { defaultTarget }, valueStore);

                // Hands the evaluated value store, which may be null, back to the caller's
                // context.
                context.ValueStore = valueStore;
                // Success when activation returned no error string, otherwise Error carrying that
                // message.
                result = new ActivationResult(errmsg == null ? ActivationResultType.Success : ActivationResultType.Error, errmsg);
                return true;
            }

            // No default target was found, so the caller must push a phase state; this Success
            // value is not used.
            result = new ActivationResult(ActivationResultType.Success);
            return false;
        }

        #region SGame Actions

        /// <summary>
        /// Shared by default activation and ApplyAction. It reveals card targets, plays the
        /// wind-up, kills a creature actor already at zero health, triggers the ability, plays the
        /// unwind and applies post-activation removal. It returns null on success or an error
        /// string; an error from TriggerAbility returns before the unwind presentation and any
        /// ability removal.
        /// </summary>
        private static string activateTriggeredTargetedAbility(
            SGame sgame,
            ActivateTargetedAbilityPhaseState phaseState,
            SPlayer actingSplayer,
            ISEntity sactor,
            SCardAbility ability,
            int abilityIndex,
            ISEntity[] stargets,
            IDictionary<string, object> valueStore,
            bool isLocalUIAction = true)
        {
            // Each SCard target is revealed face-only to the acting team and recorded with Hand as
            // its zone; targets that are not cards are left alone.
            var hiddenCards = new List<PresentationContext>();
            if (stargets != null)
            {
                foreach (var starget in stargets)
                {
                    var scard = starget as SCard;
                    if (scard != null)
                    {
                        scard.RevealCardFaceToTeam(sgame, actingSplayer.Index);
                        hiddenCards.Add(new PresentationContext(scard.Iid, scard.revealed, scard.revealedStealth, scard.Abilities.Clone(), CardTracker.TrackedZone.Hand));
                    }
                }
            }

            using (var presentation = Presentation.Build(sgame, "activateTriggeredTargetedAbilityCreature"))
            {
                if (presentation.IsActive)
                {
                    // The reveal is queued before the wind-up so revealed cards show their new
                    // state first.
                    PresentReveal(presentation, hiddenCards);

                    var player = GameController.GetPlayer(actingSplayer.Index);
                    if (XDebug.Verify(player != null /* only possible in heavily mocked tests */))
                    {
                        player.CancelDecisionTimer();
                    }
                }

                // Start ability
                beginActivateAbilityPresentation(phaseState, ability.Data, presentation, sactor, stargets, isLocalUIAction);

                // The target lane is set only for exactly one target: a single target passes its
                // Lane, while null, empty or multi-target arrays pass -1.
                var effectsContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, stargets, sactor.Lane, stargets != null && stargets.Length == 1 ? stargets[0].Lane : -1, valueStore);
                if (sactor.ActionTargetType == ActionTarget.Type.Creature)
                {
                    var screature = sactor as SCreature;
                    // A creature actor at zero or less health is killed before its ability
                    // triggers.
                    if (screature != null && screature.CurHealth <= 0)
                    {
                        // Process deferred death.
                        GameSimulator.KillCreature(sgame, screature, false);
                    }
                }

                SCardAbility.PostActivation postActivation;
                // TriggerAbility also reports through postActivation whether the ability should
                // now be removed or disabled.
                string errmsg = sactor.Abilities.TriggerAbility(sactor.CardData, effectsContext, abilityIndex, out postActivation);
                if (errmsg != null)
                {
                    return "invalid ActivateAbility action: " + errmsg;
                }

                // Complete ability
                endActivateAbilityPresentation(ability.Data, presentation, sactor, isLocalUIAction);

                // Disable is passed as a flag, so any other non-None value removes the ability.
                if (postActivation != SCardAbility.PostActivation.None)
                {
                    // The last argument is true only for Disable; every other non-None
                    // post-activation removes the ability outright.
                    errmsg = GameSimulator.RemoveAbility(ref effectsContext, ability.Data, ability.Source, postActivation == SCardAbility.PostActivation.Disable);
                    if (errmsg != null)
                    {
                        return errmsg;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Plays the creature actor's ability wind-up animation before the ability takes effect.
        /// </summary>
        /// <param name="phaseState"></param>
        /// <param name="abilityData"></param>
        /// <param name="presentation"></param>
        /// <param name="sactor"></param>
        /// <param name="targets"></param>
        /// <param name="isLocalUIAction"></param>
        private static void beginActivateAbilityPresentation(
            ActivateTargetedAbilityPhaseState phaseState,
            CardAbilityData abilityData,
            Presentation presentation,
            ISEntity sactor,
            IEnumerable<ISEntity> targets = null,
            bool isLocalUIAction = false)
        {
            // No presentation necessary for cards since they are not using the hand models for presentation.
            if (presentation.IsActive)
            {
                // Only a creature actor gets a wind-up. Its sequence lasts AttackWindUpTime plus
                // 0.5 on the position channel, and the presentation's current time is then moved
                // to that length so later entries start after the wind-up.
                switch (sactor.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        // The IID is captured instead of the entity; the closure resolves the
                        // scene Creature when it plays and does nothing if that creature is gone.
                        var actorIid = sactor.Iid;
                        var animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackWindUpTime + 0.5f;
                        presentation.Sequence(actorIid, PresentationChannel.Position, 0.0f, animLength, () =>
                        {
                            var creature = SceneSingleton<GameController>.Instance.GetObject<Creature>(actorIid);
                            if (creature != null)
                            {
                                creature.BeginActivateAbility(abilityData, targets, isLocalUIAction);
                            }
                        });
                        presentation.SetCurrentTime(animLength);
                        break;
                }
            }
        }

        /// <summary>
        /// Plays the end of the actor's ability activation and cleans up temporary graveyard cards.
        /// </summary>
        /// <param name="abilityData"></param>
        /// <param name="presentation"></param>
        /// <param name="sactor"></param>
        /// <param name="isLocalUIAction"></param>
        private static void endActivateAbilityPresentation(
            CardAbilityData abilityData,
            Presentation presentation,
            ISEntity sactor,
            bool isLocalUIAction)
        {
            // Plays the unwind and removes temporary graveyard cards, including copies made by
            // instantiateUntypedSource, once the queued sequence plays.
            if (presentation.IsActive)
            {
                switch (sactor.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        var creatureIid = sactor.Iid;
                        // The unwind is pushed back by 1.0 only when the ability draws a targeting
                        // line and the action came from local UI. For example, TargetingLine true
                        // with isLocalUIAction false gives 0.0.
                        var postAttackAnimLength = abilityData != null && abilityData.TargetingLine && isLocalUIAction ? 1.0f : 0.0f;
                        var animLength = GlobalSingleton<GameDatabase>.Instance.uiData.CombatAnimationBase.AttackUnwindTime;
                        // Cloned now, after the ability has triggered, so the closure copies the
                        // post-activation abilities onto the scene creature.
                        var abilitiesClone = sactor.Abilities.Clone();
                        presentation.Block(sactor.SCard.Iid, PresentationChannel.Property, 0.0f, 0.0f); // prevents red flash if targets incurs damage
                        presentation.Sequence(creatureIid, PresentationChannel.Position | PresentationChannel.Property, postAttackAnimLength, animLength, () =>
                        {
                            var creature = SceneSingleton<GameController>.Instance.GetObject<Creature>(creatureIid);
                            if (creature != null)
                            {
                                creature.EndActivateAbility(animLength);

                                creature.OverwriteAbilities(abilitiesClone);
                            }
                            SceneSingleton<GameController>.Instance.DestroyTempGraveyardCards();
                        });
                        break;

                    default:
                        var actorIid = sactor.Iid;
                        // Actors without a card skip the property block; every actor type still
                        // queues the temp graveyard clean-up.
                        if (sactor.HasCard)
                        {
                            presentation.Block(sactor.SCard.Iid, PresentationChannel.Property, 0.0f, 0.0f); // prevents red flash if targets incurs damage
                        }
                        presentation.Sequence(actorIid, PresentationChannel.Position, 0.0f, 0.0f, () =>
                        {
                            SceneSingleton<GameController>.Instance.DestroyTempGraveyardCards();
                        });
                        break;
                }
            }
        }
        #endregion

        #region Phase State related

        /// <summary>
        /// Start the PhaseState, cancel it if it has no valid targets.
        /// </summary>
        /// <param name="sgame"></param>
        /// <returns></returns>
        public static string ActivatePhaseState(SGame sgame)
        {
            // Runs only while the current phase is ActivateTargetedAbility with a pending
            // ActivateTargetedAbilityPhaseState on top; any mismatch returns an error string and
            // changes nothing.
            if (sgame.GamePhase != GamePhaseT.ActivateTargetedAbility)
            {
                return "Expected game phase to be ActivateTargetedAbility";
            }

            var phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
            if (phaseState == null)
            {
                return "Null ActivateTargetedAbilityPhaseState";
            }

            if (!phaseState.Pending)
            {
                return "Expected ActivateTargetedAbilityPhaseState to be pending";
            }

            var actingSplayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            // The player at the stored index must still carry the stored IID.
            if (actingSplayer == null || actingSplayer.Iid != phaseState.actingPlayerIID)
            {
                return "Unable to get acting player";
            }

            // A dead actor is rebuilt from the phase state, so the state can still run after its
            // source has left play.
            var sactor = getActor(sgame, phaseState);
            if (sactor == null)
            {
                return "Unable to get actor";
            }

            var triggeredAbility = phaseState.ability;
            // Cleared before the target check, so a second call on the same state returns the
            // not-pending error even if the state was cancelled.
            phaseState.Pending = false;

            // Check if the actor has any targets.
            if (!hasTargets(sgame, phaseState, actingSplayer, sactor, triggeredAbility))
            {
                // Nothing to target: the state is cancelled and the call still returns null, since
                // this counts as a normal outcome.
                phaseState.Cancel(sgame);
                return null;
            }

            List<PresentationContext> targetHandCards = null;

            // If acting player is target, the hand cards need to be revealed, at least face up, for these reasons:
            // 1. Be able to select hand card.
            // 2. Be able to reveal hand card during triggering (as triggered ability might use hand card reveal status as a target trigger condition);
            // 3. Be able to return the precise targeting light pulse since its not passed and must consider the possibility of simulating a remote targeting.
            if (triggeredAbility.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
            {
                // Resolves whose hand is searched from the relation flags; -1 means no single
                // player applies, and no cards are revealed.
                int targetPlayerIndex = getTargetPlayerIndex(sgame, actingSplayer.Index, triggeredAbility.Data.targetFlags);

                if (targetPlayerIndex >= 0)
                {
                    var targetSplayer = sgame.GetPlayer(targetPlayerIndex);

                    // Must evaluate reveal condition while the hand card is visible since the criteria likely includes the player
                    // since trigger flags are forced to include the player.
                    var activationContext = new SActivationContext(
                        sgame, sactor, Trigger.TriggeredActivation, NullSEntity.Instance, phaseState.ValueStore);
                    targetHandCards = new List<PresentationContext>();
                    foreach (var card in targetSplayer.hand)
                    {
                        activationContext.targets = new ACTargets(card);
                        if (triggeredAbility.IsTriggeredOnTarget(activationContext))
                        {
                            // Each card that passes is revealed face and stealth to the acting
                            // team and snapshotted for the presentation reveal.
                            card.RevealCardFaceAndStealthToTeam(sgame, actingSplayer.Index);
                            targetHandCards.Add(new PresentationContext(card.Iid, card.revealed, card.revealedStealth, card.Abilities.Clone(), CardTracker.TrackedZone.Hand));
                        }
                    }
                }
            }

            // Display delayed reveal of gamestate before displaying the gather targets state since it will clear the scene

            if (sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(sgame, "TriggeredTargetedAbilityEffect.InternalActivate"))
                {
                    // targetHandCards is null when the ability does not target hand cards;
                    // PresentReveal then queues nothing and only the phase state is presented.
                    PresentReveal(presentation, targetHandCards);

                    phaseState.Present(sgame, presentation, false);
                }
            }

            return null;
        }

        private static bool hasTargets(
            SGame sgame,
            ActivateTargetedAbilityPhaseState phasteState,
            SPlayer actingSplayer,
            ISEntity sactor,
            SCardAbility ability)
        {
            // Any single yielded target is enough; the foreach returns on its first item without
            // enumerating the rest. The ability index passed is always 0.
            var targetables = sgame.GetTargets(actingSplayer, sactor, ability, 0, phasteState.ValueStore);
            if (targetables != null)
            {
                foreach (var target in targetables)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reveals the target cards ahead of the presentation to avoid seeing permanence style evaluation highlighting that would occur when the targeted cards are re-revealed.
        /// It must be a targeting light GameState since this is presenting before the targeting state which will also depend on knowing the triggered target of the card.
        /// </summary>
        private static void PresentReveal(Presentation presentation, List<PresentationContext> contexts)
        {
            // Each card is blocked on all channels for HandAdjustTime, so no other entry animates
            // it while the reveal plays.
            if (presentation.IsActive && contexts != null && contexts.Count > 0)
            {
                var handAdjustTime = GlobalSingleton<GameDatabase>.Instance.uiData.HandAdjustTime;
                foreach (var context in contexts)
                {
                    presentation.Block(context.Iid, PresentationChannel.All, 0.0f, handAdjustTime);
                }

                // The sequence is not tied to an entity; when it plays it applies the snapshotted
                // abilities, reveal masks and zone to each scene card that still exists.
                presentation.Sequence(IID.Invalid, PresentationChannel.All, 0.0f, handAdjustTime, () =>
                {
                    // Collects player indices so each affected hand is re-laid out once at the
                    // end. For example, two revealed cards from the same player give one extra
                    // layout pass for that player.
                    var touchedPlayers = new HashSet<int>();
                    foreach (PresentationContext context in contexts)
                    {
                        var card = SceneSingleton<GameController>.Instance.TryGetObject<Card>(context.Iid);
                        if (card != null)
                        {
                            card.OverwriteAbilities(context.Abilities);
                            card.SetReveal(context.Revealed, context.RevealedStealth, true, null, context.Zone);
                            touchedPlayers.Add(card.PlayerIdx);
                            card?.Owner.Hand.AdjustCardPositions(false);
                        }
                    }

                    foreach (var playerIndex in touchedPlayers)
                    {
                        var player = GameController.GetPlayer(playerIndex);
                        if (player != null)
                        {
                            player.Hand.AdjustCardPositions(false);
                        }
                    }
                });
            }
        }
        #endregion

        #region Presentation
        /// <summary>
        /// Displays the triggered targeting state or auto-advance if no targets are available.
        /// </summary>
        public static void PresentTriggeredTargeting(SGame sgame, Presentation presentation, ActivateTargetedAbilityPhaseState phaseState, bool isReload = false)
        {
            // A phase state whose ability has no data is skipped without presenting anything.
            if (!XDebug.Verify(phaseState.ability.Data != null))
            {
                return;
            }

            // PRESENTATION must use a cloned context. phaseState is only used to transfer the state from SGame to presentation.
            var capturedPhaseState = phaseState.Clone(null) as ActivateTargetedAbilityPhaseState;
            if (!XDebug.Verify(capturedPhaseState != null))
            {
                return;
            }

            // Delay if it is the top level phase state.
            var delay = isReload ? 0.5f : phaseState.ability.Data.TriggeredTargetingDelay;
            var actingSplayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            // Card-targeting abilities also hold back the acting player's focus-card channel and
            // every SGame hand card's position from the delay until the card wheel has risen.
            if ((capturedPhaseState.ability.Data.targetFlags & TargetFlag.Card).HasAnyFlags())
            {
                delay = isReload ? 1.1f : phaseState.ability.Data.TriggeredTargetingDelay;
                var riseTime = SceneSingleton<GameController>.Instance.CardWheel.AnimateInTime;

                // Prevents players from accumulating focus cards ahead of schedule because of the triggered targeting delay
                presentation.Block(phaseState.actingPlayerIID, PresentationChannel.FocusCard, delay, riseTime);

                // Cards might re-position from being revealed, so prevent that until the player can act on it.
                foreach (var card in actingSplayer.hand)
                {
                    presentation.Block(card.iid, PresentationChannel.Position, delay, riseTime);
                }
            }

            // The actor is blocked on all channels until the targeting sequence starts.
            presentation.Block(capturedPhaseState.actorIID, PresentationChannel.All, 0.0f, delay);

            // Take second level presentation action
            presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, delay, 0.0f,
            () => {

                // The sequence plays later, so the game may have ended meanwhile; in that case no
                // targeting UI opens.
                if (SceneSingleton<GameController>.Instance.SGame.GamePhase == GamePhaseT.GameOver)
                {
                    return;
                }

                var actingPlayer = GameController.GetPlayer(capturedPhaseState.actingPlayerIndex);
                // If the actor has no scene object, for example after it was killed, a temporary
                // copy is built so the rest of the flow is the same.
                var actor = SceneSingleton<GameController>.Instance.TryGetObject<Entity>(capturedPhaseState.actorIID) as IEntity;
                if (actor == null)
                {
                    actor = instantiateUntypedSource(capturedPhaseState, actingPlayer);
                }

                if (!XDebug.Verify(actor != null))
                {
                    return;
                }

                // Get actual ability since it may have a different index in the presentation actor's card.
                var abilityIndex = actor.Abilities.GetFirstAbilityWithGuid(actor.CardData, capturedPhaseState.ability.Data.guid);
                if (!XDebug.Verify(abilityIndex >= 0))
                {
                    return;
                }

                // Zones are tried in a fixed order: hand, graveyard, library, then battle mat. A
                // flag set that includes both hand and graveyard cards opens the hand wheel.
                if (capturedPhaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInHand))
                {
                    beginActivateAbilityTargetingCardInHand(capturedPhaseState,
                            actingPlayer, actor, abilityIndex);
                }
                else if (capturedPhaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
                {
                    beginActivateAbilityTargetingCardInGraveyard(capturedPhaseState,
                            actingPlayer, actor, abilityIndex);
                }
                else if (capturedPhaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInLibrary))
                {
                    beginActivateAbilityTargetingCardInLibrary(capturedPhaseState,
                            actingPlayer, actor, abilityIndex);
                }
                else
                {
                    beginActivateAbilityTargetingBattleMat(capturedPhaseState,
                        actingPlayer, actor, abilityIndex);
                }

                // Out of turn player needs a turn timer, but in turn player has already received the turn timer.
                if (!actingPlayer.IsCurrentTurn && SceneSingleton<GameController>.Instance.IsTurnTimerActive())
                {
                    actingPlayer.SetDecisionTimer((float)GlobalSingleton<ClientController>.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                }

                XDebug.Log($"Present sequence {phaseState} complete.");
            });

            XDebug.Log($"Sequenced presenting {phaseState}");
        }

        // Used when SGame state is cleared by a card attack action and its killed. Creating a card copy
        // without any animation makes the flow for buiding the phase state present the same for both cases.
        private static Card instantiateUntypedSource(ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer)
        {
            // Returns null when the phase state's card GUID has no card data; the presentation
            // closure then fails its actor verify and stops.
            var cardData = MTSingleton<CardDatabase>.Instance.GetCardData(phaseState.cardGuid);
            if (!XDebug.Verify(cardData != null))
            {
                return null;
            }

            var actor = Card.Instantiate(cardData);
            // The reveal value from SPlayer.Reveal for the acting player index is used for both
            // the face and stealth reveal arguments of Init.
            var revealed = SPlayer.Reveal(0, actingPlayer.Index, true);
            actor.Init(phaseState.actorIID, cardData, phaseState.burnState, actingPlayer.Index, CardFlags.None,
                revealed, revealed, false, false);
            // Added to the graveyard as a temporary card, which DestroyTempGraveyardCards removes
            // in the unwind presentation.
            actingPlayer.Graveyard.AddTempCard(actor);
            var secondaryContext = new AddOrRemoveAbilityContext();
            // The phase state's ability is added to the copy so the GUID lookup in
            // PresentTriggeredTargeting can find it.
            actor.AddAbility(phaseState.ability, ref secondaryContext);
            return actor;
        }

        /// <summary>
        /// Activate targeting cursor for targeting a battlemat card or creature target.
        /// Battlemat targeting a battlemat card can be remoted from the viewing card to the respective
        /// targetable placeholder card in the graveyard.
        /// </summary>
        /// <param name="phaseState"></param>
        /// <param name="actingPlayer"></param>
        /// <param name="actor"></param>
        /// <param name="abilityIndex"></param>
        private static void beginActivateAbilityTargetingBattleMat(
            ActivateTargetedAbilityPhaseState phaseState,
            Player actingPlayer,
            IEntity actor,
            int abilityIndex)
        {
            // Battle-mat targeting opens only for a player whose UI is visible and only while
            // GameRecorder is live; otherwise no cursor or prompt appears.
            if (!actingPlayer.IsUiVisible || !GameRecorder.IsLive)
            {
                return;
            }

            // The marquee ID is kept for the end callback so it can cancel this prompt; it is -1
            // when the ability has no wheel title.
            int marqueeId = showMarqueePrompt(phaseState);

            // Target battlemat
            ModalStates.Instance.Set(ModalState.TriggeredActivateTargeting, null);

            // Card target is removed from hand because its location will be displayed by the targeting arrow.
            actingPlayer.Hand.CancelDragCard();
            actingPlayer.Hand.UpdateCastableHighlights();

            // Tell actor to start targeting as well.
            switch (actor.ActionTargetType)
            {
                case ActionTarget.Type.Card:
                    if (XDebug.Verify(actor as Card != null))
                    {
                        // Card actor is already targeting.
                    }
                    break;
                case ActionTarget.Type.Creature:
                    var creature = actor as Creature;
                    if (XDebug.Verify(creature != null))
                    {
                        // Only a creature actor is told to start targeting; card actors and other
                        // types need nothing more.
                        creature.BeginActivateAbilityTargeting();
                    }
                    break;
                default:
                    // No-op presently.
                    break;
            }

            // A declinable ability lets the player pass and uses the cancellable targeting style.
            // Otherwise a target is required.
            TargetingStyle targetingStyle = phaseState.ability.Data.CanDeclineActivation ? TargetingStyle.ActivateTargetedAbilityCancellable : TargetingStyle.ActivateTargetedAbility;
            var canPassActivation = phaseState.ability.Data.CanDeclineActivation;

            // The filter callback decides, entity by entity, which targets the cursor accepts; the
            // end callback closes the prompt, sends the action when the choice is local, and ends
            // actor targeting.
            SceneSingleton<TargetingController>.Instance.StartTargeting(
                    phaseState.actingPlayerIndex,
                    actor,
                    targetingStyle,
                    canPassActivation,
                    (IEntity entity) => { return activeAbilityFiltering(phaseState, actor, entity); },
                    (TargetingController.TargetingEndParams args) => {
                        // Targeting complete action
                        onEndActivateAbilityTargetingBattleMat(phaseState, actor, args.target, abilityIndex, marqueeId, args.isLocalUIAction);
                    },
                    targetSelectedPostAction: null,
                    targetCancelledPostAction: null,
                    new TargetingParams() { phaseStateIid = phaseState.Iid });
        }

        private static int showMarqueePrompt(ActivateTargetedAbilityPhaseState phaseState)
        {
            // Display battlemat targeting marquee prompt
            int marqueeId = -1;
            // No prompt is shown for an ability without WheelTitle, and -1 is returned.
            if (phaseState.ability.Data.WheelTitle != null)
            {
                string cardName = Localization.Get(MTSingleton<CardDatabase>.Instance.GetCardData(phaseState.cardGuid).name);
                string abilityName = Localization.TryGet(phaseState.ability.Data.name);
                // WheelTitle is a format string filled with the localized card name and the
                // localized ability name.
                string activateDescription = Localization.GetFormatted(phaseState.ability.Data.WheelTitle, cardName, abilityName);
                // Shown with infinite duration, so the prompt stays until
                // onEndActivateAbilityTargetingBattleMat cancels it by ID.
                marqueeId = SceneSingleton<GameController>.Instance.Marquee.Display(
                    activateDescription,
                    TextAnchor.MiddleCenter,
                    GlobalSingleton<GameDatabase>.Instance.uiData.MarqueeHintColor,
                    float.PositiveInfinity);
            }

            return marqueeId;
        }

        private static bool activeAbilityFiltering(ActivateTargetedAbilityPhaseState phaseState, IEntity actor, IEntity target)
        {
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            // Sets the SGame acting player as a side effect, before building the context, so the
            // condition is evaluated from the phase state player's side.
            sgame.ActingPlayer = phaseState.actingPlayerIndex;
            var sactor = sgame.GetEntity(actor.Iid);
            if (sactor == null)
            {
                // When the actor's IID has no SGame entity, the acting player stands in as the
                // condition's actor.
                sactor = sgame.GetPlayer(phaseState.actingPlayerIndex);
            }

            var starget = sgame.GetEntity(target.Iid);
            if (starget == null)
            {
                // A target with no SGame entity is tested as NullSEntity instead of being rejected
                // outright.
                starget = NullSEntity.Instance;
            }

            var activationContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, starget, phaseState.ValueStore);
            // The cursor accepts an entity only if the ability's target trigger condition holds
            // for it with the phase state's value store.
            return phaseState.ability.IsTriggeredOnTarget(activationContext);
        }

        private static void onEndActivateAbilityTargetingBattleMat(
            ActivateTargetedAbilityPhaseState phaseState,
            IEntity actor,
            IEntity target,
            int abilityIndex,
            int marqueeId,
            bool isLocalUIAction)
        {
            ModalStates.Instance.Clear(ModalState.TriggeredActivateTargeting);

            SceneSingleton<GameController>.Instance.Marquee.TryCancel(ref marqueeId);

            var actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);

            // Only the local chooser sends the action; the shared clean-up below runs in either
            // case.
            if (isLocalUIAction)
            {
                performActivateAbility(phaseState, actor, target, abilityIndex);
            }

            endTargeting(actor);
        }

        /// <summary>
        /// Undoes actor-side targeting for card or creature actors; other actor types are left
        /// alone.
        /// </summary>
        private static void endTargeting(IEntity actor)
        {
            // Cancel targeting actor
            switch (actor.ActionTargetType)
            {
                case ActionTarget.Type.Card:
                    var card = actor as Card;
                    // A card actor is destroyed only when GameController no longer lists it under
                    // its IID, as with a temporary copy; a registered card is left in place.
                    if (card != null && SceneSingleton<GameController>.Instance.TryGetObject<Card>(card.Iid) == null)
                    {
                        UnityEngine.Object.Destroy(card.gameObject);
                    }
                    break;
                case ActionTarget.Type.Creature:
                    var creature = actor as Creature;
                    if (creature != null)
                    {
                        creature.CancelActivateAbilityTargeting(false);
                    }
                    else
                    {
                        // With no scene Creature to cancel, the modal state is cleared and
                        // castable highlights are refreshed for every player instead.
                        ModalStates.Instance.Clear(ModalState.CreatureActivateAbilityTargeting);
                        foreach (var player in SceneSingleton<GameController>.Instance.Players)
                        {
                            player.Hand.UpdateCastableHighlights();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Get the actor entity of the SGame or a synthetic one from the PhaseState if its dead etc.
        /// </summary>
        /// <param name="sgame"></param>
        /// <param name="phaseState"></param>
        /// <returns></returns>
        private static ISEntity getActor(SGame sgame, ActivateTargetedAbilityPhaseState phaseState)
        {
            // Returns the live SGame entity when it exists; otherwise it returns a source rebuilt
            // from the phase state.
            var actor = sgame.GetEntity(phaseState.actorIID);
            if (actor == null)
            {
                // Obtain actor from phase state for triggered abilities that were killed
                actor = phaseState.BuildUntypedSource();
            }
            return actor;
        }

        /// <summary>
        /// Gets the target player's index.
        /// </summary>
        /// <param name="sgame"></param>
        /// <param name="phaseState"></param>
        /// <returns></returns>
        private static int getTargetPlayerIndex(SGame sgame, ActivateTargetedAbilityPhaseState phaseState)
        {
            var triggeredAbilityData = phaseState.ability.Data;
            // Missing ability data fails the verify and yields -1, which callers treat as having
            // no target player.
            if (!XDebug.Verify(triggeredAbilityData != null))
            {
                return -1;
            }

            return getTargetPlayerIndex(sgame, phaseState.actingPlayerIndex, triggeredAbilityData.targetFlags);
        }

        /// <summary>
        /// Gets the target player's index.
        /// </summary>
        /// <param name="sgame"></param>
        /// <param name="actingPlayerIndex"></param>
        /// <param name="triggeredAbilityTargetFlags"></param>
        /// <returns></returns>
        private static int getTargetPlayerIndex(SGame sgame, int actingPlayerIndex, TargetFlagSet triggeredAbilityTargetFlags)
        {
            // Only relation bits are compared. Controller and owner map to the acting player, and
            // opposing and opponent map to the opposite player. In four-player games, Ally maps to
            // the acting player's ally and OpponentAlly to the opposite player's ally; in
            // two-player games those relations give -1.
            var relationflags = triggeredAbilityTargetFlags & TargetFlagPreset.AnyRelation;
            if (triggeredAbilityTargetFlags.TargetsEffectController || relationflags == TargetFlagPreset.Owner)
            {
                return actingPlayerIndex;
            }
            else if (triggeredAbilityTargetFlags.TargetsOpposingPlayer || relationflags == TargetFlagPreset.Opponent)
            {
                return sgame.GetOppositePlayerIndex(actingPlayerIndex);
            }
            else if (sgame.IsFourPlayer)
            {
                if (relationflags == TargetFlagPreset.Ally)
                {
                    return sgame.GetAlliedPlayerIndex(actingPlayerIndex);
                }
                else if (relationflags == TargetFlagPreset.OpponentAlly)
                {
                    return sgame.GetAlliedPlayerIndex(sgame.GetOppositePlayerIndex(actingPlayerIndex));
                }
            }

            return -1;
        }

        /// <summary>
        /// Counts come from the ability triggered on the actor, with the target player as the
        /// context target. A missing actor or a negative player index returns false with both
        /// counts zero.
        /// </summary>
        public static bool GetTargetCounts(SGame sgame, ActivateTargetedAbilityPhaseState phaseState, int targetPlayerIndex, out int minCount, out int maxCount)
        {
            var sactor = getActor(sgame, phaseState);
            if (XDebug.Verify(sactor != null && targetPlayerIndex >= 0))
            {
                // triggered ability always uses player as target controller as there is no ACTargets member for it (player is not an ACTarget as of yet).
                var sPlayerTarget = sgame.GetPlayer(targetPlayerIndex);
                SAbilities.GetTargetCounts(sgame, sactor, Trigger.TriggeredActivation, sPlayerTarget, out minCount, out maxCount);
                return true;
            }

            minCount = 0;
            maxCount = 0;
            return false;
        }

        /// <summary>
        /// Filter eligible target cards per card data side information.
        /// </summary>
        /// <param name="phaseState"></param>
        /// <param name="cards"></param>
        private static List<Card> getCardTargets(ActivateTargetedAbilityPhaseState phaseState, IEnumerable<Card> cards)
        {
            // Enumerating cards here is what runs the lazy filterCardCandidates loop, so its
            // checks happen at this point and not when the enumerable was created.
            var sgame = SceneSingleton<GameController>.Instance.SGame;
            var sactor = getActor(sgame, phaseState);
            if (!XDebug.Verify(sactor != null))
            {
                return null;
            }

            var eligibleTargets = new List<Card>();
            foreach (var card in cards)
            {
                var starget = sgame.GetEntity(card.Iid);
                var conditionContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, starget, phaseState.ValueStore);
                // The same target condition is checked again. Each passing card is made active,
                // without a highlight, and added to the list the wheel shows.
                if (phaseState.ability.IsTriggeredOnTarget(conditionContext))
                {
                    // Display without card highlight since it was gated via conditions.
                    card.SetActive(true);

                    // Candidate card
                    eligibleTargets.Add(card);
                }
            }
            return eligibleTargets;
        }

        /// <summary>
        /// Show card wheel targeting cards in a container.
        /// </summary>
        /// <param name="phaseState"></param>
        /// <param name="actingPlayer"></param>
        /// <param name="actor"></param>
        /// <param name="abilityIndex"></param>
        /// <param name="targetPlayer"></param>
        /// <param name="cardWheelType"></param>
        /// <param name="source"></param>
        /// <param name="candidates"></param>
        /// <param name="returnState"></param>
        private static void beginActivateAbilityTargetingCardWheel(ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer, IEntity actor, int abilityIndex,
                Player targetPlayer, CardWheelType cardWheelType, ICardContainer source, IEnumerable<Card> candidates, CardState returnState)
        {
            // Each early return leaves no wheel open: UI disabled, game over, failed target
            // counts, no eligible cards or no wheel.
            if (!actingPlayer.IsUiEnabled)
            {
                return;
            }

            var sgame = SceneSingleton<GameController>.Instance.SGame;
            if (sgame.IsGameOver)
            {
                return;
            }

            int minCount, maxCount;
            if (!XDebug.Verify(GetTargetCounts(sgame, phaseState, targetPlayer.Index, out minCount, out maxCount)))
            {
                return;
            }

            var eligibleTargets = getCardTargets(phaseState, candidates);

            if (!XDebug.Verify(eligibleTargets != null && eligibleTargets.Count > 0))
            {
                return;
            }

            var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
            if (!XDebug.Verify(cardWheel != null))
            {
                return;
            }

            // Open the card wheel with targeting markers
            ModalStates.Instance.Set(ModalState.TriggeredActivateTargeting, null);
            // Any open wheel is cancelled and its values cleared before this wheel's settings are
            // applied.
            cardWheel.Cancel();
            cardWheel.ClearValues();

            cardWheel.ControlFlags = CardWheelControlFlags.Ok;

            // A declinable ability adds a custom NONE button; closing with it gives a flag other
            // than Ok, which onCardsSelected handles as no selection.
            if (phaseState.ability.Data.CanDeclineActivation)
            {
                cardWheel.ControlFlags |= CardWheelControlFlags.Custom0;
                cardWheel.Custom0Button.Text = Localization.Get("NONE");
            }

            cardWheel.OverlayClickCancels = false;
            // Exactly one required pick uses Single mode; any other range uses Toggle. For
            // example, min 0 and max 2 gives Toggle with TargetsMax 2.
            cardWheel.TargetingMode = minCount == 1 && maxCount == 1 ? TargetingMode.Single : TargetingMode.Toggle;
            cardWheel.TargetsMax = maxCount;
            cardWheel.ControllingPlayer = actingPlayer;

            var title = phaseState.ability.Data.WheelTitle;
            cardWheel.SetInstructions(title, phaseState.ability.CardGuid, minCount, maxCount);

            // The validator drives whether Ok is enabled from the selected count, and CanTarget
            // returns a localized refusal once no more cards can be added.
            var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
            cardWheel.IsOkayValid = () => validator.IsValid;
            validator.IsValidChanged += (sender, args) => cardWheel.OnOkayValidatorChanged();

            cardWheel.CanTarget = (card) => {
                if (!validator.CanAdd)
                {
                    return Localization.Get("MaxCardsSelected");
                }

                return null;   
            };

            // Two close handlers are attached: the first resolves the selection, and the second
            // disposes the validator.
            cardWheel.OnClose += (sender, args) => onCardsSelected(cardWheel, phaseState, actingPlayer, actor, abilityIndex, minCount, maxCount, returnState, args);
            cardWheel.OnClose += (sender, args) => { validator.Dispose(); };

            if (cardWheelType == CardWheelType.GraveyardTargeting)
            {
                cardWheel.SetLeftRightLabels(Localization.Get("GraveyardTop"), null);
            }
            else if (cardWheelType == CardWheelType.LibraryTargeting)
            {
                cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));
            }

            // Show the card wheel and "targeting" state
            cardWheel.Show(cardWheelType, source, eligibleTargets);
        }

        #region MultiCard hand targeting

        private static void beginActivateAbilityTargetingCardInHand(ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer, IEntity actor, int abilityIndex)
        {
            // The scene player must be the phase state's acting player by IID; otherwise the wheel
            // is not opened.
            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID))
            {
                return;
            }

            var targetPlayerIndex = getTargetPlayerIndex(SceneSingleton<GameController>.Instance.SGame, phaseState);
            if (!XDebug.Verify(targetPlayerIndex >= 0))
            {
                return;
            }

            var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
            // Candidates are filtered lazily; the filter runs only when the wheel setup enumerates
            // them in getCardTargets.
            var eligibleTargets = filterCardCandidates(phaseState, targetPlayer.Hand.Cards);

            beginActivateAbilityTargetingCardWheel(phaseState, actingPlayer, actor, abilityIndex,
                    targetPlayer, CardWheelType.HandTargeting, targetPlayer.Hand, eligibleTargets, CardState.IdleInHand);
        }
        #endregion

        #region MultiCard graveyard targeting

        private static void beginActivateAbilityTargetingCardInGraveyard(ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer, IEntity actor, int abilityIndex)
        {
            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID))
            {
                return;
            }

            var targetPlayerIndex = getTargetPlayerIndex(SceneSingleton<GameController>.Instance.SGame, phaseState);
            if (!XDebug.Verify(targetPlayerIndex >= 0))
            {
                return;
            }

            var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
            // Graveyard targets come from the target player's graveyard; the wheel shows them with
            // a GraveyardTop label on the left.
            var eligibleTargets = filterCardCandidates(phaseState, targetPlayer.Graveyard.Cards);

            beginActivateAbilityTargetingCardWheel(phaseState, actingPlayer, actor, abilityIndex,
                    targetPlayer, CardWheelType.GraveyardTargeting, targetPlayer.Graveyard, eligibleTargets, CardState.IdleInGraveyard);
        }

        /// <summary>
        /// Iterator method: nothing here runs, including the ActingPlayer assignment, until the
        /// result is enumerated.
        /// </summary>
        private static IEnumerable<Card> filterCardCandidates(ActivateTargetedAbilityPhaseState phaseState, IEnumerable<Card> candidates)
        {
            var sgame = SceneSingleton<GameController>.Instance.SGame;

            sgame.ActingPlayer = phaseState.actingPlayerIndex;
            var sactor = getActor(sgame, phaseState);

            foreach (var card in candidates)
            {
                var starget = sgame.GetEntity(card.Iid);
                var activeAbilityConditionContext = new SActivationContext(sgame, sactor, Trigger.TriggeredActivation, starget, phaseState.ValueStore);

                // A card whose IID has no SGame entity is still tested, with a null target in the
                // context.
                if (phaseState.ability.IsTriggeredOnTarget(activeAbilityConditionContext))
                {
                    yield return card;
                }

                // otherwise, skip the card
            }
        }
        #endregion

        #region MultiCard library targeting
        /// <summary>
        /// Library cards have no scene objects, so each qualifying SGame library card is drawn into
        /// a scene card and mapped to a library ActionTarget built from its IID, owner and GUID.
        /// </summary>
        private static void beginActivateAbilityTargetingCardInLibrary(ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer, IEntity actor, int abilityIndex)
        {
            if (!XDebug.Verify(actingPlayer != null && actingPlayer.Iid == phaseState.actingPlayerIID))
            {
                return;
            }

            var targetPlayerIndex = getTargetPlayerIndex(SceneSingleton<GameController>.Instance.SGame, phaseState);
            if (!XDebug.Verify(targetPlayerIndex >= 0))
            {
                return;
            }

            var targetPlayer = GameController.GetPlayer(targetPlayerIndex);
            var splayer = SceneSingleton<GameController>.Instance.SGame.GetPlayer(targetPlayerIndex);
            // Looked up from the presentation actor's IID; the library condition context below
            // uses this entity as its actor.
            var sactor = SceneSingleton<GameController>.Instance.SGame.GetEntity(actor.Iid);

            // Cannot use the library card iid and revealed as targeted card matching criteria between the target player's library cards and the action target list.
            // Clone library cards for targeting.
            var eligibleTargets = new List<Card>();
            var cardToLibCardActionTarget = new Dictionary<Card, ActionTarget>();
            
            // Display each library card with options. Need to clone SLibCard ability since the cloned card
            // that will replace the target player's SLibCard cards will be different.
            for (int i = 0; i < splayer.library.Count; ++i)
            {
                var slibCard = splayer.library[i];
                var slibCardEntity = splayer.library.GetLibCardEntity(i);
                // Library eligibility uses triggerConditionEval under Trigger.Activate with no
                // value store, unlike the other zones, which call IsTriggeredOnTarget with the
                // phase state's value store.
                var libCardTriggerCondContext = new SActivationContext(
                    SceneSingleton<GameController>.Instance.SGame, sactor, Trigger.Activate, slibCardEntity, null);

                // A card must have a valid IID, have a type the flags can target in the library
                // zone, and pass the trigger condition.
                if (slibCard.iid != IID.Invalid &&
                    phaseState.ability.Data.targetFlags.CanTargetType(TargetZone.Library, slibCard.Data.ActionTargetType) && 
                    CardAbilityData.EvaluateConditionEval(phaseState.ability.Data.triggerConditionEval, ref libCardTriggerCondContext))
                {
                    // Each drawn card keeps its existing reveal state plus a reveal for the acting
                    // player, used for both face and stealth.
                    var revealed = SPlayer.Reveal(slibCard.revealed, actingPlayer.Index, true);
                    var libCard = targetPlayer.Library.DrawCard(slibCard.iid, slibCard.Guid, slibCard.BurnState,
                                    revealed, revealed, slibCard.Flags);
                    if (XDebug.Verify(libCard != null))
                    {
                        eligibleTargets.Add(libCard);
                        // The drawn card gets a clone of the SGame library card's abilities, so it
                        // shows the same ability state.
                        libCard.OverwriteAbilities(slibCardEntity.Abilities.Clone());

                        cardToLibCardActionTarget.Add(libCard, ActionTarget.BuildLibraryCard(slibCard.iid, targetPlayer.Index, slibCard.Guid));
                    }
                }
            }

            // When nothing qualifies, the method returns before any mapping is stored.
            if (!XDebug.Verify(eligibleTargets.Count > 0))
            {
                return;
            }

            // The drawn cards are kept on the target player, so every path that opens no wheel
            // returns them to the library.
            targetPlayer.LibraryCardTargets = cardToLibCardActionTarget;

            // Open  card wheel since there is something to display
            if (actingPlayer.IsUiVisible)
            {
                int minCount, maxCount;
                if (!XDebug.Verify(GetTargetCounts(SceneSingleton<GameController>.Instance.SGame, phaseState, targetPlayerIndex, out minCount, out maxCount)))
                {
                    // A failed count or missing wheel returns the drawn cards to the library
                    // before giving up.
                    tryCleanupLibraryCardTargets(targetPlayer);
                    return;
                }

                var cardWheel = SceneSingleton<GameController>.Instance.CardWheel;
                if (!XDebug.Verify(cardWheel != null))
                {
                    tryCleanupLibraryCardTargets(targetPlayer);
                    return;
                }
                
                ModalStates.Instance.Set(ModalState.TriggeredActivateTargeting, null);
                cardWheel.Cancel();
                cardWheel.ClearValues();

                cardWheel.ControlFlags = CardWheelControlFlags.Ok;

                if (phaseState.ability.Data.CanDeclineActivation)
                {
                    cardWheel.ControlFlags |= CardWheelControlFlags.Custom0;
                    cardWheel.Custom0Button.Text = Localization.Get("NONE");
                }

                cardWheel.OverlayClickCancels = false;
                // Same mode rule as the other wheels: exactly one pick gives Single, anything else
                // gives Toggle.
                cardWheel.TargetingMode = minCount == 1 && maxCount == 1 ? TargetingMode.Single : TargetingMode.Toggle;
                cardWheel.TargetsMax = maxCount;
                cardWheel.ControllingPlayer = actingPlayer;

                var title = phaseState.ability.Data.WheelTitle;
                cardWheel.SetInstructions(title, phaseState.ability.CardGuid, minCount, maxCount);

                var validator = new SelectionCountValidator(cardWheel, minCount, maxCount);
                cardWheel.IsOkayValid = () => validator.IsValid;
                validator.IsValidChanged += (sender, args) => cardWheel.OnOkayValidatorChanged();

                cardWheel.CanTarget = (card) => {
                    if (!validator.CanAdd)
                    {
                        return Localization.Get("MaxCardsSelected");
                    }

                    return null;
                };

                // The mapping goes into the close handler so selected scene cards can be turned
                // back into library ActionTargets.
                cardWheel.OnClose += (_sender, args) => onLibraryCardsSelected(cardWheel, phaseState, actingPlayer, actor, abilityIndex, targetPlayer, minCount, maxCount, cardToLibCardActionTarget, args);
                cardWheel.OnClose += (_sender, args) => { validator.Dispose(); };
                cardWheel.SetLeftRightLabels(null, Localization.Get("LibraryTop"));

                // Show the card wheel and "targeting" state
                cardWheel.Show(CardWheelType.LibraryTargeting, targetPlayer.Library, eligibleTargets);
            }
            else
            {
                // A player without visible UI never sees the wheel, so the drawn cards go straight
                // back.
                tryCleanupLibraryCardTargets(targetPlayer);
            }
        }

        #endregion

        private static void onCardsSelected(CardWheel cardWheel, ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer, IEntity actor, int abilityIndex,
            int minCount, int maxCount, CardState returnState, CardWheel.SelectionEventArgs args)
        {
            // Released cards
            var releasedCards = new List<Card>();

            // A hard close releases every card, cancels the decision timer and sends no activation
            // action.
            if ((args.SelectionControlFlags & CardWheelControlFlags.HardClose) != 0)
            {
                // Unselected cards need to be returned
                releasedCards.AddRange(cardWheel.Cards);

                // Clear card wheel
                actingPlayer.CancelDecisionTimer();
                cardWheel.RemoveAll(returnState, true);
            }
            else
            {
                // CardWheel is removed before we evaluate and apply the effects of selection.
                var selectedTargets = new List<Card>();

                // Only an exact Ok flag counts as a selection. Any other close, such as the NONE
                // button, releases every card and sends an activation with an empty target array,
                // which ApplyAction accepts only for a declinable ability.
                if (args.SelectionControlFlags == CardWheelControlFlags.Ok)
                {
                    selectedTargets.AddRange(cardWheel.SelectedCards);
                    foreach (Card card in cardWheel.Cards)
                    {
                        if (!cardWheel.IsSelected(card))
                        {
                            releasedCards.Add(card);
                        }
                    }
                }
                else
                {
                    releasedCards.AddRange(cardWheel.Cards);
                }

                // Clear card wheel
                cardWheel.RemoveAll(returnState, false);

                // Activate the targeted ability in acting player's context
                performActivateAbilityMulti(phaseState, actor, selectedTargets.ToActionTargetArray(), abilityIndex);
            }

            // Restore graveyard ordering since it must remain unchanged for targeting graveyard cards.
            if (phaseState.ability.Data.targetFlags.HasAnyFlags(TargetFlagPreset.CardsInGraveyard))
            {
                foreach (Card card in releasedCards)
                {
                    if (actingPlayer.Graveyard.Contains(card))
                    {
                        actingPlayer.Graveyard.Add(card, -1.0f);
                    }
                }
            }

            ModalStates.Instance.Clear(ModalState.TriggeredActivateTargeting);
            endTargeting(actor);
        }

        private static void onLibraryCardsSelected(CardWheel cardWheel, ActivateTargetedAbilityPhaseState phaseState, Player actingPlayer, IEntity actor, int abilityIndex,
             Player targetPlayer, int minCount, int maxCount, Dictionary<Card, ActionTarget> cardToActionTarget, CardWheel.SelectionEventArgs args)
        {
            // The mapping is stored on the target player again before the selection is read.
            ModalStates.Instance.Clear(ModalState.TriggeredActivateTargeting);
            targetPlayer.LibraryCardTargets = cardToActionTarget;

            if (args.SelectionControlFlags == CardWheelControlFlags.Ok)
            {
                var actionTargetList = new List<ActionTarget>();
                foreach (Card card in cardWheel.SelectedCards)
                {
                    // Each selected card is expected to still be held by this wheel.
                    XDebug.Verify(card.VisualContainer == cardWheel);

                    ActionTarget actionTarget;
                    if (XDebug.Verify(cardToActionTarget.TryGetValue(card, out actionTarget)))
                    {
                        actionTargetList.Add(actionTarget);

                        // Selected cards are detached from the wheel after their targets are
                        // collected; the clean-up below still returns every drawn card to the
                        // library.
                        card.SetVisualContainer(null);
                    }
                    else
                    {
                        // A selected card with no mapped target cancels the whole choice; no
                        // action is sent.
                        cancelLibraryTargeting(actor, targetPlayer);
                        return;
                    }
                }

                performActivateAbilityMulti(phaseState, actor, actionTargetList.ToArray(), abilityIndex);

                tryCleanupLibraryCardTargets(targetPlayer);
                endTargeting(actor);
            }
            else
            {
                // Unlike the other wheels, a non-Ok close here sends no action; it only returns
                // the cards and ends targeting.
                cancelLibraryTargeting(actor, targetPlayer);
            }
        }

        private static void cancelLibraryTargeting(IEntity actor, Player targetPlayer)
        {
            tryCleanupLibraryCardTargets(targetPlayer);
            endTargeting(actor);
        }

        /// <summary>
        /// Each drawn card is animated back onto the top of its owner's library over UnzoomTime,
        /// and the mapping is cleared so a second call does nothing.
        /// </summary>
        private static void tryCleanupLibraryCardTargets(Player targetPlayer)
        {
            // Restore library
            if (targetPlayer.LibraryCardTargets != null)
            {
                foreach (Card card in targetPlayer.LibraryCardTargets.Keys)
                {
                    card.Owner.Library.AnimateAddCardTop(card, GlobalSingleton<GameDatabase>.Instance.uiData.UnzoomTime);
                }
            }

            targetPlayer.LibraryCardTargets = null;
        }
        #endregion

        #region GamePerformer actions

        private static void performActivateAbility(
            ActivateTargetedAbilityPhaseState phaseState,
            IEntity actor,
            IEntity target,
            int abilityIndex)
        {
            // A missing target becomes NullEntity, so the action always carries a target entry.
            if (target == null)
            {
                target = NullEntity.Instance;
            }

            var actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
            // The action identifies actor and target by ActionTarget plus the ability index on the
            // presentation actor. It is performed as the phase state's acting player and, for the
            // default single-target path, comes back through ApplyAction.
            var action = GameAction.BuildActivateTriggeredAbility(actor.BuildActionTarget(), target.BuildActionTarget(), abilityIndex);
            GamePerformer.Instance.Perform(actingPlayer, action);
        }

        private static void performActivateAbilityMulti(
            ActivateTargetedAbilityPhaseState phaseState,
            IEntity actor,
            ActionTarget[] targets,
            int abilityIndex)
        {
            var actingPlayer = GameController.GetPlayer(phaseState.actingPlayerIndex);
            // Same as performActivateAbility, but with any number of targets, including none when
            // the wheel closed without Ok.
            var action = GameAction.BuildActivateTriggeredAbility(actor.BuildActionTarget(), targets, abilityIndex);
            GamePerformer.Instance.Perform(actingPlayer, action);
        }
        #endregion

        #region SGame Phase Action
        /// <summary>
        /// Applies the chosen targets to the phase state on top. Each check returns an error string
        /// and leaves the phase state in place.
        /// </summary>
        static public string ApplyAction(
            SGame sgame,
            SPlayer splayer,
            ISEntity sactor,
            ISEntity[] stargets,
            int abilityIndex,
            bool isLocalUIAction)
        {
            if (!XDebug.Verify(sgame != null))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null game";
            }

            if (!XDebug.Verify(sgame.GamePhase == GamePhaseT.ActivateTargetedAbility))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - invalid phase state";
            }

            var phaseState = sgame.CurrentPhaseState as ActivateTargetedAbilityPhaseState;
            if (!XDebug.Verify(phaseState != null))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null phase state";
            }

            if (!XDebug.Verify(splayer != null))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null player";
            }

            if (!XDebug.Verify(sactor != null))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - null actor";
            }

            var abilities = sactor.Abilities.GetAbilities(sactor.CardData);
            // The index must be in range and name the same ability GUID as the phase state, so an
            // action against a different ability is rejected.
            if (!XDebug.Verify(abilities != null && abilityIndex >= 0 && abilityIndex < abilities.Length
                && abilities[abilityIndex].Data.guid == phaseState.ability.Data.guid))
            {
                return "TriggeredTargetedAbilityEffect.ApplyAction - invalid ability";
            }

            // Null, empty, or a first target of type None all count as declining, which only a
            // declinable ability allows. For example, an empty array with CanDeclineActivation
            // true continues and activates with lane -1.
            if (stargets == null || stargets.Length == 0 || stargets[0].ActionTargetType == ActionTarget.Type.None)
            {
                if (!abilities[abilityIndex].Data.CanDeclineActivation)
                {
                    return "TriggeredTargetedAbilityEffect.ApplyAction - ability cannot be declined";
                }
            }

            // Implies server received validated collection or client is merely presenting the collection with animation
            // Dissolve targeting arrows for all cards in this wheel
            if (sgame.IsPresentation)
            {
                using (var presentation = Presentation.Build(sgame, "TriggeredTargetedAbilityEffect.ApplyAction"))
                {
                    // The phase state's closing presentation is queued before the ability's own
                    // presentation.
                    phaseState.PresentPreEndPhaseState(presentation);
                }
            }

            // Uses the phase state's value store, which holds the values copied in when the state
            // was pushed.
            var errmsg = activateTriggeredTargetedAbility(
                sgame, phaseState, splayer, sactor, abilities[abilityIndex], abilityIndex, stargets, phaseState.ValueStore, isLocalUIAction);
            if (errmsg != null)
            {
                return errmsg;
            }

            // The phase state is popped only after a successful activation; on error it stays on
            // top.
            sgame.PopPhaseState();
            return null;
        }
        #endregion
    }
}
