using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One player action: what is done (type), by what (actor), on what (targets), one number
	/// whose meaning depends on the type (value0: ability index, slot, emote index, end-turn or
	/// discard mode) and optional named values (e.g. "CastingChoice"). Sent over the network and
	/// kept in GameHistory, so everything lives in public fields.
	/// </summary>
	[Serializable]
	public partial class GameAction : IEquatable<GameAction>
	{
		public enum Type
		{
			Invalid,
			Burn,
			CastSpell,
			CastArtifact,
			Summon,
			EnchantLane,
			Attack,
			Move,
			SwapMove,
			ActivateAbility,
			ActivateTriggeredAbility,
			EndTurn,
			Discard,
			DiscardEffect,
			DivinationChoice,
			ShuffleHandCardsIntoLibrary,
			Pillage,
			Concede,
			Retry,
			ForceDecision,
			NoActionOutOfTurn,
			CastSpellOutOfTurn,
			CastArtifactOutOfTurn,
			SummonOutOfTurn,
			EnchantLaneOutOfTurn,
			Event,
			AddTargetToQueue,
			TargetChoiceSelectionMade,
			TargetChoiceSelectionRemoved,
			DoneChoosing,
			MulliganShuffle,
			MulliganFinalized,
			ReplaceArtifact,
		}

		public Type type;
		public ActionTarget actor;
		public ActionTarget[] targets;
		[OmitIfDefault] public int value0;
		[OmitIfDefault] public SValueStore valueStore;

		public static readonly GameAction Invalid = new GameAction(Type.Invalid, ActionTarget.None, null, 0);

		private GameAction() // used by Json
		{
			actor = ActionTarget.None;
			targets = new ActionTarget[0];
		}

		public GameAction(Type type, ActionTarget actor, ActionTarget[] targets, int value0)
		{
			this.type = type;
			this.actor = actor;
			this.targets = targets ?? new ActionTarget[0];
			this.value0 = value0;
		}

		/// <summary>
		/// The first target, or ActionTarget.None when there is none.
		/// </summary>
		public ActionTarget Target => targets != null && targets.Length > 0 ? targets[0] : ActionTarget.None;

		public int TargetCount => targets != null ? targets.Length : 0;

		#region Value store

		public IEnumerable<KeyValuePair<string, object>> EnumerateValueStore()
		{
			foreach (var kv in valueStore)
				yield return kv;
		}

		/// <summary>
		/// Reads a named value as T; numbers are converted (Json brings them back as long).
		/// </summary>
		public bool TryGetValue<T>(string key, out T value)
		{
			object obj;
			if (key != null && ((IDictionary<string, object>)valueStore).TryGetValue(key, out obj))
				return SActivationContext.TryConvert(obj, out value);
			value = default(T);
			return false;
		}

		#endregion

		#region Build

		static ActionTarget[] One(ActionTarget target)
		{
			return new ActionTarget[] { target };
		}

		static ActionTarget[] Copy(ActionTarget[] targets)
		{
			return targets != null ? (ActionTarget[])targets.Clone() : new ActionTarget[0];
		}

		static ActionTarget[] FromCards(IEnumerable<SCard> cards)
		{
			var list = new List<ActionTarget>();
			if (cards != null)
			{
				foreach (var card in cards)
				{
					if (card != null)
						list.Add(card.BuildActionTarget());
				}
			}
			return list.ToArray();
		}

		public static GameAction BuildBurn(SCard card)
		{
			return new GameAction(Type.Burn, ActionTarget.BuildCard(card), null, 0);
		}

		public static GameAction BuildSummon(SCard card, int team, int lane)
		{
			return new GameAction(Type.Summon, ActionTarget.BuildCard(card), One(ActionTarget.BuildLane(team, lane)), 0);
		}

		public static GameAction BuildSummonOutOfTurn(SCard card, int team, int lane)
		{
			return new GameAction(Type.SummonOutOfTurn, ActionTarget.BuildCard(card), One(ActionTarget.BuildLane(team, lane)), 0);
		}

		public static GameAction BuildEnchantLane(SCard card, int team, int lane)
		{
			return new GameAction(Type.EnchantLane, ActionTarget.BuildCard(card), One(ActionTarget.BuildLane(team, lane)), 0);
		}

		public static GameAction BuildEnchantLaneOutOfTurn(SCard card, int team, int lane)
		{
			return new GameAction(Type.EnchantLaneOutOfTurn, ActionTarget.BuildCard(card), One(ActionTarget.BuildLane(team, lane)), 0);
		}

		public static GameAction BuildCastSpell(SCard card, ActionTarget target)
		{
			return new GameAction(Type.CastSpell, ActionTarget.BuildCard(card), One(target), 0);
		}

		public static GameAction BuildCastSpell(SCard card, ActionTarget[] targets)
		{
			return new GameAction(Type.CastSpell, ActionTarget.BuildCard(card), Copy(targets), 0);
		}

		public static GameAction BuildCastSpellOutOfTurn(SCard card, ActionTarget[] targets)
		{
			return new GameAction(Type.CastSpellOutOfTurn, ActionTarget.BuildCard(card), Copy(targets), 0);
		}

		/// <summary>
		/// An artifact is cast into one of the caster's player modifier slots.
		/// </summary>
		public static GameAction BuildCastArtifact(SCard card, SPlayerModifierSlot slot)
		{
			return new GameAction(Type.CastArtifact, ActionTarget.BuildCard(card), One(slot.BuildActionTarget()), 0);
		}

		public static GameAction BuildCastArtifactOutOfTurn(SCard card, SPlayerModifierSlot slot)
		{
			return new GameAction(Type.CastArtifactOutOfTurn, ActionTarget.BuildCard(card), One(slot.BuildActionTarget()), 0);
		}

		/// <summary>
		/// target is a creature or a player reached through a lane (see SGame.GetAttackTarget).
		/// </summary>
		public static GameAction BuildAttack(SCreature attacker, ActionTarget target)
		{
			return new GameAction(Type.Attack, ActionTarget.BuildCreature(attacker), One(target), 0);
		}

		public static GameAction BuildMove(SCreature creature, int team, int lane)
		{
			return new GameAction(Type.Move, ActionTarget.BuildCreature(creature), One(ActionTarget.BuildLane(team, lane)), 0);
		}

		/// <summary>
		/// Two creatures of the same side trade lanes.
		/// </summary>
		public static GameAction BuildSwapMove(SCreature creature, SCreature other)
		{
			return new GameAction(Type.SwapMove, ActionTarget.BuildCreature(creature), One(ActionTarget.BuildCreature(other)), 0);
		}

		public static GameAction BuildActivateAbility(SCreature creature, ActionTarget target, int abilityIndex)
		{
			return new GameAction(Type.ActivateAbility, ActionTarget.BuildCreature(creature), One(target), abilityIndex);
		}

		public static GameAction BuildActivateAbility(SPlayerModifier playerModifier, ActionTarget target, int abilityIndex)
		{
			return new GameAction(Type.ActivateAbility, playerModifier.BuildActionTarget(), One(target), abilityIndex);
		}

		public static GameAction BuildActivateAbility(SRelic relic, ActionTarget target, int abilityIndex = 0)
		{
			return new GameAction(Type.ActivateAbility, ActionTarget.BuildRelic(relic), One(target), abilityIndex);
		}

		public static GameAction BuildActivateAbility(ActionTarget actor, ActionTarget[] targets, int abilityIndex)
		{
			return new GameAction(Type.ActivateAbility, actor, Copy(targets), abilityIndex);
		}

		/// <summary>
		/// Answers an ActivateTargetedAbility phase: value0 is the index of the triggered ability.
		/// </summary>
		public static GameAction BuildActivateTriggeredAbility(ActionTarget actor, ActionTarget target, int abilityIndex)
		{
			return new GameAction(Type.ActivateTriggeredAbility, actor, One(target), abilityIndex);
		}

		public static GameAction BuildActivateTriggeredAbility(ActionTarget actor, ActionTarget[] targets, int abilityIndex)
		{
			return new GameAction(Type.ActivateTriggeredAbility, actor, Copy(targets), abilityIndex);
		}

		/// <summary>
		/// value0 is the stage minus one: 0 (Ready) asks for the soft end of turn, any higher
		/// value (Hard, Timer) for the hard end.
		/// </summary>
		public static GameAction BuildEndTurn(SPlayer player, EndTurnStage stage)
		{
			return new GameAction(Type.EndTurn, ActionTarget.BuildPlayer(player), null, (int)stage - 1);
		}

		/// <summary>
		/// value0 0 marks the end-of-turn discard down to the hand limit.
		/// </summary>
		public static GameAction BuildDiscard(SPlayer player, ActionTarget[] cards, bool endOfTurn)
		{
			return new GameAction(Type.Discard, ActionTarget.BuildPlayer(player), Copy(cards), endOfTurn ? 0 : 1);
		}

		/// <summary>
		/// The cards chosen to answer a DiscardEffect phase.
		/// </summary>
		public static GameAction BuildDiscardEffect(SPlayer player, ActionTarget[] cards)
		{
			return new GameAction(Type.DiscardEffect, ActionTarget.BuildPlayer(player), Copy(cards), 0);
		}

		/// <summary>
		/// The card kept from a divination; null keeps none.
		/// </summary>
		public static GameAction BuildDivinationChoice(SPlayer chooser, SCard card)
		{
			return new GameAction(Type.DivinationChoice, ActionTarget.BuildPlayer(chooser), card != null ? One(card.BuildActionTarget()) : null, 0);
		}

		public static GameAction BuildDivinationChoice(SPlayer chooser, IEnumerable<SCard> cards)
		{
			return new GameAction(Type.DivinationChoice, ActionTarget.BuildPlayer(chooser), FromCards(cards), 0);
		}

		/// <summary>
		/// The hand cards the player chose to shuffle into the library.
		/// </summary>
		public static GameAction BuildShuffleHandCardsIntoLibrary(SPlayer player, IEnumerable<SCard> cards)
		{
			return new GameAction(Type.ShuffleHandCardsIntoLibrary, ActionTarget.BuildPlayer(player), FromCards(cards), 0);
		}

		/// <summary>
		/// source takes target (a player modifier) into its slot; value0 is the slot.
		/// </summary>
		public static GameAction BuildPillage(ActionTarget source, ActionTarget target, int slotIndex)
		{
			return new GameAction(Type.Pillage, source, One(target), slotIndex);
		}

		public static GameAction BuildNoActionOutOfTurn(SPlayer player)
		{
			return new GameAction(Type.NoActionOutOfTurn, ActionTarget.BuildPlayer(player), null, 0);
		}

		/// <summary>
		/// value0 picks the emote line shown when conceding.
		/// </summary>
		public static GameAction BuildConcede(SPlayer player, int emoteIndex)
		{
			return new GameAction(Type.Concede, ActionTarget.BuildPlayer(player), null, emoteIndex);
		}

		public static GameAction BuildRetry(SPlayer player, int emoteIndex)
		{
			return new GameAction(Type.Retry, ActionTarget.BuildPlayer(player), null, emoteIndex);
		}

		#endregion

		#region Description

		/// <summary>
		/// Readable one-line account of the action, naming the entities as they are in sgame.
		/// </summary>
		public string GetDesc(SGame sgame)
		{
			var sb = new StringBuilder();
			sb.Append(type);
			sb.Append(' ');
			sb.Append(DescribeTarget(sgame, actor));
			if (targets != null && targets.Length > 0)
			{
				sb.Append(" -> ");
				for (int i = 0; i < targets.Length; ++i)
				{
					if (i > 0)
						sb.Append(", ");
					sb.Append(DescribeTarget(sgame, targets[i]));
				}
			}
			if (value0 != 0)
				sb.AppendFormat(" [{0}]", value0);
			foreach (var kv in valueStore)
				sb.AppendFormat(" {0}={1}", kv.Key, kv.Value);
			return sb.ToString();
		}

		static string DescribeTarget(SGame sgame, ActionTarget target)
		{
			switch (target.type)
			{
				case ActionTarget.Type.None:
					return "none";
				case ActionTarget.Type.Lane:
					return string.Format("lane {0} of team {1}", target.index, target.teamIdx);
				case ActionTarget.Type.PlayerModifierSlot:
					return string.Format("slot {0} of player {1}", target.index, target.playerIdx);
			}
			if (sgame != null && target.iid.IsValid)
			{
				var entity = sgame.GetEntity(target.iid);
				if (entity != null)
					return entity.Desc;
			}
			return target.ToString();
		}

		public override string ToString()
		{
			return GetDesc(null);
		}

		#endregion

		#region Equality

		/// <summary>
		/// Same type, actor, targets, value0 and named values.
		/// </summary>
		public bool Equals(GameAction other)
		{
			if (ReferenceEquals(other, null))
				return false;
			if (ReferenceEquals(this, other))
				return true;
			if (type != other.type || value0 != other.value0 || actor != other.actor)
				return false;
			if (TargetCount != other.TargetCount)
				return false;
			for (int i = 0; i < TargetCount; ++i)
			{
				if (targets[i] != other.targets[i])
					return false;
			}
			if (valueStore.Count != other.valueStore.Count)
				return false;
			var otherStore = (IDictionary<string, object>)other.valueStore;
			foreach (var kv in valueStore)
			{
				object otherValue;
				if (!otherStore.TryGetValue(kv.Key, out otherValue) || !SameValue(kv.Value, otherValue))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Numbers compare by value whatever their integer type (Json turns ints into longs).
		/// </summary>
		static bool SameValue(object a, object b)
		{
			if (Equals(a, b))
				return true;
			long la, lb;
			if (SActivationContext.TryConvert(a, out la) && SActivationContext.TryConvert(b, out lb))
				return la == lb;
			return false;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as GameAction);
		}

		public override int GetHashCode()
		{
			int hash = (int)type;
			hash = Algorithm.HashCombine(hash, actor.GetHashCode());
			hash = Algorithm.HashCombine(hash, value0);
			if (targets != null)
			{
				foreach (var target in targets)
					hash = Algorithm.HashCombine(hash, target.GetHashCode());
			}
			return hash;
		}

		public static bool operator ==(GameAction a, GameAction b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			return a.Equals(b);
		}

		public static bool operator !=(GameAction a, GameAction b)
		{
			return !(a == b);
		}

		#endregion
	}
}
