/*
 * Collects a game's rewards as a list of typed entries and folds new rewards into that list so
 * each kind of reward is combined in its own way. The public Add helpers and the private merge
 * dispatcher route each reward type into one of a few storage rules: amounts summed per type,
 * experience summed per level, rating deltas accumulated, GUID rewards deduplicated, or events
 * always appended. Merging also expands any LootTable entry: it rolls the table and feeds the
 * generated items back through the same add rules. Each Reward holds a Type and a Value struct of
 * four numeric fields whose meaning depends on the type.
 */
namespace BrisaTec.Ccg {

// Game reward
[System.Serializable]
public class Rewards 
    : BrisaTec.Util.IJsonSerializeReceiver
    , System.Collections.Generic.IEnumerable<Rewards.Reward>
{
    /// <summary>
    /// Backing list for every entry. It is public and can be replaced, so most members tolerate
    /// null and initCheck recreates it. The indexer, Add, Insert, AddFlag, HasDailyMissionReward
    /// and GetTotal expect it to exist.
    /// </summary>
    public System.Collections.Generic.List<Reward> rewards;
	public Rewards() {
        this.rewards = new System.Collections.Generic.List<Reward>();
	}

    /// <summary>
    /// Deep copy: each entry goes through the Reward copy constructor, and because Value is a
    /// struct the clone's values can change without touching this instance.
    /// </summary>
    public Rewards Clone() {
        Rewards clone = new Rewards();
        clone.rewards = new System.Collections.Generic.List<Reward>(this.rewards.Count);
        foreach (var entry in this.rewards)
            clone.rewards.Add(new Reward(entry));
        return clone;
    }

#region Unpacking

    /// <summary>
    /// Null-tolerant merge that returns the combined result. When r1 is null, r2 itself is returned
    /// and its loot tables are expanded in place, so the caller's r2 object is modified. When both
    /// are null the result is null.
    /// </summary>
    public static Rewards Merge(BrisaTec.Util.IRng rng, IServerSettings serverSettings, IPlayerData playerData, Rewards r1, Rewards r2) {
        if (r1 != null)
            r1.Merge(rng, serverSettings, playerData, r2);
        else {
            r1 = r2;
            if (r1 != null)
                r1.generateLootTables(rng, serverSettings, playerData);
        }
        return r1;
    }

    /// <summary>
    /// Folds every entry of other into this one. When this list is null it takes a clone of other's
    /// list, so the two instances never share entry objects.
    /// </summary>
    public void Merge(BrisaTec.Util.IRng rng, IServerSettings serverSettings, IPlayerData playerData, Rewards other) {
        if (other != null && other.rewards != null) {
            if (this.rewards == null)
                this.rewards = other.Clone().rewards;
            else
                foreach (var reward in other.rewards)
                    this.merge(reward);
        }
        // Runs even when other is null or empty, so any LootTable entry already in this list is
        // also rolled and replaced.
        this.generateLootTables(rng, serverSettings, playerData);
    }

    /// <summary>
    /// Dispatches one reward to the add rule for its type. Null rewards are ignored.
    /// </summary>
    private void merge(Rewards.Reward reward) {
        if (reward == null)
            return;

        switch (reward.type) {
        case Rewards.Type.Gold:
        case Rewards.Type.Essence:
        case Rewards.Type.Premium:
        case Rewards.Type.Emblem:
        case Rewards.Type.Maat:
        case Rewards.Type.Karma2:
            // Summable currencies fold into the single existing entry of the same type.
            this.addSimpleSumType(reward.type, reward.value.iValue);
            break;
        case Rewards.Type.Experience:
            // Experience carries its starting value in jValue and its level in kValue. Entries
            // merge only when the level matches.
            this.addExperienceType(reward.type, reward.value.iValue, reward.value.jValue, reward.value.kValue);
            break;
        case Rewards.Type.RP:
        case Rewards.Type.MMR:
            // For ratings, jValue is passed as the total but is only stored when no entry of that
            // type exists yet.
            this.addRatingType(reward.type, reward.value.iValue, reward.value.jValue);
            break;
        case Rewards.Type.Portrait:
        case Rewards.Type.PortraitFlair:
        case Rewards.Type.Cardback:
        case Rewards.Type.Emote:
        case Rewards.Type.PlayerModifier:
        case Rewards.Type.DailyMissionGuidAdd:
            // Cosmetic and GUID rewards are deduplicated by type plus GUID. A second copy keeps
            // the first entry's count.
            this.addGuidSingletonType(reward.type, new BrisaTec.GUID(reward.value.ulValue), reward.value.iValue);
            break;
        case Rewards.Type.Cards:
            // A positive jValue is read as the add-to-deck flag, and AddCards then adds the whole
            // count to the deck portion.
            this.AddCards(new BrisaTec.GUID(reward.value.ulValue), reward.value.iValue, reward.value.jValue > 0);
            break;
        case Rewards.Type.Item:
            // Items go through AddItems, so an Item entry that carries a currency GUID becomes a
            // currency entry.
            this.AddItems(new BrisaTec.GUID(reward.value.ulValue), reward.value.iValue);
            break;
        case Rewards.Type.RankUp:
        case Rewards.Type.LevelUp:
        case Rewards.Type.MaatUp:
        case Rewards.Type.GauntletStage:
        case Rewards.Type.GauntletLevel:
        case Rewards.Type.ArenaStage:
        case Rewards.Type.MissionGuid:
        case Rewards.Type.DailyMissionsUnlocked:
        case Rewards.Type.DailyMissionProgress:
        case Rewards.Type.PuzzleGuid:
        case Rewards.Type.LimitedStoreOffer:
        case Rewards.Type.ScheduledWildCard:
        case Rewards.Type.LootTable:
            // Event-like entries are never combined. Each one is appended as its own copy.
            this.rewards.Add(new Rewards.Reward(reward));
            break;
        default:
            // Unknown types are logged and dropped from the result.
            BrisaTec.XDebug.LogError("Rewards.Merge: unhandled reward type {0}", reward.type);
            break;
        }
    }

    /// <summary>
    /// Replaces every LootTable entry with the rewards its table generates.
    /// </summary>
    private void generateLootTables(BrisaTec.Util.IRng rng, IServerSettings serverSettings, IPlayerData playerData) {
        // Without an rng or server settings nothing is rolled, and any LootTable entries stay in
        // the list.
        if (this.rewards == null || rng == null || serverSettings == null)
            return;
        System.Collections.Generic.List<BrisaTec.GUID> lootTableGuids = null;
        for (int i=0; i<this.rewards.Count; i++) {
            if (this.rewards[i].type != Type.LootTable)
                continue;
            // The list of table GUIDs is created only on the first LootTable hit, so a null list
            // means there is nothing to expand.
            Util.XList.GetAndCreateIfNull( ref lootTableGuids).Add(new BrisaTec.GUID(this.rewards[i].value.ulValue));
        }
        if (lootTableGuids == null)
            return;
        // Rebuilds the list without LootTable entries before rolling. The generated rewards are
        // merged afterwards, so a LootTable entry is expanded once per pass.
        System.Collections.Generic.List<Rewards.Reward> newRewards = new System.Collections.Generic.List<Rewards.Reward>(this.rewards.Count);
        foreach (var reward in this.rewards) {
            if (reward.type != Type.LootTable)
                newRewards.Add(new Rewards.Reward(reward));
        }
        this.rewards = newRewards;

        Rewards lootTableRewards = new Rewards();
        // A single item buffer is passed to every table's GenerateItems call.
        System.Collections.Generic.List<Item> itemsTemp = new System.Collections.Generic.List<Item>();
        foreach (BrisaTec.GUID guid in lootTableGuids) {
            LootTable lootTable = LootTableDatabase.Instance.Get(guid);
            if (lootTable != null) {
                // Only a Success result is turned into rewards, with sanity caps on. A failed roll
                // trips the Verify, and that table contributes nothing.
                if (XDebug.Verify(lootTable.GenerateItems(itemsTemp, serverSettings, playerData, rng) == LootTableResult.Success)) {
                    lootTableRewards.AddLootTableResults(itemsTemp, true);
                }
            }
        }
        // The rolled rewards are merged rather than appended, so they combine with matching
        // entries already in this list.
        if (lootTableRewards.rewards != null) {
            foreach (var reward in lootTableRewards.rewards)
                this.merge(reward);
        }
    }

    /// <summary>
    /// The JSON hooks are empty and change nothing around serialization.
    /// </summary>
    public void OnBeforeJsonSerialize(BrisaTec.Util.Json.OptionFlags flags) {
    }
    public void OnAfterJsonDeserialize(BrisaTec.Util.Json.OptionFlags flags) {
    }
#endregion

#region IEnumerable

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
        return this.GetEnumerator();
    }

