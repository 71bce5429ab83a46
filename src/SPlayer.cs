/*
 * Rules-side state of one seat and the operations that change it: paying costs, health, drawing,
 * discarding and burning cards, artifact slots, turn phases, cloning, checksumming and the JSON
 * restore. Mutators change the arrays and lists first, then trigger abilities and fire scenario
 * events. Work for the client is queued on a Presentation as closures over values captured at call
 * time, so the board shows the state as of that moment. Checksum and Print walk the same fields in
 * the same order, and Print verifies that the two agree.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Server-side state of one seat: health, mana (current, permanent gems and temporary, each
	/// indexed by ManaType with [Clear] the general pool), hand, library, graveyard, path and power
	/// relics, player modifiers, the lanes of a primary seat and the turn flags.
	/// </summary>
	[Serializable]
	public class SPlayer : SEntity, ISEntity
	{
		/// <summary>
		/// Length of every mana array; ManaType.Clear is one of the indexes and the loops that stop
		/// at Clear cover the coloured types only.
		/// </summary>
		public const int ManaTypeCount = (int)ManaType.Count;
		/// <summary>
		/// Cap on permanent gems; mirrors the game data's MaxManaGems.
		/// </summary>
		public const int MaxManaGems = 12;
		/// <summary>
		/// Per-type limit on temporary mana, enforced by CanAddTempManaOfType.
		/// </summary>
		public const int MaxTempMana = 99;

		/// <summary>
		/// Back-reference set by the constructor, by Clone and by the JSON restore; it is kept out
		/// of serialization and the checksum.
		/// </summary>
		[NonSerialized] [OmitFromChecksum] private SGame sgame;
		[NonSerialized] [OmitFromChecksum] private PlayerSetup setupData;
		/// <summary>
		/// Static IID derived from the seat index; it is not serialized and is recreated on
		/// restore.
		/// </summary>
		[NonSerialized] public IID iid;
		public int index;

		public int curHealth;
		public int maxHealth;
		public int[] mana = new int[ManaTypeCount];         // unused this turn
		public int[] manaGems = new int[ManaTypeCount];     // permanent
		public int[] manaTemp = new int[ManaTypeCount];     // granted for this turn only

		public List<SCard> hand = new List<SCard>();
		[NonSerialized] [OmitFromChecksum] public List<IID> vishand = new List<IID>();   // hand order as shown
		public SLibrary library;
		public SGraveyard graveyard;
		public SRelic path;
		public SRelic power;
		/// <summary>
		/// Fixed-length slot array sized from the setup and clamped to Globals.MaxPlayerModifiers;
		/// a null entry is an open slot.
		/// </summary>
		[SerializeToJson] private SPlayerModifier[] playerModifiers;
		/// <summary>
		/// One slot object per entry of playerModifiers, rebuilt by buildSlots whenever that array
		/// is replaced.
		/// </summary>
		[NonSerialized] private SPlayerModifierSlot[] playerModifierSlots;
		public SLanes badbad;                                // lanes, valid on a primary seat only
		[OmitIfDefault] public SAbilities abilities;

		public bool IsBurnActionAvailable;
		public EndTurnStage EndTurnStage;
		public int CreaturesCreatedThisTurnCount;
		public bool HasCreaturedKilledDuringOpponentsTurn;
		/// <summary>
		/// Damage of the next draw from an empty library; each such draw doubles it, up to
		/// Globals.MaxEmptyDrawDamage.
		/// </summary>
		public int emptyDrawDamage = 1;
		public bool conceded;

		[NonSerialized] [OmitFromChecksum] public bool IsAi;
		/// <summary>
		/// Lazily created subset of hand holding the cards with IsTriggeredFromHand; null when
		/// there are none, and kept in step by the hand add and remove methods.
		/// </summary>
		[NonSerialized] private List<SCard> cardsTriggeredFromHand;

		private SPlayer() { }   // used by Clone and serialization

		public SPlayer(SGame sgame, int index, PlayerSetup setup)
		{
			this.sgame = sgame;
			this.index = index;
			this.setupData = setup;
			// The IID is fixed by seat index; registration is skipped when the game already has an
			// entity under it.
			this.iid = sgame.CreateStaticIID(SGame.StaticIIDType.Player, index);
			if (!sgame.Entities.ContainsKey(iid))
				sgame.AddEntity(iid, this);

			// A setup health is used only when positive; otherwise the default depends on whether
			// the game is four-player.
			int health = setup != null && setup.health > 0 ? setup.health
				: (sgame.IsFourPlayer ? Globals.DefaultPlayerHealth2v2 : Globals.DefaultPlayerHealth);
			curHealth = health;
			maxHealth = health;

			library = new SLibrary(sgame, this, buildLibrarySetup(setup));
			// A given order is kept as is; otherwise the laid-out deck is shuffled with the game's
			// rng.
			if (setup == null || setup.deckOrdered == null)
				library.Shuffle(sgame.rng);
			graveyard = new SGraveyard(sgame, this);

			// Example: a setup asking for -1 slots gets 0 and one asking above the global cap gets
			// the cap; without a setup the cap is used.
			int modifiersMax = XMath.Clamp(setup != null ? setup.PlayerModifiersMax : Globals.MaxPlayerModifiers, 0, Globals.MaxPlayerModifiers);
			playerModifiers = new SPlayerModifier[modifiersMax];
			// Slots are built after the array is sized, because one slot is made per entry.
			buildSlots(sgame);

			badbad.Init(this);
		}

		/// <summary>
		/// Deck order: deckOrdered lists the top card first; otherwise the counted deck is laid out
		/// and the caller shuffles. The first n copies of a guid are phantoms per setup.phantom.
		/// </summary>
		static List<SLibSetupCard> buildLibrarySetup(PlayerSetup setup)
		{
			var cards = new List<SLibSetupCard>();
			if (setup == null)
				return cards;
			// A copy, so counting phantoms down leaves setup.phantom untouched; phantom {X: 2}
			// with three X in the deck marks the first two added. In the ordered case cards are
			// added bottom first, so the phantom copies are the lowest ones.
			var phantomLeft = setup.phantom != null ? new Dictionary<GUID, uint>(setup.phantom) : null;
			Func<GUID, bool> takePhantom = guid =>
			{
				uint n;
				if (phantomLeft == null || !phantomLeft.TryGetValue(guid, out n) || n == 0)
					return false;
				phantomLeft[guid] = n - 1;
				return true;
			};
			if (setup.deckOrdered != null)
			{
				// The library draws from its end, so the top card goes last.
				for (int ii = setup.deckOrdered.Count - 1; ii >= 0; --ii)
					cards.Add(new SLibSetupCard(setup.deckOrdered[ii], takePhantom(setup.deckOrdered[ii])));
			}
			else if (setup.deck != null)
			{
				// Example: entries A×2 and B×1 give A, A, B, left unshuffled here.
				foreach (var cc in setup.deck)
					for (uint ii = 0; ii < cc.count; ++ii)
						cards.Add(new SLibSetupCard(cc.cardguid, takePhantom(cc.cardguid)));
			}
			return cards;
		}

		void buildSlots(SGame sgame)
		{
			playerModifierSlots = new SPlayerModifierSlot[playerModifiers.Length];
			for (int ii = 0; ii < playerModifierSlots.Length; ++ii)
				playerModifierSlots[ii] = new SPlayerModifierSlot(sgame, index, ii);
		}

		#region ISEntity
		public override ISEntity ISEntity => this;
		public IID Iid => iid;
		public int Index => index;
		/// <summary>
		/// Falls back to "Player" followed by the index when no setup is attached.
		/// </summary>
		public string Name => setupData != null ? setupData.name : string.Format("Player{0}", index);
		public string Desc => string.Format(Globals.PlayerDescFormat, index, iid, Name);
		public int GetPlayerIdx(SGame sgame) => index;
		public int GetTeamIndex(SGame sgame) => sgame.GetTeamIndex(index);
		public bool HasCard => false;
		public SCard SCard => null;
		public GUID CardGuid => CardData != null ? CardData.guid : GUID.Invalid;
		/// <summary>
		/// Every seat shares the card database's single player card data.
		/// </summary>
		public CardData CardData => CardDatabase.Instance.PlayerCardData;
		public TargetZone Zone => TargetZone.InPlay;
		/// <summary>
		/// Returns a reference to the field itself, so callers change this seat's abilities in
		/// place.
		/// </summary>
		public ref SAbilities Abilities => ref abilities;
		public int Lane => -1;
		public ActionTarget.Type ActionTargetType => ActionTarget.Type.Player;
		public ActionTarget BuildActionTarget() => ActionTarget.BuildPlayer(this, -1);
		public bool HasEffectFlag(CardEffectFlagSet flags) => ISEntityExtensions.HasEffectFlag(this, flags);
		/// <summary>
		/// A player keeps no value store: both views return a fresh empty store each time, so
		/// nothing written there persists.
		/// </summary>
		bool ISEntity.ImplementsValuesStore => false;
		SValueStore ISEntity.ValueStoreImmutable => new SValueStore();
		SValueStore ISEntity.ValueStoreMutable => new SValueStore();
		#endregion

		#region Queries
		public SGame SGame => sgame;
		public PlayerSetup SetupData { get { return setupData; } set { setupData = value; } }
		public int TeamIndex => sgame.GetTeamIndex(index);
		public STeam Team => sgame.GetTeam(TeamIndex);
		/// <summary>
		/// Lanes come from the team, not from this seat's badbad field.
		/// </summary>
		public SLanes Lanes => Team.lanes;
		/// <summary>
		/// True when the game maps this index to itself as the primary player.
		/// </summary>
		public bool IsPrimaryPlayer => sgame.GetPrimaryPlayerIndex(index) == index;
		public bool IsCurrentTurn => sgame.IsPlayersTurn(index);
		/// <summary>The seat is played from this device: the local player's own seat, or an AI seat this device runs.</summary>
		public bool IsLocal(DBID localController) => setupData != null && setupData.controller == localController;

		public int CurHealth => curHealth;
		/// <summary>
		/// A conceded seat counts as dead even with health left.
		/// </summary>
		public bool IsAlive => !conceded && curHealth > 0;
		/// <summary>
		/// A seat loses with its team: in two-headed giant one fallen seat loses for both.
		/// </summary>
		public bool IsLoser
		{
			get
			{
				// Looks at every seat including this one, so any fallen teammate makes the whole
				// team lose.
				foreach (var p in sgame.players)
					if (p.TeamIndex == TeamIndex && !p.IsAlive)
						return true;
				return false;
			}
		}
		public bool IsWinner
		{
			get
			{
				// Winning needs this team standing and at least one other team fallen; when every
				// team has a fallen seat, no one wins.
				if (IsLoser)
					return false;
				foreach (var p in sgame.players)
					if (p.TeamIndex != TeamIndex && p.IsLoser)
						return true;
				return false;
			}
		}

		public int StartingHandSize => setupData != null ? setupData.handsize : Globals.HandSize;
		/// <summary>
		/// A non-positive setup HandCountMax falls back to Globals.HandSizeMax, while
		/// StartingHandSize takes the setup value even when it is zero.
		/// </summary>
		public int HandCountMax => setupData != null && setupData.HandCountMax > 0 ? setupData.HandCountMax : Globals.HandSizeMax;
		public int HandCount => hand.Count;
		public int InitiativeBonus => setupData != null ? setupData.initiative : 0;
		public int PlayerModifiersMax => playerModifiers.Length;
		/// <summary>
		/// Any stage other than None means the seat has started ending its turn.
		/// </summary>
		public bool EndTurnReady => EndTurnStage != EndTurnStage.None;
		public int EmptyDrawDamage => emptyDrawDamage;
		public bool AllowEnchantmentClobber => HasEffectFlag(new CardEffectFlagSet(CardEffectFlag.AllowEnchantmentClobber));
		public HashSet<string> Tags => CardData != null ? abilities.GetTags(CardData) : null;

		public SLibrary Library => library;
		public SGraveyard Graveyard => graveyard;
		public SRelic Path => path;
		public SRelic Power => power;
		public SPlayerModifier[] PlayerModifiers => playerModifiers;
		public SPlayerModifierSlot[] PlayerModifierSlots => playerModifierSlots;
		public IEnumerable<SCard> CardsTriggeredFromHand => cardsTriggeredFromHand;

		/// <summary>
		/// Inclusive range of lanes this seat plays into: all lanes in free-for-all; in two-headed
		/// giant the first seat owns 0..6 and the second 6..12 (lane 6 is shared).
		/// </summary>
		public void GetLaneIndexes(out int low, out int high)
		{
			// Example with 13 lanes per side: the primary seat gets lanes 0 to 6 and the other
			// seat 6 to 12, both owning lane 6; the second seat's low bound is always 6.
			if (sgame.GameMode == GameMode.TwoHeadedGiant)
			{
				bool first = sgame.GetPrimaryPlayerIndex(index) == index;
				low = first ? 0 : 6;
				high = first ? 6 : sgame.LanesPerSide - 1;
				return;
			}
			low = 0;
			high = sgame.LanesPerSide - 1;
		}

		bool isOwnLane(int lane)
		{
			int low, high;
			GetLaneIndexes(out low, out high);
			// Inside the range, the game must also allow this seat to control the lane.
			return lane >= low && lane <= high && sgame.CanControlLane(index, TeamIndex, lane);
		}

		public bool CanSummonInLane(SCard scard, int lane)
		{
			// Only a creature card may be summoned, and only into one of this seat's own lanes.
			if (scard == null || scard.CardData == null || scard.CardData.type != CardType.Creature || !isOwnLane(lane))
				return false;
			var occupant = Team.GetCreatureFromLane(lane);
			// An occupied lane is allowed only when the new card can clobber the creature already
			// there.
			return occupant == null || scard.CanClobber(occupant);
		}

		public bool CanEnchantLane(SCard scard, int lane)
		{
			// Same rules as CanSummonInLane, applied to lane enchantments and the lane's current
			// enchantment.
			if (scard == null || scard.CardData == null || scard.CardData.type != CardType.LaneEnchantment || !isOwnLane(lane))
				return false;
			var occupant = Team.GetEnchantmentFromLane(lane);
			return occupant == null || scard.CanClobber(occupant);
		}
		#endregion

		#region Reveal masks
		/// <summary>
		/// Masks hold one bit per seat index: Reveal(0b001, 2) gives 0b101, and Reveal(0b101, 0,
		/// false) gives 0b100.
		/// </summary>
		public static uint Reveal(uint revealed, int playerIndex, bool reveal = true)
		{
			return RevealMask(revealed, 1u << playerIndex, reveal);
		}

		public static uint RevealMask(uint revealed, uint mask, bool reveal = true)
		{
			return reveal ? revealed | mask : revealed & ~mask;
		}

		public static bool IsRevealed(uint revealed, int playerIndex)
		{
			return (revealed & (1u << playerIndex)) != 0;
		}

		/// <summary>
		/// True when some seat of a team other than playerIndex's can see the mask's subject.
		/// </summary>
		public static bool IsRevealedToOpposingTeam(SGame sgame, uint revealed, int playerIndex)
		{
			// The mask is limited to the bits of existing seats, then this seat's team bits are
			// removed; any bit left means an opposing seat can see the subject.
			return (revealed & sgame.AllPlayersRevealedFlags & ~sgame.TeamRevealMask(playerIndex)) != 0;
		}
		#endregion

		#region Mana
		public int GetMana(ManaType manaType)
		{
			int ii = (int)manaType;
			// Out-of-range types report 0; available mana is the unused own mana plus this turn's
			// temporary mana.
			return ii >= 0 && ii < ManaTypeCount ? mana[ii] + manaTemp[ii] : 0;
		}

		public int GetMaxMana(ManaType manaType)
		{
			int ii = (int)manaType;
			return ii >= 0 && ii < ManaTypeCount ? manaGems[ii] : 0;
		}

		public int TotalColoredManaGems
		{
			get
			{
				int total = 0;
				// Sums only the coloured types below Clear; the clear pool is left out because it
				// already counts every coloured gem.
				for (int ii = 0; ii < (int)ManaType.Clear; ++ii)
					total += manaGems[ii];
				return total;
			}
		}

		/// <summary>
		/// The cap is checked on the clear pool, which grows with every gem, so it limits the total
		/// gem count.
		/// </summary>
		public bool CanAddManaGem => manaGems[(int)ManaType.Clear] < MaxManaGems;

		public bool CanAddManaGemOfType(ManaType manaType)
		{
			// Only types from Blue through Clear can become gems.
			return manaType >= ManaType.Blue && manaType <= ManaType.Clear && CanAddManaGem;
		}

		public bool CanAddTempManaOfType(ManaType manaType, int count)
		{
			int ii = (int)manaType;
			// Example: with 97 temporary mana of a type, adding 2 is allowed (99) but 3 is not;
			// zero or negative counts are refused.
			return ii >= 0 && ii < ManaTypeCount && count > 0 && manaTemp[ii] + count <= MaxTempMana;
		}

		/// <summary>
		/// A new gem adds to its colour and to the clear pool, and comes unused.
		/// </summary>
		public void AddManaGem(ManaType manaType)
		{
			if (!XDebug.Verify(CanAddManaGemOfType(manaType), "Cannot add mana gem {0}", manaType))
				return;
			int ii = (int)manaType;
			int clear = (int)ManaType.Clear;
			// Example: adding a coloured gem at 2 coloured and 5 clear gems gives 3 and 6 gems,
			// with one more unused mana of each; a Clear gem raises only the clear counts.
			manaGems[ii]++;
			mana[ii]++;
			if (ii != clear)
			{
				manaGems[clear]++;
				mana[clear]++;
			}
		}

		public void AddGem(ManaType manaType)
		{
			AddManaGem(manaType);
		}

		public void AddTempMana(ManaType manaType, int count)
		{
			// A refused grant is dropped after the verify report; it is not clamped.
			if (XDebug.Verify(CanAddTempManaOfType(manaType, count)))
				manaTemp[(int)manaType] += count;
		}

		public void SetMana(int clearMana)
		{
			// Writes only the clear pool, floored at 0; unused coloured mana is left as it is.
			mana[(int)ManaType.Clear] = XMath.Max(0, clearMana);
		}

		public void RefreshMana(SGame sgame, bool present)
		{
			int clear = (int)ManaType.Clear;
			// Refills the clear pool to its gem count; temporary mana and the coloured pools are
			// not touched.
			mana[clear] = manaGems[clear];
			if (present)
				presentMana(sgame, ManaBarBase.RefreshCause.Refresh);
		}

		public void RefreshManaColored(SGame sgame, bool present)
		{
			for (int ii = 0; ii < (int)ManaType.Clear; ++ii)
				mana[ii] = manaGems[ii];
			if (present)
				presentMana(sgame, ManaBarBase.RefreshCause.Refresh);
		}

		public void CaptureMana(out int[] gems, out int[] current, out int[] temporary)
		{
			// Array copies, so queued presentation closures see the counts as of the capture, not
			// later changes.
			gems = (int[])manaGems.Clone();
			current = (int[])mana.Clone();
			temporary = (int[])manaTemp.Clone();
		}

		void presentMana(SGame sgame, ManaBarBase.RefreshCause cause)
		{
			// Nothing is queued when the game has no presentation.
			if (sgame == null || !sgame.IsPresentation)
				return;
			using (var presentation = new Presentation("SPlayer.Mana"))
			{
				int playerIndex = index;
				int[] cgems, cmana, ctemp;
				CaptureMana(out cgems, out cmana, out ctemp);
				// The seat index and the mana snapshot are copied to locals, so the queued closure
				// does not read this object when it runs.
				presentation.Sequence(iid, PresentationChannel.ManaBar, 0f, () =>
				{
					var p = GameController.GetPlayer(playerIndex);
					if (XDebug.Verify(p != null))
						p.UpdateMana(cause, cmana, ctemp, cgems);
				});
			}
		}

		int[] castingCost(SCard scard)
		{
			var cost = new int[ManaTypeCount];
			// With CastingCostNoGems every coloured cost becomes 0; the clear cost always comes
			// from the card's CastingCostClear.
			bool noGems = scard.HasEffectFlag(CardEffectFlag.CastingCostNoGems);
			for (int ii = 0; ii < (int)ManaType.Clear; ++ii)
				cost[ii] = noGems ? 0 : XMath.Max(0, scard.CardData.GetCost((ManaType)ii));
			cost[(int)ManaType.Clear] = scard.CastingCostClear;
			return cost;
		}

		int[] abilityManaCost(SCardAbility ability)
		{
			var cost = new int[ManaTypeCount];
			for (int ii = 0; ii < ManaTypeCount; ++ii)
				cost[ii] = XMath.Max(0, ability.GetManaCost((ManaType)ii));
			return cost;
		}

		bool canPayMana(int[] cost)
		{
			for (int ii = 0; ii < ManaTypeCount; ++ii)
				if (cost[ii] > mana[ii] + manaTemp[ii])
					return false;
			return true;
		}

		/// <summary>
		/// Temporary mana is spent before the player's own.
		/// </summary>
		void payMana(int[] cost)
		{
			for (int ii = 0; ii < ManaTypeCount; ++ii)
			{
				int left = cost[ii];
				// Example: a cost of 3 with 2 temporary and 4 own mana leaves 0 temporary and 3
				// own; own mana is floored at 0.
				int fromTemp = XMath.Min(left, manaTemp[ii]);
				manaTemp[ii] -= fromTemp;
				left -= fromTemp;
				mana[ii] = XMath.Max(0, mana[ii] - left);
			}
		}

		public bool CanPayCastingCost(SCard scard)
		{
			if (scard == null || scard.CardData == null)
				return false;
			return canPayMana(castingCost(scard));
		}

		public void PayCastingCost(SGame sgame, SCard scard, ref SActivationContext context)
		{
			if (!XDebug.Verify(CanPayCastingCost(scard), "Cannot pay casting cost of {0}", scard))
				return;
			payMana(castingCost(scard));
			presentMana(sgame, ManaBarBase.RefreshCause.PayCost);
		}

		/// <summary>
		/// The player's share of an ability cost: mana, own life, discards and gem sacrifices.
		/// Energy, actions and creature sacrifices are paid by the source entity.
		/// </summary>
		public bool CanPayAbilityCost(ISEntity source, SCardAbility ability)
		{
			if (ability == null)
				return false;
			var cost = ability.Cost;
			if (cost == null)
				return true;
			if (!canPayMana(abilityManaCost(ability)))
				return false;
			// Life can be paid only while some would remain: at 5 health a life cost of 5 is
			// refused and 4 is allowed.
			if (cost.costPlayerLife > 0 && curHealth <= cost.costPlayerLife)
				return false;
			if (cost.costDiscardCards > 0)
			{
				int available = hand.Count;
				// The source card, if still in hand, cannot be discarded to pay for itself, so it
				// is not counted.
				if (source != null && source.SCard != null && hand.Contains(source.SCard))
					--available;
				if (available < cost.costDiscardCards)
					return false;
			}
			// Only coloured gems can be sacrificed, so the clear pool is not counted.
			if (cost.costSacrificeGem > 0 && TotalColoredManaGems < cost.costSacrificeGem)
				return false;
			return true;
		}

		public bool PayAbilityCost(SGame sgame, ISEntity source, SCardAbility ability, ref SActivationContext context)
		{
			// Every check runs before any state changes, so a refused payment leaves the seat
			// untouched.
			if (!CanPayAbilityCost(source, ability))
				return false;
			var cost = ability.Cost;
			if (cost == null)
				return true;

			// Payment order is mana, gems, discards, then life, so the triggers fired by discards
			// and life loss see the mana and gems already paid.
			payMana(abilityManaCost(ability));

			if (cost.costSacrificeGem > 0)
			{
				// Gems are taken at random among the colours held, each with its clear share.
				for (int nn = 0; nn < cost.costSacrificeGem && TotalColoredManaGems > 0; ++nn)
				{
					// The pick is weighted by gem count and the loop stops early if the coloured
					// gems run out; with 2 gems of the first colour and 1 of the next, picks 0 and
					// 1 remove the first colour and 2 removes the other.
					int pick = sgame.rng.GenerateInt(TotalColoredManaGems);
					for (int ii = 0; ii < (int)ManaType.Clear; ++ii)
					{
						if (pick < manaGems[ii])
						{
							removeGem(ii);
							break;
						}
						pick -= manaGems[ii];
					}
				}
			}

			if (cost.costDiscardCards > 0)
			{
				// Works on a copy because discardCard removes from hand; the source card is left
				// out and the rest are shuffled with the game's rng, so the discarded cards are
				// random.
				var candidates = new List<SCard>(hand);
				if (source != null && source.SCard != null)
					candidates.Remove(source.SCard);
				candidates.Shuffle(sgame.rng);
				for (int nn = 0; nn < cost.costDiscardCards && nn < candidates.Count; ++nn)
					discardCard(sgame, candidates[nn]);
			}

			if (cost.costPlayerLife > 0)
			{
				// Life is paid as non-damage health loss, with scenario events fired.
				int delta = -cost.costPlayerLife;
				ModifyHealth(sgame, source, ref delta, false, true);
			}

			presentMana(sgame, ManaBarBase.RefreshCause.PayCost);
			return true;
		}

		void removeGem(int ii)
		{
			int clear = (int)ManaType.Clear;
			manaGems[ii]--;
			// Unused mana of that colour is lowered to the new gem count so it never exceeds the
			// gems.
			mana[ii] = XMath.Min(mana[ii], manaGems[ii]);
			// The clear share goes with a coloured gem, mirroring AddManaGem.
			if (ii != clear && manaGems[clear] > 0)
			{
				manaGems[clear]--;
				mana[clear] = XMath.Min(mana[clear], manaGems[clear]);
			}
		}
		#endregion

		#region Health
		public void SetHealth(int health)
		{
			// Sets health directly, with no triggers or events, and raises the maximum when it is
			// passed; lower values never reduce the maximum.
			curHealth = health;
			if (health > maxHealth)
				maxHealth = health;
		}

		/// <summary>
		/// Applies healthDelta (negative harms) and writes back the amount actually applied;
		/// healing stops at the maximum health.
		/// </summary>
		public void ModifyHealth(SGame sgame, ISEntity sactor, ref int healthDelta, bool isDamage, bool triggerEvents)
		{
			// Healing is capped at the missing health: at 18 of 20 a +5 becomes +2, and at full
			// health it becomes 0 and the method returns with no effects. Harm is not capped, so
			// health can go below zero.
			if (healthDelta > 0)
				healthDelta = XMath.Max(0, XMath.Min(healthDelta, maxHealth - curHealth));
			if (healthDelta == 0)
				return;

			// Taken before the change so the Death event fires only on the step from alive to
			// dead.
			bool wasAlive = IsAlive;
			curHealth += healthDelta;
			var actor = sactor ?? NullSEntity.Instance;
			using (var shown = Presentation.Build(sgame, "SPlayer.ModifyHealth"))
			{
				// Values are copied so the queued health animation shows this change, not later
				// ones.
				int playerIndex = index, health = curHealth, shownDelta = healthDelta;
				if (shown.IsActive)
					shown.Sequence(iid, PresentationChannel.PlayerHealth, 0f, 0.5f, () => GameController.GetPlayer(playerIndex)?.ModifyHealth(health, shownDelta));
			}

			// Abilities receive the amount as a positive long under "HealthLost" or
			// "HealthGained"; they fire even when triggerEvents is false, which only governs the
			// scenario events.
			IDictionary<string, object> valueStore = new Dictionary<string, object>();
			valueStore.Add(healthDelta < 0 ? "HealthLost" : "HealthGained", (long)Math.Abs(healthDelta));
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, healthDelta < 0 ? Trigger.HealthLost : Trigger.HealthGained, this, valueStore));

			if (triggerEvents)
			{
				using (var presentation = Presentation.Build(sgame, "SPlayer.ModifyHealth"))
				{
					if (healthDelta < 0)
					{
						ScenarioScript.FireEvent(GameScriptContext.HealthLost(sgame, actor, this, -healthDelta, presentation));
						if (isDamage)
							ScenarioScript.FireEvent(GameScriptContext.TakeDamage(sgame, this, -healthDelta, presentation));
					}
					else
						ScenarioScript.FireEvent(GameScriptContext.HealthGained(sgame, actor, this, healthDelta, presentation));

					if (wasAlive && !IsAlive)
						ScenarioScript.FireEvent(GameScriptContext.Death(sgame, this, presentation));
				}
			}
		}

		public void Concede(SGame sgame)
		{
			// All remaining health is removed as one non-damage loss with no scenario events, then
			// the seat is marked conceded; health at or below 0 gives a delta of 0 and
			// ModifyHealth returns at once.
			int delta = -XMath.Max(0, curHealth);
			ModifyHealth(sgame, this, ref delta, false, false);
			curHealth = XMath.Min(curHealth, 0);
			conceded = true;
			using (var presentation = Presentation.Build(sgame, "SPlayer.Concede"))
			{
				// Queued even when ModifyHealth returned early, so the board shows the conceded
				// health.
				if (presentation.IsActive)
				{
					int playerIndex = index, health = curHealth, shownDelta = delta;
					presentation.Sequence(iid, PresentationChannel.PlayerHealth, 0f, 0.5f, () => GameController.GetPlayer(playerIndex)?.ModifyHealth(health, shownDelta));
				}
			}
		}
		#endregion

		#region Hand
		public SCard GetCardInHand(int handIndex)
		{
			return hand.IsValidIdx(handIndex) ? hand[handIndex] : null;
		}

		public int GetIndexInHand(SCard scard)
		{
			return scard == null ? -1 : hand.IndexOf(scard);
		}

		public void AddCardToHand(SCard scard, int handIndex = -1)
		{
			// A card already in hand is refused, so hand never holds the same card twice.
			if (!XDebug.Verify(scard != null && !hand.Contains(scard)))
				return;
			// An out-of-range index, including the default -1, appends; vishand uses the same
			// index but checks it against its own length.
			if (handIndex < 0 || handIndex > hand.Count)
				hand.Add(scard);
			else
				hand.Insert(handIndex, scard);
			if (handIndex < 0 || handIndex > vishand.Count)
				vishand.Add(scard.Iid);
			else
				vishand.Insert(handIndex, scard.Iid);
			scard.Zone = TargetZone.Hand;
			scard.ParentEntityIid = iid;
			if (scard.IsTriggeredFromHand)
				XList.GetAndCreateIfNull(ref cardsTriggeredFromHand).Add(scard);
		}

		public bool TryRemoveCardFromHand(SCard scard)
		{
			if (scard == null || !hand.Remove(scard))
				return false;
			// vishand and the trigger subset are kept in step with hand; the card's zone is left
			// for the caller to set.
			vishand.Remove(scard.Iid);
			if (cardsTriggeredFromHand != null)
				XList.RemoveAndSetToNullIfEmpty(ref cardsTriggeredFromHand, scard);
			scard.ParentEntityIid = IID.Invalid;
			return true;
		}

		public bool TryRemoveCardFromHand(IID cardIid)
		{
			SCard scard;
			return TryRemoveCardFromHand(cardIid, out scard);
		}

		public bool TryRemoveCardFromHand(IID cardIid, out SCard scard)
		{
			// Matched by iid; a card not in hand returns false with scard null.
			int ii = hand.FindIndex(c => c.iid == cardIid);
			scard = ii >= 0 ? hand[ii] : null;
			return scard != null && TryRemoveCardFromHand(scard);
		}

		public void ClearHand(SGame sgame)
		{
			while (hand.Count > 0)
			{
				// Takes cards from the end, and also removes each one from the game's entities.
				var scard = hand[hand.Count - 1];
				TryRemoveCardFromHand(scard);
				sgame.RemoveEntity(scard.Iid);
			}
			vishand.Clear();
		}

		/// <summary>
		/// Looks in the hand, then the graveyard, then at in-play cards this player owns.
		/// </summary>
		public SCard GetCardFromIid(SGame sgame, IID cardIid)
		{
			// Hand and graveyard cards are matched by iid alone; only the entity lookup also
			// checks that this seat owns the card.
			foreach (var c in hand)
				if (c.iid == cardIid)
					return c;
			foreach (var c in graveyard.Cards)
				if (c.iid == cardIid)
					return c;
			SEntity entity;
			if (sgame.Entities.TryGetValue(cardIid, out entity) && entity is SCard scard && scard.owner == index)
				return scard;
			return null;
		}

		public void SendCardToGraveyard(SGame sgame, SCard scard)
		{
			if (!XDebug.Verify(scard != null))
				return;
			// Everything sent to the graveyard is first revealed to all seats.
			scard.RevealAll(sgame);
			graveyard.Add(sgame, scard);
		}

		void discardCard(SGame sgame, SCard card)
		{
			// Order: removal, reveal, Discard trigger, scenario event, then the card's final
			// place; an ephemeral card is banished and removed from the game instead of reaching
			// the graveyard.
			if (!TryRemoveCardFromHand(card))
				return;
			card.RevealAll(sgame);
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.Discard, card));
			using (var presentation = Presentation.Build(sgame, "SPlayer.Discard"))
				ScenarioScript.FireEvent(GameScriptContext.DiscardCard(sgame, this, card, presentation));
			if (card.IsEphemeral)
			{
				card.Zone = TargetZone.Banished;
				sgame.RemoveEntity(card.Iid);
			}
			else
				SendCardToGraveyard(sgame, card);
		}

		/// <summary>
		/// Burns a card from hand: it becomes a gem of its burn colour (plus one clear) and goes
		/// back into the library as the setup's burn style says. Once per turn.
		/// </summary>
		public void Burn(SGame sgame, SCard card, Presentation presentation, bool isLocalUIAction)
		{
			// The removal happens inside the verify, so a card not in hand aborts before any state
			// changes.
			if (!XDebug.Verify(card != null && TryRemoveCardFromHand(card)))
				return;
			IsBurnActionAvailable = false;
			var burnType = card.CardData.burn;
			// At the gem cap no gem is added, but the card is still burned and the burn action
			// still spent.
			if (CanAddManaGemOfType(burnType))
				AddManaGem(burnType);

			card.BurnState = BurnState.Burned;
			card.RevealAll(sgame);

			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.Burn, card));
			ScenarioScript.FireEvent(GameScriptContext.Burn(sgame, this, card, presentation));

			// Without a setup the card is shuffled into the library. If the library refuses it the
			// card is banished; either way its entity leaves the game, since library entries are
			// made into new cards when taken.
			var burnStyle = setupData != null ? setupData.CardBurnStyle : CardBurnStyle.ShuffleIntoLibrary;
			bool toLibrary = burnStyle == CardBurnStyle.AddToLibraryBottom
				? library.AddCardToBottom(card)
				: library.AddCardShuffled(sgame.rng, card);
			if (!toLibrary)
				card.Zone = TargetZone.Banished;
			sgame.RemoveEntity(card.Iid);

			if (presentation != null && presentation.IsActive)
			{
				int playerIndex = index;
				IID cardIid = card.Iid;
				int[] cgems, cmana, ctemp;
				CaptureMana(out cgems, out cmana, out ctemp);
				presentation.Sequence(iid, PresentationChannel.ManaBar, 0f, () =>
				{
					var p = GameController.GetPlayer(playerIndex);
					if (XDebug.Verify(p != null))
						p.UpdateMana(ManaBarBase.RefreshCause.Burn, cmana, ctemp, cgems);
					// The shown card leaves the hand for the library (or the game) as the rules moved it.
					var shown = p == null ? null : GameController.Instance.TryGetObject<Card>(cardIid);
					if (shown == null)
						return;
					TutorialController.OnBurnBegin(p, shown);
					shown.PrepareToCastOrBurn();
					p.Hand.Remove(shown);
					p.ManaBar?.OnBurned(shown);
					TutorialController.OnBurnEnd(p, shown);
					if (burnStyle == CardBurnStyle.AddToLibraryBottom)
						p.Library.AnimateAddCardBottom(shown, GameDatabase.UiData.BoardToLibraryTime, toLibrary, !toLibrary);
					else
						p.Library.AnimateAddCardShuffled(shown, GameDatabase.UiData.BoardToLibraryTime, toLibrary, !toLibrary);
				});
			}
		}
		#endregion

		#region Library
		/// <summary>
		/// Turns the top library entry into a card entity of this game, restoring the abilities the
		/// library remembered for it.
		/// </summary>
		SCard takeTopOfLibrary(SGame sgame)
		{
			// Returns null on an empty library or an invalid entry; the abilities the library
			// remembered are put on the new card and then forgotten, so they move with it.
			if (library.Count == 0)
				return null;
			var slib = library.Draw();
			if (!slib.iid.IsValid)
				return null;
			var scard = new SCard(sgame, slib.iid, slib.Guid, index, TargetZone.Library, slib.Flags, false, true);
			scard.BurnState = slib.BurnState;
			scard.SetRevealCardFace(slib.revealed);
			scard.AddPersistOutOfPlayAbilities(library.Recall(slib.iid));
			library.Forget(slib.iid);
			return scard;
		}

		/// <summary>
		/// Draws count cards. Drawing from an empty library deals the depletion damage, which then
		/// doubles. Returns how many cards reached the hand.
		/// </summary>
		public int DrawCardsFromLibrary(SGame sgame, int count, ISEntity sactor, IID sourceIid, float drawInterval, bool isStartingHand)
		{
			int drawn = 0;
			using (var presentation = Presentation.Build(sgame, "SPlayer.DrawCardsFromLibrary"))
			{
				for (int nn = 0; nn < count; ++nn)
				{
					// Example: with damage starting at 1, three empty draws cost 1, 2 and 4 health
					// and leave 8 stored, within Globals.MaxEmptyDrawDamage; an empty draw uses up
					// one of count but does not add to the result.
					if (library.Count == 0)
					{
						int delta = -emptyDrawDamage;
						emptyDrawDamage = XMath.Min(emptyDrawDamage * 2, Globals.MaxEmptyDrawDamage);
						ModifyHealth(sgame, sactor ?? this, ref delta, true, true);
						continue;
					}
					// A card hidden from this copy's player leaves the library unseen.
					var scard = takeTopOfLibrary(sgame);
					if (scard == null)
						continue;

					// Revealed to the drawing team before the Draw trigger and event run and
					// before it joins the hand.
					scard.RevealCardFaceAndStealthToTeam(sgame, index);
					SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.Draw, scard));
					ScenarioScript.FireEvent(GameScriptContext.Draw(sgame, this, scard, presentation));
					AddCardToHand(scard);
					// Without an active presentation, a reload still updates the client's card
					// tracker directly.
					if (presentation.IsActive)
						DrawCardPresent(sgame, scard, presentation);
					else if (sgame.IsPopulateOnReload)
						GameController.TrackCard(scard.owner, index, scard.Iid, scard.CardGuid, scard.BurnState, scard.Flags, scard.revealedStealth, CardTracker.TrackedZone.Hand);
					// The AddCardToHand trigger fires with the card itself as the source, once it
					// is in hand.
					SAbilities.TriggerAbilities(new SActivationContext(sgame, scard, Trigger.AddCardToHand, NullSEntity.Instance));
					++drawn;
				}
			}
			return drawn;
		}

		/// <summary>
		/// Moves up to count cards from the top of the library to the graveyard.
		/// </summary>
		public List<SCard> MillCards(SGame sgame, int count)
		{
			var milled = new List<SCard>();
			for (int nn = 0; nn < count; ++nn)
			{
				// An empty library does not stop the loop; later iterations find nothing, so fewer
				// cards than count may be returned.
				var scard = takeTopOfLibrary(sgame);
				if (scard == null)
					continue;
				SendCardToGraveyard(sgame, scard);
				milled.Add(scard);
			}
			return milled;
		}

		/// <summary>
		/// Card shown for the empty library: the depletion card valued at the damage of the
		/// (drawOffset + 1)th empty draw from now. It is not added to the game.
		/// </summary>
		public SCard CreateDepletionCard(int drawOffset)
		{
			var data = CardDatabase.Instance.DepletionCardData;
			if (data == null)
				return null;
			// Example: with emptyDrawDamage 4 and drawOffset 2 the card shows 16 (4, 8, 16, each
			// step capped); the counter itself is not changed.
			long damage = emptyDrawDamage;
			for (int nn = 0; nn < drawOffset; ++nn)
				damage = Math.Min(damage * 2, Globals.MaxEmptyDrawDamage);
			// Built with IID.Invalid, so it stands outside the game.
			var scard = new SCard(sgame, IID.Invalid, data.guid, index, TargetZone.Library, CardFlags.Generated, false, false);
			scard.ValueStore.Add("EmptyDrawDamage", damage);
			return scard;
		}
		#endregion

		#region Player modifiers
		public SPlayerModifierSlot GetPlayerModifierSlot(int slot)
		{
			return playerModifierSlots.IsValidIdx(slot) ? playerModifierSlots[slot] : null;
		}

		public SPlayerModifier GetPlayerModifier(int slot)
		{
			return playerModifiers.IsValidIdx(slot) ? playerModifiers[slot] : null;
		}

		public int GetOpenPlayerModifierSlotIndex()
		{
			// First null entry, or -1 when every slot is full.
			for (int ii = 0; ii < playerModifiers.Length; ++ii)
				if (playerModifiers[ii] == null)
					return ii;
			return -1;
		}

		/// <summary>
		/// The slot a stacking artifact must go to (one holding the same base card), or -1 when any
		/// slot may be chosen.
		/// </summary>
		public int GetCastPlayerModifierSlotIndex(SCard scard)
		{
			if (scard == null)
				return -1;
			var baseGuid = scard.BaseGuid;
			for (int ii = 0; ii < playerModifiers.Length; ++ii)
			{
				var pm = playerModifiers[ii];
				// Only a held modifier with the same base card that is itself a stacking artifact
				// forces the slot.
				if (pm != null && pm.BaseGuid == baseGuid && pm.HasEffectFlag(new CardEffectFlagSet(CardEffectFlag.StackingArtifact)))
					return ii;
			}
			return -1;
		}

		/// <summary>
		/// Places (or with null clears) a slot. With triggerEnterPlay the new modifier's summon
		/// and enter-play abilities fire.
		/// </summary>
		public void SetPlayerModifier(SGame sgame, SPlayerModifier playerModifier, int slot, bool triggerEnterPlay = false)
		{
			if (!XDebug.Verify(playerModifiers.IsValidIdx(slot), "Invalid player modifier slot {0}", slot))
				return;
			// The slot's previous occupant is simply overwritten here.
			playerModifiers[slot] = playerModifier;
			if (playerModifier == null)
				return;
			setSlotIndex(playerModifier, slot);
			if (triggerEnterPlay)
			{
				// The acting player is set first so the Summon and EnterPlay abilities run as this
				// seat.
				sgame.ActingPlayer = index;
				SAbilities.TriggerAbilities(new SActivationContext(sgame, playerModifier, new TriggerSet(Trigger.Summon, Trigger.EnterPlay), playerModifier, null));
			}
		}

		static void setSlotIndex(SPlayerModifier playerModifier, int slot)
		{
			// Walks the SubEntity chain so every modifier stacked under the top one records the
			// same slot.
			for (var pm = playerModifier; pm != null; pm = pm.SubEntity as SPlayerModifier)
				pm.SlotIndex = slot;
		}

		/// <summary>
		/// Takes a modifier off its slot; a stacked lower modifier takes its place, otherwise the
		/// modifiers above shift down.
		/// </summary>
		public void RemovePlayerModifier(SGame sgame, SPlayerModifier playerModifier)
		{
			int slot = Array.IndexOf(playerModifiers, playerModifier);
			if (!XDebug.Verify(slot >= 0, "Player modifier {0} not in a slot", playerModifier))
				return;
			// Read before the slot is cleared: a stacked lower modifier takes the slot over in
			// place.
			var lower = playerModifier.SubEntity as SPlayerModifier;
			playerModifiers[slot] = null;
			sgame.RemoveEntity(playerModifier.Iid);
			// Without a stack beneath, the gap is closed: removing A from [A, null, C] leaves [C,
			// null, null].
			if (lower != null)
				SetPlayerModifier(sgame, lower, slot, false);
			else
				ShiftPlayerModifiers();
		}

		public void ShiftPlayerModifiers()
		{
			// Compacts in place and keeps the order; to never passes from, so no held modifier is
			// overwritten.
			int to = 0;
			for (int from = 0; from < playerModifiers.Length; ++from)
			{
				var pm = playerModifiers[from];
				if (pm == null)
					continue;
				if (from != to)
				{
					playerModifiers[to] = pm;
					playerModifiers[from] = null;
					setSlotIndex(pm, to);
				}
				++to;
			}
		}

		/// <summary>
		/// Deals damage to the durability of every artifact; those worn out are destroyed.
		/// </summary>
		public void DealDamageToArtifacts(SGame sgame, int damage)
		{
			if (damage <= 0)
				return;
			var destroyed = new List<SPlayerModifier>();
			foreach (var pm in playerModifiers)
			{
				// Only modifiers of type PlayerModifier with a positive maximum durability take
				// damage; other entries are skipped.
				if (pm == null || pm.ActionTargetType != ActionTarget.Type.PlayerModifier || pm.MaxDurability <= 0)
					continue;
				pm.Durability = pm.Durability - damage;
				if (pm.Durability <= 0)
					destroyed.Add(pm);
			}
			// Destruction runs after the damage loop so the array is not changed while it is
			// walked; toDestroy is shared by the calls.
			List<SPlayerModifier.PlayerModifierToDestroy> toDestroy = null;
			foreach (var pm in destroyed)
			{
				var error = GameSimulator.SimulateDestroyPlayerModifier(sgame, pm, false, true, ref toDestroy);
				XDebug.Verify(error == null, "DealDamageToArtifacts: {0}", error);
			}
		}
		#endregion

		#region Abilities
		public bool AddAbility(SCardAbility ability, ref AddOrRemoveAbilityContext context)
		{
			if (!abilities.AddAbility(CardData, ability, ref context))
				return false;
			// Changes are announced through OnAddOrRemoveAbilities only when the add actually
			// succeeded; the sibling methods below follow the same pattern.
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
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (!abilities.RemoveAbilitySoft(CardData, abilityData, sourceIid, ref context, disable))
				return false;
			OnAddOrRemoveAbilities(ref context);
			return true;
		}

		public bool RemoveExpiredAbilities(ref SActivationContext activationContext, SCardAbility.Flags mask, ISEntity source)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (!abilities.RemoveExpiredAbilities(mask, source, ref context))
				return false;
			OnAddOrRemoveAbilities(ref context);
			return true;
		}

		public void UpdateConditionalAbilities(ref SActivationContext activationContext)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.UpdateConditionalAbilities(this, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		public void SuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.SuppressSourcedAbilities(this, source, abilityGuids, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		public void UnsuppressSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			if (abilities.UnsuppressSourcedAbilities(this, source, abilityGuids, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		public void RemoveSourcedAbilities(ref SActivationContext activationContext, IID source, HashSet<GUID> abilityGuids)
		{
			var context = new AddOrRemoveAbilityContext(ref activationContext, this);
			// Unlike the sibling methods, this one makes the seat the acting entity of the
			// context.
			context.ActivationContext.sactor = this;
			if (abilities.RemoveSourcedAbilities(this, source, abilityGuids, ref context))
				OnAddOrRemoveAbilities(ref context);
		}

		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
			SAbilities.TryScheduleOnAbilitiesChanged(ref context, this);
		}
		#endregion

		#region Turn
		/// <summary>
		/// Game start: puts the path and power relics named in the setup into play, has the board
		/// show them (or the default ones), and fires their enter-play abilities.
		/// </summary>
		public void Start(SGame sgame, Presentation presentation)
		{
			// Only the first Path and first Power card in the setup list are placed; other card
			// types and later ones of a kind already held are skipped.
			if (setupData != null && setupData.playerModifiers != null)
			{
				foreach (var guid in setupData.playerModifiers)
				{
					var data = CardDatabase.Instance.GetCardData(guid);
					if (data == null || (data.type != CardType.Path && data.type != CardType.Power))
						continue;
					if ((data.type == CardType.Path ? path : power) != null)
						continue;
					var scard = new SCard(sgame, guid, index, TargetZone.InPlay, CardFlags.None, false, true);
					scard.RevealAll(sgame);
					var relic = new SRelic(sgame, scard);
					if (data.type == CardType.Path)
						path = relic;
					else
						power = relic;
					PresentRelic(relic, presentation);
					// Each relic's EnterPlay abilities fire as soon as it is placed, with this
					// seat acting.
					sgame.ActingPlayer = index;
					SAbilities.TriggerAbilities(new SActivationContext(sgame, relic, Trigger.EnterPlay, relic));
				}
			}
			// Runs after placement, so defaults appear only for the relic kinds still empty.
			PresentDefaultRelics(presentation);
			// The setup's creatures in play from the start, one a lane from the player's first
			// (an invalid guid leaves its lane empty).
			if (setupData != null && setupData.StartingInPlayCards != null)
			{
				int laneLow, laneHigh;
				GetLaneIndexes(out laneLow, out laneHigh);
				for (int ii = 0; ii < setupData.StartingInPlayCards.Length; ++ii)
					if (setupData.StartingInPlayCards[ii].IsValid)
						GameSimulator.PlaceStartingCreature(sgame, this, laneLow + ii, setupData.StartingInPlayCards[ii], presentation);
			}
		}

		public void BeginPlayPhase(SGame sgame, bool activeTurn, bool draw)
		{
			if (activeTurn)
			{
				// Order matters: temporary mana is cleared and the pools refilled before the draw
				// and the BeginPlayPhase trigger, so they see fresh mana.
				EndTurnStage = EndTurnStage.None;
				IsBurnActionAvailable = true;
				CreaturesCreatedThisTurnCount = 0;
				for (int ii = 0; ii < ManaTypeCount; ++ii)
					manaTemp[ii] = 0;
				RefreshMana(sgame, false);
				// Both refreshes skip presenting; one combined mana update is queued right after.
				RefreshManaColored(sgame, false);
				presentMana(sgame, ManaBarBase.RefreshCause.Refresh);
				if (draw)
					DrawCardsFromLibrary(sgame, 1, this, IID.Invalid, 0f, false);
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginPlayPhase, this));
			}
			else
			{
				// A new opponent turn starts a fresh record of this seat's losses on it.
				HasCreaturedKilledDuringOpponentsTurn = false;
				SAbilities.TriggerAbilities(new SActivationContext(sgame, this, Trigger.BeginOpponentPlayPhase, this));
			}
			var context = new SActivationContext(sgame, this, activeTurn ? Trigger.BeginPlayPhase : Trigger.BeginOpponentPlayPhase, this);
			// Abilities that expire at the beginning of turn are removed after the phase triggers
			// fire, on both the active and the waiting seat.
			RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtBeginningOfTurn, NullSEntity.Instance);
		}

		public void EndPlayPhase(SGame sgame, bool activeTurn)
		{
			// End-of-phase abilities trigger before expiring abilities are removed, and temporary
			// mana lapses only for the active seat.
			SAbilities.TriggerAbilities(new SActivationContext(sgame, this, activeTurn ? Trigger.EndPlayPhase : Trigger.EndOpponentPlayPhase, this));
			var context = new SActivationContext(sgame, this, new TriggerSet(Trigger.EndPlayPhase, Trigger.EndOpponentPlayPhase), this);
			RemoveExpiredAbilities(ref context, SCardAbility.Flags.ExpiresAtEndOfTurn, NullSEntity.Instance);
			if (activeTurn)
			{
				for (int ii = 0; ii < ManaTypeCount; ++ii)
					manaTemp[ii] = 0;
				IsBurnActionAvailable = false;
			}
		}
		#endregion

		#region Presentation
		public Card PresentDrawCardInAirIntoHand(IID cardIid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
		{
			var cardData = CardDatabase.Instance.GetCardData(cardGuid);
			var player = GameController.GetPlayer(index);
			if (!XDebug.Verify(cardData != null && player != null))
				return null;
			// Builds a new client card and sends it into the hand; returns null when the card data
			// or the client player is missing.
			var card = Card.Instantiate(cardData);
			if (XDebug.Verify(card != null))
			{
				card.Init(cardIid, cardData, burnState, index, flags, revealed, revealedStealth, false, true);
				player.Hand.PutCardInHand(card, GameDatabase.UiData.BoardToHandTime);
			}
			return card;
		}

		/// <summary>Resume: a graveyard card is made straight on top of its player's graveyard.</summary>
		public Card PresentCardInGraveyard(IID cardIid, GUID cardGuid, BurnState burnState, uint revealed, uint revealedStealth, CardFlags flags)
		{
			var cardData = CardDatabase.Instance.GetCardData(cardGuid);
			var player = GameController.GetPlayer(index);
			var card = cardData != null && player != null ? Card.Instantiate(cardData) : null;
			if (XDebug.Verify(card != null))
			{
				card.Init(cardIid, cardData, burnState, index, flags, revealed, revealedStealth, false, true);
				player.Graveyard.Add(card, 0f);
			}
			return card;
		}

		/// <summary>
		/// Queues creation of the client card for scard through create (values captured now).
		/// </summary>
		public void CreateCardPresent(SGame sgame, SCard scard, Presentation presentation, Func<IID, GUID, BurnState, uint, uint, CardFlags, Card> create, string vfx = null, IID sourceIid = default(IID))
		{
			if (presentation == null || !presentation.IsActive || scard == null || create == null)
				return;
			// Every value is captured now, so the closure creates the card as it was when queued
			// even if scard changes before it runs.
			IID cardIid = scard.Iid;
			GUID cardGuid = scard.CardGuid;
			BurnState burnState = scard.BurnState;
			uint revealed = scard.revealed;
			uint revealedStealth = scard.revealedStealth;
			CardFlags flags = scard.Flags;
			// Abilities are cloned for the same reason.
			SAbilities abilities = scard.Abilities.Clone();
			presentation.Sequence(iid, PresentationChannel.FocusCard, 0f, () =>
			{
				Card card = create(cardIid, cardGuid, burnState, revealed, revealedStealth, flags);
				// A card hidden from this device keeps its card data's abilities, revealed to no one.
				if (Player.IsRevealedToLocalPlayer(revealed))
					card?.OverwriteAbilities(abilities);
			});
		}

		public void DrawCardPresent(SGame sgame, SCard scard, Presentation presentation)
		{
			if (presentation == null || !presentation.IsActive || scard == null)
				return;
			int playerIndex = index;
			IID cardIid = scard.Iid;
			GUID cardGuid = scard.CardGuid;
			BurnState burnState = scard.BurnState;
			uint revealed = scard.revealed;
			uint revealedStealth = scard.revealedStealth;
			CardFlags flags = scard.Flags;
			int owner = scard.owner;
			SAbilities abilities = scard.Abilities.Clone();
			presentation.Sequence(iid, PresentationChannel.FocusCard, 0f, () =>
			{
				// Reuses a client card that already exists for this IID, otherwise makes a new
				// one.
				var card = GameController.Instance.TryGetObject<Card>(cardIid);
				if (card != null)
					GameController.GetPlayer(playerIndex)?.Hand.PutCardInHand(card, GameDatabase.UiData.BoardToHandTime);
				else
					card = PresentDrawCardInAirIntoHand(cardIid, cardGuid, burnState, revealed, revealedStealth, flags);
				if (Player.IsRevealedToLocalPlayer(revealed))
					card?.OverwriteAbilities(abilities);
				if (card != null)
					GameController.TrackCard(owner, playerIndex, cardIid, cardGuid, burnState, flags, revealedStealth, CardTracker.TrackedZone.Hand);
			});
		}

		/// <summary>
		/// Resume: builds the client cards of the hand and the graveyard.
		/// </summary>
		public void Present(SGame sgame, Presentation presentation)
		{
			if (presentation == null || !presentation.IsActive)
				return;
			PresentRelic(path, presentation);
			PresentRelic(power, presentation);
			PresentDefaultRelics(presentation);
			foreach (var scard in hand)
				CreateCardPresent(sgame, scard, presentation, PresentDrawCardInAirIntoHand);
			foreach (var scard in graveyard.Cards)
				CreateCardPresent(sgame, scard, presentation, PresentCardInGraveyard);
			foreach (var playerModifier in playerModifiers)
				playerModifier?.Present(sgame, presentation);
		}

		/// <summary>
		/// Queues the board's path or power object taking the relic: its card is made as a path
		/// card under the relic's IID (values captured now).
		/// </summary>
		void PresentRelic(SRelic relic, Presentation presentation)
		{
			if (relic == null || relic.SCard == null || presentation == null || !presentation.IsActive)
				return;
			int playerIndex = index;
			// The kind is read from the action target type: anything other than Path is shown on
			// the Power object.
			bool isPath = relic.ActionTargetType == ActionTarget.Type.Path;
			IID relicIid = relic.Iid;
			IID cardIid = relic.SCard.Iid;
			CardData cardData = relic.CardData;
			int owner = relic.SCard.owner;
			CardFlags flags = relic.SCard.Flags;
			SAbilities abilities = relic.Abilities.Clone();
			presentation.Sequence(iid, 0f, () =>
			{
				var player = GameController.GetPlayer(playerIndex);
				RelicObject relicObject = player == null ? null : isPath ? (RelicObject)player.Path : player.Power;
				if (!XDebug.Verify(relicObject != null && cardData != null))
					return;
				// Paths and powers are both shown with a PathCard.
				var card = PathCard.Instantiate();
				if (!XDebug.Verify(card != null))
					return;
				card.Init(cardIid, cardData, owner, flags);
				card.OverwriteAbilities(abilities);
				relicObject.Init(player, relicIid, card, isPath ? player.PathTooltipTarget : player.PowerTooltipTarget);
			});
		}

		/// <summary>A seat without a path or power shows the database's default one.</summary>
		void PresentDefaultRelics(Presentation presentation)
		{
			if (presentation == null || !presentation.IsActive)
				return;
			if (path == null)
				PathObject.CreateDefault(presentation, this);
			if (power == null)
				PowerObject.CreateDefault(presentation, this);
		}

		/// <summary>
		/// Resume: refreshes the mana bar once the zones are populated.
		/// </summary>
		public void PostPresent(SGame sgame, Presentation presentation)
		{
			if (presentation == null || !presentation.IsActive)
				return;
			PresentPhaseState(sgame, presentation, true);
		}

		public void PresentPhaseState(SGame sgame, Presentation presentation, bool resume)
		{
			if (presentation == null || !presentation.IsActive)
				return;
			int playerIndex = index;
			int[] cgems, cmana, ctemp;
			// Queues the mana bar refresh that follows populating the zones, with the counts taken
			// now.
			CaptureMana(out cgems, out cmana, out ctemp);
			presentation.Sequence(iid, PresentationChannel.ManaBar, 0f, () =>
			{
				var p = GameController.GetPlayer(playerIndex);
				if (p != null)
					p.UpdateMana(ManaBarBase.RefreshCause.Refresh, cmana, ctemp, cgems);
			});
		}
		#endregion

		#region Clone
		public SPlayer Clone(SGame sgame, bool limitedInformation, int povPlayer)
		{
			// Fields are copied through the private constructor into a clone bound to the target
			// game, which registers it unless that IID is already taken there.
			var clone = new SPlayer();
			clone.sgame = sgame;
			clone.setupData = setupData;
			clone.iid = iid;
			clone.index = index;
			clone.IsAi = IsAi;
			clone.curHealth = curHealth;
			clone.maxHealth = maxHealth;
			clone.mana = (int[])mana.Clone();
			clone.manaGems = (int[])manaGems.Clone();
			clone.manaTemp = (int[])manaTemp.Clone();
			clone.IsBurnActionAvailable = IsBurnActionAvailable;
			clone.EndTurnStage = EndTurnStage;
			clone.CreaturesCreatedThisTurnCount = CreaturesCreatedThisTurnCount;
			clone.HasCreaturedKilledDuringOpponentsTurn = HasCreaturedKilledDuringOpponentsTurn;
			clone.emptyDrawDamage = emptyDrawDamage;
			clone.conceded = conceded;
			// abilities and the library use CoW, the library also given limitedInformation and
			// povPlayer; hand cards, graveyard, relics and modifiers are cloned.
			clone.abilities = abilities.CoW();
			if (sgame != null && !sgame.Entities.ContainsKey(iid))
				sgame.AddEntityClone(iid, clone);

			clone.hand = new List<SCard>(hand.Count);
			foreach (var card in hand)
			{
				var ccard = card.Clone(sgame);
				// Any part that fails to clone makes the whole method return null.
				if (ccard == null)
					return null;
				clone.hand.Add(ccard);
				if (ccard.IsTriggeredFromHand)
					XList.GetAndCreateIfNull(ref clone.cardsTriggeredFromHand).Add(ccard);
			}
			// The shown hand order is copied as is, not rebuilt from the cloned hand.
			clone.vishand = new List<IID>(vishand);

			clone.library = library.CoW(sgame, clone, limitedInformation, povPlayer);
			clone.graveyard = graveyard.Clone(sgame, clone);
			if (path != null && (clone.path = path.Clone(sgame)) == null)
				return null;
			if (power != null && (clone.power = power.Clone(sgame)) == null)
				return null;

			clone.playerModifiers = new SPlayerModifier[playerModifiers.Length];
			for (int ii = 0; ii < playerModifiers.Length; ++ii)
			{
				if (playerModifiers[ii] == null)
					continue;
				if ((clone.playerModifiers[ii] = playerModifiers[ii].Clone(sgame)) == null)
					return null;
			}
			// Slots are rebuilt after the array exists so they match its length.
			clone.buildSlots(sgame);
			clone.badbad = badbad.Clone(sgame);
			return clone;
		}
		#endregion

		#region Checksum
		public uint Checksum(uint cur, ChecksumFlags checksumFlags)
		{
			uint crc = cur;
			// The IID is left out when IgnoreIid is set; the order of the Add calls defines the
			// checksum, so Print must follow exactly the same sequence.
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				crc = CRC32.Add((uint)iid, crc);
			crc = CRC32.Add(index, crc);
			crc = CRC32.Add(curHealth, crc);
			crc = CRC32.Add(maxHealth, crc);
			for (int ii = 0; ii < ManaTypeCount; ++ii)
			{
				crc = CRC32.Add(mana[ii], crc);
				crc = CRC32.Add(manaGems[ii], crc);
				crc = CRC32.Add(manaTemp[ii], crc);
			}
			crc = CRC32.Add(IsBurnActionAvailable, crc);
			crc = CRC32.Add((int)EndTurnStage, crc);
			crc = CRC32.Add(CreaturesCreatedThisTurnCount, crc);
			crc = CRC32.Add(HasCreaturedKilledDuringOpponentsTurn, crc);
			crc = CRC32.Add(emptyDrawDamage, crc);
			crc = CRC32.Add(conceded, crc);
			crc = abilities.Checksum(crc, checksumFlags);
			// The hand count is hashed before the cards, so hands of different sizes give
			// different input streams.
			crc = CRC32.Add(hand.Count, crc);
			foreach (var card in hand)
				crc = card.Checksum(crc, checksumFlags);
			crc = library.Checksum(crc, checksumFlags);
			crc = graveyard.Checksum(crc, checksumFlags);
			if (path != null)
				crc = path.Checksum(crc, checksumFlags);
			if (power != null)
				crc = power.Checksum(crc, checksumFlags);
			foreach (var pm in playerModifiers)
				if (pm != null)
					crc = pm.Checksum(crc, checksumFlags);
			crc = badbad.Checksum(crc, checksumFlags);
			return crc;
		}

		public uint Print(StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
		{
			uint crc = cur;
			if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0)
				strb.AppendFormat("iid: {0} [{1:x}]\n", (uint)iid, crc = CRC32.Add((uint)iid, crc));
			strb.AppendFormat("index: {0} [{1:x}]\n", index, crc = CRC32.Add(index, crc));
			strb.AppendFormat("curHealth: {0} [{1:x}]\n", curHealth, crc = CRC32.Add(curHealth, crc));
			strb.AppendFormat("maxHealth: {0} [{1:x}]\n", maxHealth, crc = CRC32.Add(maxHealth, crc));
			for (int ii = 0; ii < ManaTypeCount; ++ii)
			{
				// All three values of a type are added before its line is written, so the printed
				// hash is the one after the whole type.
				crc = CRC32.Add(mana[ii], crc);
				crc = CRC32.Add(manaGems[ii], crc);
				crc = CRC32.Add(manaTemp[ii], crc);
				strb.AppendFormat("mana {0}: {1}/{2}+{3} [{4:x}]\n", (ManaType)ii, mana[ii], manaGems[ii], manaTemp[ii], crc);
			}
			strb.AppendFormat("IsBurnActionAvailable: {0} [{1:x}]\n", IsBurnActionAvailable, crc = CRC32.Add(IsBurnActionAvailable, crc));
			strb.AppendFormat("EndTurnStage: {0} [{1:x}]\n", EndTurnStage, crc = CRC32.Add((int)EndTurnStage, crc));
			strb.AppendFormat("CreaturesCreatedThisTurnCount: {0} [{1:x}]\n", CreaturesCreatedThisTurnCount, crc = CRC32.Add(CreaturesCreatedThisTurnCount, crc));
			strb.AppendFormat("HasCreaturedKilledDuringOpponentsTurn: {0} [{1:x}]\n", HasCreaturedKilledDuringOpponentsTurn, crc = CRC32.Add(HasCreaturedKilledDuringOpponentsTurn, crc));
			strb.AppendFormat("emptyDrawDamage: {0} [{1:x}]\n", emptyDrawDamage, crc = CRC32.Add(emptyDrawDamage, crc));
			strb.AppendFormat("conceded: {0} [{1:x}]\n", conceded, crc = CRC32.Add(conceded, crc));
			crc = abilities.Print(strb, crc, checksumFlags);
			strb.AppendFormat("Hand: {0} [{1:x}]\n", hand.Count, crc = CRC32.Add(hand.Count, crc));
			foreach (var card in hand)
				crc = card.Print(strb, crc, checksumFlags);
			crc = library.Print(strb, crc, checksumFlags);
			crc = graveyard.Print(strb, crc, checksumFlags);
			if (path != null)
			{
				strb.Append("Path:\n");
				crc = path.Print(strb, crc, checksumFlags);
			}
			if (power != null)
			{
				strb.Append("Power:\n");
				crc = power.Print(strb, crc, checksumFlags);
			}
			for (int ii = 0; ii < playerModifiers.Length; ++ii)
			{
				if (playerModifiers[ii] == null)
					continue;
				strb.AppendFormat("PlayerModifier[{0}]:\n", ii);
				crc = playerModifiers[ii].Print(strb, crc, checksumFlags);
			}
			crc = badbad.Print(strb, crc, checksumFlags);
			// Recomputes Checksum from the same start value and reports any difference, which
			// shows the two walks no longer match.
			XDebug.Verify(crc == Checksum(cur, checksumFlags), "Checksum mismatch in SPlayer.Print");
			return crc;
		}
		#endregion

		#region Json
		/// <summary>
		/// First pass: rebinds to the game and restores this seat's own entities.
		/// </summary>
		public bool OnAfterJsonDeserialize1Self(SGame sgame)
		{
			// First of two restore passes: it rebinds references and registers this seat;
			// OnAfterJsonDeserialize2Post runs separately afterwards.
			this.sgame = sgame;
			if (!XDebug.Verify(sgame.GameSetup != null && sgame.GameSetup.players.IsValidIdx(index), "Player deserialization invalid index {0}", index))
				return false;
			// Setup, AI flag and IID come from the game setup by index rather than from the saved
			// data.
			setupData = sgame.GameSetup.players[index];
			IsAi = setupData.isAi;
			iid = sgame.CreateStaticIID(SGame.StaticIIDType.Player, index);
			// A seat already registered under this IID fails the restore.
			if (!XDebug.Verify(sgame.GetEntity<SEntity>(iid) == null, "Player deserialization Iid duplication"))
				return false;
			sgame.RestoreEntity(iid, this);

			// Mana arrays of the wrong length are resized: extra entries are dropped and missing
			// ones start at 0.
			if (mana == null || mana.Length != ManaTypeCount) mana = resize(mana);
			if (manaGems == null || manaGems.Length != ManaTypeCount) manaGems = resize(manaGems);
			if (manaTemp == null || manaTemp.Length != ManaTypeCount) manaTemp = resize(manaTemp);
			XList.GetAndCreateIfNull(ref hand);
			// vishand is not serialized, so it is rebuilt in hand order.
			vishand = new List<IID>(hand.Count);
			if (playerModifiers == null)
				playerModifiers = new SPlayerModifier[XMath.Clamp(setupData.PlayerModifiersMax, 0, Globals.MaxPlayerModifiers)];
			buildSlots(sgame);

			if (library == null)
				library = new SLibrary(sgame, this, null);
			else if (!library.OnAfterJsonDeserialize1Self(sgame, this))
				return false;
			if (graveyard == null)
				graveyard = new SGraveyard(sgame, this);
			else if (!graveyard.OnAfterJsonDeserialize1Self(sgame, this))
				return false;

			// ownMask holds only this seat's bit, e.g. 0b100 for index 2, and is passed to each
			// hand card's restore.
			uint ownMask = 1u << index;
			foreach (var card in hand)
			{
				if (!XDebug.Verify(card != null))
					return false;
				card.Zone = TargetZone.Hand;
				if (!card.OnAfterJsonDeserialize1Self(sgame, this, ownMask, 0))
					return false;
				vishand.Add(card.Iid);
			}
			if (path != null && !path.OnAfterJsonDeserialize1Self(sgame, this))
				return false;
			if (power != null && !power.OnAfterJsonDeserialize1Self(sgame, this))
				return false;
			foreach (var pm in playerModifiers)
				if (pm != null && !pm.OnAfterJsonDeserialize1Self(sgame, this))
					return false;
			if (!badbad.OnAfterJsonDeserialize1Self(this))
				return false;
			return abilities.OnAfterJsonDeserialize1Self(sgame, this);
		}

		public bool OnAfterJsonDeserialize2Post(SGame sgame)
		{
			if (!library.OnAfterJsonDeserialize2Post(sgame, this) || !graveyard.OnAfterJsonDeserialize2Post(sgame, this))
				return false;
			// cardsTriggeredFromHand is rebuilt from scratch, each card added only after its own
			// second pass has run.
			cardsTriggeredFromHand = null;
			foreach (var card in hand)
			{
				if (!card.OnAfterJsonDeserialize2Post(sgame, this))
					return false;
				if (card.IsTriggeredFromHand)
					XList.GetAndCreateIfNull(ref cardsTriggeredFromHand).Add(card);
			}
			if (path != null && !path.OnAfterJsonDeserialize2Post(sgame, this))
				return false;
			if (power != null && !power.OnAfterJsonDeserialize2Post(sgame, this))
				return false;
			foreach (var pm in playerModifiers)
				if (pm != null && !pm.OnAfterJsonDeserialize2Post(sgame, this))
					return false;
			if (!badbad.OnAfterJsonDeserialize2Post(this))
				return false;
			return abilities.OnAfterJsonDeserialize2Post(sgame, this);
		}

		static int[] resize(int[] src)
		{
			var dst = new int[ManaTypeCount];
			// Copies as many entries as fit; a 3-long array resized to a count of 5 keeps its 3
			// values and pads with 0.
			if (src != null)
				Array.Copy(src, dst, Math.Min(src.Length, ManaTypeCount));
			return dst;
		}
		#endregion

		public override string ToString()
		{
			return Desc;
		}
	}
}
