/*
 * Removes one ability from a creature, player or lane enchantment. The ability is the current
 * effect's secondary ability, or the database's AttackHealthModifier when there is none.
 * GameSimulator.RemoveAbility does the removal in a new context built around the target.
 */
using BrisaTec.Util;
using UnityEngine;


namespace BrisaTec.Ccg {
    public class RemoveAbilityEffect : CardEffect {
        /// <summary>
        /// When true, the actor's Iid is passed to RemoveAbility as the source id; when false, or
        /// when there is no actor, IID.Invalid is passed.
        /// </summary>
        private readonly bool useSourceIid;
        public override TargetFlagSet ValidTargetFlags {
            get {
                return TargetFlagPreset.AnyRelation | new TargetFlagSet( new TargetFlag[] {
                    TargetFlag.Creature,
                    TargetFlag.Player,
                    TargetFlag.LaneEnchantment
                } );
            }
        }


        public RemoveAbilityEffect( bool useSourceIid ) {
            this.useSourceIid = useSourceIid;
        }
        public override string ToString() {
            return "RemoveAbilityEffect";
        }

        public override ActivationResult Activate( ref SActivationContext context, SCardAbility ability, int effectIndex ) {
            CardAbilityData secondaryAbility = GetSecondaryAbility( ability.Data, effectIndex );
            if( secondaryAbility == null ) {
                return new ActivationResult( ActivationResultType.Error, "simulate RemoveAbilityEffect: invalid ability" );
            }

            ISEntity sactor = context.sactor;
            var sourceIid = sactor != null && useSourceIid ? sactor.Iid : IID.Invalid;

            ISEntity target = context.STarget;
            if( !XDebug.Verify( target != null ) ) {
                return new ActivationResult( ActivationResultType.Error, "simulate RemoveAbilityEffect: null target" );
            }

            // A destroyed creature target ends the effect with a Destroyed result and no change.
            // The log line is written only in presentation games.
            SCreature owner = target as SCreature;
            if( owner != null && owner.Destroyed ) {
                if( context.sgame.IsPresentation ) {
                    XDebug.Log( $"Skip ability activation for destroyed creature. creature={owner.Name};  iid={owner.Iid}  ability={ability.Data.name};" );
                }
                return new ActivationResult( ActivationResultType.Destroyed, null );
            }

            SActivationContext context2 = new SActivationContext( context.sgame, target, null );
            // A non-null string from RemoveAbility is an error message and becomes an Error
            // result.
            string text = GameSimulator.RemoveAbility( ref context2, secondaryAbility, sourceIid, false );
            if( text != null ) {
                return new ActivationResult( ActivationResultType.Error, text );
            }
            return new ActivationResult( ActivationResultType.Success, null );
        }


        /// <summary>
        /// The effects list is indexed directly, so effectIndex must be a valid index into the
        /// ability's effects.
        /// </summary>
        private CardAbilityData GetSecondaryAbility( CardAbilityData abilityData, int effectIndex ) {
            CardAbilityData.EffectData cardEffectData = abilityData.effects[effectIndex];
            return cardEffectData.SecondaryAbility ?? CardAbilityDatabase.Instance.AttackHealthModifier;
        }
    }
}