    /// <summary>
    /// A null list enumerates as empty rather than throwing.
    /// </summary>
    public System.Collections.Generic.IEnumerator<Reward> GetEnumerator() {
        if (this.rewards == null)
            return System.Linq.Enumerable.Empty<Reward>().GetEnumerator();
        return this.rewards.GetEnumerator();
    }

    /// <summary>
    /// Index-based access and insertion work directly on the list and do not call initCheck.
    /// </summary>
    public Reward this[int index] { get { return this.rewards[index]; } set { this.rewards[index] = value; } }

    public void Add(Reward reward) {
        this.rewards.Add(reward);
    }
    public void Insert(int index, Reward reward) {
        this.rewards.Insert(index, reward);
    }
    /// <summary>
    /// Both properties treat a null list as zero entries.
    /// </summary>
    public int Count { get { return this.rewards != null ? this.rewards.Count : 0; } }
    public bool Empty { get { return this.rewards == null || this.rewards.Count <= 0; } }
#endregion IEnumerable

    /// <summary>
    /// Lazily recreates the list. Every Add helper except AddFlag calls it before touching entries.
    /// </summary>
    private void initCheck() {
        if (this.rewards == null)
            this.rewards = new System.Collections.Generic.List<Reward>();
    }

#region Type Helpers
    public void AddMaat(int value) { this.addSimpleSumType(Type.Maat, value);}
    public void AddKarma2(int value) { this.addSimpleSumType(Type.Karma2, value); }
    public void AddGold(int value) { this.addSimpleSumType(Type.Gold, value); }
    public void AddPremium(int value) { this.addSimpleSumType(Type.Premium, value); }
    public void AddEssence(int value) { this.addSimpleSumType(Type.Essence, value); }
    public void AddEmblems(int value) { this.addSimpleSumType(Type.Emblem, value); }
    private bool isSimpleSumType(Type type) { return type == Rewards.Type.Maat || type == Rewards.Type.Gold || type == Rewards.Type.Premium || type == Rewards.Type.Essence || type == Rewards.Type.Emblem || type == Rewards.Type.Karma2; }
    /// <summary>
    /// Keeps at most one entry per currency type. For example, AddGold(50) followed by AddGold(30)
    /// leaves one Gold entry with iValue 80. Zero and negative values are ignored, and non-currency
    /// types fail the Verify.
    /// </summary>
    public void addSimpleSumType(Type type, int value) {
        if (!XDebug.Verify(isSimpleSumType(type)))
            return;
        if (value <= 0) return;
        initCheck();
        foreach (var r in this.rewards) {
            if (r.type == type) {
                r.value.iValue += value;
                return;
            }
        }
        Reward newReward = new Reward(type);
        newReward.value.iValue = value;
        this.rewards.Add(newReward);
    }

