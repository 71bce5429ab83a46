/*
 * Slides the target player's team creatures, lane enchantments or both toward one end of the lane
 * row, closing the gaps, in the direction picked at cast time. InternalActivate serves both
 * CanTarget, where perform is false and only the checks run, and Activate, where perform is true.
 * When performing, it reads the casting choice and walks the lanes from the chosen end. Each
 * entity is moved in the simulation at once and recorded in a MoveContext list. Move triggers then
 * fire for every recorded move, and presentation sequences replay the same moves on the client
 * objects.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    class MarchingOrdersEffect : CardEffect
    {
        /// <summary>
        /// Holds one move already made in the simulation, which the trigger loop and the
        /// presentation later replay in the same order.
        /// </summary>
        private struct MoveContext
        {
            public readonly IID Iid;
            public readonly int LaneSrc;
            public readonly int LaneDst;

            public MoveContext(IID iid, int laneSrc, int laneDst)
            {
                Iid = iid;
                LaneSrc = laneSrc;
                LaneDst = laneDst;
            }
        }

        /// <summary>
        /// The two flags are independent. Each kind is packed with its own destination cursor, so
        /// creatures and enchantments never block each other.
        /// </summary>
        private bool includeCreatures;
        private bool includeEnchantments;

        public MarchingOrdersEffect(bool includeCreatures, bool includeEnchantments)
        {
            this.includeCreatures = includeCreatures;
            this.includeEnchantments = includeEnchantments;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.AnyRelation | TargetFlag.Player;
            }
        }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            // Runs the same checks as Activate with perform false, so nothing moves. Any result
            // without an error counts as targetable.
            return InternalActivate(ref context, ability, false).Error == null;
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, bool perform)
        {
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);

            SPlayer starget = context.STarget as SPlayer;
            if (starget == null)
                return new ActivationResult(ActivationResultType.Error, "simulate MarchingOrders: invalid player");

            STeam sTargetTeam = starget.Team;
            if (sTargetTeam == null)
                return new ActivationResult(ActivationResultType.Error, "simulate MarchingOrders: null team");

            // Passing perform means stealth reveal and presentation happen only on a real
            // activation.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, perform);
            if (perform)
            {
                // Right is the default. A stored "CastingChoice" changes it only when it is an int
                // that is defined in CastingChoice and equals Left.
                CastingChoice choice = CastingChoice.Right;
                object choiceValues = null;
                if (context.ValueStore != null)
                {
                    context.ValueStore.TryGetValue("CastingChoice", out choiceValues);
                    if (XDebug.Verify(choiceValues is int))
                    {
                        int choiceAs_int = (int)choiceValues;
                        if (Enum.IsDefined(typeof(CastingChoice), choiceValues))
                        {
                            switch (choiceAs_int)
                            {
                                case (int)CastingChoice.Left:
                                    choice = CastingChoice.Left;
                                    break;
                            }
                        }
                    }
                }

                // Build a list of the creatures that need to change positions. We cannot do this in-place. (
                // it may be possible to do it in-place if we instead reset the pos of a non-changing lane index for the move target)
                List<MoveContext> moves = new List<MoveContext>();
                int laneIdxFirst, laneIdxLast;
                starget.GetLaneIndexes(out laneIdxFirst, out laneIdxLast);
                int laneIdxByCasting = 0;
                int laneIdxByCastingEnd, laneIdxByCastingDelta;
                // Right starts at the last lane and steps down to the first; Left starts at the
                // first and steps up.
                if (choice == CastingChoice.Right)
                {
                    laneIdxByCasting = laneIdxLast;
                    laneIdxByCastingEnd  = laneIdxFirst;
                    laneIdxByCastingDelta = -1;
                }
                else
                {
                    laneIdxByCasting = laneIdxFirst;
                    laneIdxByCastingEnd = laneIdxLast;
                    laneIdxByCastingDelta = 1;
                }

                // The end test compares with one step past the end lane, so the end lane is
                // visited too. For lanes 0 to 4 with Right, the start is 4 and the delta is -1, so
                // the loop visits 4, 3, 2, 1 and 0 and stops at -1. Both destination cursors begin
                // at the starting lane.
                for (int laneIdx = laneIdxByCasting, laneDstCreature = laneIdxByCasting, laneDstEnchantement = laneIdxByCasting; laneIdx != (laneIdxByCastingEnd + laneIdxByCastingDelta); laneIdx += laneIdxByCastingDelta)
                {
                    // TryMove changes lane occupancy at once, so later emptiness checks in this
                    // loop see the packed positions.
                    if (includeCreatures)
                        TryMove<SCreature>(laneIdx, ref laneDstCreature, laneIdxByCastingDelta, moves, sTargetTeam.GetCreatureFromLane, sTargetTeam.RemoveCreatureFromLane, sTargetTeam.AddCreatureToLane);
                    if (includeEnchantments)
                        TryMove<SLaneEnchantment>(laneIdx, ref laneDstEnchantement, laneIdxByCastingDelta, moves, sTargetTeam.GetEnchantmentFromLane, sTargetTeam.RemoveEnchantmentFromLane, sTargetTeam.AddEnchantmentToLane);
                }

                // Moved entities need their on move triggers before we enter the animation simulation phase (we can't wait for this to happen / be actually triggered which will undo the moves from first loop)
                foreach (var move in moves)
                {
                    // Triggers fire only after the whole pass, in the order the moves were
                    // recorded, each with its source and destination lane.
                    ISEntity sEntity = context.sgame.GetEntity(move.Iid);
                    SAbilities.TriggerAbilities(new SActivationContext(context.sgame, sEntity, Trigger.Move, sEntity, move.LaneSrc, move.LaneDst));
                    // Only creatures are flagged as moved this turn; enchantments get the trigger
                    // alone.
                    if (sEntity.ActionTargetType == ActionTarget.Type.Creature)
                    {
                        SCreature sCreature = sEntity as SCreature;
                        if (sCreature != null)
                            sCreature.MovedThisTurn = true;
                    }
                }

                // Present the entity movements
                if (context.sgame.IsPresentation && moves.Count > 0)
                {
                    using (Presentation presentation = Presentation.Build(context.sgame, "MarchingOrders.InternalActivate"))
                    {
                        int playerIndex = starget.Index;

                        float length = 0.75f;
                        foreach (var move in moves)
                        {
                            // Block updates to the laneDst's until our creature / laneenchantment has completed the move, otherwise they
                            //  corrupt into a stack as they overlap each and wait for each other.
                            IID blockIid = sTargetTeam.GetLaneEntity(move.LaneDst).Iid;
                            // Only the Property channel of the destination lane entity is blocked;
                            // the moving entity animates on its own Position and Fx channels.
                            presentation.Block(blockIid,        PresentationChannel.Property);
                            // Each move gets a 0.75 second sequence. The callback looks up the
                            // client player and object at playback time and skips the move when
                            // either is missing.
                            presentation.Sequence(move.Iid, PresentationChannel.Position | PresentationChannel.Fx, 0, length, () =>
                                {
                                    if (GameController.Instance.Players.IsValidIdx(playerIndex))
                                    {
                                        Player player = GameController.GetPlayer(playerIndex);
                                        if (player != null)
                                        {
                                            MonoBehaviour pEntity = GameController.Instance.TryGetObject<MonoBehaviour>(move.Iid);

                                            Creature pCreature = pEntity as Creature;
                                            if (pCreature != null)
                                            {
                                                player.RemoveCreatureFromLane(pCreature);
                                                // The creature keeps its current lane line in the
                                                // new lane and is flagged as moved, matching the
                                                // simulation flag set above.
                                                player.AddCreatureToLane(pCreature, player.GetLaneByIndex(move.LaneDst), pCreature.GetLaneLine(), true);
                                                pCreature.Flags |= SCreature.CreatureFlags.MovedThisTurn;
                                            }
                                            else
                                            {
                                                LaneEnchantment pEnchantment = pEntity as LaneEnchantment;
                                                if (pEnchantment != null)
                                                {
                                                    player.RemoveEnchantmentFromLane(pEnchantment);
                                                    player.AddEnchantmentToLane(pEnchantment, player.GetLaneByIndex(move.LaneDst));
                                                    pEnchantment.SetupArt(pEnchantment.CardData, player.GetLaneByIndex(move.LaneDst));  // Re-setup the art so the enchantment is attached to its newly occupied lane.
                                                }
                                            }
                                        }
                                    }
                                }
                            );
                        }
                    }
                }
            }

            result.Success = true;  // Failure cases have already returned, otherwise mark successful cast.
            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, true);
        }

        /// <summary>
        /// Packs one kind of entity. When laneSrc holds an entity, it moves to laneDst only if
        /// laneDst is empty, and laneDst then advances by dir whether or not a move happened.
        /// Example with Right, lanes 0 to 4 and creatures in 4 and 1: at lane 4 the cursor points
        /// to the creature itself, so nothing moves and the cursor goes to 3. Lanes 3 and 2 are
        /// empty. At lane 1, lane 3 is empty, so the move 1 to 3 is recorded and the cursor goes to
        /// 2.
        /// </summary>
        private void TryMove<TSEntity>(int laneSrc, ref int laneDst, int dir, List<MoveContext> moves, Func<int, TSEntity> getFromLane, Action<TSEntity> removeFromLane, Action<TSEntity, int> addToLane) where TSEntity : ISEntity
        {
            TSEntity entity = getFromLane(laneSrc);
            if (entity != null)
            {
                if (getFromLane(laneDst) == null)
                {
                    removeFromLane(entity);
                    addToLane(entity, laneDst);
                    moves.Add(new MoveContext(entity.Iid, laneSrc, laneDst));
                }
                laneDst += dir;
            }
        }
    }
}
