using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Collects what happened while abilities were added to or removed from one entity: the
    /// source abilities that were suppressed, reinstated or removed (their grants elsewhere must
    /// follow), condition-eval transitions, and the entity's stealth and tags from before the
    /// change. SAbilities.TryScheduleOnAbilitiesChanged turns it into follow-up work.
    /// </summary>
    public struct AddOrRemoveAbilityContext
    {
        public SActivationContext ActivationContext;

        public bool HadStealth;
        public HashSet<string> OldTags;
        public bool Unsilenced;

        public HashSet<GUID> SuppressedSourceAbilities;
        public HashSet<GUID> ReinstatedSourceAbilities;
        public HashSet<GUID> RemovedSourceAbilities;

        public HashSet<GUID> AddedConditionEvalAbilities;
        public HashSet<GUID> RemovedConditionEvalAbilities;

        /// <summary>
        /// Snapshots the entity's stealth and tags before anything changes, so the owner can tell
        /// afterwards whether stealth was gained or the tag set moved.
        /// </summary>
        public AddOrRemoveAbilityContext(ref SActivationContext activationContext, ISEntity entity)
        {
            ActivationContext = activationContext;
            HadStealth = false;
            OldTags = null;
            Unsilenced = false;
            SuppressedSourceAbilities = null;
            ReinstatedSourceAbilities = null;
            RemovedSourceAbilities = null;
            AddedConditionEvalAbilities = null;
            RemovedConditionEvalAbilities = null;

            if (entity != null)
            {
                var cardData = entity.CardData;
                if (cardData != null)
                {
                    HadStealth = ISEntityExtensions.HasEffectFlag(entity, CardEffectFlag.Stealth);
                    // Copied, because the entity's tag set may be rebuilt or shared with its
                    // CardData.
                    var tags = entity.Abilities.GetTags(cardData);
                    OldTags = tags != null ? new HashSet<string>(tags) : null;
                }
            }
        }

        public void AddSuppressedSourceAbility(CardAbilityData abilityData)
        {
            if (XDebug.Verify(abilityData != null))
                XHashSet.GetOrCreate(ref SuppressedSourceAbilities).Add(abilityData.guid);
        }

        public void AddReinstatedSourceAbility(CardAbilityData abilityData)
        {
            if (XDebug.Verify(abilityData != null))
                XHashSet.GetOrCreate(ref ReinstatedSourceAbilities).Add(abilityData.guid);
        }

        public void AddRemovedSourceAbility(CardAbilityData abilityData)
        {
            if (XDebug.Verify(abilityData != null))
                XHashSet.GetOrCreate(ref RemovedSourceAbilities).Add(abilityData.guid);
        }
    }
}
