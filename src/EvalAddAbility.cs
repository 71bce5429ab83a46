/*
 * Grants an ability to an entity. It evaluates an entity expression and, when the result has a
 * card or is a player action target, builds an ability from the ability database and attaches it.
 * It returns 1 when an ability was added and 0 otherwise. The static SetupGrantedAbility helper is
 * also called by EvalAddInitCardAbility. It looks up the ability data by GUID and evaluates up to
 * four value expressions into fixed slots. It then constructs the SCardAbility with the game's
 * current reveal flags.
 */
using BrisaTec;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	[Preserve]
	[System.Serializable]
	internal class EvalAddAbility : IEval<long>
	{
		public TriggerSet TriggerFlags { get { return new TriggerSet(Trigger.PropertyChanged); } }
		public TargetFlagSet TargetFlags { get { return Entity.TargetFlags; } }
		public object EvaluateUntyped(ref SActivationContext context) { return Evaluate(ref context); }

		[SerializeToJson]
		protected readonly IEval<ISEntity> Entity;
		[SerializeToJson]
		protected readonly GUID AbilityGuid;
		[SerializeToJson]
		protected readonly System.Collections.Generic.List<IEval<long>> Values;

		/// <summary>
		/// Leaves every field at its default, so Entity is null here; Evaluate's null check turns
		/// that case into a warning and a 0 result.
		/// </summary>
		private EvalAddAbility() { }

		public EvalAddAbility(IEval<ISEntity> entity, GUID abilityGuid, System.Collections.Generic.List<IEval<long>> values)
		{
			Entity = entity;
			AbilityGuid = abilityGuid;
			Values = values;
		}

		public long Evaluate(ref SActivationContext context)
		{
			if (Entity == null)
			{
				XDebug.LogWarning("EvalAddAbility() invalid terms");
				return 0;
			}

			ISEntity ent = Entity.Evaluate(ref context);
			// Entities with no card that are not player targets, and a null result, skip the grant
			// and fall through to 0.
			if (ent != null && (ent.HasCard || ent.ActionTargetType == ActionTarget.Type.Player))
			{				
				// Flags.None gives an ability without PersistOutOfPlay, unlike the out-of-play
				// variant.
				SCardAbility recipientAbility = SetupGrantedAbility(ref context, ent, AbilityGuid, Values, SCardAbility.Flags.None);				
				if (recipientAbility != null)
				{
					ent.AddAbility(ref context, recipientAbility);
					return 1;
				}
			}
			return 0;
		}

		public static SCardAbility SetupGrantedAbility(ref SActivationContext context, ISEntity starget, GUID abilityGuid, System.Collections.Generic.List<IEval<long>> abilityValues, SCardAbility.Flags flags)
		{
			var abilityData = BrisaTec.Util.MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(abilityGuid);
			if (!XDebug.Verify(abilityData != null))
				return null;

			// Always four slots; slots with no supplied expression keep their default contents.
			var values = new AbilityValue[4];
			if (abilityValues != null)
			{
				// Expressions past the fourth are never evaluated, e.g. a list of six fills slots
				// 0 to 3 only.
				for (int i = 0; i < abilityValues.Count && i < 4; i++)
				{
					long val = abilityValues[i].Evaluate(ref context);
					// Each value is evaluated once, now, and frozen as a constant plus its decimal
					// text, e.g. 3 becomes EvalConstant 3 and "3".
					values[i].EvalLong = new EvalConstant<long>(val);
					values[i].String = val.ToString();
				}
			}

			uint revealFlags = context.sgame.AllPlayersRevealedFlags;
			var recipientAbility = new SCardAbility(
				abilityData,
				GUID.Invalid,
				null,
				flags,
				values,
				IID.Invalid,
				IID.Invalid,
				revealFlags);
			return recipientAbility;
		}
	}
}
