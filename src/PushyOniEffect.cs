/*
 * Moves a creature across lanes. On the team that owns the targeted lane, it finds the creature in
 * the same lane index as the acting card and moves it to the targeted lane's index. CanTarget runs
 * the checks with perform set to false. Activate re-lanes the creature in the simulation, fires
 * the Move trigger, flags it as moved, and in presentation games sequences the matching
 * client-side move.
 */
using System;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    class PushyOniEffect:CardEffect
    {
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyRelation|TargetFlag.Lane;
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate( ref context, ability, false ).Error == null;
        }
        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        { 
            return InternalActivate ( ref context, ability, true ); 
        }
        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform)
        {
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);
            // The target lane's team index chooses whose creature moves, which can be either side.
            var lane = context.STarget as SLaneEntity;
            if ( lane == null )
                return new ActivationResult ( ActivationResultType.Error, "simulate PushyOni: invalid target" );
            var team = context.sgame.GetTeam(lane.TeamIndex);
            if ( team == null )
                return new ActivationResult ( ActivationResultType.Error, "simulate PushyOni: null team" );
            // The source lane comes from the actor. For example, an actor in lane 1 targeting that
            // team's lane 3 moves that team's creature from lane 1 to lane 3.
            var srcLane = context.sactor.Lane;
            var creature = team.GetCreatureFromLane(srcLane);
            if (creature == null)
                return new ActivationResult(ActivationResultType.Fizzled, null);
            // Reveal and presentation happen only when performing; check mode skips them.
            var activationResult = CardEffect.InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
            if (perform)
            {
                var dstLane = lane.Lane;
                // The creature is removed before it is added so it is never listed in two lanes.
                // The Move trigger then sees both the source and destination lanes.
                team.RemoveCreatureFromLane(creature);
                team.AddCreatureToLane(creature, dstLane);
                SAbilities.TriggerAbilities(
                    new SActivationContext(context.sgame, creature, Trigger.Move, creature, srcLane, dstLane));
                creature.MovedThisTurn = true;
                if (context.sgame.IsPresentation)
                {
                    using (var sim = Presentation.Build(
                        context.sgame, "PushyOni.InternalActivate"))
                    {
                        const float duration = 0.75f;
                        var laneIid = lane.Iid;
                        var creatureIid = creature.Iid; 
                        var playerIndex = creature.GetPlayerIdx(context.sgame);
                        // The lane's property channel is blocked at time zero, and the creature's
                        // position and effects sequence runs for 0.75 seconds.
                        sim.Block(laneIid, PresentationChannel.Property, 0.0f);
                        sim.Sequence(
                            creatureIid,
                            PresentationChannel.Position | PresentationChannel.Fx,
                            0.0f,
                            duration,
                            () =>
                            {
                                // The lambda runs later, so it looks up the player and creature
                                // again by index and IID and quietly does nothing if either is
                                // gone.
                                if (GameController.Instance.Players.IsValidIdx(playerIndex))
                                {
                                    var player = GameController.GetPlayer(playerIndex); 
                                    if (player != null)
                                    {
                                        var moverCreature = GameController.Instance.TryGetObject<Creature>(creatureIid); 
                                        if (moverCreature != null)
                                        {
                                            player.RemoveCreatureFromLane(moverCreature);
                                            player.AddCreatureToLane(moverCreature, player.GetLaneByIndex(dstLane), moverCreature.GetLaneLine(), true);
                                            moverCreature.Flags |= SCreature.CreatureFlags.MovedThisTurn;
                                        }
                                    }
                                }
                            });
                    }
                }
            }
            // Success is set in both modes, so CanTarget sees the same result that Activate would
            // report.
            activationResult.Success = true; 
            return activationResult;
        }
    }
}
