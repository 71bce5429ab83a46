/*
 * A phase state in which the acting player must pick targets for a triggered ability. It records
 * the actor's iid, card GUID and burn state plus its own copy of the ability, so the actor can be
 * rebuilt as an unregistered card if it has left play. The game reference is not serialized, so
 * Activate, HardClose, Clone and deserialization each set it again. HardClose supplies a default
 * action when the player doesn't act. Checksum and Print hash the same fields in the same order
 * and must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A triggered ability that needs its targets chosen: the acting player picks them
	/// (ActivateTriggeredAbility action). The state keeps enough of the actor (iid, card, burn
	/// state and the ability) to stand in for it if it has left play meanwhile.
	/// </summary>
	[Serializable]
	public class ActivateTargetedAbilityPhaseState : BasePhaseState
	{
		public IID actorIID;
		public GUID cardGuid;
		public BurnState burnState;
		public SCardAbility ability;
		public SValueStore ValueStore;

		/// <summary>
		/// Not serialized or checksummed; each entry point sets it again before it is used.
		/// </summary>
		[NonSerialized]
		[OmitFromChecksum]
		SGame sgame;

		public ActivateTargetedAbilityPhaseState()
		{
		}

		public ActivateTargetedAbilityPhaseState(IID iid, SGame sgame, SPlayer actingPlayer, ISEntity sactor, SCardAbility ability)
			: base(iid, GamePhaseT.ActivateTargetedAbility, actingPlayer)
		{
			this.sgame = sgame;
			// If sactor is null the verification fails and the actor fields keep their defaults.
			if (XDebug.Verify(sactor != null))
			{
				actorIID = sactor.Iid;
				cardGuid = sactor.CardGuid;
				// An actor without a card counts as Available.
				burnState = sactor.HasCard && sactor.SCard != null ? sactor.SCard.BurnState : BurnState.Available;
			}
			// The state keeps its own copy of the ability rather than the caller's instance.
			this.ability = ability?.Clone(true);
			ValueStore = new SValueStore();
		}

		public override string Activate(SGame sgame)
		{
			this.sgame = sgame;
			return TriggeredTargetedAbilityEffect.ActivatePhaseState(sgame);
		}

		/// <summary>
		/// A card standing in for an actor that is gone: same iid, card and burn state, owned by
		/// the acting player and holding the ability. It is not registered in the game.
		/// </summary>
		public ISEntity BuildUntypedSource()
		{
			if (!XDebug.Verify(sgame != null && cardGuid != GUID.Invalid, "BuildUntypedSource: no game or card"))
				return null;
			var scard = new SCard(sgame, IID.Invalid, cardGuid, actingPlayerIndex, TargetZone.Invalid, CardFlags.None, false, false);
			scard.iid = actorIID;
			scard.BurnState = burnState;
			// The ability is added only when the card data has none with the same GUID, so it is
			// never doubled.
			if (ability != null && scard.Abilities.GetFirstAbilityWithGuid(scard.CardData, ability.Data.guid) < 0)
			{
				var context = new AddOrRemoveAbilityContext();
				scard.AddAbility(ability.Clone(true), ref context);
			}
			return scard;
		}

		/// <summary>
		/// The default is to decline when the ability allows it, else the first legal target.
		/// </summary>
		public override string HardClose(SGame sgame, bool isLocalUIAction)
		{
			this.sgame = sgame;
			var splayer = sgame.GetPlayer(actingPlayerIndex);
			// A pending state, a missing player or a missing ability cancels the phase with no
			// action.
			if (Pending || splayer == null || ability == null)
			{
				Cancel(sgame);
				return null;
			}
			ISEntity actor = sgame.GetEntity(actorIID) ?? BuildUntypedSource();
			if (actor == null)
			{
				Cancel(sgame);
				return null;
			}
			int abilityIndex = actor.Abilities.GetFirstAbilityWithGuid(actor.CardData, ability.Data.guid);
			if (abilityIndex < 0)
			{
				Cancel(sgame);
				return null;
			}

			ActionTarget target = ActionTarget.None;
			// When declining is allowed, the target stays None, which declines. Otherwise the
			// first target the game yields is used, and with no legal target the phase is
			// cancelled.
			if (!ability.Data.CanDeclineActivation)
			{
				ISEntity first = null;
				var targets = sgame.GetTargets(splayer, actor, ability, abilityIndex, ValueStore);
				if (targets != null)
				{
					foreach (var t in targets)
					{
						first = t;
						break;
					}
				}
				if (first == null)
				{
					Cancel(sgame);
					return null;
				}
				target = first.BuildActionTarget();
			}
			var action = GameAction.BuildActivateTriggeredAbility(actor.BuildActionTarget(), target, abilityIndex);
			return applyDefaultAction(sgame, actingPlayerIndex, action, isLocalUIAction);
		}

		public override PhaseState Clone(SGame sgame)
		{
			// copyTo fills the base fields. The ability and value store are cloned so that the
			// copy can change independently.
			var clone = new ActivateTargetedAbilityPhaseState();
			copyTo(clone);
			clone.sgame = sgame;
			clone.actorIID = actorIID;
			clone.cardGuid = cardGuid;
			clone.burnState = burnState;
			clone.ability = ability?.Clone(true);
			clone.ValueStore = ValueStore.Clone();
			return clone;
		}

		public override void Present(SGame sgame, Presentation presentation, bool isReload = false)
		{
			TriggeredTargetedAbilityEffect.PresentTriggeredTargeting(sgame, presentation, this, isReload);
		}

		public override uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Checksum(cur, checksumFlags);
			// With IgnoreIid the actor's iid is left out, so states that differ only in iid hash
			// the same.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				next = CRC32.Add(actorIID, next);
			next = CRC32.Add(cardGuid, next);
			next = CRC32.Add((uint)burnState, next);
			if (ability != null)
				next = ability.Checksum(next, checksumFlags);
			next = ValueStore.Checksum(next, checksumFlags);
			return next;
		}

		public override uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint next = base.Print(strb, cur, checksumFlags);
			// Mirrors Checksum step by step, so the running values printed match what Checksum
			// returns. A field added to one must be added to the other in the same place.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat("    actorIID:{0} [{1:x}]", actorIID, next = CRC32.Add(actorIID, next));
			strb.AppendFormat(" cardGuid:{0} [{1:x}]", cardGuid, next = CRC32.Add(cardGuid, next));
			strb.AppendFormat(" burnState:{0} [{1:x}]\n", burnState, next = CRC32.Add((uint)burnState, next));
			if (ability != null)
			{
				strb.Append("    ability: ");
				next = ability.Print(strb, next, checksumFlags);
				strb.Append('\n');
			}
			strb.Append("    ValueStore: ");
			next = ValueStore.Print(strb, next, checksumFlags);
			strb.Append('\n');
			return next;
		}

		public override bool OnAfterJsonDeserialize1Self(SGame sgame)
		{
			this.sgame = sgame;
			if (!base.OnAfterJsonDeserialize1Self(sgame))
				return false;
			// A missing ability makes the first deserialization pass fail.
			return XDebug.Verify(ability != null, "{0}: missing ability", this) && ability.OnAfterJsonDeserialize1Self();
		}

		public override bool OnAfterJsonDeserialize2Post(SGame sgame)
		{
			// Null passes here because the first pass has already rejected it.
			return ability == null || ability.OnAfterJsonDeserialize2Post();
		}
	}
}
