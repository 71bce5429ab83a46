/*
 * Represents a relic card in play as its own registered entity, forwarding identity and ability
 * queries to the wrapped card, whose owner acts for it. It decides whether its activated abilities
 * can be paid and pays them, spending a banked free activation ahead of the owner's payment.
 * Ability edits go through the card's SAbilities and only schedule the rules follow-up, with no
 * presentation step. Clone, checksum and the two-pass JSON restore keep the same IID and the card
 * link.
 */
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// A player's path or power relic in play. It wraps the relic card, whose abilities it uses;
	/// powers are activated for clear mana unless a free activation is banked.
	/// </summary>
	[System.Serializable]
	public class SRelic : SEntity, ISEntity
	{
		/// <summary>
		/// Excluded from serialization and from the checksum; set by the constructor, Clone and
		/// OnAfterJsonDeserialize1Self.
		/// </summary>
		[OmitFromChecksum]
		[System.NonSerialized]
		private SGame sgame;
		public IID iid;
		public SCard scard;
		[OmitIfDefault]
		public int freeActivations;         // activations that cost no mana, used first

		private SRelic() { } // used only by Clone() and serialization

		/// <summary>
		/// Takes a fresh IID and registers with the game; the card becomes a child of the relic.
		/// </summary>
		public SRelic(SGame sgame, SCard scard)
		{
			this.sgame = sgame;
			this.iid = sgame.GenerateIID();
			this.scard = scard;
			if (scard != null)
			{
				scard.ParentEntityIid = iid;
				scard.Zone = TargetZone.InPlay;
			}
			// Registered after the card is linked, so a lookup by IID finds a complete relic.
			sgame.AddEntity(iid, this);
		}

		public override ISEntity ISEntity => this;

		public IID Iid => iid;
		public string Desc => string.Format("SRelic [{0} (IID:{1})]", Name, Iid);
		public string Name => scard != null ? scard.Name : "(null)";
		public string LocalizedName => scard != null && scard.CardData != null ? Localization.Get(scard.CardData.name) : "";
		public SGame SGame => sgame;

		/// <summary>
		/// A relic has no controller of its own: the card owner acts for it, and it gives -1
		/// without a card.
		/// </summary>
		public int GetPlayerIdx(SGame sgame) => scard != null ? scard.owner : -1;
		public int GetTeamIndex(SGame sgame) => sgame.GetTeamIndex(GetPlayerIdx(sgame));

		public bool HasCard => scard != null;
		public SCard SCard => scard;
		public GUID CardGuid => scard != null ? scard.Guid : GUID.Invalid;
		public CardData CardData => scard != null ? scard.CardData : null;
		public TargetZone Zone => TargetZone.InPlay;
		public ref SAbilities Abilities => ref scard.Abilities;
		public int Lane => -1;

		public ActionTarget.Type ActionTargetType
		{
			// Path cards target as Path; every other card, and a missing one, as Power.
			get { return CardData != null && CardData.type == CardType.Path ? ActionTarget.Type.Path : ActionTarget.Type.Power; }
		}

		public ActionTarget BuildActionTarget() => ActionTarget.BuildRelic(this);

		public bool HasEffectFlag(CardEffectFlagSet flags) => ISEntityExtensions.HasEffectFlag(this, flags);

		public bool ImplementsValuesStore => scard != null;
		public SValueStore ValueStoreImmutable => scard == null ? new SValueStore() : scard.ValueStore;
		/// <summary>
		/// Without a card, each call returns a new empty store, so writes are not kept.
		/// </summary>
		public SValueStore ValueStoreMutable => scard == null ? new SValueStore() : scard.ValueStoreMutable;

		public int FreeActivations => freeActivations;

		#region Abilities
		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if (!HasCard || !scard.Abilities.AddAbility(CardData, ability, ref context))
				return false;
			OnAddOrRemoveAbilities(ref context);
			return true;
		}

		public bool AddAbility(ref SActivationContext context, SCardAbility ability)
		{
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			return AddAbility(ability, ref acontext);
		}

		public bool RemoveAbility(ref SActivationContext activationContext, CardAbilityData abilityData, IID sourceIid, bool disable = false)
		{
			if (!HasCard)
				return false;
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (!scard.Abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context, disable))
				return false;
			OnAddOrRemoveAbilities(ref context);
			return true;
		}

		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
			// Only schedules the rules follow-up; nothing is sent to the board from here.
			SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
		}

		public IEnumerable<SCardAbility> GetAbilitiesTriggeredOnTargets(SActivationContext context)
		{
			if (!HasCard)
				yield break;
			foreach (var ability in Abilities.GetAbilities(CardData))
				if (ability.IsTriggeredOnTarget(context))
					yield return ability;
		}

		public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger)
		{
			// Stops at the first ability that fires on this target; a null target or a missing
			// card gives false.
			if (!HasCard || target == null)
				return false;
			var context = new SActivationContext(sgame, this, trigger, target);
			foreach (var ability in Abilities.GetAbilities(CardData))
				if (ability.IsTriggeredOnTarget(context))
					return true;
			return false;
		}
		#endregion

		#region Activation
		/// <summary>
		/// Clear mana the relic's activated abilities cost together; activationCount is how many
		/// activated abilities it has (0 means it cannot be activated at all).
		/// </summary>
		public int CastingCostClear(SGame sgame, out int activationCount)
		{
			// Set before the card check, so the out value is always assigned.
			activationCount = 0;
			int cost = 0;
			if (!HasCard)
				return 0;
			foreach (var ability in Abilities.GetAbilities(CardData))
			{
				if (!ability.IsAlive || !ability.IsTriggered(Trigger.Activate))
					continue;
				++activationCount;
				cost += ability.GetManaCost(ManaType.Clear);
			}
			// The card's cached casting-cost change is added only when something can be activated,
			// and then the total is floored at 0. Example: abilities costing 2 and 1 with a cached
			// -4 give -1, returned as 0. With no activated abilities, the result is 0.
			if (activationCount > 0)
				cost += scard.GetCachedValue(CardEffect.EffectCache.ManaCastingCostClear);
			return cost < 0 ? 0 : cost;
		}

		public bool CanActivateAbility(SGame sgame, SCardAbility ability)
		{
			if (!HasCard || ability == null)
				return false;
			if (!ability.IsAlive || !ability.IsTriggered(Trigger.Activate))
				return false;
			if (ability.OncePerTurn && ability.usedOnTurn == sgame.Turn)
				return false;
			// A banked free activation skips the owner's payment check, but the alive, trigger and
			// once-per-turn checks above still apply.
			if (freeActivations > 0)
				return true;
			var player = sgame.GetPlayer(GetPlayerIdx(sgame));
			return player != null && player.CanPayAbilityCost(this, ability);
		}

		public bool CanActivateAnyAbilities(SGame sgame)
		{
			if (!HasCard)
				return false;
			foreach (var ability in Abilities.GetAbilities(CardData))
				if (CanActivateAbility(sgame, ability))
					return true;
			return false;
		}

		/// <summary>
		/// A banked free activation is used up first; otherwise the owner pays the ability cost.
		/// </summary>
		public bool PayAbilityCost(ref SActivationContext context, SCardAbility ability, Presentation presentation)
		{
			// Spends one free activation per payment, with no mana paid; when none are left, the
			// owner pays. CanActivateAbility is not run again here.
			var sgame = context.sgame;
			if (freeActivations > 0)
			{
				--freeActivations;
				return true;
			}
			var player = sgame.GetPlayer(GetPlayerIdx(sgame));
			if (!XDebug.Verify(player != null))
				return false;
			return player.PayAbilityCost(sgame, this, ability, ref context);
		}
		#endregion

		#region Clone / Checksum / Json
		public SRelic Clone(SGame sgame)
		{
			// The card is always cloned fresh for the new game.
			var cscard = scard != null ? scard.Clone(sgame) : null;
			// Fails only when a card existed and its clone came back null.
			if (!XDebug.Verify(scard == null || cscard != null))
				return null;
			var clone = new SRelic();
			clone.sgame = sgame;
			clone.iid = iid;
			clone.scard = cscard;
			clone.freeActivations = freeActivations;
			// Registered under the same IID whenever a game is given.
			if (sgame != null)
				sgame.AddEntityClone(iid, clone);
			return clone;
		}

		public uint Checksum(uint crc, ChecksumFlags checksumFlags)
		{
			// Fields are added in the same order as in Print, so both produce the same CRC.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				crc = CRC32.Add((uint)Iid, crc);
			if (scard != null)
				crc = scard.Checksum(crc, checksumFlags);
			crc = CRC32.Add(freeActivations, crc);
			return crc;
		}

		public uint Print(StringBuilder strb, uint crc, ChecksumFlags checksumFlags)
		{
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, crc = CRC32.Add((uint)Iid, crc));
			if (scard != null)
				crc = scard.Print(strb, crc, checksumFlags);
			strb.AppendFormat("freeActivations: {0} [{1:x}]\n", freeActivations, crc = CRC32.Add(freeActivations, crc));
			return crc;
		}

		/// <summary>
		/// First restore pass: sets the card's zone and parent and registers the relic, failing on
		/// a null card or an IID already in the table. OnAfterJsonDeserialize2Post then finishes
		/// the card and assumes it is not null.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, SPlayer splayer)
		{
			if (!XDebug.Verify(scard != null, "Relic deserialization null scard"))
				return false;
			scard.Zone = TargetZone.InPlay;
			if (!scard.OnAfterJsonDeserialize1Self(sgame, this, sgame.AllPlayersRevealedFlags, sgame.AllPlayersRevealedFlags))
				return false;
			scard.ParentEntityIid = iid;
			if (!XDebug.Verify(sgame.GetEntity<SEntity>(iid) == null, "Relic deserialization Iid duplication"))
				return false;
			this.sgame = sgame;
			sgame.RestoreEntity(iid, this);
			return true;
		}

		public bool OnAfterJsonDeserialize2Post(SGame sgame, SPlayer splayer)
		{
			return scard.OnAfterJsonDeserialize2Post(sgame, this);
		}
		#endregion

		public override string ToString()
		{
			return string.Format("SRelic({0}[{1}])@{2}", Name, CardGuid, Iid);
		}
	}
}
