/*
 * Turns a creature in play into a different card of the same type by swapping the card behind the
 * creature entity while the creature keeps its lane and identity. Activate checks the target and
 * the resolved card, builds a memento ability holding the pre-transform card guid, fires
 * TransformBefore, swaps the card, and then either queues a visual rebuild or records card
 * tracking on reload. Afterwards it carries selected non-base abilities across, banishes the old
 * card and can restore health before firing TransformAfter. The memento's values are reused when
 * transforms chain, so the first card's guid survives.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TransformEffect : CardEffect
    {
        /// <summary>
        /// When true, the creature's health from before the swap is put back afterwards, and sap
        /// modifier abilities are carried over.
        /// </summary>
        readonly bool KeepHealth;
        /// <summary>
        /// When true, every non-base ability except the memento is re-added to the transformed
        /// creature.
        /// </summary>
        readonly bool KeepAbilities;

        public TransformEffect(bool keepHealth, bool keepAbilities)
        {
            KeepHealth = keepHealth;
            KeepAbilities = keepAbilities;
        }

        public override TargetFlagSet ValidTargetFlags
        {
            get {return new TargetFlagSet(TargetFlag.Creature); }
        }

        /// <summary>
        /// Only the target's type is checked here; liveness and the card guid are checked later in
        /// Activate.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return context.STarget.ActionTargetType == ActionTarget.Type.Creature;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            // Placement simulations fizzle before any game state is touched.
            if (context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled);

            SCreature target = context.STarget as SCreature;
            if (target == null)
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid target creature");

            // This check may also prevent retrigger from effect that transforms by auras in the past.
            //   (old aura and/or new whatever-else)
            if (!target.IsAlive)
                return new ActivationResult(ActivationResultType.Destroyed);

            // The replacement card comes from the ability's value slot at effectIndex.
            GUID cardGuid = ability.Values[effectIndex].EvaluateGuid(ref context);
            if (!cardGuid.IsValid)
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid card guid");

            // The guid is mapped to the variant that matches the target card's set and vanity flag
            // before it is looked up.
            cardGuid = CardDatabase.Instance.GetCardDataVariant(cardGuid, target.CardData.set, target.CardData.IsVanity);
            CardData cardData = CardDatabase.Instance.GetCardData(cardGuid, "TransformEffect::Activate");
            if (cardData == null)
                return new ActivationResult(ActivationResultType.Error, string.Format("simulate TransformEffect: invalid transformed creature guid 0x{0:X}", cardGuid.value));
            
            // The new card's type must equal the current card's type, so a creature can only
            // become another creature.
            if(cardData.type != target.SCard.CardData.type)
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: card transformation type mismatch.");

            if (target.lane < 0)
                return new ActivationResult(ActivationResultType.Error, "simulate TransformEffect: invalid lane index.");

            // Reveal and present happen before the swap, and this result is what Activate returns
            // at the end.
            var result = InitializeAndTryRevealStealthAndPresent(context.sgame, context.sactor, ability, context.STarget);

            // Health is read before the swap so that KeepHealth can restore it later.
            int prevHealth = target.CurHealth;

            // Built against the target before the swap; it is later used to remove abilities from
            // the old card and to schedule the abilities-changed notification.
            AddOrRemoveAbilityContext abilityContext = new AddOrRemoveAbilityContext(ref context, target);
            // This snapshot of the old card's abilities drives the carry-over loop, which runs
            // after the new card is attached.
            SCardAbility[] oldAbilities = target.Abilities.GetAbilities(target.CardData);
            
            // Built before the swap so that a fresh memento records the old card's guid rather
            // than the new one.
            SCardAbility memento = getOrCreateMemento(context, target, oldAbilities, ability, effectIndex);

            // TransformBefore triggers run while the old card is still attached.
            SAbilities.TriggerAbilities(new SActivationContext(context.sgame, context.sactor, Trigger.TransformBefore, target));

            // The new card is created straight into play as a generated card for the target's
            // owner.
            SCard newSCard = new SCard(context.sgame, cardData.guid, target.OwnerIndex, TargetZone.InPlay, CardFlags.Generated, false, true);
            SCard prevSCard = target.SCard;
            newSCard.RevealCardFaceToAllAndStealthToTeam(context.sgame);
            newSCard.BurnState = prevSCard.BurnState;

            ScenarioScript.FireEvent(GameScriptContext.InitCard(context.sgame, newSCard));
            target.SetSCard(context.sgame, newSCard);

            // Everything the sequence needs is copied into locals, because the lambda runs later,
            // when the simulation state may have moved on.
            if (context.sgame.IsPresentation)
            {
                using (Presentation loc=new Presentation("TransformEffect"))
                {
                    GameController.Instance.PendingDestruction.Add(prevSCard.Iid);

                    int oldCardControllerIndex = prevSCard.owner;
                    IID oldIid = prevSCard.iid;
                    GUID oldCardGuid = prevSCard.CardGuid;
                    BurnState oldCardBurnState = prevSCard.BurnState;
                    CardFlags oldCardFlags = prevSCard.Flags;

                    IID transformedCardIid = newSCard.Iid;
                    CardData transformedCardData = newSCard.CardData;
                    IID creatureIid = target.Iid;
                    int attack = target.Attack;
                    int curHealth = target.CurHealth;
                    int maxHealth = target.MaxHealth;
                    BurnState burnState = newSCard.BurnState;
                    CardFlags cardFlags = newSCard.Flags;
                    uint revealed = newSCard.revealed;
                    uint revealedStealth = newSCard.revealedStealth;
                    // Only the flags in PresentMask are passed to the view.
                    SCreature.CreatureFlags creatureFlags = target.flags & SCreature.CreatureFlags.PresentMask;
                    Creature.PresentationFlag presentationFlags = target.GetPresentationFlags(context.sgame);
                    ushort standardActions = target.StandardActions;
                    ushort moveActions = target.MoveActions;
                    // This clone is taken before the carry-over loop below adds or removes
                    // abilities.
                    SAbilities creatureAbilities = target.Abilities.Clone();

                    loc.Block(target.scard.Iid, PresentationChannel.Property);
                    loc.Sequence(creatureIid, 0f, () =>
                    {                          
                        Player oldPlayer = GameController.GetPlayer(oldCardControllerIndex);
                        Creature creature = GameController.Instance.GetObject<Creature>(creatureIid);
                        // If the creature view or the old owner's player is gone by the time the
                        // sequence runs, nothing is rebuilt.
                        if (XDebug.Verify(creature != null && oldPlayer != null)) // If creature is dead or whatever scenario that'll failed at this point.... we just bail
                        {
                            Card newCard = Card.Instantiate(transformedCardData);
                            if (XDebug.Verify(newCard != null))
                            {
                                newCard.Init(transformedCardIid, transformedCardData, burnState, oldCardControllerIndex /*ownerIndex*/,
                                             cardFlags, revealed, revealedStealth, true, true);
                                newCard.SetState(CardState.InPlay);
                                newCard.SetActive(false);

                                BaseCard oldCard = creature.Card;
                                if (XDebug.Verify(oldCard != null))
                                {
                                    // The old card is tracked as banished before its object is
                                    // destroyed.
                                    GameController.TrackCard(oldCardControllerIndex, //PlayerIndex
                                        oldCardControllerIndex, //PlayerOriginal
                                        oldIid,
                                        oldCardGuid,
                                        oldCardBurnState,
                                        oldCardFlags,
                                        GameController.Instance.SGame.AllPlayersRevealedFlags,
                                        CardTracker.TrackedZone.Banished);
                                    UnityEngine.Object.Destroy(oldCard.gameObject);
                                }
                                // The new card is tracked as in play, with the old controller as
                                // player index and the creature's current controller as original
                                // player.
                                GameController.TrackCard(oldCardControllerIndex, //PlayerIndex
                                    creature.Controller.Index, //PlayerOriginal
                                    transformedCardIid,
                                    transformedCardData.guid,
                                    burnState,
                                    cardFlags,
                                    GameController.Instance.SGame.AllPlayersRevealedFlags,
                                    CardTracker.TrackedZone.InPlay);

                                // The captured simulation values are copied onto the creature
                                // view, and then its text, lane line and action indicators are
                                // refreshed.
                                creature.PresentationFlags = presentationFlags;
                                creature.SetCard(newCard);
                                creature.Attack = attack;
                                creature.SetHealth(curHealth, maxHealth);
                                creature.Flags = creatureFlags;
                                creature.StandardActions = standardActions;
                                creature.MoveActions = moveActions;
                                creature.OverwriteAbilities(creatureAbilities);
                                creature.SetupAttackHealthText();
                                creature.UpdateLaneLine();
                                creature.Team.UpdateCreatureActionIndicators();
                            }
                        }
                    });
                }
            }
            else if (context.sgame.IsPopulateOnReload)
            {
                // When populating on reload, the same banished and in-play tracking records are
                // written without building any visuals.
                if (prevSCard != null)
                    GameController.TrackCard(prevSCard.owner, //PlayerIndex
                    prevSCard.owner, //PlayerOriginal
                    prevSCard.Iid,
                    prevSCard.cardguid,
                    prevSCard.BurnState,
                    prevSCard.Flags,
                    context.sgame.AllPlayersRevealedFlags,
                    CardTracker.TrackedZone.Banished);

                GameController.TrackCard(newSCard.owner, //PlayerIndex
                    target.GetPlayerIdx(context.sgame), //PlayerOriginal
                    newSCard.Iid,
                    newSCard.cardguid,
                    newSCard.BurnState,
                    newSCard.Flags,
                    context.sgame.AllPlayersRevealedFlags,
                    CardTracker.TrackedZone.InPlay);
            }

            CardAbilityData adbSapModifier = CardAbilityDatabase.Instance.SapModifier;
            CardAbilityData adbTransformationMemento = CardAbilityDatabase.Instance.TransformationMemento;
            // Base abilities are never copied. The memento is skipped because a fresh one is added
            // after the loop. A non-base ability is copied when KeepAbilities is set, or when it
            // expires with its source and that source is some other entity, such as an aura from
            // another creature. With KeepHealth, sap modifiers are copied as well.
            for(int i = 0; i < oldAbilities.Length; ++i)
            {
                bool added = false;
                SCardAbility a = oldAbilities[i];
                if(a.IsNonBase)
                {
                    if(a.Data != adbTransformationMemento) // Don't copy the transform memento...is already copied already!
                    {
                        if (KeepAbilities || (a.ExpiresWhenSourceLeaves && a.Source != target.Iid))
                        {
                            target.AddAbility(ref context, a);
                            added = true;
                        }
                        else if (KeepHealth && oldAbilities[i].Data == adbSapModifier)
                        {
                            target.AddAbility(ref context, a);
                            added = true;
                        }
                    }
                }

                // Abilities that were not carried over and have the AbilitySource flag are removed
                // from the previous card through abilityContext.
                if (!added && (a.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
                    prevSCard.Abilities.RemoveAbility(prevSCard.CardData, a, ref abilityContext);
            }
            
            // Added after the loop, so the creature always ends with exactly this memento, unless
            // creating it failed verification and returned null.
            if (memento != null)
                target.AddAbility(ref context, memento);

            // Scheduled once, after all adds and removes are done.
            SAbilities.TryScheduleOnAbilitiesChanged(ref abilityContext, target);

            // The old card is banished and dropped from the game's entities only after its
            // abilities have been handled.
            prevSCard.Zone = TargetZone.Banished;
            context.sgame.RemoveEntity(prevSCard.Iid);
            
            // Restore health value
            if(KeepHealth)
            {
                // Base and temporary health are zeroed and prevHealth is then added back, so the
                // health measured before the swap replaces the new card's value.
                target.BaseHealth = 0;
                target.TemporaryHealth = 0;
                target.HealthIncrementBaseTemporary(context.sgame, prevHealth);
                target.SequenceHealthUpdate(context.sgame, false);
            }

            // TransformAfter triggers get the original value store, unlike TransformBefore.
            SAbilities.TriggerAbilities(new SActivationContext(context.sgame, context.sactor, Trigger.TransformAfter, target, context.ValueStore));
            return result;
        }

        /// <summary>
        /// Searches the old abilities for an existing memento and reuses its values, so after A→B→C
        /// the memento still holds A's guid. It returns null if verification fails.
        /// </summary>
        SCardAbility getOrCreateMemento(SActivationContext context, SCreature target, SCardAbility[] oldAbilities, SCardAbility ability, int effectIndex)
        {
            if (!XDebug.Verify(CardAbilityDatabase.Instance.TransformationMemento != null && target != null && target.HasCard))
                return null;

            AbilityValue[] oldValues = null;
            CardAbilityData adbTransformMemento = CardAbilityDatabase.Instance.TransformationMemento;

            if (oldAbilities != null)
            {
                for (int i = 0; i < oldAbilities.Length; ++i)
                {
                    if (oldAbilities[i].Data == adbTransformMemento)
                    {
                        oldValues = oldAbilities[i].Values;
                        break;
                    }
                }
            }

            return setupTransformMementoAbility(context, target, ability, effectIndex, oldValues);
        }

        SCardAbility setupTransformMementoAbility(SActivationContext context, SCreature target, SCardAbility ability, int effectIndex, AbilityValue[] values)
        {
            if (!XDebug.Verify(CardAbilityDatabase.Instance.TransformationMemento != null && target != null && target.HasCard))
                return null;

            CardAbilityData memento = CardAbilityDatabase.Instance.TransformationMemento;
            // The memento persists out of play, cannot be silenced and counts as non-base, so the
            // carry-over loop sees it as non-base on a later transform.
            const SCardAbility.Flags A_N_P = SCardAbility.Flags.PersistOutOfPlay |
                                         SCardAbility.Flags.Unsilenceable |
                                         SCardAbility.Flags.NonBaseAbility;

            // With no earlier memento, four value slots are made and only the first is filled,
            // with the current card's guid.
            if (values == null)
            {
                values = new AbilityValue[4];
                values[0] = new AbilityValue(target.SCard.CardGuid.value);
            }

            // The memento's source is the acting entity, and its iid is generated from the
            // triggering ability's iid.
            return new SCardAbility(memento, ability.CardGuid, null, A_N_P, values, context.sactor.Iid, context.sgame.GenerateAbilityIid(A_N_P, ability.Iid), context.sgame.AllPlayersRevealedFlags);
        }
    }
}