    public void AddExperience(int value) { this.addExperienceType(Type.Experience, value, 0, 0); }
    /// <summary>
    /// Entries are keyed by type and level. For example, 40 experience at level 3 followed by 10
    /// more at level 3 gives iValue 50. The same amount at level 4 creates a second entry, and
    /// oldValue is kept only from the first call for each level.
    /// </summary>
    public void addExperienceType(Type type, int value, int oldValue, int level) {
        if (value <= 0) return;
        initCheck();
        foreach (var r in this.rewards) {
            if (r.type == type && r.value.kValue == level) {
                r.value.iValue += value;
                return;
            }
        }
        Reward newReward = new Reward(type);
        newReward.value.iValue = value;
        newReward.value.jValue = oldValue;
        newReward.value.kValue = level;
        this.rewards.Add(newReward);
    }

    public void AddRp(int value, int total) { this.addRatingType(Type.RP, value, total); }
    public void AddMmr(int value, int total) { this.addRatingType(Type.MMR, value, total); }
    private bool isRatingType(Type type) { return type == Rewards.Type.RP || type == Rewards.Type.MMR; }
    /// <summary>
    /// The delta accumulates in iValue. The total is stored only on creation and afterwards moves
    /// by the same delta: AddRp(5, 100) then AddRp(-2, 0) gives iValue 3 and jValue 98. A zero
    /// delta is ignored, but negative deltas are accepted.
    /// </summary>
    public void addRatingType(Type type, int value, int total) {
        if (!XDebug.Verify(isRatingType(type)))
            return;
        if (value == 0) return;
        initCheck();
        foreach (var r in this.rewards) {
            if (r.type == type) {
                r.value.iValue += value;
                r.value.jValue += value; // add because it's called multiple times for each rating to add; the total is arbitrary.
                return;
            }
        }
        Reward newReward = new Reward(type);
        newReward.value.iValue = value;
        newReward.value.jValue = total;
        this.rewards.Add(newReward);
    }

