/*
 * Runs scripted tutorial stages, keyed by game and turn, that teach summoning, attacking,
 * blockers, lurkers, card zoom, lane enchantments and creature abilities. Each stage starts at an
 * _A method and moves from step to step through callbacks: the continuation handed to
 * changeDialogParent, the callback of ShowCharacterDialog, or an action registered with
 * setTutorialEventAction for a game event. Steps narrow what the player may do through Lockouts,
 * show hints and helpers, then clear them, and finish the stage with EndCurrentTutorial. The
 * GameTwoMultiblockerShown and GameTwoLurkerShown flags keep each of those two lessons to one
 * showing across turns, and EndTurnReminderAction lets a stage check the board when the player
 * ends a turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public partial class TutorialController: SceneSingleton<TutorialController>
    {
        #region Private Methods

        /// <summary>
        /// Builds the summon prompt from the localized creature and target names, and defers the
        /// real summon setup to step C until the dialog callback fires. This keeps the cast from
        /// being forced while the dialog is still open.
        /// </summary>
        private void TutorialGameTwo_TurnOne_Summon_B(Card creatureCard, Creature targetCreature, Lane forcedLane)
        {
            string creatureName = Localization.Get(creatureCard.Name);
            string targetName = Localization.Get(targetCreature.Name);

            ShowCharacterDialog("Game2_SummonB", new string[] { creatureName, targetName }, true, false, () =>
            {
                TutorialGameTwo_TurnOne_Summon_C(creatureCard, targetCreature, forcedLane);
            });

            // Sets the message for a wrong attempt with the same two names; OnSummonBegin clears
            // it once a summon actually starts.
            SetAttemptFailTextKey("Game2_Summon_AttemptFail", new string[] { creatureName, targetName });
        }

        private void TutorialGameTwo_TurnOne_Summon_C(Card creatureCard, Creature targetCreature, Lane forcedLane)
        {
            // Forces this card to be cast before the check below, so the lockout is in place even
            // when the stage then ends early.
            Lockouts.ForceCast(creatureCard.CardGuid, IID.Invalid, BitSet64.All);
            // Ends the stage if the card can no longer be cast or the forced lane is already
            // taken, because the cast helper would then point at a move the player cannot make.
            if (!XDebug.Verify(creatureCard.CanBeCast() && (forcedLane.CreatureInLane == null)))
            {
                EndCurrentTutorial();
                return;
            }

            setTutorialEventAction(TutorialEvent.SummonBegin, (args) =>
            {
                TutorialGameTwo_TurnOne_Summon_OnSummonBegin();
            });
            setTutorialEventAction(TutorialEvent.SummonEnd, (args) =>
            {
                TutorialGameTwo_TurnOne_Summon_OnSummonEnd(args.creature);
            });

            // The arrows show which lane the new creature could attack, and the cast helper shows
            // where to place it.
            ShowTridentAttackArrowsHelper(targetCreature, targetCreature.Lane);
            ShowCastHelper(creatureCard.CardData, forcedLane);
        }

        /// <summary>
        /// Once a summon starts, every action is locked and all guidance is removed, so nothing
        /// else can be done until OnSummonEnd and PreEnd run.
        /// </summary>
        private void TutorialGameTwo_TurnOne_Summon_OnSummonBegin()
        {
            Lockouts.LockAllGameActions();
            HideAllTutorialHintInfos();
            HideHelper(CastHelper);
            HideHelper(AttackArrowsHelper);
            ClearAttemptFailTextKey();
        }

        private void TutorialGameTwo_TurnOne_Summon_OnSummonEnd(Creature creature)
        {
            // Looks up the SCreature whose Iid matches the summoned creature, because
            // ThreatensLane is queried on that entity, not on the view Creature.
            var sGame = SceneSingleton<GameController>.Instance.SGame;
            var sCreature = sGame.GetEntity<SCreature>(creature.Iid);
            // Only the first opponent creature is checked; with no opponent creature the
            // wrong-lane message is skipped.
            var opponent = OpponentPlayer.Creatures.FirstOrDefault();
            if (opponent != null)
            {
                // Relies on the ordering of ThreatenResult: any value below CanAttack counts as
                // unable to reach the opponent's lane, so the player is told the lane was wrong
                // before the stage goes on.
                if (sCreature.ThreatensLane(sGame, opponent.TeamIndex, opponent.Lane) < ThreatenResult.CanAttack)
                {
                    string creatureName = Localization.Get(creature.Name);
                    string targetName = Localization.Get(opponent.Name);
                    ShowCharacterDialog("Game2_Summon_WrongLane", new string[] { creatureName, targetName }, true, true, () =>
                    {
                        TutorialGameTwo_TurnOne_PreEnd(creature);
                    });
                    return;
                }
            }

            TutorialGameTwo_TurnOne_PreEnd(creature);
        }

        /// <summary>
        /// Shared tail of both summon paths: explains power, health and the end-turn button, then
        /// waits for the turn to end.
        /// </summary>
        private void TutorialGameTwo_TurnOne_PreEnd(Creature creature)
        {
            HideCharacterDialog();

            var hintCreature = creature;
            int startIdx, endIdx;
            // Fills the first and last lane indexes of the tutorial player's side, which the edge
            // test below uses.
            TutorialPlayer.GetLaneIndexes(out startIdx, out endIdx);
            // Moves the power and health hints to the first opponent creature when the summoned
            // creature sits within one lane of either end. For example, with startIdx 0 and endIdx
            // 5, lanes 0, 1, 4 and 5 switch to the opponent's creature, while lanes 2 and 3 keep
            // the summoned one.
            if (hintCreature.Lane <= startIdx + 1 || hintCreature.Lane >= endIdx - 1)
            {
                if (OpponentPlayer.Creatures.Count() > 0)
                { hintCreature = OpponentPlayer.Creatures.FirstOrDefault(); }
            }
            ShowTutorialHintInfo(GetTutorialLoc("Hint_CreatureStrength"), getTutorialHintOffset(hintCreature.PowerTextAnchor.transform, new Vector2(0f, -20f)), TutorialHintInfoArrow.Right);
            ShowTutorialHintInfo(GetTutorialLoc("Hint_CreatureHealth"), getTutorialHintOffset(hintCreature.HealthTextAnchor.transform, new Vector2(0f, -20f)), TutorialHintInfoArrow.Left);
            ShowTutorialHintInfo(GetTutorialLoc("Hint_EndTurn"), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, 4f);

            // Registered before end turn is unlocked, so the end-turn event that follows is always
            // handled by this stage.
            setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
            {
                TutorialGameTwo_TurnOne_End();
            });
            // After OnSummonBegin's full lock, this reopens only ending the turn.
            Lockouts.UnlockEndTurn();
        }

        private void TutorialGameTwo_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Runs during the opponent's turn: it finds the first opponent creature able to attack and
        /// pauses the AI while a hint explains whether that attack is blocked.
        /// </summary>
        private void TutorialGameTwo_OpponentTurnTwo_A()
        {
            setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
            {
                TutorialGameTwo_OpponentTurnTwo_OnEndTurn();
            });

            // Show Attack When AI can attack
            Creature attackCreature = null;
            foreach (var creatureIter in OpponentPlayer.Creatures)
            {
                if (creatureIter.CanAttack)
                {
                    attackCreature = creatureIter;
                    break;
                }
            }
            // With no creature able to attack there is nothing to show, so the stage ends at once.
            if (attackCreature != null)
            {
                Lockouts.LockAI();
                string attackerText = Localization.Get(attackCreature.Name);
                // Picks the unblocked or the blocked hint text depending on whether the attacker
                // can reach the tutorial player through its own lane.
                if (attackCreature.CanAttackPlayerThroughLane(TutorialPlayer.Index, attackCreature.Lane))
                {
                    ShowTutorialHintInfo_TargetLane(String.Format(GetTutorialLoc("Hint_Game2_AttackNotBlocked"), attackerText),
                                                    attackCreature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
                }
                else
                {
                    ShowTutorialHintInfo_TargetLane(String.Format(GetTutorialLoc("Hint_Game2_AttackBlocked"), attackerText),
                                                    attackCreature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
                }
                // The AI resumes after 6 seconds and the hints are hidden after 10, so the hint
                // stays visible for 4 more seconds while the attack plays out.
                MonoBehaviourUtil.DoAfterDelay(this, 6f, TutorialGameTwo_OpponentTurnTwo_Resume);
                MonoBehaviourUtil.DoAfterDelay(this, 10f, TutorialGameTwo_OpponentTurnTwo_HideHints);

                return;
            }

            EndCurrentTutorial();
        }

        private void TutorialGameTwo_OpponentTurnTwo_Resume()
        {
            Lockouts.UnlockAI();
        }

        private void TutorialGameTwo_OpponentTurnTwo_HideHints()
        {
            HideAllTutorialHintInfos();
        }

        private void TutorialGameTwo_OpponentTurnTwo_OnEndTurn()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Looks for the first tutorial creature that can attack two or more opponent lanes and, if
        /// found, starts the multi-blocker lesson once. A true result tells callers a lesson was
        /// started, so they skip the lurker check.
        /// </summary>
        private bool TutorialGameTwo_TryMultiblocker()
        {
            if (GameTwoMultiblockerShown)
            {
                return false;
            }

            foreach (var attacker in TutorialPlayer.Creatures)
            {
                var blockers = new List<Lane>();
                // Collects every opponent lane this attacker could hit. Two or more lanes means
                // the attacker has a choice, which is what the lesson shows.
                foreach (var defender in OpponentPlayer.Creatures)
                {
                    if (attacker.CanAttackLane(defender.lane))
                    {
                        blockers.Add(defender.lane);
                    }
                }

                if (2 <= blockers.Count)
                {
                    changeDialogParent(PercyPortrait, BottomDialog, () =>
                        TutorialGameTwo_DoMultiblocker(attacker, blockers)
                    );
                    // The flag is set when the lesson is scheduled, not when the dialog appears,
                    // so calls repeated after each summon cannot queue it twice.
                    GameTwoMultiblockerShown = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Shows the hint on the attacker's lane, one arrow per reachable blocker lane, and the
        /// dialog whose callback moves on to MultiblockerEnd.
        /// </summary>
        private void TutorialGameTwo_DoMultiblocker(Creature creature, List<Lane> blockers)
        {
            string name = Localization.Get(creature.Name);

            ShowTutorialHintInfo_TargetLane(String.Format(GetTutorialLoc("Hint_Game2_MultiBlocker"), name),
                                            creature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
            ShowAttackArrowsHelper(creature, blockers.Select(blocker =>
                new TutorialHelperAttackArrows.TargetDesc(blocker)
            ).ToArray());

            ShowCharacterDialog("Game2_MultiBlocker", new string[] { name }, true, true, TutorialGameTwo_MultiblockerEnd);
        }

        /// <summary>
        /// Clears the multi-blocker guidance and chains straight into the lurker lesson. The dialog
        /// is hidden only when no lurker lesson starts, so a lurker dialog can follow without a
        /// gap.
        /// </summary>
        private void TutorialGameTwo_MultiblockerEnd()
        {
            HideHelper(AttackArrowsHelper);
            HideAllTutorialHintInfos();

            if (!TutorialGameTwo_TryLurker())
            {
                HideCharacterDialog();
            }
        }

        /// <summary>
        /// Checks only the tutorial player's first creature against every opponent creature. The
        /// first opponent creature it finds Lurking becomes the lesson's subject.
        /// </summary>
        private bool TutorialGameTwo_TryLurker()
        {
            if (GameTwoLurkerShown)
            {
                return false;
            }

            var attacker = TutorialPlayer.Creatures.FirstOrDefault();
            if (attacker != null)
            {
                var sGame = SceneSingleton<GameController>.Instance.SGame;
                var sCreature = sGame.GetEntity<SCreature>(attacker.Iid);
                Creature lurker = null;
                var arrows = new List<TutorialHelperAttackArrows.TargetDesc>();

                foreach (var creatureIter in OpponentPlayer.Creatures)
                {
                    var laneIter = creatureIter.lane;
                    // The threat is asked per opponent lane, using that lane's team index and the
                    // defender's lane index.
                    var threat = sCreature.ThreatensLane(sGame, laneIter.TeamIndex, creatureIter.Lane);
                    // Lurking is tested by equality before the range test below, so a lurking lane
                    // always gets a red arrow whatever its place in the enum order.
                    if (threat == ThreatenResult.Lurking)
                    {
                        if (lurker == null)
                        {
                            lurker = creatureIter;
                        }
                        arrows.Add(new TutorialHelperAttackArrows.TargetDesc(laneIter, Color.red));
                    }
                    else if (ThreatenResult.CanAttack <= threat)
                    {
                        arrows.Add(new TutorialHelperAttackArrows.TargetDesc(laneIter, GameDatabase.Instance.uiData.StandardActionTargetingArrowColor));
                    }
                }
                // Without a lurker no lesson starts and the flag stays false, so later calls try
                // again.
                if (lurker != null)
                {
                    changeDialogParent(PercyPortrait, BottomDialog, () =>
                        TutorialGameTwo_DoLurker(attacker, lurker, arrows)
                    );
                    GameTwoLurkerShown = true;
                    return true;
                }
            }

            return false;
        }

        private void TutorialGameTwo_DoLurker(Creature attacker, Creature lurker, List<TutorialHelperAttackArrows.TargetDesc> arrows)
        {
            string attackerText = Localization.Get(attacker.Name);
            string lurkerText = Localization.Get(lurker.Name);

            ShowCharacterDialog("Game2_Lurker", new string[] { attackerText, lurkerText }, true, true, TutorialGameTwo_LurkerEnd);
            ShowTutorialHintInfo_TargetLane(String.Format(GetTutorialLoc("Hint_Game2_Lurker"), attackerText, lurkerText), lurker.lane, Vector2.zero, TutorialHintInfoArrow.Right);
            ShowAttackArrowsHelper(attacker, arrows.ToArray());
        }

        private void TutorialGameTwo_LurkerEnd()
        {
            HideCharacterDialog();
            HideHelper(AttackArrowsHelper);
            HideAllTutorialHintInfos();
        }

        /// <summary>
        /// Stored in EndTurnReminderAction by the turn stages. It returns true when it starts a
        /// reminder. It checks in a fixed order: an unused burn action first, then no creature
        /// summoned this turn while a creature card can be cast, then an attacker facing two or
        /// more blockers; only the first match is shown.
        /// </summary>
        private bool TutorialGameTwo_EndTurnReminder()
        {
            var sGame = SceneSingleton<GameController>.Instance.SGame;
            var sPlayer = sGame.GetPlayer(TutorialPlayer.Index);

            if (sPlayer.IsBurnActionAvailable)
            {
                changeDialogParent(PercyPortrait, TopDialog, TutorialGameTwo_EndTurnReminder_Burn);
                return true;
            }

            // This summon reminder applies only when nothing was summoned this turn and
            // findCanBeCastCard finds a castable creature card.
            if (sPlayer.CreaturesCreatedThisTurnCount == 0)
            {
                var cardCast = findCanBeCastCard(CardType.Creature);
                if (cardCast != null)
                {
                    changeDialogParent(PercyPortrait, TopDialog, TutorialGameTwo_EndTurnReminder_Summon);
                    return true;
                }
            }

            // Repeats the multi-blocker lane count from TryMultiblocker, but for the creature
            // returned by findAttackCreature, and does not depend on or change
            // GameTwoMultiblockerShown.
            var creatureAtk = findAttackCreature();
            if (creatureAtk != null)
            {
                var blockers = new List<Lane>();
                foreach (var defender in OpponentPlayer.Creatures)
                {
                    if (creatureAtk.CanAttackLane(defender.lane))
                    {
                        blockers.Add(defender.lane);
                    }
                }

                if (2 <= blockers.Count)
                {
                    changeDialogParent(PercyPortrait, BottomDialog, () =>
                        TutorialGameTwo_EndTurnReminder_Attack(creatureAtk)
                    );
                    return true;
                }
            }

            return false;
        }

        private void TutorialGameTwo_EndTurnReminder_Burn()
        {
            ShowCharacterDialog("Game2_EndTurnBeforeBurn", null, true, true, () =>
            {
                HideCharacterDialog();
            });
        }

        /// <summary>
        /// Chooses between two summon reminders: if the opponent's first creature could hit the
        /// tutorial player through its lane, the text asks for a blocker and names that creature.
        /// </summary>
        private void TutorialGameTwo_EndTurnReminder_Summon()
        {
            var defender5 = OpponentPlayer.Creatures.FirstOrDefault();
            if ((defender5 != null) && defender5.CanAttackPlayerThroughLane(TutorialPlayer.Index, defender5.Lane))
            {
                string defenderText = Localization.Get(defender5.Name);
                ShowCharacterDialog("Game2_EndTurnBeforePlayBlockerMinion", new string[] { defenderText }, true, true, () =>
                {
                    HideCharacterDialog();
                });
            }
            else
            {
                ShowCharacterDialog("Game2_EndTurnBeforePlayMinion", null, true, true, () =>
                {
                    HideCharacterDialog();
                });
            }
        }

        private void TutorialGameTwo_EndTurnReminder_Attack(Creature creature)
        {
            string attackerText = Localization.Get(creature.Name);
            ShowCharacterDialog("Game2_EndTurnBeforeAttackMultiBlockers", new string[] { attackerText }, true, true, () =>
            {
                HideCharacterDialog();
            });
        }

        /// <summary>
        /// Turn two installs the end-turn reminder, unlocks ending the turn, then tries only the
        /// multi-blocker lesson, with no lurker fallback.
        /// </summary>
        private void TutorialGameTwo_TurnTwo_A()
        {
            // Setting Reminders
            EndTurnReminderAction = TutorialGameTwo_EndTurnReminder;

            // Setting Listeners
            setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
            {
                EndCurrentTutorial();
            });

            // Engage Action // Engage Controller
            Lockouts.UnlockEndTurn();

            // Start tutorial ... Show Multi-Blockers
            TutorialGameTwo_TryMultiblocker();
        }

        /// <summary>
        /// During the opponent's third turn, the opponent's next creature move triggers a hint, and
        /// ending that turn ends the stage.
        /// </summary>
        private void TutorialGameTwo_OpponentTurnThree_A()
        {
            setTutorialEventAction(TutorialEvent.Move, (args) =>
            {
                TutorialGameTwo_OpponentTurnThree_OnMove(args.creature);
            });
            setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
            {
                TutorialGameTwo_OpponentTurnThree_OnEndTurn();
            });
        }

        /// <summary>
        /// Uses the same pause pattern as the opponent's second turn: lock the AI, point at the
        /// moved creature's lane, resume after 6 seconds and hide the hint after 10.
        /// </summary>
        private void TutorialGameTwo_OpponentTurnThree_OnMove(Creature creature)
        {
            Lockouts.LockAI();
            ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game2_Move"), creature.lane, Vector2.zero, TutorialHintInfoArrow.Right);
            MonoBehaviourUtil.DoAfterDelay(this, 6f, TutorialGameTwo_OpponentTurnThree_Resume);
            MonoBehaviourUtil.DoAfterDelay(this, 10f, TutorialGameTwo_OpponentTurnThree_HideHints);
        }

        private void TutorialGameTwo_OpponentTurnThree_Resume()
        {
            Lockouts.UnlockAI();
        }

        private void TutorialGameTwo_OpponentTurnThree_HideHints()
        {
            HideAllTutorialHintInfos();
        }

        private void TutorialGameTwo_OpponentTurnThree_OnEndTurn()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Same setup as turn two, except that the lurker lesson is tried when no multi-blocker
        /// lesson starts.
        /// </summary>
        private void TutorialGameTwo_TurnThree_A()
        {
            // Setting Reminders
            EndTurnReminderAction = TutorialGameTwo_EndTurnReminder;

            // Setting Listeners
            setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
            {
                EndCurrentTutorial();
            });

            // Engage Action // Engage Controller
            Lockouts.UnlockEndTurn();

            // Start tutorial
            if (!TutorialGameTwo_TryMultiblocker())
            {
                TutorialGameTwo_TryLurker();
            }
        }

        /// <summary>
        /// From turn four on, the lessons are tried again after each summon, because a new creature
        /// can create a multi-blocker or lurker situation that was not there at turn start.
        /// </summary>
        private void TutorialGameTwo_TurnFourOrGreater_A()
        {
            // Setting Listeners
            setTutorialEventAction(TutorialEvent.SummonEnd, (args) =>
            {
                if (!TutorialGameTwo_TryMultiblocker())
                {
                    TutorialGameTwo_TryLurker();
                }
            });
            setTutorialEventAction(TutorialEvent.EndTurn, (args) =>
            {
                // End Current Stage
                EndCurrentTutorial();
                // If either lesson is still unseen, a new stage running this same method is
                // queued, so the checks carry on into later turns.
                if (!GameTwoMultiblockerShown || !GameTwoLurkerShown)
                {
                    // Move to new stage for undone subject(s), Fail-safe Option
                    Tutorials.Add(new TutorialInfo()
                    {
                        startAction = TutorialGameTwo_TurnFourOrGreater_A,
                        canStartAction = () => (TutorialPlayer.IsCurrentTurn && !(TurnCount < 4))
                        // Restricting the loop from TurnFour, but continue if I missed some explanation
                    });
                }
            });

            // Engage Action // Engage Controller
            Lockouts.UnlockEndTurn();

            // Start tutorial
            if (!TutorialGameTwo_TryMultiblocker())
            {
                TutorialGameTwo_TryLurker();
            }
        }

        /// <summary>
        /// Locks every action before the dialog parent changes, so nothing can be played until Ab
        /// sets up the zoom lesson.
        /// </summary>
        private void TutorialGameThree_TurnOne_A()
        {
            Lockouts.LockAllGameActions();
            changeDialogParent(PercyPortrait, TopDialog, TutorialGameThree_TurnOne_Ab);
        }

        private void TutorialGameThree_TurnOne_Ab()
        {
            Lockouts.LockAllGameActions();
            // Registered before checking the hand, so a zoom on any card, not only the named one,
            // finishes the lesson.
            setTutorialEventAction(TutorialEvent.Zoom, (args) =>
            {
                TutorialGameThree_TurnOne_OnZoom(args.card);
            });
            // The lesson needs the card with MelpomeneMuseCardGuid in hand; without it the stage
            // ends at once.
            var melpomeneMuse = TutorialPlayer.Hand.FirstOrDefault(card => card.CardGuid == MelpomeneMuseCardGuid);
            if (melpomeneMuse != null)
            {
                var melpomeneMuseName = Localization.Get(melpomeneMuse.Name);
                ShowCharacterDialog("Game3_Zoom", new string[] { melpomeneMuseName }, true, false, null);
                // Chooses the mouse or touch version of the hint from Input.mousePresent, so the
                // instruction matches the device.
                ShowTutorialHintInfo(String.Format(GetTutorialLoc(Input.mousePresent ? "Hint_Zoom" : "Hint_ZoomTouch"), melpomeneMuseName), getTutorialHintOffset(TutorialArea.transform, new Vector2(-460f, -80f)), TutorialHintInfoArrow.None);
                return;
            }
            TutorialGameThree_TurnOne_End();
        }

        private void TutorialGameThree_TurnOne_OnZoom(BaseCard card)
        {
            HideAllTutorialHintInfos();
            TutorialGameThree_TurnOne_End();
        }

        private void TutorialGameThree_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        /// <summary>
        /// Teaches the opponent's defender creature, then casting a lane enchantment, each step
        /// opened by a change of dialog parent.
        /// </summary>
        private void TutorialGameThree_TurnTwo_A()
        {
            Lockouts.LockAllGameActions();
            changeDialogParent(PercyPortrait, BottomDialog, TutorialGameThree_TurnTwo_Ab);
        }
        
        private void TutorialGameThree_TurnTwo_Ab()
        {
            // Without an opponent creature that has StoneMotherCardGuid, the defender explanation
            // and the enchantment step are both skipped.
            var stoneMother = OpponentPlayer.Creatures.FirstOrDefault(creature => creature.CardGuid == StoneMotherCardGuid);
            if (stoneMother != null)
            {
                string stoneMotherText = Localization.Get(stoneMother.Name);
                ShowTutorialHintInfo_TargetLane(String.Format(GetTutorialLoc("Hint_Game3_Defender"), stoneMotherText), stoneMother.lane, Vector2.zero, TutorialHintInfoArrow.Right);
                ShowCharacterDialog("Game3_Defender", new string[] { stoneMotherText }, true, true, TutorialGameThree_TurnTwo_Ac);
                return;
            }
            TutorialGameThree_TurnTwo_End();
        }

        private void TutorialGameThree_TurnTwo_Ac()
        {
            HideAllTutorialHintInfos();
            Lockouts.LockAllGameActions();
            changeDialogParent(PercyPortrait, TopDialog, TutorialGameThree_TurnTwo_Ad);
        }

        private void TutorialGameThree_TurnTwo_Ad()
        {
            // Unlocks first so findCanBeCastCard sees the hand as playable, then locks again only
            // when the card with ShadowTrapezeCardGuid can be cast. If no such card is found,
            // actions stay unlocked as the stage ends.
            Lockouts.UnlockAllGameActions();

            var castCard = findCanBeCastCard(CardType.LaneEnchantment, ShadowTrapezeCardGuid);
            if (castCard != null)
            {
                Lockouts.LockAllGameActions();
                string castCardText = Localization.Get(castCard.Name);
                ShowTutorialHintInfo(String.Format(GetTutorialLoc("Hint_Game3_LaneEnchantment")), getTutorialHintOffset(TutorialArea.transform, new Vector2(-400f, -80f)), TutorialHintInfoArrow.None);
                // The cast is forced only in step B, after this dialog's callback, so the player
                // reads the explanation before acting.
                ShowCharacterDialog("Game3_LaneEnchantment", new string[] { castCardText }, true, false, () => { TutorialGameThree_TurnTwo_B(castCard); });
                SetAttemptFailTextKey("Game3_LaneEnchantment_AttemptFail", new string[] { castCardText });
            }
            else
            {
                TutorialGameThree_TurnTwo_End();
            }
        }

        private void TutorialGameThree_TurnTwo_B(Card castCard)
        {
            var targetCreature = findTargetCreature(StoneMotherCardGuid);
            // Uses the defender's lane when findTargetCreature finds it, and lane index 4
            // otherwise, so the cast helper always has a lane.
            int targetLane = (targetCreature != null) ? targetCreature.Lane : 4;
            ShowCastHelper(castCard.CardData, TutorialPlayer.Team.GetLaneByIndex(targetLane));

            // The CastSpell listener is registered after the cast is forced, and it runs for
            // whatever spell is cast, so OnCast checks the card itself.
            Lockouts.ForceCast(castCard.CardGuid, IID.Invalid, BitSet64.All);

            setTutorialEventAction(TutorialEvent.CastSpell, (args) =>
            {
                TutorialGameThree_TurnTwo_OnCast(args.card);
            });
        }

        private void TutorialGameThree_TurnTwo_OnCast(BaseCard castCard)
        {
            ClearAttemptFailTextKey();
            // Any spell other than the expected one ends the stage instead of continuing the
            // scripted lesson.
            if (!XDebug.Verify(castCard.CardGuid == ShadowTrapezeCardGuid))
            {
                EndCurrentTutorial();
                return;
            }
            HideHelper(CastHelper);
            HideAllTutorialHintInfos();

            Lane enchantedLane = null;
            // Finds the lowest-index lane on the tutorial player's side that holds an enchantment,
            // reading the state from TutorialSPlayer and turning the index into a Lane from
            // TutorialPlayer.
            for (int i = 0; i < TutorialSPlayer.Lanes.Count; ++i)
            {
                if (TutorialSPlayer.Lanes.GetEnchantment(i) != null)
                {
                    enchantedLane = TutorialPlayer.GetLaneByIndex(i);
                    break;
                }
            }
            if (XDebug.Verify(enchantedLane != null))
            {
                string castCardText = Localization.Get(castCard.Name);
                ShowTutorialHintInfo_TargetLane(String.Format(GetTutorialLoc("Hint_Game3_LaneEnchantmentCast"), castCardText), enchantedLane, Vector2.zero, TutorialHintInfoArrow.Up);
            }

            // Picks the closing dialog by whether the defender is still on the board; both paths
            // end the stage through the dialog callback.
            if (findTargetCreature(StoneMotherCardGuid) != null)
            {
                ShowCharacterDialog("Game3_LaneEnchantmentCastStoneMother", null, true, true, TutorialGameThree_TurnTwo_End);
            }
            else
            {
                ShowCharacterDialog("Game3_LaneEnchantmentCast", null, true, true, TutorialGameThree_TurnTwo_End);
            }
        }

        private void TutorialGameThree_TurnTwo_End()
        {
            EndCurrentTutorial();
        }

        private void TutorialGameFour_TurnOne_A()
        {
            Lockouts.LockAllGameActions();
            changeDialogParent(IngridPortrait, TopDialog, TutorialGameFour_TurnOne_Ab);
        }

        /// <summary>
        /// Unlocks so the ability check below reflects a normal board, then locks again while the
        /// lesson dialog is shown.
        /// </summary>
        private void TutorialGameFour_TurnOne_Ab()
        {
            Lockouts.UnlockAllGameActions();

            var abilityCreature = TutorialPlayer.Creatures.FirstOrDefault(
                              creature => creature.CardGuid == GreaseMonkeyCardGuid);
            var woundedCreature = TutorialPlayer.Creatures.FirstOrDefault(
                              creature => creature.CardGuid == ValkyrieToughCardGuid);
            // The enemy is the opponent creature in the same lane index as the wounded creature.
            // Without the wounded creature there is no lane to match, so it stays null.
            var enemyCreature = (woundedCreature != null) ? OpponentPlayer.Creatures.FirstOrDefault(
                              creature => creature.Lane == woundedCreature.Lane) : null;
            // The lesson needs all three creatures and an ability that can be activated now;
            // otherwise the stage ends without guidance.
            if ((abilityCreature != null) && (woundedCreature != null) && (enemyCreature != null) &&
                abilityCreature.CanActivateAnyAbilities(true, true))
            {
                Lockouts.LockAllGameActions();
                string abilityCreatureText = Localization.Get(abilityCreature.Name);
                string enchantmentText = Localization.Get(woundedCreature.Name);
                string attackerText = Localization.Get(enemyCreature.Name);
                ShowCharacterDialog("Game4_WoundedMinion", new string[] { abilityCreatureText, enchantmentText, attackerText }, true, true, () => { TutorialGameFour_TurnOne_B(abilityCreature, woundedCreature, enemyCreature); });
            }
            else
            {
                TutorialGameFour_TurnOne_End();
            }
        }

        /// <summary>
        /// Polls every 0.2 seconds, reusing one WaitForSeconds, while the game is valid and the
        /// front player has the turn. While the player drags the creature all three tooltips are
        /// hidden; while it is targeting only the wounded-creature tooltip shows; otherwise only
        /// the two ability tooltips show. When the loop ends, all three are switched off.
        /// </summary>
        private static IEnumerator updateWoundedTooltipHelper(
            LerpToggleCanvasGroup woundedTooltip, Creature abilityCreature,
            LerpToggleCanvasGroup abilityTooltip, LerpToggleCanvasGroup abilityCostTooltip)
        {
            var delayYield = new WaitForSeconds(0.2f);
            while (GameController.IsGameValid && (GameController.Instance.FrontPlayer != null) &&
                   GameController.Instance.FrontPlayer.IsCurrentTurn)
            {
                woundedTooltip.IsOn = !abilityCreature.Dragging && abilityCreature.Targeting;
                abilityTooltip.IsOn = !abilityCreature.Dragging && !abilityCreature.Targeting;
                abilityCostTooltip.IsOn = !abilityCreature.Dragging && !abilityCreature.Targeting;
                yield return delayYield;
            }
            woundedTooltip.IsOn = false;
            abilityTooltip.IsOn = false;
            abilityCostTooltip.IsOn = false;
        }

        private void TutorialGameFour_TurnOne_B(Creature abilityCreature, Creature woundedCreature, Creature enemyCreature)
        {
            HideCharacterDialog();

            var abilityTooltip = ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game4_AbilityMinion"),
                abilityCreature.lane, Vector2.zero, TutorialHintInfoArrow.Left);
            var abilityCostTooltip = ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game4_AbilityCost"),
                abilityCreature.lane, new Vector2(0f, 50f), TutorialHintInfoArrow.Down);
            var woundedTooltip = ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_Game4_WoundedMinion"),
                woundedCreature.lane, Vector2.zero, TutorialHintInfoArrow.Left);
            // The coroutine handle is captured by the Ability listener so OnAbility can stop the
            // polling before hiding the hints; otherwise it would keep switching them back on.
            var tooltipCoroutine = StartCoroutine(updateWoundedTooltipHelper(
                woundedTooltip, abilityCreature, abilityTooltip, abilityCostTooltip));

            // Forces the ability of the creature with GreaseMonkeyCardGuid after the tooltips are
            // up, so the only way forward is to use that ability.
            Lockouts.ForceCreatureAbility(abilityCreature.CardGuid, IID.Invalid, BitSet64.All);

            setTutorialEventAction(TutorialEvent.Ability, (args) =>
            {
                TutorialGameFour_TurnOne_OnAbility(args.creature, abilityCreature, woundedCreature, enemyCreature, tooltipCoroutine);
            });
        }

        private void TutorialGameFour_TurnOne_OnAbility(Creature argCreature, Creature abilityCreature,
            Creature woundedCreature, Creature enemyCreature, Coroutine tooltipCoroutine)
        {
            // Stops the polling first, then hides the hints, so the coroutine cannot switch any of
            // them back on.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref tooltipCoroutine);
            HideAllTutorialHintInfos();

            // An ability event from any other creature ends the stage instead of showing the
            // healed-creature explanation.
            if (!XDebug.Verify(argCreature.Iid == abilityCreature.Iid))
            {
                EndCurrentTutorial();
                return;
            }

            string abilityCreatureText = Localization.Get(abilityCreature.Name);
            string enchantmentText = Localization.Get(woundedCreature.Name);
            string attackerText = Localization.Get(enemyCreature.Name);

            ShowCharacterDialog("Game4_HealedMinion", new string[] { abilityCreatureText, enchantmentText, attackerText }, true, true, TutorialGameFour_TurnOne_End);
        }

        private void TutorialGameFour_TurnOne_End()
        {
            EndCurrentTutorial();
        }

        #endregion
    }
}
