/*
 * Holds player-data helpers and the small types built around a player record. The extension
 * methods reset daily bonus counters once per refresh boundary and derive a gold cap from total
 * spend. The adapter lets an IPlayerData stand where the game expects an ISEntity, answering every
 * query with an empty or sentinel value. DeckCardback checks a chosen background and trim against
 * the player's unlocked set and partner flag, and PlayStats keeps per-match-type wins and a
 * clamped brawl run. UserSettings keeps tooltip hide bits keyed through a static ability-to-index
 * table; HasShowTooltipSetting reads that table with no null check, so Init must run before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	//------------------------------------------------------------------------------

	public static class IPlayerDataExtensions
	{
		/// <summary>
		/// Resets the counters only when the stored refresh time is older than the latest boundary
		/// from game settings, and then returns true; a second call in the same period returns
		/// false and changes nothing.
		/// </summary>
		public static bool RefreshDailyRewards(this IPlayerData playerData, DateTime serverTimeUtc, GameSettings gameSettings)
		{
			DateTime nextRefreshTime = gameSettings.GetLastRewardsRefreshTime(serverTimeUtc);
			// Using >= makes repeated calls within one period a no-op, and a stored time later
			// than the boundary also counts as already refreshed.
			if (playerData.LastBonusRefreshTime >= nextRefreshTime)
				return false;

			playerData.LastBonusRefreshTime = nextRefreshTime;
			playerData.PveBonusEarnedToday = 0;
			playerData.PvpBonusEarnedToday = 0;
			playerData.PersistentBonusEarnedToday = 0;
			playerData.DailyWins = 0;

			return true;
		}

		public static int MaxGold(this IPlayerData playerData)
		{
			// Spend is rounded up to whole dollars before scaling. For example, TotalSpendUsd
			// 12.30 gives ceiling 13, then 13,000, so the cap is 63,000.
			int amountOver50k = (int)System.Math.Ceiling(playerData.TotalSpendUsd) * 1000;
			return 50000 + amountOver50k;
		}
	}

	// adapter that allows us to replace the entire deck and set of playable cards in situations such as mp sim if needed.
	// remember, Implements interface should always return false .
	internal class PlayerDataSEntityAdapter : ISEntity
	{
		public readonly IPlayerData PlayerData;

		public PlayerDataSEntityAdapter(IPlayerData playerData)
		{
			// Keeps the given reference, so the wrapped player data is read live rather than
			// snapshotted.
			this.PlayerData = playerData;
		}

		/// <summary>
		/// The identity members return Invalid, -1 or null, so game code sees an entity with no
		/// card, player, team or lane.
		/// </summary>
		public IID Iid => IID.Invalid;

		public string Desc => "PlayerDataSEntityAdapter";

		public int GetPlayerIdx(SGame sgame) => -1;

		public int GetTeamIndex(SGame sgame) => -1;

		public bool HasCard => false;

		public SCard SCard => null;

		public GUID CardGuid => GUID.Invalid;

		public CardData CardData => null;

		public TargetZone Zone => TargetZone.InPlay;

		/// <summary>
		/// Each call returns a ref into a newly created dummy object, so writes made through it are
		/// not kept between calls.
		/// </summary>
		public ref SAbilities Abilities => ref (new SAbilitiesDummy()).Abilities;

		public int Lane => -1;

		public ActionTarget.Type ActionTargetType => ActionTarget.Type.None;

		public ActionTarget BuildActionTarget() => ActionTarget.None;

		public bool AddAbility(ref SActivationContext context, SCardAbility ability) => false;

		public void OnAddOrRemoveAbilities(ref AddOrRemoveAbilityContext context)
		{
		}

		/// <summary>
		/// The value store is declared as not implemented, and both store views return the default
		/// value.
		/// </summary>
		bool ISEntity.ImplementsValuesStore => false;

		SValueStore ISEntity.ValueStoreImmutable => default(SValueStore);

		SValueStore ISEntity.ValueStoreMutable => default(SValueStore);

		public bool HasEffectFlag(CardEffectFlagSet flag) => false;

		/// <summary>
		/// Returns the running checksum unchanged, so the adapter adds nothing to game checksums.
		/// </summary>
		public uint Checksum(uint cur, ChecksumFlags checksumFlags) => cur;

		public override string ToString() => "PlayerDataSEntityAdapter";
	}

	//------------------------------------------------------------------------------

	[Readable] // so that we can send the struct in a packet
	public struct DeckCardback
	{
		public GUID CardbackBackground;
		public GUID CardbackTrim;

		//---

		public static bool operator ==(DeckCardback a, DeckCardback b) => a.CardbackBackground == b.CardbackBackground && a.CardbackTrim == b.CardbackTrim;
		public static bool operator !=(DeckCardback a, DeckCardback b) => a.CardbackBackground != b.CardbackBackground || a.CardbackTrim != b.CardbackTrim;

		public override bool Equals(object obj)
		{
			if (!(obj is DeckCardback))
				return false;

			return this == (DeckCardback)obj;
		}

		/// <summary>
		/// XOR of both GUID hashes keeps the hash consistent with ==, which compares the same two
		/// fields.
		/// </summary>
		public override int GetHashCode() => CardbackBackground.GetHashCode() ^ CardbackTrim.GetHashCode();

		public DeckCardback(GUID background, GUID trim)
		{
			CardbackBackground = background;
			CardbackTrim = trim;
		}

		/// <summary>
		/// Returns null on success or a message naming the first failing part; the background is
		/// checked before the trim. It may also rewrite the cardback through the ref: a partner
		/// background or trim chosen by a non-partner is reset to GUID.Invalid rather than
		/// rejected. GUID.Invalid itself always passes as "no selection".
		/// </summary>
		public static string ValidateCardback(IPlayerData playerData, ref DeckCardback cardback)
		{
			if (playerData == null)
				return "invalid player data";

			HashSet<GUID> unlocked = playerData.UnlockedCardbacks;
			if (null == unlocked)
				return "no unlocked cardbacks";

			// When the cardback database is unavailable, partner items get no special case and
			// must be in the unlocked set like any other.
			CardbackDatabase cbdb = MTSingleton<WorldDatabase>.Instance.GetCardbacks();
			if (cbdb != null && cardback.CardbackBackground == cbdb.PartnerCardback)
			{
				// set to null if not partner.
				if ((playerData.Flags & PlayerDataStatusFlags.Partner) == 0)
					cardback.CardbackBackground = GUID.Invalid;
			}
			else if (cardback.CardbackBackground != GUID.Invalid && !unlocked.Contains(cardback.CardbackBackground))
				return "Invalid card background";

			if (cbdb != null && cardback.CardbackTrim == cbdb.PartnerCardtrim)
			{
				// set to null if not partner.
				if ((playerData.Flags & PlayerDataStatusFlags.Partner) == 0)
					cardback.CardbackTrim = GUID.Invalid;
			}
			else if (cardback.CardbackTrim != GUID.Invalid && !unlocked.Contains(cardback.CardbackTrim))
				return "Invalid card trim";

			return null;
		}
	}

	//---

	public class DeckDigest
	{
		public DBID Dbid;
		public string Name;
		public GUID Art;
		public uint Count;
		public GUID PathCard;
		public GUID PowerCard;
		public uint CardColorFlags;
		public DeckFlags Flags;
		public uint W;
		public uint L;
		public uint T;

		public DeckDigest(DBID dbid, string name, GUID art)
		{
			Dbid = dbid;
			Name = name;
			Art = art;
		}

		public bool IsStandardLegal => (Flags & DeckFlags.StandardLegal) != 0;
		public bool IsPhantom => (Flags & DeckFlags.Phantom) != 0;
		public bool IsFeatured => (Flags & DeckFlags.Featured) != 0;

		/// <summary>
		/// A deck must be standard legal; a phantom deck is equippable only while the client's
		/// QModeEnabled is on.
		/// </summary>
		public bool IsEquippable => IsStandardLegal && (!IsPhantom || ClientController.Instance.QModeEnabled);
	}

  public struct PlayStats
  {
    public Dictionary<MatchType, int> WinsByMatchType;
		/// <summary>
		/// Returns zero until the first win creates the dictionary.
		/// </summary>
		public int Wins => WinsByMatchType == null ? 0 : WinsByMatchType.Values.Sum();

    public int BrawlS;
    public int BrawlT;

    public const int MaxBrawlS = 3;
    public const int MinBrawlS = -8;

		/// <summary>
		/// PlayStats is a struct, so calling this on a copy, such as a value read from a
		/// collection, changes only that copy.
		/// </summary>
		public void RecordWin(MatchType matchType)
    {
      if (WinsByMatchType == null)
        WinsByMatchType = new Dictionary<MatchType, int>();

			int wins = WinsByMatchType.GetOrAdd(matchType);
			WinsByMatchType[matchType]  = wins + 1;

			// Only brawl wins also move the brawl counters; other match types update just the
			// per-type count.
			if (matchType == MatchType.Brawl)
				recordBrawlWin();
    }

		/// <summary>
		/// BrawlT counts consecutive brawl wins and is first raised to 0 if negative. On the third
		/// win it resets, and BrawlS goes up by one within [MinBrawlS, MaxBrawlS]. For example,
		/// BrawlT 2 and BrawlS 3 give BrawlT 0 and BrawlS 3 (capped).
		/// </summary>
		public void recordBrawlWin()
		{
			if(BrawlT < 0)
				BrawlT = 0;

			BrawlT++;
			if (BrawlT == 3)
			{
				BrawlT = 0;
				BrawlS = XMath.Clamp(BrawlS + 1, MinBrawlS, MaxBrawlS);
			}
		}

		/// <summary>
		/// A loss clears any positive win run and lowers BrawlS by one, floored at -8. For example,
		/// BrawlS -8 stays -8.
		/// </summary>
		public void RecordBrawlLoss()
		{
			if(BrawlT > 0)
        BrawlT = 0;

			BrawlS = XMath.Clamp(BrawlS - 1, MinBrawlS, MaxBrawlS);
		}		
    
    /// <summary>
    /// Exposes BrawlS directly, so it ranges from -8 to 3.
    /// </summary>
    public int BrawlLevelModifier => this.BrawlS;

	}

  [Readable] // so that we can send the struct in a packet
  public class UserSettings
  {
    public uint LastSavedCRC { get; set; }

		[OmitIfDefault]
    public Dictionary<int, ulong> Tooltips; // null by default
		[OmitIfDefault]
		public bool DisableAutoDeckPrestigeUpgrade; // if true, do not auto upgrade while equipped.  default false
		[OmitIfDefault]
		public int PrivacySetting; // uses profanity filter

		/// <summary>
		/// Folds the tooltip count, each key and value, the auto-upgrade flag and the privacy
		/// setting into one CRC; the count, the keys and the privacy setting are added as floats. A
		/// null Tooltips dictionary contributes no entries.
		/// </summary>
		public uint CalculateCRC()
		{
			uint ret = 0;

			if (Tooltips != null)
			{
				ret = CRC32.Add((float)Tooltips.Count, ret);
				foreach (KeyValuePair<int, ulong> kvp in Tooltips)
				{
					ret = CRC32.Add((float)kvp.Key, ret);
					ret = CRC32.Add(kvp.Value, ret);
				}
			}
			ret = CRC32.Add(DisableAutoDeckPrestigeUpgrade, ret);
			ret = CRC32.Add((float)PrivacySetting, ret);

			return ret;
		}

		public void OnReceive()
		{
			// Records the CRC of the state just received, so a later CalculateCRC result that
			// differs from LastSavedCRC indicates local edits.
			this.LastSavedCRC = this.CalculateCRC();
		}

		//---

		public static void Init(CardAbilityDatabase abilitydb)
    {
      if (!XDebug.Verify(abilitydb != null))
				return;

      lock (abilitydb)
      {
        // Maps each named ability's GUID to a fixed index from 0 to 39, and these indices are the
        // bit positions used in Tooltips. A name not found in the database fails its verify and
        // gets no entry.
        abilityToFlagLookup = new Dictionary<GUID, int>();
        int maxIndex = 0;
        init(abilitydb, abilityToFlagLookup, "Stealth", 0, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Pawn", 1, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Invulnerable", 2, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Defender", 3, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Backline", 4, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Agile", 5, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Warded", 6, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "DamageReduction", 7, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Frailty", 8, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Swift", 9, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Haste", 10, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "FirstStrike", 11, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "DoubleStrike", 12, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Overrun", 13, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "DeathTouch", 14, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Piercing", 15, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Blast", 16, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Slayer", 17, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Regenerate", 18, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "LifeLink", 19, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Teleport", 20, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Immobile", 21, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Stunned", 22, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Focused", 23, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Unsilenceable", 24, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Silenced", 25, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Blight", 26, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Awaken", 27, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Demise", 28, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Banish", 29, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Breach", 30, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Sap", 31, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Empower", 32, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "ActionCost", 33, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Energy", 34, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "RestoreAction", 35, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Divination", 36, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Pursuit", 37, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "Sacrifice", 38, ref maxIndex);
        init(abilitydb, abilityToFlagLookup, "EnergyActionCost", 39, ref maxIndex);
      }
    }

    private static void init(CardAbilityDatabase abilitydb, Dictionary<GUID, int> lookup, string abilityName, int flagIndex, ref int maxIndex)
    {
      CardAbilityData cad = abilitydb.GetByName(abilityName);
      if (XDebug.Verify(null != cad && GUID.Invalid != cad.guid))
      {
        // Dictionary.Add throws if two names resolve to the same GUID.
        lookup.Add(cad.guid, flagIndex);
        if (flagIndex > maxIndex)
          maxIndex = flagIndex;
      }
    }

    public static bool HasShowTooltipSetting(GUID abilityguid) => abilityToFlagLookup.ContainsKey(abilityguid);

    /// <summary>
    /// Stores hide bits: a set bit means hidden, and a clear bit or a missing word means shown.
    /// GUIDs absent from the lookup are ignored. Showing with no dictionary returns early, because
    /// shown is already the default.
    /// </summary>
    public void SetShowTooltip(GUID abilityguid, bool value)
    {
      int show = 0;
      if (!XDebug.Verify(null != abilityToFlagLookup && abilityToFlagLookup.TryGetValue(abilityguid, out show)))
        return;

      if (null == Tooltips)
      {
        if (value) // default is show, no need to create dict
          return;
        Tooltips = new Dictionary<int, ulong>();
      }

      // Each ulong word holds 64 flags. For example, index 39 gives word 0, bit 39.
      int index = show / 64;
      int subIndex = show % 64;

      ulong showbits;
      if (!Tooltips.TryGetValue(index, out showbits))
      {
        // if value==false then show value is 0. Otherwise, value==true, so since it wasn't in the dictionary, all are true already. 
        if (!value)
          Tooltips.Add(index, 1UL << subIndex);
      }
      else // if value==false, toggle on the bit. otherwise toggle off the bit.
      {
        // Showing clears the bit but leaves the word in the dictionary, even when it becomes zero.
        if (!value)
          Tooltips[index] = showbits | (1UL << subIndex);
        else
          Tooltips[index] = showbits & ~(1UL << subIndex);
      }
    }

    /// <summary>
    /// Unlike SetShowTooltip, this first replaces the GUID with the ability's EquivGuid when it has
    /// one. It returns true (shown) when the ability, its lookup entry, the dictionary or the word
    /// is missing.
    /// </summary>
    public bool GetShowTooltip(GUID abilityguid)
    {
			int show;
      CardAbilityData cad = MTSingleton<CardAbilityDatabase>.Instance.GetCardAbilityData(abilityguid);
      if (!XDebug.Verify(null != cad)) // if we don't know the ability, that's an error, 
        return true;  // on premise that it means the PlayerData is stale from an ability that no longer exists; in which case it shouldn't hurt, and when it gets an update it'll go away.
      else if (cad.EquivGuid != GUID.Invalid)
        abilityguid = cad.EquivGuid;
      if(!XDebug.Verify(null != abilityToFlagLookup) || !abilityToFlagLookup.TryGetValue(abilityguid, out show))
        return true; // same as above
      else if (null == Tooltips)
				return true; // same as above;

			int index = show / 64;
      ulong showbits;
      if (!Tooltips.TryGetValue(index, out showbits))
        return true; // same as above;
			int subIndex = show % 64;
      // A set bit means the tooltip is hidden, so the result is true only when that bit is clear.
      return (showbits & (1UL << subIndex)) == 0;
    }

		/// <summary>
		/// Shared by all instances and null until Init runs.
		/// </summary>
		static Dictionary<GUID, int> abilityToFlagLookup;
	}
}
