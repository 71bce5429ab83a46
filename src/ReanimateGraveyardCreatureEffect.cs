/*
 * Brings a creature card back from a graveyard into a lane. canTargetInternal looks in the target
 * player's graveyard for the first creature card whose tags cover the ability's tags, and checks
 * that the target lane holds no living creature; CanTarget and Activate both run this check.
 * Activate then reserves the lane, takes the card out of the graveyard and resolves pre-enter-play
 * triggers. Only after that does it add a new SCreature for the card to the lane and queue the
 * view update. Last, it applies the secondary effect and fires EnterPlay triggers.
 */
using System;

using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

using UnityEngine;

namespace BrisaTec.Ccg {
    /// <summary>
    /// Moves the most recent creature card in the target player's graveyard (if available, and matching the
    /// ability's tags) into the target lane.
    /// </summary>
    internal class ReanimateGraveyardCreatureEffect : CardEffect {
        /// <summary>
        /// Only lanes can be targeted, because the chosen lane is where the creature is placed.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags {
            get {
                return new TargetFlagSet( TargetFlag.Lane );
            }
        }


        /// <summary>
        /// Runs the same pre-check as Activate and discards the player and card it finds; the
        /// target is valid when the result carries no Error.
        /// </summary>
        public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling ) {
            return canTargetInternal(context, ability, out var player, out var reanimateTarget).Error == null;
        }


        /// <summary>
        /// Both outputs are set to null first, so they are defined on every early return. The
        /// result is NoTargets when no graveyard card qualifies and Blocked when a living creature
        /// holds the lane.
        /// </summary>
        private ActivationResult canTargetInternal(SActivationContext context, SCardAbility ability, out SPlayer splayer, out SCard reanimateTarget) {
            splayer = null;
            reanimateTarget = null;
            // The graveyard that is searched belongs to the player the target resolves to, which
            // need not be the acting player.
            splayer = context.sgame.GetPlayer(context.STarget.GetPlayerIdx(context.sgame));
            if( splayer == null ) {
                return new ActivationResult(ActivationResultType.Error, "simulate ReanimateGraveyardCreature: invalid player");
            }

            STeam steam = splayer.Team;
            if( steam == null ) {
                return new ActivationResult(ActivationResultType.Error, "simulate ReanimateGraveyardCreature: invalid team");
            }

            // Cards are scanned in the graveyard's enumeration order and the first match wins, so
            // only one creature is picked even when several qualify.
            foreach (var card in splayer.Graveyard.Cards)
            {
                if (card.CardData.type == CardType.Creature)
                {
                    // An ability with null or empty tags accepts any creature; otherwise every
                    // ability tag must also be on the card. Example: ability tags {A} match a card
                    // tagged {A, B}, but ability tags {A, C} do not.
                    if (ability.Data.abilityTags == null || ability.Data.abilityTags.Count == 0 || ability.Data.abilityTags.IsSubsetOf(card.Tags))
                    {
                        reanimateTarget = card; // We'll take the most recent.
                        break;
                    }
                }
            }

            if (reanimateTarget == null)
            {
                return new ActivationResult(ActivationResultType.NoTargets, "simulate ReanimateGraveyardCreature: no last creature");
            }

            // This uses the target's Lane as it is, and a creature there that is no longer alive
            // does not block at this stage.
            var creatureOnLane = steam!.GetCreatureFromLane(context.STarget.Lane);
            if (creatureOnLane is {IsAlive: true}) {
                return new ActivationResult(ActivationResultType.Blocked, "simulate ReanimateGraveyardCreature: lane already occupied");
            }

            return new ActivationResult(ActivationResultType.Success, null);
        }


        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            if( context.sgame.IsPlacement ) {
                return new ActivationResult( ActivationResultType.Fizzled, null );
            }

            // A pre-check result carrying an Error is returned unchanged, so Activate fails with
            // the same message CanTarget would have seen.
            var canTargetPreCheck = canTargetInternal(context, ability, out var player, out var reanimateTarget);
            if (canTargetPreCheck.Error != null)
            {
                return canTargetPreCheck;
            }

            if (reanimateTarget == null) {
                return new ActivationResult(ActivationResultType.Error, "null card");
            }

            STeam steam = player!.Team;


            // A negative lane means the target is not in a lane. A creature target then supplies
            // its previous or current lane, and any other target fails. Example: a creature with
            // Lane -1 and PreviousOrCurrentLane 2 is reanimated into lane 2.
            int laneIdx = context.STarget.Lane;

            if( laneIdx < 0 ) {
                SCreature actingCreature = context.STarget as SCreature;
                if( actingCreature == null ) {
                    return new ActivationResult( ActivationResultType.Error, "invalid lane" );
                }

                laneIdx = actingCreature.PreviousOrCurrentLane;
                if( laneIdx < 0 ) {
                    return new ActivationResult( ActivationResultType.Error, "invalid lane" );
                }
            }

            // This check is stricter than the pre-check: any creature in the lane blocks, alive or
            // not. A set lane marker also blocks; this effect and SummonEffect set that marker
            // while their pre-enter-play triggers run.
            if (steam.GetCreatureFromLane(laneIdx) != null || steam.lanes.GetMarker(laneIdx))
            {
                return new ActivationResult( ActivationResultType.Blocked, null );
            }

            ActivationResult activationResult = new ActivationResult( ActivationResultType.Success, null );

            // The marker keeps the lane reserved while triggers run, and the finally clears it on
            // every exit, including the early error returns.
            try {
                steam.lanes.SetMarker( laneIdx, true );

                activationResult = CardEffect.InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, true );

                // The card leaves the graveyard before any trigger runs, so triggers no longer
                // find it there.
                player.Graveyard.Remove( context.sgame, reanimateTarget );

                ScenarioScript.FireEvent(
                    GameScriptContext.RemoveCardFromGraveyard( context.sgame, context.sactor, reanimateTarget, null )
                );

                string error = GameSimulator.TriggerPreEnterPlayTriggers( context.sgame, reanimateTarget, reanimateTarget, -1, context.dstLane );

                if( error != null ) {
                    return new ActivationResult( ActivationResultType.Error, "ReanimateGraveyardCreatureEffect: invalid PreEnterPlay TriggerAbilities action: " + error );
                }

                // Resolves everything queued so far, so those effects happen before the creature
                // exists in the lane.
                error = GameSimulator.ProcessTriggerQueue( context.sgame );

                if( error != null ) {
                    return new ActivationResult( ActivationResultType.Error, error );
                }

                // The triggers just processed must not have put a creature into the reserved lane;
                // if one did, the effect fails instead of placing a second creature.
                if (!XDebug.Verify(steam.GetCreatureFromLane(laneIdx) == null)) {
                    return new ActivationResult(ActivationResultType.Error, "lane unexpectedly occupied");
                }
            } finally {
                steam.lanes.SetMarker( laneIdx, false );
            }

            // The creature gets its own new IID. The card keeps its Iid, which the presentation
            // code below uses to find the card's view.
            var cardIid = context.sgame.GenerateIID();
            var creature = new SCreature(context.sgame, cardIid, reanimateTarget, steam.TeamIndex);
            creature.IsEnteringPlay = true;

            player.CreaturesCreatedThisTurnCount++;
            steam.AddCreatureToLane( creature, laneIdx );




            // presentation code
            if( context.sgame.IsPresentation ) {
                // The callback reads only these locals, so it builds the view from values taken at
                // this point.
                using var builder = new Presentation( "Reanimiate" );
                int playerIndex = player.Index;
                int teamIndex = steam.TeamIndex;
                var gCardIid = reanimateTarget.Iid;
                var gOwner = reanimateTarget.owner;
                var gFlags = reanimateTarget.Flags;
                var gBurnState = reanimateTarget.BurnState;
                int vOffset = creature.GetLaneLine();
                int attack = creature.Attack;
                int curHealth = creature.CurHealth;
                int maxHealth = creature.MaxHealth;
                var gLaneIid = steam.GetLaneEntity(laneIdx).Iid;
                SCreature.CreatureFlags flags = creature.flags & SCreature.CreatureFlags.PresentMask;
                Creature.PresentationFlag presentationFlags = creature.GetPresentationFlags(context.sgame);
                ushort standardActions = creature.StandardActions;
                ushort moveActions = creature.MoveActions;
                // Used as the duration of the all-channel block on the new creature's IID.
                float reanimationSpeed = 0.5f;

                // We block everything else until this is finished.
                builder.Block(cardIid, PresentationChannel.All, 0, reanimationSpeed);

                // Block the lane from being destroyed until we are done.
                builder.Block(gLaneIid, PresentationChannel.Property, 0, 0 );

                // The callback checks that the view player exists, its lane is empty, the card
                // view exists and leaves the view graveyard, and it stops at the first failed
                // check. It then builds the creature view from the snapshots, puts it in the lane
                // and tracks the card as InPlay.
                builder.Sequence(gCardIid, 0, () => {
                    Player player2 = GameController.GetPlayer(playerIndex);
                    if (!XDebug.Verify(player2 != null)) {
                        return;
                    }

                    if (!XDebug.Verify(player2.Team.Lanes.GetCreature(laneIdx) == null)) {
                        return;
                    }

                    Card card = SceneSingleton<GameController>.Instance.GetObject<Card>( gCardIid );
                    if( !XDebug.Verify( card != null ) ) {
                        return;
                    }

                    if( !XDebug.Verify( player2.Graveyard.TryRemove( card ) ) ) {
                        return;
                    }

                    Creature component = Creature.Instantiate();
	                if( !XDebug.Verify( component!=null ) ) {
		                return;
	                }

	                component.Init(cardIid, card, teamIndex, standardActions, moveActions, flags, presentationFlags, attack, curHealth, maxHealth );
	                player2.AddCreatureToLane( component, player2.Team.Lanes.Get( laneIdx ), vOffset, true );
	                component.SetState( Creature.State.IdleInPlay );
	                component.UpdateTargetableIfTargeting();
	                if( !card.ZoomLocked ) {
		                card.GoIdleInPlay( (Creature)null );
	                }


	                uint allPlayersRevealedFlags = SceneSingleton<GameController>.Instance.SGame.AllPlayersRevealedFlags;
	                GameController.TrackCard( gOwner, playerIndex, gCardIid, card.CardGuid, gBurnState, gFlags, allPlayersRevealedFlags, CardTracker.TrackedZone.InPlay );
                } );
            } else if( context.sgame.IsPopulateOnReload ) {
                GameController.TrackCard( reanimateTarget.owner, player.Index, reanimateTarget.Iid, reanimateTarget.CardGuid, reanimateTarget.BurnState, reanimateTarget.Flags, reanimateTarget.revealedStealth, CardTracker.TrackedZone.InPlay );
            }



            // The secondary effect runs with an EnterPlay trigger and the new creature as its
            // target. Its ValueStore is then copied back, so values it stored reach the caller's
            // context.
            var triggerContext = new SActivationContext( context.sgame, context.sactor, Trigger.EnterPlay, creature, context.ValueStore );
            var secondaryResult = CardEffect.ApplySecondaryEffect( this, ref triggerContext, ability, effectIndex );
            if( secondaryResult.Error != null ) {
                return secondaryResult;
            }

            context.ValueStore = triggerContext.ValueStore;

            string triggerError = SAbilities.TriggerAbilities( new SActivationContext( context.sgame, creature, Trigger.EnterPlay, creature, null ) );

            // A trigger error is recorded on the result. Only when there is none is
            // FinalizeEnterPlay scheduled and the result marked successful.
            if( triggerError != null ) {
                activationResult.SetError( triggerError );
            } else {
                context.sgame.Schedule( TriggerQueueNode.Type.FinalizeEnterPlay, new SActivationContext( context.sgame, creature, TriggerSet.None, NullSEntity.Instance, null ) );
                activationResult.Success = true;

            }

            return activationResult;
        }
    }
}