    /// <summary>
    /// Adds a marker entry with iValue 1 at most once per type. The type is not validated.
    /// </summary>
    public void AddFlag(Type type) {
        foreach (var r in this.rewards) {
            if (r.type == type) {
                return;
            }
        }
        Reward newReward = new Reward(type);
        newReward.value.iValue = 1;
        this.rewards.Add(newReward);
    }

    public void AddPortrait(BrisaTec.GUID guid) { this.addGuidSingletonType(Type.Portrait, guid);}
    public void AddPortraitFlair(BrisaTec.GUID guid) { this.addGuidSingletonType(Type.PortraitFlair, guid); }
    public void AddCardback(BrisaTec.GUID guid) { this.addGuidSingletonType(Type.Cardback, guid); }
    public void AddEmote(BrisaTec.GUID guid) { this.addGuidSingletonType(Type.Emote, guid); }
    /// <summary>
    /// Only GUIDs found among relic cards become PlayerModifier rewards.
    /// </summary>
    public void AddPlayerModifier(BrisaTec.GUID guid) {
        if (XDebug.Verify(CardDatabase.Instance.Relics.ByCardGuid.ContainsKey(guid)))
            this.addGuidSingletonType( BrisaTec.Ccg.Rewards.Type.PlayerModifier, guid); }
    public void AddDailyMissionAdd(BrisaTec.GUID guid) {
        if (XDebug.Verify(DailyMissionDatabase.Instance.Get(guid) != null, "Failed to get daily mission with guid: {0}", guid))
            this.addGuidSingletonType(Type.DailyMissionGuidAdd, guid); }
    /// <summary>
    /// True when any entry grants a daily mission.
    /// </summary>
    public bool HasDailyMissionReward {
        get {
            foreach (var r in this.rewards) {
                if (r.type == Type.DailyMissionGuidAdd)
                    return true;
            }
            return false;
        }
    }

    // Schedule is used during unboxing a scheduled wild card
    public void AddScheduledWildCard(CardSet set, CardRarity rarity, int scheduleIndex, int count) {
        // Bounds match the packing below: set must be 0, rarity must be below 4, and the index may
        // reach 100. Each call appends a new entry without combining.
        if (!XDebug.Verify(count > 0 && count <= 4))
            return;
        if (!XDebug.Verify((int)set < 1 && (int)rarity < 4))
            return;
        if (!XDebug.Verify(scheduleIndex >= 0 && scheduleIndex <= 100))
            return;
        initCheck();
        Reward newReward = new Reward(Type.ScheduledWildCard);
        // Packs set into bits 16 and up, rarity into bits 8 to 15 and the index into bits 0 to 7.
        // For example, set 0, rarity 2 and index 5 give 0x0205, which is 517.
        newReward.value.ulValue = (((uint)set) << 16) | (((uint)rarity) << 8) | ((uint)scheduleIndex);
        newReward.value.iValue = count;
        this.rewards.Add(newReward);
    }

