/*
 * Grants a creature one mutation picked at random by weight from a table that each subclass fills
 * once. PostProcess creates the table and calls the subclass's GenerateMutationTable, which adds
 * entries through AddMutationToTable; each entry stores its cumulative upper weight bound, and
 * totalWeight holds the sum. grantRandomMutation draws keys from the game's random generator and
 * redraws, up to MaxTries times, when a pick is ruled out by an exclusion group or by exclusivity.
 * The chosen entry then either runs as a transform ability on the target or is added to it as a
 * new ability built by setupGrantedAbility.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Grants a random mutation to a target creature.
    /// Parameters are (MutationName, Weight)+
    /// 
    /// Cards that use this effect must implement GenerateMutationTable() to add mutations
    /// to the table using AddMutationToTable()
    /// 
    /// </summary>
    public abstract class GrantRandomMutationEffect : CardEffect
    {
        /// <summary>
        /// One table entry: the ability to grant, its group (negative for none), whether it is
        /// skipped on targets that already have its effect, up to four values and the cumulative
        /// weight bound.
        /// </summary>
        protected class MutationData
        {
            public bool exclusive;
            public int abilityGroup;
            public CardAbilityData abilityData;
            /// <summary>
            /// Fixed at four slots; unfilled slots stay null, and the whole array is passed on as
            /// the granted ability's values.
            /// </summary>
            public AbilityValue[] values = new AbilityValue[4];
            public SCardAbilityCost cost;
            /// <summary>
            /// Holds the running total including this entry, not the entry's own weight: entries
            /// added with weights 3, 5 and 2 store 3, 8 and 10.
            /// </summary>
            public int weight;
            public SCardAbility.Flags AbilityFlags;

            public MutationData(bool exclusive, int abilityGroup, CardAbilityData abilityData, SCardAbility.Flags abilityFlags, int weight)
            {
                this.exclusive = exclusive;
                this.abilityGroup = abilityGroup;
                this.abilityData = abilityData;
                this.AbilityFlags = abilityFlags;
                this.weight = weight;
            }
        }

        /// <summary>
        /// The table and total belong to the effect instance and are filled on the first
        /// PostProcess; later calls reuse them.
        /// </summary>
        private List<MutationData> mutationsTable;
        private int totalWeight = 0;
        
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; }
        }

        public override string ToString()
        {
            return "GrantRandomMutationEffect";
        }

        protected abstract void GenerateMutationTable();

        /// <summary>
        /// The list must exist before GenerateMutationTable runs, because AddMutationToTable
        /// appends to it.
        /// </summary>
        public override void PostProcess(CardData cardData, int abilityIndex, CardAbilityData abilityData, int effectIndex)
        {
            if (mutationsTable == null)
            {
                mutationsTable = new List<MutationData>();
                GenerateMutationTable();
            }
        }

        /// <summary>
        /// Entries that fail a Verify are not added and do not raise totalWeight, which keeps the
        /// stored bounds in step with the total.
        /// </summary>
        protected void AddMutationToTable(bool exclusive, int abilityGroup, string name, int weight, SCardAbility.Flags abilityFlags, params AbilityValue[] values)
        {
            var mutationData = CardAbilityDatabase.Instance.GetByName(name);
            if (XDebug.Verify(mutationData != null))
            {
                if (XDebug.Verify(values.Length <= 4))
                {
                    var d = new MutationData(exclusive, abilityGroup, mutationData, abilityFlags, totalWeight + weight);

                    // For an ability whose first effect is a transform, the single value must name
                    // a card; the name is matched case-insensitively against every card in the
                    // database and replaced by that card's guid, and no other values are copied.
                    // If no card matches, values[0] stays null but the entry is still added.
                    if (CardEffect.IsTransformEffect(mutationData.effects[0].effectType))
                    {
                        if (XDebug.Verify(values.Length==1))
                        {
                            // replace the transform name with the transform base guid.
                            CardData foundCard = null;
                            
                            foreach (var cardData in CardDatabase.Instance.byguid)
                            {
                                if (string.Compare(values[0].String, cardData.Value.name, true) == 0)
                                {
                                    foundCard = cardData.Value;
                                    break;
                                }
                            }
                            if (XDebug.Verify(foundCard != null))
                            {
                                d.values[0] = new AbilityValue((long)foundCard.guid.value);
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < values.Length; i++)
                        {
                            d.values[i] = values[i];
                        }
                    }

                    mutationsTable.Add(d);

                    totalWeight += weight;
                }
            }
        }

        private SCardAbility setupGrantedAbility(SActivationContext context, SCardAbility ability, int effectIndex, MutationData data)
        {
            // Flags start from the effect's secondary flags, inherit only the two suppression
            // flags from the granting ability, then gain the entry's own flags.
            SCardAbility.Flags flags = ability.Data.effects[effectIndex].secondaryAbilityFlags;
            // propagate suppressed and parentSuppressed
            flags |= ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed);
            flags |= data.AbilityFlags;// copy the ability flags from MutationData

            // When the actor grants to itself, the mask keeps only the listed flags;
            // ExpiresWhenSourceLeaves is not among them, so the self-granted ability loses that
            // expiry.
            if ((flags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0 && context.sactor.Iid == context.STarget.Iid)
            {
                // Expiring abilities MUST contain one of the ExpireWhen flags
                // The ability is not fully formed at this point, so CreateAndApplyCreatureAbility will not know to overwrite
                // The targeted creature won't have the temporary ability from the card that created it
                flags &= SCardAbility.Flags.ExpiresAtEndOfTurn
                         | SCardAbility.Flags.ExpiresAtBeginningOfTurn
                         | SCardAbility.Flags.ExpiresTargetNextTurn
                         | SCardAbility.Flags.ExpiresWhenSourceUnoccupied
                         | SCardAbility.Flags.PersistOutOfPlay
                         | SCardAbility.Flags.GrantToDead
                         | SCardAbility.Flags.ExpiresWhenSourceNotOwner
                         | SCardAbility.Flags.ExpiresWhenSourceNotAlly
                         | SCardAbility.Flags.ExpiresWhenSourceNotEnemy
                         | SCardAbility.Flags.Unsilenceable
                         | SCardAbility.Flags.TriggersFromGraveyard
                         | SCardAbility.Flags.TriggersFromHand
                         | SCardAbility.Flags.PersistWhileEval
                         | SCardAbility.Flags.ExpiresNextTurn
                         | SCardAbility.Flags.AbilityIid
                         | SCardAbility.Flags.HideFromPreview
                         | SCardAbility.Flags.ExecuteImmediately
                         | SCardAbility.Flags.Unsourced
                         | SCardAbility.Flags.PersistToGraveyard
                         | SCardAbility.Flags.Disabled
                         | SCardAbility.Flags.IsTagRestrictedAbility
                         | SCardAbility.Flags.IsConditionEvalAffectedByChangeController
                         | SCardAbility.Flags.FailedConditionEval
                         | SCardAbility.Flags.SuppressedSourceAbility
                         | SCardAbility.Flags.AbilitySource
                         | SCardAbility.Flags.AbilitySourceUnoccupied
                         | SCardAbility.Flags.AbilitySourceRanged
                         | SCardAbility.Flags.NonBaseAbility
                         | SCardAbility.Flags.Suppressed
                         | SCardAbility.Flags.Removed;
            }
            
            // The granted ability takes the target card's reveal state, or 0 when the target has
            // no card.
            uint revealed = 0;
            if (context.STarget != null && context.STarget.HasCard)
                revealed = context.STarget.SCard.revealed;

            SCardAbility grantedAbility = new SCardAbility(data.abilityData, ability.CardGuid, data.cost, flags, data.values, context.sactor.Iid, context.sgame.GenerateAbilityIid(flags, ability.Iid), revealed);
            // Expiry is computed after construction, from the final flags and the actor's and
            // target's player indices.
            grantedAbility.SetExpiry(context.sgame, context.sactor.GetPlayerIdx(context.sgame), context.STarget.GetPlayerIdx(context.sgame));

            return grantedAbility;
        }

        /// <summary>
        /// Upper bound on draws per activation; each pick skipped for an exclusion group or for
        /// exclusivity uses one draw.
        /// </summary>
        const int MaxTries = 10;

        protected ActivationResult grantRandomMutation(ref SActivationContext context, SCardAbility ability, int effectIndex, HashSet<int> exclusionGroups = null)
        {
            // An empty table, or one whose entries all had weight 0, cannot be drawn from.
            if (totalWeight <= 0)
                return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: total weight was 0", this));

            CardAbilityData.EffectData effectData = ability.Data.effects[effectIndex];
            if (!XDebug.Verify(effectData != null))
                return new ActivationResult(ActivationResultType.Error, "grantRandomMutation() - null effect");

            for (int i = 0; i < MaxTries; ++i)
            {
                // The key is compared against the cumulative bounds: with bounds 3, 8 and 10 and
                // key 4, the comparator gives 1 against the first entry and -1 against the second,
                // so the key lies within the second entry's range.
                int key = context.sgame.rng.GenerateInt(totalWeight);
                int index = Util.Algorithm.Pick(mutationsTable, key, (k, d) =>
                {
                    if (k < d.weight) return -1;
                    else if (k == d.weight) return 0;
                    else return k - d.weight;
                });
                if (!XDebug.Verify(index < mutationsTable.Count))
                    return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: invalid pick", this));

                MutationData mutationData = mutationsTable[index];

                // If this mutation is in an exclusion group we've already seen a mutation of, skip it
                if (mutationData.abilityGroup < 0 || exclusionGroups == null || !exclusionGroups.Contains(mutationData.abilityGroup)) // -1 = no group
                {
                    // A pick whose group is already in exclusionGroups falls through to the next
                    // draw. Only creature targets are handled; any other target type ends with an
                    // error on the first usable pick.
                    if (context.STarget.ActionTargetType == ActionTarget.Type.Creature)
                    {
                        SCreature starget = context.STarget as SCreature;
                        if (starget == null)
                            return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: invalid target creature", this));

                        // Must be in play at this point
                        if (!starget.IsInPlay(context.sgame))
                            return new ActivationResult(ActivationResultType.Destroyed, null); // can't target

                        // An exclusive mutation is redrawn if the target already has its effect
                        // flags, or if its first effect keeps a cache value that is nonzero on the
                        // target.
                        if (mutationData.exclusive && (mutationData.abilityData.effectFlags != CardEffectFlagSet.None && starget.HasEffectFlag(mutationData.abilityData.effectFlags) ||
                                                       mutationData.abilityData.effects[0].Effect.HasEffectCache && starget.GetCachedValue(mutationData.abilityData.effects[0].Effect.CacheIndex) != 0))
                        {
                            continue;
                        }

                        // remember that we've already used this mutation
                        if (mutationData.abilityGroup >= 0 && exclusionGroups != null)
                        {
                            // The group is recorded before the grant, so a caller that passes the
                            // same set to several calls gets at most one mutation per group.
                            exclusionGroups.Add(mutationData.abilityGroup);
                        }

                        // The reveal step always runs with perform true; this routine has no
                        // check-only mode.
                        ActivationResult result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget, null, true);

                        // A transform runs as a separate activation on the target: a fresh context
                        // with Trigger.Activate, an ability built from the entry with all players'
                        // reveal flags, and its first effect activated directly. Its value store
                        // is copied back to the caller's context, and its result type is merged
                        // into the stealth result.
                        if (CardEffect.IsTransformEffect(mutationData.abilityData.effects[0].effectType))
                        {
                            // perform the transform
                            SActivationContext newContext = new SActivationContext(context.sgame, context.sactor, Trigger.Activate, (ISEntity)starget);
                            SCardAbility newability = new SCardAbility(mutationData.abilityData, ability.CardGuid, null, SCardAbility.Flags.None, mutationData.values, context.sactor.Iid, context.sgame.GenerateAbilityIid(effectData.secondaryAbilityFlags, ability.Iid), context.sgame.AllPlayersRevealedFlags);
                            ActivationResult newresult = mutationData.abilityData.effects[0].Effect.Activate0(ref newContext, newability, 0);
                            context.ValueStore = newContext.ValueStore;
                            MergeStealthActivationResult(ref result, newresult.Type);
                        }
                        else
                        {
                            // grant the mutation
                            SCardAbility grantedAbility = setupGrantedAbility(context, ability, effectIndex, mutationData);
                            // Any other mutation is added to the target as a new ability built by
                            // setupGrantedAbility.
                            starget.AddAbility(ref context, grantedAbility);
                        }

                        // Set for transforms too, whatever result type was merged in.
                        result.Success = true;
                        return result;
                    }
                    else
                    {
                        return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: invalid target type", this));
                    }
                }
            }

            // Reached only when every one of the MaxTries draws was skipped.
            return new ActivationResult(ActivationResultType.Error, String.Format("simulate {0}: ran out of tries", this));
        }
    }
}
