/*
 * Defines expression nodes that each compute one value from an SActivationContext passed by ref: a
 * number, an entity, or a list of entities. Numbers double as booleans, where 0 is false and any
 * other value is true. A node evaluates its children (Subexpression, or A and then B) and combines
 * their results, so one Evaluate call on the root computes the whole tree. TriggerFlags and
 * TargetFlags report which game events a value depends on and what kinds of entity it can yield;
 * combining nodes merge or extend their children's flags. Nodes with a Kind switch on it, and a
 * missing game, entity or input mostly gives 0, null or an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	// Expression nodes that only the parser builds (context values, the remaining entity
	// properties, collections and functions of the expression language). Like the other Eval
	// nodes they keep their inputs in serialized readonly fields and pick their behaviour from a
	// serialized Kind, so a parsed tree can be written to and read from Json.

	[Preserve]
	class EvalBoolNot : EvalUnaryBase<long, long>
	{
		EvalBoolNot() : base(null) { }
		public EvalBoolNot(IEval<long> subexpression) : base(subexpression) { }

		/// <summary>
		/// Any nonzero value counts as true, so 5 and -1 both give 0 and only 0 gives 1; the result
		/// is always 0 or 1.
		/// </summary>
		public override long Evaluate(ref SActivationContext context) => Subexpression.Evaluate(ref context) == 0 ? 1 : 0;
	}

	[Preserve]
	class EvalNegate : EvalUnaryBase<long, long>
	{
		EvalNegate() : base(null) { }
		public EvalNegate(IEval<long> subexpression) : base(subexpression) { }

		/// <summary>
		/// Plain arithmetic negation of the child's value, so 3 gives -3 and -3 gives 3.
		/// </summary>
		public override long Evaluate(ref SActivationContext context) => -Subexpression.Evaluate(ref context);
	}

	/// <summary>
	/// An entity taken from the activation context.
	/// </summary>
	[Preserve]
	class EvalContextEntity : EvalBase<ISEntity>
	{
		public enum Kind { Actor, Target, OriginalTarget, AbilitySource }

		[SerializeToJson] readonly Kind What;

		EvalContextEntity() { }
		public EvalContextEntity(Kind what) { What = what; }

		/// <summary>
		/// Only the actor reports no target flags; every other kind can yield any entity, so it
		/// reports the full Any preset.
		/// </summary>
		public override TargetFlagSet TargetFlags => What == Kind.Actor ? TargetFlagPreset.None : TargetFlagPreset.Any;

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			switch (What)
			{
				case Kind.Actor:
					return context.sactor;
				case Kind.Target:
					return context.STarget;
				case Kind.OriginalTarget:
					// Only the first original target is used. With none, NullSEntity.Instance is
					// returned rather than null, and EvalEntityLong's IsNull treats both alike.
					foreach (var t in context.GetOriginalTargets())
						return t;
					return NullSEntity.Instance;
				case Kind.AbilitySource:
					// The actor is the fallback when there is no ability, its Source is invalid,
					// there is no game, or GetEntity finds nothing.
					if (context.Ability != null && context.Ability.Source.IsValid && context.sgame != null)
					{
						var source = context.sgame.GetEntity(context.Ability.Source);
						if (source != null)
							return source;
					}
					// Abilities printed on the card have no separate source: the actor is it.
					return context.sactor;
			}
			// Reached only for a Kind value outside the enum.
			return null;
		}
	}

	/// <summary>
	/// The ability being activated or evaluated.
	/// </summary>
	[Preserve]
	class EvalContextAbility : EvalBase<SCardAbility>
	{
		/// <summary>
		/// Passes context.Ability through unchanged, so a context without an ability yields null.
		/// </summary>
		public override SCardAbility Evaluate(ref SActivationContext context) => context.Ability;
	}

	/// <summary>
	/// A number read from the activation context, the game or the platform.
	/// </summary>
	[Preserve]
	class EvalContextLong : EvalBase<long>
	{
		public enum Kind
		{
			SrcLane, DstLane, OriginalTargetLane, OriginalSourceLane, TurnNumber, ActorOccupied,
			StartingTeam, LaneCount, MatchType,
			IsPlatformWindows, IsPlatformOsx, IsPlatformiOS, IsPlatformAndroid, IsPlatformWeb,
		}

		[SerializeToJson] readonly Kind What;

		EvalContextLong() { }
		public EvalContextLong(Kind what) { What = what; }

		/// <summary>
		/// Names the triggers this value depends on: ActorOccupied changes as creatures enter,
		/// leave and move, and TurnNumber on property changes; every other kind reports none.
		/// </summary>
		public override TriggerSet TriggerFlags
		{
			get
			{
				switch (What)
				{
					case Kind.ActorOccupied: return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move);
					case Kind.TurnNumber: return new TriggerSet(Trigger.PropertyChanged);
					default: return TriggerSet.None;
				}
			}
		}

		public override long Evaluate(ref SActivationContext context)
		{
			switch (What)
			{
				// Lane kinds copy the context's fields as they are, with no range check, so they
				// can hold any value the context was given.
				case Kind.SrcLane: return context.srcLane;
				case Kind.DstLane: return context.dstLane;
				case Kind.OriginalTargetLane: return context.originalLane;
				case Kind.OriginalSourceLane: return context.originalSrcLane;
				// Game-level numbers read as 0 without a game, so a missing game looks like turn 0
				// and starting team 0.
				case Kind.TurnNumber: return context.sgame != null ? context.sgame.Turn : 0;
				case Kind.StartingTeam: return context.sgame != null ? context.sgame.StartingTeam : 0;
				case Kind.MatchType: return context.sgame != null ? (long)context.sgame.MatchType : 0;
				case Kind.LaneCount:
				{
					// Gives 0 without teams. The actor's team is counted, team 0 is used when
					// there is no actor, and teams[0] is used when GetTeam returns null, so the
					// count always comes from some team.
					if (context.sgame == null || context.sgame.teams == null || context.sgame.teams.Length == 0)
						return 0;
					int team = context.sactor != null ? context.sactor.GetTeamIndex(context.sgame) : 0;
					var steam = context.sgame.GetTeam(team) ?? context.sgame.teams[0];
					return steam.lanes.Count;
				}
				case Kind.ActorOccupied:
				{
					// 1 when a creature stands in the actor's lane on the actor's team.
					var actor = context.sactor;
					// A negative lane means the actor stands in no lane, so it counts as
					// unoccupied; the lane is also checked against the team's lane list before the
					// lookup.
					if (actor == null || context.sgame == null || actor.Lane < 0)
						return 0;
					var steam = context.sgame.GetTeam(actor.GetTeamIndex(context.sgame));
					if (steam == null || !steam.lanes.IsValidIdx(actor.Lane))
						return 0;
					return steam.GetCreatureFromLane(actor.Lane) != null ? 1 : 0;
				}
				case Kind.IsPlatformWindows:
					// Windows and macOS count both editor and player builds, while the iOS,
					// Android and web checks match player builds only.
					return Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor ? 1 : 0;
				case Kind.IsPlatformOsx:
					return Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor ? 1 : 0;
				case Kind.IsPlatformiOS:
					return Application.platform == RuntimePlatform.IPhonePlayer ? 1 : 0;
				case Kind.IsPlatformAndroid:
					return Application.platform == RuntimePlatform.Android ? 1 : 0;
				case Kind.IsPlatformWeb:
					return Application.platform == RuntimePlatform.WebGLPlayer ? 1 : 0;
			}
			// A Kind value outside the enum reads as 0.
			return 0;
		}
	}

	/// <summary>
	/// Every player of the game, in player index order.
	/// </summary>
	[Preserve]
	class EvalPlayers : EvalBase<IEnumerable<ISEntity>>
	{
		/// <summary>
		/// The list is rebuilt on every call, and the node declares a dependency on property
		/// changes only.
		/// </summary>
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);
		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Player) | TargetFlagPreset.AnyRelation;

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			// A new list each call, holding the players in the game's order and skipping null
			// slots; empty without a game.
			var result = new List<ISEntity>();
			if (context.sgame != null)
			{
				foreach (var p in context.sgame.players)
					if (p != null)
						result.Add(p);
			}
			return result;
		}
	}

	/// <summary>
	/// Number-valued entity properties that have no dedicated node.
	/// </summary>
	[Preserve]
	class EvalEntityLong : EvalUnaryBase<ISEntity, long>
	{
		public enum Kind { IsAlive, Attack, CastingCost, Energy, Health, HealthMax, BurnColor, IsStartingTeam, IsNull }

		[SerializeToJson] readonly Kind What;

		EvalEntityLong() : base(null) { }
		public EvalEntityLong(IEval<ISEntity> subexpression, Kind what) : base(subexpression) { What = what; }

		public override TriggerSet TriggerFlags
		{
			get
			{
				switch (What)
				{
					// IsNull depends only on which entity the child yields, so it forwards the
					// child's triggers. Other kinds read a property, and IsAlive also depends on
					// deaths.
					case Kind.IsAlive: return new TriggerSet(Trigger.Death, Trigger.PropertyChanged);
					case Kind.IsNull: return Subexpression.TriggerFlags;
					default: return new TriggerSet(Trigger.PropertyChanged);
				}
			}
		}

		public override long Evaluate(ref SActivationContext context)
		{
			var ent = Subexpression.Evaluate(ref context);
			// IsNull is decided before the null check, so both a null reference and NullSEntity
			// give 1. For every other kind a null entity gives 0.
			if (What == Kind.IsNull)
				return ent == null || ent is NullSEntity ? 1 : 0;
			if (ent == null)
				return 0;

			switch (What)
			{
				case Kind.IsAlive:
					// Creatures, players and lane enchantments report their own IsAlive; any other
					// entity counts as alive while its Zone is InPlay.
					if (ent is SCreature c0) return c0.IsAlive ? 1 : 0;
					if (ent is SPlayer p0) return p0.IsAlive ? 1 : 0;
					if (ent is SLaneEnchantment e0) return e0.IsAlive ? 1 : 0;
					return ent.Zone == TargetZone.InPlay ? 1 : 0;
				// Creatures give live values: current attack, current and max health, and energy.
				// Other entities fall back to the printed CardData values, or 0 without card data.
				// Health and HealthMax share the printed health as their fallback.
				case Kind.Attack:
					if (ent is SCreature c1) return c1.Attack;
					return ent.CardData != null ? ent.CardData.attack : 0;
				case Kind.Health:
					if (ent is SCreature c2) return c2.CurHealth;
					if (ent is SPlayer p2) return p2.CurHealth;
					return ent.CardData != null ? ent.CardData.health : 0;
				case Kind.HealthMax:
					if (ent is SCreature c3) return c3.MaxHealth;
					if (ent is SPlayer p3) return p3.maxHealth;
					return ent.CardData != null ? ent.CardData.health : 0;
				case Kind.Energy:
					if (ent is SCreature c4) return c4.Energy;
					return ent.CardData != null ? ent.CardData.Energy : 0;
				case Kind.CastingCost:
				{
					// Total over every mana colour, with the card's cost modifiers applied.
					long total = 0;
					// The live SCard is preferred; without one, the printed cost of each colour
					// index is summed, and with neither the total stays 0. For example, costs of 2
					// and 1 in two colours and 0 elsewhere give 3.
					var card = ent.SCard;
					for (int i = 0; i < (int)ManaType.Count; ++i)
					{
						if (card != null)
							total += card.GetCastingCost((ManaType)i);
						else if (ent.CardData != null)
							total += ent.CardData.GetCost(i);
					}
					return total;
				}
				case Kind.BurnColor:
					// Without card data the result is -1, not 0.
					return ent.CardData != null ? (long)ent.CardData.burn : -1;
				case Kind.IsStartingTeam:
					// Gives 1 only when the entity's team index equals the game's StartingTeam;
					// without a game it gives 0.
					return context.sgame != null && ent.GetTeamIndex(context.sgame) == context.sgame.StartingTeam ? 1 : 0;
			}
			return 0;
		}
	}

	/// <summary>
	/// The creature standing in the entity's lane on the entity's team (the lane itself, a lane
	/// enchantment or a creature).
	/// </summary>
	[Preserve]
	class EvalPropertyOccupyingCreature : EvalUnaryBase<ISEntity, ISEntity>
	{
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move);
		/// <summary>
		/// Adds Creature to the child's target flags because the result is a creature.
		/// </summary>
		public override TargetFlagSet TargetFlags => Subexpression.TargetFlags | new TargetFlagSet(TargetFlag.Creature);

		EvalPropertyOccupyingCreature() : base(null) { }
		public EvalPropertyOccupyingCreature(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override ISEntity Evaluate(ref SActivationContext context)
		{
			var ent = Subexpression.Evaluate(ref context);
			if (ent == null || context.sgame == null)
				return null;
			// A creature is its own occupant and is returned without a lane lookup.
			if (ent is SCreature)
				return ent;
			// Lane entities carry their own TeamIndex, and others ask the game. The lane is then
			// checked against that team's lanes, so a negative or too-large lane gives null.
			int team = ent is SLaneEntity laneEnt ? laneEnt.TeamIndex : ent.GetTeamIndex(context.sgame);
			var steam = context.sgame.GetTeam(team);
			if (steam == null || !steam.lanes.IsValidIdx(ent.Lane))
				return null;
			return steam.GetCreatureFromLane(ent.Lane);
		}
	}

	/// <summary>
	/// Cards or entities a player owns in one place (for a non-player, its controlling player's).
	/// </summary>
	[Preserve]
	class EvalEntityCollection : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		public enum Kind { Creatures, LaneEnchantments, PlayerModifiers, Graveyard, Library, Hand }

		[SerializeToJson] readonly Kind What;

		EvalEntityCollection() : base(null) { }
		public EvalEntityCollection(IEval<ISEntity> subexpression, Kind what) : base(subexpression) { What = what; }

		public override TriggerSet TriggerFlags
		{
			get
			{
				switch (What)
				{
					case Kind.Creatures:
					// Lane occupants change when entities enter, leave, move or change controller;
					// hand and library change on draws as well as on property changes.
					case Kind.LaneEnchantments: return new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move, Trigger.ChangeController);
					case Kind.Hand:
					case Kind.Library: return new TriggerSet(Trigger.Draw, Trigger.PropertyChanged);
					default: return new TriggerSet(Trigger.PropertyChanged);
				}
			}
		}

		public override TargetFlagSet TargetFlags
		{
			get
			{
				switch (What)
				{
					// Each kind adds its own target flag to the child's flags; Hand falls to the
					// default Card flag.
					case Kind.Creatures: return Subexpression.TargetFlags | TargetFlag.Creature;
					case Kind.LaneEnchantments: return Subexpression.TargetFlags | TargetFlag.LaneEnchantment;
					case Kind.PlayerModifiers: return Subexpression.TargetFlags | TargetFlag.PlayerModifier;
					case Kind.Graveyard: return Subexpression.TargetFlags | TargetFlag.Graveyard;
					case Kind.Library: return Subexpression.TargetFlags | TargetFlag.Library;
					default: return Subexpression.TargetFlags | TargetFlag.Card;
				}
			}
		}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			// Entities are copied into a new list, so the result does not follow later changes to
			// the player's zones.
			var result = new List<ISEntity>();
			var ent = Subexpression.Evaluate(ref context);
			if (ent == null || context.sgame == null)
				return result;
			// A player is used directly; any other entity is mapped to its controlling player
			// through GetPlayerIdx. If no player is found, the Verify call gets false and the
			// empty list is returned.
			var splayer = ent as SPlayer ?? context.sgame.GetPlayer(ent.GetPlayerIdx(context.sgame));
			if (!XDebug.Verify(splayer != null, "No player for {0}", ent))
				return result;

			switch (What)
			{
				case Kind.Creatures:
				case Kind.LaneEnchantments:
				{
					int minLane, maxLane;
					// Only lanes from minLane to maxLane inclusive are scanned, each checked
					// against the team's lane list. For example, a player holding lanes 2 to 4
					// yields at most three entities, in lane order, with empty lanes skipped.
					splayer.GetLaneIndexes(out minLane, out maxLane);
					var steam = splayer.Team;
					for (int lane = minLane; lane <= maxLane; ++lane)
					{
						if (!steam.lanes.IsValidIdx(lane))
							continue;
						// Creatures and lane enchantments share one scan, and the Kind picks which
						// lookup fills each lane.
						ISEntity occupant = What == Kind.Creatures ? (ISEntity)steam.GetCreatureFromLane(lane) : steam.GetEnchantmentFromLane(lane);
						if (occupant != null)
							result.Add(occupant);
					}
					break;
				}
				case Kind.PlayerModifiers:
					if (splayer.PlayerModifiers != null)
						foreach (var m in splayer.PlayerModifiers)
							if (m != null)
								result.Add(m);
					break;
				case Kind.Graveyard:
					// Graveyard and library entries are read by index from 0 up, so the result
					// keeps each zone's index order; library slots come through GetLibCardEntity.
					if (splayer.Graveyard != null)
						for (int i = 0; i < splayer.Graveyard.Count; ++i)
							result.Add(splayer.Graveyard.At(i));
					break;
				case Kind.Library:
					if (splayer.Library != null)
						for (int i = 0; i < splayer.Library.Count; ++i)
							result.Add(splayer.Library.GetLibCardEntity(i));
					break;
				case Kind.Hand:
					foreach (var card in splayer.hand)
						result.Add(card);
					break;
			}
			return result;
		}
	}

	/// <summary>
	/// A single entity as a one-element collection (an empty one for null).
	/// </summary>
	[Preserve]
	class EvalEntityToCollection : EvalUnaryBase<ISEntity, IEnumerable<ISEntity>>
	{
		EvalEntityToCollection() : base(null) { }
		public EvalEntityToCollection(IEval<ISEntity> subexpression) : base(subexpression) { }

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			var ent = Subexpression.Evaluate(ref context);
			// A new array each call. NullSEntity is not a null reference, so it becomes a
			// one-element collection.
			return ent == null ? new ISEntity[0] : new ISEntity[] { ent };
		}
	}

	/// <summary>
	/// Counts the items of any sequence a child yields.
	/// </summary>
	[Preserve]
	class EvalCount : EvalUnaryBase<IEnumerable, long>
	{
		EvalCount() : base(null) { }
		public EvalCount(IEval<IEnumerable> subexpression) : base(subexpression) { }

		public override long Evaluate(ref SActivationContext context)
		{
			// The input is an untyped IEnumerable, so any collection node can be counted. Null
			// counts as 0, and lists and arrays answer through ICollection.Count without a walk;
			// any other sequence is enumerated once.
			var items = Subexpression.Evaluate(ref context);
			if (items == null)
				return 0;
			if (items is ICollection collection)
				return collection.Count;
			long count = 0;
			foreach (var item in items)
				++count;
			return count;
		}
	}

	/// <summary>
	/// The element at an index of a collection; negative indexes count from the end (-1 is the
	/// last). Out of range gives the default (null entity, empty value).
	/// </summary>
	[Preserve]
	class EvalElementAt<T> : EvalBinOpBase<IEnumerable<T>, long, T>
	{
		EvalElementAt() : base(null, null) { }
		public EvalElementAt(IEval<IEnumerable<T>> items, IEval<long> index) : base(items, index) { }

		public override T Evaluate(ref SActivationContext context)
		{
			var items = A.Evaluate(ref context);
			long index = B.Evaluate(ref context);
			if (items == null)
				return default(T);
			// A sequence that is not a list is copied into one first so it can be counted and
			// indexed.
			var list = items as IList<T> ?? new List<T>(items);
			// With 4 elements, -1 becomes 3 (the last element) and -4 becomes 0. An index of -5
			// becomes -1 and fails the range check, as does 4, and both give the default.
			if (index < 0)
				index += list.Count;
			if (XDebug.Verify(index >= 0 && index < list.Count, "Index {0} out of range of {1} elements", index, list.Count))
				return list[(int)index];
			return default(T);
		}
	}

	/// <summary>
	/// Picks the larger or the smaller of two numbers, chosen by the serialized IsMax flag.
	/// </summary>
	[Preserve]
	class EvalMinMax : EvalBinOpBase<long, long, long>
	{
		[SerializeToJson] readonly bool IsMax;

		EvalMinMax() : base(null, null) { }
		public EvalMinMax(IEval<long> a, IEval<long> b, bool isMax) : base(a, b) { IsMax = isMax; }

		public override long Evaluate(ref SActivationContext context)
		{
			// Both sides are evaluated, A before B, so the side effects of both always happen.
			long a = A.Evaluate(ref context);
			long b = B.Evaluate(ref context);
			return IsMax ? Math.Max(a, b) : Math.Min(a, b);
		}
	}

	/// <summary>
	/// A random number from Min to Max inclusive. The game's rng is used so server and clients
	/// agree; the visual variant uses a local generator and must not change game state.
	/// </summary>
	[Preserve]
	class EvalRandomInt : EvalBinOpBase<long, long, long>
	{
		[SerializeToJson] readonly bool Visual;
		/// <summary>
		/// One static generator is shared by every visual node.
		/// </summary>
		static readonly System.Random visualRandom = new System.Random();

		EvalRandomInt() : base(null, null) { }
		public EvalRandomInt(IEval<long> min, IEval<long> max, bool visual) : base(min, max) { Visual = visual; }

		public override long Evaluate(ref SActivationContext context)
		{
			long min = A.Evaluate(ref context);
			long max = B.Evaluate(ref context);
			// Reversed bounds are put in order, so (6, 1) behaves like (1, 6).
			if (max < min)
			{
				var t = min; min = max; max = t;
			}
			if (Visual || context.sgame == null || context.sgame.rng == null)
				return min + (long)(visualRandom.NextDouble() * (max - min + 1));
			return context.sgame.rng.GenerateLong(min, max + 1);
		}
	}

	/// <summary>
	/// Set operations on entity collections: Exclude keeps the entities of A not in B, Union
	/// appends the entities of B not already in A.
	/// </summary>
	[Preserve]
	class EvalEntitySetOp : EvalBinOpBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>, IEnumerable<ISEntity>>
	{
		public enum Kind { Exclude, Union }

		[SerializeToJson] readonly Kind What;

		EvalEntitySetOp() : base(null, null) { }
		public EvalEntitySetOp(IEval<IEnumerable<ISEntity>> a, IEval<IEnumerable<ISEntity>> b, Kind what) : base(a, b) { What = what; }

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			// Null inputs count as empty, and matching uses the entities' default equality.
			// Exclude keeps A's order and any repeats in A, while Union keeps first occurrences
			// only, A's before B's. For A = [x, y, x] and B = [y, z], Exclude gives [x, x] and
			// Union gives [x, y, z].
			var a = A.Evaluate(ref context) ?? new ISEntity[0];
			var b = B.Evaluate(ref context) ?? new ISEntity[0];
			var bset = new HashSet<ISEntity>(b);
			var result = new List<ISEntity>();
			if (What == Kind.Exclude)
			{
				foreach (var e in a)
					if (!bset.Contains(e))
						result.Add(e);
			}
			else
			{
				var seen = new HashSet<ISEntity>();
				foreach (var e in a)
					if (seen.Add(e))
						result.Add(e);
				foreach (var e in b)
					if (seen.Add(e))
						result.Add(e);
			}
			return result;
		}
	}

	/// <summary>
	/// 1 when the entity's card carries every one of the tags.
	/// </summary>
	[Preserve]
	class EvalHasTags : EvalUnaryBase<ISEntity, long>
	{
		[SerializeToJson] readonly string[] Tags;

		EvalHasTags() : base(null) { }
		public EvalHasTags(IEval<ISEntity> subexpression, string[] tags) : base(subexpression) { Tags = tags; }

		public override long Evaluate(ref SActivationContext context)
		{
			var ent = Subexpression.Evaluate(ref context);
			if (ent == null || Tags == null)
				return 0;
			// The most specific source wins: creature, lane enchantment or player tags, then the
			// live card's tags, then a set built from the printed tags. If the matching source has
			// null Tags, the result is 0.
			HashSet<string> tags = null;
			if (ent is SCreature creature) tags = creature.Tags;
			else if (ent is SLaneEnchantment ench) tags = ench.Tags;
			else if (ent is SPlayer player) tags = player.Tags;
			else if (ent.SCard != null) tags = ent.SCard.Tags;
			else if (ent.CardData != null && ent.CardData.tags != null) tags = new HashSet<string>(ent.CardData.tags);
			if (tags == null)
				return 0;
			// Every tag must be present. An empty Tags array therefore gives 1 for any entity that
			// has a tag set.
			foreach (var tag in Tags)
				if (!tags.Contains(tag))
					return 0;
			return 1;
		}
	}

	/// <summary>
	/// A cached effect value of a card, creature or lane enchantment (see CardEffect.EffectCache).
	/// </summary>
	[Preserve]
	class EvalEffectCache : EvalBinOpBase<ISEntity, long, long>
	{
		EvalEffectCache() : base(null, null) { }
		public EvalEffectCache(IEval<ISEntity> entity, IEval<long> cacheIndex) : base(entity, cacheIndex) { }

		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.PropertyChanged);

		public override long Evaluate(ref SActivationContext context)
		{
			var ent = A.Evaluate(ref context);
			long index = B.Evaluate(ref context);
			// An index outside 0 to EffectCacheCount - 1 gives 0 after Verify; a valid one is cast
			// to EffectCache.
			if (!XDebug.Verify(index >= 0 && index < CardEffect.EffectCacheCount, "Invalid effect cache index {0}", index))
				return 0;
			var cache = (CardEffect.EffectCache)index;
			// Creatures and lane enchantments answer from their own cache and other entities from
			// their live card. Without either, including for a null entity, the default for that
			// index is returned.
			if (ent is SCreature creature) return creature.GetCachedValue(cache);
			if (ent is SLaneEnchantment ench) return ench.GetCachedValue(cache);
			if (ent != null && ent.SCard != null) return ent.SCard.GetCachedValue(cache);
			return CardEffect.EffectCacheDefaults[(int)cache];
		}
	}

	/// <summary>
	/// 1 when the entity is the card of the guid (or a card of that base card).
	/// </summary>
	[Preserve]
	class EvalEntityIsGuid : EvalUnaryBase<ISEntity, long>
	{
		[SerializeToJson] readonly GUID Guid;

		EvalEntityIsGuid() : base(null) { }
		public EvalEntityIsGuid(IEval<ISEntity> subexpression, GUID guid) : base(subexpression) { Guid = guid; }

		public override long Evaluate(ref SActivationContext context)
		{
			var ent = Subexpression.Evaluate(ref context);
			// Uses the same matching rule as EvalIsGuid, so the single-entity and collection
			// checks agree.
			return EvalIsGuid.Matches(ent, Guid) ? 1 : 0;
		}
	}

	/// <summary>
	/// Keeps the entities of the collection that are the card of the guid.
	/// </summary>
	[Preserve]
	class EvalIsGuid : EvalUnaryBase<IEnumerable<ISEntity>, IEnumerable<ISEntity>>
	{
		[SerializeToJson] readonly GUID Guid;

		EvalIsGuid() : base(null) { }
		public EvalIsGuid(IEval<IEnumerable<ISEntity>> subexpression, GUID guid) : base(subexpression) { Guid = guid; }

		public static bool Matches(ISEntity ent, GUID guid)
		{
			if (ent == null || ent.CardData == null)
				return false;
			// Matches either the guid of the printed card data or the entity's CardGuid; an entity
			// without card data never matches.
			return ent.CardData.guid == guid || ent.CardGuid == guid;
		}

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			// Keeps the input order; a null input gives an empty list.
			var result = new List<ISEntity>();
			var items = Subexpression.Evaluate(ref context);
			if (items != null)
				foreach (var e in items)
					if (Matches(e, Guid))
						result.Add(e);
			return result;
		}
	}

	/// <summary>
	/// 1 when the relation of B as seen from A is the given one (Owner, Ally, Opponent ...).
	/// </summary>
	[Preserve]
	class EvalHasRelation : EvalBinOpBase<ISEntity, ISEntity, long>
	{
		[SerializeToJson] readonly Relation Relation;

		EvalHasRelation() : base(null, null) { }
		public EvalHasRelation(IEval<ISEntity> a, IEval<ISEntity> b, Relation relation) : base(a, b) { Relation = relation; }

		/// <summary>
		/// ChangeController is added to both sides' triggers because a change of controller can
		/// change the relation between the same two entities.
		/// </summary>
		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.ChangeController) | A.TriggerFlags | B.TriggerFlags;

		public override long Evaluate(ref SActivationContext context)
		{
			var a = A.Evaluate(ref context);
			var b = B.Evaluate(ref context);
			if (a == null || b == null || context.sgame == null)
				return 0;
			// GetRelation is called with A first, so B is judged from A's side. A null side or a
			// missing game gives 0.
			return context.sgame.GetRelation(a, b) == Relation ? 1 : 0;
		}
	}

	/// <summary>
	/// Creatures of every team whose lane is within Range lanes of the entity's lane (0: the
	/// same lane only), the entity itself excluded.
	/// </summary>
	[Preserve]
	class EvalCreaturesInRange : EvalBinOpBase<ISEntity, long, IEnumerable<ISEntity>>
	{
		EvalCreaturesInRange() : base(null, null) { }
		public EvalCreaturesInRange(IEval<ISEntity> entity, IEval<long> range) : base(entity, range) { }

		public override TriggerSet TriggerFlags => new TriggerSet(Trigger.EnterPlay, Trigger.LeavePlay, Trigger.Move);
		public override TargetFlagSet TargetFlags => new TargetFlagSet(TargetFlag.Creature) | TargetFlagPreset.AnyRelation;

		public override IEnumerable<ISEntity> Evaluate(ref SActivationContext context)
		{
			var result = new List<ISEntity>();
			var ent = A.Evaluate(ref context);
			long range = B.Evaluate(ref context);
			// An entity in no lane (negative Lane), a missing game or missing teams gives an empty
			// list.
			if (ent == null || context.sgame == null || ent.Lane < 0 || context.sgame.teams == null)
				return result;
			foreach (var steam in context.sgame.teams)
			{
				if (steam == null)
					continue;
				for (int lane = 0; lane < steam.lanes.Count; ++lane)
				{
					// Distance is the difference of lane indexes, applied to every team's lanes.
					// An entity in lane 2 with range 1 takes lanes 1 to 3 of each team, which is
					// up to six creatures with two teams. A negative range selects nothing.
					if (Math.Abs(lane - ent.Lane) > range)
						continue;
					var creature = steam.GetCreatureFromLane(lane);
					// The entity is excluded by reference, so a creature never counts itself.
					if (creature != null && creature != ent)
						result.Add(creature);
				}
			}
			return result;
		}
	}

	/// <summary>
	/// Stores the value under Key in the activation's value store and gives it back.
	/// </summary>
	[Preserve]
	class EvalStoreLong : EvalUnaryBase<long, long>
	{
		[SerializeToJson] readonly string Key;

		EvalStoreLong() : base(null) { }
		public EvalStoreLong(string key, IEval<long> value) : base(value) { Key = key; }

		public override long Evaluate(ref SActivationContext context)
		{
			// The value is computed first and returned whether or not it was stored. A null or
			// empty Key skips the store once Verify has reported it.
			long value = Subexpression.Evaluate(ref context);
			if (XDebug.Verify(!string.IsNullOrEmpty(Key)))
				context.GetOrCreateValueStore()[Key] = value;
			return value;
		}
	}

	/// <summary>
	/// "a; b": evaluates A for its side effects, then gives B.
	/// </summary>
	[Preserve]
	class EvalSequence<TResult> : EvalBinOpBase<TResult>
	{
		EvalSequence() : base(null, null) { }
		public EvalSequence(IEval a, IEval<TResult> b) : base(a, b) { }

		public override TResult Evaluate(ref SActivationContext context)
		{
			// A's result is discarded and only its side effects matter. Because A runs first, a
			// value that A stores is in place when B reads it. The base holds B untyped, so it is
			// cast back to IEval<TResult>.
			A.EvaluateUntyped(ref context);
			return ((IEval<TResult>)B).Evaluate(ref context);
		}
	}
}
