/*
 * Named TargetFlagSet combinations are provided for targeting: zones (in play, library, graveyard,
 * hand), each card type across all zones, player relations, and redirect flags. Several presets
 * are built from earlier ones with |, and static fields initialize in textual order. Moving a
 * composed preset above one of its parts would make it read that part as an empty default set. All
 * fields are public static and not readonly, so assigning to one changes it for every user.
 */
using BrisaTec;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
	public static class TargetFlagPreset
	{
		/// <summary>
		/// default(TargetFlagSet) is the empty set.
		/// </summary>
		public static TargetFlagSet None = default( TargetFlagSet );

		public static TargetFlagSet EntitiesInPlay =
			new TargetFlagSet(
				TargetFlag.Creature,
				TargetFlag.Lane,
				TargetFlag.LaneEnchantment,
				TargetFlag.Player,
				TargetFlag.Library,
				TargetFlag.Graveyard,
				TargetFlag.PlayerModifier,
				TargetFlag.PlayerModifierSlot,
				TargetFlag.Brand,
				TargetFlag.Path,
				TargetFlag.Power
			);

		public static TargetFlagSet CardsInLibrary =
			new TargetFlagSet(
				TargetFlag.CreatureInLibrary,
				TargetFlag.SpellInLibrary,
				TargetFlag.LaneEnchantmentInLibrary,
				TargetFlag.PlayerModifierInLibrary
			);

		public static TargetFlagSet CardsInGraveyard =
			new TargetFlagSet
			(
				TargetFlag.CreatureInGraveyard,
				TargetFlag.LaneEnchantmentInGraveyard,
				TargetFlag.SpellInGraveyard,
				TargetFlag.PlayerModifierInGraveyard
			);

		public static TargetFlagSet CardsInHand =
			new TargetFlagSet
			(
				TargetFlag.CreatureInHand,
				TargetFlag.LaneEnchantmentInHand,
				TargetFlag.SpellInHand,
				TargetFlag.PlayerModifierInHand
			);

		/// <summary>
		/// This is the union of the library, graveyard and hand presets, all declared above.
		/// </summary>
		public static TargetFlagSet CardsOutOfPlay =
			CardsInLibrary |
			CardsInGraveyard |
			CardsInHand;

		public static TargetFlagSet CreatureInAnyZone =
			new TargetFlagSet
			(
				TargetFlag.Creature,
				TargetFlag.CreatureInLibrary,
				TargetFlag.CreatureInGraveyard,
				TargetFlag.CreatureInHand
			);

		/// <summary>
		/// For spells, the in-play member of the set is TargetFlag.Card.
		/// </summary>
		public static TargetFlagSet SpellInAnyZone =
			new TargetFlagSet
			(
				TargetFlag.Card,
				TargetFlag.SpellInLibrary,
				TargetFlag.SpellInGraveyard,
				TargetFlag.SpellInHand
			);

		public static TargetFlagSet LaneEnchantmentInAnyZone =
			new TargetFlagSet
			(
				TargetFlag.LaneEnchantment,
				TargetFlag.LaneEnchantmentInLibrary,
				TargetFlag.LaneEnchantmentInGraveyard,
				TargetFlag.LaneEnchantmentInHand
			);

		public static TargetFlagSet PlayerModifierInAnyZone =
			new TargetFlagSet
			(
				TargetFlag.PlayerModifier,
				TargetFlag.PlayerModifierInLibrary,
				TargetFlag.PlayerModifierInGraveyard,
				TargetFlag.PlayerModifierInHand
			);

		// These are for convenience. The other flags evaluate to this under normal circumstances.
		public static TargetFlagSet Owner = new TargetFlagSet(TargetFlag.Owner);
		public static TargetFlagSet Ally = new TargetFlagSet(TargetFlag.Ally);
		public static TargetFlagSet Opponent = new TargetFlagSet(TargetFlag.Opponent);
		public static TargetFlagSet OpponentAlly = new TargetFlagSet(TargetFlag.OpponentAlly);

		/// <summary>
		/// Friendly and Enemy split the four relation flags in two; AnyRelation below holds all
		/// four.
		/// </summary>
		public static TargetFlagSet Friendly = new TargetFlagSet(TargetFlag.Owner, TargetFlag.Ally);
		public static TargetFlagSet Enemy = new TargetFlagSet(TargetFlag.Opponent, TargetFlag.OpponentAlly);

		public static TargetFlagSet AnyRelation = new TargetFlagSet(TargetFlag.Owner, TargetFlag.Ally, TargetFlag.Opponent, TargetFlag.OpponentAlly);
		/// <summary>
		/// This adds the single Player flag to all four relations.
		/// </summary>
		public static TargetFlagSet AnyPlayer = AnyRelation | TargetFlag.Player;


		public static TargetFlagSet Being = new TargetFlagSet(TargetFlag.Player, TargetFlag.Creature);
		public static TargetFlagSet Entity = new TargetFlagSet(TargetFlag.Player, TargetFlag.Card, TargetFlag.Creature, TargetFlag.LaneEnchantment, TargetFlag.PlayerModifier, TargetFlag.Brand, TargetFlag.Path, TargetFlag.Power);
		/// <summary>
		/// This is all four relations plus Player and Creature.
		/// </summary>
		public static TargetFlagSet AnyBeing = AnyRelation | Being;

		/// <summary>
		/// The Range and MinRange fields, like PlayerCard, have no initializer, so they hold the
		/// empty default set until assigned.
		/// </summary>
		public static TargetFlagSet RangeUnlimited;
		public static TargetFlagSet Range0;
		public static TargetFlagSet Range1;
		public static TargetFlagSet Range2;
		public static TargetFlagSet Range3;
		public static TargetFlagSet Range4;
		public static TargetFlagSet Range5;
		public static TargetFlagSet Range6;
		public static TargetFlagSet MinRange1;
		public static TargetFlagSet MinRange2;
		public static TargetFlagSet MinRange3;
		public static TargetFlagSet MinRange4;
		public static TargetFlagSet MinRange5;
		public static TargetFlagSet MinRange6;

		/// <summary>
		/// These flags name targets that are resolved from context (the activator, the target's
		/// controller or lane, occupants and so on) rather than picked directly.
		/// </summary>
		public static TargetFlagSet RedirectFlags = new TargetFlagSet(TargetFlag.InheritTarget, TargetFlag.EffectController, TargetFlag.OpposingPlayer, TargetFlag.Activator, TargetFlag.AbilitySource, TargetFlag.TargetController, TargetFlag.TargetOpposingController, TargetFlag.ActivatorLane, TargetFlag.TargetLane, TargetFlag.OccupyingCreature, TargetFlag.OccupyingLaneEnchantment );

		public static TargetFlagSet Activator = new TargetFlagSet( TargetFlag.Activator );
		public static TargetFlagSet PlayerCard;
		/// <summary>
		/// Built from BitSet64.All, so every bit is set, including bits that no TargetFlag names.
		/// </summary>
		public static TargetFlagSet Any = new TargetFlagSet( BitSet64.All );
		/// <summary>
		/// This is the complement of the Deprecated flag: every bit set except Deprecated.
		/// </summary>
		public static TargetFlagSet NonDeprecated = ~new TargetFlagSet( TargetFlag.Deprecated );
	}
}
