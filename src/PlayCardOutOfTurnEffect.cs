/*
 * Pushes an out-of-turn phase for the acting player and later runs that phase. When the effect
 * activates on a player target, it pushes a PlayCardOutOfTurnPhaseState for the acting player onto
 * the game's phase stack. CanTarget runs the same checks with perform set to false, so validation
 * and activation cannot drift apart. The static methods drive the pushed phase: ActivatePhaseState
 * clears its pending flag, or cancels it when a player is dead. Present schedules the Skip panel,
 * decision timer and hand highlights. ApplyAction takes one out-of-turn cast, summon, lane enchant
 * or pass, then pops the phase state. The DeclineActionPanel stored on the phase state is created
 * in Present and hidden and destroyed in ApplyAction.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A card effect that pushes a PlayCardOutOfTurnPhaseState for the acting player, during which cards can be 
    /// played from hand out of turn.
    /// </summary>
    public class PlayCardOutOfTurnEffect:CardEffect
    {
        /// <summary>
        /// The target only has to be a player, of either relation; the phase state itself is always
        /// opened for the acting player.
        /// </summary>
        public override TargetFlagSet ValidTargetFlags => TargetFlagPreset.AnyPlayer;
        
        public override bool CanTarget(SActivationContext context, SCardAbility ability, int effectIndex,
            bool evaluateForTriggerScheduling)
        {
            // Check mode returns Success at the first valid player target, before any reveal or
            // push, so the game state is not changed.
            var result = InternalActivate ( ref context, ability, effectIndex, false );
            // Only a null Error counts as targetable; the result type is not inspected, so a
            // non-error outcome such as Fizzled still passes.
            return result.Error == null; 
        }
         
        /// <summary>
        /// Pushes the PlayCardOutOfTurnPhaseState to the phase stack.
        /// </summary>
        public override ActivationResult Activate ( ref SActivationContext context, SCardAbility ability, int effectIndex )
        {
            return InternalActivate(ref context, ability, effectIndex, true);
        } 
        
        /// <summary>
        /// Result order: GameOver when there is no game or it has ended, Fizzled during placement,
        /// an Error for a non-player target or a missing acting player, otherwise NoTargets or
        /// Success.
        /// </summary>
        private ActivationResult InternalActivate ( ref SActivationContext context, SCardAbility ability, int effectIndex, bool perform )
        {
            if (context.sgame == null || context.sgame.IsGameOver) 
                return new ActivationResult(ActivationResultType.GameOver, null); 
            if (context.sgame.IsPlacement) 
                return new ActivationResult(ActivationResultType.Fizzled, null); 
            // Starting as NoTargets means an empty target list returns NoTargets with no phase
            // pushed.
            var activationResult = new ActivationResult(ActivationResultType.NoTargets, null);
            InitializeActivationResultStealth(ref activationResult, context.sactor, ability);
            foreach ( var sTarget in context.GetTargets () )
            {
                // A non-player target aborts the whole activation with an error, even if an
                // earlier target in the loop already pushed a phase state.
                if (!(sTarget is SPlayer target))
                    return new ActivationResult(ActivationResultType.Error, "simulate PlayCardGamePhaseEffect: invalid target splayer" ); 
                var actingPlayer = context.ActingPlayer;
                if ( actingPlayer == null )
                    return new ActivationResult (ActivationResultType.Error, "simulate PlayCardGamePhaseEffect: invalid acting splayer" );
                if (!perform) 
                    return new ActivationResult(ActivationResultType.Success, null); 
                // The reveal runs before the push, so the stealth reveal is presented ahead of the
                // out-of-turn window.
                TryRevealStealthAndPresent(ref activationResult, context.sgame, context.sactor, context.STarget, null, perform);
                // Each valid target pushes its own state with a fresh IID. For example, two player
                // targets push two phase states, both for the same acting player.
                var phaseState = new PlayCardOutOfTurnPhaseState ( context.sgame.GenerateIID(), actingPlayer );
                context.sgame.PushPhaseState ( phaseState );
                // Both flags are set only after at least one push, which turns the initial
                // NoTargets result into a success.
                activationResult.NoTargets = false;
                activationResult.Success = true;
            }
            return activationResult;
        }

        /// <summary>
        /// Present implementation, which directs the presentation system to present the window for the player
        /// to cast cards out of turn.
        /// </summary>
        public static void Present ( SGame sgame, Presentation presentation, PlayCardOutOfTurnPhaseState phaseState,
            bool isReload )
        {
            // Nothing is presented unless the presentation is active and the game is still
            // running.
            if ( !XDebug.Verify ( presentation != null && phaseState != null ) ) return;
            if ( presentation.IsActive )
            {
                if ( sgame.IsGameOver )
                    return;
                if ( !XDebug.Verify( sgame.GetPlayer( phaseState.actingPlayerIndex ) != null ))
                    return;
                // The index is copied into a local so the lambda, which runs later in the
                // presentation sequence, uses this value.
                int actingPlayerIndex1 = phaseState.actingPlayerIndex;
                float duration = 0.0f;
                // The lambda is sequenced on the acting player's IID across all channels with zero
                // duration. Its UI work happens when the presentation reaches that point, not
                // during this call.
                presentation.Sequence ( phaseState.actingPlayerIID, PresentationChannel.All, 0f, duration, () =>
                {
                    var player = GameController.GetPlayer ( actingPlayerIndex1 );
                    if ( !XDebug.Verify ( player != null ) ) return;
                    // Only a local human player gets the Skip panel; AI and remote players still
                    // get the timer and highlight steps below.
                    if ( player.IsLocal && !player.IsAi )
                    {
                        // Link in decline button for actions.
                        if ( phaseState.DeclineActionPanel == null )
                        {
                            var declineActionPanelPrefab = GameDatabase.Instance?.prefabs?.DeclineActionPanel;
                            var declineActionPanelTarget = GameController.Instance.DeclineActionPanelTarget;
                            if (!XDebug.Verify(declineActionPanelPrefab != null && declineActionPanelTarget != null))
                                return;

                            phaseState.DeclineActionPanel = GameObject.Instantiate(
                                declineActionPanelPrefab,
                                declineActionPanelTarget);
                        }

                        // Social notifications stay suspended while the panel is up; ApplyAction's
                        // presentation step resumes them.
                        GameController.Instance.SocialNotification.Suspend(true);
                        phaseState.DeclineActionPanel.Show();
                        if ( XDebug.Verify ( phaseState.DeclineActionPanel.Button != null &&
                                             phaseState.DeclineActionPanel.Button.Instance != null ) )
                        {
                            phaseState.DeclineActionPanel.Button.Instance.Interactable = true;
                            phaseState.DeclineActionPanel.Button.Text          = "Skip";
                            phaseState.DeclineActionPanel.Button.LocalizeText  = true;
                            // Clicking Skip is routed to the phase state's own
                            // OnClickDeclineButton handler.
                            phaseState.DeclineActionPanel.Button.Instance.SetClickAction(phaseState.OnClickDeclineButton);
                        }
                    }

                    // The decision timer applies only when the player is reacting outside their
                    // own turn and the turn timer is running. Its length is the out-of-turn limit
                    // from game settings, converted to seconds.
                    if ( !player.IsCurrentTurn )
                    {
                        if ( GameController.Instance.IsTurnTimerActive() )
                        {
                            player.SetDecisionTimer((float) ClientController.Instance.GameSettings.OutOfTurnDecisionTimeLimit.TotalSeconds);
                        }
                    }
                    // Castable highlights are refreshed so the hand marks the cards that can be
                    // played in this window.
                    if (player.IsUiVisible) 
                        player.Hand.UpdateCastableHighlights(); 
                });
            }
        }

        /// <summary>
        /// The ApplyDelegate.
        /// </summary>
        public static string ApplyAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
        {
            // Returns null on success or an error message. The checks run in order: game phase,
            // phase state type, actor entity, game acting player, actor's player, then
            // GetActingPlayerAndCheckTurn.
            if ( presentation.IsActive ) 
                presentation.DebugDesc = "ApplyPlayCardOutOfTurn";
            if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn)
            {
                return string.Format("PlayCardOutOfTurn action not allowed in GamePhase {0}.",
                    sgame.GamePhase);
            }
            var currentPhaseState = sgame.CurrentPhaseState;
            if (currentPhaseState == null)
                return "PhaseStates is null or empty.";
            var phaseState = currentPhaseState as PlayCardOutOfTurnPhaseState;
            if (phaseState == null)
            {
                // The unexpected phase state is printed into the message so the mismatch can be
                // seen in logs.
                var sb = new System.Text.StringBuilder();
                currentPhaseState.Print(sb);
                return string.Format("Expected play card out of turn state, but got {0}", sb);
            }
            if (sgame.GetEntity(action.actor.iid) == null)
                return "invalid PlayCardOutOfTurn action: invalid actor";
            if (sgame.ActingPlayer != phaseState.actingPlayerIndex)
                return "invalid PlayCardOutOfTurn action: acting player doesn't match phase state";
            if (action.actor.PlayerIdx != phaseState.actingPlayerIndex)
                return "invalid PlayCardOutOfTurn action: actor's player doesn't match phase state";
            var splayer = GameSimulator.GetActingPlayerAndCheckTurn(sgame, action);
            if (splayer == null)
                return "invalid PlayCardOutOfTurn action: invalid acting player";
            // Teardown is sequenced before the action is applied. Over 0.1 seconds it hides the
            // panel, resumes notifications, cancels the decision timer and refreshes highlights.
            if (presentation.IsActive)
            {
                phaseState.PresentPreEndPhaseState(presentation);
                presentation.Sequence(splayer.iid, PresentationChannel.All, 0f, 0.1f, () =>
                {
                    if (phaseState.DeclineActionPanel != null)
                    {
                        // Destruction waits for the hide fade to finish, so the panel is not
                        // removed mid-animation.
                        phaseState.DeclineActionPanel.OnFadeEndAction = () =>
                        {
                            MonoBehaviourUtil.SafeDestroyGameObject(ref phaseState.DeclineActionPanel);
                        };
                        phaseState.DeclineActionPanel.Hide();
                    } 
                    GameController.Instance.SocialNotification.Suspend(false);
                    var player = GameController.GetPlayer(phaseState.actingPlayerIndex);
                    if (XDebug.Verify(player != null))
                    {
                        player.CancelDecisionTimer();
                        if (XDebug.Verify(player.Hand != null))
                        {
                            player.Hand.UpdateCastableHighlights();
                        }
                    }
                });
            }
            string error = null;
            // Each play case stores its error and jumps to NoActionOutOfTurn. The phase state is
            // therefore popped even when the cast fails; for example, a failed CastSpellOutOfTurn
            // still pops the phase and returns its error.
            switch (action.type)
            {
                case GameAction.Type.CastArtifactOutOfTurn:
                    error = GameSimulator.ApplyCastArtifactOutOfTurn(sgame, splayer, action, presentation,
                        isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;
                case GameAction.Type.CastSpellOutOfTurn:
                    error = GameSimulator.ApplyCastSpellOutOfTurn(sgame, splayer, action, presentation, isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;                    
                case GameAction.Type.SummonOutOfTurn:
                    error = GameSimulator.ApplySummonOutOfTurn(sgame, splayer, action, presentation, isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;                    
                case GameAction.Type.EnchantLaneOutOfTurn:
                    error = GameSimulator.ApplyEnchantLaneOutOfTurn(sgame, splayer, action, presentation,
                        isLocalUIAction);
                    goto case GameAction.Type.NoActionOutOfTurn;
                case GameAction.Type.NoActionOutOfTurn:
                    if ( presentation.IsActive )
                    {
                        var player = GameController.GetPlayer(splayer.Index);
                        if ( XDebug.Verify(player!=null))
                            player.CancelDecisionTimer();
                    }
                    // Popping the phase state ends the out-of-turn window for every handled action
                    // type.
                    sgame.PopPhaseState();
                    break; 
                // An unknown action type returns before the pop, so the phase state stays on the
                // stack.
                default:
                    return "invalid PlayCardOutOfTurn action: invalid action type";
            } 
            return error;
        }
        
        /// <summary>
        /// The ActivatePhaseStateDelegate.
        /// </summary>
        public static string ActivatePhaseState(SGame sgame)
        {
            // The phase state must be current, of the right type and still pending; otherwise an
            // error is returned.
            if (sgame.GamePhase != GamePhaseT.PlayCardOutOfTurn)
                return "Expected game phase to be PlayCardOutOfTurn";
            if (!(sgame.CurrentPhaseState is PlayCardOutOfTurnPhaseState phaseState))
                return "Null PlayCardOutOfTurn";
            if (!phaseState.Pending)
                return "Expected PlayCardOutOfTurn to be pending";

            // If any player is dead, the phase is cancelled and null is returned, so the
            // cancellation counts as success rather than an error.
            if (!sgame.AreAllPlayersAlive())
            {
                phaseState.Cancel(sgame);
                return null;
            }
 
            var splayer = sgame.GetPlayer(phaseState.actingPlayerIndex);
            // Both the stored index and the stored IID must resolve to the same player.
            if (splayer == null || splayer.Iid != phaseState.actingPlayerIID)
                return "Unable to get acting player";
            // Pending is cleared before presenting, so a second activation of the same state fails
            // the pending check above.
            phaseState.Pending = false;
            if ( sgame.IsPresentation )
            {
                // The presentation is built inside a using block, so it is disposed once the phase
                // state has queued its presentation.
                using ( var sim = Presentation.Build ( sgame, "PlayCardOutOfTurn.ActivatePhaseState" ) )
                {
                    phaseState.Present(sgame, sim, false);
                }
            }
            return null;
        }
    }
}
