using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// The target player draws the effect value in cards, then chooses as many cards of their hand
	/// to shuffle back into their library (DrawCardAndShufflePhaseState, answered by the
	/// ShuffleHandCardsIntoLibrary action).
	/// </summary>
	public class DrawCardAndShuffleEffect : CardEffect
	{
		public override TargetFlagSet ValidTargetFlags
		{
			get
			{
				return TargetFlagPreset.AnyRelation | TargetFlag.Player;
			}
		}

		public override ActivationResult Activate(ref SActivationContext context, SCardAbility ability, int effectIndex)
		{
			if (context.sgame.IsPlacement)
				return new ActivationResult(ActivationResultType.Fizzled, null);

			SPlayer starget = context.STarget as SPlayer;
			if (starget == null)
				return new ActivationResult(ActivationResultType.Error, "simulate DrawCardAndShuffleEffect: invalid target player");

			SPlayer actingPlayer = context.ActingPlayer ?? starget;

			ActivationResult result = new ActivationResult(ActivationResultType.NoTargets, null);
			InitializeActivationResultStealth(ref result, context.sactor, ability);

			int count = ability.Values[effectIndex].EvaluateInteger(ref context);
			if (count <= 0)
				return result;

			IID sourceIid = context.sactor != null ? context.sactor.Iid : IID.Invalid;
			starget.DrawCardsFromLibrary(context.sgame, count, context.sactor, sourceIid, 0.25f, false);

			// The choice is skipped when the hand can't supply the cards (the state cancels
			// itself on activation).
			var phaseState = new DrawCardAndShufflePhaseState(context.sgame.GenerateIID(), actingPlayer, starget, count, count);
			context.sgame.PushPhaseState(phaseState);

			result.Success = true;
			return result;
		}

		/// <summary>
		/// Answers the DrawCardAndShuffle phase: the chosen cards of the target's hand (between
		/// minCount and maxCount of them) are shuffled into the target's library.
		/// </summary>
		public static string ApplyShuffleHandCardsIntoLibraryAction(SGame sgame, GameAction action, Presentation presentation, bool isLocalUIAction)
		{
			if (presentation.IsActive)
				presentation.DebugDesc = "ApplyShuffleHandCardsIntoLibraryAction";

			if (sgame.GamePhase != GamePhaseT.DrawCardAndShuffle)
				return string.Format("ShuffleHandCardsIntoLibrary action not allowed in GamePhase {0}.", sgame.GamePhase);

			var phaseState = sgame.CurrentPhaseState as DrawCardAndShufflePhaseState;
			if (phaseState == null)
				return "Expected DrawCardAndShufflePhaseState state.";

			var target = sgame.GetPlayer(phaseState.targetPlayerIndex);
			if (target == null || target.Iid != phaseState.targetPlayerIID)
				return "invalid ShuffleHandCardsIntoLibrary action: invalid target player";

			int count = action.targets != null ? action.targets.Length : 0;
			if (count < phaseState.minCount || count > phaseState.maxCount)
				return string.Format("invalid ShuffleHandCardsIntoLibrary action: {0} cards chosen, expected {1} to {2}", count, phaseState.minCount, phaseState.maxCount);

			// Every card must be a distinct card of the target's hand before any moves.
			var cards = new List<SCard>(count);
			for (int i = 0; i < count; ++i)
			{
				var card = target.hand.Find(c => c.Iid == action.targets[i].iid);
				if (card == null)
					return "invalid ShuffleHandCardsIntoLibrary action: card not in hand";
				if (cards.Contains(card))
					return "invalid ShuffleHandCardsIntoLibrary action: card chosen twice";
				cards.Add(card);
			}

			if (presentation.IsActive)
				phaseState.PresentPreEndPhaseState(presentation);

			for (int i = 0; i < cards.Count; ++i)
			{
				var card = cards[i];
				if (!target.TryRemoveCardFromHand(card))
					return "invalid ShuffleHandCardsIntoLibrary action: failed to remove card from hand";

				// Ephemeral cards can't enter the library: they leave the game instead.
				if (card.IsEphemeral || !target.Library.AddCardShuffled(sgame.rng, card))
				{
					card.Zone = TargetZone.Banished;
					sgame.RemoveEntity(card.Iid);
				}
				else
				{
					Library.SendCardToDeckShuffled(presentation, target, card, i * 0.1f, 0.5f);
				}
			}

			if (presentation.IsActive)
			{
				int playerIndex = target.Index;
				presentation.Sequence(target.Iid, 0f, 0f, delegate ()
				{
					Player player = GameController.GetPlayer(playerIndex);
					if (player != null)
						player.CancelDecisionTimer();
				});
				Library.PresentKnownList(presentation, target, 0);
			}

			sgame.PopPhaseState();
			return null;
		}
	}
}