    /// <summary>
    /// Reverses the packing. From 517, shifting right by 16 gives 0, shifting by 8 and masking
    /// gives 2, and masking gives 5. Any value out of range returns false with Core, Common and 0
    /// as the outputs. The index must be below 100 here.
    /// </summary>
    public static bool UnpackScheduledWildCard(Reward entry, out CardSet set, out CardRarity rarity, out int scheduleIndex) {
        int s = (int)(entry.value.ulValue >> 16);
        int r = (int)(entry.value.ulValue >> 8 & 0xFF);
        int i = (int)(entry.value.ulValue >> 0 & 0xFF);
        if (!XDebug.Verify(s >= 0 && s < 1)) {
            set = CardSet.Core;
            rarity = CardRarity.Common;
            scheduleIndex = 0;
            return false;
        }
        if (!XDebug.Verify(r >= 0 && r < 4)) {
            set = CardSet.Core;
            rarity = CardRarity.Common;
            scheduleIndex = 0;
            return false;
        }
        if (!XDebug.Verify(i >= 0 && i < 100)) {
            set = CardSet.Core;
            rarity = CardRarity.Common;
            scheduleIndex = 0;
            return false;
        }
        set = (CardSet)s;
        rarity = (CardRarity)r;
        scheduleIndex = i;
        return true;
    }

    private bool isGuidSingletonType(Type type) { 
        return type == Rewards.Type.Portrait || type == Rewards.Type.PortraitFlair || type == Rewards.Type.Cardback || type == Rewards.Type.Emote || type == Rewards.Type.PlayerModifier
            || type == Rewards.Type.DailyMissionGuidAdd;
        }
    /// <summary>
    /// An entry with the same type and GUID wins. The call is then a no-op, even if its count
    /// differs.
    /// </summary>
    private void addGuidSingletonType(Type type, BrisaTec.GUID guid, int count=1) {
        if (!XDebug.Verify(isGuidSingletonType(type)))
            return;
        if (count <= 0) return;
        initCheck();
        foreach (var r in this.rewards) {
            if (r.type == type && r.value.ulValue == guid.value)
                return; // they should've checked this before adding
        }
        Reward newReward = new Reward(type);
        newReward.value.ulValue = guid.value;
        newReward.value.iValue = count;
        this.rewards.Add(newReward);
    }

    /// <summary>
    /// iValue holds the total copies and jValue the copies going to the deck. For example, 2 copies
    /// with the deck flag and then 1 without give iValue 3 and jValue 2. Relic card GUIDs are
    /// rejected.
    /// </summary>
    public void AddCards(BrisaTec.GUID guid, int count, bool addToDeck) {
        if (count <= 0) return;
        if (!XDebug.Verify(!CardDatabase.Instance.Relics.ByCardGuid.ContainsKey(guid)))
            return; // we can't handle adding a 2nd copy of a relic/avatar, so this shouldn't be generated in a loot table rand
        initCheck();
        foreach (var r in this.rewards) {
            if (r.type == Type.Cards && r.value.ulValue == guid.value) {
                r.value.iValue += count;
                r.value.jValue += (addToDeck ? count : 0);
                return;
            }
        }
        Reward newReward = new Reward(Type.Cards);
        newReward.value.ulValue = guid.value;
        newReward.value.iValue = count;
        newReward.value.jValue = (addToDeck ? count : 0);
        this.rewards.Add(newReward);
    }

    /// <summary>
    /// Currency GUIDs are redirected to their typed entries. Gold, Experience, Maat, Karma2,
    /// Essence and Premium are handled this way, and Emblem is not. Other GUIDs are summed per GUID
    /// as Item entries.
    /// </summary>
    public void AddItems(BrisaTec.GUID guid, int count) {
        if (!XDebug.Verify(count > 0))
            return;
        initCheck();
        if (guid == BrisaTec.Ccg.Item.Gold) {
            this.AddGold(count);
            return;
        }
        if (guid == BrisaTec.Ccg.Item.Experience) {
            this.AddExperience(count);
            return;
        }
        if (guid == BrisaTec.Ccg.Item.Maat) {
            this.AddMaat(count);
            return;
        }
        if (guid == BrisaTec.Ccg.Item.Karma2) {
            this.AddKarma2(count);
            return;
        }
        if (guid == BrisaTec.Ccg.Item.Essence) {
            this.AddEssence(count);
            return;
        }
        if (guid == BrisaTec.Ccg.Item.Premium) {
            this.AddPremium(count);
            return;
        }
        foreach (var r in this.rewards) {
            if (r.type == Type.Item && r.value.ulValue == guid.value) {
                r.value.iValue += count;
                return;
            }
        }
        Reward newReward = new Reward(Type.Item);
        newReward.value.ulValue = guid.value;
        newReward.value.iValue = count;
        this.rewards.Add(newReward);
    }

