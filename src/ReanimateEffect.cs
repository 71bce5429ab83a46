/*
 * Returns a dead creature's card to play in a lane of the acting team. canTargetInternal holds the
 * targeting rules, and CanTarget accepts when any Reanimate effect of the ability passes them.
 * Activate re-checks those rules and reserves the lane with a marker. It then takes the card out
 * of the graveyard, runs pre-enter-play triggers, and creates a new SCreature with a fresh IID.
 * Finally it mirrors this in the presentation, applies the secondary effect, fires EnterPlay
 * triggers and schedules FinalizeEnterPlay.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class ReanimateEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => new TargetFlagSet(TargetFlag.Lane);
        
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            bool valid = false;
            // Every Reanimate effect of the ability is checked, whatever effectIndex was passed.
            // For example, with effects [Damage, Reanimate], only index 1 is tested, and any one
            // success makes the ability targetable.
            for ( int i=0; i<ability.Data.effects.Length; ++i )
            {
                if ( ability.Data.effects[i].effectType == Type.Reanimate )
                {
                    int lane;
                    if ( canTargetInternal(context, ability, i, out lane).Error == null )
                    {
                        valid = true;
                    }
                }
            } 
            return valid;
        }
        
        /// <summary>
        /// The lane comes from context.dstLane, or -1 when there is no acting player. Failures map
        /// to Error, Destroyed, CantTarget or Blocked, in that order of checking.
        /// </summary>
        private ActivationResult canTargetInternal ( SActivationContext context, SCardAbility ability, int effectIndex, out int lane )
        {
            var sActingPlayer = context.ActingPlayer;
            if ( sActingPlayer == null )
            {
                lane = -1;
                return new ActivationResult ( ActivationResultType.Error, "ReanimateEffect: null acting player" );
            }
            lane = context.dstLane;
            // Only a creature-type target can be reanimated; any other target type is an error.
            if ( context.STarget.ActionTargetType == ActionTarget.Type.Creature )
            {
                if ( lane < 0 )
                    return new ActivationResult ( ActivationResultType.Error, "ReanimateEffect: target lane was invalid" );
                var target = context.STarget as SCreature;
                if ( !XDebug.Verify(target!=null))
                    return new ActivationResult ( ActivationResultType.Error, "ReanimateEffect: unable to resolve target to creature" );
                // A creature whose card is gone or is marked for banishing reports Destroyed, not
                // CantTarget.
                if (!target.HasCard || target.IsMarkedForBanish)
                    return new ActivationResult(ActivationResultType.Destroyed, null);
                if ( target.IsAlive )
                    return new ActivationResult ( ActivationResultType.CantTarget, null ); 
                // The secondary ability's tags act as an exclusion list: a target card that
                // carries any one of them cannot be targeted.
                if ( ability.Data.effects[effectIndex].SecondaryAbility != null && ability.Data.effects[effectIndex].SecondaryAbility.abilityTags != null )
                {
                    var reanimateAbilityTags = ability.Data.effects[effectIndex].SecondaryAbility.abilityTags;
                    var targetTags = target.SCard.Tags;
                    foreach ( var tag in reanimateAbilityTags )
                    {
                        if ( targetTags.Contains ( tag ) ) return new ActivationResult ( ActivationResultType.CantTarget, null );
                    }
                }
                if ( !target.CanBeControlledBy ( context.sgame, sActingPlayer.Index ) )
                    return new ActivationResult ( ActivationResultType.CantTarget, null );
                // An occupied destination lane on the context team reports Blocked.
                if (context.Team.GetCreatureFromLane(lane) != null)
                    return new ActivationResult(ActivationResultType.Blocked, null);
            }
            else
                return new ActivationResult ( ActivationResultType.Error, "ReanimateEffect: invalid target type" );
            return new ActivationResult(ActivationResultType.Success, null);
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);
            int lane;
            var canTargetResult = canTargetInternal(context, ability, effectIndex, out lane);
            // A failed targeting check is returned unchanged from Activate.
            if ( canTargetResult.Error != null ) return canTargetResult;
            var sActingPlayer = context.ActingPlayer;
            if ( sActingPlayer == null )
                return new ActivationResult ( ActivationResultType.Error, "ReanimateEffect: null acting player" );
            var sTeam = context.Team;
            var target = context.STarget as SCreature;
            if ( target == null )
                return new ActivationResult ( ActivationResultType.Error, "ReanimateEffect: target is null" );
            // This re-check also rejects Destroyed creatures, and it logs the reason only in
            // presentation games.
            if ( !target.HasCard || target.Destroyed || target.IsAlive || target.IsMarkedForBanish )
            {
                if (context.sgame.IsPresentation)
                    XDebug.Log("ReanimateEffect failed to activate on {0} because creature is destroyed ({1}) or alive ({2}).", target, target.Destroyed, target.IsAlive);
                return new ActivationResult ( ActivationResultType.Destroyed, null );
            }
            var sPlayer = sActingPlayer;
            var sCard = target.SCard;
            // A set marker counts as occupied, so a lane already reserved by an in-progress
            // reanimation is treated as blocked.
            if ( sTeam.GetCreatureFromLane(lane) != null || sTeam.lanes.GetMarker(lane) )
            {
                if ( context.sgame.IsPresentation )
                    XDebug.Log("ReanimateEffect failed to activate on {0} because lane is occupied by {1}.", target, sTeam.GetCreatureFromLane(lane));
                
                return new ActivationResult ( ActivationResultType.Blocked, null );
            }
            var result = new ActivationResult(ActivationResultType.Success, null);
            string err = null;
            // Reveal the card before removing it from the graveyard,
            // so the graveyard presentation has a chance to correctly update.
            try
            {
                // Set a marker in the team lanes to ensure no other creatures
                // can be added in this lane as a result of a pre-enter-play trigger.
                sTeam.lanes.SetMarker ( lane, true );
                // The reveal result replaces the default Success result and is what gets returned
                // at the end.
                result = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);
                // The card leaves the graveyard before the removal event fires, so event handlers
                // see it already gone.
                sPlayer.Graveyard.Remove(context.sgame, sCard);
                ScenarioScript.FireEvent(GameScriptContext.RemoveCardFromGraveyard(context.sgame, context.sactor, sCard, null));

                // Finalize removing the creature from the lane before making it "alive" again.
                target.FinalizeRemoveCard(context.sgame);

                // Reveal the card in advance, to ensure stats are properly displayed (even if the card is opponnent).
                sCard.RevealAll(context.sgame); 
                
                // Process pre-enter-play triggers before making the creature alive,
                // so that the creature count doesn't need to account for it.
                err = GameSimulator.TriggerPreEnterPlayTriggers(context.sgame, sCard, sCard, context.srcLane, context.dstLane);
                // Returning here still runs the finally block that clears the marker. By this
                // point the card has already left the graveyard.
                if ( err != null )
                    return new ActivationResult ( ActivationResultType.Error, "simulate reanimate effect: invalid PreEnterPlay TriggerAbilities action: " + err );
                err = GameSimulator.ProcessTriggerQueue(context.sgame, false);
                if ( err != null ) return new ActivationResult (ActivationResultType.Error, err);
            }
            finally
            {
                // The marker is cleared whether the triggers succeeded or failed.
                sTeam.lanes.SetMarker ( lane, false );
            }
            // The reanimated creature is a new entity with a new IID; the old target's IID is used
            // only to find and finalize its presentation object.
            var newIid = context.sgame.GenerateIID ( );
            SCreature creature = new SCreature(context.sgame, newIid, sCard, sTeam.TeamIndex);
            // The creature is flagged as entering play and added to the lane now; finalizing its
            // entry is scheduled at the end.
            creature.IsEnteringPlay = true;
            sPlayer.CreaturesCreatedThisTurnCount++;
            sTeam.AddCreatureToLane(creature, lane);
            if ( context.sgame.IsPresentation )
            {
                // Every value the lambda needs is captured first, because the lambda runs later in
                // the presentation after the simulation may have changed.
                using ( var sim = new Presentation ( "Reanimiate" ) )
                {
                    int playerIndex = sActingPlayer.Index;
                    int teamIndex = sTeam.TeamIndex;
                    BrisaTec.IID oldIid = target.Iid;
                    BrisaTec.IID cardIid = sCard.Iid;
                    int creatureLane = lane;
                    int laneLine = creature.GetLaneLine();
                    int attack = creature.Attack;
                    int curHealth = creature.CurHealth;
                    int maxHealth = creature.MaxHealth;
                    uint revealed = creature.Revealed;
                    uint revealedStealth = creature.RevealedStealth;
                    bool isRevealedToOpposingTeam = SPlayer.IsRevealedToOpposingTeam ( context.sgame, revealedStealth, playerIndex );
                    var flags = creature.flags & SCreature.CreatureFlags.PresentMask;
                    var presentationFlags = creature.GetPresentationFlags(context.sgame);
                    var standardActions = creature.StandardActions;
                    var moveActions = creature.MoveActions;
                    sim.Sequence ( newIid, 0.0f, () => { } );
                    // The client mirrors the simulation: it removes the card from the graveyard
                    // view, finalizes the old creature, and checks that the lane is empty. It then
                    // builds and initialises the new creature from the captured snapshot, places
                    // it, and applies the reveal state.
                    sim.Sequence(target.Iid, 0.0f, () =>
                    {
                        var player = GameController.GetPlayer(playerIndex);
                        if ( !XDebug.Verify(player != null)) return;
                        var newCard = GameController.Instance.GetObject<Card>(cardIid);
                        if ( !XDebug.Verify( newCard != null))
                            return; 
                        player.Graveyard.TryRemove(newCard);
                        var targetCreature = GameController.Instance.TryGetObject<Creature>(oldIid);
                        targetCreature?.FinalizeRemoveCard();
                        if ( !XDebug.Verify(player.Team.Lanes.GetCreature(creatureLane) == null))
                            return;
                        var creaturePresentation = Creature.Instantiate(); 
                        if ( !XDebug.Verify(creaturePresentation!=null))
                            return;
                        creaturePresentation.Init ( newIid, newCard, teamIndex, standardActions, moveActions, 
                            flags, presentationFlags, attack, curHealth, maxHealth );
                        player.AddCreatureToLane(creaturePresentation, player.Team.Lanes.Get(creatureLane), laneLine, true);
                        
                        creaturePresentation.SetState(Creature.State.IdleInPlay);
                        creaturePresentation.UpdateTargetableIfTargeting();
                        creaturePresentation.SetReveal(revealed, revealedStealth, isRevealedToOpposingTeam);
                        // The card goes idle in play unless it is zoom-locked.
                        if (!newCard.ZoomLocked)
                            newCard.GoIdleInPlay();
                    });
                }
            }

            // The secondary effect runs in an EnterPlay context aimed at the new creature. Its
            // ValueStore is copied back only if it returns no error.
            var secActivationContext = new SActivationContext(context.sgame, context.sactor, Trigger.EnterPlay, creature, context.ValueStore);
            var secactivateResult = CardEffect.ApplySecondaryEffect(this, ref secActivationContext, ability, effectIndex );
            if ( secactivateResult.Error != null )
                return secactivateResult; 
            // Apply enter play triggers when creature has arrived.
            context.ValueStore = secActivationContext.ValueStore;
            // EnterPlay triggers fire with the new creature as both actor and target, after the
            // secondary effect.
            SActivationContext enterPlayTrigger = new SActivationContext(context.sgame, creature, Trigger.EnterPlay, creature);
            err = SAbilities.TriggerAbilities(enterPlayTrigger);
            if (err != null) 
            {
                return new ActivationResult(ActivationResultType.Error, err);
            }         

            // Schedule finalizing the creature's entry into play.
            context.sgame.Schedule(TriggerQueueNode.Type.FinalizeEnterPlay,
                new SActivationContext(context.sgame, creature, TriggerSet.None, NullSEntity.Instance, null));
            // Success is set on the reveal result obtained earlier, keeping any reveal data it
            // holds.
            result.Success = true;
            return result;
        }
        
    }
}
