/*
 * Places a generated card as a player modifier into a chosen modifier slot of a player, either
 * stacking it on an existing modifier of the same base card or replacing whatever occupies that
 * slot. CanTarget and Activate share one routine. With perform false it only runs the slot, guid
 * and stacking checks and reports an error or success. With perform true it also creates the card,
 * fires the card-init script event, updates the player's modifier slots and queues presentation
 * sequences. Those sequences read only values captured beforehand and look their objects up again
 * by iid.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BrisaTec.Ccg
{
    internal class GrantPlayerModifier : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get { return TargetFlagPreset.AnyRelation | TargetFlag.PlayerModifierSlot; }
        }

        /// <summary>
        /// Runs the full check path with perform false, so nothing in the game changes; any result
        /// without an error message counts as targetable, including Fizzled during placement.
        /// </summary>
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            return InternalActivate(ref context, ability, effectIndex, false).Error == null;
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            SGame sgame = context.sgame;
            if (sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.Fizzled, null);// can't target

            SPlayerModifierSlot sslot = context.STarget as SPlayerModifierSlot;
            if (sslot == null)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot");
            SPlayer targetPlayer = sgame.GetPlayer(sslot.GetPlayerIdx(sgame));
            if (targetPlayer == null)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid player");
            // The index must lie in 0 to PlayerModifiersMax - 1 for the player that owns the slot;
            // with a maximum of 3, index 3 is rejected.
            if (sslot.SlotIndex < 0 || sslot.SlotIndex >= targetPlayer.PlayerModifiersMax)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot index");
            // The modifier to grant is the effect's value at effectIndex evaluated against this
            // context, so it can differ per activation.
            GUID playerModifierGuid = ability.Values[effectIndex].EvaluateGuid(ref context);

            if (!playerModifierGuid.IsValid)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid player modifier guid");

            var playerModifierData = Util.MTSingleton<CardDatabase>.Instance.GetCardData(playerModifierGuid, "");
            if (playerModifierData == null)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: unknown player modifier");

            // only works for player modifiers with the StackingArtifact flag.
            bool onlyStackOnSameSlot = playerModifierData.EffectFlags.HasFlags(CardEffectFlag.StackingArtifact);

            int prevSlotIndex = sslot.SlotIndex;
            // Stacking compares base card guids, not the exact guid, so variants of one base card
            // count as the same modifier.
            GUID baseCardGuid = CardDatabase.Instance.GetBaseCard(playerModifierGuid);

            // For stacking modifiers the first modifier of the same base card decides: in the
            // chosen slot the grant may stack there, in another slot the target is rejected so one
            // base card does not hold two slots; with no match any slot passes.
            if (onlyStackOnSameSlot)
            {
                // Ensure we're granting to a free or stackable slot
                foreach (SPlayerModifier eachPlayerModifier in targetPlayer.PlayerModifiers)
                {
                    if (eachPlayerModifier != null && eachPlayerModifier.BaseGuid == baseCardGuid)
                    {
                        if (eachPlayerModifier.SlotIndex == prevSlotIndex)
                            break;
                        else
                            return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: invalid slot");
                    }
                }
            }

            // Granting to a specific chosen slot?
            if (prevSlotIndex >= 0 && sslot.SlotIndex != prevSlotIndex)
                return new ActivationResult(ActivationResultType.Error, "simulate GrantPlayerModifier: unexpected slot");

            // The result built here carries the stealth state and is the one returned, with
            // Success added at the end.
            ActivationResult result = InitializeAndTryRevealStealthAndPresent(sgame, context.sactor, ability, context.STarget, null, perform);

            if (perform)
            {
                // The card is created directly in play for the target player as Generated, then
                // made unburnable and fully revealed before the card-init script event sees it.
                SCard sgeneratedPlayerModifier = new SCard(sgame, playerModifierGuid, targetPlayer.Index, TargetZone.InPlay, CardFlags.Generated, false, true);
                sgeneratedPlayerModifier.BurnState = BurnState.Unburnable;

                sgeneratedPlayerModifier.RevealAll(sgame);

                GameScriptContext sevent = GameScriptContext.InitCard(sgame, sgeneratedPlayerModifier, null);
                ScenarioScript.FireEvent(sevent);

                SPlayerModifier parentPlayerModifier = null;
                List<SPlayerModifier.PlayerModifierToDestroy> playerModifiersToDestroy = null;
                bool playerModifierTargetSlot = false; // sets ActionTarget.Type.Slot instead of ActionTarget.Type.PlayerModifier
                // The existing entry is read from the chosen slot itself, so a non-stacking
                // modifier or a slot holding a different base card takes the destroy path.
                SPlayerModifier existingPlayerModifier = targetPlayer.GetPlayerModifier(prevSlotIndex);
                if (existingPlayerModifier != null)
                {
                    // Narrowed here so that later, in the presentation, it means "actually
                    // stacked" and the destroy sequence is skipped only for a real stack.
                    onlyStackOnSameSlot &= existingPlayerModifier.BaseGuid == baseCardGuid;
                    if (onlyStackOnSameSlot) // stack with granted artifact
                    {
                        // The new modifier wraps the old one as its SubEntity and inherits its
                        // HasAction, so an unused action on the stack is kept.
                        parentPlayerModifier = new SPlayerModifier(sgame, sgeneratedPlayerModifier, prevSlotIndex);
                        parentPlayerModifier.SubEntity = existingPlayerModifier;
                        // The slot entry is cleared before SetPlayerModifier, leaving the old
                        // modifier reachable only through the new parent's SubEntity.
                        targetPlayer.PlayerModifiers[prevSlotIndex] = null;
                        targetPlayer.SetPlayerModifier(sgame, parentPlayerModifier, prevSlotIndex);
                        parentPlayerModifier.HasAction = existingPlayerModifier.HasAction;
                    }
                    else // Destroy existing artifact
                    {
                        // Records whether the old modifier was targeted as a slot rather than as a
                        // modifier; the same value drives both the destroy simulation and the
                        // destroy presentation.
                        playerModifierTargetSlot = existingPlayerModifier.ActionTargetType != ActionTarget.Type.PlayerModifier;
                        string err = GameSimulator.SimulateDestroyPlayerModifier(sgame, existingPlayerModifier, playerModifierTargetSlot, true, ref playerModifiersToDestroy);

                        if (err != null)
                            return new ActivationResult(ActivationResultType.Error, err);

                        // get open player modifier slot if destroying an existing artifact
                        prevSlotIndex = targetPlayer.GetOpenPlayerModifierSlotIndex();
                    }
                }

                // Reached for an empty slot or after the old modifier was destroyed; in the latter
                // case prevSlotIndex holds the open slot the player reports, which may differ from
                // the chosen one.
                if (parentPlayerModifier == null)
                {
                    // create and apply granted player modifier
                    parentPlayerModifier = new SPlayerModifier(sgame, sgeneratedPlayerModifier, prevSlotIndex);
                    targetPlayer.SetPlayerModifier(sgame, parentPlayerModifier, prevSlotIndex);
                }

                using (Presentation presentation = Presentation.Build(sgame, "GrantArtifact.InternalActivate"))
                {
                    // Visual steps are queued only in presentation games; the values the lambdas
                    // need are copied to locals first because the sequences may run after this
                    // method returns.
                    if (sgame.IsPresentation)
                    {
                        IID pmIid = parentPlayerModifier.Iid;
                        IID cardIid = sgeneratedPlayerModifier.Iid;
                        int playerIndex = targetPlayer.Index;
                        BurnState burnState = sgeneratedPlayerModifier.BurnState;
                        CardFlags cardFlags = sgeneratedPlayerModifier.Flags;
                        uint revealed = sgeneratedPlayerModifier.revealed;
                        uint revealedStealth = sgeneratedPlayerModifier.revealedStealth;

                        if (existingPlayerModifier != null && !onlyStackOnSameSlot)
                        {
                            PlayerModifier.SequenceDestroyPlayerModifier(sgame, playerIndex, playerModifiersToDestroy, playerModifierTargetSlot, presentation, false);
                        }

                        const float duration = 0.1f;
                        presentation.Block(cardIid, PresentationChannel.All, 0.0f, duration);
                        presentation.Sequence(pmIid, PresentationChannel.All, 0.0f, duration, () =>
                        {
                            // Each Verify guard abandons only the visual setup when the player
                            // index, player or slot view is missing; the simulated state is
                            // already updated.
                            if (!XDebug.Verify(GameController.Instance.Players.IsValidIdx(playerIndex)))
                                return;
                            Player player = GameController.GetPlayer(playerIndex);
                            if (!XDebug.Verify(player != null))
                                return;
                            if (!XDebug.Verify(player.GetPlayerModifierSlot(sslot.SlotIndex) != null))
                                return;

                            BaseCard baseCard;
                            // UsePathCard data gets a PathCard view; other data gets a regular
                            // Card view initialised with the captured burn and reveal state.
                            if (playerModifierData.UsePathCard)
                            {
                                baseCard = PathCard.Instantiate();
                                if (XDebug.Verify(baseCard != null))
                                    ((PathCard)baseCard).Init(cardIid, playerModifierData, playerIndex, cardFlags, true);
                            }
                            else
                            {
                                Card card = Card.Instantiate(playerModifierData);
                                baseCard = card;
                                if (XDebug.Verify(card != null))
                                    card.Init(cardIid, playerModifierData, burnState, playerIndex, cardFlags, revealed, revealedStealth, false, true);
                            }

                            if (XDebug.Verify(baseCard != null))
                            {
                                baseCard.SetState(CardState.InPlay);
                                baseCard.SetActive(false);
                                baseCard.Setup(null);
                            }
                        });

                        PlayerModifier.SequenceAddPlayerModifier(pmIid, cardIid, targetPlayer, prevSlotIndex, presentation);
                        presentation.Block(cardIid, PresentationChannel.All, 0.0f, duration);
                        // After the add sequence, the awaken effect from the card's data plays on
                        // the modifier view, both objects looked up by iid.
                        presentation.Sequence(pmIid, 0.0f, () =>
                        {
                            BaseCard baseCard = GameController.Instance.GetObject<BaseCard>(cardIid);
                            PlayerModifier pm = GameController.Instance.GetObject<PlayerModifier>(pmIid);
                            if (XDebug.Verify(baseCard != null && pm != null))
                                FxUtil.Play(baseCard.CardData.AwakenFx, pm);
                        });
                    }
                }
            }
            // Set in both modes, so a check pass that clears every guard reports success.
            result.Success = true;
            return result;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }
    }
}