    /// <summary>
    /// The progress values are stored in int fields, so longs outside the int range are rejected
    /// rather than truncated. kValue is 1 when the mission is complete.
    /// </summary>
    public void AddDailyMissionProgress(BrisaTec.GUID dailyMissionGuid, long progressStart, long progressEnd, bool isComplete) {
        if (!XDebug.Verify(DailyMissionDatabase.Instance.Get(dailyMissionGuid) != null, "Failed to get daily mission with guid: {0}", dailyMissionGuid))
            return;
        if (!XDebug.Verify(progressStart >= int.MinValue && progressStart <= int.MaxValue))
            return;
        if (!XDebug.Verify(progressEnd >= int.MinValue && progressEnd <= int.MaxValue))
            return;
        initCheck();
        Reward newReward = new Reward(Type.DailyMissionProgress);
        newReward.value.ulValue = dailyMissionGuid.value;
        newReward.value.iValue = (int)progressStart;
        newReward.value.jValue = (int)progressEnd;
        newReward.value.kValue = isComplete ? 1 : 0;
        this.rewards.Add(newReward);
    }

    public void AddMissionGuid(BrisaTec.GUID mission, bool isWinner) {
        initCheck();
        Reward newReward = new Reward(Type.MissionGuid);
        newReward.value.ulValue = mission.value;
        newReward.value.iValue = isWinner ? 1 : 0;
        this.rewards.Add(newReward);
    }

    public void AddPuzzleGuid(BrisaTec.GUID puzzle, bool isWinner) {
        initCheck();
        Reward newReward = new Reward(Type.PuzzleGuid);
        newReward.value.ulValue = puzzle.value;
        newReward.value.iValue = isWinner ? 1 : 0;
        this.rewards.Add(newReward);
    }

    public void AddLimitedStoreOffer(BrisaTec.GUID storeSkuGuid) {
        initCheck();
        Reward newReward = new Reward(Type.LimitedStoreOffer);
        newReward.value.ulValue = storeSkuGuid.value;
        this.rewards.Add(newReward);
    }

    public void AddGauntletStage(int stage, BrisaTec.DBID id, bool win, bool lose) {
        initCheck();
        Reward newReward = new Reward(Type.GauntletStage);
        newReward.value.ulValue = id.value;
        newReward.value.iValue = stage;
        // A loss takes precedence: lose gives 0, a win without a loss gives 1, and neither gives
        // 2.
        newReward.value.jValue = lose ? 0 : (win ? 1 : 2);
        this.rewards.Add(newReward);
    }

    public void AddGauntletLevel(int level, BrisaTec.DBID id) {
        initCheck();
        Reward newReward = new Reward(Type.GauntletLevel);
        newReward.value.ulValue = id.value;
        newReward.value.iValue = level;
        this.rewards.Add(newReward);
    }

