/*
 * Stores a set of TargetFlag values as one 64-bit BitSet64, with static masks that group the flags
 * into relations, entity types and redirects. Data is read by Parse. PostProcess should then run:
 * it drops the deprecated bit and widens sets that have no relation. Targeting code asks
 * CanTargetRelation and CanTargetType; CanTargetType maps an entity's card type and zone onto the
 * matching per-zone flag. Operators combine sets bit by bit, and Write, ToString and Checksum
 * expose the raw bits.
 */
using System;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Set of TargetFlag values saying what an ability or effect may target: relation filters
	/// (Owner .. OpponentAlly), entity types per zone, and keywords that redirect the target
	/// (EffectController, Activator, ...). One bit per flag value (all lie in 0..63).
	/// </summary>
	public struct TargetFlagSet : IJsonCustomSerialize, IEquatable<TargetFlagSet>
	{
		/// <summary>
		/// Bit n is set exactly when the flag whose value is n is in the set.
		/// </summary>
		BitSet64 bits;

		/// <summary>
		/// The four relation flags; a set with none of them cannot target any relation until
		/// PostProcess widens it.
		/// </summary>
		static readonly ulong RelationMask = Mask(TargetFlag.Owner, TargetFlag.Ally, TargetFlag.Opponent, TargetFlag.OpponentAlly);

		/// <summary>
		/// Every entity-type flag, both in play and per zone (hand, graveyard, library);
		/// PostProcess and the typeless-entity check test against it.
		/// </summary>
		static readonly ulong TypeMask = Mask(
			TargetFlag.Card, TargetFlag.Creature, TargetFlag.Lane, TargetFlag.LaneEnchantment, TargetFlag.Player,
			TargetFlag.Library, TargetFlag.Graveyard, TargetFlag.PlayerModifier, TargetFlag.PlayerModifierSlot,
			TargetFlag.Brand, TargetFlag.Path, TargetFlag.Power,
			TargetFlag.CreatureInGraveyard, TargetFlag.LaneEnchantmentInGraveyard, TargetFlag.SpellInGraveyard, TargetFlag.PlayerModifierInGraveyard,
			TargetFlag.CreatureInLibrary, TargetFlag.LaneEnchantmentInLibrary, TargetFlag.SpellInLibrary, TargetFlag.PlayerModifierInLibrary,
			TargetFlag.CreatureInHand, TargetFlag.LaneEnchantmentInHand, TargetFlag.SpellInHand, TargetFlag.PlayerModifierInHand);

		/// <summary>
		/// Only the in-play types; TargetsPower and TargetsPath use it, so per-zone card flags do
		/// not affect them.
		/// </summary>
		static readonly ulong InPlayTypeMask = Mask(
			TargetFlag.Card, TargetFlag.Creature, TargetFlag.Lane, TargetFlag.LaneEnchantment, TargetFlag.Player,
			TargetFlag.Library, TargetFlag.Graveyard, TargetFlag.PlayerModifier, TargetFlag.PlayerModifierSlot,
			TargetFlag.Brand, TargetFlag.Path, TargetFlag.Power);

		/// <summary>
		/// Keywords that name the target indirectly, rather than selecting it by relation and type.
		/// </summary>
		static readonly ulong RedirectMask = Mask(
			TargetFlag.InheritTarget, TargetFlag.EffectController, TargetFlag.OpposingPlayer, TargetFlag.Activator,
			TargetFlag.AbilitySource, TargetFlag.TargetController, TargetFlag.TargetOpposingController,
			TargetFlag.ActivatorLane, TargetFlag.TargetLane, TargetFlag.OccupyingCreature, TargetFlag.OccupyingLaneEnchantment);

		public TargetFlagSet(params TargetFlag[] flags)
		{
			bits = new BitSet64();
			// An explicit null array gives an empty set instead of throwing.
			if (flags == null)
				return;
			foreach (var flag in flags)
				bits.Set((int)flag);
		}

		public TargetFlagSet(BitSet64 bits)
		{
			this.bits = bits;
		}

		static ulong Mask(params TargetFlag[] flags)
		{
			ulong mask = 0ul;
			// Values must stay in 0..63: C# uses a ulong shift count modulo 64, so a value of 64
			// would set bit 0.
			foreach (var flag in flags)
				mask |= 1ul << (int)flag;
			return mask;
		}

		bool Has(TargetFlag flag)
		{
			return bits.IsSet((int)flag);
		}

		/// <summary>
		/// Converts loaded data to run-time form: the deprecated flag (value 0) is dropped, and a
		/// set naming entity types but no relation may target every relation.
		/// </summary>
		public void PostProcess()
		{
			if (Has(TargetFlag.Deprecated))
			{
				XDebug.LogWarning("Deprecated target flag (InLibrary/InGraveyard) ignored in {0}", this);
				// Only bit 0, the Deprecated value, is cleared; every other flag is kept.
				bits = new BitSet64(bits.bits & ~1ul);
			}
			// For example, "Creature" alone becomes Creature|Owner|Ally|Opponent|OpponentAlly,
			// while "Opponent|Creature" and a set of only redirect flags are left unchanged.
			if ((bits.bits & TypeMask) != 0 && (bits.bits & RelationMask) == 0)
				bits = new BitSet64(bits.bits | RelationMask);
		}

		//
		// Queries
		//
		public bool HasAnyFlags()
		{
			return bits.HasBits;
		}

		public bool HasAnyFlags(TargetFlagSet flags)
		{
			// True when the two sets share at least one bit.
			return (bits.bits & flags.bits.bits) != 0;
		}

		/// <summary>
		/// True when at least one of the listed flags is set.
		/// </summary>
		public bool HasAnyFlags(params TargetFlag[] flags)
		{
			// An empty list gives false here, while HasFlags gives true for an empty list.
			foreach (var flag in flags)
			{
				if (Has(flag))
					return true;
			}
			return false;
		}

		/// <summary>
		/// True when every listed flag is set.
		/// </summary>
		public bool HasFlags(params TargetFlag[] flags)
		{
			foreach (var flag in flags)
			{
				if (!Has(flag))
					return false;
			}
			return true;
		}

		public bool HasRedirectFlag => (bits.bits & RedirectMask) != 0;
		public bool InheritsTargetFromAbility => Has(TargetFlag.InheritTarget);
		/// <summary>
		/// Self-targeting is allowed unless ExcludeSelf is set.
		/// </summary>
		public bool CanTargetSelf => !Has(TargetFlag.ExcludeSelf);

		public bool TargetsEffectController => Has(TargetFlag.EffectController);
		public bool TargetsActivator => Has(TargetFlag.Activator);
		public bool TargetsTargetController => Has(TargetFlag.TargetController);
		public bool TargetsOpposingController => Has(TargetFlag.TargetOpposingController);
		public bool TargetsOpposingPlayer => Has(TargetFlag.OpposingPlayer);
		public bool TargetsOccupyingCreature => Has(TargetFlag.OccupyingCreature);
		public bool TargetsOccupyinganeEnchantment => Has(TargetFlag.OccupyingLaneEnchantment);
		public bool TargetsActivatorLane => Has(TargetFlag.ActivatorLane);
		public bool TargetsTargetLane => Has(TargetFlag.TargetLane);
		public bool TargetsAbilitySource => Has(TargetFlag.AbilitySource);

		/// <summary>
		/// The power (path) is the only in-play entity type named, so any chosen entity stands for
		/// its player's power (path).
		/// </summary>
		public bool TargetsPower => Has(TargetFlag.Power) && (bits.bits & InPlayTypeMask & ~Mask(TargetFlag.Power)) == 0;
		/// <summary>
		/// For example, Path|Creature gives false, but Path|CreatureInHand gives true, since hand
		/// types lie outside InPlayTypeMask.
		/// </summary>
		public bool TargetsPath => Has(TargetFlag.Path) && (bits.bits & InPlayTypeMask & ~Mask(TargetFlag.Path)) == 0;

		/// <summary>
		/// Only creatures, lane enchantments and players (player cards) may be targeted as the
		/// activator.
		/// </summary>
		public bool IsValidActivatorTarget(ActionTarget.Type actorType)
		{
			// The answer depends only on actorType, not on this set's flags.
			switch (actorType)
			{
				case ActionTarget.Type.Creature:
				case ActionTarget.Type.LaneEnchantment:
				case ActionTarget.Type.Player:
					return true;
				default:
					return false;
			}
		}

		public bool CanTargetRelation(Relation relation)
		{
			switch (relation)
			{
				case Relation.Owner: return Has(TargetFlag.Owner);
				case Relation.Ally: return Has(TargetFlag.Ally);
				case Relation.Opponent: return Has(TargetFlag.Opponent);
				case Relation.OpponentAlly: return Has(TargetFlag.OpponentAlly);
				// Any relation other than the four listed can never be targeted.
				default: return false;
			}
		}

		/// <summary>
		/// Cards out of play are judged by the type of their card data. An entity without a type
		/// (the null entity) passes only when the set names no entity type at all.
		/// </summary>
		public bool CanTargetType(ISEntity entity)
		{
			// A null entity never passes, even though an entity with type None may.
			if (entity == null)
				return false;
			var type = entity.ActionTargetType;
			if (type == ActionTarget.Type.None)
				return (bits.bits & TypeMask) == 0;
			var zone = entity.Zone;
			if ((type == ActionTarget.Type.Card || type == ActionTarget.Type.LibraryCard) && entity.CardData != null)
			{
				var cardType = CardData.GetActionTargetType(entity.CardData.type);
				// Out of play, the card's own type is used, so a card in hand whose data maps to
				// Creature is checked against CreatureInHand; in play, the card keeps its Card
				// type.
				if (zone != TargetZone.InPlay || cardType == ActionTarget.Type.Card)
					type = cardType;
			}
			// A LibraryCard whose type was not replaced is checked as if it were in the Library
			// zone.
			if (type == ActionTarget.Type.LibraryCard)
				zone = TargetZone.Library;
			return CanTargetType(zone, type);
		}

		public bool CanTargetType(TargetZone zone, ActionTarget.Type type)
		{
			switch (zone)
			{
				case TargetZone.InPlay:
					switch (type)
					{
						case ActionTarget.Type.Card: return Has(TargetFlag.Card);
						case ActionTarget.Type.Creature: return Has(TargetFlag.Creature);
						case ActionTarget.Type.Lane: return Has(TargetFlag.Lane);
						case ActionTarget.Type.LaneEnchantment: return Has(TargetFlag.LaneEnchantment);
						case ActionTarget.Type.Player: return Has(TargetFlag.Player);
						case ActionTarget.Type.Library: return Has(TargetFlag.Library);
						case ActionTarget.Type.Graveyard: return Has(TargetFlag.Graveyard);
						case ActionTarget.Type.PlayerModifier: return Has(TargetFlag.PlayerModifier);
						case ActionTarget.Type.PlayerModifierSlot: return Has(TargetFlag.PlayerModifierSlot);
						case ActionTarget.Type.Brand: return Has(TargetFlag.Brand);
						case ActionTarget.Type.Path: return Has(TargetFlag.Path);
						case ActionTarget.Type.Power: return Has(TargetFlag.Power);
						default: return false;
					}
				case TargetZone.Hand:
					// Each out-of-play zone uses the same mapping, with that zone's four flags.
					return CanTargetCardType(type, TargetFlag.CreatureInHand, TargetFlag.LaneEnchantmentInHand, TargetFlag.SpellInHand, TargetFlag.PlayerModifierInHand);
				case TargetZone.Graveyard:
					return CanTargetCardType(type, TargetFlag.CreatureInGraveyard, TargetFlag.LaneEnchantmentInGraveyard, TargetFlag.SpellInGraveyard, TargetFlag.PlayerModifierInGraveyard);
				case TargetZone.Library:
					return CanTargetCardType(type, TargetFlag.CreatureInLibrary, TargetFlag.LaneEnchantmentInLibrary, TargetFlag.SpellInLibrary, TargetFlag.PlayerModifierInLibrary);
				default:
					return false;
			}
		}

		bool CanTargetCardType(ActionTarget.Type type, TargetFlag creature, TargetFlag laneEnchantment, TargetFlag spell, TargetFlag playerModifier)
		{
			switch (type)
			{
				case ActionTarget.Type.Creature: return Has(creature);
				case ActionTarget.Type.LaneEnchantment: return Has(laneEnchantment);
				// A plain Card in these zones counts as a spell, and a Brand is tested with the
				// player-modifier flag.
				case ActionTarget.Type.Card: return Has(spell);
				case ActionTarget.Type.PlayerModifier:
				case ActionTarget.Type.Brand: return Has(playerModifier);
				default: return false;
			}
		}

		//
		// Operators
		//
		public static implicit operator TargetFlagSet(TargetFlag flag)
		{
			// Lets a single flag be passed where a set is expected.
			return new TargetFlagSet(flag);
		}

		public static TargetFlagSet operator |(TargetFlagSet a, TargetFlagSet b)
		{
			return new TargetFlagSet(a.bits | b.bits);
		}

		public static TargetFlagSet operator &(TargetFlagSet a, TargetFlagSet b)
		{
			return new TargetFlagSet(a.bits & b.bits);
		}

		public static TargetFlagSet operator ~(TargetFlagSet a)
		{
			// All 64 bits are flipped, including bit 0 and values with no flag, so the result may
			// need PostProcess or masking before use.
			return new TargetFlagSet(new BitSet64(~a.bits.bits));
		}

		public static bool operator ==(TargetFlagSet a, TargetFlagSet b)
		{
			return a.bits == b.bits;
		}

		public static bool operator !=(TargetFlagSet a, TargetFlagSet b)
		{
			return a.bits != b.bits;
		}

		public override bool Equals(object obj)
		{
			return obj is TargetFlagSet && Equals((TargetFlagSet)obj);
		}

		public bool Equals(TargetFlagSet other)
		{
			return bits.Equals(other.bits);
		}

		public override int GetHashCode()
		{
			return bits.GetHashCode();
		}

		public uint Checksum(uint crc)
		{
			// The raw 64-bit value is folded into the running CRC, so two equal sets give the same
			// checksum.
			return CRC32.Add(bits.bits, crc);
		}

		//
		// Json: names joined by '|' (e.g. "Opponent|Creature") or the bits as a number
		//
		public bool Parse(Json.ReadContext context)
		{
			// A JSON string is read as flag names; anything else is read as a numeric bit pattern.
			var str = JsonUtil.GetString(context);
			if (str != null)
			{
				bits = new BitSet64();
				// Empty parts and spaces are skipped, so " Opponent || Creature " parses, an empty
				// string gives an empty set, and a repeated name sets the same bit again.
				foreach (var tok in str.Split('|'))
				{
					var name = tok.Trim();
					if (name.Length == 0)
						continue;
					TargetFlag flag;
					// The first unknown name fails the whole parse; the bits already set from
					// earlier names stay in the struct.
					if (!EnumUtil.TryParse(name, out flag))
					{
						context.error = string.Format("Unrecognized target flag: {0} at {1}", name, JsonUtil.GetErrorLine(context));
						XDebug.LogWarning(context.error);
						return false;
					}
					bits.Set((int)flag);
				}
				return true;
			}

			var token = JsonUtil.GetToken(context);
			if (!BitSet64.TryParse(token, out bits))
			{
				context.error = string.Format("Invalid target flags: {0} at {1}", token, JsonUtil.GetErrorLine(context));
				XDebug.LogWarning(context.error);
				return false;
			}
			return true;
		}

		public bool Write(Json.WriteContext context)
		{
			// Both forms, names or number, are ones Parse can read back.
			if ((context.options.flags & Json.OptionFlags.WriteEnumsAsStrings) != 0)
				context.strb.Append('"').Append(ToString()).Append('"');
			else
				context.strb.Append(bits.ToString());
			return true;
		}

		/// <summary>
		/// Names in ascending bit order joined by '|'; value 0 prints as Deprecated.
		/// </summary>
		public override string ToString()
		{
			var strb = new StringBuilder();
			for (int i = 0; i < 64; ++i)
			{
				if (!bits.IsSet(i))
					continue;
				if (strb.Length > 0)
					strb.Append('|');
				// Bit 0 is always named Deprecated, whatever Enum.GetName returns for it; a bit
				// with no enum name is written as its number, for example "63".
				strb.Append(i == 0 ? "Deprecated" : (Enum.GetName(typeof(TargetFlag), i) ?? i.ToString()));
			}
			return strb.ToString();
		}
	}
}
