using BrisaTec;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// 1 when the actor (IsActor) or the target of the context matches Flags as seen from the
	/// player PlayerIndex: its relation to that player must be one of the set's relations and its
	/// kind (creature, player, card in hand ...) one of the set's kinds. A set naming no relation
	/// or no kind does not test that part.
	/// </summary>
	[Preserve]
	class EvalCanTarget : EvalBase<long>
	{
		[SerializeToJson] readonly int PlayerIndex;
		[SerializeToJson] readonly TargetFlagSet Flags;
		[SerializeToJson] readonly bool IsActor;

		static readonly TargetFlagSet KindFlags = new TargetFlagSet(
			TargetFlag.Card, TargetFlag.Creature, TargetFlag.Lane, TargetFlag.LaneEnchantment, TargetFlag.Player,
			TargetFlag.Library, TargetFlag.Graveyard, TargetFlag.PlayerModifier, TargetFlag.PlayerModifierSlot,
			TargetFlag.Brand, TargetFlag.Path, TargetFlag.Power,
			TargetFlag.CreatureInGraveyard, TargetFlag.LaneEnchantmentInGraveyard, TargetFlag.SpellInGraveyard, TargetFlag.PlayerModifierInGraveyard,
			TargetFlag.CreatureInLibrary, TargetFlag.LaneEnchantmentInLibrary, TargetFlag.SpellInLibrary, TargetFlag.PlayerModifierInLibrary,
			TargetFlag.CreatureInHand, TargetFlag.LaneEnchantmentInHand, TargetFlag.SpellInHand, TargetFlag.PlayerModifierInHand);

		EvalCanTarget() { }
		public EvalCanTarget(int playerIndex, TargetFlagSet flags, bool isActor)
		{
			PlayerIndex = playerIndex;
			Flags = flags;
			IsActor = isActor;
		}

		public override TargetFlagSet TargetFlags => Flags;

		public override long Evaluate(ref SActivationContext context)
		{
			var entity = IsActor ? context.sactor : context.STarget;
			if (entity == null || entity is NullSEntity || context.sgame == null)
				return 0;

			if (Flags.HasAnyFlags(TargetFlagPreset.AnyRelation))
			{
				if (!Flags.CanTargetRelation(context.sgame.GetRelation(PlayerIndex, entity)))
					return 0;
			}
			if (Flags.HasAnyFlags(KindFlags))
			{
				if (!Flags.CanTargetType(entity))
					return 0;
			}
			return 1;
		}
	}
}
