/*
 * Card effect that makes a player discard cards another player chooses. Activate checks the target
 * and acting players, evaluates the count and pushes a DiscardEffectPhaseState.
 * ApplyDiscardEffectAction later answers that phase: it checks the chosen cards against the phase
 * state and the target's hand, discards them and pops the state. The phase state carries the
 * player indices and count between the two steps.
 */
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The acting player chooses the effect value in cards from the target player's hand, which
	/// are discarded (DiscardEffectPhaseState, answered by the DiscardEffect action).
	/// </summary>
	public class DiscardEffect : CardEffect
	{
		public override TargetFlagSet ValidTargetFlags
		{
			get
			{
				// Only players can be targeted, whatever their relation to the actor.
				return TargetFlagPreset.AnyRelation | TargetFlag.Player;
			}
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			// During placement the effect does nothing and reports Fizzled.
			if (context.sgame.IsPlacement)
				return new ActivationResult(ActivationResultType.Fizzled, null);

			SPlayer starget = context.STarget as SPlayer;
			if (starget == null)
				return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: invalid target player");

			SPlayer actingPlayer = context.ActingPlayer;
			if (actingPlayer == null)
				return new ActivationResult(ActivationResultType.Error, "simulate DiscardEffect: invalid activating player");

			// The result starts as NoTargets and is marked a success only once the phase state is
			// pushed.
			ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
			InitializeActivationResultStealth(ref result, context.sactor, ability);

			int count = ability.Values[effectIndex].EvaluateInteger(ref context);
			// A count of zero or less, or an empty hand, returns NoTargets and pushes no phase
			// state.
			if (count <= 0 || starget.hand.Count == 0)
				return result;

			// The discard itself waits for the acting player's choice in the pushed phase.
			context.sgame.PushPhaseState(new DiscardEffectPhaseState(context.sgame.GenerateIID(), actingPlayer, starget, count));

			result.Success = true;
			return result;
		}

		/// <summary>
		/// Answers the DiscardEffect phase: exactly count distinct cards of the target's hand (or
		/// the whole hand when it holds fewer) are discarded.
		/// </summary>
		public static string ApplyDiscardEffectAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (presentation.IsActive)
				presentation.DebugDesc = "ApplyDiscardEffectAction";

			if (sgame.GamePhase != GamePhaseT.DiscardEffect)
				return string.Format("DiscardEffect action not allowed in GamePhase {0}.", sgame.GamePhase);

			var phaseState = sgame.CurrentPhaseState as DiscardEffectPhaseState;
			if (phaseState == null)
				return "Expected DiscardEffectPhaseState state.";

			var acting = sgame.GetPlayer(phaseState.actingPlayerIndex);
			// Only the player recorded as the chooser may answer.
			if (acting == null || action.actor.iid != acting.Iid)
				return "invalid DiscardEffect action: actor isn't the choosing player";

			var target = sgame.GetPlayer(phaseState.targetPlayerIndex);
			// Both the index and the Iid must match the recorded target player.
			if (target == null || target.Iid != phaseState.targetPlayerIID)
				return "invalid DiscardEffect action: invalid target player";

			// The choice must name exactly min(count, hand size) cards: with count 3 and a hand of
			// 2, exactly 2.
			int expected = XMath.Min(phaseState.count, target.hand.Count);
			int count = action.targets != null ? action.targets.Length : 0;
			if (count != expected)
				return string.Format("invalid DiscardEffect action: {0} cards chosen, expected {1}", count, expected);

			var cards = new List<SCard>(count);
			for (int i = 0; i < count; ++i)
			{
				// Each chosen card must be in the target's hand and distinct; a duplicate fails
				// even when the total count is right.
				var card = target.hand.Find(c => c.Iid == action.targets[i].iid);
				if (card == null)
					return "invalid DiscardEffect action: card not in hand";
				if (cards.Contains(card))
					return "invalid DiscardEffect action: card chosen twice";
				cards.Add(card);
			}

			if (presentation.IsActive)
				phaseState.PresentPreEndPhaseState(presentation);

			// The discard is driven by action.targets; the list built above only serves the
			// checks.
			string error = GameSimulator.discard(sgame, target, action.targets, presentation);
			if (error != null)
				return "invalid DiscardEffect action: " + error;

			if (presentation.IsActive)
			{
				int actingIndex = acting.Index;
				// The index is copied into a local so the delegate, run later in the sequence,
				// looks up the view player and stops its decision timer.
				presentation.Sequence(acting.Iid, 0f, 0f, delegate ()
				{
					Player player = GameController.GetPlayer(actingIndex);
					if (player != null)
						player.CancelDecisionTimer();
				});
			}

			// The state is popped only after a successful discard; every error return leaves the
			// phase in place.
			sgame.PopPhaseState();
			return null;
		}
	}
}
