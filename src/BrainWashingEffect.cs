/*
 * Takes control of enemy creatures for the acting player, moving each one into the lane with the
 * same index on the acting player's team, which must be empty. InternalActivate checks the acting
 * player and its team, then checks each target, reveals stealth, and when perform is true calls
 * ChangeController. In presentation games it also queues an animation that moves the scene
 * creature to its new lane and team. CanTarget runs the same method without performing and
 * requires Success, and Activate runs it performing.
 */
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class BrainWashingEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags { get {
                return TargetFlagPreset.Enemy | TargetFlag.Creature;
        } }

        /// <summary>
        /// Requires Success as well as no Error. In this method only the end of a fully checked
        /// target sets Success.
        /// </summary>
        public override bool CanTarget(SActivationContext context,
                                       SCardAbility ability,
                                       int effectIndex,
                                       bool evaluateForTriggerScheduling)
        {
            var result = InternalActivate(ref context, ability, 0, false);

            return result.Error == null && result.Success;
        }

        private ActivationResult InternalActivate(ref SActivationContext context,
                                                  SCardAbility ability,
                                                  int effectIndex,
                                                  bool perform)
        {
            // Placement games fizzle before any player or target checks.
            if (context.sgame.IsPlacement)
            {
                return new ActivationResult(ActivationResultType.Fizzled, null);
            }

            var actingPlayer = context.ActingPlayer;
            // The acting player and team are checked once, before any target is looked at.
            if (actingPlayer == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: invalid activating player");
            }

            var actingTeam = actingPlayer.Team;
            if (actingTeam == null)
            {
                return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: null team");
            }

            var result = new ActivationResult(ActivationResultType.NoTargets, null);
            CardEffect.InitializeActivationResultStealth(ref result, context.sactor, ability);

            // A failing check on any target returns a new result at once, dropping flags from
            // earlier targets. Earlier targets that were performed stay changed.
            foreach (ISEntity target in context.GetTargets())
            {
                if (!(target is SCreature creature))
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: invalid creature");
                }

                var targetTeam = actingPlayer.Team;
                if (targetTeam == null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: null team");
                }

                // A creature that is out of play or not alive ends the activation as Destroyed.
                if (!creature.IsInPlay(context.sgame) || !creature.IsAlive)
                {
                    return new ActivationResult(ActivationResultType.Destroyed, null);
                }

                // The creature keeps its lane index. Example: a creature in enemy lane 2 moves to
                // the acting team's lane 2, which must be a valid index and hold no creature.
                var laneIndex = creature.Lane;
                if (!actingTeam.lanes.IsValidIdx(laneIndex))
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: invalid lane index");
                }
                if (actingTeam.GetCreatureFromLane(laneIndex) != null)
                {
                    return new ActivationResult(ActivationResultType.Error, "simulate BrainWashingEffect: opposing lane must not have a creature in it");
                }

                // Stealth is revealed for both the acting entity and the target creature, in that
                // order.
                CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, NullSEntity.Instance, null, perform);
                CardEffect.TryRevealStealthAndPresent(ref result, context.sgame, creature, NullSEntity.Instance, null, perform);

                if (perform)
                {
                    // The old controller is read before ChangeController so the scene callback can
                    // remove the creature from that player's lane.
                    var oldPlayer = context.sgame.GetPlayer(creature.GetPlayerIdx(context.sgame));
                    creature.ChangeController(context.sgame, actingPlayer, laneIndex);

                    if (context.sgame.IsPresentation)
                    {
                        var creatureIid = creature.Iid;
                        var oldPlayerIndex = oldPlayer.Index;
                        var newPlayerIndex = actingPlayer.index;
                        var newTeamIndex = context.sgame.GetTeamIndex(newPlayerIndex);

                        using (var presentation = Presentation.Build(context.sgame, "BrainWashingEffect"))
                        {
                            float animTime = GlobalSingleton<GameDatabase>.Instance.uiData.CreatureBrainWashingTime;
                            // Blocks the Property channel of the lane entities at zero duration
                            // before the creature's All-channel sequence is queued.
                            var pfx = targetTeam.GetLaneEntity(laneIndex).Iid;
                            presentation.Block(pfx, PresentationChannel.Property, 0.0f, 0.0f);
                            var pfx2 = actingTeam.GetLaneEntity(laneIndex).Iid;
                            presentation.Block(pfx2, PresentationChannel.Property, 0.0f, 0.0f);

                            presentation.Sequence(creatureIid,
                                                  PresentationChannel.All,
                                                  0.0f,
                                                  animTime,
                                                  () =>
                                                  {
                                                      // If the creature, the new player, its team or the
                                                      // lane is missing, Verify fails and the scene is
                                                      // left unchanged.
                                                      var go = SceneSingleton<GameController>.Instance.TryGetObject<Creature>(creatureIid);
                                                      var oldPlayObj = GameController.GetPlayer(oldPlayerIndex);
                                                      var newPlayObj = GameController.GetPlayer(newPlayerIndex);
                                                      if (XDebug.Verify(go != null && newPlayObj != null))
                                                      {
                                                          var newTeam = newPlayObj.Team;
                                                          if (XDebug.Verify(newTeam != null))
                                                          {
                                                              var newLane = newTeam.GetLaneByIndex(laneIndex);
                                                              if (XDebug.Verify(newLane != null))
                                                              {
                                                                  oldPlayObj.RemoveCreatureFromLane(go);
                                                                  go.PlayRootMotionToLane(newLane, animTime);
                                                                  go.ChangeTeam(newTeamIndex, newLane);
                                                              }
                                                          }
                                                      }
                                                  });
                        }
                    }
                }

                // Set per handled target. The result returned is the one from the last target.
                result.NoTargets = false;
                result.Success = true;
            }

            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context,
                                                  SCardAbility ability,
                                                  int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
    }
}
