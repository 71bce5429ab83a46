/*
 * Lets the acting player take control of an enemy player modifier. For each target, Activate
 * either moves it at once into the slot of an artifact the player is casting this phase, or pushes
 * a PillagePhaseState so the player can choose a slot. ActivatePhaseState checks that state,
 * clears Pending and presents it. PresentReplacementChoices opens the client slot picker, and the
 * pick is sent as a Pillage GameAction. The public ApplyPillageAction checks that action against
 * the phase state, changes the modifier's controller and pops the state.
 */
using System;
using UnityEngine;

using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PillageEffect : CardEffect
    {
        public override TargetFlagSet ValidTargetFlags
        {
            get
            {
                return TargetFlagPreset.Enemy | TargetFlag.PlayerModifier;
            }
        }

        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex, bool evaluateForTriggerScheduling)
        {
            // Checks with effectIndex 0 and no performing. The result must also be successful, and
            // Success is set only inside the target loop, after a target was handled.
            ActivationResult result = InternalActivate(ref context, ability, 0, false);
            return result.Error == null && result.Success;
        }

        public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        }

        private ActivationResult InternalActivate(ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform)
        {
            // A missing game, a finished game and placement all return a GameOver result.
            if (context.sgame == null || context.sgame.IsGameOver || context.sgame.IsPlacement)
                return new ActivationResult(ActivationResultType.GameOver, null);

            var actingPlayer = context.ActingPlayer;
            if (actingPlayer == null)
                return new ActivationResult(ActivationResultType.Error, "simulate PillageEffect: invalid activating player");

            ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);  // not specific to any one target
            InitializeActivationResultStealth(ref result, context.sactor, ability);

            var targets = context.GetTargets();
            // Any target that is not a player modifier returns an Error at once, even after
            // earlier targets were handled.
            foreach (ISEntity t_entity in targets)
            {
                var starget = t_entity as SPlayerModifier;
                if (starget == null)
                    return new ActivationResult(ActivationResultType.Error, "simulate PillageEffect: invalid player modifier");

                // Stealth reveal uses the context's single STarget rather than the current loop
                // entity.
                TryRevealStealthAndPresent(ref result, context.sgame, context.sactor, context.STarget, null, perform);
                if (perform)
                {
                    // If the player already has an artifact that was cast in this phase state, who's card is on stack, then
                    //  the pillaged artifact replaces it directly
                    int existingPlayerModifierIdx = actingPlayer.GetCastPlayerModifierSlotIndex(starget.SCard);
                    // A slot index of zero or more means the acting player has an artifact cast in
                    // this phase state whose card is still on the stack, so the replacement
                    // happens now without a phase state.
                    if (existingPlayerModifierIdx >= 0)
                    {
                        using (Presentation presentation = Presentation.Build(context.sgame, "PillageEffect.ActivatePhaseState"))
                        {
                            ApplyPillageAction(actingPlayer, starget, existingPlayerModifierIdx, presentation);
                        }
                    }
                    else
                    {
                        // Create a new apply targeting phase state that will trigger one a replacement is selected, or it can be skipped
                        PillagePhaseState phaseState = new PillagePhaseState(context.sgame.GenerateIID(), actingPlayer, context.sactor.Iid, t_entity.Iid);
                        context.sgame.PushPhaseState(phaseState);
                    }
                }

                result.NoTargets = false;
                result.Success = true;
            }
            return result;
        }

        /// <summary>
        /// Returns null on success or an error message. Pending is cleared only after every check
        /// passes, so a failed call leaves the state pending.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame)
        {
            PillagePhaseState phaseState = sgame.CurrentPhaseState as PillagePhaseState;
            if (phaseState == null)
                return "Null phase state";

            if (!phaseState.Pending)
                return "Expected PhaseState to be pending";

            if (sgame.GetPlayer(phaseState.actingPlayerIndex) == null)
                return "Failed to find acting player";

            if (sgame.GetEntity(phaseState.SourceIid) == null)
                return "Failed to find source";

            if (sgame.GetEntity<SPlayerModifier>(phaseState.TargetPlayerModifierIid) == null)
                return "Failed to find target player modifier";

            phaseState.Pending = false;

            if (sgame.IsPresentation)
            {
                using (Presentation presentation = Presentation.Build(sgame, "PillageEffect.ActivatePhaseState"))
                    phaseState.Present(sgame, presentation);
            }

            return null;
        }

        public static void PresentReplacementChoices(SGame sgame, Presentation presentation, PillagePhaseState phaseState)
        {
            // One-second sequence on all of the acting player's channels. It does nothing if the
            // game is over, the player's UI is hidden or the game recorder is not live.
            presentation.Sequence(phaseState.actingPlayerIID, PresentationChannel.All, 0, 1f, delegate ()
            {
                if (GameController.Instance.SGame.GamePhase == GamePhaseT.GameOver || !GameController.GetPlayer(phaseState.actingPlayerIndex).IsUiVisible || !GameRecorder.IsLive)
                    return;

                Entity entity = GameController.Instance.TryGetObject<Entity>(phaseState.SourceIid);
                Player player = GameController.GetPlayer(phaseState.actingPlayerIndex);
                PlayerModifier targetPlayerModifier = GameController.Instance.GetObject<PlayerModifier>(phaseState.TargetPlayerModifierIid);
                // The player is the source when the source object cannot be found on the client.
                IEntity sourceIEntity = player;
                if (entity != null)
                    sourceIEntity = entity.IEntity;

                if (!XDebug.Verify(sourceIEntity != null) || !XDebug.Verify(targetPlayerModifier != null))
                    return;

                // A player deciding outside their turn gets the out-of-turn decision time limit,
                // but only while the turn timer runs.
                if (!player.IsCurrentTurn && GameController.Instance.IsTurnTimerActive())
                    player.SetDecisionTimer((float)ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);

                TargetingController.Instance.GetArtifactCastTarget(player, sourceIEntity, targetPlayerModifier.CardData, false, delegate (PlayerModifierSlot target)
                {
                    onArtifactReplacementTarget(target, sgame, phaseState);
                });
            });
        }

        /// <summary>
        /// Turns the chosen slot into a Pillage action, with the slot index carried as value0, and
        /// performs it for the acting player. It does nothing unless the slot, the source card and
        /// the target modifier all resolve.
        /// </summary>
        private static void onArtifactReplacementTarget(IEntity target, SGame sgame, PillagePhaseState phaseState)
        {
            SCard src = sgame.GetEntity<SCard>(phaseState.SourceIid);
            SPlayerModifier starget = sgame.GetEntity<SPlayerModifier>(phaseState.TargetPlayerModifierIid);

            PlayerModifierSlot artifactReplacementSlot = target as PlayerModifierSlot;
            if(XDebug.Verify(artifactReplacementSlot != null) &&
               XDebug.Verify(src != null) &&
               XDebug.Verify(starget != null))
            {
                GameAction action = GameAction.BuildPillage(src.BuildActionTarget(), starget.BuildActionTarget(), artifactReplacementSlot.SlotIndex);
                GamePerformer.Instance.Perform(GameController.GetPlayer(phaseState.actingPlayerIndex), action);
            }
        }

        /// <summary>
        /// Checks, in order: the game phase is Pillage, the current phase state is a
        /// PillagePhaseState, the actor exists and matches its source, and the target matches its
        /// modifier. Then it resolves the acting player. It returns null after popping the phase
        /// state.
        /// </summary>
        public static string ApplyPillageAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            if (presentation.IsActive)
                presentation.DebugDesc = "ApplyPillageAction";

            if (sgame.GamePhase != GamePhaseT.Pillage)
                return string.Format("Pillage action not allowed in GamePhase {0}.", sgame.GamePhase);

            var phaseState = sgame.CurrentPhaseState;
            if (phaseState == null)
                return "PhaseStates is null or empty.";

            var ts_PillageState = phaseState as PillagePhaseState;
            if (ts_PillageState == null)
                return "Expected PillagePhaseState state.";

            var actor = sgame.GetEntity(action.actor.iid);
            if (actor == null)
                return "invalid Pillage action: invalid actor";
            if (action.actor.iid != ts_PillageState.SourceIid)
                return "invalid Pillage action: actor doesn't match phase state";
            if (action.Target.iid != ts_PillageState.TargetPlayerModifierIid)
                return "Unexpected target player modifier";

            var activingPlayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (activingPlayer == null)
                return "invalid Pillage action: invalid acting player";

            var starget = sgame.GetEntity<SPlayerModifier>(action.Target.iid);
            if (starget == null)
                return "invalid targetPlayerModifier";

            if(presentation.IsActive)
                ts_PillageState.PresentPreEndPhaseState(presentation);

            // value0 is the slot index set by the replacement-choice callback.
            ApplyPillageAction(activingPlayer, starget, (int)action.value0, presentation);
            
            if (presentation.IsActive)
            {
                Player player = GameController.GetPlayer(activingPlayer.Index);
                if (XDebug.Verify(player != null))
                    player.CancelDecisionTimer();
            }

            // The phase state is popped only after every check passed and the controller change
            // was attempted.
            sgame.PopPhaseState();
            return null;
        }

        /// <summary>
        /// The slot index must be valid for the new controller's modifier slots. Otherwise an error
        /// string is returned and ChangeController is never called.
        /// </summary>
        private static string ApplyPillageAction(SPlayer newSController, SPlayerModifier starget, int slotIndex, Presentation presentation)
        {
            if(!newSController.PlayerModifierSlots.IsValidIdx(slotIndex))
                return "invalid slot index";

            return starget.ChangeController(newSController, slotIndex);
        }
    }
}
