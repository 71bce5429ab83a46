/*
 * Full per-account player record: identity, progression, currencies, status flags, weekly chest,
 * daily bonus counters, emotes, owned portraits and cardbacks, mode states, collection, decks,
 * missions, stats and history. Identity members such as AccountId, Name and Portrait are get-only.
 * Progression values, currencies and counters have setters. Many collections and sub-state objects
 * are get-only references, so changes to them are made through the returned object.
 */
using System;
using System.Collections.Generic;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
public interface IPlayerData {
  DBID AccountId { get; }
  long    Seq { get; }
  string  Name { get; }
  GameDifficulty Difficulty { get; }
  GUID    Portrait { get; }
  int     Level { get; set; }
  int     Experience { get; set; }
  int     Maat { get; set; }
  int     Karma { get; set; }
  Ranking Ranking { get; set; }
  void OnUpdateRanking();
  int     Gold { get; set; }
  int     Premium { get; set; }
  int     Emblems { get; set; }
  int     Essence { get; set; }
  /// <summary>
  /// TotalSpendUsd is a decimal, so money totals avoid binary floating-point rounding.
  /// </summary>
  decimal TotalSpendUsd { get; set; }
  DBID CurrentDeck { get; }
  /// <summary>
  /// Flags is a bitmask of PlayerDataStatusFlags, so set or test single bits rather than comparing
  /// whole values.
  /// </summary>
  PlayerDataStatusFlags     Flags { get; set; }
  HashSet<GUID> PlayerModifiers { get; }
  ulong WeeklyChestSeed { get; set; }
  DateTime WeeklyChestLastOpen { get; set; }
  DateTime WeeklyChestEnergyTimestamp { get; set; }
  SHints Hints { get; }
  DateTime LastBonusRefreshTime { get; set; }
  int     PveBonusEarnedToday { get; set; }
  int     PvpBonusEarnedToday { get; set; }
  int     PersistentBonusEarnedToday { get; set; }
  int     PersistentBonus { get; set; }
  int     DailyWins { get; set; }
  List<GUID> Emotes { get; set; }
  Inventory     Inventory { get; }
  GauntletState GauntletState { get; }
  ArenaState    ArenaState { get; }
  MissionState MissionState { get; }
  ICardCollection   Collection { get; }
  SStoreWeeklyChest StoreWeeklyChest { get; }
  IDeckList Decklist { get; }
  IDictionary<DBID,DbDeck> Decks { get; }
  SDailyMissionCollection DailyMissionCollection { get; }
  PlayStats PlayStats { get; }
  PlayerSurvey PlayerSurvey { get; }
  HashSet<GUID> UnlockedPlayerPortraits { get; }
  HashSet<GUID> UnlockedCardbacks { get; }
  MatchHistory MatchHistory { get; }
  Dictionary<GUID, DateTime> StoreSkuToLimitedOfferData { get; set; }
  Dictionary<int, ulong> PuzzleProgress { get; set; }
  BitSet ClaimedLevelRewards { get; set; }
  BitSet ClaimedMaatRewards { get; set; }
  void UpdateCardCompletion();
  Dictionary<GUID, PlayerLoginNotificationData> PlayerLoginNotificationData { get; set; }
  PlayerActivityLog PlayerActivityLog { get; }
  long GetArenaEnergy();
  /// <summary>
  /// Arena energy has no setter here: GetArenaEnergy reads it, and ModifyArenaEnergy applies a
  /// signed delta with the game settings. Both return a long.
  /// </summary>
  long ModifyArenaEnergy(GameSettings gameSettings, long delta);
}
}
