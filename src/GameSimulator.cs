/*
 * Drains the game's trigger queue by dequeuing nodes and dispatching each by node type, mostly to
 * the acting entity in the node's context; handlers may enqueue more nodes, which the same loop
 * picks up. Once the queue is empty, creatures with pending on-add or on-remove abilities are
 * processed and the drain restarts. When the caller asks, a pending current phase state is then
 * activated and whatever it queued is drained too. One counter caps the total dequeues for the
 * whole call. The method returns null on success, or an error string that stops processing at
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using UID = BrisaTec.IID;

namespace BrisaTec.Ccg
{
    public partial class GameSimulator
    {
        /// <summary>
        /// Process trigger queue, until it is empty, including activating all pending phase states (final phase)
        /// </summary>
        public static string ProcessTriggerQueue(SGame sgame, bool activatePendingPhaseStates = false)
        {
            // Declared outside both loops, so it counts every node dequeued during this call,
            // across restarts caused by pending abilities and phase state activation, not per pass
            // over the queue.
            int safeGuard = 0;

            // Outer loop: each pass drains the queue and then checks the two follow-up sources of
            // work. A pass ends in `continue` when those sources may have produced new nodes, and
            // in `break` when nothing is left to do.
            while (true)
            {
                // Handlers called below may enqueue new nodes, so the count is re-read on every
                // iteration and newly added nodes are processed in this same drain, behind the
                // ones already waiting.
                while (sgame.TriggerQueue.Count > 0)
                {
                    // The post-increment compares the old value. Checks see 0, 1, … 1000 and pass,
                    // so 1001 nodes are processed. The check for the 1002nd node sees 1001, which
                    // is greater than 1000, and processing aborts.
                    if (safeGuard++ > 1000)
                    {
                        // Builds a comma-separated dump of every node still waiting, so the report
                        // shows which nodes kept feeding the queue.
                        var sb = new StringBuilder();
                        foreach (var node in sgame.TriggerQueue)
                        {
                            sb.AppendFormat("{0}, ", node);
                        }
                        // A constant false condition, so this check always fails and hands over
                        // the queue dump as its message argument.
                        XDebug.Verify(false, "Trigger queue recursion guard reached! Queue: {0}", sb.ToString());
                        // Unlike the error return from an activated ability, this path empties the
                        // queue before returning, so a later call does not resume the same runaway
                        // chain.
                        sgame.TriggerQueue.Clear();

                        // A non-null return tells the caller that processing failed. The
                        // pending-ability and phase-state steps further down are skipped.
                        return "Trigger queue recursion guard reached";
                    }

                    // The node leaves the queue before its handler runs. A handler that
                    // re-enqueues work therefore adds a fresh node at the back rather than looping
                    // on this one.
                    var node_ = sgame.TriggerQueue.Dequeue();

                    // No default branch: a node whose type matches none of the cases below is
                    // dequeued and dropped without any message. Most cases pick a handler from the
                    // runtime class of `context.sactor`, chosen by its `ActionTargetType`.
                    switch (node_.type)
                    {
                        // Only this case can end the whole method early, through the error string
                        // returned by the ability activation.
                        case TriggerQueueNode.Type.ActivateAbility:
                            {
                                var node1 = node_ as TriggerQueueNodeActivateAbility;
                                // The `as` cast yields null when the node's type tag does not
                                // match its class; the branch then runs only if Verify lets it
                                // through, otherwise the node is skipped.
                                if (XDebug.Verify(node1 != null))
                                {
                                    // Ability activation returns null on success or an error
                                    // message.
                                    var error = node1.Activate();
                                    // Returning here leaves any nodes still queued behind this one
                                    // in place, because the queue is not cleared on this path.
                                    if (error != null)
                                        return error;
                                }
                                break;
                            }
                        // This case and the next two share the node class
                        // `TriggerQueueNodeUpdateAbilities` and differ only in which `SAbilities`
                        // operation receives the node's source and ability ids. The context is
                        // passed by reference to the node's own field.
                        case TriggerQueueNode.Type.SuppressedSourceAbilities:
                            {
                                // The same type-tag and class check as for ability activation: a
                                // mismatched node is skipped.
                                var node1 = node_ as TriggerQueueNodeUpdateAbilities;
                                if (XDebug.Verify(node1 != null))
                                    SAbilities.SuppressSourcedAbilities(ref node1.context, node1.Source, node1.AbilityGuids);
                                break;
                            }
                        case TriggerQueueNode.Type.UnsuppressSourcedAbilities:
                            {
                                var node1 = node_ as TriggerQueueNodeUpdateAbilities;
                                if (XDebug.Verify(node1 != null))
                                    SAbilities.UnsuppressSourcedAbilities(ref node1.context, node1.Source, node1.AbilityGuids);
                                break;
                            }
                        case TriggerQueueNode.Type.RemoveSourcedAbilities:
                            {
                                var node1 = node_ as TriggerQueueNodeUpdateAbilities;
                                if (XDebug.Verify(node1 != null))
                                    SAbilities.RemoveSourcedAbilities(ref node1.context, node1.Source, node1.AbilityGuids);
                                break;
                            }
                        // From here on, cases read the acting entity from `context.sactor` and
                        // choose a handler by its declared target type. Each `as` cast is checked,
                        // so an entity whose type tag disagrees with its class is skipped.
                        case TriggerQueueNode.Type.UpdateConditionalEvalAbilities:
                            // For conditional abilities, only creatures, player modifiers and
                            // players are handled. Other actor types fall through to the warning.
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.UpdateConditionalAbilities(ref node_.context);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier)
                            {
                                var node1 = node_.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(node1 != null))
                                    node1.UpdateConditionalAbilities(ref node_.context);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Player)
                            {
                                var node1 = node_.context.sactor as SPlayer;
                                if (XDebug.Verify(node1 != null))
                                    node1.UpdateConditionalAbilities(ref node_.context);
                            }
                            else
                            {
                                // Logs a warning only: the node is already dequeued and is not
                                // retried.
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.UpdateConditionalEvalAbilities");
                            }
                            break;
                        // Only creatures and lane enchantments take abilities on moving into
                        // range. Any other actor is logged and skipped.
                        case TriggerQueueNode.Type.AddMovingIntoRangeAbilities:

                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.AddMovingIntoRangeAbilities(ref node_.context);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.AddMovingIntoRangeAbilities(ref node_.context);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.AddMovingIntoRangeAbilities");
                            }
                            break;

                        // This case and the four that follow call the same
                        // `RemoveExpiredAbilities` with a different ability flag. They pass the
                        // context's `STarget` as the third argument, and each handles its own set
                        // of actor types.
                        case TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities:

                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier)
                            {
                                var node1 = node_.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Card)
                            {
                                // Cards are the only actor whose removal call is not given the raw
                                // context. Removal on a card needs an `AddOrRemoveAbilityContext`.
                                var node1 = node_.context.sactor as SCard;
                                if (XDebug.Verify(node1 != null))
                                {
                                    // Wraps the node's context, by reference, together with the
                                    // card. The wrapper, rather than `node_.context`, is what the
                                    // card's removal call receives.
                                    var ctx = new AddOrRemoveAbilityContext(ref node_.context, node1);
                                    node1.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.ExpiresWhenSourceLeaves, node_.context.STarget);
                                }
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Player)
                            {
                                var node1 = node_.context.sactor as SPlayer;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities");
                            }
                            break;

                        // Same actor dispatch as the source-leaves case, for the flag
                        // `ExpiresWhenSourceUnoccupied`: creature, lane enchantment, player
                        // modifier, card or player.
                        case TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities:

                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier)
                            {
                                var node1 = node_.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Card)
                            {
                                var node1 = node_.context.sactor as SCard;
                                if (XDebug.Verify(node1 != null))
                                {
                                    var ctx = new AddOrRemoveAbilityContext(ref node_.context, node1);
                                    node1.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node_.context.STarget);
                                }
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Player)
                            {
                                var node1 = node_.context.sactor as SPlayer;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities");
                            }
                            break;

                        // Out-of-range expiry is handled only for creatures and lane enchantments,
                        // mirroring the two actor types that receive abilities on moving into
                        // range.
                        case TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities:

                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceOutOfRange, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceOutOfRange, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities");
                            }
                            break;

                        // Relation-change expiry supports the same five actor types as the
                        // source-leaves and unoccupied cases, including the card wrapper path.
                        case TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities:

                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier)
                            {
                                var node1 = node_.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Card)
                            {
                                var node1 = node_.context.sactor as SCard;
                                if (XDebug.Verify(node1 != null))
                                {
                                    var ctx = new AddOrRemoveAbilityContext(ref node_.context, node1);
                                    node1.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node_.context.STarget);
                                }
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Player)
                            {
                                var node1 = node_.context.sactor as SPlayer;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities");
                            }
                            break;

                        // Tag-restricted abilities are removed through the same expiry call, with
                        // `IsTagRestrictedAbility` as the flag. All five actor types are
                        // supported.
                        case TriggerQueueNode.Type.ExpireTagRestrictedAbilities:

                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.IsTagRestrictedAbility, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.IsTagRestrictedAbility, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier)
                            {
                                var node1 = node_.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.IsTagRestrictedAbility, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Card)
                            {
                                var node1 = node_.context.sactor as SCard;
                                if (XDebug.Verify(node1 != null))
                                {
                                    var ctx = new AddOrRemoveAbilityContext(ref node_.context, node1);
                                    node1.RemoveExpiredAbilities(ref ctx, SCardAbility.Flags.IsTagRestrictedAbility, node_.context.STarget);
                                }
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Player)
                            {
                                var node1 = node_.context.sactor as SPlayer;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.IsTagRestrictedAbility, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.ExpireTagRestrictedAbilities");
                            }
                            break;

                        // Checked with the `PersistWhileEval` flag on creatures, lane enchantments
                        // and player modifiers only. Cards and players reach the warning.
                        case TriggerQueueNode.Type.CheckPersistWhileEvalAbilities:
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.PersistWhileEval, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.PersistWhileEval, node_.context.STarget);
                            }
                            else if (node_.context.sactor.ActionTargetType == ActionTarget.Type.PlayerModifier)
                            {
                                var node1 = node_.context.sactor as SPlayerModifier;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.PersistWhileEval, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.CheckPersistWhileEvalAbilities");
                            }
                            break;

                        // Creature-only: entering play is finalized here, after the nodes queued
                        // before this one have run.
                        case TriggerQueueNode.Type.FinalizeEnterPlay:
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.FinalizeEnterPlay(ref node_.context);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeEnterPlay");
                            }
                            break;

                        // This case and the next differ only in the boolean passed to
                        // `FinalizeDeath`: true here, false for the plain `FinalizeDeath` node
                        // type.
                        case TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay:
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.FinalizeDeath(ref node_.context, true);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeDeathRemoveFromPlay");
                            }
                            break;

                        // Same creature-only handler as above, called with false.
                        case TriggerQueueNode.Type.FinalizeDeath:
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                            {
                                var node1 = node_.context.sactor as SCreature;
                                if (XDebug.Verify(node1 != null))
                                    node1.FinalizeDeath(ref node_.context, false);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.FinalizeDeath");
                            }
                            break;

                        // Handled only for players. It removes abilities flagged
                        // `ExpiresWhenSourceLeaves`, the same call the source-leaves case makes
                        // for a player actor.
                        case TriggerQueueNode.Type.LeavePlay:
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.Player)
                            {
                                var node1 = node_.context.sactor as SPlayer;
                                if (XDebug.Verify(node1 != null))
                                    node1.RemoveExpiredAbilities(ref node_.context, SCardAbility.Flags.ExpiresWhenSourceLeaves, node_.context.STarget);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.LeavePlay");
                            }
                            break;

                        // Only lane enchantments are accepted. The cast result serves just as a
                        // check, and the abilities are triggered from the node's context.
                        case TriggerQueueNode.Type.Occupied:
                            if (node_.context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                            {
                                var node1 = node_.context.sactor as SLaneEnchantment;
                                if (XDebug.Verify(node1 != null))
                                    SAbilities.TriggerAbilities(node_.context);
                            }
                            else
                            {
                                XDebug.LogWarning("Unhandled actor type for TriggerQueueNode.Type.Occupied");
                            }
                            break;
                        // The only case that reads its target from `STarget` instead of `sactor`.
                        // The node must be a damage node and the target must be a player, or
                        // nothing happens.
                        case TriggerQueueNode.Type.DamageArtifacts:
                            {
                                // Supplies the damage amount; null if the node's class does not
                                // match its type tag.
                                var node1 = node_ as TriggerQueueNodeDamageArtifacts;
                                var target = node_.context.STarget as SPlayer;

                                // Both conditions are verified together, so a null from either
                                // cast skips the damage.
                                if (XDebug.Verify(node1 != null && target != null))
                                {
                                    target.DealDamageToArtifacts(node_.context.sgame, node1.Damage);
                                }
                                break;
                            }
                    }
                }

                // This block of code is for moving pending on add or removal abilities to the trigger queue.
                // NOTE: We also check if the source creature is in play and still alive.
                if (sgame.PendingOnAddRemoveAbilities.Count > 0)
                {
                    // Reached only once the queue is empty. Each creature id handed back is looked
                    // up again, because the creature may have left play or died while earlier
                    // nodes ran.
                    foreach (var creatureId in sgame.ExchangePendingOnAddRemoveAbilities())
                    {
                        // Yields null for an id with no matching creature, which the next check
                        // filters out.
                        var srcCreature = sgame.GetEntity<SCreature>(creatureId);
                        // A creature that is missing, out of play or dead is passed over without
                        // processing its pending abilities.
                        if (srcCreature != null && srcCreature.IsInPlay(sgame) && srcCreature.IsAlive)
                        {
                            srcCreature.ProcessPendingOnAddOrRemoveAbilities(sgame);
                        }
                    }

                    // The processing above may have queued new nodes, so the outer loop restarts
                    // to drain them. This happens whenever the pending set was non-empty at the
                    // check, even if no creature qualified.
                    continue;
                }
                // Phase states are considered only after both the queue and the pending abilities
                // are empty, so an activation sees the board with all earlier triggers resolved.
                var state = sgame.CurrentPhaseState;
                // The null-conditional compared with true treats a missing phase state the same as
                // one that is not pending.
                if (activatePendingPhaseStates && state?.Pending == true)
                {
                    // Activation runs at most once per pass. If it queued nodes, the loop drains
                    // them and checks the current phase state again, which may activate another
                    // pending state.
                    state.Activate(sgame);

                    // We need to resolve the trigger queue from the activation, if there are no queued items
                    // to be dequeued, we are legitimately finished, so we don't need another dequeue cycle.
                    if (sgame.TriggerQueue.Count > 0)
                    {
                        // Restarting here also reapplies the shared guard counter to the nodes
                        // produced by the activation.
                        continue;
                    }
                }
                // Reached when the queue is empty and there are no pending abilities, and either
                // activation was not requested, no state was pending, or the activation queued
                // nothing.
                break;
            }

            // Null signals that every queued node, and every activation requested, completed
            // without error.
            return null;
        }
    }
}
