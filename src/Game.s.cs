/*
 * A queued trigger node snapshots a card ability (data, card guid, flags, source, values and
 * revealed stealth) when it is built, and replays it later through Activate. Activate may first
 * confirm that the acting creature still has a card and a live instance of the same ability data.
 * It then rebuilds an SCardAbility from the snapshot, stores it on the context and activates it.
 * Any non-null string from a step is returned at once, and null means the node ran through.
 */
using BrisaTec;
using System;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

using UnityEngine;
using Debug = UnityEngine.Debug;

namespace BrisaTec.Ccg
{
	public class TriggerQueueNodeActivateAbility : TriggerQueueNode
    {
        public SCardAbility.Flags Flags { get; private set; }
        public CardAbilityData Data { get; private set; }


		public BrisaTec.GUID CardGuid { get; private set; }
		public AbilityValue[] Values { get; private set; }

		public IID Source { get; private set; }

		public uint RevealedStealth{ get; private set; }


		public TriggerQueueNodeActivateAbility(SActivationContext context, SCardAbility ability) : base(Type.ActivateAbility, context)
		{
			this.context = context;
			this.Data = ability.Data;
			this.CardGuid = ability.CardGuid;
			this.Flags = ability.AbilityFlags;
			this.Source = ability.Source;
			// The array is copied, so replacing elements in the ability's own array later does not
			// change what this node replays.
			this.Values = ability.Values != null ? (AbilityValue[])ability.Values.Clone() : null;
			this.RevealedStealth = ability.revealedStealth;
		}


		public override string ToString()
		{
			var sb = new StringBuilder();

			// Values are joined with ", " and the string ends with ')'. For example, two values a
			// and b end the string as "values=a, b)", and a null array ends it as "values=null)".
			sb.AppendFormat($"SScheduledTriggerAbility(Ability={this.Data}; source={this.Source}; flags={this.Flags}; revealedStealth={this.RevealedStealth} values=");

			if (this.Values != null)
			{
				bool firstValue = true;
				foreach (var value in this.Values)
				{
					if (!firstValue) sb.Append(", ");
					sb.Append(value.ToString());
					firstValue = false;
				}
			}
			else
				sb.Append("null");
			sb.Append(')');

			return sb.ToString();
		}


		public string Activate()
        {
            SCreature actor = null;
            // The actor is set only when sactor is non-null and targets a creature; otherwise the
            // presence check below is skipped entirely.
            if (XDebug.Verify(this.context.sactor != null) && this.context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                actor = this.context.sactor as SCreature;

            // The gate reads abilityFlags on the ability data, not this node's Flags.
            if (actor != null && (this.Data.abilityFlags & CardAbilityData.Flags.CheckAbilityPresentOnActivate) != 0)
            {
                if (!actor.HasCard)
                {
                    if (this.context.sgame.IsPresentation)
                        XDebug.Log($"Skip ability activation for creature with no card.  iid={actor.Iid}  ability={Data.name};");
                    return null;
                }

                var computed = actor.Abilities.GetAbilities(actor.CardData);
                // If GetAbilities returns null, no match is looked for and activation goes ahead.
                if (computed != null)
                {
                    bool found = false;
                    foreach (var a in computed)
                        if (a.Data == this.Data && a.IsAlive)
                        {
                            found = true;
                            break;
                        }

                    if (!found)
                    {
                        if (this.context.sgame.IsPresentation)
                            XDebug.Log($"Skip ability activation for creature no longer has ability.  creature={actor.Name};  iid={actor.Iid}  ability={Data.name};");
                        return null;
                    }
                }
            }

            SCardAbility ability = new SCardAbility(this.Data, this.CardGuid, null, this.Flags, this.Values, this.Source, IID.Invalid, this.RevealedStealth);
            // The context's Ability is assigned before Activate runs, so during activation it
            // holds this rebuilt ability.
            this.context.Ability = ability;

            SCardAbility.PostActivation postEffect;
            var result = ability.Activate(this.context, out postEffect);
            // A non-null result skips the post-activation handling.
            if (result != null)
                return result;

            // handle post effect
            if (postEffect != SCardAbility.PostActivation.None)
            {
                // Disable removes the ability with no-activate effects suppressed; any other
                // non-None result removes it normally.
                result = GameSimulator.RemoveAbility(ref this.context, this.Data, ability.Source, disable: postEffect == SCardAbility.PostActivation.Disable);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
