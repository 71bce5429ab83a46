/*
 * SDraft runs a server-side card draft. An SDraftParameters, loaded from a JSON resource, sorts
 * the card database into pools by rarity or relic kind, and each round deals options from those
 * pools. Pick checks a player's choice against the CurrentPicks bitmask, adds the option's cards
 * to the collection or the relics, and deals the next round once enough options are taken.
 * ConstructDeck then builds a deck of at least MinDeckSize cards from the most common colors.
 * Init, or the constructor, must run before DealOptions, and DealOptions must run before Pick.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
  #region SDraft

  /// <summary>
  /// This is server-side code to manage drafting, do not use for player-side user interface.
  /// </summary>
  [System.Serializable]
  public class SDraft {
    /// <summary>
    /// Both read through parameters, so they need Init to have been given non-null parameters.
    /// </summary>
    public int TargetRounds { get { return parameters.TargetRounds; } }
    public int MinDeckSize { get { return parameters.MinDeckSize; } }

    /// <summary>
    /// NonSerialized fields are skipped by serialization, so after loading they stay null until
    /// Init supplies them again.
    /// </summary>
    [NonSerialized]
    private SDraftParameters parameters = null;

    [NonSerialized]
    private HashSet<GUID> relics;

    public HashSet<GUID> Relics { get { return relics; } }

    [NonSerialized]
    private CardList collection;

    public CardList Collection { get { return collection; } }

    /// <summary>
    /// Init replaces rng only when given a non-null one, so an Init call with null keeps the
    /// existing generator.
    /// </summary>
    [DoNotTransmit]
    public Util.Rng rng;

    [NonSerialized]
    private List<int> colorWeights;

    public List<int> ColorWeights {
      get { return colorWeights; }
      set { colorWeights = value; }
    }

    [DoNotTransmit]
    private HashSet<ManaType> availableColors;

    /// <summary>
    /// Done needs a collection; with TargetRounds 26 the draft is done once Round reaches 26.
    /// </summary>
    public bool Done { get { return collection != null && Round >= TargetRounds; } }
    /// <summary>
    /// True when there are no parameters or no pool for this round, for example past the last pool,
    /// or when the pool's Picks cover every slot.
    /// </summary>
    public bool DisplayOnly { get {
        if (parameters != null) {
          var pool = parameters.GetDraftPool(Round);
          return pool == null || pool.DisplayOnly;
        }
        return true;
      } }

    /// <summary>
    /// One list of card GUIDs per slot of the round's pool; the first GUID is the top card that
    /// Pick matches against.
    /// </summary>
    public List<List<GUID>> CurrentOptions;
    /// <summary>
    /// Bit i is set once option i has been taken; DealOptions resets it to 0.
    /// </summary>
    public uint CurrentPicks;// A binary for each option to indicate whether it has been selected
    public int Round;

    [NonSerialized]
    private Action onPickAction;
    /// <summary>
    /// Invoked after every accepted pick, once Round and the options are already updated.
    /// </summary>
    public Action OnPickAction {
      set { onPickAction = value; }
    }

    [NonSerialized]
    private Dictionary<GUID, uint> availablePrestigeCards = null;
    public Dictionary<GUID, uint> AvailablePrestigeCards { set { availablePrestigeCards = value; } }

    /// <summary>
    /// Leaves every field at its default; Init must run before use.
    /// </summary>
    private SDraft() { }

    /// <summary>
    /// Round is set before Init, which does not touch it.
    /// </summary>
    public SDraft(Util.Rng rng, SDraftParameters parameters, HashSet<GUID> relics, CardList collection, List<int> cweights, HashSet<ManaType> availableColors,
                  Dictionary<GUID, uint> prestigeCards, int round = 0) {
      this.Round = round;
      Init(rng, parameters, relics, collection, cweights, availableColors, prestigeCards, null);
    }

    /// <summary>
    /// Cards counted per burn value, indexed 0 to 6; Init fills it and AddCard adds to it.
    /// </summary>
    [NonSerialized]
    private int[] cardCountByManaType;

    /// <summary>
    /// Rebinds all transient state, then recounts cardCountByManaType from scratch, adding one per
    /// collection entry whatever its quantity.
    /// </summary>
    public void Init(Util.Rng rng, SDraftParameters parameters, HashSet<GUID> relics, CardList collection, List<int> cweights,
                     HashSet<ManaType> availableColors, Dictionary<GUID, uint> availablePrestigeCards = null, Deck deck = null) {
      this.parameters = parameters;
      this.relics = relics;
      this.collection = collection;
      this.colorWeights = cweights;
      this.availableColors = availableColors;
      this.availablePrestigeCards = availablePrestigeCards;
      if (rng != null) this.rng = rng;

      cardCountByManaType = new int[7];
      if (collection != null) {
        foreach (var card in collection) {
          var cardData = CardDatabase.Instance.GetCardData(card.Key, "DraftInit");
          // Cards missing from the database are skipped rather than counted.
          if (XDebug.Verify(cardData != null)) {
            cardCountByManaType[(int)cardData.burn]++;
          }
        }
      }
    }

    /// <summary>
    /// One weight of 100 for each ManaType from Blue while its int value is below 6.
    /// </summary>
    public static List<int> GetDefaultColorWeights() {
      var cweights = new List<int>();
      for (var mt = ManaType.Blue; (int)mt < 6; ++mt) {
        cweights.Add(100);
      }
      return cweights;
    }

    public static readonly int MaxColorWeight = 400;

    /// <summary>
    /// Before the last round, any pick is allowed and Pick's bitmask still rejects taken options;
    /// in the last round a pick is allowed only while PickedCount is below ConcurrentPicks, e.g.
    /// Picks 2 with one pick made gives 1 &lt; 2, so true.
    /// </summary>
    public bool CanPick {
      get {
        if (DisplayOnly) {
          return false;
        }
        // past the point where all the cards are picked, no more extra selections
        if (Round < TargetRounds - 1) return true;

        // If there are more selections to make, allow it.
        if (PickedCount < ConcurrentPicks) return true;
        return false;
      }
    }

    /// <summary>
    /// Number of options to take before the round advances; 0 when there are no options or no pool
    /// for the round.
    /// </summary>
    public int ConcurrentPicks {
      get {
        if (!XDebug.Verify(CurrentOptions != null && CurrentOptions.Count > 0 && parameters != null)) {
          return 0;
        }
        var pool = parameters.GetDraftPool(Round);
        if (!XDebug.Verify(pool != null)) {
          return 0;
        }
        return pool.Picks;
      }
    }

    /// <summary>
    /// Copies both the outer and inner lists and drops null entries, so a response never shares
    /// lists with the live options.
    /// </summary>
    public static List<List<GUID>> CloneOptions(List<List<GUID>> options) {
      if (options == null) {
        return null;
      }
      var retVal = new List<List<GUID>>();
      foreach (var item in options) {
        if (item != null) {
          retVal.Add(new List<GUID>(item));
        }
      }
      return retVal;
    }

    /// <summary>
    /// Applies a response's picked cards to the collection and relics without changing Round,
    /// CurrentOptions or CurrentPicks.
    /// </summary>
    public void HandlePickResponse(DraftResponse response) {
      if (!XDebug.Verify(Collection != null && Relics != null)) {
        return;
      }
      if (response.PickedList != null) {
        foreach (var pickedGuid in response.PickedList) {
          AddCard(pickedGuid);
        }
      }
    }

    /// <summary>
    /// Cards with UsePathCard go into the Relics set, where duplicates collapse; all others join
    /// the collection and the per-color count. Unknown cards are ignored.
    /// </summary>
    private void AddCard(GUID pickedGuid) {
      var cardData = CardDatabase.Instance.GetCardData(pickedGuid);
      if (!XDebug.Verify(cardData != null)) {
        return;
      }
      if (cardData.UsePathCard) {
        Relics.Add(pickedGuid);
      } else {
        Collection.AddCard(pickedGuid);
        if (XDebug.Verify(((IList<int>)cardCountByManaType).IsValidIdx((int)cardData.burn))) {
          cardCountByManaType[(int)cardData.burn]++;
        }
      }
    }

    /// <summary>Deals the current round's options; a finished draft has none.</summary>
    public void DealOptions() {
      // Reset before dealing so the new round starts with no options taken.
      CurrentPicks = 0;
      CurrentOptions = Done ? new List<List<GUID>>() : parameters.DealOptions(Round, rng);
    }

    /// <summary>
    /// A pick of the option whose top card is cardGuid (index -1 takes every option of a display-only round):
    /// its cards join the collection, and a finished round deals the next one.
    /// </summary>
    public DraftResponse Pick(GUID cardGuid, int index) {
      var response = new DraftResponse();
      // A negative index takes everything only on a display-only round that has options; otherwise
      // it is rejected below.
      bool all = index < 0 && CurrentOptions != null && DisplayOnly;
      // Checks run left to right, so index is range-checked before CurrentOptions[index] is read.
      // With options [[A,B],[C]], Pick(C,1) passes; repeating it finds bit 2 set and fails.
      if (!all && (!CanPick || index < 0 || index >= CurrentOptions.Count || (CurrentPicks & (1u << index)) != 0 ||
                   CurrentOptions[index].Count == 0 || CurrentOptions[index][0] != cardGuid)) {
        response.Error = "InvalidPick";
      } else {
        // The whole option is picked, its top card included.
        response.PickedList = new List<GUID>();
        for (int i = 0; i < CurrentOptions.Count; ++i) {
          if (all || i == index) {
            response.PickedList.AddRange(CurrentOptions[i]);
            CurrentPicks |= 1u << i;
          }
        }
        foreach (var guid in response.PickedList) {
          AddCard(guid);
        }
        // With Picks 2, the second distinct pick makes PickedCount 2, so Round advances and
        // DealOptions clears CurrentPicks for the new deal.
        response.PickRoundDone = all || PickedCount >= ConcurrentPicks;
        if (response.PickRoundDone) {
          Round++;
          DealOptions();
        }
        // Read after any advance, so it reflects the round just dealt.
        response.DraftDone = Done;
        if (onPickAction != null) {
          onPickAction();
        }
      }
      // Filled on errors too, so the caller always receives the current state.
      response.TargetRounds = TargetRounds;
      response.Round = Round;
      response.CurrentOptions = CloneOptions(CurrentOptions);
      response.CurrentPicks = CurrentPicks;
      // Once done, CurrentOptions is empty and ConcurrentPicks would fail its check, so 0 is sent
      // instead.
      response.ConcurrentPicks = Done ? 0 : ConcurrentPicks;
      response.ColorWeights = ColorWeights != null ? ColorWeights.ToArray() : null;
      return response;
    }

    /// <summary>
    /// Each x &amp; (x - 1) clears the lowest set bit, e.g. 1011 to 1010 to 1000 to 0, counting 3.
    /// </summary>
    public int PickedCount {
      get {
        uint current = CurrentPicks;
        int count = 0;
        while (current != 0) {
          count += 1;
          current = current & (current - 1);
        }
        return count;
      }
    }

    /// <summary>
    /// Needs a collection of at least MinDeckSize. The deck takes the default path and power as
    /// modifiers, then fills from the fewest most common colors whose card counts reach
    /// MinDeckSize, and finally from cards outside those colors.
    /// </summary>
    public Deck ConstructDeck() {
      if (!XDebug.Verify(Collection != null && Collection.Count >= this.parameters.MinDeckSize)) {
        return null;
      }

      var retVal = new Deck();
      retVal.Name = Localization.Get("DraftDeck");
      retVal.Dbid = DBID.Generate(DBID.Class.Deck, 0);
      retVal.PlayerModifiers = new List<GUID>();

      if (XDebug.Verify(CardDatabase.Instance.Relics.DefaultPath != null)) {
        retVal.PlayerModifiers.Add(CardDatabase.Instance.Relics.DefaultPath.guid);
      }
      if (XDebug.Verify(CardDatabase.Instance.Relics.DefaultPower != null)) {
        retVal.PlayerModifiers.Add(CardDatabase.Instance.Relics.DefaultPower.guid);
      }

      // One entry per copy, since card.Value is the quantity.
      var availableCards = new List<CardData>(Collection.Cards.Count);
      foreach (var card in Collection) {
        for (var i = 0; i < card.Value; ++i) {
          availableCards.Add(CardDatabase.Instance.GetCardData(card.Key));
        }
      }

      // Indexed by burn value, matching the seven ManaType slots.
      var countByManaColor = new uint[7];
      foreach (var cd in availableCards) {
        ++countByManaColor[(int)cd.burn];
      }
      // Sort the colors by card count:
      var sortByCount = new ManaType[7];
      for (int i = 0; i < 7; i++) {
        sortByCount[i] = (ManaType)i;
      }

      // b minus a puts larger counts first; Array.Sort is not stable, so the order of equal counts
      // is not fixed.
      Array.Sort(sortByCount, (ManaType a, ManaType b) => { return (int)(countByManaColor[(int)b] - countByManaColor[(int)a]); });

      // c becomes the smallest number of top colors whose counts sum to MinDeckSize. Counts 25,
      // 18, 10 with MinDeckSize 40 give 25 at c=1 and 43 at c=2, so c is 2. If no sum reaches it,
      // the loop ends with c at 6.
      uint colors = 0;
      int c;
      for (c = 1; c < 6; c++) {
        uint cardCount = 0;
        for (int i = 0; i < c; ++i) {
          cardCount += countByManaColor[(int)sortByCount[i]];
        }
        if (cardCount >= this.parameters.MinDeckSize) {
          break;
        }
      }
      XDebug.Log(string.Format("Draft deck colors:{0}", c));

      for (int i = 0; i < c; ++i) {
        // One bit per chosen ManaType value.
        colors |= (uint)(1 << (int)sortByCount[i]);
      }

      // Buckets 0 to 6 hold cards by burn color; bucket 7 holds cards not fully inside the chosen
      // colors.
      List<CardData>[] cardSortsByColor = new List<CardData>[8];
      {
        bool isOnlyMatch;
        foreach (var cd in availableCards) {
          isOnlyMatch = false;
          // A card fits only if its burn color is chosen and every cost color from 0 to 5 it needs
          // is chosen too; with a null cost only the burn color is checked.
          if ((colors & (1 << (int)cd.burn)) != 0) {
            isOnlyMatch = true;
            if ((null != cd.cost)) {
              for (int i = 0; i < 6; ++i) {
                if (cd.GetCost(i) > 0 && (colors & (1 << i)) == 0) {
                  isOnlyMatch = false;
                  break;
                }
              }
            }
          }

          if (isOnlyMatch) {
            XList.GetAndCreateIfNull(ref cardSortsByColor[(int)cd.burn]).Add(cd);
          } else {
            XList.GetAndCreateIfNull(ref cardSortsByColor[7]).Add(cd);
          }
        }
      }

      // This is currently convoluted logic
      for (int mana = 0; mana <= 7; mana++) {
        // Sorts ascending by rarity value, then DraftRating (ratings XMath.Approximately treats as
        // equal within 0.1 fall through), then color affinity, then converted cost, then guid.
        // Cards are dealt from the end of the list, so the card that sorts last goes first.
        if (cardSortsByColor[mana] != null) {
          cardSortsByColor[mana].Sort((CardData a, CardData b) => {
            if (a.rarity != b.rarity) {
              return (int)a.rarity - (int)b.rarity;
            }
            if (!XMath.Approximately(a.DraftRating, b.DraftRating, 0.1f)) {
              return (a.DraftRating < b.DraftRating ? -1 : 1);
            }
            // Try to get a matching color first
            for (int i = 0; i < sortByCount.Length; ++i) {
              // Affinity for a color is 1 if it is the card's burn color, plus the card's cost in
              // that color, compared in count order.
              int ac = (a.burn == sortByCount[i] ? 1 : 0) + a.GetCost(sortByCount[i]);
              int bc = (b.burn == sortByCount[i] ? 1 : 0) + b.GetCost(sortByCount[i]);
              if (ac != bc) { return ac - bc; }
            }
            // Next try by cost:
            {
              int ac = a.ConvertedManaCost;
              int bc = b.ConvertedManaCost;
              if (ac != bc) { return ac - bc; }
            }
            return a.guid.CompareTo(b.guid);
          });
        }
      }

      // Round robin through the lists to add the cards into the deck until it's big enough
      while (retVal.Count < this.parameters.MinDeckSize) {
        bool hasEnough = false;
        for (int i = 0; i < c && retVal.Count < this.parameters.MinDeckSize; i++) {
          var cardPile = cardSortsByColor[(int)sortByCount[i]];
          if (cardPile != null && cardPile.Count > 0) {
            var card = cardPile[cardPile.Count - 1];
            retVal.AddCard(card.guid, 1u, true);
            cardPile.RemoveAt(cardPile.Count - 1);
            hasEnough = true;
          }
        }
        if (!hasEnough) {
          break;
        }
      }

      // Fills any shortfall from off-color cards; if they run out, the check logs an error and a
      // short deck is returned.
      var others = cardSortsByColor[7];
      while (retVal.Count < this.parameters.MinDeckSize) {
        if (!XDebug.Verify(others != null && others.Count > 0, "Error building draft deck")) {
          break;
        }
        var card = others[others.Count - 1];
        retVal.AddCard(card.guid, 1u, true);
        others.RemoveAt(others.Count - 1);
      }
      return retVal;
    }
  }
  #endregion
  #region SDraftParameters

  /// <summary>
  /// Snapshot returned by Pick. Error and DraftDone are left out of the output when they hold their
  /// default values.
  /// </summary>
  public class DraftResponse {
    public int TargetRounds;
    public int ConcurrentPicks;
    public int Round;

    public List<GUID> PickedList;
    public CardList Selections;
    public List<List<GUID>> CurrentOptions;
    public uint CurrentPicks;
    public int[] ColorWeights;

    [OmitIfDefault]
    public string Error;

    public bool PickRoundDone;
    [OmitIfDefault]
    public bool DraftDone;
  }

  /// <summary> The draft parameters are intended to describe the way a non-modal game mode works, and is controlled by a json file
  /// somewhere on the server-side </summary>
  public class SDraftParameters : Util.IJsonSerializeReceiver {
    // Created once at the start
    public uint Seed;
    /// <summary>
    /// Only cards from these sets enter the pools; JSON values replace these defaults.
    /// </summary>
    public HashSet<CardSet> CardSets = new HashSet<CardSet>();
    public int TargetRounds = 26;
    public List<int> BonusRoundPicks = new List<int>();
    public int MinDeckSize = 40;

    /// <summary>
    /// Last marks the end of the list, and buildPools loops up to it.
    /// </summary>
    public enum PoolType {
      Common, Uncommon, Rare, Path, Power, MobPath, MobPower, Boost, Cull, Last
    }
    /// <summary>
    /// One list per PoolType, rebuilt by buildPools after deserialization.
    /// </summary>
    private Dictionary<PoolType, List<CardData>> cardPools = new Dictionary<PoolType, List<CardData>>();

    public class DraftSlot {
      /// <summary>
      /// Pairs of a pool and how many cards to draw from it into the option.
      /// </summary>
      public List<STuple<PoolType, int>> Items;
    }

    /// <summary>
    /// GetDraftPool finds a pool by its position in DraftPools; the Round field is not consulted.
    /// </summary>
    public class DraftPool {
      public int Round;
      /// <summary>
      /// With 3 slots and Picks 3 every option is taken, so the round is only shown.
      /// </summary>
      public bool DisplayOnly { get { return Slots != null && Picks >= Slots.Count; } }
      public int Picks = 1;
      [OmitIfDefault]
      public bool DontRandomize;

      public List<DraftSlot> Slots;

      /// <summary>
      /// Set after deserialization from the first slot's kind.
      /// </summary>
      [NonSerialized]
      public bool IsRelic;
    }

    public List<DraftPool> DraftPools = new List<DraftPool>();

    /// <summary>
    /// Static accessors
    /// </summary>
    public static Dictionary<string, SDraftParameters> Singleton = new Dictionary<string, SDraftParameters>();

    /// <summary>
    /// Caches one instance per path under a lock, and every caller shares it. A failed load is not
    /// cached, so it returns null and is retried on the next call.
    /// </summary>
    public static SDraftParameters GetOrLoadFromResource(string path) {
      lock (SDraftParameters.Singleton) {
        SDraftParameters retVal;
        if (!SDraftParameters.Singleton.TryGetValue(path, out retVal)) {
          retVal = Util.Json.FromJsonResouceFile<SDraftParameters>(path, true, Util.Json.OptionFlags.PerformVersioning);
          if (XDebug.Verify(retVal != null)) {
            SDraftParameters.Singleton.Add(path, retVal);
          }
        }
        return retVal;
      }
    }

    private SDraftParameters() {
    }

    /// <summary>
    /// A shallow copy: CardSets, BonusRoundPicks, cardPools and DraftPools are shared with the
    /// original, so only the scalar values are independent.
    /// </summary>
    public SDraftParameters Clone() {
      return new SDraftParameters() {
        Seed = this.Seed,
        CardSets = CardSets,
        TargetRounds = TargetRounds,
        BonusRoundPicks = BonusRoundPicks,
        MinDeckSize = MinDeckSize,
        cardPools = this.cardPools,
        DraftPools = this.DraftPools
      };
    }

    public void OnBeforeJsonSerialize(Util.Json.OptionFlags flags) {
    }

    /// <summary>
    /// Clamps Picks to the slot count, e.g. Picks 4 with 3 slots becomes 3, and marks relic pools,
    /// then builds the card pools. If CardSets is null it returns before building them.
    /// </summary>
    public void OnAfterJsonDeserialize(Util.Json.OptionFlags flags) {
      if (!XDebug.Verify(CardSets != null)) {
        return;
      }
      if (XDebug.Verify(DraftPools != null)) {
        for (int i = 0; i < DraftPools.Count; ++i) {
          var pool = DraftPools[i];
          if (XDebug.Verify(pool != null && pool.Slots != null && pool.Slots.Count >= 1)) {
            if (!XDebug.Verify(pool.Picks <= pool.Slots.Count)) {
              pool.Picks = pool.Slots.Count;
            }
            pool.IsRelic = isRelicType(pool.Slots[0]);
            // All the slots should be of the same type, for now. If not figure out how to implement
            // whether its the next thing or the current thing for the UI.
            for (int j = 1; j < pool.Slots.Count; ++j) {
              XDebug.Verify(isRelicType(pool.Slots[j]) == pool.IsRelic);
            }
          }
        }
      }
      buildPools();
    }

    /// <summary>
    /// A slot is a relic slot when its first item draws from a Path, Power, MobPath or MobPower
    /// pool.
    /// </summary>
    private static bool isRelicType(DraftSlot slot) {
      if (!XDebug.Verify(slot != null && slot.Items != null && slot.Items.Count > 0)) {
        return false;
      }
      switch (slot.Items[0].Item1) {
        case PoolType.Path:
        case PoolType.Power:
        case PoolType.MobPath:
        case PoolType.MobPower:
          return true;
      }
      return false;
    }

    /// <summary>
    /// Returns null for an out-of-range round, which makes SDraft treat that round as display-only.
    /// </summary>
    public DraftPool GetDraftPool(int round) {
      if (!XDebug.Verify(DraftPools != null && ((IList<DraftPool>)DraftPools).IsValidIdx(round))) {
        return null;
      }
      return DraftPools[round];
    }

    /// <summary>The options of a round: each slot of its pool an option of cards drawn from the slot's pools.</summary>
    public List<List<GUID>> DealOptions(int round, Util.IRng rng) {
      var options = new List<List<GUID>>();
      var pool = GetDraftPool(round);
      if (pool == null) {
        return options;
      }
      foreach (var slot in pool.Slots) {
        var option = new List<GUID>();
        foreach (var item in slot.Items) {
          var cards = cardPools[item.Item1];
          // Cards are drawn without removal, so an option can repeat a card; an empty pool adds
          // nothing.
          for (int i = 0; i < item.Item2 && cards.Count > 0; i++) {
            option.Add(cards[(int)rng.GenerateUint((uint)cards.Count)].guid);
          }
        }
        options.Add(option);
      }
      return options;
    }

    /// <summary>
    /// Starts with an empty list for every PoolType, then sorts every database card into them.
    /// </summary>
    private void buildPools() {
      if (!XDebug.Verify(CardDatabase.Instance != null)) {
        return;
      }
      cardPools = new Dictionary<PoolType, List<CardData>>();
      for (PoolType pt = 0; pt < PoolType.Last; ++pt) {
        cardPools.Add(pt, new List<CardData>());
      }

      foreach (var card in CardDatabase.Instance.byguid.Values) {
        // Common and rare cards may be in the current card pool for this environment
        if (CardSets.Contains(card.set) && card.DraftWeight > 0 &&
            !card.Hide && (int)card.type < 5 && !card.IsVanity) {
          switch (card.rarity) {
            case CardRarity.Rare:
            case CardRarity.Epic:
              cardPools[PoolType.Rare].Add(card);
              break;

            case CardRarity.Uncommon:
              cardPools[PoolType.Uncommon].Add(card);
              break;

            case CardRarity.Common:
              cardPools[PoolType.Common].Add(card);
              break;
          }
          continue;
        }

        // Paths and powers, other than the default relics, enter both their normal and Mob pools;
        // events go to Boost if tagged so, else to Cull if tagged Cull.
        if (card.type == CardType.Path) {
          if (CardSets.Contains(card.set) && !card.Hide && !CardDatabase.Instance.Relics.IsDefaultRelic(card.guid)) {
            cardPools[PoolType.Path].Add(card);
            cardPools[PoolType.MobPath].Add(card);
          }
        } else if (card.type == CardType.Power) {
          if (CardSets.Contains(card.set) && !card.Hide && !CardDatabase.Instance.Relics.IsDefaultRelic(card.guid)) {
            cardPools[PoolType.Power].Add(card);
            cardPools[PoolType.MobPower].Add(card);
          }
        } else if (card.type == CardType.Event) {
          if (CardSets.Contains(card.set)) {
            if (card.HasTag("Boost")) {
              cardPools[PoolType.Boost].Add(card);
            } else if (card.HasTag("Cull")) {
              cardPools[PoolType.Cull].Add(card);
            }
          }
        }
      }
    }

    /// <summary>
    /// Index of the first option whose top card is guid, or -1.
    /// </summary>
    private int findTop(List<List<GUID>> list, GUID guid) {
      return list.FindIndex(delegate (List<GUID> ii) {
        return ii != null && ii.Count > 0 && ii[0] == guid;
      });
    }
  }
  #endregion
}
