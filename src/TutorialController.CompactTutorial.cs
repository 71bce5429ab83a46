/*
 * Runs a scripted, step-by-step tutorial match. Each step locks game actions, then shows dialog,
 * hints or helpers, and hands control to the next step through a callback or a registered tutorial
 * event. The Helpers region holds the state these steps share: the single AttackArrowsHelper and
 * CastHelper instances, the HelperAnimationCycler coroutine, the delayed dialog click coroutine,
 * and CurrentDialog's parent and portrait. Turn steps are chained by passing the next method as
 * onContinue to the Sequence_Force* routines. Each player turn ends by unlocking End Turn and
 * registering an EndTurn action that calls EndCurrentTutorial. Several steps look creatures up
 * again by card guid and move on when one is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine.Events;
using TMPro;

namespace BrisaTec.Ccg
{
public partial class TutorialController : SceneSingleton<TutorialController>
{
    // ========================================
    #region Helpers

    void ShowTridentAttackArrowsHelper(Creature creature, int targetLaneIndex)
    {
        // Determine the lane indexes for the player's path.
        int minIndex, maxIndex;
        // The lanes belong to the player opposite creature.PlayerIdx, and their index range bounds
        // which arrows are added.
        Player owner = GameController.Instance.GetOppositePlayer(creature.PlayerIdx);
        owner.GetLaneIndexes(out minIndex, out maxIndex);

        // Determine the target lanes for the attack arrows.
        var lanes = new List<Lane>();
        // Up to three lanes are collected in this order: the left neighbour, the right neighbour,
        // then the target itself, each only if it lies in [minIndex, maxIndex]. With minIndex 0
        // and maxIndex 3, target 0 gives lanes 1 and 0, and target 2 gives lanes 1, 3 and 2.
        if (targetLaneIndex > minIndex)
        {
            lanes.Add(owner.GetLaneByIndex(targetLaneIndex - 1));
        }
        if (targetLaneIndex < maxIndex)
        {
            lanes.Add(owner.GetLaneByIndex(targetLaneIndex + 1));
        }
        if (targetLaneIndex >= minIndex && targetLaneIndex <= maxIndex)
        {
            lanes.Add(owner.GetLaneByIndex(targetLaneIndex));
        }

        // Show the attack arrows on the target lanes.
        ShowAttackArrowsHelper(creature, lanes.Select(lane => new TutorialHelperAttackArrows.TargetDesc(lane)).ToArray());
    }

    /// <summary>
    /// Shows one arrow at the opposite player's lane with this index. An index outside that
    /// player's lane range shows nothing and leaves any existing arrows helper in place.
    /// </summary>
    void ShowAttackArrowsHelper(Creature creature, int targetLaneIndex)
    {
        // Determine the lane indexes for the player's path.
        int minIndex, maxIndex;
        Player owner = GameController.Instance.GetOppositePlayer(creature.PlayerIdx);
        owner.GetLaneIndexes(out minIndex, out maxIndex);

        // Show the attack arrow on the characters target lane.
        if (targetLaneIndex >= minIndex && targetLaneIndex <= maxIndex)
        {
            ShowAttackArrowsHelper(creature, new TutorialHelperAttackArrows.TargetDesc(owner.GetLaneByIndex(targetLaneIndex)));
        }
    }

    /// <summary>
    /// Both overloads above finish here. The previous instance is destroyed before a new one is
    /// made, so this method keeps at most one AttackArrowsHelper. Init runs only when XDebug.Verify
    /// confirms that Instantiate returned an object.
    /// </summary>
    void ShowAttackArrowsHelper(Creature creature, params TutorialHelperAttackArrows.TargetDesc[] arrows)
    {
        MonoBehaviourUtil.SafeDestroyGameObject(ref AttackArrowsHelper);

        AttackArrowsHelper = Instantiate(AttackArrowsHelperPrefab, TutorialBurnTarget);
        if (XDebug.Verify(AttackArrowsHelper != null)) AttackArrowsHelper.Init(TutorialPlayer, creature, arrows);
    }

    /// <summary>
    /// Uses the same replace-then-instantiate pattern as the arrows helper. It then starts the
    /// shared animation cycle, which stops any cycle already running for another helper: the first
    /// trigger comes after HelperAnimationInitialDelay, and later triggers follow every 5.
    /// </summary>
    void ShowCastHelper(CardData cardData, Lane targetLane)
    {
        MonoBehaviourUtil.SafeDestroyGameObject(ref CastHelper);

        CastHelper = Instantiate(CastHelperPrefab, TutorialBurnTarget);
        if (XDebug.Verify(CastHelper != null))
        {
            CastHelper.Init(TutorialPlayer, cardData, targetLane);
            startHelperAnimationCycle(CastHelper, HelperAnimationInitialDelay, 5f);
        }
    }

    /// <summary>
    /// Static check used from outside the controller. The &amp;&amp; chain short-circuits, so
    /// Instance is only touched after IsInstantiated is true. It returns false when no
    /// EndTurnReminderAction is set; otherwise it returns that delegate's own result.
    /// </summary>
    public static bool ShowEndTurnReminder()
    {
        return IsInstantiated
            && TutorialPlayer.IsCurrentTurn
            && Instance.gameObject.activeInHierarchy
            && Instance.EndTurnReminderAction != null
            && Instance.EndTurnReminderAction();
    }

    /// <summary>
    /// Forwards a click on the character dialog to the full-screen overlay, but only while the
    /// Tutorial modal state is active and the overlay has clicks enabled.
    /// </summary>
    void onClickCharacterDialog(object sender, EventArgs args)
    {
        if (ModalStates.Instance.IsActive(ModalState.Tutorial))
        {
            if (FullScreenOverlay.IsInstantiated && FullScreenOverlay.Instance.IsClickEnabled)
            {
                FullScreenOverlay.Instance.Click();
            }
        }
    }

    /// <summary>
    /// Installs clickAction as the Tutorial modal click handler, either at once or after delay. Any
    /// pending delayed install is stopped first, so a second call during the delay replaces the
    /// first rather than letting both fire. Passing null clears the Tutorial modal state and hides
    /// the advance indicator instead.
    /// </summary>
    public void SetDialogClickAction(Action clickAction = null, float delay = 2f)
    {
        MonoBehaviourUtil.SafeStopCoroutine(this, ref delayedDialogClickAction);

        if (clickAction != null)
        {
            if (!ModalStates.Instance.IsActive(ModalState.Tutorial))
            {
                ModalStates.Instance.Set(ModalState.Tutorial);
            }

            if (delay > 0)
            {
                // No advance indicator at the start.
                CurrentDialog.HideAdvanceIndicator();

                // Until the delay ends, the installed handler only returns true, so clicks in that
                // window do nothing. With the default delay of 2, a click starts running
                // clickAction only once the advance indicator appears.
                ModalStates.Instance.SetClickAction(ModalState.Tutorial, () => true);

                // The coroutine is kept in delayedDialogClickAction so that the next call, or a
                // null call, can stop it before it installs a stale handler.
                delayedDialogClickAction = this.DoAfterDelay(delay, () =>
                {
                    // Show the advance indicator after the indicated delay.
                    CurrentDialog.ShowAdvanceIndicator();

                    // The wrapper runs clickAction and then reports true to ModalStates, the same
                    // as the immediate path below.
                    ModalStates.Instance.SetClickAction(ModalState.Tutorial, () =>
                    {
                        clickAction();
                        return true;
                    });
                });
            }
            else
            {
                // No delay change ModalStates click action immediately.
                CurrentDialog.ShowAdvanceIndicator();

                ModalStates.Instance.SetClickAction(ModalState.Tutorial, () =>
                {
                    clickAction();
                    return true;
                });
            }
        }
        else
        {
            // The tutorial controls dialog clicks internally. Clear the click action, and hide the indicator.
            ModalStates.Instance.Clear(ModalState.Tutorial);
            CurrentDialog.HideAdvanceIndicator();
        }
    }

    /// <summary>
    /// Schedules helper.TriggerAnimation after initialDelay. If cycleDelay &gt; 0, it then repeats
    /// every cycleDelay through resetHelperAnimationCycle; with cycleDelay 0 the animation fires
    /// once. Because HelperAnimationCycler is a single field, starting a cycle for one helper stops
    /// any cycle running for another.
    /// </summary>
    void startHelperAnimationCycle(TutorialHelper helper, float initialDelay, float cycleDelay = 0f)
    {
        MonoBehaviourUtil.SafeStopCoroutine(this, ref HelperAnimationCycler);

        if (XDebug.Verify(helper != null))
        {
            helper.ResetAnimationTrigger();

            HelperAnimationCycler = this.DoAfterDelay(initialDelay, () =>
            {
                helper.TriggerAnimation();
                if (cycleDelay > 0)
                {
                    // Trigger another animation after the cycle delay.
                    resetHelperAnimationCycle(helper, cycleDelay);
                }
            });
        }
    }

    /// <summary>
    /// Reschedules itself after every trigger, so the cycle runs until stopHelperAnimationCycle or
    /// another start call stops HelperAnimationCycler. Each link overwrites the stored reference,
    /// so stopping always targets the pending delay.
    /// </summary>
    void resetHelperAnimationCycle(TutorialHelper helper, float cycleDelay)
    {
        MonoBehaviourUtil.SafeStopCoroutine(this, ref HelperAnimationCycler);

        if (XDebug.Verify(helper != null))
        {
            HelperAnimationCycler = this.DoAfterDelay(cycleDelay, () =>
            {
                helper.TriggerAnimation();
                resetHelperAnimationCycle(helper, cycleDelay);
            });
        }
    }

    void stopHelperAnimationCycle()
    {
        MonoBehaviourUtil.SafeStopCoroutine(this, ref HelperAnimationCycler);
    }

    /// <summary>
    /// Moves CurrentDialog under newParent with the given portrait, then runs onComplete. A visible
    /// dialog has its voice sequence stopped and is hidden first, and the swap and onComplete run
    /// in Hide's callback, so they happen later. A hidden dialog is swapped and onComplete runs at
    /// once. If the parent and portrait already match, nothing moves and onComplete runs
    /// immediately. Callers chain their next dialog through onComplete, so every path invokes it
    /// when it is non-null.
    /// </summary>
    void changeDialogParent(Texture2D portrait, Transform newParent, Action onComplete)
    {
        if (CurrentDialog.transform.parent != newParent || CurrentDialog.portrait != portrait)
        {
            if (CurrentDialog.Shown)
            {
                stopVoiceSequence();

                CurrentDialog.Hide(false, () =>
                {
                    // The portrait rect is at (0,0) with size (1,1) on both swap paths.
                    CurrentDialog.SetPortrait(portrait, new Rect(Vector2.zero, Vector2.one));
                    CurrentDialog.transform.SetParent(newParent, false);

                    if (onComplete != null)
                    {
                        onComplete();
                    }
                });
            }
            else
            {
                CurrentDialog.SetPortrait(portrait, new Rect(Vector2.zero, Vector2.one));
                CurrentDialog.transform.SetParent(newParent, false);

                if (onComplete != null)
                {
                    onComplete();
                }
            }
        }
        else if (onComplete != null)
        {
            onComplete();
        }
    }
    #endregion
    // ========================================

    // ========================================
    #region CompactTutorial01

    void CompactTutorial01_TurnOne_A()
    {
        // Actions stay locked while the dialog moves to TopDialog; the forced burn that follows
        // drives the rest of turn one.
        Lockouts.LockAllGameActions();

        changeDialogParent(PercyPortrait, TopDialog, CompactTutorial01_TurnOne_Burn_A);
    }

    void CompactTutorial01_TurnOne_Burn_A()
    {
        // The burn sequence is given the card to burn and the step to call when it finishes; intro
        // and outro are tutorial text keys.
        Sequence_ForceBurn(new SeqForceBurnContext
        {
            cardGuid = MagmataurCardGuid,
            onContinue = CompactTutorial01_TurnOne_Summon_A,
            intro = "FastTutorial_FirstThing",
            outro = "FastTutorial_BurnedCards",
            showInstructionHint = true
        });
    }

    void CompactTutorial01_TurnOne_Summon_A()
    {
        // Forces the Minitaur summon into lane 3. The continuation receives the summoned Creature,
        // which OnSummonEnd checks for null.
        Sequence_ForceSummon(new SeqForceSummonContext
        {
            cardGuid = MinitaurCardGuid,
            onContinue = CompactTutorial01_TurnOne_OnSummonEnd,
            intro = "FastTutorial_PlayMinitaur",
            lane = 3,
            laneHint = "FastTutorial_Hint_MinitaurLane",
            attemptFailKey = "Summon_SummonAttemptFail"
        });
    }

    void CompactTutorial01_TurnOne_OnSummonEnd(Creature creature)
    {
        HideAllTutorialHintInfos();

        // Show the creature's latent attack tooltip.
        if (creature != null)
        {
            // The summoning-sickness hint sits 40 to the left of the creature's lane with a
            // right-pointing arrow. It is skipped when no creature was passed.
            ShowTutorialHintInfo_TargetLane(GetTutorialLoc("Hint_CreatureSummoningSickness"), creature.lane, new UnityEngine.Vector2(-40, 0), TutorialHintInfoArrow.Right);
        }

        ShowCharacterDialog("FastTutorial_Sluggish", null, true, true, () => CompactTutorial01_TurnOne_PressEnd());
    }

    void CompactTutorial01_TurnOne_PressEnd()
    {
        HideAllTutorialHintInfos();

        ShowTutorialHintInfo(GetTutorialLoc("FastTutorial_Turn1_End"), getTutorialHintOffset_EndTurnButton(), TutorialHintInfoArrow.Right, 2f);

        HideCharacterDialog();

        // Only End Turn is unlocked here. The EndTurn event then closes this step through
        // EndCurrentTutorial, the same ending used by turns two to five.
        Lockouts.UnlockEndTurn();

        setTutorialEventAction(TutorialEvent.EndTurn, args => EndCurrentTutorial());
    }

    void CompactTutorial01_TurnTwo_A()
    {
        Lockouts.LockAllGameActions();

        // The dialog move and the two path hints start together; the hints don't wait for the
        // dialog callback. Their offsets mirror each other, +20 for the player's path and -20 for
        // the opponent's.
        changeDialogParent(PercyPortrait, BottomDialog,
            () => ShowCharacterDialog("FastTutorial_PathSpring", null, true, true, CompactTutorial01_TurnTwo_Burn_A));

        ShowTutorialHintInfo(GetTutorialLoc("FastTutorial_Hint_MyPath"), getTutorialHintOffset(TutorialPlayer.Path.transform, new Vector2(20f, 40f)), TutorialHintInfoArrow.Left, 4f);
        ShowTutorialHintInfo(GetTutorialLoc("FastTutorial_Hint_OpponentPath"), getTutorialHintOffset(OpponentPlayer.Path.transform, new Vector2(-20f, 40f)), TutorialHintInfoArrow.Right, 6f);
    }

    void CompactTutorial01_TurnTwo_Burn_A()
    {
        Sequence_ForceBurn(new SeqForceBurnContext
        {
            cardGuid = ForlornSpiritCardGuid,
            onContinue = CompactTutorial01_TurnTwo_Power_A,
            intro = "FastTutorial_Burn2_Intro",
            outro = "FastTutorial_Burn2_Outro",
            showInstructionHint = true
        });
    }

    void CompactTutorial01_TurnTwo_Power_A()
    {
        Lockouts.LockAllGameActions();
        HideAllTutorialHintInfos();

        changeDialogParent(PercyPortrait, TopDialog,
            () => ShowCharacterDialog("FastTutorial_Power", null, true, false, CompactTutorial01_TurnTwo_Power_B));
    }

    void CompactTutorial01_TurnTwo_Power_B()
    {
        // All actions are unlocked before the power is forced as the cast to make, with
        // IID.Invalid and BitSet64.All passed to ForceCast.
        Lockouts.UnlockAllGameActions();

        // When the power can't be activated, the power step is skipped and the attack step runs
        // directly, so both paths meet at TurnTwo_Attack_A.
        if (TutorialPlayer.Power.CanActivate)
        {
            Lockouts.ForceCast(InfusePowerGuid, IID.Invalid, BitSet64.All);
            Lockouts.LockHoverTooltips();

            ShowTutorialHintInfo(GetTutorialLoc("FastTutorial_Power_Hint"), getTutorialHintOffset(TutorialPlayer.Power.transform, new Vector2(0f, 0f)), TutorialHintInfoArrow.Down, 4f);

            // The next CastSpell event moves the tutorial on to the attack step.
            setTutorialEventAction(TutorialEvent.CastSpell, args => CompactTutorial01_TurnTwo_Power_OnCast());
        }
        else
        {
            CompactTutorial01_TurnTwo_Attack_A();
        }
    }

    void CompactTutorial01_TurnTwo_Power_OnCast()
    {
        // Releases the tooltip lock set in Power_B. The attack sequence that follows asks for its
        // own lock through lockHoverTooltips.
        Lockouts.UnlockHoverTooltips();

        HideAllTutorialHintInfos();

        CompactTutorial01_TurnTwo_Attack_A();
    }

    void CompactTutorial01_TurnTwo_Attack_A()
    {
        Sequence_ForceAttack(new SeqForceAttackContext
        {
            cardGuid = MinitaurCardGuid,
            onContinue = CompactTutorial01_TurnTwo_Attack_OnAttack,
            intro = "FastTutorial_Attack_Intro",
            hint = "Hint_CreatureAttackReady",
            instruction = "FastTutorial_MinitaurAttack",
            displayThreat = "FastTutorial_Attack_Threaten",
            lockHoverTooltips = true
        });
    }

    void CompactTutorial01_TurnTwo_Attack_OnAttack()
    {
        // Points at the opponent's health, offset (110, -20), and then goes straight to the turn's
        // end step without waiting for input.
        ShowTutorialHintInfo(GetTutorialLoc("Hint_EnemyPlayerHealth"), getTutorialHintOffset(TutorialPlayer.Opposite.Portrait.Health.transform, new Vector2(110, -20)), TutorialHintInfoArrow.Right, 2f);

        CompactTutorial01_TurnTwo_End();
    }

    void CompactTutorial01_TurnTwo_End()
    {
        HideAllTutorialHintInfos();

        // This dialog has no continuation; the step waits on the EndTurn event registered below.
        ShowCharacterDialog("FastTutorial_Turn2_End", null, true, false);

        Lockouts.UnlockEndTurn();

        setTutorialEventAction(TutorialEvent.EndTurn, args => EndCurrentTutorial());
    }

    void CompactTutorial01_TurnThree_A()
    {
        Lockouts.LockAllGameActions();

        changeDialogParent(PercyPortrait, TopDialog,
            () => ShowCharacterDialog("FastTutorial_Turn3_Intro", null, true, true, CompactTutorial01_TurnThree_Burn_A));
    }

    void CompactTutorial01_TurnThree_Burn_A()
    {
        // Burns Dora and then continues to the lanes explanation.
        Sequence_ForceBurn(new SeqForceBurnContext
        {
            cardGuid = DoraCardGuid,
            onContinue = CompactTutorial01_TurnThree_B,
            intro = "FastTutorial_Burn3_Intro"
        });
    }

    void CompactTutorial01_TurnThree_B()
    {
        Lockouts.LockAllGameActions();

        changeDialogParent(PercyPortrait, BottomDialog,
            () => ShowCharacterDialog("FastTutorial_Lanes", null, true, true, CompactTutorial01_TurnThree_C));
    }

    void CompactTutorial01_TurnThree_C()
    {
        // Both creatures are looked up by card guid. If either is missing no arrows appear, but
        // the dialog still advances to step D.
        var myCreature = findMyCreature(MinitaurCardGuid);
        var targetCreature = findTargetCreature(SnifferCardGuid);
        if (myCreature != null && targetCreature != null)
        {
            // Show the attack arrows over the creature's lane and its adjacent lanes.
            int laneIndex = myCreature.Lane;

            // Determine the lane indexes for the player's path.
            int minIndex, maxIndex;
            // Uses the same left, right, centre lane selection as ShowTridentAttackArrowsHelper,
            // but on OpponentPlayer directly.
            OpponentPlayer.GetLaneIndexes(out minIndex, out maxIndex);

            // Determine the target lanes for the attack arrows.
            var lanes = new List<Lane>();
            if (laneIndex > minIndex)
            {
                lanes.Add(OpponentPlayer.GetLaneByIndex(laneIndex - 1));
            }
            if (laneIndex < maxIndex)
            {
                lanes.Add(OpponentPlayer.GetLaneByIndex(laneIndex + 1));
            }
            if (laneIndex >= minIndex && laneIndex <= maxIndex)
            {
                lanes.Add(OpponentPlayer.GetLaneByIndex(laneIndex));
            }

            // Get all of the arrow descriptions for the target lanes.
            var arrows = lanes.Select(lane => new TutorialHelperAttackArrows.TargetDesc(lane)).ToArray();

            // Color the arrows of every lane except the target creature's lane red.
            for (int i = 0; i < arrows.Length; ++i)
            {
                // Every arrow off the Sniffer's lane turns red, so only the arrow on the Sniffer's
                // lane keeps its default colour. With the Minitaur in lane 3 and the Sniffer in
                // lane 4, arrows go to lanes 2, 4 and 3, and lanes 2 and 3 are red.
                if (arrows[i].lane != targetCreature.lane) arrows[i].color = Color.red;
            }

            ShowAttackArrowsHelper(myCreature, arrows);
        }

        ShowCharacterDialog("FastTutorial_LanesBlocking", null, true, true, CompactTutorial01_TurnThree_D);
    }

    void CompactTutorial01_TurnThree_D()
    {
        // Clears the three-arrow display from step C before one arrow to the Sniffer's lane is
        // shown.
        HideAllHelpers();
        Lockouts.LockAllGameActions();

        var myCreature = findMyCreature(MinitaurCardGuid);
        var sniffer = findTargetCreature(SnifferCardGuid);
        if (myCreature != null && sniffer != null)
        {
            // The lane's attack preview stays up until HidePreview removes it for the same
            // creature pair.
            sniffer.lane.ShowAttackPreview(myCreature);

            ShowAttackArrowsHelper(myCreature, sniffer.Lane);

            changeDialogParent(PercyPortrait, BottomDialog,
                () => ShowCharacterDialog("FastTutorial_AttackPreview", null, true, true, CompactTutorial01_TurnThree_HidePreview));
        }
        else
        {
            // Without both creatures, the preview and its dialog are skipped and the artifact step
            // runs directly.
            CompactTutorial01_TurnThree_Artifact();
        }
    }

    void CompactTutorial01_TurnThree_HidePreview()
    {
        // The creatures are looked up again here rather than carried over from step D. If either
        // is gone, the preview isn't hidden, but the arrows helper still is.
        var myCreature = findMyCreature(MinitaurCardGuid);
        var sniffer = findTargetCreature(SnifferCardGuid);
        if (myCreature != null && sniffer != null)
        {
            sniffer.lane.HideAttackPreview(myCreature);
        }

        HideHelper(AttackArrowsHelper);

        CompactTutorial01_TurnThree_Artifact();
    }

    void CompactTutorial01_TurnThree_Artifact()
    {
        Lockouts.LockAllGameActions();

        changeDialogParent(PercyPortrait, TopDialog,
            () => CompactTutorial01_TurnThree_Artifact_A());
    }

    void CompactTutorial01_TurnThree_Artifact_A()
    {
        // Forces the Matryoshka artifact to be played, with a delay of 2.5 passed to the sequence,
        // then moves to using it.
        Sequence_ForceCast(new SeqForceCastContext
        {
            intro = "FastTutorial_ArtifactPlay",
            onContinue = CompactTutorial01_TurnThree_UseArtifact,
            cardGuid = MatryoshkaCardGuid,
            cardType = CardType.Artifact,
            delay = 2.5f
        });
    }

    void CompactTutorial01_TurnThree_UseArtifact()
    {
        // nextAction serves both as the sequence continuation and as the direct fallback, so the
        // attack step runs either way.
        Action nextAction = CompactTutorial01_TurnThree_Attack;

        var minitaur = findMyCreature(MinitaurCardGuid);
        if (minitaur != null)
        {
            Sequence_UseArtifact(new SeqForceUseArtifactContext
            {
                cardGuid = MatryoshkaCardGuid,
                target = minitaur.Iid,
                onContinue = nextAction,
                intro = "FastTutorial_ArtifactUse",
                delay = 2.5f
            });
        }
        else
        {
            // When the player's creature doesn't exist for any reason, just move on.
            nextAction();
        }
    }

    void CompactTutorial01_TurnThree_Attack()
    {
        // This attack is aimed at the Sniffer by card guid, unlike the untargeted attack in turn
        // two.
        Sequence_ForceAttack(new SeqForceAttackContext
        {
            onContinue = CompactTutorial01_TurnThree_End,
            cardGuid = MinitaurCardGuid,
            targetGuid = SnifferCardGuid,
            intro = "FastTutorial_Attack2_Intro"
        });
    }

    void CompactTutorial01_TurnThree_End()
    {
        HideAllTutorialHintInfos();

        // Points at the opponent's Graveyard with no offset before the turn ends.
        ShowTutorialHintInfo(GetTutorialLoc("FastTutorial_Attack_Boneyard_Hint"), getTutorialHintOffset(OpponentPlayer.Graveyard.transform, Vector2.zero), TutorialHintInfoArrow.Right, 2f);

        ShowCharacterDialog("FastTutorial_Turn3_End", null, true, false);

        Lockouts.UnlockEndTurn();

        setTutorialEventAction(TutorialEvent.EndTurn, args => EndCurrentTutorial());
    }

    void CompactTutorial01_TurnFour_A()
    {
        Lockouts.LockAllGameActions();

        changeDialogParent(PercyPortrait, TopDialog,
            () => ShowCharacterDialog("FastTutorial_Turn4_Intro", null, true, true, CompactTutorial01_TurnFour_Burn));
    }

    void CompactTutorial01_TurnFour_Burn()
    {
        Sequence_ForceBurn(new SeqForceBurnContext
        {
            cardGuid = GemholdDwarfCardGuid,
            onContinue = CompactTutorial01_TurnFour_Enchant,
            intro = "FastTutorial_Burn4_Intro"
        });
    }

    void CompactTutorial01_TurnFour_Enchant()
    {
        // Casts the lane enchantment into lane 2, the same lane the Minitaur is then forced to
        // move into.
        Sequence_ForceCast(new SeqForceCastContext
        {
            onContinue = CompactTutorial01_TurnFour_Move,
            cardGuid = RedCarnivalCardGuid,
            cardType = CardType.LaneEnchantment,
            lane = 2,
            intro = "FastTutorial_LaneEnchant",
            laneHint = "FastTutorial_PlayRedCarnival"
        });
    }

    void CompactTutorial01_TurnFour_Move()
    {
        Sequence_ForceMove(new SeqForceMoveContext
        {
            onContinue = CompactTutorial01_TurnFour_End,
            cardGuid = MinitaurCardGuid,
            lane = 2,
            intro = "FastTutorial_MinionMove"
        });
    }

    void CompactTutorial01_TurnFour_End()
    {
        HideAllTutorialHintInfos();

        ShowCharacterDialog("FastTutorial_Turn4_End", null, true, false);

        Lockouts.UnlockEndTurn();

        setTutorialEventAction(TutorialEvent.EndTurn, args => EndCurrentTutorial());
    }

    void CompactTutorial01_OpponentTurnFour_A()
    {
        // During the opponent's turn, the first Attack event pauses the AI and shows the dialog.
        // Whichever of Resume or OnEndTurn runs first calls EndCurrentTutorial.
        setTutorialEventAction(TutorialEvent.Attack, args => CompactTutorial01_OpponentTurnFour_OnAttack(args.card));
        setTutorialEventAction(TutorialEvent.EndTurn, args => CompactTutorial01_OpponentTurnFour_OnEndTurn());
    }

    void CompactTutorial01_OpponentTurnFour_OnAttack(BaseCard card)
    {
        Lockouts.LockAI();

        changeDialogParent(PercyPortrait, TopDialog, () =>
            ShowCharacterDialog("FastTutorial_ArtifactDamage", null, true, true, CompactTutorial01_OpponentTurnFour_Resume));
    }

    void CompactTutorial01_OpponentTurnFour_Resume()
    {
        EndCurrentTutorial();
    }

    void CompactTutorial01_OpponentTurnFour_OnEndTurn()
    {
        EndCurrentTutorial();
    }

    void CompactTutorial01_TurnFive_A()
    {
        Sequence_ForceBurn(new SeqForceBurnContext
        {
            cardGuid = NightHagCardGuid,
            onContinue = CompactTutorial01_TurnFive_PlaySkyranger,
            intro = "FastTutorial_Burn5_Intro"
        });
    }

    void CompactTutorial01_TurnFive_PlaySkyranger()
    {
        // Summons the Skyranger into lane 1. Its continuation receives the creature, but the next
        // step looks it up again by guid.
        Sequence_ForceSummon(new SeqForceSummonContext
        {
            cardGuid = VedmaSkyrangerCardGuid,
            lane = 1,
            onContinue = CompactTutorial01_TurnFive_ActivateSkyranger,
            intro = "FastTutorial_PlaySkyranger",
            attemptFailKey = "Summon2_SummonAttemptFail"
        });
    }

    void CompactTutorial01_TurnFive_ActivateSkyranger(Creature creature)
    {
        Sequence_ActivateAbility(new SeqForceActivateAbilityContext
        {
            cardGuid = VedmaSkyrangerCardGuid,
            onContinue = CompactTutorial01_TurnFive_BuffSkyranger,
            intro = "FastTutorial_SkyrangerActivateRush",
            hint = "FastTutorial_CreatureAbilityHint"
        });
    }

    void CompactTutorial01_TurnFive_BuffSkyranger()
    {
        // As in turn three, the continuation doubles as the fallback when the creature can't be
        // found.
        Action onContinue = CompactTutorial01_TurnFive_SkyrangerAttack;

        var skyranger = findMyCreature(VedmaSkyrangerCardGuid);
        if (skyranger != null)
        {
            Sequence_UseArtifact(new SeqForceUseArtifactContext
            {
                cardGuid = MatryoshkaCardGuid,
                target = skyranger.Iid,
                onContinue = onContinue,
                intro = "FastTutorial_SkyrangerBuff",
                delay = 2.5f
            });
        }
        else
        {
            // When the player's creature doesn't exist for any reason, just move on.
            onContinue();
        }
    }

    void CompactTutorial01_TurnFive_SkyrangerAttack()
    {
        Sequence_ForceAttack(new SeqForceAttackContext
        {
            cardGuid = VedmaSkyrangerCardGuid,
            onContinue = CompactTutorial01_TurnFive_MinitaurAttack,
            intro = "FastTutorial_SkyrangerAttack",
            targetGuid = EnsnaringSerpentCardGuid
        });
    }

    void CompactTutorial01_TurnFive_MinitaurAttack()
    {
        // No targetGuid is given for this attack, unlike the Skyranger's.
        Sequence_ForceAttack(new SeqForceAttackContext
        {
            cardGuid = MinitaurCardGuid,
            intro = "FastTutorial_Attack4_Intro",
            onContinue = CompactTutorial01_TurnFive_PlayStrigoi
        });
    }

    void CompactTutorial01_TurnFive_PlayStrigoi()
    {
        // The lambda drops the summoned creature so the parameterless End step can be the
        // continuation.
        Sequence_ForceSummon(new SeqForceSummonContext
        {
            cardGuid = StrigoiPurebloodCardGuid,
            lane = 6,
            onContinue = creature => CompactTutorial01_TurnFive_End(),
            intro = "FastTutorial_PlayPureblood"
        });
    }

    void CompactTutorial01_TurnFive_End()
    {
        HideAllTutorialHintInfos();

        ShowCharacterDialog("FastTutorial_Turn5_End", null, true, false);

        Lockouts.UnlockEndTurn();

        setTutorialEventAction(TutorialEvent.EndTurn, args => EndCurrentTutorial());
    }

    void CompactTutorial01_TurnSix_A()
    {
        Sequence_ForceBurn(new SeqForceBurnContext
        {
            cardGuid = ForlornSpiritCardGuid,
            onContinue = CompactTutorial01_TurnSix_PlayMarchingOrders,
            intro = "FastTutorial_Burn6_Intro"
        });
    }

    void CompactTutorial01_TurnSix_PlayMarchingOrders()
    {
        // The spell targets the opponent with a delay of 3.0. The side the player picks while
        // casting is read from history in the next step.
        Sequence_ForceCast(new SeqForceCastContext
        {
            cardGuid = MarchingOrdersCardGuid,
            intro = "FastTutorial_MarchingOrders",
            onContinue = CompactTutorial01_TurnSix_PlayMagmataur,
            cardType = CardType.Spell,
            target = OpponentPlayer.Iid,
            delay = 3.0f
        });
    }

    void CompactTutorial01_TurnSix_PlayMagmataur()
    {
        Action onContinueFn = CompactTutorial01_TurnSix_StrigoiAttack;

        // Check the history to determine which lane the card the player chose.
        var lastAction = GameController.Instance.History.LastGameActionNode;
        if (lastAction != null)
        {
            var ga = lastAction.Action;
            if (ga.type == GameAction.Type.CastSpell)
            {
                object choiceObj;
                if (ga.TryGetValue<object>("CastingChoice", out choiceObj))
                {
                    var choice = (CastingChoice)choiceObj;
                    // Left maps to lane 1 and any other choice maps to lane 5. For example, a
                    // non-Left choice summons the Magmataur in lane 5.
                    int summonLane = (choice == CastingChoice.Left ? 1 : 5);

                    Lockouts.LockAllGameActions();

                    changeDialogParent(PercyPortrait, TopDialog,
                        () => ShowCharacterDialog("FastTutorial_Magmataur", null, true, true,
                            () => CompactTutorial01_TurnSix_PlayMagmataur_B(summonLane, onContinueFn)));
                    // The return skips the fallback below; the chain continues from the dialog
                    // callback instead.
                    return;
                }
            }
        }

        // Reached when history has no usable CastingChoice. The Magmataur summon is skipped and
        // the Strigoi attack runs directly.
        onContinueFn();
    }

    void CompactTutorial01_TurnSix_PlayMagmataur_B(int summonLane, Action onContinueFn)
    {
        // The dialog is hidden before the forced summon, whose lane hint then guides the player.
        HideCharacterDialog();
        Sequence_ForceSummon(new SeqForceSummonContext
        {
            cardGuid = MagmataurCardGuid,
            lane = summonLane,
            laneHint = "FastTutorial_Magmataur_LaneHint",
            onContinue = creature => onContinueFn()
        });
    }

    void CompactTutorial01_TurnSix_StrigoiAttack()
    {
        Sequence_ForceAttack(new SeqForceAttackContext
        {
            cardGuid = StrigoiPurebloodCardGuid,
            intro = "FastTutorial_StrigoiAtk",
            onContinue = CompactTutorial01_TurnSix_MinitaurAttack
        });
    }

    void CompactTutorial01_TurnSix_MinitaurAttack()
    {
        // The final forced attack's continuation is EndCurrentTutorial, which closes the
        // CompactTutorial01 chain.
        Sequence_ForceAttack(new SeqForceAttackContext
        {
            cardGuid = MinitaurCardGuid,
            intro = "FastTutorial_FinishHer",
            onContinue = EndCurrentTutorial
        });
    }

    #endregion
    // ========================================

    // ========================================
    #region TutorialGameOne

    void TutorialGameOne_TurnOne_A()
    {
        // Actions stay locked while the intro popup shows. Its callback hides the popup and moves
        // the dialog to the top before the burn step.
        Lockouts.LockAllGameActions();

        ShowTutorialPopup(GetTutorialLoc("Story001_Intro"), () =>
        {
            HideTutorialPopup();

            changeDialogParent(PercyPortrait, TopDialog, TutorialGameOne_TurnOne_Burn_A);
        });
    }

    #endregion
    // ========================================
}
}
