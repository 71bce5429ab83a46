/*
 * Holds the simulation state of one card instance: its identity, owner, zone, reveal masks, burn
 * state, flags, abilities and value store. A card gets its CardData and its place in an SGame in
 * one of three ways: the constructor looks the guid up in CardDatabase and registers it, Clone
 * copies it into another SGame, and the JSON deserialization hooks resolve CardData and restore
 * its registration. Most rule questions (effect flags, tags, costs, targeting) go to the abilities
 * value together with CardData. Every ability change ends in OnAddOrRemoveAbilities, which keeps
 * stealth reveal in step and queues a presentation refresh. Checksum and Print hash the same
 * fields in the same order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	[System.Serializable]
	public class SCard : SEntity, ISEntity
	{
		/// <summary>
		/// Back-reference to the owning game. It is not serialized, so the constructor, Clone and
		/// OnAfterJsonDeserialize1Self are the only places it is set.
		/// </summary>
		[global::System.NonSerialized]
		[OmitFromChecksum] // copy from clone and not modifyable anyway
		SGame sgame;

		public BrisaTec.IID iid;
		public int owner;
		/// <summary>
		/// Reveal state for the card face, read and updated only through the SPlayer
		/// Reveal/RevealMask/IsRevealed helpers, per player or per team mask.
		/// </summary>
		public uint revealed;
		/// <summary>
		/// Same kind of reveal value as revealed, but for the stealth state. The stealth reveal
		/// methods also pass each change on to the abilities.
		/// </summary>
		public uint revealedStealth;
		public BrisaTec.GUID cardguid;

		/// <summary>
		/// Not serialized, persisted or transmitted, so a deserialized card keeps whatever default
		/// the field gets until something assigns Zone.
		/// </summary>
		[global::System.NonSerialized]
		[DoNotPersist]
		[DoNotTransmit]
		public TargetZone zone;

		[OmitIfDefault]
		public BurnState BurnState;

		[OmitIfDefault]
		public CardFlags Flags;

		[OmitIfDefault]
		public SAbilities abilities;

		/// <summary>
		/// Set from the containing entity during deserialization and copied by Clone. It is not
		/// part of the checksum.
		/// </summary>
		[System.NonSerialized]
		[OmitFromChecksum] // not needed to be verified
		BrisaTec.IID parentEntityIid;

		public SValueStore ValueStore;
		static int fieldCount = Extensions.GetFieldCount(typeof(SCard));

		public override ISEntity ISEntity
		{
			get { return this; }
		}

		public BrisaTec.IID Iid
		{
			get { return iid; }
		}

		public SGame SGame
		{
			get { return sgame; }
		}

		public string Desc
		{
			get { return string.Format("SCard [{0} (IID:{1})]", Name, Iid); }
		}

		public int GetPlayerIdx(SGame sgame)
		{
			return owner;
		}

		public int GetTeamIndex(SGame sgame)
		{
			return sgame.GetTeamIndex(owner);
		}

		public bool HasCard
		{
			get { return true; }
		}

		SCard ISEntity.SCard
		{
			get { return this; }
		}

		public GUID CardGuid
		{
			get { return cardguid; }
		}

		public CardData CardData
		{
			get;
			private set;
		}

		public TargetZone Zone
		{
			get { return zone; }

			set { zone = value; }
		}

		public ref SAbilities Abilities
		{
			get { return ref abilities; }
		}

		public int Lane
		{
			get { return -1; }
		}

		public ActionTarget.Type ActionTargetType
		{
			get { return ActionTarget.Type.Card; }
		}

		public ActionTarget BuildActionTarget()
		{
			return ActionTarget.BuildCard(this);
		}

		public bool ImplementsValuesStore
		{
			get { return true; }
		}

		public SValueStore ValueStoreImmutable
		{
			get { return ValueStore; }
		}

		/// <summary>
		/// Calls Modify before handing the store out, so anyone who writes must use this getter.
		/// ValueStoreImmutable returns the same store without that call.
		/// </summary>
		public SValueStore ValueStoreMutable
		{
			get
			{
				ValueStore.Modify();
				return ValueStore;
			}
		}

		public BrisaTec.GUID BaseGuid
		{
			get { return MTSingleton<CardDatabase>.Instance.GetBaseCard(cardguid); }
		}

		public CardEffectFlagSet CardEffectFlags
		{
			get { return Abilities.GetEffectFlags(CardData); }
		}

		/// <summary>
		/// Requires every bit of flag to be set. If flag has two bits and only one is present, the
		/// result is false. HasAbilityFlag, by contrast, accepts any matching bit.
		/// </summary>
		public bool HasEffectFlag(CardEffectFlagSet flag)
		{
			return (CardEffectFlags & flag) == flag;
		}

		public bool IsPawn
		{
			get { return CardData != null && CardData.Pawn; }
		}

		public bool IsEphemeral
		{
			get { return IsPawn || HasEffectFlag(CardEffectFlag.Pawn); }
		}

		/// <summary>
		/// Determine if you can burn the card.
		/// </summary>
		public bool IsBurnable
		{
			// Three conditions must all hold: the card data allows burning, the card has not left
			// the Available burn state, and no effect has set CastingCostNoGems.
			get { return CardData.IsBurnable && BurnState == BurnState.Available && !HasEffectFlag(CardEffectFlag.CastingCostNoGems); }
		}

		public bool HasStealth
		{
			get { return HasEffectFlag(CardEffectFlag.Stealth); }
		}

		public bool IsTriggeredFromHand
		{
			get { return Abilities.GetAbilityFlags(CardData).HasFlag(SCardAbility.Flags.TriggersFromHand); }
		}

		public BrisaTec.IID ParentEntityIid
		{
			get { return parentEntityIid; }

			set { parentEntityIid = value; }
		}

		/// <summary>
		/// True as soon as any current ability's data carries the BanishAfterUse flag. The
		/// abilities are the ones GetAbilities returns for the current CardData.
		/// </summary>
		public bool BanishAfterUse
		{
			get
			{
				foreach (SCardAbility ability in GetAbilities())
				{
					if ((ability.Data.abilityFlags & CardAbilityData.Flags.BanishAfterUse) != 0)
						return true;
				}

				return false;
			}
		}

		#region Casting Cost

		/// <summary>
		/// The CastingCostNoMana effect flag forces 0. Otherwise the base ClearCost plus the cached
		/// modifier is clamped by Max(0). For example, 3 + (-1) gives 2, while 3 + (-5) gives 0,
		/// not -2.
		/// </summary>
		public int CastingCostClear
		{
			get
			{
				return Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoMana)
					? 0
					: (CardData.ClearCost + GetCachedValue(CardEffect.EffectCache.ManaCastingCostClear)).Max(0);
			}
		}

		/// <summary>
		/// A null cost array means the card is free in every mana type. The colored types report 0
		/// under CastingCostNoGems and the card data's cost otherwise. Clear goes through
		/// CastingCostClear. Any other type fails verification and returns 0.
		/// </summary>
		public int GetCastingCost(ManaType manaType)
		{
			if (CardData.cost == null)
				return 0;

			switch (manaType)
			{
				case ManaType.Blue:
				case ManaType.Green:
				case ManaType.Yellow:
				case ManaType.Red:
				case ManaType.Orange:
				case ManaType.Purple:
					return Abilities.GetEffectFlags(CardData).HasFlags(CardEffectFlag.CastingCostNoGems) ? 0 : CardData.GetCost(manaType);

				case ManaType.Clear:
					return CastingCostClear;
			}

			XDebug.Verify(false, "Unhandled mana type: {0}", manaType);
			return 0;
		}

		#endregion

		public bool HasAbilityFlag(SCardAbility.Flags flag)
		{
			return (abilities.GetAbilityFlags(CardData) & flag) != 0;
		}

		public bool HasAbilityTriggeredFromGraveyard
		{
			get { return (abilities.GetAbilityFlags(CardData) & SCardAbility.Flags.TriggersFromGraveyard) != 0; }
		}

		public BrisaTec.GUID Guid
		{
			get { return cardguid; }
		}

		public string Name
		{
			get
			{
				// CardData is never null after the constructors, but it can be the Invalid
				// sentinel. Both cases print as UnknownCard.
				if (CardData == null || CardData == BrisaTec.Ccg.CardData.Invalid)
					return "UnknownCard";

				return CardData.name;
			}
		}

		public int GetCachedValue(CardEffect.EffectCache cacheIndex)
		{
			return abilities.GetCachedValue(CardData, cacheIndex);
		}

		public HashSet<string> Tags
		{
			get { return abilities.GetTags(CardData); }
		}

		public HashSet<string> AllowClobberTags
		{
			get { return Abilities.GetAllowClobberTags(CardData); }
		}

		public HashSet<string> AllowClobberByTags
		{
			get { return Abilities.GetAllowClobberByTags(CardData); }
		}

		public bool IsCachedValueAffected(ref SActivationContext context)
		{
			return Abilities.IsCachedValueAffected(CardData, ref context);
		}

		public bool IsPersistWhileAffected(ref SActivationContext context)
		{
			return Abilities.IsPersistWhileAffected(CardData, ref context);
		}

		public bool IsConditionalAbilityAffected(ref SActivationContext context)
		{
			return Abilities.IsConditionalAbilityAffected(CardData, ref context);
		}

		/// <summary>
		/// Clone overwrites every field after this constructor. CardData starts as the Invalid
		/// sentinel so it is never null in between.
		/// </summary>
		private SCard()
		{
			// NOTE: private default constructor is strictly used for cloning
			CardData = BrisaTec.Ccg.CardData.Invalid;
		}

		public SCard(SGame sgame, BrisaTec.GUID cardguid, int owner, TargetZone zone, CardFlags flags = CardFlags.None, bool allowInvalidCardGUID = false, bool addToGame = true)
			: this(sgame, BrisaTec.IID.Invalid, cardguid, owner, zone, flags, allowInvalidCardGUID, addToGame)
		{ }

		/// <summary>
		/// When iid is Invalid and addToGame is true, a fresh iid comes from the game. When
		/// addToGame is false and no iid is given, the card stays out of the game's entity table.
		/// BurnState becomes Unburnable when the resolved data is not burnable. A missing or
		/// invalid guid leaves CardData as the Invalid sentinel.
		/// </summary>
		public SCard(SGame sgame, BrisaTec.IID iid, BrisaTec.GUID cardguid, int owner, TargetZone zone, CardFlags flags = CardFlags.None, bool allowInvalidCardGUID = false, bool addToGame = true)
		{
			this.sgame = sgame;
			this.owner = owner;

			XDebug.Verify(cardguid != BrisaTec.GUID.Invalid || allowInvalidCardGUID);
			if ((cardguid == BrisaTec.GUID.Invalid) && !allowInvalidCardGUID)
			{
				XDebug.Log("whoah!");
			}

			this.cardguid = cardguid;
			BurnState = BurnState.Available;
			Flags = flags;

			if ((iid == BrisaTec.IID.Invalid) && addToGame)
				iid = sgame.GenerateIID();

			this.iid = iid;
			if (cardguid != BrisaTec.GUID.Invalid)
			{
				CardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "SCard");
				if (XDebug.Verify(CardData != null, "Card Database GUID[{0}] not found", cardguid))
					BurnState = CardData.IsBurnable ? BurnState.Available : BurnState.Unburnable;
			}

			if (CardData == null)
			{
				CardData = BrisaTec.Ccg.CardData.Invalid;
			}

			// Registration happens before zone is assigned, so the entity is already findable by
			// iid when the constructor ends.
			if (iid != BrisaTec.IID.Invalid)
				sgame.AddEntity(this.iid, this);

			this.zone = zone;
		}

		/// <summary>
		/// Helper to quickly check if the card has a effect.
		/// </summary>
		public bool HasEffect(CardEffect.Type effectType)
		{
			// Only alive abilities count, and null entries in an ability's effect array are
			// skipped. The result is true on the first effect whose type matches.
			return abilities.GetAbilities(CardData).Any(ability =>
				{
					if (ability.IsAlive)
					{
						for (int a = 0; a < ability.Data.effects.Length; a++)
						{
							if (ability.Data.effects[a] != null && ability.Data.effects[a].effectType == effectType)
								return true;
						}
					}

					return false;
				}
			);
		}

		public bool HasTags(IEnumerable<string> tags)
		{
			return TagCollection.HasTags(Tags, tags);
		}

		/// <summary>
		/// Needs a valid iid. The target game must not already hold an entity with that iid, which
		/// stops the same card being cloned twice into one game. Passing a null game makes a
		/// detached clone that is never registered.
		/// </summary>
		public SCard Clone(SGame sgame)
		{
			bool validIid = iid.IsValid;
			XDebug.Verify(validIid, "Invalid card iid in SCard.Clone() for [{0}]; GameId={1};", CardData != null ? CardData.name : "?", sgame != null ? sgame.GameId : BrisaTec.DBID.Invalid);
			if (!validIid)
				return null;

			if (sgame != null)
			{
				bool clonedOnce = sgame.GetEntity(iid) == null;
				XDebug.Verify(clonedOnce);
				if (!clonedOnce)
				{
					XDebug.LogError(string.Format("Attempted to clone a card twice [{0}]; GameId={1};", this, sgame.GameId));
					return null;
				}
			}

			SCard clone = new SCard();
			clone.sgame = sgame;
			clone.iid = iid;
			clone.owner = owner;
			clone.revealed = revealed;
			clone.revealedStealth = revealedStealth;
			clone.cardguid = cardguid;
			clone.CardData = CardData;
			clone.zone = zone;
			clone.BurnState = BurnState;
			clone.Flags = Flags;
			// The clone is registered before its abilities and value store are copied, so anything
			// that looks up the iid during AddEntityClone sees a card whose scalar fields are
			// already set.
			if (sgame != null)
				sgame.AddEntityClone(iid, clone);

			// Abilities are copied with CoW and the value store with Clone, so later changes to
			// the clone go to its own copies of these values.
			clone.abilities = abilities.CoW();
			clone.parentEntityIid = parentEntityIid;
			clone.ValueStore = ValueStore.Clone();
			return clone;
		}

		public static bool IsValid(SCard card)
		{
			// A card made with allowInvalidCardGUID still has non-null CardData (the Invalid
			// sentinel), so the guid check is what rejects it here.
			return card != null && card.CardData != null && card.Guid != GUID.Invalid;
		}

		public static bool IsValid(SCreature creature)
		{
			return creature != null && IsValid(creature.scard);
		}

		public static bool IsValid(SLaneEnchantment enchantment)
		{
			return enchantment != null && IsValid(enchantment.scard);
		}

		public SCardAbility[] GetAbilities()
		{
			return Abilities.GetAbilities(CardData);
		}

		public void RevealCardFaceToPlayer(int playerIndex, bool reveal = true)
		{
			revealed = SPlayer.Reveal(revealed, playerIndex, reveal);
		}

		public void SetRevealCardFace(uint revealed)
		{
			this.revealed = revealed;
		}

		/// <summary>
		/// Adds or removes the whole team reveal mask of playerIndex in one step, instead of one
		/// player at a time.
		/// </summary>
		public void RevealCardFaceToTeam(SGame sgame, int playerIndex, bool reveal = true)
		{
			revealed = SPlayer.RevealMask(revealed, sgame.TeamRevealMask(playerIndex), reveal);
		}

		public void RevealCardFaceAll(SGame sgame)
		{
			revealed = sgame.AllPlayersRevealedFlags;
		}

		public bool IsCardFaceRevealed(int playerIndex)
		{
			return SPlayer.IsRevealed(revealed, playerIndex);
		}

		/// <summary>
		/// Unlike RevealCardFace*, the stealth setters also tell the abilities about the new reveal
		/// state, through an activation context whose source and target are this card.
		/// </summary>
		public void SetRevealedStealth(uint revealedStealth)
		{
			this.revealedStealth = revealedStealth;
			var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			abilities.SetRevealedStealth(CardData, ref acontext, revealedStealth);
		}

		public void RevealStealth(int playerIndex, bool reveal = true)
		{
			revealedStealth = SPlayer.Reveal(revealedStealth, playerIndex, reveal);

			var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			abilities.RevealStealthToPlayer(CardData, ref acontext, playerIndex, reveal);
		}

		public void RevealStealthToTeam(SGame sgame, int playerIndex, bool reveal = true)
		{
			revealedStealth = SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(playerIndex), reveal);
			var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			abilities.RevealStealthToTeam(CardData, ref acontext, playerIndex, reveal);
		}

		public void RevealStealthAll(SGame sgame)
		{
			revealedStealth = sgame.AllPlayersRevealedFlags;
			var context = new SActivationContext(sgame, this, TriggerSet.None, this, null);
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			abilities.RevealStealthAll(CardData, ref acontext);
		}

		public bool IsRevealedStealth(int playerIndex)
		{
			return SPlayer.IsRevealed(revealedStealth, playerIndex);
		}

		public void RevealAll(SGame sgame)
		{
			RevealCardFaceAll(sgame);
			RevealStealthAll(sgame);
		}

		/// <summary>
		/// The face is shown to the acting player's team. Stealth stays team-only when the card has
		/// stealth, and otherwise is revealed to every player.
		/// </summary>
		public void RevealCardFaceAndStealthToTeam(SGame sgame, int actingPlayerIndex)
		{
			RevealCardFaceToTeam(sgame, actingPlayerIndex);
			if (HasStealth)
				RevealStealthToTeam(sgame, actingPlayerIndex);
			else
				RevealStealthAll(sgame);
		}

		public void RevealCardFaceToAllAndStealthToTeam(SGame sgame)
		{
			RevealCardFaceAll(sgame);
			if (HasStealth)
				RevealStealthToTeam(sgame, owner);
			else
				RevealStealthAll(sgame);
		}

		/// <summary>
		/// Sets stealth reveal through SetRevealedStealth so the abilities are told the full new
		/// mask. A stealthy card adds its owner's team to the existing mask, and a non-stealthy one
		/// is revealed to all.
		/// </summary>
		public void InitializeAbilityRevealForCreatureSummon(SGame sgame)
		{
			RevealCardFaceAll(sgame);
			if (HasStealth)
				SetRevealedStealth(SPlayer.RevealMask(revealedStealth, sgame.TeamRevealMask(owner)));
			else
				SetRevealedStealth(sgame.AllPlayersRevealedFlags);
		}

		/// <summary>
		/// Order matters: Print must hash exactly the same values in the same order, or the two
		/// will disagree. IgnoreIid leaves the iid out, for comparing states whose iids differ.
		/// Flags are hashed only when non-default, so a default Flags value does not change the
		/// checksum.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint checksum = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				checksum = BrisaTec.Util.CRC32.Add((uint)Iid, checksum);

			checksum = BrisaTec.Util.CRC32.Add(CardGuid, checksum);
			checksum = BrisaTec.Util.CRC32.Add((byte)owner, checksum);
			checksum = BrisaTec.Util.CRC32.Add((float)zone, checksum);
			checksum = BrisaTec.Util.CRC32.Add(revealed, checksum);
			checksum = BrisaTec.Util.CRC32.Add(revealedStealth, checksum);
			checksum = BrisaTec.Util.CRC32.Add((float)BurnState, checksum);

			if (Flags != default)
				checksum = BrisaTec.Util.CRC32.Add((uint)Flags, checksum);

			checksum = abilities.Checksum(checksum, checksumFlags);
			checksum = ValueStore.Checksum(checksum, checksumFlags);
			return checksum;
		}

		/// <summary>
		/// Writes one line per hashed field, together with the running checksum after that field,
		/// and returns the same value Checksum would. Keep it in step with Checksum when adding
		/// fields.
		/// </summary>
		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint checksum = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)Iid, checksum = BrisaTec.Util.CRC32.Add((uint)Iid, checksum));

			strb.AppendFormat("CardGuid: {0} [{1:x}]\n", CardGuid, checksum = BrisaTec.Util.CRC32.Add(CardGuid, checksum));
			strb.AppendFormat("owner: {0} [{1:x}]\n", owner, checksum = BrisaTec.Util.CRC32.Add((byte)owner, checksum));
			strb.AppendFormat("zone: {0} [{1:x}]\n", zone, checksum = BrisaTec.Util.CRC32.Add((float)zone, checksum));
			strb.AppendFormat("revealed: {0} [{1:x}]\n", revealed, checksum = BrisaTec.Util.CRC32.Add(revealed, checksum));
			strb.AppendFormat("revealedStealth: {0} [{1:x}]\n", revealedStealth, checksum = BrisaTec.Util.CRC32.Add(revealedStealth, checksum));
			strb.AppendFormat("BurnState: {0} [{1:x}]\n", BurnState, checksum = BrisaTec.Util.CRC32.Add((float)BurnState, checksum));

			if (Flags != default)
				strb.AppendFormat("Flags: {0} [{1:x}]\n", Flags, checksum = BrisaTec.Util.CRC32.Add((uint)Flags, checksum));

			checksum = abilities.Print(strb, checksum, checksumFlags);
			checksum = ValueStore.Print(strb, checksum, checksumFlags);
			return checksum;
		}

		/// <summary>
		/// Get the line in which the card wants to go to on the game board.
		/// </summary>
		public int GetLaneLine()
		{
			if (HasEffect(CardEffect.Type.Backline))
				return 2;
			else if (HasEffect(CardEffect.Type.Defender))
				return 0;

			return 1;
		}

		public bool CanBeBounced
		{
			get
			{
				// Power, Brand and Path cards cannot be bounced. CanBeBanished uses the same list.
				switch (CardData.type)
				{
					case CardType.Power:
					case CardType.Brand:
					case CardType.Path:
						return false;
				}

				return true;
			}
		}

		public bool CanBeBanished
		{
			get
			{
				switch (CardData.type)
				{
					case CardType.Power:
					case CardType.Brand:
					case CardType.Path:
						return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Creatures and lane enchantments only need the lane check. Spells and items need a cast
		/// trigger and then run the ability cascade. Before that, values that cost conditions read
		/// are put into the context's value store. For example, 5 clear mana with abilities costing
		/// 2 and 1 stores CostManaRemaining = 2. Any other card type logs a warning and returns
		/// false.
		/// </summary>
		public bool CanTarget(SGame sgame, ISEntity target)
		{
			TriggerSet triggerSet = default;

			switch (CardData.type)
			{
				case CardType.Creature:
				case CardType.LaneEnchantment:
					return canTargetSummonOrLaneEnchantment(sgame, target);

				case CardType.Spell:
				case CardType.Item:
					if (!CardData.TryGetCastSpellOrItemTrigger(out Trigger trigger))
						return false;

					triggerSet |= trigger;
					break;

				default:
					XDebug.LogWarning(string.Format("Unhandled card type: {0}", CardData.type));
					return false;
			}

			var player = sgame.GetPlayer(owner);
			if (sgame.ActingPlayer != owner)
				XDebug.LogWarning("Owner and acting player mismatch");

			var activationContext = new SActivationContext(sgame, this, triggerSet, target, null);
			if (Abilities.CostManaRemaining(CardData))
			{
				int manaRemaining = player.GetMana(ManaType.Clear);
				foreach (var ability in Abilities.GetAbilities(CardData))
					manaRemaining -= ability.GetManaCost(ManaType.Clear);
				activationContext.GetOrCreateValueStore().Add("CostManaRemaining", manaRemaining);
			}

			if (Abilities.CostGemsRemaining(CardData))
			{
				// For each mana type from Blue up to, but not including, Clear, the player's gems
				// minus every ability's cost of that type. Only the types some ability's cost asks
				// about get a CostGemsRemaining key, tracked as one bit per type in
				// costGemsRemainingFlags.
				int[] gemsRemaining = new int[(int)ManaType.NumValues];
				for (var i = ManaType.Blue; i < ManaType.Clear; ++i)
					gemsRemaining[(int)i] = player.GetMana(i);

				int costGemsRemainingFlags = 0;
				foreach (var ability in Abilities.GetAbilities(CardData))
				{
					for (var i = ManaType.Blue; i < ManaType.Clear; ++i)
					{
						gemsRemaining[(int)i] -= ability.GetManaCost(i);
						if (ability.Cost != null && ability.Cost.CostGemsRemaining(i))
							costGemsRemainingFlags |= 1 << (int)i;
					}
				}

				for (var i = ManaType.Blue; i < ManaType.Clear; ++i)
				{
					if ((costGemsRemainingFlags & 1 << (int)i) != 0)
					{
						var valueStoreKey = "CostGemsRemaining" + EnumUtil.GetName(i);
						activationContext.GetOrCreateValueStore().Add(valueStoreKey, gemsRemaining[(int)i]);
					}
				}
			}

			return CanTarget(ref activationContext);
		}

		/// <summary>
		/// All targets must pass for creatures and lane enchantments, so an empty array returns
		/// true. For spells and items, CastItem is added to the trigger set along with the card's
		/// own cast trigger, and no remaining-mana values are stored.
		/// </summary>
		public bool CanTarget(SGame sgame, ISEntity[] targets)
		{
			TriggerSet triggerSet = default;

			switch (CardData.type)
			{
				case CardType.Creature:
				case CardType.LaneEnchantment:
					foreach (ISEntity target in targets)
					{
						if (!canTargetSummonOrLaneEnchantment(sgame, target))
							return false;
					}

					return true;

				case CardType.Spell:
				case CardType.Item:
					if (!CardData.TryGetCastSpellOrItemTrigger(out Trigger trigger))
						return false;

					triggerSet |= trigger;
					triggerSet |= Trigger.CastItem;
					break;

				default:
					XDebug.LogWarning(string.Format("Unhandled card type: {0}", CardData.type));
					return false;
			}

			XDebug.Verify(sgame.ActingPlayer == owner);
			SActivationContext activationContext = new SActivationContext(sgame, this, triggerSet, targets, null);
			return CanTarget(ref activationContext);
		}

		/// <summary>
		/// The target must be a lane on the owner's team. The owner's player then decides whether a
		/// creature can be summoned there or the lane can be enchanted.
		/// </summary>
		private bool canTargetSummonOrLaneEnchantment(SGame sgame, ISEntity target)
		{
			if (target.ActionTargetType != ActionTarget.Type.Lane)
				return false;

			if (sgame.GetTeamIndex(target.GetPlayerIdx(sgame)) != sgame.GetTeamIndex(owner))
				return false;

			int lane = target.Lane;
			var player = sgame.GetPlayer(owner);
			if (CardData.type == CardType.Creature)
				return player.CanSummonInLane(this, lane);
			else if (CardData.type == CardType.LaneEnchantment)
				return player.CanEnchantLane(this, lane);
			else
				return false;
		}

		/// <summary>
		/// With Independent cascade, the first ability triggered on the target makes the result
		/// true. With PriorDependency, non-base abilities are skipped, any base ability not
		/// triggered gives false, and at least one triggered base ability is needed for true. Any
		/// other cascade type, or no matching ability, gives false.
		/// </summary>
		public bool CanTarget(ref SActivationContext context)
		{
			bool needed = false;
			bool independent = (CardData.abilityCascadeType == AbilityCascadeType.Independent); // done for perf
			bool priorDependency = (CardData.abilityCascadeType == AbilityCascadeType.PriorDependency); // done for perf
			foreach (var ability in abilities.GetAbilities(CardData))
			{
				bool nonBase = ability.IsNonBase; // done for perf
				if (priorDependency && nonBase)
					continue;

				bool isTargetedOnTarget = ability.IsTriggeredOnTarget(context);
				if (independent && isTargetedOnTarget)
				{
					// this ability is in the trigger set and is independent, so just return true
					return true;
				}
				else if (priorDependency)
				{
					if (!isTargetedOnTarget)
						return false;

					needed = true;
				}
			}

			return needed;
		}

		/// <summary>
		/// Unlike CanTarget(ref), PriorDependency here does not skip non-base abilities. It returns
		/// true when there is at least one ability and none of them failed.
		/// </summary>
		public bool IsTriggeredOnTarget(SGame sgame, ISEntity target, Trigger trigger)
		{
			XDebug.Verify(sgame.ActingPlayer == owner);

			var it = GetAbilities();
			foreach (var ability in it)
			{
				var context = new SActivationContext(sgame, this, (TriggerSet)trigger, target, null);
				if (ability.IsTriggeredOnTarget(context))
				{
					if (CardData.abilityCascadeType == AbilityCascadeType.Independent)
						return true;
				}
				else if (CardData.abilityCascadeType == AbilityCascadeType.PriorDependency)
					return false;
			}

			return CardData.abilityCascadeType == AbilityCascadeType.PriorDependency && it.Length > 0;
		}

		/// <summary>
		/// A missing target, or one without a card, can always be replaced. Otherwise this card's
		/// AllowClobberTags must overlap the target's tags, or the target's AllowClobberByTags must
		/// overlap this card's tags.
		/// </summary>
		public bool CanClobber(SCreature toClobber)
		{
			if (toClobber == null || !toClobber.HasCard)
				return true;

			// special abilities that allow end around
			if (AllowClobberTags != null && toClobber.Tags != null && AllowClobberTags.Overlaps(toClobber.Tags))
				return true;

			if (toClobber.SCard.AllowClobberByTags != null && Tags != null && toClobber.SCard.AllowClobberByTags.Overlaps(Tags))
				return true;

			return false;
		}

		/// <summary>
		/// Same tag rules as the creature overload, plus a player-wide AllowEnchantmentClobber
		/// override from the owner.
		/// </summary>
		public bool CanClobber(SLaneEnchantment toClobber)
		{
			if (toClobber == null || !toClobber.HasCard)
				return true;

			// special abilities that allow end around
			if (sgame.GetPlayer(owner).AllowEnchantmentClobber)
				return true;

			if (AllowClobberTags != null && toClobber.Tags != null && AllowClobberTags.Overlaps(toClobber.Tags))
				return true;

			if (toClobber.SCard.AllowClobberByTags != null && Tags != null && toClobber.SCard.AllowClobberByTags.Overlaps(Tags))
				return true;

			return false;
		}

		public bool UpdateCachedEvalValues(ref AddOrRemoveAbilityContext context)
		{
			return abilities.UpdateCachedEvalValues(CardData, ref context);
		}

		public bool AddAbility(ref SActivationContext context, SCardAbility ability)
		{
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			return AddAbility(ability, ref acontext);
		}

		/// <summary>
		/// The follow-up stealth and presentation handling runs only when the abilities report a
		/// change. The other add/remove/suppress methods follow the same pattern.
		/// </summary>
		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if (abilities.AddAbility(CardData, ability, ref context))
			{
				OnAddOrRemoveAbilities(ref context);
				return true;
			}

			return false;
		}

		public void AddPersistOutOfPlayAbilities(SCardAbility[] abilities)
		{
			if (abilities != null)
				this.abilities.AddPersistOutOfPlayAbilities(sgame, this, CardData, abilities);
		}

		public bool RemoveAbility(CardAbilityData abilityData, BrisaTec.IID sourceIid, ref SActivationContext context, bool disable = false)
		{
			var acontext = new AddOrRemoveAbilityContext(ref context, this);
			return RemoveAbility(abilityData, sourceIid, ref acontext, disable);
		}

		public bool RemoveAbility(CardAbilityData abilityData, BrisaTec.IID sourceIid, ref AddOrRemoveAbilityContext context, bool disable = false)
		{
			if (abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context, disable))
			{
				OnAddOrRemoveAbilities(ref context);
				return true;
			}

			return false;
		}

		public void SuppressSourcedAbilities(ref SActivationContext activationContext, BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		public bool RemoveExpiredAbilities(ref AddOrRemoveAbilityContext context, SCardAbility.Flags mask, ISEntity source)
		{
			if (abilities.RemoveExpiredAbilities(mask, source, ref context))
			{
				OnAddOrRemoveAbilities(ref context);
				return true;
			}

			return false;
		}

		public void UpdateConditionalAbilities(ref SActivationContext activationContext)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.UpdateConditionalAbilities(this, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		/// <summary>
		/// Unlike the other removal methods, this always runs OnAddOrRemoveAbilities, whether or
		/// not anything was removed.
		/// </summary>
		public void RemoveInPlayAbilities(ref AddOrRemoveAbilityContext context)
		{
			abilities.RemoveInPlayAbilities(CardData, ref context);
			OnAddOrRemoveAbilities(ref context);
		}

		public void RemoveSourcedAbilities(ref SActivationContext activationContext, BrisaTec.IID source, HashSet<GUID> abilityGuids)
		{
			AddOrRemoveAbilityContext context = new AddOrRemoveAbilityContext(ref activationContext, this);
			// The actor is forced to this card before removal, whatever actor the caller's context
			// carried.
			context.ActivationContext.sactor = this;

			if (abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		/// <summary>
		/// If the change gave the card stealth it did not have before, stealth reveal is reset to
		/// match face reveal, so exactly those who see the face see it as stealthy. In presentation
		/// games the values are copied into locals first, because the sequenced action runs later
		/// and must show the state as it was at this moment.
		/// </summary>
		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
			if (!context.HadStealth && HasStealth)
				revealedStealth = revealed;

			if (context.ActivationContext.sgame != null && context.ActivationContext.sgame.IsPresentation)
			{
				using (Presentation pres = new Presentation("SCard.OnAddOrRemoveAbilities"))
				{
					var locCardIid = Iid;
					var locAbilities = Abilities.Clone();
					var locRevealed = revealed;
					var locRevealedStealth = revealedStealth;

					pres.Sequence(
						locCardIid,
						PresentationChannel.Property,
						action: () =>
					{
						// The presentation object may not exist for this iid, in which case
						// nothing is refreshed. Only Card objects get reveal, highlight and text
						// updates, and PathCard objects get a text update.
						var locPres = GameController.Instance.TryGetObject<BaseCard>(locCardIid);
						if (locPres != null)
						{
							locPres.OverwriteAbilities(locAbilities);
							if (locPres is Card locCard)
							{
								locCard.SetReveal(locRevealed, locRevealedStealth);
								locCard.UpdateCastableHighlight();
								locCard.RefreshCardText();
							}

							if (locPres is PathCard locPathCard)
								locPathCard.UpdateText();
						}
					});
				}
			}
		}

		public override string ToString()
		{
			return string.Format("SCard({0}[{1}])@{2}", Name, cardguid, iid);
		}

		/// <summary>
		/// Fails when the guid is invalid, the card data is missing, or the iid is already taken in
		/// the game. A reveal mask missing any required bit is repaired by OR-ing the bits in. For
		/// example, revealed 0b01 with minimum 0b11 becomes 0b11.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity, uint minimumRevealedSet, uint minimumRevealedStealthSet)
		{
			if (!XDebug.Verify(cardguid != GUID.Invalid, "Game state deserialization card invalid guid"))
				return false;

			CardData = MTSingleton<CardDatabase>.Instance.GetCardData(cardguid, "OnAfterJsonDeserialize");
			if (!XDebug.Verify(CardData != null, "Card Database GUID[{0}] not found", cardguid))
				return false;

			if (!XDebug.Verify(sgame.GetEntity<SEntity>(Iid) == null, "Game state deserialization card Iid duplication"))
				return false;

			this.sgame = sgame;
			sgame.RestoreEntity(Iid, this);
			if (containingEntity != null)
				parentEntityIid = containingEntity.Iid;

			if (!XDebug.Verify((revealed & minimumRevealedSet) == minimumRevealedSet, "Game state deserialization card {0} revealed mismatch", this))
			{
				revealed |= minimumRevealedSet;
			}

			if (!XDebug.Verify((revealedStealth & minimumRevealedStealthSet) == minimumRevealedStealthSet, "Game state deserialization card {0} revealed stealth mismatch", this))
			{
				revealedStealth |= minimumRevealedStealthSet;
			}

			if (!abilities.OnAfterJsonDeserialize1Self(sgame, containingEntity))
				return false;

			return true;
		}

		/// <summary>
		/// Only forwards to the abilities' own post-deserialization step and passes on its result.
		/// </summary>
		public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity containingEntity)
		{
			if (!abilities.OnAfterJsonDeserialize2Post(sgame, containingEntity))
				return false;

			return true;
		}
	}
}