    /// <summary>
    /// Stores only the table GUID. The table is rolled later, when a Merge runs generateLootTables.
    /// </summary>
    public void AddLootTable(BrisaTec.GUID guid) {
        initCheck();
        Reward newReward = new Reward(Type.LootTable);
        newReward.value.ulValue = guid.value;
        this.rewards.Add(newReward);
    }
#endregion

#region Loot Table Helpers
    /// <summary>
    /// Turns generated loot items into rewards by checking item kind in a fixed order. Each
    /// accepted item counts once, even when the add deduplicates it. Items with a non-positive
    /// quantity are skipped.
    /// </summary>
    public bool AddLootTableResults(System.Collections.Generic.IEnumerable<Item> items, bool sanityCheck) {
        uint successfulAdds = 0;
        foreach (Item lootResult in items) {
            if (lootResult.ItemTypeGuid == BrisaTec.Ccg.Item.Gold) {
                if (lootResult.Quantity > 0) {
                    // The quantity caps apply only when sanityCheck is set. A quantity at or above
                    // the cap is dropped and trips the Verify.
                    if (XDebug.Verify(!sanityCheck || lootResult.Quantity < 20000)) { // too much gold is problematic for IPlayerData.Gold int, and for the client
                        this.AddGold(lootResult.Quantity);
                        successfulAdds++;
                    }
                }
            } else if (lootResult.ItemTypeGuid == BrisaTec.Ccg.Item.Experience) {
                if (lootResult.Quantity > 0) {
                    if (XDebug.Verify(!sanityCheck || lootResult.Quantity < 500)) { // too much experience is problematic for PlayerDataCache (256 limited) and for the client
                        this.AddExperience(lootResult.Quantity);
                        successfulAdds++;
                    }
                }
            } else if (lootResult.ItemTypeGuid == BrisaTec.Ccg.Item.Maat) {
                if (lootResult.Quantity > 0) {
                    if (XDebug.Verify(!sanityCheck || lootResult.Quantity < 2000)) { // too much maat is problematic for IPlayerData and for the client (in gauntlet level, and in tutorial reward menu)
                        this.AddMaat(lootResult.Quantity);
                        successfulAdds++;
                    }
                }
            } else if (lootResult.ItemTypeGuid == BrisaTec.Ccg.Item.Karma2) {
                if (lootResult.Quantity > 0) {
                    if (XDebug.Verify(!sanityCheck || lootResult.Quantity < 50)) {
                        this.AddKarma2(lootResult.Quantity);
                        successfulAdds++;
                    }
                }
            } else if (lootResult.ItemTypeGuid == BrisaTec.Ccg.Item.Essence) {
                if (lootResult.Quantity > 0) {
                    if (XDebug.Verify(!sanityCheck || lootResult.Quantity < 5000)) { // too much essence is problematic for IPlayerData
                        this.AddEssence(lootResult.Quantity);
                        successfulAdds++;
                    }
                }
            } else if (lootResult.ItemTypeGuid == BrisaTec.Ccg.Item.Premium) {
                if (lootResult.Quantity > 0) {
                    if (XDebug.Verify(!sanityCheck || lootResult.Quantity < 100)) {
                        this.AddPremium(lootResult.Quantity);
                        successfulAdds++;
                    }
                }
            } else if (BrisaTec.Ccg.Item.IsBooster(lootResult.ItemTypeGuid)) {
                if (lootResult.Quantity > 0) {
                    this.AddItems(lootResult.ItemTypeGuid, lootResult.Quantity);
                    successfulAdds++;
                }
            } else {
                // Kinds are checked in this order: portrait, portrait flair, cardback, emote,
                // relic, card. The first database that knows the GUID decides the reward type.
                PlayerPortraitData ppd;
                RelicData relicData;
                CardData cardData;
                CardbackData cardbackData;
                PortraitFlairData flair;
                if ((ppd = WorldDatabase.Instance.GetPlayerPortrait(lootResult.ItemTypeGuid)) != null) {
                    // Hidden portraits are skipped without counting.
                    if (!ppd.Hidden && lootResult.Quantity > 0) {
                        this.AddPortrait(lootResult.ItemTypeGuid);
                        successfulAdds++;
                    }
                } else if (WorldDatabase.Instance.GetPortraitFlairs().ByGuid.TryGetValue(lootResult.ItemTypeGuid, out flair)) {
                    if (lootResult.Quantity > 0) {
                        this.AddPortraitFlair(lootResult.ItemTypeGuid);
                        successfulAdds++;
                    }
                } else if (WorldDatabase.Instance.GetCardbacks().ByGuid.TryGetValue(lootResult.ItemTypeGuid, out cardbackData)) {
                    if (lootResult.Quantity > 0) {
                        this.AddCardback(lootResult.ItemTypeGuid);
                        successfulAdds++;
                    }
                } else if (WorldDatabase.Instance.GetEmote(lootResult.ItemTypeGuid) != null) {
                    if (lootResult.Quantity > 0) {
                        this.AddEmote(lootResult.ItemTypeGuid);
                        successfulAdds++;
                    }
                } else if (CardDatabase.Instance.Relics.ByCardGuid.TryGetValue(lootResult.ItemTypeGuid, out relicData)) {
                    if (lootResult.Quantity > 0) {
                        this.AddPlayerModifier(lootResult.ItemTypeGuid);
                        successfulAdds++;
                    }
                } else if (CardDatabase.Instance.byguid.TryGetValue(lootResult.ItemTypeGuid, out cardData)) {
                    if (lootResult.Quantity > 0) {
                        this.AddCards(lootResult.ItemTypeGuid, lootResult.Quantity, false);
                        successfulAdds++;
                    }
                } else {
                    // unhandled loot type returned
                    XDebug.Verify(false, "Unhandled loot table item: {0}", lootResult);
                }
            }
        }
        // True when at least one item was accepted.
        return successfulAdds > 0;
    }
#endregion

#region Item Helpers

