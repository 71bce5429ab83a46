/*
 * Scripts the guided steps of a first tutorial game across turns one to three, plus the opening of
 * a second game, as a chain of methods in this part of TutorialController. Most steps first lock
 * all game actions and call changeDialogParent with the next method as its continuation. That
 * continuation unlocks, checks whether the expected move is possible (mana to burn, a castable
 * card, an attacker, a target, a free lane), relocks, and shows a character dialog whose callback
 * starts the next step. Moves are then steered with Lockouts.Force* calls, helpers, hints and
 * attempt-fail text, and the flow waits for events registered through setTutorialEventAction. When
 * a needed card, creature, lane or mana is missing, a step either skips ahead or calls
 * EndCurrentTutorial.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System.Runtime.CompilerServices;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public partial class TutorialController : SceneSingleton<TutorialController>
    {
        // ................
        // Scenario B
        //

        // Tutorial: First Game [ Turn One ]
        void TutorialGameOne_TurnOne_Burn_A()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Burn a card.
            if (TutorialPlayer.CanBurn)
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Force to burn a Gelatinous Slime.
                Card burnCard = findForcedBurnCard(GUID.Invalid);
                // findForcedBurnCard is given GUID.Invalid here, where turn two passes
                // ForlornSpiritCardGuid. If it returns null, the Verify check is false and the
                // tutorial ends rather than going on with no card to burn.
                if (
                    XDebug.Verify(
                        burnCard != null
                    )
                )
                {
                    // Show Dialog.
                    string nameText = Localization.Get(burnCard.Name);
                    // The dialog text is filled with the localized card name, and the delegate
                    // hands the same burnCard to Burn_B, so the card chosen here is the one the
                    // later step forces.
                    ShowCharacterDialog(
                        "BurnCard_Intro",
                        new string[]
                        {
                            nameText
                        },
                        true,
                        false,
                        delegate ()
                        {
                            TutorialGameOne_TurnOne_Burn_B(burnCard);
                        }
                    );
                }
                else
                {
                    // With no burnable card the whole tutorial ends, not just this step. All game
                    // actions were already locked just above, so EndCurrentTutorial is reached in
                    // that locked state.
                    EndCurrentTutorial();
                }
            }
            // Skip to Summon.
            else
            {
                // When the player cannot burn, the burn lesson is skipped and the turn continues
                // at the summon step, which relocks all actions itself.
                TutorialGameOne_TurnOne_Summon_A();
            }
        }

        /// <summary>
        /// Second half of the turn-one burn. It sets up the attempt-fail text, hint, forced burn
        /// and burn helper, then waits for the BurnBegin and BurnEnd events instead of advancing
        /// directly.
        /// </summary>
        void TutorialGameOne_TurnOne_Burn_B(Card burnCard)
        {
            // We still need to check if there is enough mana to burn,
            // because it's possible mana already get spent before this
            // tutorial sequence.
            if (TutorialPlayer.CanBurn)
            {
                // Highlight the specific card in hand.
                string nameText = Localization.Get(burnCard.Name);
                // The attempt-fail key takes the localized card name as its single argument, and
                // OnBurn clears it again once the burn starts.
                SetAttemptFailTextKey(
                    "BurnCard_AttemptFail",
                    new string[]
                    {
                        nameText
                    }
                );

                // Hint
                // - Burn the Card.
                ShowTutorialHintInfo(
                    string.Format(
                        GetTutorialLoc("Hint_BurnCard"),
                        nameText // $(1)
                    ),
                    getTutorialHintOffset(
                        TutorialArea.transform,
                        new Vector2(
                            -400.0f,
                            -80.0f
                        )
                    ),
                    TutorialHintInfoArrow.None,
                    2.0f
                );

                // Force to burn card.
                Lockouts.ForceBurn(burnCard.CardGuid);

                // Show Burn Helper.
                ShowBurnHelper(burnCard.CardData);

                // Add event function.
                setTutorialEventAction(
                    TutorialEvent.BurnBegin,
                    TutorialGameOne_TurnOne_OnBurn
                );
                // BurnBegin goes to OnBurn, which removes the burn UI and shows the mana hints.
                // BurnEnd goes to OnBurnEnd, which is the only route from here to the summon step.
                setTutorialEventAction(
                    TutorialEvent.BurnEnd,
                    TutorialGameOne_TurnOne_OnBurnEnd
                );
            }
            // Skip to next.
            else
            {
                TutorialGameOne_TurnOne_Summon_A();
            }
        }

        /// <summary>
        /// Runs on BurnBegin. It removes what Burn_B showed, then anchors two new hints: one at the
        /// mana bubble with a downward arrow, and one at the mana bar offset 180 to the left with a
        /// left arrow.
        /// </summary>
        void TutorialGameOne_TurnOne_OnBurn(TutorialEventParams tutorialEventParams)
        {
            HideHelper(
                BurnHelper
            );

            // The burn-specific failure text is cleared as soon as the burn begins, so it is not
            // left set for later steps.
            ClearAttemptFailTextKey();

            // All hints are hidden first so the Hint_BurnCard hint does not remain beside the two
            // mana hints.
            HideAllTutorialHintInfos();

            // Hint
            // - Mana count.
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_ManaCount"),
                getTutorialHintOffset(
                    TutorialPlayer.ManaBar.ManaBubble.transform,
                    new Vector2(
                        0.0f,
                        20.0f
                    )
                ),
                TutorialHintInfoArrow.Down
            );

            // - Mana gems.
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_ManaGems"),
                getTutorialHintOffset(
                    TutorialPlayer.ManaBar.transform,
                    new Vector2(
                        -180.0f,
                        0.0f
                    )
                ),
                TutorialHintInfoArrow.Left
            );
        }

        /// <summary>
        /// Runs on BurnEnd. The mana hints from OnBurn stay visible through this dialog and are
        /// cleared by Summon_Ab after the dialog parent moves.
        /// </summary>
        void TutorialGameOne_TurnOne_OnBurnEnd(TutorialEventParams tutorialEventParams)
        {
            // Show Dialog.
            ShowCharacterDialog(
                "BurnCard_CardBurned",
                null,
                true,
                true,
                delegate ()
                {
                    // Summon_A relocks all game actions before moving the dialog.
                    TutorialGameOne_TurnOne_Summon_A();
                }
            );
        }

        /// <summary>
        /// Entry to the turn-one summon. It locks all actions, then passes Summon_Ab to
        /// changeDialogParent as the continuation for moving the portrait to TopDialog.
        /// </summary>
        void TutorialGameOne_TurnOne_Summon_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Move characters panel.
            changeDialogParent(
                PercyPortrait,
                TopDialog,
                TutorialGameOne_TurnOne_Summon_Ab
            );
        }

        /// <summary>
        /// Continuation after the dialog move. It clears any hints left from the burn, then
        /// searches for a castable creature card, passing GUID.Invalid instead of a specific card
        /// id.
        /// </summary>
        void TutorialGameOne_TurnOne_Summon_Ab()
        {
            // Clear hints
            HideAllTutorialHintInfos();

            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Summon a Gelatinous Slime.
            Card creatureCard = findCanBeCastCard(
                CardType.Creature,
                GUID.Invalid
            );
            // Actions are relocked only on this branch. The else branch leaves them unlocked and
            // goes straight to TurnOne_End.
            if (creatureCard != null)
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Show Dialog.
                string cardNameText = Localization.Get(
                    creatureCard.Name
                );
                // Summon_Intro is filled with the creature's localized name, and its callback
                // passes the same creatureCard on to Summon_B.
                ShowCharacterDialog(
                    "Summon_Intro",
                    new string[]
                    {
                        cardNameText
                    },
                    true,
                    false,
                    delegate ()
                    {
                        TutorialGameOne_TurnOne_Summon_B(
                            creatureCard
                        );
                    }
                );
            }
            // When Gelatinous Slime is not available, just skip to end.
            else
            {
                // Without a castable creature the turn ends through TurnOne_End, skipping the
                // summoning-sickness and end-turn hints.
                TutorialGameOne_TurnOne_End();
            }
        }

        /// <summary>
        /// Forces the cast, points the lane hint and the cast helper at lane index 4, then waits
        /// for SummonBegin and SummonEnd. The hint reads the lane through
        /// TutorialPlayer.GetLaneByIndex and the helper through TutorialPlayer.Team.GetLaneByIndex,
        /// both with index 4, so a change to the target lane must update both calls.
        /// </summary>
        void TutorialGameOne_TurnOne_Summon_B(Card creatureCard)
        {
            // Force to cast the Gelatinous Slime to the middle lane.
            Lockouts.ForceCast(creatureCard.CardGuid);

            // Hint
            // - Disvover each lane.
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_Lanes"),
                getTutorialHintOffset(
                    TutorialPlayer.GetLaneByIndex(4).transform,
                    new Vector2(
                        0.0f,
                        -40.0f
                    )
                ),
                TutorialHintInfoArrow.Up
            );

            // Highlight the specific card in hand.
            if (
                XDebug.Verify(
                    creatureCard != null &&
                    creatureCard.CanBeCast()
                )
            )
            {
                string nameText = Localization.Get(
                    creatureCard.Name
                );
                // Sets the attempt-fail key with the localized card name as its one argument;
                // OnSummonBegin clears it.
                SetAttemptFailTextKey(
                    "Summon_SummonAttemptFail",
                    new string[]
                    {
                        nameText
                    }
                );

                // Add event function.
                setTutorialEventAction(
                    TutorialEvent.SummonBegin,
                    delegate (TutorialEventParams tutorialEventParams)
                        { TutorialGameOne_TurnOne_OnSummonBegin(); }
                );
                // SummonEnd forwards the summoned creature from the event parameters, and
                // OnSummonEnd needs it to place its hint on that creature's lane.
                setTutorialEventAction(
                    TutorialEvent.SummonEnd,
                    delegate (TutorialEventParams tutorialEventParams)
                        { TutorialGameOne_TurnOne_OnSummonEnd(tutorialEventParams.creature); }
                );

                // Show the arrow.
                ShowCastHelper(
                    creatureCard.CardData,
                    TutorialPlayer.Team.GetLaneByIndex(4)
                );
            }
            // When somehow the Gelatinous Slime is not in hand, just skip to end.
            else
            {
                // Reached when Verify is false. The tutorial ends without registering any summon
                // event handlers for this step.
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Runs on SummonBegin. It hides hints, relocks all actions and removes the cast helper and
        /// the fail text, so nothing from the forced-cast setup stays active while the summon
        /// completes.
        /// </summary>
        void TutorialGameOne_TurnOne_OnSummonBegin()
        {
            HideAllTutorialHintInfos();

            // Lock Game Actions
            Lockouts.LockAllGameActions();

            HideHelper(
                CastHelper
            );

            ClearAttemptFailTextKey();
        }

        /// <summary>
        /// Runs on SummonEnd with the creature from the event. The summoning-sickness hint is
        /// anchored to creature.lane at an x offset of -40 with a right arrow, and the Summon_Outro
        /// dialog follows.
        /// </summary>
        void TutorialGameOne_TurnOne_OnSummonEnd(Creature creature)
        {
            // Hint
            // - Summoning sickness.
            HideAllTutorialHintInfos();
            ShowTutorialHintInfo_TargetLane(
                GetTutorialLoc("Hint_CreatureSummoningSickness"),
                creature.lane,
                new Vector2( -40.0f, 0.0f ),
                TutorialHintInfoArrow.Right
            );

            // Show Dialog.
            ShowCharacterDialog(
                "Summon_Outro",
                null,
                true,
                false,
                delegate ()
                {
                    // PressEnd is reached only through this dialog's callback.
                    TutorialGameOne_TurnOne_PressEnd();
                }
            );
        }

        /// <summary>
        /// Unlocks only the end-turn action, after the earlier steps locked everything, and
        /// registers EndTurn so that ending the turn finishes the turn-one tutorial.
        /// </summary>
        void TutorialGameOne_TurnOne_PressEnd()
        {
            // Clears the summoning-sickness hint before the end-turn hint replaces it.
            HideAllTutorialHintInfos();

            // Hint
            // - How to End Turn.
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_EndTurn"),
                getTutorialHintOffset_EndTurnButton(),
                TutorialHintInfoArrow.Right,
                2.0f
            );

            // Unlock to allow the player to click the EndTurn button.
            Lockouts.UnlockEndTurn();

            // Add event function.
            setTutorialEventAction(
                TutorialEvent.EndTurn,
                delegate (TutorialEventParams tutorialEventParams)
                    { TutorialGameOne_TurnOne_End(); }
            );
        }

        /// <summary>
        /// Every turn-one path finishes either here or at a direct EndCurrentTutorial call.
        /// </summary>
        void TutorialGameOne_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        // ................
        // Scenario C
        //

        // Tutorial: First Game [ Turn Two ]
        void TutorialGameOne_TurnTwo_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                TopDialog,
                TutorialGameOne_TurnTwo_Ab
            );
        }

        /// <summary>
        /// Continuation of TurnTwo_A after the dialog move. With mana to burn, it shows the
        /// mana-refresh hint and TurnTwo_Intro before the burn step. Both branches reach
        /// TurnTwo_Burn_A, so only the intro is skipped when CanBurn is false.
        /// </summary>
        void TutorialGameOne_TurnTwo_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Burn a card.
            if (TutorialPlayer.CanBurn)
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Hint
                // - Mana refresh.
                ShowTutorialHintInfo(
                    GetTutorialLoc("Hint_ManaRefresh"),
                    getTutorialHintOffset(
                        TutorialPlayer.ManaBar.transform,
                        new Vector2(
                            -180.0f,
                            0.0f
                        )
                    ),
                    TutorialHintInfoArrow.Left
                );

                // Show Dialog.
                ShowCharacterDialog(
                    "TurnTwo_Intro",
                    null,
                    true,
                    true,
                    delegate ()
                    {
                        TutorialGameOne_TurnTwo_Burn_A();
                    }
                );
            }
            // Skip to Summon.
            else
            {
                TutorialGameOne_TurnTwo_Burn_A();
            }
        }

        // Tutorial: First Game [ Turn Two ] > Burn
        void TutorialGameOne_TurnTwo_Burn_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Clear hints
            HideAllTutorialHintInfos();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                TopDialog,
                TutorialGameOne_TurnTwo_Burn_Ab
            );
        }

        /// <summary>
        /// Turn-two burn. Unlike turn one, findForcedBurnCard is given ForlornSpiritCardGuid, which
        /// ties this step to that one card id.
        /// </summary>
        void TutorialGameOne_TurnTwo_Burn_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Burn a card.
            if (TutorialPlayer.CanBurn)
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Force to burn Forlorn Spirit.
                Card burnCard = findForcedBurnCard(
                    ForlornSpiritCardGuid
                );
                // A missing card ends the whole tutorial. The early return keeps the dialog below
                // from using a null burnCard.
                if (burnCard == null)
                {
                    EndCurrentTutorial();
                    return;
                }

                // Show Dialog.
                string nameText = Localization.Get(burnCard.Name);
                // The dialog gets the localized card name, and its callback carries burnCard into
                // Burn_B.
                ShowCharacterDialog(
                    "BurnCard2_Intro",
                    new string[]
                    {
                        nameText
                    },
                    true,
                    false,
                    delegate ()
                    {
                        TutorialGameOne_TurnTwo_Burn_B(burnCard);
                    }
                );
            }
            // Skip to Summon.
            else
            {
                // Without burn mana, turn two goes straight to the summon step.
                TutorialGameOne_TurnTwo_Summon_A();
            }
        }

        /// <summary>
        /// Issues the forced burn first, then requires both enough mana and the card still being in
        /// hand. Only then does it show the fail text, hint and burn helper and register the burn
        /// events.
        /// </summary>
        void TutorialGameOne_TurnTwo_Burn_B(Card burnCard)
        {
            // Force to burn the card.
            Lockouts.ForceBurn(burnCard.CardGuid);

            // We still need to check if there is enough mana to burn,
            // because it's possible mana already get spent before this
            // tutorial sequence.

            if (
                TutorialPlayer.CanBurn &&
                XDebug.Verify(
                    burnCard.IsInHand
                )
            )
            {
                // Hint
                // - Force burn the Forlorn Spirit.
                string nameText = Localization.Get(burnCard.Name);
                // Uses BurnCard2_AttemptFail rather than the turn-one key, again with the card
                // name as its single argument.
                SetAttemptFailTextKey(
                    "BurnCard2_AttemptFail",
                    new string[]
                    {
                        nameText
                    }
                );

                // Hint
                // - Burn the Card.
                ShowTutorialHintInfo(
                    string.Format(
                        GetTutorialLoc("Hint_BurnCard"),
                        nameText // $(1)
                    ),
                    getTutorialHintOffset(
                        TutorialArea.transform,
                        new Vector2(
                            -400.0f,
                            -80.0f
                        )
                    ),
                    TutorialHintInfoArrow.None
                );

                // Show Burn Helper.
                ShowBurnHelper(burnCard.CardData);

                // Add event function.
                setTutorialEventAction(
                    TutorialEvent.BurnBegin,
                    TutorialGameOne_TurnTwo_Burn_OnBurn
                );
                // BurnBegin only clears the UI; BurnEnd is the handler that moves the flow on once
                // the burn finishes.
                setTutorialEventAction(
                    TutorialEvent.BurnEnd,
                    TutorialGameOne_TurnTwo_Burn_OnBurnEnd
                );
            }
            // Skip next steps.
            else
            {
                // Turn one skips to the summon when CanBurn is false, but this branch ends the
                // tutorial, and it does so as well when the card has left the hand.
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Runs on BurnBegin. Unlike turn one, no mana hints follow; it only clears the helper, the
        /// fail text and the hints.
        /// </summary>
        void TutorialGameOne_TurnTwo_Burn_OnBurn(TutorialEventParams tutorialEventParams)
        {
            HideHelper(
                BurnHelper
            );

            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();
        }

        /// <summary>
        /// Runs on BurnEnd and moves on to the summon step with no outro dialog.
        /// </summary>
        void TutorialGameOne_TurnTwo_Burn_OnBurnEnd(TutorialEventParams tutorialEventParams)
        {
            // Skip to next.
            TutorialGameOne_TurnTwo_Summon_A();
        }

        // Tutorial: First Game [ Turn Two ] > Summon
        void TutorialGameOne_TurnTwo_Summon_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                TopDialog,
                TutorialGameOne_TurnTwo_Summon_Ab
            );
        }

        /// <summary>
        /// Needs both a castable creature card (searched with GUID.Invalid) and an unoccupied lane
        /// of the tutorial player. The lane found here is the one the cast helper later points at.
        /// </summary>
        void TutorialGameOne_TurnTwo_Summon_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Summon a Gelatinous Slime.
            Card creatureCard = findCanBeCastCard(
                CardType.Creature,
                GUID.Invalid
            );

            // Summon the Creature.
            Lane selectedLane = findUnoccupiedLane(TutorialPlayer);
            // If either is missing, summoning is skipped and the turn continues at the attack
            // step. Actions stay unlocked until Attack_A relocks them.
            if (
                creatureCard != null &&
                selectedLane != null
            )
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Show Dialog.
                string cardNameText = Localization.Get(
                    creatureCard.Name
                );
                // Summon2_Intro gets the card name, and the callback passes both the card and the
                // chosen lane to Summon_B.
                ShowCharacterDialog(
                    "Summon2_Intro",
                    new string[]
                    {
                        cardNameText
                    },
                    true,
                    false,
                    delegate ()
                    {
                        TutorialGameOne_TurnTwo_Summon_B(
                            creatureCard,
                            selectedLane
                        );
                    }
                );
            }
            // Skip to Attack.
            else
            {
                TutorialGameOne_TurnTwo_Attack_A();
            }
        }

        /// <summary>
        /// Forces the cast and shows a general playable-cards hint. It then re-verifies that the
        /// card can still be cast and the chosen lane is still empty before registering events and
        /// pointing the cast helper at that lane.
        /// </summary>
        void TutorialGameOne_TurnTwo_Summon_B(Card creatureCard, Lane selectedLane)
        {
            // Force to cast the Gelatinous Slime.
            Lockouts.ForceCast(
                creatureCard.CardGuid
            );

            // Hint
            // - Playable cards in hand.
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_PlayableCardsInHand"),
                getTutorialHintOffset(
                    TutorialArea.transform,
                    new Vector2(
                        -400.0f,
                        -80.0f
                    )
                ),
                TutorialHintInfoArrow.None
            );

            // Highlight the specific card in hand.
            if (
                XDebug.Verify(
                    creatureCard.CanBeCast() &&
                    null == selectedLane.CreatureInLane
                )
            )
            {
                // Highlight the specific card in hand.
                string nameText = Localization.Get(
                    creatureCard.Name
                );
                // The fail text uses the Summon2_SummonAttemptFail key with the localized card
                // name.
                SetAttemptFailTextKey(
                    "Summon2_SummonAttemptFail",
                    new string[]
                    {
                        nameText
                    }
                );

                setTutorialEventAction(
                    TutorialEvent.SummonBegin,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnTwo_Summon_OnSummonBegin(); }
                );
                // SummonEnd forwards args.creature so OnSummonEnd can zoom that creature.
                setTutorialEventAction(
                    TutorialEvent.SummonEnd,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnTwo_Summon_OnSummonEnd(args.creature); }
                );

                // Show the arrow.
                ShowCastHelper(
                    creatureCard.CardData,
                    selectedLane
                );
            }
            // Skip next steps.
            else
            {
                // If the card is no longer castable or the lane has filled since Summon_Ab, the
                // tutorial ends.
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Runs on SummonBegin with the same clean-up as turn one: hints, lock, cast helper and
        /// fail text.
        /// </summary>
        void TutorialGameOne_TurnTwo_Summon_OnSummonBegin()
        {
            HideAllTutorialHintInfos();

            // Lock Game Actions
            Lockouts.LockAllGameActions();

            HideHelper(
                CastHelper
            );

            ClearAttemptFailTextKey();
        }

        /// <summary>
        /// Runs on SummonEnd. It shows the awakening hint at a fixed offset of (-280, -120), passed
        /// directly rather than through getTutorialHintOffset, zooms the new creature, hides the
        /// dialog, and waits for a full-screen click before the attack step.
        /// </summary>
        void TutorialGameOne_TurnTwo_Summon_OnSummonEnd(Creature creature)
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            HideAllTutorialHintInfos();

            // Hint
            // - Explain Awakening.
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_AwakenAbility"),
                new Vector2(
                    -280.0f,
                    -120.0f
                ),
                TutorialHintInfoArrow.Right
            );

            // Automaitcally Zoom in.
            if (
                null != SelectionController.FrontPlayer &&
                SelectionController.FrontPlayer.CanBeUnzoomed()
            )
            {
                // The FrontPlayer zoom is undone first, guarded by a null check and CanBeUnzoomed,
                // before the new creature is zoomed.
                SelectionController.FrontPlayer.Unzoom();
            }
            // Zoom is called with true and false. Attack_A later runs the same guarded FrontPlayer
            // unzoom when the turn moves on.
            creature.Zoom(true, false);

            // Hide Dialog
            HideCharacterDialog();

            // Allow to click anywhere to skip
            SetFullscreenClickToAdvance(
                TutorialGameOne_TurnTwo_Attack_A,
                2.0f,
                true
            );
        }

        // Tutorial: First Game [ Turn Two ] > Attack
        void TutorialGameOne_TurnTwo_Attack_A()
        {
            // Automaitcally Zoom out.
            if (
                null != SelectionController.FrontPlayer &&
                SelectionController.FrontPlayer.CanBeUnzoomed()
            )
            {
                // The guard means Unzoom is not called when FrontPlayer is null or cannot be
                // unzoomed. That covers reaching this step straight from Summon_Ab's skip branch.
                SelectionController.FrontPlayer.Unzoom();
            }

            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Show Character in a position to deliver the message.
            changeDialogParent(
                PercyPortrait,
                BottomDialog,
                TutorialGameOne_TurnTwo_Attack_B
            );
        }

        /// <summary>
        /// Searches for a creature able to attack, passing GUID.Invalid. When one is found, it
        /// shows the attack-ready hint at the creature's lane (offset 40 on x, left arrow) and the
        /// Attack_Intro dialog, then continues to Attack_C with that creature.
        /// </summary>
        void TutorialGameOne_TurnTwo_Attack_B()
        {
            HideAllTutorialHintInfos();

            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Attack with the creature.
            Creature creature = findAttackCreature(GUID.Invalid);
            if (null != creature)
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Hint
                // - Creature can attack.
                ShowTutorialHintInfo_TargetLane(
                    GetTutorialLoc("Hint_CreatureAttackReady"),
                    creature.lane,
                    new Vector2( 40.0f, 0.0f ),
                    TutorialHintInfoArrow.Left
                );

                // Show Dialog.
                string nameText = Localization.Get(
                    creature.Name
                );
                ShowCharacterDialog(
                    "Attack_Intro",
                    new string[]
                    {
                        nameText
                    },
                    true,
                    true,
                    delegate ()
                    {
                        TutorialGameOne_TurnTwo_Attack_C(
                            creature
                        );
                    }
                );
            }
            // Skip 
            else
            {
                // Without an attacker, turn two ends here.
                TutorialGameOne_TurnTwo_End();
            }
        }

        /// <summary>
        /// Middle attack step. It shows Attack_Threaten and the trident attack arrows on the
        /// creature's lane, and Attack_D hides those arrows when the dialog callback runs.
        /// </summary>
        void TutorialGameOne_TurnTwo_Attack_C(Creature creature)
        {
            HideAllTutorialHintInfos();

            // Show Dialog.
            string nameText = Localization.Get(creature.Name);
            ShowCharacterDialog(
                "Attack_Threaten",
                new string[]
                {
                    nameText
                },
                true,
                true,
                delegate ()
                {
                    TutorialGameOne_TurnTwo_Attack_D(
                        creature
                    );
                }
            );
            
            ShowTridentAttackArrowsHelper(
                creature, creature.Lane
            );
        }

        /// <summary>
        /// Final attack setup. It removes the arrows, forces an attack with GUID.Invalid, and
        /// checks the creature still exists and can attack. It then shows the hint, dialog, fail
        /// text and attack helper, and waits for the Attack event.
        /// </summary>
        void TutorialGameOne_TurnTwo_Attack_D(Creature creature)
        {
            HideAllTutorialHintInfos();
            HideHelper(
                AttackArrowsHelper
            );

            // Force to attack.
            Lockouts.ForceAttack(GUID.Invalid);

            if (
                XDebug.Verify(
                    creature != null &&
                    creature.CanAttack
                )
            )
            {
                // Hint
                ShowTutorialHintInfo_TargetLane(
                    GetTutorialLoc("Hint_CreatureAttackPlayer"),
                    creature.lane,
                    new Vector2( -40.0f, 40.0f ),
                    TutorialHintInfoArrow.Right
                );

                // Show Dialog.
                string nameText = Localization.Get(creature.Name);
                // This dialog has no callback, so the flow advances only through the Attack event
                // registered below.
                ShowCharacterDialog(
                    "Attack_Attack",
                    new string[]
                    {
                        nameText
                    },
                    true,
                    false,
                    null
                );

                // Add event functions.
                string nameText2 = Localization.Get(creature.Name);
                // The creature name is localized a second time into nameText2, giving the same
                // value as nameText.
                SetAttemptFailTextKey(
                    "Attack_AttemptFail",
                    new string[]
                    {
                        nameText2
                    }
                );

                // The Attack event leads to OnAttack, which closes the turn-two attack lesson.
                setTutorialEventAction(
                    TutorialEvent.Attack,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnTwo_Attack_OnAttack(); }
                );

                // Show the arrow.
                ShowAttackHelper(
                    creature, creature.Lane
                );
            }
            // Skip next steps.
            else
            {
                // If the creature is gone or cannot attack, the tutorial ends with only the forced
                // attack set up.
                EndCurrentTutorial();
            }
        }

        /// <summary>
        /// Runs on Attack. It locks actions, clears the attack helper, fail text and hints, then
        /// shows the enemy health hint, the TurnTwo_Outro dialog and an end-turn hint. Finally it
        /// unlocks only the end-turn action. The two hints use trailing values of 2.0 and 4.0, with
        /// the larger one on the end-turn hint.
        /// </summary>
        void TutorialGameOne_TurnTwo_Attack_OnAttack()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            HideHelper(
                AttackHelper
            );

            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();

            // Hint
            // - Show Percy’s health
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_EnemyPlayerHealth"),
                getTutorialHintOffset(
                    TutorialPlayer.Opposite.Portrait.Health.transform,
                    new Vector2(
                        110.0f,
                        -20.0f
                    )
                ),
                TutorialHintInfoArrow.Right,
                2.0f
            );

            // Show Dialog.
            ShowCharacterDialog(
                "TurnTwo_Outro",
                null,
                true,
                false,
                null
            );

            // Show EndTurn hint
            ShowTutorialHintInfo(
                GetTutorialLoc("Hint_EndTurn"),
                getTutorialHintOffset_EndTurnButton(),
                TutorialHintInfoArrow.Right,
                4.0f
            );

            // Add event function.
            Lockouts.UnlockEndTurn();
            // Ending the turn finishes the turn-two tutorial. The outro dialog has no callback, so
            // this event is the only way forward.
            setTutorialEventAction(
                TutorialEvent.EndTurn,
                delegate (TutorialEventParams args)
                    { TutorialGameOne_TurnTwo_End(); }
            );
        }

        void TutorialGameOne_TurnTwo_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Turn-three entry: locks all actions and moves the dialog to BottomDialog, with
        /// TurnThree_Ab as the continuation.
        /// </summary>
        void TutorialGameOne_TurnThree_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                BottomDialog,
                TutorialGameOne_TurnThree_Ab
            );
        }

        /// <summary>
        /// Unlike the other continuations, this one keeps actions locked and never unlocks first.
        /// It searches for a target creature, passing GUID.Invalid.
        /// </summary>
        void TutorialGameOne_TurnThree_Ab()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Find target.
            Creature targetCreature = findTargetCreature(GUID.Invalid);
            if (null != targetCreature)
            {
                // The attacker is the tutorial player's creature in the lane with the same index
                // as the target's lane. For a target in lane index 2, it reads the player's
                // creature at lane index 2 through Team.Lanes.GetCreature.
                Creature attackCreature = TutorialPlayer.Team.Lanes.GetCreature(targetCreature.lane.Index);
                // Verify requires that facing creature to exist; otherwise the tutorial ends.
                if (
                    XDebug.Verify(
                        attackCreature != null
                    )
                )
                {
                    // Hint
                    // - Creature can attack.
                    ShowTutorialHintInfo_TargetLane(
                        GetTutorialLoc("Hint_Attacker"),
                        attackCreature.lane,
                        new Vector2( -20.0f, 40.0f ),
                        TutorialHintInfoArrow.Right
                    );

                    // Hint
                    // - Target can attack.
                    ShowTutorialHintInfo_TargetLane(
                        GetTutorialLoc("Hint_Blocker"),
                        targetCreature.lane,
                        new Vector2( 0.0f, 40.0f ),
                        TutorialHintInfoArrow.Down
                    );

                    // The trident arrows start from the attacker's lane; IntroEnd hides them
                    // together with both hints.
                    ShowTridentAttackArrowsHelper(
                        attackCreature, attackCreature.Lane
                    );

                    // Show Dialog.
                    string nameText = Localization.Get(targetCreature.Name);
                    // TurnThree_Intro gets the target's localized name, and its callback runs
                    // IntroEnd.
                    ShowCharacterDialog(
                        "TurnThree_Intro",
                        new string[]
                        {
                            nameText
                        },
                        true,
                        true,
                        delegate ()
                        {
                            TutorialGameOne_TurnThree_IntroEnd();
                        }
                    );
                }
                else
                {
                    EndCurrentTutorial();
                }

            }
            // Skip to Cast.
            else
            {
                // Without a target, the intro is skipped and the turn goes to the spell step.
                TutorialGameOne_TurnThree_Cast_A();
            }
        }

        /// <summary>
        /// Clears the intro's hints and arrows before moving to the cast step.
        /// </summary>
        void TutorialGameOne_TurnThree_IntroEnd()
        {
            HideAllTutorialHintInfos();
            HideHelper(
                AttackArrowsHelper
            );

            // Skip to Cast.
            TutorialGameOne_TurnThree_Cast_A();
        }

        /// <summary>
        /// Moves the dialog to CenterDialog. No lock is issued here, so the lock state left by the
        /// caller holds until Cast_Ab unlocks.
        /// </summary>
        void TutorialGameOne_TurnThree_Cast_A()
        {
            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                CenterDialog,
                TutorialGameOne_TurnThree_Cast_Ab
            );
        }

        /// <summary>
        /// Needs a castable spell card and a target creature, both searched with GUID.Invalid. Both
        /// are then named in Cast_Intro and passed to Cast_B.
        /// </summary>
        void TutorialGameOne_TurnThree_Cast_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Find spell card and target creature.
            Card spellCard = findCanBeCastCard(
                CardType.Spell,
                GUID.Invalid
            );
            Creature targetCreature = findTargetCreature(GUID.Invalid);
            if (
                spellCard != null &&
                targetCreature != null
            )
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Show Dialog.
                string cardNameText = Localization.Get(
                    spellCard.Name
                );
                string creatureNameText = Localization.Get(
                    targetCreature.Name
                );
                // Cast_Intro takes two arguments, in order: the spell name first, then the
                // creature name.
                ShowCharacterDialog(
                    "Cast_Intro",
                    new string[]
                    {
                        cardNameText,
                        creatureNameText
                    },
                    true,
                    false,
                    delegate ()
                    {
                        TutorialGameOne_TurnThree_Cast_B(
                            spellCard,
                            targetCreature
                        );
                    }
                );
            }
            // Skip to Attack.
            else
            {
                // Without a spell or a target, casting is skipped and the attack step starts.
                TutorialGameOne_TurnThree_Attack_A();
            }
        }

        /// <summary>
        /// Unlocks all actions, then re-verifies that the spell is castable and the target exists.
        /// It forces the cast with both the spell's CardGuid and the target's Iid, then sets up the
        /// hint, fail text, CastSpell event and cast helper.
        /// </summary>
        void TutorialGameOne_TurnThree_Cast_B(
            Card spellCard,
            Creature targetCreature
        )
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            if (
                XDebug.Verify(
                    spellCard.CanBeCast() &&
                    null != targetCreature
                )
            )
            {
                // Force to cast the spell on the target creature.
                Lockouts.ForceCast(
                    spellCard.CardGuid,
                    targetCreature.Iid
                );

                string cardNameText = Localization.Get(
                    spellCard.Name
                );
                string creatureNameText = Localization.Get(
                    targetCreature.Name
                );
                // The localized hint text receives the spell name as its first format argument and
                // the creature name as its second.
                string hintText = string.Format(
                    GetTutorialLoc(
                        "Hint_IgnitionCreatureHealth"
                    ),
                    cardNameText,
                    creatureNameText
                );
                // Anchored to the target creature's transform at offset (20, 20) with a left
                // arrow.
                ShowTutorialHintInfo(
                    hintText,
                    getTutorialHintOffset(
                        targetCreature.transform,
                        new Vector2(
                            20.0f,
                            20.0f
                        )
                    ),
                    TutorialHintInfoArrow.Left
                );

                // Highlight the specific card in hand.
                string[] textArgs = new string[] {
                    Localization.Get(spellCard.Name),
                    Localization.Get(targetCreature.Name)
                };
                // textArgs is built once and used both for the fail text and, through the
                // CastSpell closure, as the argument to Cast_OnCast.
                SetAttemptFailTextKey(
                    "Cast_AttemptFail",
                    textArgs
                );

                // Only CastSpell is registered here, with no begin and end pair as for burns and
                // summons.
                setTutorialEventAction(
                    TutorialEvent.CastSpell,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnThree_Cast_OnCast(textArgs); }
                );

                // Show the arrow.
                ShowCastHelper(
                    spellCard.CardData,
                    targetCreature.lane
                );
            }
            // Skip to next.
            else
            {
                // If the spell is no longer castable, the cast is skipped and the attack step
                // starts rather than the tutorial ending.
                TutorialGameOne_TurnThree_Attack_A();
            }
        }

        /// <summary>
        /// Runs on CastSpell. It locks actions, clears the cast helper, fail text and hints, then
        /// moves to the attack step.
        /// </summary>
        void TutorialGameOne_TurnThree_Cast_OnCast(string[] textArgs)
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            HideHelper(
                CastHelper
            );

            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();

            // Skip to next.
            TutorialGameOne_TurnThree_Attack_A();
        }

        // Tutorial: First Game [ Turn Three ] > Attack
        void TutorialGameOne_TurnThree_Attack_A()
        {
            // Show Character in a position to deliver the message.
            changeDialogParent(
                PercyPortrait,
                BottomDialog,
                TutorialGameOne_TurnThree_Attack_Ab
            );
        }

        /// <summary>
        /// First of two forced attacks. If an attacker is found with GUID.Invalid, it forces an
        /// attack, shows Attack2_Intro with no callback, and waits for the Attack event. No
        /// LockAllGameActions follows the unlock here.
        /// </summary>
        void TutorialGameOne_TurnThree_Attack_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Attack with the creature.
            Creature creature = findAttackCreature(GUID.Invalid);
            if (null != creature)
            {
                Lockouts.ForceAttack(GUID.Invalid);

                // Show Dialog.
                ShowCharacterDialog(
                    "Attack2_Intro",
                    null,
                    true,
                    false,
                    null
                );

                // Add event functions.
                setTutorialEventAction(
                    TutorialEvent.Attack,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnThree_Attack_B(); }
                );
            }
            // Skip 
            else
            {
                // Without an attacker, both attack steps are skipped and the burn step starts.
                TutorialGameOne_TurnThree_Burn_A();
            }
        }

        /// <summary>
        /// Second attack, reached after the first Attack event. If another attacker is found, it
        /// forces an attack and waits again, with the next Attack event going to Burn_A; if none is
        /// found, it goes to Burn_A at once. The turn therefore teaches up to two attacks.
        /// </summary>
        void TutorialGameOne_TurnThree_Attack_B()
        {
            Lockouts.UnlockAllGameActions();

            // Attack with the creature.
            Creature creature = findAttackCreature(GUID.Invalid);
            if (null != creature)
            {
                Lockouts.ForceAttack(GUID.Invalid);

                // Show Dialog.
                ShowCharacterDialog(
                    "Attack2_Next",
                    null,
                    true,
                    false,
                    null
                );

                // Add event functions.
                setTutorialEventAction(
                    TutorialEvent.Attack,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnThree_Burn_A(); }
                );
            }
            // Skip to next.
            else
            {
                TutorialGameOne_TurnThree_Burn_A();
            }
        }

        /// <summary>
        /// Locks actions and moves the dialog to TopDialog before the final burn step.
        /// </summary>
        void TutorialGameOne_TurnThree_Burn_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                TopDialog,
                TutorialGameOne_TurnThree_Burn_Ab
            );
        }

        /// <summary>
        /// Turn-three burn. ForceBurn is given GUID.Invalid, so no particular card is named here,
        /// unlike turn two's ForlornSpiritCardGuid.
        /// </summary>
        void TutorialGameOne_TurnThree_Burn_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Burn a card.
            if (TutorialPlayer.CanBurn)
            {
                // Force to enable burn.
                Lockouts.ForceBurn(GUID.Invalid);

                // Show Dialog.
                ShowCharacterDialog(
                    "Burn3_Intro",
                    null,
                    true,
                    false,
                    null
                );

                // The fail key is given null as its argument array, so no card name is inserted.
                SetAttemptFailTextKey(
                    "Burn3_AttemptFail",
                    null
                );

                // Hints
                ShowTutorialHintInfo(
                    ( GetTutorialLoc( "Hint_Burn_Embers" ) ),
                    getTutorialHintOffset(
                        TutorialPlayer.ManaBar.ManaBubble.transform,
                        new Vector2(
                            20.0f,
                            20.0f
                        )
                    ),
                    TutorialHintInfoArrow.Left,
                    TutorialController.HelperAnimationInitialDelay
                );

                // BurnBegin only clears the hints and the fail text. BurnEnd shows Burn3_Outro,
                // whose callback ends the tutorial.
                setTutorialEventAction(
                    TutorialEvent.BurnBegin,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnThree_Burn_OnBurn(); }
                );
                setTutorialEventAction(
                    TutorialEvent.BurnEnd,
                    delegate (TutorialEventParams args)
                        { TutorialGameOne_TurnThree_Burn_OnBurnEnd(); }
                );
            }
            else
            {
                // Skip to end.
                TutorialGameOne_TurnThree_End();
            }
        }

        void TutorialGameOne_TurnThree_Burn_OnBurn()
        {
            HideAllTutorialHintInfos();

            ClearAttemptFailTextKey();
        }

        /// <summary>
        /// Passes TurnThree_End as a method-group callback, so the tutorial ends through the outro
        /// dialog's callback.
        /// </summary>
        void TutorialGameOne_TurnThree_Burn_OnBurnEnd()
        {
            // Show Dialog.
            ShowCharacterDialog(
                "Burn3_Outro",
                null,
                true,
                true,
                TutorialGameOne_TurnThree_End
            );
        }

        /// <summary>
        /// Reached through the outro dialog's callback, or directly when no burn is possible.
        /// </summary>
        void TutorialGameOne_TurnThree_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Second-game entry. It locks actions and shows the Story002_Intro popup, whose callback
        /// hides the popup itself before starting the burn step.
        /// </summary>
        void TutorialGameTwo_TurnOne_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Show Popup
            ShowTutorialPopup(
                GetTutorialLoc("Story002_Intro"),
                delegate ()
                {
                    HideTutorialPopup();

                    TutorialGameTwo_TurnOne_Burn_A();
                }
            );
        }

        /// <summary>
        /// Locks actions, clears hints and moves the dialog to CenterDialog, with Burn_Ab as the
        /// continuation.
        /// </summary>
        void TutorialGameTwo_TurnOne_Burn_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Clear hints
            HideAllTutorialHintInfos();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                CenterDialog,
                TutorialGameTwo_TurnOne_Burn_Ab
            );
        }

        /// <summary>
        /// Unlocks actions and, with burn mana, shows Game2_BurnA with Burn_Ac as its callback.
        /// Unlike game one, no relock happens before this dialog.
        /// </summary>
        void TutorialGameTwo_TurnOne_Burn_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Burn a card.
            if (TutorialPlayer.CanBurn)
            {
                // Show Dialog.
                ShowCharacterDialog(
                    "Game2_BurnA",
                    null,
                    true,
                    false,
                    TutorialGameTwo_TurnOne_Burn_Ac
                );
            }
            // Skip to Summon.
            else
            {
                // Without mana, the burn lesson is skipped in favour of the summon step.
                TutorialGameTwo_TurnOne_Summon_A();
            }
        }

        /// <summary>
        /// Checks CanBurn again after the dialog. It then shows the burn hint, forces a burn with
        /// GUID.Invalid, registers both burn events, and sets the fail text last.
        /// </summary>
        void TutorialGameTwo_TurnOne_Burn_Ac()
        {
            // Burn a card.
            if (TutorialPlayer.CanBurn)
            {
                // Hints
                ShowTutorialHintInfo(
                    string.Format(
                        GetTutorialLoc("Hint_Game2_BurnA")
                    ),
                    getTutorialHintOffset(
                        TutorialArea.transform,
                        new Vector2(
                            -400.0f,
                            -120.0f
                        )
                    ),
                    TutorialHintInfoArrow.None
                );

                // Force to enable burn.
                Lockouts.ForceBurn(GUID.Invalid);

                setTutorialEventAction(
                    TutorialEvent.BurnBegin,
                    delegate (TutorialEventParams args)
                        { TutorialGameTwo_TurnOne_Burn_OnBurn(); }
                );
                setTutorialEventAction(
                    TutorialEvent.BurnEnd,
                    delegate (TutorialEventParams args)
                        { TutorialGameTwo_TurnOne_Burn_OnBurnEnd(); }
                );

                SetAttemptFailTextKey(
                    "Game2_Burn_AttemptFail",
                    null
                );
            }
            // Skip to end.
            else
            {
                // If mana is no longer available when the dialog callback runs, the summon step
                // starts instead.
                TutorialGameTwo_TurnOne_Summon_A();
            }
        }

        /// <summary>
        /// Runs on BurnBegin and only clears the fail text and hints; no helper was shown for this
        /// burn.
        /// </summary>
        void TutorialGameTwo_TurnOne_Burn_OnBurn()
        {
            ClearAttemptFailTextKey();
            HideAllTutorialHintInfos();
        }

        /// <summary>
        /// Runs on BurnEnd and starts the summon step directly.
        /// </summary>
        void TutorialGameTwo_TurnOne_Burn_OnBurnEnd()
        {
            // Skip to end.
            TutorialGameTwo_TurnOne_Summon_A();
        }

        // Tutorial: B [ Turn 1 ] > Summon
        void TutorialGameTwo_TurnOne_Summon_A()
        {
            // Lock Game Actions
            Lockouts.LockAllGameActions();

            // Change dialog parent.
            changeDialogParent(
                PercyPortrait,
                CenterDialog,
                TutorialGameTwo_TurnOne_Summon_Ab
            );
        }

        /// <summary>
        /// Needs the castable creature card searched with MinitaurCardGuid and a target creature
        /// searched with GUID.Invalid; both must be found.
        /// </summary>
        void TutorialGameTwo_TurnOne_Summon_Ab()
        {
            // Unlock all actions.
            Lockouts.UnlockAllGameActions();

            // Find creature.
            Card creatureCard = findCanBeCastCard(
                CardType.Creature,
                MinitaurCardGuid
            );

            // Find target.
            Creature targetCreature = findTargetCreature( GUID.Invalid );

            // Summon the Creature.
            if (
                creatureCard != null &&
                targetCreature != null
            )
            {
                // Lock Game Actions
                Lockouts.LockAllGameActions();

                // Keep the lane
                Lane forcedLane = TutorialPlayer.Team.GetLaneByIndex(
                    targetCreature.Lane
                );

                // Show Dialog.
                string cardNameText = Localization.Get(
                    creatureCard.Name
                );
                string targetNameText = Localization.Get(
                    targetCreature.Name
                );
                // forcedLane is computed before the dialog by passing targetCreature.Lane to
                // TutorialPlayer.Team.GetLaneByIndex, so the closure carries the tutorial player's
                // lane at the target's position into Summon_B.
                ShowCharacterDialog(
                    "Game2_SummonA",
                    new string[]
                    {
                        cardNameText,
                        targetNameText
                    },
                    true,
                    true,
                    delegate ()
                    {
                        // After the dialog the portrait is moved again, to TopDialog, and Summon_B
                        // runs as that move's continuation. This nests two callbacks before the
                        // summon setup.
                        changeDialogParent(
                            PercyPortrait,
                            TopDialog,
                            delegate ()
                            {
                                TutorialGameTwo_TurnOne_Summon_B(
                                    creatureCard,
                                    targetCreature,
                                    forcedLane
                                );
                            }
                        );
                    }
                );
            }
            // Skip next steps.
            else
            {
                // Without the card or a target, the turn-one summon is skipped and TurnOne_End
                // runs.
                TutorialGameTwo_TurnOne_End();
            }
        }
    }
}
