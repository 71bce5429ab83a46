/*
 * Applies a list of rewards to one player's server-side data and rewrites the reward entries so
 * the values they carry match what was actually granted. Apply walks the list by index and handles
 * each entry by its type, either inline or through one of the private helpers. Along the way it
 * gathers flags for the persistence tables that changed and appends client messages to an update
 * list that is created only when needed. Some cases insert a follow-up entry right after the
 * current one, and the same loop then visits it. After the loop, Apply fires a unique-cards event
 * if the collection's unique count changed, and it sends the whole inventory if inventory was
 * touched.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using XDebug = BrisaTec.XDebug;
using BrisaTec.Server;

namespace BrisaTec.Ccg
{
  public class SRewardsController
  {
    private readonly ILog Log;
    /// <summary>
    /// Every read and write in Apply and in the helpers goes to this single player's data.
    /// </summary>
    private readonly IPlayerData PlayerData;
    private readonly IServerSettingsHandle SettingsHandle;
    private readonly SGameEventDispatcher GameEventDispatcher;

    public SRewardsController(ILog log, IPlayerData playerData, IServerSettingsHandle settingsHandle, SGameEventDispatcher gameEventDispatcher)
    {
        Log = log;
        PlayerData = playerData;
        SettingsHandle = settingsHandle;
        GameEventDispatcher = gameEventDispatcher;
    }

    /// <summary>
    /// Returns the tables that need saving, or None when rewards is null or nothing was stored.
    /// updateMessages may be null on entry and stays null unless some message is added. Entries in
    /// rewards are changed in place, and new entries can be inserted into the list.
    /// </summary>
    public PersistenceTableAsFlags Apply(Rewards rewards, 
        ref List<NetMessage> updateMessages, MatchType matchType,
        string metricsSource)
    {
      PersistenceTableAsFlags tables = PersistenceTableAsFlags.None;
      if (rewards != null) {
        // The unique card count is read before and after the loop, so one UniqueCards event covers
        // any number of card grants in the list. A null collection counts as 0.
        var uniqueBefore = (uint)(PlayerData.Collection != null ? PlayerData.Collection.UniqueCount : 0);

        // rewards.Count is read again on every pass. Entries inserted at i + 1 (LevelUp, MaatUp)
        // are therefore visited next and land in their ignore cases.
        for(int i = 0; i < rewards.Count; i++) {
          Rewards.Reward reward = rewards[i];
          switch (reward.type) {
            case Rewards.Type.MaxTrickleGoldPerDayReached:
              // Dont apply this yet. only rewardsmanager will know what to do with this after it gets the upgraded rewards. its either reward consumables or use particular gold amount.
              break;
            case Rewards.Type.LevelUp:
              // The client responds to this value modifier immediately as it's
              // applied, so it's there to ignore here.
              break;
            case Rewards.Type.MaatUp:
              // The client responds to this value modifier immediately as it's
              // applied, so it's there to ignore here.
              break;
            case Rewards.Type.DailyMissionProgress:
              // Client side reward for the UI.
              break;
            case Rewards.Type.MissionGuid:
              // ulValue carries the mission GUID. A nonzero iValue means the mission was completed
              // and zero means it failed. Only a completion changes state and marks the Player
              // table; a failure just writes a metric.
              GUID missionGuid = new GUID(reward.value.ulValue);
              if (missionGuid != GUID.Invalid) {
                // If MissionState is null, Verify fails and the entry is skipped without any
                // metric.
                if (Log.Verify(PlayerData.MissionState != null)) {
                  if (reward.value.iValue != 0) {
                    MissionController.Complete(PlayerData.MissionState, missionGuid);
                    GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.CompleteMission, matchType, missionGuid);
                    SMetrics.Instance.BeginWrite(new SMetricsMissionComplete(PlayerData.AccountId, missionGuid));
                    tables |= PersistenceTableAsFlags.Player;
                  } else {
                    SMetrics.Instance.BeginWrite(new SMetricsMissionFail(PlayerData.AccountId, missionGuid));
                  }
                }
              }
              break;
            case Rewards.Type.GauntletStage: {
                // jValue encodes the outcome: 1 is a win, 0 is not a win but rewarded, and any
                // other value is neither. For example, jValue 2 gives win false and isRewarded
                // false.
                int stageOrdinal = reward.value.iValue;
                DBID gauntletGuid = new DBID(reward.value.ulValue);
                bool win = reward.value.jValue == 1;
                bool isRewarded = reward.value.jValue == 0;
                if (gauntletGuid != DBID.Invalid) {
                  if (Log.Verify(PlayerData.GauntletState != null)) {
                    PlayerData.GauntletState.Complete(stageOrdinal, gauntletGuid, win, isRewarded);
                    tables |= PersistenceTableAsFlags.Gauntlet;
                    if (win) {
                      // The WinLastGauntlet event fires only for a win that leaves the gauntlet
                      // state at Complete after the Complete call above.
                      if (PlayerData.GauntletState.State == GauntletState.EState.Complete) {
                        GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.WinLastGauntlet, matchType);
                      }
                    }
                  }
                }
              }
              break;
            case Rewards.Type.GauntletLevel: {

                // Follows the same GUID and null-state guards as GauntletStage but passes no
                // outcome, and it always marks the Gauntlet table when it runs.
                int stageOrdinal = reward.value.iValue;
                DBID gauntletGuid = new DBID(reward.value.ulValue);
                if (gauntletGuid != DBID.Invalid) {
                  if (Log.Verify(PlayerData.GauntletState != null)) {
                    PlayerData.GauntletState.CompleteLevel(stageOrdinal, gauntletGuid);
                    tables |= PersistenceTableAsFlags.Gauntlet;
                  }
                }
              }
              break;
            case Rewards.Type.PuzzleGuid: {
                // Works like MissionGuid: nonzero iValue completes the puzzle, zero records a
                // failure metric, and an invalid GUID does nothing.
                GUID puzzleGuid = new GUID(reward.value.ulValue);
                if(puzzleGuid != GUID.Invalid) {
                  if (reward.value.iValue != 0) {
                    Puzzle.Complete(PlayerData, puzzleGuid);
                    SMetrics.Instance.BeginWrite(new SMetricsPuzzleComplete(PlayerData.AccountId, puzzleGuid));
                    tables |= PersistenceTableAsFlags.Player;
                  } else {

                    SMetrics.Instance.BeginWrite(new SMetricsPuzzleFail(PlayerData.AccountId, puzzleGuid));
                  }
                }
              }
              break;
            case Rewards.Type.Experience: 
              var startingXP2 = reward.value.jValue = PlayerData.Experience;
              int startingLevel = reward.value.kValue = PlayerData.Level;
              int returnedLevel = startingLevel;
              // Note the rewards will be UPDATED here in a way that just HAPPENS to
              // line up with the client's copy, because the level ups need to be
              // inserted into the list at the appropriate place. If that changes,
              // we must change this approach to alert the client about the xp bonus
              // and level up.
              bool leveledUp = WorldDatabase.Instance.AddXpAndCheckPlayerLevel(ref returnedLevel, ref startingXP2, ref reward.value.iValue, rewards, i);
              // The ref results from the call are written back, even when they did not change.
              PlayerData.Experience = startingXP2;
              PlayerData.Level = returnedLevel;
              if (leveledUp) {
                var levelUpReward = new Rewards.Reward(Rewards.Type.LevelUp);
                // The LevelUp entry carries the old level in ulValue and the new level in iValue.
                // For example, going from level 4 to 6 gives ulValue 4 and iValue 6. Inserting it
                // at i + 1 places it straight after this Experience entry.
                levelUpReward.value.ulValue = (ulong)startingLevel;
                levelUpReward.value.iValue = returnedLevel;
                rewards.Insert(i + 1, levelUpReward);
              }
              // If XP ends where it started, no property message or metric is sent.
              if (PlayerData.Experience == reward.value.jValue) break;

              addPropertyChanged(ref updateMessages, Property.Experience, PlayerData.Experience);

              SMetrics.Instance.BeginWrite(
                  new SMetricsEconEarn(
                  PlayerData.AccountId,
                  NonCurrencyAsset.Experience,
                  reward.value.iValue,
                  PlayerData.Experience,
                  metricsSource));

              break;

            case Rewards.Type.Maat:
              // Follows the same pattern as Experience. jValue keeps the starting value and
              // AddAndCheckMaat adjusts both the total and iValue by ref. The MaatUp entry it
              // inserts carries no values.
              var startingMaat = reward.value.jValue = PlayerData.Maat;
              bool newMaatLevel = WorldDatabase.Instance.AddAndCheckMaat(ref startingMaat, ref reward.value.iValue);
              PlayerData.Maat = startingMaat;
              if (newMaatLevel) {
                var levelUpReward = new Rewards.Reward(Rewards.Type.MaatUp);
                rewards.Insert(i + 1, levelUpReward);
              }
              if (PlayerData.Maat == reward.value.jValue) break;

              addPropertyChanged(ref updateMessages, Property.Maat, PlayerData.Maat);

              SMetrics.Instance.BeginWrite(
                  new SMetricsEconEarn(
                    PlayerData.AccountId,
                    NonCurrencyAsset.Maat,
                    reward.value.iValue,
                    PlayerData.Maat,
                    metricsSource));

              break;

            case Rewards.Type.Karma2: {
                // Karma is capped at 100. applyReward never sends a property message for Karma, so
                // no PropertyChange is queued here.
                var karmaCurrent = (int)PlayerData.Karma;
                if (!applyReward(ref updateMessages, reward, ref karmaCurrent,
                             100, Property.Karma))
                  break;

                tables |= PersistenceTableAsFlags.Player;
                PlayerData.Karma = karmaCurrent;
              }
              break;

            case Rewards.Type.Gold:
              // The cap comes from MaxGold. For example, with gold 950, a cap of 1000 and a reward
              // of 100, iValue is clamped to 50, gold becomes 1000 and deltaGold is 50. deltaGold
              // must be computed before PlayerData.Gold is overwritten.
              int goldCurrent = (int)PlayerData.Gold;
              if (applyReward(ref updateMessages, reward, ref goldCurrent,
                           (int)PlayerData.MaxGold(), Property.Gold)) {
                tables |= PersistenceTableAsFlags.Player;
                int deltaGold = goldCurrent - PlayerData.Gold;
                PlayerData.Gold = goldCurrent;

                SMetrics.Instance.BeginWrite(
                    new SMetricsEconEarn(
                    PlayerData.AccountId,
                      Currency.Gold, deltaGold,
                    goldCurrent,
                    metricsSource));

              }

              // The refresh and the four bonus property messages run for every Gold entry,
              // including ones where applyReward returned false and no gold was added.
              PlayerData.RefreshDailyRewards(DateTime.UtcNow, SettingsHandle.ServerSettings.GameSettings);
              addPropertyChanged(ref updateMessages, Property.PveBonusEarnedToday, PlayerData.PveBonusEarnedToday);
              addPropertyChanged(ref updateMessages, Property.PvpBonusEarnedToday, PlayerData.PvpBonusEarnedToday);
              addPropertyChanged(ref updateMessages, Property.PersistentBonusEarnedToday, PlayerData.PersistentBonusEarnedToday);
              addPropertyChanged(ref updateMessages, Property.PersistentBonus, PlayerData.PersistentBonus);

              break;

            case Rewards.Type.Essence: {
                // Essence and Premium follow the Gold pattern with a fixed cap of 100000. Premium
                // is reported to the client and metrics as Mythril.
                int essenceCurrent = PlayerData.Essence;
                if (!applyReward(ref updateMessages, reward, ref essenceCurrent, 100000, Property.Essence))
                  break;

                tables |= PersistenceTableAsFlags.Player;
                int deltaEssence = essenceCurrent - PlayerData.Essence;
                PlayerData.Essence = essenceCurrent;

                SMetrics.Instance.BeginWrite(
                    new SMetricsEconEarn(
                    PlayerData.AccountId,
                      Currency.Essence,
                      deltaEssence,
                      essenceCurrent,
                      metricsSource));
              }
              break;

            case Rewards.Type.Premium: {
                int premiumCurrent = PlayerData.Premium;
                if (!applyReward(ref updateMessages, reward, ref premiumCurrent, 100000, Property.Mythril))
                  break;

                tables |= PersistenceTableAsFlags.Player;
                int deltaPremium = premiumCurrent - PlayerData.Premium;
                PlayerData.Premium = premiumCurrent;

                SMetrics.Instance.BeginWrite(
                    new SMetricsEconEarn(
                    PlayerData.AccountId,
                      Currency.Mythril,
                      deltaPremium,
                      premiumCurrent,
                      metricsSource));
              }
              break;

            case Rewards.Type.Emblem: {
                // The emblem total is capped at 5, so a reward can only fill the gap up to that
                // cap.
                uint emblemMax = 5;
                int emblemsCurrent = PlayerData.Emblems;
                if (!applyReward(ref updateMessages, reward, ref emblemsCurrent, (int)emblemMax, Property.Emblems))
                  break;

                tables |= PersistenceTableAsFlags.Player;
                int deltaEmblems = emblemsCurrent - PlayerData.Emblems;
                PlayerData.Emblems = emblemsCurrent;

                SMetrics.Instance.BeginWrite(
                    new SMetricsEconEarn(
                      PlayerData.AccountId,
                      Currency.Emblem,
                      deltaEmblems,
                      emblemsCurrent,
                      metricsSource));
              }
              break;

            case Rewards.Type.RP:
              // applyRP writes the RP property message itself, so only the table flag is set here.
              if (!applyRP(ref updateMessages, reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Player;

              break;

            case Rewards.Type.MMR:
              // applyMMR takes no message list, so no property message goes out for MMR.
              if (!applyMMR(reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Player;

              break;

            case Rewards.Type.Portrait:
              if (!applyPortrait(reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Player;

              break;

            case Rewards.Type.PortraitFlair:
              // Portrait flairs and emotes live in the inventory. Flagging Inventory makes the
              // block after the loop send the full inventory to the client.
              if (!applyPortraitFlair(reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Inventory;

              break;

            case Rewards.Type.Cardback:
              if (!applyCardback(reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Player;

              break;

            case Rewards.Type.Emote:
              if (!applyEmote(reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Inventory;

              break;
            case Rewards.Type.PlayerModifier:
              if (!applyPlayerModifier(reward, metricsSource))
                break;

              tables |= PersistenceTableAsFlags.Player;

              break;
            case Rewards.Type.Cards:
              // grantCards reads the collection without checking it, so a null collection is
              // logged and the entry is skipped untouched.
              if (!XDebug.Verify(PlayerData.Collection != null)) {
                Log.LogError("applyRewards null collection for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                break;
              }

              grantCards(reward, ref tables, metricsSource);

              // DailyWins is sent for every Cards entry that passes the collection check, whether
              // or not a card was added.
              addPropertyChanged(ref updateMessages, Property.DailyWins, PlayerData.DailyWins);

              break;

            case Rewards.Type.Item:
              grantItems(reward, ref tables, metricsSource);

              break;


            case Rewards.Type.DailyMissionGuidAdd:
              // value.ulValue is GUID of new dailyMissionStub;
              // Add the xmlMissionStub to the list
              {
                SDailyMissionCollection dailyMissionCollection = PlayerData.DailyMissionCollection;
                // A null result means nothing was added, and the entry leaves no flag or message.
                SDailyMission dailyMission = dailyMissionCollection.AddMission(new GUID(reward.value.ulValue));
                if (dailyMission == null) {
                  // Huh? Already there? Just let it go.
                  break;
                }
                // It might already be completed.
                dailyMission.RecheckCompletion(ref updateMessages, PlayerData);
                // Send the client the new mission stub packet
                tables |= PersistenceTableAsFlags.Player;

                // The list may still be null at this point, so it is created before Add.
                XList.GetAndCreateIfNull(ref updateMessages);
                updateMessages.Add(new DailyMissionsAdded_FeCl(dailyMission.SerializeForClient(), dailyMissionCollection.LastDailyMissionRefresh));
              }
              break;
            case Rewards.Type.DailyMissionsUnlocked:
              // The unlock applies only once. When the flag is already set, iValue is zeroed so
              // the entry reports nothing granted.
              if ((PlayerData.Flags & PlayerDataStatusFlags.DailyMissionsUnlocked) == 0) {
                PlayerData.Flags |= PlayerDataStatusFlags.DailyMissionsUnlocked;
                // There is no daily misison at this point.
                // It might be that all the missions can be changed now.
                // Or maybe you can do another refresh. Or maybe the first daily mission is 
                // different... its something that we need to give you a new mission for which
                // the daily missoin system was hidden until you completed X.
                bool refreshAllowed;
                var dailyMissions = PlayerData.DailyMissionCollection.RefreshDailyMissions(PlayerData, SettingsHandle.ServerSettings, out refreshAllowed);
                // A DailyMissionsAdded message is queued only if the refresh produced at least one
                // mission.
                if (dailyMissions != null && dailyMissions.Count > 0) {
                  XList.GetAndCreateIfNull(ref updateMessages);
                  updateMessages.Add(new DailyMissionsAdded_FeCl(dailyMissions, PlayerData.DailyMissionCollection.LastDailyMissionRefresh));
                }

                tables |= PersistenceTableAsFlags.Player;
              } else {
                reward.value.iValue = 0;
              }

              break;

            case Rewards.Type.LimitedStoreOffer:
              // The dictionary is created on first use. A repeated offer GUID overwrites its
              // earlier timestamp with the current UTC time.
              Dictionary<GUID, DateTime> data = PlayerData.StoreSkuToLimitedOfferData;
              if (data == null) {
                data = new Dictionary<GUID, DateTime>();
                PlayerData.StoreSkuToLimitedOfferData = data;
              }
              data[new GUID(reward.value.ulValue)] = DateTime.UtcNow;
              tables |= PersistenceTableAsFlags.Player;
              break;

            case Rewards.Type.ScheduledWildCard:
              // grantWildCards ends in grantCards, so it needs the same collection guard as the
              // Cards case.
              if (!XDebug.Verify(PlayerData.Collection != null)) {
                Log.LogError("applyRewards null collection for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                break;
              }

              grantWildCards(reward, ref tables, metricsSource);
              break;
            default:
              // Unknown types are only logged. They add no flag and their entry is left unchanged.
              Log.LogWarning("Unhandled reward type: {0}", reward.type);
              break;
          }
        }
        var uniqueAfter = (uint)(PlayerData.Collection != null ? PlayerData.Collection.UniqueCount : 0);
        if(uniqueBefore != uniqueAfter) {
          // The event is passed the new unique count as an int.
          GameEventDispatcher.Fire(ref updateMessages, GameScriptEvent.UniqueCards, matchType, null, (int)uniqueAfter);
        }

        if ((tables & PersistenceTableAsFlags.Inventory) != 0) {
          // The inventory goes out once after the loop, however many entries flagged Inventory.
          XList.GetAndCreateIfNull(ref updateMessages).Add(new InventoryGetResponse_FeCl(0, PlayerData.Inventory));
        }
      }

      return tables;
    }

    #region Apply rewards by type specific implementations.

    // We can't assume that scheme with giev & take globals, because we may replace-out rewards while they are being applied.
    private void grantCards(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
    {
      // ulValue is the card GUID and iValue the copy count. The cast to uint turns a negative
      // iValue into a huge count; for example, -1 becomes 4294967295, which fails the check of at
      // most 10.
      GUID gid = new GUID(entry.value.ulValue);
      uint count = (uint)entry.value.iValue;
      if (gid != GUID.Invalid && count > 0) {
        // Every failed check (invalid GUID, zero count, more than 10, or AddCard returning false)
        // falls through to the bottom, where iValue and jValue are zeroed.
        if (Log.Verify(count <= 10)) {
          var originalCount = PlayerData.Collection.GetCardCount(gid);
          if (PlayerData.Collection.AddCard(gid, count)) {
            PlayerData.Collection.SetIsNew(gid, true);
            changedTables |= PersistenceTableAsFlags.Collection | PersistenceTableAsFlags.Player;
            PlayerData.Flags |= PlayerDataStatusFlags.HasNewCards;
            PlayerData.UpdateCardCompletion();
            // kValue's low bits hold the collection count before the grant. The deck count is
            // later ORed in shifted left by 8; for example, an original count of 2 and a deck
            // count of 1 give 2 | 256 = 258.
            entry.value.kValue = (int)originalCount;

            var newCount = PlayerData.Collection.GetCardCount(gid);
            // The metric records the measured change in the collection count, not the requested
            // count.
            var amount = (int)(newCount-originalCount);

            SMetrics.Instance.BeginWrite(
                new SMetricsEconEarn(
                PlayerData.AccountId,
                  NonCurrencyAsset.Card,
                  gid,
                  amount,
                  (int)newCount,
                  metricsSource));

            // A nonzero jValue asks for the cards to be added to the equipped deck as well. An
            // early return on a null decklist or null decks keeps the collection grant and leaves
            // the entry's values as they are.
            if (count > 0 && entry.value.jValue != 0) {
              if (PlayerData.Decklist == null) {
                Log.LogError("applyRewards null decklist for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                return;
              }

              if (PlayerData.Decks == null) {
                Log.LogError("applyRewards null decks for AccountId={0}; Player={1};", PlayerData.AccountId, PlayerData.Name);
                return;
              }

              // The deck step is skipped when no deck is equipped or the equipped ID is not among
              // the player's decks.
              if (PlayerData.Decklist.Equipped != DBID.Invalid && PlayerData.Decks.ContainsKey(PlayerData.Decklist.Equipped)) {
                DbDeck equippedDeck = PlayerData.Decks[PlayerData.Decklist.Equipped];
                if (Log.Verify(equippedDeck != null)) {
                  uint currentDeckCount = equippedDeck.GetCardCount(gid);

                  // A nonzero return from the deck's AddCard marks DeckList and stores the earlier
                  // deck count in kValue's upper bits.
                  if (equippedDeck.AddCard(gid, (uint)entry.value.iValue, true) != 0) {
                    changedTables |= PersistenceTableAsFlags.DeckList;
                    entry.value.kValue = entry.value.kValue | ((int)currentDeckCount << 8); // high bits denote the deck amount.
                  }
                }
              }
            }
            // Returning here skips the zeroing at the end, so a successful grant keeps its iValue
            // and jValue.
            return;
          }
        }
      }

      entry.value.iValue = 0; // no rewards for this card.
      entry.value.jValue = 0; // no rewards for up-to-date deck count.
    }

    private void grantItems(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
    {
      // An invalid GUID or a non-positive count returns without touching the entry or the flags.
      GUID gid = new GUID(entry.value.ulValue);
      if(gid == GUID.Invalid || entry.value.iValue <= 0) {
        return;
      }

      // Only booster GUIDs are granted. Each grant becomes one new Item with a freshly generated
      // ID and a stack of iValue. Any other GUID is only logged.
      if (Item.IsBooster(gid)) {
        if (Log.Verify(PlayerData.Inventory != null)) {
          PlayerData.Inventory.Add(new Item(DBID.Generate(DBID.Class.Other), gid, entry.value.iValue));

          // The metric records the total count of this item type after the add.
          var newCount = PlayerData.Inventory.CountOfTypeGuid(gid);
          SMetrics.Instance.BeginWrite(
                new SMetricsEconEarn(
                PlayerData.AccountId,
                NonCurrencyAsset.Item,
                gid,
                entry.value.iValue,
                newCount,
                metricsSource));
          changedTables |= PersistenceTableAsFlags.Inventory;
        }
      } else {
        Log.LogWarning(String.Format("RewardsController.grantItems() Unhandled item guid={0};", gid));
      }
    }

    private void grantWildCards(Rewards.Reward entry, ref PersistenceTableAsFlags changedTables, string metricsSource)
    {
      // Unpacks the set, rarity and mana from the entry. If unpacking fails, the entry is left as
      // it is.
      if (!Log.Verify(Rewards.UnpackScheduledWildCard(entry, out var set, out var rarity, out var mana))) {
        return;
      }
      int amount = entry.value.iValue;
      // Amounts outside 1 to 4 are rejected before any card is chosen.
      if (!Log.Verify(amount > 0 && amount <= 4)) {
        return;
      }
      // The shuffle's generator is seeded from the account ID. Only the Clear fallback below
      // reseeds it, using experience plus a clock seed.
      Rng rng = new Rng((uint)PlayerData.AccountId.value);
      // The list holds mana values 0 through 6, and Shuffle is given 0 and numCount (5).
      List<ManaType> shuffled = new List<ManaType>(7);
      for (int i = 0; i < 7; i++) {
        shuffled.Add((ManaType)i);
      }
      const int numCount = 5;
      Algorithm.Shuffle(shuffled, rng, 0, numCount);
      // The modulo maps any mana value onto the seven slots. For example, mana 9 gives index 2.
      var index = mana % shuffled.Count;
      var manaType = shuffled[index];
      // If the chosen slot holds Clear, it is replaced by a random value below numCount cast to
      // ManaType.
      if (manaType == ManaType.Clear) {
        rng.SetSeed((ulong)PlayerData.Experience + Rng.GetClockSeed());
        manaType = (ManaType)rng.GenerateInt(numCount);
      }
      var cardGuid = CardDatabase.Instance.GetWildCard(set, rarity, manaType);
      // The entry is rewritten in place as a Cards reward for the chosen wild card. grantCards
      // then validates, grants and zeroes it like any card reward, and the client receives it as
      // one.
      entry.type = Rewards.Type.Cards;
      entry.value.ulValue = cardGuid.value;
      grantCards(entry, ref changedTables, metricsSource);
    }

    private bool applyReward(ref List<NetMessage> updateMessages,
                             Rewards.Reward entry, ref int current,
                             int maxValue, Property property)
    {
      // The headroom is maxValue minus current, floored at 0. jValue stores the value before the
      // grant. iValue is clamped into 0 to headroom, so this path never subtracts. For example,
      // with current 90, max 100 and iValue 25, iValue becomes 10, current becomes 100 and the
      // result is true.
      int max = Math.Max(maxValue - current, 0);
      // Store the current value before applying the offset to clamp it to max.
      // If current (pre-offset) > maxValue we need to fix it.
      entry.value.jValue = current;
      entry.value.iValue = XMath.Clamp(entry.value.iValue, 0, max);
      // With no headroom, or a non-positive reward, iValue is 0, current is left unchanged and the
      // caller skips its flag and metric. For example, current 120 with max 100 gives headroom 0.
      if (entry.value.iValue <= 0)
        return false;

      // This clamp keeps current within 0 to maxValue.
      current = XMath.Clamp(current + entry.value.iValue, 0, maxValue);
      if (property != Property.Karma) {
        addPropertyChanged(ref updateMessages, property, current);
      }

      return true;
    }

    private bool applyRP(ref List<NetMessage> updateMessages,
                         Rewards.Reward entry, string metricsSource)
    {
      Ranking ranking = PlayerData.Ranking;
      // Only the first ranking entry is read or changed. A missing ranking, missing data or empty
      // data logs a warning and returns false without touching the entry.
      var undefinedData = ranking == null || ranking.Data == null || ranking.Data.Count == 0;
      if (!XDebug.Verify(!undefinedData)) {
        Log.LogWarning(
            "{0} Error in applyRP(): Null ranking or ranking data. AccountId={1};",
            PlayerData.Name, PlayerData.AccountId);
        return false;
      }

      var currentRP = ranking.Data[0].RP;
      var currentTier = Ranking.GetRankTierFromRP(currentRP);
      // The floor is (tier - 1) * 100. For example, if the tier value is 3, the floor is 200. With
      // RP 210 and iValue -30, the result 180 is below 200, so newRP becomes 200 and iValue is
      // rewritten to -10.
      var currentTierMinimum = ((int)currentTier - 1) * 10 * 10;
      var newRP = ranking.Data[0].RP + entry.value.iValue;

      // if the rewards are applied twice for some reason (edge cases of ranked retirement?), it will bypass the '>' test. 
      if (currentRP + entry.value.iValue < currentTierMinimum) {
        newRP = currentTierMinimum;
        entry.value.iValue = newRP - currentRP;
      }

      // No change returns false, so the caller marks no table.
      if (currentRP == newRP)
        return false;

      // This equals newRP minus currentRP, so it reflects any floor clamping above.
      var deltaRP = newRP - ranking.Data[0].RP;
      ranking.Data[0].RP = newRP;
      // RPgc is counted only when the player starts at or above the Bronze tier.
      if ((int)currentTier >= (int)RankTier.Bronze)
        ranking.Data[0].RPgc += 1;
      // HighestRP only ever rises.
      ranking.Data[0].HighestRP = Math.Max(ranking.Data[0].HighestRP, newRP);

      addPropertyChanged(ref updateMessages, Property.RP, newRP);

      PlayerData.OnUpdateRanking();  // This will trigger a ranking rebuild

      SMetrics.Instance.BeginWrite(
          new SMetricsEconEarn(
            PlayerData.AccountId,
            NonCurrencyAsset.RP,
            deltaRP,
            newRP,
            metricsSource));

      return true;
    }

    private bool applyMMR(Rewards.Reward entry, string metricsSource)
    {
      // A zero reward returns false and leaves the entry and ranking untouched.
      if (entry.value.iValue == 0) {
        return false;
      }

      // playerData.Ranking may be null at first
      var startingMMR = PlayerData.Ranking != null ? PlayerData.Ranking.MMR : 0;

      // The result is floored at MMR_MIN. For example, with MMR -1990 and iValue -50, the raw
      // -2040 becomes -2000. If MMR is already -2000, a negative reward leaves it unchanged and
      // clears iValue.
      var newMmr = startingMMR + entry.value.iValue;

      const int MMR_MIN = -2000;
      newMmr = Math.Max(MMR_MIN, newMmr);

      if (startingMMR == newMmr) {
        // Report back to client with iValue = 0 if MMR doesn't change, like apply.
        entry.value.iValue = 0;
        return false;
      }

      // We're changing the MMR, so create a playerData.Ranking if it doesn't exist...
      if (PlayerData.Ranking == null) {
        // The Ranking object is created only once a change will actually be stored.
        PlayerData.Ranking = new Ranking();
      }
      var deltaMMR = newMmr - PlayerData.Ranking.MMR;

      PlayerData.Ranking.MMR = newMmr;
      // Clear to simplify client cards!
      entry.value.iValue = 0;
      // After a successful change both iValue and jValue are zeroed, so the entry carries no MMR
      // numbers back.
      entry.value.jValue = 0;

      PlayerData.OnUpdateRanking();   // This will trigger a ranking rebuild
      SMetrics.Instance.BeginWrite(
          new SMetricsEconEarn(
            PlayerData.AccountId,
            NonCurrencyAsset.MMR,
            deltaMMR,
            newMmr,
            metricsSource));

      return true;
    }

    private bool applyPortrait(Rewards.Reward entry, string metricsSource)
    {
      // When Add reports false, no metric is written and iValue is zeroed, so the client sees
      // nothing granted. On success, the metric records an amount and total of 1.
      var portraitId = new GUID(entry.value.ulValue);

      var success = PlayerData.UnlockedPlayerPortraits.Add(portraitId);

      if (success) {
        SMetrics.Instance.BeginWrite(
            new SMetricsEconEarn(
              PlayerData.AccountId,
              NonCurrencyAsset.Portrait,
              portraitId,
              1,
              1,
              metricsSource));
        return success;
      }

      // No portrait found, not sure why we got it as a reward, but clear it out to keep clients in sync.
      entry.value.iValue = 0;

      return success;
    }

    private bool applyCardback(Rewards.Reward entry, string metricsSource)
    {

      // Follows the same pattern as applyPortrait, using the unlocked cardbacks instead.
      var backId = new GUID(entry.value.ulValue);

      var success = PlayerData.UnlockedCardbacks.Add(backId);

      if(success) {
        SMetrics.Instance.BeginWrite(
            new SMetricsEconEarn(
            PlayerData.AccountId,
              NonCurrencyAsset.Cardback,
              backId,
              1,
              1,
              metricsSource));
        return success;
      }

      // No cardback found, not sure why we got it as a reward, but clear it out to keep clients in sync.
      entry.value.iValue = 0;

      return success;
    }

    private bool applyPortraitFlair(Rewards.Reward entry, string metricsSource)
    {

      // Follows the same pattern through the inventory. The caller flags Inventory only on
      // success.
      var itemId = new GUID(entry.value.ulValue);

      var success = PlayerData.Inventory.AddPortraitFlair(itemId);

      if(success) {
        SMetrics.Instance.BeginWrite(
            new SMetricsEconEarn(
            PlayerData.AccountId,
              NonCurrencyAsset.PortraitFlair,
              itemId,
              1,
              1,
              metricsSource));
        return success;
      }

      // No portrait found, not sure why we got it as a reward, but clear it out to keep clients in sync.
      entry.value.iValue = 0;

      return success;
    }

    private bool applyEmote(Rewards.Reward entry, string metricsSource)
    {

      // Follows the same pattern as applyPortraitFlair, adding an emote to the inventory.
      var emoteId = new GUID(entry.value.ulValue);

      var success = PlayerData.Inventory.AddEmote(emoteId);

      if(success) {
        SMetrics.Instance.BeginWrite(
            new SMetricsEconEarn(
            PlayerData.AccountId,
              NonCurrencyAsset.Emote,
              emoteId,
              1,
              1,
              metricsSource));
        return success;
      }

      // No emote found, not sure why we got it as a reward, but clear it out to keep clients in sync.
      entry.value.iValue = 0;

      return success;
    }

    private bool applyPlayerModifier(Rewards.Reward entry, string metricsSource)
    {
      var guid = new GUID(entry.value.ulValue);
      var success = false;

      // Follows the same pattern as the unlock helpers, except that failure zeroes ulValue rather
      // than iValue.
      success = PlayerData.PlayerModifiers.Add(guid);
      if (success) {
        SMetrics.Instance.BeginWrite(
            new SMetricsEconEarn(
              PlayerData.AccountId,
              NonCurrencyAsset.PlayerModifier,
              guid,
              1,
              1,
              metricsSource));
      }

      // On success ulValue is set back to the same GUID; on failure it becomes 0.
      entry.value.ulValue = (ulong)(success ? guid.value : 0);

      return success;
    }

    /// <summary>
    /// All property updates to the client go through this method. The message list is created here
    /// the first time one is needed.
    /// </summary>
    private void addPropertyChanged<T>(ref List<NetMessage> updateMessages, Property property, T value)
    {
      XList.GetAndCreateIfNull(ref updateMessages); // no update messages, create a list of update msg's to send to the client
      updateMessages.Add(new PropertyChange_FeCl<T>(property, value));
    }

    #endregion
  }
}