    /// <summary>
    /// Sums iValue over every entry of the type. For the summed types this is usually a single
    /// entry.
    /// </summary>
    public int GetTotal(Type type) {
        int sum = 0;
        foreach (var r in this.rewards) {
            if (r.type == type)
                sum += r.value.iValue;
        }
        return sum;
    }

    /// <summary>
    /// Trims Gold rewards to the player's remaining capacity and converts the excess into core
    /// booster packs.
    /// </summary>
    public void ConvertCoinToPacksAtCoinCap(IPlayerData playerData) {
        this.initCheck();

        // Remaining capacity, never below zero even if the player is already over the maximum.
        int availableCoin = System.Math.Max(playerData.MaxGold() - playerData.Gold, 0);
        int coinOverflow = 0;
        foreach (var r in rewards) {
            if (r.type == Rewards.Type.Gold) {
                availableCoin -= r.value.iValue;
                if (availableCoin < 0) {
                    // For example, with 200 capacity left and Gold entries of 150 and 300: the
                    // first leaves 50, and the second drives capacity to -250. It is cut to 50,
                    // and 250 counts as overflow.
                    r.value.iValue += availableCoin; // availableCoin is negative at this point
                    coinOverflow += -availableCoin;
                    availableCoin = 0;
                }
            }
        }

        // Gold entries cut to zero are removed entirely.
        rewards.RemoveAll(r => (r.type == Rewards.Type.Gold && r.value.iValue <= 0));

        // Integer division, so an overflow of 2500 gives 2 packs, while 250 gives none and no pack
        // is added.
        var packsToAdd = coinOverflow / 1200;
        if (packsToAdd > 0) {
            this.AddItems(BrisaTec.Ccg.Item.CoreBoosterPack, packsToAdd);
        }
    }
#endregion Item Helpers

    /// <summary>
    /// One reward entry. Its type decides how the fields of value are read.
    /// </summary>
    public class Reward {
        public Type type;
        public Value value;

        private Reward() {}
        public Reward(Type type) {
            this.type = type;
            this.value = new Value();
        }
        /// <summary>
        /// Assigning value copies the struct, so the new entry is independent of other.
        /// </summary>
        public Reward(Reward other) {
            this.type = other.type;
            this.value = other.value;
        }
    }
	
	/// <summary>
	/// Reward kinds. Their underlying integers follow the declaration order, starting with Nothing
	/// at 0.
	/// </summary>
	public enum Type {
        Nothing,
        Gold,
        MaxTrickleGoldPerDayReached,
        Essence,
        Premium,
        Emblem,

        Cards,
        Item,

        Portrait,
        PortraitFlair,
        Cardback,
        Emote,
        PlayerModifier,

        RP,
        MMR,
        RankUp,
        Experience,
        LevelUp,
        Maat,
        MaatUp,

        GauntletStage,
        GauntletLevel,
        ArenaStage,
        MissionGuid,
        DailyMissionsUnlocked,
        DailyMissionProgress,
        DailyMissionGuidAdd,
        PuzzleGuid,

        LimitedStoreOffer,
        ScheduledWildCard,
        LootTable,

        Karma2
    }

    /// <summary>
    /// Generic payload. ulValue holds a GUID, a DBID or packed data. iValue is usually the amount
    /// or count. jValue and kValue carry secondary data such as deck copies, totals, old values,
    /// levels or flags, depending on the type.
    /// </summary>
    public struct Value {
        public ulong ulValue; // see BrisaTec.GUID or BrisaTec.DBID
        public int iValue;
        public int jValue;
        public int kValue;
    }

};
}
