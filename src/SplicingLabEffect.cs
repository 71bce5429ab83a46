/*
 * Fills the mutation table that the GrantRandomMutationEffect base class draws from.
 * GenerateMutationTable registers 24 entries, each given a flag, the value -1, an ability name, a
 * number, no ability flags and that ability's values. Activate passes the work to
 * grantRandomMutation outside preview games.
 */
using UnityEngine;



namespace BrisaTec.Ccg {
    public class SplicingLabEffect : GrantRandomMutationEffect {
        /// <summary>
        /// ToString returns this constant as the effect's name.
        /// </summary>
        public const string Name = "SplicingLabEffect";

        public override string ToString() {
            return SplicingLabEffect.Name;
        }


        protected override void GenerateMutationTable() {
            // The first argument is false for the four AttackHealthModifier entries, Swift and the
            // transform entry. It is true, through !OneMutatePerCreature, for the other eighteen.
            // The second argument is -1 for every entry.
            const bool OneMutatePerCreature = false;
            const int NotCreatureSpecific = -1;

            // Each AttackHealthModifier entry passes two long values: (1, 1), (2, 0), (0, 2) and
            // (-1, -1).
            AddMutationToTable( OneMutatePerCreature, NotCreatureSpecific, "AttackHealthModifier", 24, SCardAbility.Flags.None, new[] { new AbilityValue( 1L ), new AbilityValue( 1L ) } );
            AddMutationToTable( OneMutatePerCreature, NotCreatureSpecific, "AttackHealthModifier", 16, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 2L ), new AbilityValue( 0L ) } );
            AddMutationToTable( OneMutatePerCreature, NotCreatureSpecific, "AttackHealthModifier", 16, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 0L ), new AbilityValue( 2L ) } );
            AddMutationToTable( OneMutatePerCreature, NotCreatureSpecific, "AttackHealthModifier", 18, SCardAbility.Flags.None, new[] { new AbilityValue( -1L ), new AbilityValue( -1L ) } );

            // Abilities that take no parameters get an empty value array rather than null.
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Invulnerable",  2, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Defender",      4, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Agile",          6, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Warded",         4, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            // DamageReduction, Frailty, Regenerate, Focused and Blast each pass the single value
            // 1, and Slayer passes 2.
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "DamageReduction",2, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 1L ) } );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Frailty",        4, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 1L ) } );

            // Swift is the only entry in this group registered with false as its first argument.
            AddMutationToTable( OneMutatePerCreature, NotCreatureSpecific, "Swift",           4, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "FirstStrike",    5, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "DoubleStrike",   2, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Overrun",        6, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "DeathTouch",     3, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Piercing",       4, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );


            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Regenerate",     6, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 1L ) } );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Focused",        4, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 1L ) } );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Slayer",         4, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 2L ) } );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "LifeLink",       4, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );

            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Teleport",       3, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Immobile",       2, SCardAbility.Flags.None, System.Array.Empty<AbilityValue>() );
            AddMutationToTable( !OneMutatePerCreature, NotCreatureSpecific, "Blast",          4, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( 1L ) } );

            // Transformations
            var transformTo = "Grundlefly";

            AddMutationToTable( OneMutatePerCreature, NotCreatureSpecific, "SplicingLabTransform",               1, SCardAbility.Flags.None, new AbilityValue[] { new AbilityValue( transformTo ) } );
        }


        /// <summary>
        /// In preview games Success is returned without calling grantRandomMutation, so nothing is
        /// granted.
        /// </summary>
        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            if( context.sgame.IsPreview ) {
                return new ActivationResult( ActivationResultType.Success, null );
            }

            // Null is passed as the last argument to the base class helper.
            return grantRandomMutation( ref context, ability, effectIndex, null );
        }
    }
}
