/*
 * Grants an ability to the card behind an entity so that it stays with the card outside play. It
 * adds the ability to the card's persist-out-of-play list rather than to the entity. Before
 * building anything it requires the card and the ability data to exist. For abilities flagged
 * Nonstacking, it also requires that the card carries no ability with the same GUID. Construction
 * goes through EvalAddAbility.SetupGrantedAbility with the PersistOutOfPlay flag. The method
 * returns 1 only when the ability was added.
 */
using BrisaTec;
using System.Xml.Serialization;
using UnityEngine.Scripting;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Same as AddAbility but adds ability to SCard AbilitiesOutOfPlay instead of just SEntity or ActionTarget.
	/// </summary>
	[Preserve]
	[System.Serializable]
	internal class EvalAddInitCardAbility : IEval<long>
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

		private EvalAddInitCardAbility() { }

		public EvalAddInitCardAbility(IEval<ISEntity> entity, GUID abilityGuid, System.Collections.Generic.List<IEval<long>> values)
		{
			Entity = entity;
			AbilityGuid = abilityGuid;
			Values = values;
		}

		public long Evaluate(ref SActivationContext context)
		{
			if (Entity == null)
			{
				XDebug.LogWarning("EvalAddInitCardAbility() invalid terms");
				return 0;
			}

			ISEntity ent = Entity.Evaluate(ref context);
			if (ent != null && (ent.HasCard || ent.ActionTargetType == ActionTarget.Type.Player))
			{
				var card = ent.SCard;
				// A player target can pass the filter above, so SCard may be null here; Verify
				// reports it and the grant is refused.
				if (!XDebug.Verify(card != null))
					return 0;

				// The data is read here, ahead of SetupGrantedAbility's own lookup, because the
				// Nonstacking flag must be known before anything is built.
				var abilityData = BrisaTec.Util.MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(AbilityGuid);
				if (!XDebug.Verify(abilityData != null))
					return 0;

				//Check if this ability is a non stacking ability
				if ((abilityData.abilityFlags & CardAbilityData.Flags.Nonstacking) != 0)
				{
					//If we already have ability we don't need to add it again.
					SCardAbility[] cardAbilities = card.Abilities.GetAbilities(card.CardData);
					if (!XDebug.Verify(cardAbilities != null))
						return 0;

					// Duplicates are matched by GUID alone, so an existing copy with different
					// values still blocks the grant.
					foreach (var tempcardability in cardAbilities)
					{
						if (tempcardability.Data.guid==AbilityGuid)
						{
							return 0;
						}
					}
				}

				// PersistOutOfPlay marks the ability so it is kept while the card is out of play.
				SCardAbility recipientAbility = EvalAddAbility.SetupGrantedAbility(ref context, ent, AbilityGuid, Values, SCardAbility.Flags.PersistOutOfPlay);
				if (recipientAbility != null)
				{
					// AddPersistOutOfPlayAbilities takes an array, so the single ability is
					// wrapped in a one-element array.
					card.AddPersistOutOfPlayAbilities(new SCardAbility[] { recipientAbility });
					return 1;
				}
			}
			return 0;
		}
	}
}
