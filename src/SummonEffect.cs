/*
 * Creates a new creature or lane enchantment from a card guid held in the ability's values and
 * puts it into a lane. InternalActivate does all the work. With perform false it only runs the
 * checks, which is how CanTarget works. With perform true, as called from Activate, it also builds
 * the card, runs pre-enter-play triggers while the lane is reserved and queues the view update. It
 * then hands placement to GameSimulator.SummonCreature or EnchantLane.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
    public class SummonEffect : CardEffect {
        /// <summary>
        /// When true, a creature or enchantment already in the lane is removed instead of blocking
        /// the summon. A set lane marker still blocks creatures.
        /// </summary>
        private bool AllowClobber;

        public SummonEffect( bool allowClobber ) {
            this.AllowClobber = allowClobber;
        }

        public override TargetFlagSet ValidTargetFlags {
            get {
                return new TargetFlagSet( TargetFlag.Lane );
            }
        }


        /// <summary>
        /// Runs every check with perform false, so nothing changes; Activate passes true.
        /// </summary>
        public override bool CanTarget( SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling ) {
            return this.InternalActivate( ref context, ability, effectIndex, false ).Error == null;
        }


        private ActivationResult InternalActivate( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform ) {
            if( context.sgame.IsPlacement ) {
                return new ActivationResult( ActivationResultType.Fizzled, null );
            }

            // The context's dstLane is used first; -1 means none was given, and the target lane's
            // own index is used instead. Example: dstLane -1 on a lane target with Lane 3 summons
            // into lane 3.
            int laneIdx = context.dstLane;
            if( context.STarget.ActionTargetType != ActionTarget.Type.Lane ) {
                return new ActivationResult( ActivationResultType.Error, "invalid target type" );
            }

            if( laneIdx == -1 ) {
                laneIdx = context.STarget.Lane;
            }

            // The card guid comes from this effect's entry in ability.Values and is then replaced
            // by the variant that matches the ability's own card guid.
            BrisaTec.GUID guid = ability.Values[effectIndex].EvaluateGuid( ref context );
            guid = CardDatabase.Instance.GetMatchingCardDataVariant( guid, ability.CardGuid );

            CardData cardData = CardDatabase.Instance.GetCardData( guid, "SummonEffect::Activate" );
            if( cardData == null ) {
                // The message shows the guid value in hex; for example, 255 appears as 0xFF.
                return new ActivationResult( ActivationResultType.Error, $"invalid card guid 0x{guid.value:X}" );
            }

            int targetPlayerIdx = context.STarget.GetPlayerIdx( context.sgame );
            // The target player's team index must be valid before the player is looked up.
            if( !context.sgame.teams.IsValidIdx( context.sgame.GetTeamIndex( targetPlayerIdx ) ) ) {
                return new ActivationResult( ActivationResultType.Error, "simulate SummonEffect: invalid target player index" );
            }

            SPlayer targetPlayer = context.sgame.players[targetPlayerIdx];
            if( targetPlayer == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate SummonEffect: invalid target player" );
            }

            STeam sTargetTeam = targetPlayer.Team;
            if( sTargetTeam == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate SummonEffect: invalid target team" );
            }

            if( !sTargetTeam.lanes.IsValidIdx( laneIdx ) ) {
                return new ActivationResult( ActivationResultType.Error, "invalid lane" );
            }

            SCreature creatureOnLane = null;
            SLaneEnchantment enchantmentOnLane = null;
            // A creature is blocked by an occupant unless AllowClobber is set, and by a set lane
            // marker in every case. An enchantment is blocked only by an existing enchantment, and
            // only without AllowClobber. Any other card type is an error.
            switch( cardData.type ) {
                case CardType.Creature: {
                    creatureOnLane = sTargetTeam.GetCreatureFromLane( laneIdx );
                    if( (!this.AllowClobber && creatureOnLane != null) || sTargetTeam.lanes.GetMarker( laneIdx ) ) {
                        return new ActivationResult( ActivationResultType.Blocked, null );
                    }
                } break;

                case CardType.LaneEnchantment: {
                    enchantmentOnLane = sTargetTeam.GetEnchantmentFromLane( laneIdx );
                    if( !this.AllowClobber && enchantmentOnLane != null ) {
                        return new ActivationResult( ActivationResultType.Blocked, null );
                    }
                } break;

                default: {
                    return new ActivationResult( ActivationResultType.Error, "Unhandled summon type." );
                }
            }


            string error = null;
            // With perform false nothing below runs, and this default value is returned.
            ActivationResult activationResult = default( ActivationResult );

            if( perform ) {
                using( Presentation builder = Presentation.Build( context.sgame, "SummonEffect" ) ) {
                    SCard summoned = null;
                    // For creatures, the lane marker is held while pre-enter-play triggers
                    // resolve. The finally clears it on every exit, including the error returns;
                    // enchantment summons never set it.
                    try {
                        if( cardData.type == CardType.Creature ) {
                            sTargetTeam.lanes.SetMarker( laneIdx, true );
                        }

                        activationResult = CardEffect.InitializeAndTryRevealStealthAndPresent( context.sgame, context.sactor, ability, context.STarget, null, true );
                        // Occupants found by the checks are removed before the new card exists: a
                        // creature is killed and an enchantment destroyed.
                        if( this.AllowClobber ) {
                            if( creatureOnLane != null ) {
                                GameSimulator.KillCreature( context.sgame, creatureOnLane, out bool _, false );
                            }

                            if( enchantmentOnLane != null ) {
                                GameSimulator.DestroyEnchantment( context.sgame, enchantmentOnLane, false );
                            }
                        }

                        // The new card is owned by the target player, created InPlay with the
                        // Generated flag, and made Unburnable.
                        summoned = new SCard( context.sgame, guid, targetPlayer.Index, TargetZone.InPlay, CardFlags.Generated, false, true );
                        summoned.BurnState = BurnState.Unburnable;

                        // reveal cards to all players first, hide if necessary in InitializeAbilityRevealForCreatureSummon
                        summoned.RevealAll( context.sgame );

                        ScenarioScript.FireEvent(
                            GameScriptContext.InitCard( context.sgame, summoned, null )
                        );

                        // The trigger queue is processed right after this call, so pre-enter-play
                        // effects resolve before the card is placed.
                        error = GameSimulator.TriggerPreEnterPlayTriggers( context.sgame, summoned, summoned, context.srcLane, context.dstLane );

                        if( error != null ) {
                            return new ActivationResult( ActivationResultType.Error, "simulate SummonEffect: invalid PreEnterPlay TriggerAbilities action: " + error );
                        }

                        error = GameSimulator.ProcessTriggerQueue( context.sgame, false );
                        if( error != null ) {
                            return new ActivationResult( ActivationResultType.Error, error );
                        }
                    } finally {
                        if( cardData.type == CardType.Creature ) {
                            sTargetTeam.lanes.SetMarker( laneIdx, false );
                        }
                    }

                    summoned.InitializeAbilityRevealForCreatureSummon( context.sgame );

                    // The placed creature or enchantment gets this new IID, separate from the
                    // card's own Iid. Both the presentation block and GameSimulator receive it.
                    IID newIid = context.sgame.GenerateIID();
                    // Values are copied into locals, with the abilities cloned, so the view
                    // callback builds the card from its state at this moment. The reveal icon
                    // shows only for a stealthed card that is already revealed to the opposing
                    // team.
                    if( builder.IsActive ) {
                        int playerIndex = targetPlayer.Index;
                        int teamIndex = sTargetTeam.TeamIndex;
                        var cardIid = summoned.Iid;
                        var gOwner = summoned.owner;
                        CardData newCardData = summoned.CardData;
                        BurnState burnState = summoned.BurnState;
                        CardFlags cardFlags = summoned.Flags;
                        uint revealed = summoned.revealed;
                        uint revealedStealth = summoned.revealedStealth;
                        SAbilities sabilities = summoned.Abilities.Clone();
                        bool showRevealIcon = summoned.HasStealth && SPlayer.IsRevealedToOpposingTeam( context.sgame, revealedStealth, playerIndex );

                        // Blocks all channels of the new entity for 0.25 while the card view is
                        // created.
                        builder.Block( newIid, PresentationChannel.All, 0, 0.25f );
                        // The callback creates an inactive InPlay card view and tracks it. It
                        // plays the card's enter sound at the lane position, or at the origin when
                        // the team or lane view is missing, and skips the sound while a stealthed
                        // identity is hidden.
                        builder.Sequence( cardIid, 0, () => {
                            Card card = Card.Instantiate( newCardData );
                            if( XDebug.Verify( card != null ) ) {
                                card.Init( cardIid, newCardData, burnState, gOwner, cardFlags, revealed, revealedStealth, showRevealIcon, true );
                                card.OverwriteAbilities( sabilities );
                                card.SetState( CardState.InPlay );
                                card.SetActive( false );
                                GameController.TrackCard( gOwner, playerIndex, card.Iid, card.CardGuid, card.BurnState, card.CardFlags, card.RevealedAndRevealedStealthFlags, CardTracker.TrackedZone.InPlay );
                                UnityEngine.Vector3 pos = Vector3.zero;
                                Team team = GameController.GetTeam( teamIndex );
                                if( XDebug.Verify( team != null ) ) {
                                    Lane lane = team.GetLaneByIndex( laneIdx );
                                    if( XDebug.Verify( lane != null ) ) {
                                        pos = lane.transform.position;
                                    }
                                }

                                if( !card.HasStealthAndIdentityHidden ) {
                                    FxUtil.Play( card.CardDataOrStealthCardData.EnterSfx, playerIndex, pos );
                                }
                            }
                        } );
                    } else if( context.sgame.IsPopulateOnReload ) {
						GameController.TrackCard( summoned.owner, targetPlayer.Index, summoned.Iid, summoned.CardGuid, summoned.BurnState, summoned.Flags, summoned.revealedStealth, CardTracker.TrackedZone.InPlay );
                    }

                    // Creatures go through SummonCreature, which also receives the presentation
                    // builder; enchantments go through EnchantLane.
                    switch( cardData.type ) {
                        case CardType.Creature:
                            error = GameSimulator.SummonCreature( context.sgame, newIid, summoned, targetPlayer, laneIdx, builder );
                            break;

                        case CardType.LaneEnchantment:
                            error = GameSimulator.EnchantLane( context.sgame, newIid, summoned, targetPlayer, laneIdx );
                            break;

                        default: {
                            return new ActivationResult( ActivationResultType.Error, "simulate SummonEffect: Unhandled summon type." );
                        }
                    }
                }
            }

            // A placement error gets a prefix and is set on the result from the reveal step; for
            // example, "x" becomes "simulate SummonEffect: x".
            if( error != null ) {
                error = "simulate SummonEffect: " + error;
                activationResult.SetError( error );
            }

            return activationResult;
        }

        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            return this.InternalActivate( ref context, ability, effectIndex, true );
        }
    }
}
