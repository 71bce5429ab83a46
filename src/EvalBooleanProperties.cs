/*
 * Single-operand expressions that read one property from an evaluated entity, ability or ability
 * value. Boolean properties come back as 1 or 0 longs. A missing operand or one of the wrong kind
 * gives 0, null or an empty sequence. XDebug.Verify serves both as an assertion and as a branch
 * condition, so a wrong-typed operand is reported and then falls back. Most classes declare the
 * triggers and target flags they respond to, often adding TargetFlagPreset.AnyRelation.
 * Player-level data is reached through GetPlayerIdx and sgame.GetPlayer.
 */
using BrisaTec;
using System.Linq;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Reads the player's EmptyDrawDamage; a null or non-player entity fails the Verify and gives
	/// 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyDepletion : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

		private EvalPropertyDepletion() : base(null) { }
		public EvalPropertyDepletion(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity ent = Subexpression.Evaluate(ref context);
			SPlayer splayer;
			if (XDebug.Verify((splayer = ent as SPlayer) != null, "Unable to get depletion of {0}", ent))
				return splayer.EmptyDrawDamage;
			return 0;
		}
	}

	/// <summary>
	/// Yields the entity's raw IID value, or IID.Invalid's value for a null entity; it declares no
	/// triggers or targets.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyIid : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		private EvalPropertyIid() : base(null) { }
		public EvalPropertyIid(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity ent = Subexpression.Evaluate(ref context);
			if (ent != null)
				return ent.Iid.value;
			return IID.Invalid.value;
		}
	}

	/// <summary>
	/// Library-card entities report their own BurnState. Others go through their SCard, and the
	/// null-conditional chain makes a null entity or a missing card count as not burned (0).
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyIsBurned : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		private EvalPropertyIsBurned() : base(null) { }
		public EvalPropertyIsBurned(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			SLibCardEntity libCardEnt = sent as SLibCardEntity;
			if (libCardEnt != null)
				return libCardEnt.BurnState == BurnState.Burned ? 1 : 0;
			return sent?.SCard?.BurnState == BurnState.Burned ? 1 : 0;
		}
	}

	/// <summary>
	/// A null entity returns 0 without a report; a non-player entity fails the Verify and also
	/// returns 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyHasCreatureKilledDuringOpponentsTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.Death); } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Creature); } }

		private EvalPropertyHasCreatureKilledDuringOpponentsTurn() : base(null) { }
		public EvalPropertyHasCreatureKilledDuringOpponentsTurn(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				SPlayer player;
				if (XDebug.Verify((player = sent as SPlayer) != null))
				{
					return player.HasCreaturedKilledDuringOpponentsTurn ? 1 : 0;
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// Only creatures carry TurnCreated. Any other non-null entity is reported twice, once by the
	/// failed cast check and once by the explicit message, and yields 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyTurnCreated : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return TriggerSet.None; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.None; } }

		private EvalPropertyTurnCreated() : base(null) { }
		public EvalPropertyTurnCreated(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				SCreature sEnt;
				if (XDebug.Verify((sEnt = sent as SCreature) != null))
					return sEnt.TurnCreated;
				XDebug.Verify(false, "Implement for entity: {0}", sent);
			}

			return 0;
		}
	}

	/// <summary>
	/// Reads a per-player counter that responds to EnterPlay; non-player entities are reported and
	/// give 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyCreaturesCreatedThisTurnCount : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return (TriggerSet)Trigger.EnterPlay; } }
		public override TargetFlagSet TargetFlags { get { return TargetFlagPreset.AnyRelation | TargetFlag.Creature; } }
		private EvalPropertyCreaturesCreatedThisTurnCount() : base(null) { }
		public EvalPropertyCreaturesCreatedThisTurnCount(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				SPlayer sPlayer;
				if (XDebug.Verify((sPlayer = sent as SPlayer) != null))
					return sPlayer.CreaturesCreatedThisTurnCount;
				XDebug.Verify(false, "Failed to get CreaturesCreatedThisTurnCount for sentity: {0}", sent);
			}
			return 0;
		}
	}

	/// <summary>
	/// Counts as attacked if either AttackedThisTurn or AttackedThisTurnUsingStandard is set.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyAttackedThisTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return (TriggerSet)Trigger.PostCombatAttack; } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation; } }
		private EvalPropertyAttackedThisTurn() : base(null) { }
		public EvalPropertyAttackedThisTurn(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				SCreature sCreature;
				if (XDebug.Verify((sCreature = sent as SCreature) != null))
					return sCreature.AttackedThisTurn || sCreature.AttackedThisTurnUsingStandard ? 1 : 0;
				XDebug.Verify(false, "Failed to get AttackedThisTurn for sentity: {0}", sent);
			}
			return 0;
		}
	}

	/// <summary>
	/// Responds to Move triggers; non-creatures are reported and give 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyMovedThisTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return (TriggerSet)Trigger.Move; } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation; } }
		private EvalPropertyMovedThisTurn() : base(null) { }
		public EvalPropertyMovedThisTurn(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				SCreature sCreature;
				if (XDebug.Verify((sCreature = sent as SCreature) != null))
					return sCreature.MovedThisTurn ? 1 : 0;
				XDebug.Verify(false, "Failed to get MovedThisTurn for sentity: {0}", sent);
			}
			return 0;
		}
	}
	
	/// <summary>
	/// The top of the library is its last index, e.g. 30 cards gives index 29. An empty library or
	/// missing player still returns a placeholder SLibCardEntity for that player index, with an
	/// invalid IID, null data and Unburnable state. Only a null operand yields null.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyLibraryCardTop : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags { get { return (TriggerSet)Trigger.Draw; } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Card) | TargetFlagPreset.AnyRelation; } }
		private EvalPropertyLibraryCardTop() : base(null) { }
		public EvalPropertyLibraryCardTop(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				int playerIdx = sent.GetPlayerIdx(context.sgame);
				SPlayer splayer = context.sgame.GetPlayer(playerIdx);
				if (splayer != null && splayer.library.Count > 0)
				{
					return splayer.library.GetLibCardEntity(splayer.library.Count - 1);
				}

				return new SLibCardEntity(context.sgame, playerIdx, IID.Invalid, null, BurnState.Unburnable);
			}
			return null;
		}
	}
	
	/// <summary>
	/// Uses the same last-index top as EvalPropertyLibraryCardTop but returns the card's data, and
	/// null, not a placeholder, when the library is empty or the player is missing.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyLibraryCardTopCardData : EvalUnaryBase<ISEntity, CardData>
	{
		public override TriggerSet TriggerFlags { get { return (TriggerSet)Trigger.Draw; } }
		public override TargetFlagSet TargetFlags { get { return new TargetFlagSet(TargetFlag.Card) | TargetFlagPreset.AnyRelation; } }
		private EvalPropertyLibraryCardTopCardData() : base(null) { }
		public EvalPropertyLibraryCardTopCardData(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override CardData Evaluate(ref SActivationContext context)
		{
			var sent = Subexpression.Evaluate(ref context);
			if (sent != null)
			{
				int playerIdx = sent.GetPlayerIdx(context.sgame);
				SPlayer splayer = context.sgame.GetPlayer(playerIdx);
				if (splayer != null && splayer.library.Count > 0)
				{
					return splayer.library[splayer.library.Count - 1].Data;
				}
			}
			return null;
		}
	}
	
	/// <summary>
	/// First resolves the entity's player and returns 1 if it is that player's turn. Only when no
	/// player resolves does it fall to the lane case, which returns 1 when the lane entity's team
	/// lane holds a creature and 0 when it is empty. A null entity fails both Verify checks and
	/// gives 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyIsCurrentTurn : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

		private EvalPropertyIsCurrentTurn() : base(null) { }
		public EvalPropertyIsCurrentTurn(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity ent = Subexpression.Evaluate(ref context);
			if (XDebug.Verify(ent != null))
			{
				if (XDebug.Verify(context.sgame.GetPlayer(ent.GetPlayerIdx(context.sgame)) != null))
					return context.sgame.IsPlayersTurn(ent.GetPlayerIdx(context.sgame)) ? 1 : 0;
			}

			SLaneEntity lanent = ent as SLaneEntity;

			if (XDebug.Verify(ent != null))
			{
				if (XDebug.Verify(lanent != null))
				{
					return (context.sgame.GetTeam(lanent.TeamIndex).lanes[lanent.Lane].creature == null) ? 0:1;
				}
			}

			return 0;
		}
	}
	
	/// <summary>
	/// Returns the Zone enum's numeric value; a null entity gives 0.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyZone : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return Subexpression.TargetFlags; } }

		private EvalPropertyZone() : base(null) { }
		public EvalPropertyZone(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			ISEntity ent = Subexpression.Evaluate(ref context);
			if (XDebug.Verify(ent != null))
				return (int)ent.Zone;
			return 0;
		}
	}

	/// <summary>
	/// TargetFlags keeps only the relation bits of the operand's flags and adds Graveyard.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyIsInGraveyard : EvalUnaryBase<ISEntity, long>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return (TargetFlagPreset.AnyRelation & Subexpression.TargetFlags) | TargetFlag.Graveyard; } }
		private EvalPropertyIsInGraveyard() : base(null) { }
		public EvalPropertyIsInGraveyard(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
            var ent = Subexpression.Evaluate(ref context);
			if (XDebug.Verify(ent != null))
			{
				// The card is taken directly from an SCard, or else from a creature's or a lane
				// enchantment's SCard. Any other kind leaves card null, which fails the Verify
				// below and gives 0.
				var card = ent as SCard;
				if (card == null)
				{
					var creature = ent as SCreature;
					if (creature != null)
						card = creature.SCard;
				}
				if (card == null)
				{
					var ench = ent as SLaneEnchantment;
					if (ench != null)
						card = ench.SCard;
				}
				// Looks in the graveyard of the entity's own player, so a card in another player's
				// graveyard counts as not there.
				int playerIdx = ent.GetPlayerIdx(context.sgame);
				SPlayer sgrave = context.sgame.GetPlayer(playerIdx);
				if (XDebug.Verify(sgrave != null))
				{
					if (XDebug.Verify(card != null))
						return sgrave.Graveyard.Contains(card) ? 1 : 0;
				}
			}
			return 0;
		}
	}

	/// <summary>
	/// Only an SCard operand is looked up; creatures and other entities, or a missing player, give
	/// an empty array.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyGraveyardCardsAbove : EvalUnaryBase<ISEntity, System.Collections.Generic.IEnumerable<ISEntity>>
	{
		public override TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public override TargetFlagSet TargetFlags { get { return (TargetFlagPreset.AnyRelation & Subexpression.TargetFlags) | TargetFlag.Graveyard; } }
		private EvalPropertyGraveyardCardsAbove() : base(null) { }
		public EvalPropertyGraveyardCardsAbove(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override System.Collections.Generic.IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			ISEntity ent = Subexpression.Evaluate(ref context);
			if (ent != null)
			{
				SPlayer sgrave = context.sgame.GetPlayer(ent.GetPlayerIdx(context.sgame));
				SCard card = ent as SCard;
				if (XDebug.Verify(sgrave != null))
				{
					if (card != null)
					{
						int index = sgrave.Graveyard.IndexOf(card);
						return InternalEvaluate(sgrave.Graveyard, index);
					}
				}
			}
			return new ISEntity[0];
		}

		/// <summary>
		/// The iterator is lazy, so the graveyard is read when the result is enumerated, not when
		/// Evaluate runs. It walks from the top (Count - 1) down to just above index. For example,
		/// 5 cards with the target at 2 yields positions 4 and 3, and an index of -1 yields all
		/// five.
		/// </summary>
		private System.Collections.Generic.IEnumerable<ISEntity> InternalEvaluate(SGraveyard graveyard, int index)
		{
            for (int ii = graveyard.Count - 1; ii > index && ii >= 0; --ii)
				yield return graveyard.At(ii);
		}
	}

	#region Abilities
	/// <summary>
	/// Exposes the evaluated ability's Values sequence; trigger and target flags are those
	/// inherited from EvalUnaryBase.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalPropertyAbilityValues : EvalUnaryBase<SCardAbility, System.Collections.Generic.IEnumerable<AbilityValue>>
	{
		private EvalPropertyAbilityValues() : base(null) { }
		public EvalPropertyAbilityValues(IEval<SCardAbility> subexpression) : base(subexpression) { }

		public override System.Collections.Generic.IEnumerable<AbilityValue> Evaluate(ref SActivationContext context)
		{
			SCardAbility cardability = Subexpression.Evaluate(ref context);
			return cardability.Values;
		}
	}

	/// <summary>
	/// Delegates to the value's own EvaluateLong with the same activation context.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalAbilityValueLong : EvalUnaryBase<AbilityValue, long>
	{
		private EvalAbilityValueLong() : base(null) { }
		public EvalAbilityValueLong(IEval<AbilityValue> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			AbilityValue value = Subexpression.Evaluate(ref context);
			return value.EvaluateLong(ref context);
		}
	}

	/// <summary>
	/// Delegates to the value's own EvaluateString with the same activation context.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalAbilityValueString : EvalUnaryBase<AbilityValue, string>
	{
		private EvalAbilityValueString() : base(null) { }
		public EvalAbilityValueString(IEval<AbilityValue> subexpression) : base(subexpression) { }

		public override string Evaluate(ref SActivationContext context)
		{
			AbilityValue value = Subexpression.Evaluate(ref context);
			return value.EvaluateString(ref context);
		}
	}
	#endregion
}
