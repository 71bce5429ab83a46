/*
 * Builds player setups for human and AI opponents and computes the rewards a player gets after a
 * match. Mob opponents are drawn by weight from the entries whose level range covers the player,
 * then turned into an AI PlayerSetup using the mob's stats and deck. GetRewards finds the player's
 * own seat and routes the finished game to a reward function chosen by that seat's match type.
 * GetStandardRewards is the shared path: it multiplies a game-type scaler by a game-length scaler,
 * then grants gold, experience, daily wins, emblems, relics, portraits, cardbacks and elite
 * missions. Gold is first drawn from the player's daily PvP and PvE bonus pools and a persistent
 * pool, then multiplied by global, per-mode and weekday factors; the weekday schedule is parsed
 * from a settings string and cached in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Server;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class BaseGameMode
    {
        /// <summary>
        /// Parsed weekday gold multiplier schedule, shared by every call in the process.
        /// GetOrCalculateScheduledGameModeMultiplier rebuilds it whenever its CacheString no longer
        /// equals the current GoldMultiplierSchedule setting, so a change to that setting takes
        /// effect on the next gold computation.
        /// </summary>
        private static ScheduledGameModeMultiplier ScheduledGameModeMultiplier;
        
        /// <summary>
        /// Returns true only for the four match types listed below. Every other value returns false
        /// through the default branch, including Arena, Gauntlet and Tourney.
        /// </summary>
        public static bool IsMultiplayerMatchType(MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Versus:
                case MatchType.TwoHG:
                case MatchType.Ranked:
                case MatchType.Practice:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Picks one usable deck from a mob's saved decks, where usable means non-null with at
        /// least one card. The first usable deck is taken unconditionally. Each later usable deck
        /// replaces the current pick when rng.GenerateInt(j) returns 0, where j is the count of
        /// usable decks seen before it. Returns null if the mob save can't be loaded or no deck
        /// qualifies.
        /// </summary>
        protected static Deck selectMobDeck(IRng rng, MobData mob)
        {
            PlayerSaveData playerSave = PlayerSaveData.LoadMob(mob);
            if (!XDebug.Verify(playerSave != null))
            {
                return null;
            }

            Deck bestDeck = null;
            // i walks every saved deck, while j advances only for usable decks. Null or empty
            // decks therefore never win and do not change the draws made for the decks after them.
            for (int i = 0, j = 0; i < playerSave.decks.Count; ++i)
            {
                Deck deck = playerSave.decks[i];
                if ((deck != null) && (deck.Count > 0))
                {
                    if ((bestDeck == null) || (rng.GenerateInt(j) == 0))
                    {
                        bestDeck = deck;
                    }
                    ++j;
                }
            }

            return bestDeck;
        }
        
        /// <summary>
        /// Collects the mob entries with a positive BrawlWeight whose inclusive BrawlMin..BrawlMax
        /// range contains playerLevel, then draws one from them by weight. For example, a level 5
        /// player can get a mob with range 3..8 but not one with range 6..10. Returns null if the
        /// draw yields no entry, or yields one without MobData or a Deck.
        /// </summary>
        public static MobSelector.MobEntry PickMob(IRng rng, int playerLevel)
        {
            // The picker weighs each added entry by its BrawlWeight.
            Picker<MobSelector.MobEntry> picker = new Picker<MobSelector.MobEntry>(entry => entry.MobData.BrawlWeight);

            foreach (MobSelector.MobEntry entry in MobSelector.Entries)
            {
                // A zero or negative weight excludes the mob regardless of level. Both range
                // bounds are inclusive, so a player exactly at BrawlMin or BrawlMax qualifies.
                if ((entry.MobData.BrawlWeight > 0) && (playerLevel >= entry.MobData.BrawlMin) && (playerLevel <= entry.MobData.BrawlMax))
                {
                    picker.Add(entry);
                }
            }

            MobSelector.MobEntry mobEntry = picker.Pick(rng);
            if (!XDebug.Verify((mobEntry != null) && (mobEntry.MobData != null) && (mobEntry.Deck != null)))
            {
                return null;
            }

            return mobEntry;
        }

        /// <summary>
        /// Creates a Hard-difficulty AI opponent for a random mob that suits the given level. The
        /// new seat is controlled by player.id, and index sets the mob's generated id in
        /// GetMobPlayerSetup. The mob's display name is localized for locale. The mob's deck is
        /// cloned under its own Dbid and passed through special event processing before it is put
        /// on the seat. Returns null if player is null or no mob could be picked.
        /// </summary>
        protected static PlayerSetup getRandomMob(GameSettings gameSettings, IRng rng, MatchType matchType, GUID specialEvent, PlayerSetup player, int index,
                                                  int level, string locale)
        {
            if (!XDebug.Verify(player != null))
            {
                return null;
            }
            
            // The level is clamped before picking, so 0 becomes 1 and anything above
            // MaxPlayerLevel becomes that maximum. This keeps out-of-range input inside the levels
            // that mob brawl ranges are written against.
            MobSelector.MobEntry mobEntry = PickMob(rng, level.Clamp(1, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel));

            if (mobEntry == null)
            {
                return null;
            }

            string mobName = Localization.Get(locale, mobEntry.MobData.NameKey);
            Deck setupDeck = mobEntry.Deck.Clone(mobEntry.Deck.Dbid);
            // Special event rules for this match type and event may return a different deck. The
            // returned deck, not the clone, is the one placed on the seat.
            setupDeck = SpecialEventsDatabase.SpecialEventsSetupDeck(matchType, specialEvent, gameSettings, rng, null, setupDeck);
            return GetMobPlayerSetup(player.id, index, GameDifficulty.Hard, mobEntry.MobData, setupDeck, mobName);
        }

        /// <summary>
        /// Checks a human player's setup and then resets it to human defaults. Returns false,
        /// before anything is changed, if the player is null, has an invalid id or a null name, has
        /// a level the world database has no data for, or has a null or empty deck. On success the
        /// player controls itself, has no mob, is not AI, gets the global hand size, hand cap and
        /// turn time, starts with health from settings, and has zero initiative and no AIData.
        /// </summary>
        protected static bool initializePlayer(GameSettings gameSettings, PlayerSetup player)
        {
            if (!XDebug.Verify(player != null))
            {
                return false;
            }

            if (!XDebug.Verify((player.id != DBID.Invalid) && (player.name != null)))
            {
                return false;
            }

            // The player's Level must map to an entry in the world database's level data.
            if (!XDebug.Verify(MTSingleton<WorldDatabase>.Instance.GetPlayerLevelData(player.Level) != null))
            {
                return false;
            }

            if (!XDebug.Verify(player.deck != null && (player.deck.Count > 0)))
            {
                return false;
            }

            // A human seat is its own controller. A mob seat is instead controlled by the id
            // passed to GetMobPlayerSetup, which getRandomMob sets to the human's id.
            player.controller = player.id;
            player.mobGuid = GUID.Invalid;
            player.isAi = false;
            player.handsize = Globals.HandSize;
            player.HandCountMax = Globals.HandSizeMax;
            player.TurnTime = Globals.TurnTime;
            // TwoHG seats read the 2v2 health value. All other match types read the standard
            // health value, in both cases from gameSettings when it is non-null and from Globals
            // otherwise.
            if (player.MatchType == MatchType.TwoHG)
            {
                // 2v2 players use a separate health default. The Globals defaults apply only when
                // no settings are given.
                player.health = gameSettings != null ? gameSettings.DefaultPlayerHealth2v2 : Globals.DefaultPlayerHealth2v2;
            }
            else
            {
                player.health = gameSettings != null ? gameSettings.DefaultPlayerHealth : Globals.DefaultPlayerHealth;
            }
            player.initiative = 0;
            player.AIData = null;

            return true;
        }

        /// <summary>
        /// Builds an AI seat from mob data. Returns null if controllerId is invalid, mobData or
        /// mobDeck is null, or the generated account id is not recognised as a mob id. Stats are
        /// copied from the mob, and a StartingHandSize of 0 falls back to Globals.HandSize. The
        /// deck is configured after all stats are set, and the AI data is created last, with its
        /// type set before Initialize runs.
        /// </summary>
        public static PlayerSetup GetMobPlayerSetup(DBID controllerId, int index, GameDifficulty difficulty, MobData mobData, Deck mobDeck, string name)
        {
            if (!XDebug.Verify(controllerId != DBID.Invalid && mobData != null && mobDeck != null))
            {
                return null;
            }

            PlayerSetup player = new PlayerSetup();

            // The generated number is index + 1, so index 0 becomes 1 and index 1 becomes 2.
            player.CachedPlayerName.AccountId = DBID.Generate(DBID.Class.Player, index + 1);
            // If the resulting id does not report IsMob, the half-built setup is dropped and null
            // is returned.
            if (!XDebug.Verify(player.id.IsMob))
            {
                return null;
            }

            player.controller = controllerId;
            player.CachedPlayerName.Name = name;
            player.portrait = mobData.portrait;
            player.mobGuid = mobData.guid;
            player.isAi = true;
            player.Level = mobData.Level;
            player.MMR = mobData.MMR;
            player.handsize = (mobData.StartingHandSize != 0) ? mobData.StartingHandSize : Globals.HandSize;
            // AI seats get a TurnTime of 0, whereas human seats get Globals.TurnTime in
            // initializePlayer.
            player.TurnTime = 0;
            player.HandCountMax = Globals.HandSizeMax;
            player.health = mobData.HitPoints;
            player.initiative = mobData.Initiative;
            if (mobData.StartingInPlayCards != null)
            {
                // The array is cloned, so assigning into the seat's StartingInPlayCards does not
                // touch the mob data's array.
                player.StartingInPlayCards = (GUID[]) mobData.StartingInPlayCards.Clone();
            }

            // Only Easy applies the mob's modifiers, and each result is clamped. Hand size stays
            // in 0..16, health in 1..10000 and initiative in -100..100. For example, health 30
            // with a modifier of -40 gives -10, which is raised to 1; hand size 5 with a modifier
            // of -2 gives 3.
            if (difficulty == GameDifficulty.Easy)
            {
                player.handsize = (player.handsize + mobData.StartingHandSizeModifierEasy).Clamp(0, 16);
                player.health = (player.health + mobData.HitPointModifierEasy).Clamp(1, 10_000);
                player.initiative = (player.initiative + mobData.InitiativeModifierEasy).Clamp(-100, 100);
            }

            player.ConfigureDeck(mobDeck);

            player.AIData = new AIData();
            player.AIData.aiType = mobData.aiType;
            player.AIData.Initialize();

            return player;
        }

        /// <summary>
        /// Returns the rewards one player earned from a finished game. It first refreshes the
        /// player's daily reward state for serverTimeUtc. It then finds the player's seat by
        /// AccountId and delegates to the handler for that seat's match type. Returns null for a
        /// null gameSetup, a player who has no seat in the game, Demo matches, missing Gauntlet or
        /// Arena state, or an unlisted match type.
        /// </summary>
        public static Rewards GetRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, DateTime serverTimeUtc, GameResult gameResult, IPlayerData playerData)
        {
            if (gameSetup == null)
            {
                return null;
            }

            // The refresh runs before any mode handler, so the daily values the handlers read
            // reflect serverTimeUtc.
            playerData.RefreshDailyRewards(serverTimeUtc, serverSettings.GameSettings);

            PlayerSetup ourPlayer = gameSetup.players.Find(ps => ps.id == playerData.AccountId);
            if (ourPlayer == null)
            {
                return null;
            }

            // The switch uses the seat's own MatchType, so the reward rules follow the mode the
            // player actually queued into.
            switch(ourPlayer.MatchType)
            {
                case MatchType.Demo:
                    return null;
                case MatchType.Story:
                    return MissionController.GetRewards(rng, gameSetup, gameResult, playerData);
                case MatchType.Practice:
                    return Practice.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.Brawl:
                    return Brawl.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.Gauntlet:
                    // Gauntlet and Arena rewards are computed by the player's own run state
                    // object, so that state must be present; if it is missing, null is returned.
                    if (!XDebug.Verify(playerData.GauntletState != null))
                    {
                        return null;
                    }
                    return playerData.GauntletState.GetRewards(rng, gameSetup, serverSettings, gameResult, playerData);
                case MatchType.Arena:
                    if (!XDebug.Verify(playerData.ArenaState != null))
                    {
                        return null;
                    }

                    return playerData.ArenaState.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.Versus:
                    return Versus.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.Ranked:
                    return Ranked.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.TwoHG:
                    return TwoHG.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.Puzzle:
                    return Puzzle.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                case MatchType.Trials:
                    return Trials.GetRewards(rng, gameSetup, serverSettings, playerData, gameResult);
                default:
                    // Any match type without a case above, such as Tourney, is reported through
                    // XDebug.Verify and then falls through to return null.
                    XDebug.Verify(false, "NYI {0}", gameSetup.MatchType);
                    break;
            }

            return null;
        }

        /// <summary>
        /// Returns a flat per-game reward for Arena, Ranked, Versus and TwoHG, scaled by game
        /// length as if the game were a loss against a human. The other listed modes return 0, and
        /// an unknown mode logs a warning and returns 0. For example, with a base of 20 and a loss
        /// scaler of 0.5 for the turn count, the result is (int)(20 * 0.5) = 10. Games shorter than
        /// RewardsScalerMinTurnsLoss give 0.
        /// </summary>
        public static int GetGoodGameReward(ILog log, GameSettings gameSettings, MatchType matchType, int turns)
        {
            int baseReward = 0;
            // Null settings return 0 before the switch reads any of the base values.
            if (!log.Verify(gameSettings != null))
            {
                return 0;
            }

            switch (matchType)
            {
                case MatchType.Arena:
                    baseReward = gameSettings.VsPlayerArenaMaat;
                    break;
                case MatchType.Ranked:
                    baseReward = gameSettings.VsPlayerRankedMaat;
                    break;
                case MatchType.Versus:
                    baseReward = gameSettings.VsPlayerCasualMaat;
                    break;
                case MatchType.TwoHG:
                    baseReward = gameSettings.VsPlayer2v2Maat;
                    break;
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Gauntlet:
                case MatchType.Puzzle:
                case MatchType.Trials:
                    return 0;
                default:
                    log.LogWarning("Unhandled game mode in GetGoodGameReward()");
                    return 0;
            }

            // Compute participation scaler in the case where there are no explicit winners.
            float scaler = ComputeGameLengthScaler(false, true, turns);

            // The cast truncates toward zero, so 15 * 0.7 = 10.5 becomes 10. The Max call keeps a
            // negative configured base from producing a negative reward.
            return XMath.Max(0, (int)(baseReward * scaler));
        }
        
        /// <summary>
        /// Previews what a win and a loss would pay. It returns coin for both outcomes, computed
        /// with updatePlayerDataBonusState false so the bonus pools are read but not written,
        /// experience for both outcomes, and the emblem chance as a whole percent. SingleCardReward
        /// is -1 when no card is shown, DailyWinRewards when the player has already reached the
        /// daily cap, or the current DailyWins when the next daily win's table yields a valid card.
        /// </summary>
        protected static void GetStandardRewardsPreview(IServerSettings serverSettings, IPlayerData playerData, 
                                                     MatchType matchType,
                                                     float rewardScaler, bool humanOpponent, 
                                                     out int Coin, out bool BonusCoin,
                                                     out int Xp,out int EmblemChance, out int SingleCardReward,
                                                     out int LoserCoin, out int LoserXp)
        {
            GameSettings gameSettings = serverSettings.GameSettings;
            // BonusCoin reports whether the winner's coin includes bonus pool gold. The loser call
            // needs its own out variable, which the preview then discards.
            Coin = computeTrickleGoldReward(serverSettings.GameSettings, playerData, humanOpponent, true, matchType,
                                            rewardScaler, false, out BonusCoin);
            bool loserBonusCoin;
            LoserCoin = computeTrickleGoldReward(serverSettings.GameSettings, playerData, humanOpponent, false, matchType,
                                                 rewardScaler, false, out loserBonusCoin);
            Xp = CalculateRewardExperience(serverSettings, playerData, true, humanOpponent, matchType, rewardScaler);
            LoserXp = CalculateRewardExperience(serverSettings, playerData, false, humanOpponent, matchType, rewardScaler);
            double emblemProb = humanOpponent ? gameSettings.VsPlayerEmblemProbability : gameSettings.VsAiEmblemProbability;
            emblemProb *= rewardScaler;
            // The chance is scaled by rewardScaler and multiplied by 100 before rounding. For
            // example, a 0.05 probability with a scaler of 0.5 gives 2.5 before XMath.Round and
            // the int cast.
            EmblemChance = (int)XMath.Round((float)(emblemProb * 100.0), 1);

            // single card reward
            SingleCardReward = -1;
            // The do/while(false) block lets each failed check break out early, leaving
            // SingleCardReward at -1.
            do
            {
                // Once DailyWins reaches the configured DailyWinRewards cap, the preview reports
                // the cap value and skips the loot check.
                if (playerData.DailyWins >= serverSettings.GameSettings.DailyWinRewards)
                {
                    SingleCardReward = serverSettings.GameSettings.DailyWinRewards;
                    break;
                }

                double dailyWinProb = humanOpponent ? gameSettings.VsPlayerDailyWinProbability : gameSettings.VsAiDailyWinProbability;
                dailyWinProb *= rewardScaler;
                // Unless the scaled daily win probability is at least 0.99, the preview stops here
                // and shows no single card.
                if (!XDebug.Verify(dailyWinProb >= 0.99))
                {
                    break;
                }

                // The table needs an entry at index DailyWins. For example, a player with 3 daily
                // wins needs at least 4 entries.
                if (!XDebug.Verify(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable != null
                    && MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count > playerData.DailyWins))
                {
                    break;
                }
                GUID dailyWinTableGuid = MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable[playerData.DailyWins];
                LootTable dailyWinTable = MTSingleton<LootTableDatabase>.Instance.Get(dailyWinTableGuid);
                if (!XDebug.Verify(dailyWinTable != null))
                {
                    break;
                }

                List<Item> itemList = new List<Item>();
                // Items are generated with ClientController.Instance.Rng, not with a generator
                // passed in by the caller.
                if (!XDebug.Verify(dailyWinTable.GenerateItems(itemList,serverSettings, playerData, ClientController.Instance.Rng, null) == LootTableResult.Success))
                {
                    break;
                }

                // Only the first generated item is checked, and it must name a card known to the
                // card database.
                if (!XDebug.Verify(itemList.Count > 0 && itemList[0].ItemTypeGuid != GUID.Invalid))
                {
                    break;
                }
                if (!XDebug.Verify(MTSingleton<CardDatabase>.Instance.GetCardData(itemList[0].ItemTypeGuid, "") != null))
                {
                    break;
                }

                // The value reported is the current DailyWins, which is also the index of the
                // table that the next daily win draws from.
                SingleCardReward = playerData.DailyWins;
            } while (false);
        }

        /// <summary>
        /// Shared reward path used by the mode handlers. It finds this player's result and flags a
        /// win over a losing developer. It then builds a total scaler from gameTypeScaler, the
        /// game-length scaler and, when every seat shares one valid match group, the challenge
        /// scaler. Each enabled reward step runs in a fixed order against one Rewards object. Steps
        /// that roll draw from rng in that order, so reordering them changes which random values
        /// each step gets.
        /// </summary>
        public static Rewards GetStandardRewards(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, 
                                                 GameResult gameResult, string source, float gameTypeScaler,
                                                 bool rewardTrickleGold = true, bool rewardExperience = true, bool rewardDailyWins = true,
                                                 bool rewardEmblems = true, bool rewardUnownedRelic = false, bool rewardPortrait = true, bool rewardCardback = false)
        {
            if (!XDebug.Verify(rng != null) || !XDebug.Verify(gameResult != null) || !XDebug.Verify(playerData != null))
            {
                return null;
            }

            GameResultPlayer playerResult = gameResult.GetPlayerResult(playerData.AccountId);
            if (!XDebug.Verify(playerResult != null))
            {
                return null;
            }
            
            // The developer player has a flag that's set based on the context of the gameSetup to distinguish
            // our developer players from regular players.  If they get a win in a pvp game type, we award
            // the player who loses in the opponent slot with a developer cardback.
            Boolean developerPlayerWon = false;
            // Only a winner who is not a developer can trigger the bonus, and any losing developer
            // among all the results sets the flag.
            if (playerResult.IsWinner && (playerResult.Flags & PlayerSetupFlags.Developer) == 0)
            {
                foreach (GameResultPlayer srcPlayerResult in gameResult.Players)
                {
                    if (srcPlayerResult.IsLoser && (srcPlayerResult.Flags & PlayerSetupFlags.Developer) != 0)
                    {
                        developerPlayerWon = true;
                    }
                }
            }

            Rewards rewards = new Rewards();
            float totalScaler = gameTypeScaler;
            // For example, a gameTypeScaler of 0.5 and a length scaler of 0.8 give 0.4. Every step
            // below multiplies this into its amounts and chances.
            totalScaler *= ComputeGameLengthScaler(playerResult.IsWinner, playerResult.HadHumanOpponent, gameResult.Turns); 
            // A gameTypeScaler of 0 or a loss against AI, which always gives a length scaler of 0,
            // ends here with an empty Rewards. In that case the developer cardback is not granted
            // either.
            if (totalScaler == 0.0f)
            {
                // Bail if we're not going to reward anything.  We want to call AddRewardsFromLootTable() after this
                // to prevent limited loot tables from getting depleted, so let's exit early if we can.
                return rewards;
            }

            // This requires at least one seat, because First() throws on an empty list; a null
            // first seat yields DBID.Invalid. The challenge scaler applies only when the first
            // seat has a valid group and every seat has that same group.
            DBID firstMatchGroupId = gameSetup.players.First()?.MatchGroupId ?? DBID.Invalid;
            if (firstMatchGroupId != DBID.Invalid && gameSetup.players.All(p => p.MatchGroupId == firstMatchGroupId))
            {
                totalScaler *= Globals.RewardsScalerChallengeGame;
            }

            // Steps run in this order: gold, experience, daily win, emblem, relic, portrait,
            // cardback. Gold updates the player's bonus pools, and the daily win step increments
            // playerData.DailyWins.
            if (rewardTrickleGold)
            {
                RewardTrickleGold(serverSettings, playerData, playerResult, totalScaler, rewards);
            }
            if (rewardExperience)
            {
                RewardExperience(serverSettings, playerData, playerResult, totalScaler, rewards);
            }
            if (rewardDailyWins)
            {
                RewardDailyWin(rng, serverSettings, playerData, playerResult, totalScaler, rewards, source);
            }
            if (rewardEmblems)
            {
                RewardEmblem(rng, serverSettings, playerResult, totalScaler, rewards);
            }
            if (rewardUnownedRelic)
            {
                RewardUnownedRelic(rng, serverSettings, playerData, playerResult, totalScaler, rewards);
            }
            if (rewardPortrait)
            {
                RewardPortrait(rng, gameSetup, serverSettings, playerData, gameResult, playerResult, totalScaler, rewards);
            }
            if (rewardCardback)
            {
                RewardCardback(rng, gameSetup, serverSettings, playerData, gameResult, playerResult, totalScaler, rewards);
            }

            // The developer cardback is granted only if the world database defines one. It is
            // added on top of any cardback rolled earlier.
            if (developerPlayerWon)
            {
                GUID rhinoCardbackGuid = MTSingleton<WorldDatabase>.Instance.GetCardbacks().RhinoDevCardback;
                if (rhinoCardbackGuid != GUID.Invalid)
                {
                    rewards.AddCardback(rhinoCardbackGuid);
                }
            }

            // Elite Missions are a bonus, and only added if the game has granted no other daily missions.
            if (!rewards.HasDailyMissionReward)
            {
                // An elite mission is tried only when no daily mission reward was added earlier in
                // this call, the player's mission collection is loaded, and the collection allows
                // one.
                if (playerData.DailyMissionCollection != null)
                {
                    if (playerData.DailyMissionCollection.CanReceiveEliteMission(serverSettings?.GameSettings))
                    {
                        RewardEliteMission(rng, gameSetup, serverSettings, playerData, playerResult, totalScaler, rewards);
                    }
                }
            }


            return rewards;
        }

        /// <summary>
        /// Returns a 0..1 multiplier based on outcome and game length. Against AI it is 1 for a win
        /// and 0 for a loss, whatever the turn count. Against humans, a loss shorter than the loss
        /// minimum gives 0. Otherwise the turn count is mapped linearly from minTurns..maxTurns
        /// onto 0..1, and the result rises from the outcome's minimum scaler up to 1.
        /// </summary>
        public static float ComputeGameLengthScaler(bool isWinner, bool hadHumanOpponent, int gameTurns)
        {
            if (!hadHumanOpponent)
            {
                return isWinner ? 1.0f : 0.0f; 
            }

            // Wins are never zeroed for being short. A win below minTurns gets a negative
            // fraction, which the clamp below raises to 0, leaving the win minimum scaler.
            int minTurns = isWinner ? Globals.RewardsScalerMinTurnsWin : Globals.RewardsScalerMinTurnsLoss;
            if (!isWinner && (gameTurns < minTurns))
            {
                return 0.0f;
            }

            // Compute a clamped [0, 1] value based on how close we are to the max turns.
            int maxTurns = isWinner ? Globals.RewardsScalerMaxTurnsWin : Globals.RewardsScalerMaxTurnsLoss; 
            float minRewardsScaler = isWinner ? Globals.RewardsScalerMinWin : Globals.RewardsScalerMinLoss;
            // Example: minTurns 4, maxTurns 12 and 8 turns give (8 - 4) / (12 - 4) = 0.5. With a
            // minimum scaler of 0.2, the result is 0.2 + 0.5 * 0.8 = 0.6.
            float minMaxTurnsValue = (float)(gameTurns - minTurns) / (maxTurns - minTurns);
            minMaxTurnsValue = Math.Min(Math.Max(minMaxTurnsValue, 0.0f), 1.0f);

            // Compute a clamped scaler using our clamped turn value and min.
            return Math.Min(Math.Max(minRewardsScaler + minMaxTurnsValue * (1.0f - minRewardsScaler), 0.0f), 1.0f);
        }
        
        /// <summary>
        /// Rolls once for a single emblem. Against humans the chance depends on whether the player
        /// won or lost; against AI one chance applies either way. The chance is multiplied by
        /// rewardScaler, so a 0.1 chance with a scaler of 0.5 pays when the roll is below 0.05.
        /// </summary>
        protected static void RewardEmblem(IRng rng, IServerSettings serverSettings, GameResultPlayer playerResult, float rewardScaler, Rewards rewards)
        {
            GameSettings gameSettings = serverSettings.GameSettings; 
            double adjustedProbability =  playerResult.HadHumanOpponent ? 
                (playerResult.IsWinner ? gameSettings.VsPlayerEmblemProbability : gameSettings.VsPlayerLossEmblemProbability)
                : gameSettings.VsAiEmblemProbability;
            
            // Adjust the probability by the scaler
            adjustedProbability *= rewardScaler;
            
            if (rng.GenerateDouble() < (double)adjustedProbability)
            {
                rewards.AddEmblems(1);
            }
        }

        /// <summary>
        /// Winners only. One roll, against the scaled player or AI relic probability, decides
        /// whether the unowned relic loot table is applied. The loot call's success result is not
        /// checked.
        /// </summary>
        protected static void RewardUnownedRelic(IRng rng, IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult, float rewardScaler, Rewards rewards)
        {
            if (!playerResult.IsWinner)
            {
                return;
            }

            double adjustedProbability =  playerResult.HadHumanOpponent ? 
                serverSettings.GameSettings.VsPlayerRelicProbability : serverSettings.GameSettings.VsAiRelicProbability;
            adjustedProbability *= rewardScaler;

            if (rng.GenerateDouble() < adjustedProbability)
            {
                AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, LootTableDatabase.RandomUnownedRelicTable);
            }
        }

        /// <summary>
        /// Computes trickle gold for one outcome. It chooses base and bonus amounts by opponent
        /// kind and outcome, scales and rounds each, and passes them through the bonus pools. It
        /// then multiplies the result by the global, per-mode and today's weekday multipliers and
        /// rounds once more. The pools on playerData are written only when
        /// updatePlayerDataBonusState is true. gotBonusGold is true when the pools paid more than
        /// the base amount.
        /// </summary>
        protected static int computeTrickleGoldReward(GameSettings gameSettings, IPlayerData playerData,
                                                      bool hadHumanOpponent, bool isWinner, MatchType matchType,
                                                      float rewardScaler, bool updatePlayerDataBonusState,
                                                      out bool gotBonusGold)
        {
            gotBonusGold = false;
            // Since && binds tighter than ||, this reads as (a loss against AI) or (a scaler of 0
            // or below). Both cases return 0 and leave the pools untouched.
            if (!isWinner && !hadHumanOpponent || rewardScaler <= 0)
            {
                return 0;
            }
            
            int baseGoldRaw = hadHumanOpponent ? gameSettings.VsPlayerGoldBase : gameSettings.VsAiGoldBase;
            int baseLossGoldRaw = hadHumanOpponent ? gameSettings.VsPlayerLossGoldBase : 0;
            float baseGold = baseGoldRaw * rewardScaler;
            float baseLossGold = baseLossGoldRaw * rewardScaler;
            // Math.Round uses banker's rounding by default. For example, a base of 13 with a
            // scaler of 0.5 gives 6.5, which rounds to 6, while 15 * 0.5 = 7.5 rounds to 8.
            int finalBaseGold = (int)Math.Round(isWinner ? baseGold : baseLossGold);
            
            int bonusGoldRaw = hadHumanOpponent ? gameSettings.VsPlayerWinBonusGoldBase : gameSettings.VsAiWinBonusGoldBase;
            int bonusLossGoldRaw = hadHumanOpponent ? gameSettings.VsPlayerLossBonusGoldBase : 0;
            float bonusGold = bonusGoldRaw * rewardScaler;
            float bonusLossGold = bonusLossGoldRaw * rewardScaler;
            int finalBonusGold = (int)Math.Round(isWinner ? bonusGold : bonusLossGold);

            // The pools can raise the payout toward base plus bonus, but never lower it below
            // finalBaseGold.
            int trickleGoldReward = ExtractTrickleGoldFromBonusPools(gameSettings, playerData, hadHumanOpponent, finalBaseGold, finalBonusGold, updatePlayerDataBonusState);
            gotBonusGold = trickleGoldReward > finalBaseGold;
            
            // Modes without a multiplier keep 1.0. An unlisted mode logs a warning and also keeps
            // 1.0.
            double gameModeMultiplier = 1.0;
            switch (matchType)
            {
                case MatchType.Gauntlet:
                    gameModeMultiplier = gameSettings.GoldMultiplierGauntlet;
                    break;
                case MatchType.Versus:
                    gameModeMultiplier = gameSettings.GoldMultiplierVersus;
                    break;
                case MatchType.Ranked:
                    gameModeMultiplier = gameSettings.GoldMultiplierRanked;
                    break;
                case MatchType.Arena:
                    gameModeMultiplier = gameSettings.GoldMultiplierArena;
                    break;
                case MatchType.TwoHG:
                    gameModeMultiplier = gameSettings.GoldMultiplierTwoHG;
                    break;
                case MatchType.Trials:
                    gameModeMultiplier = gameSettings.GoldMultiplierTrials;
                    break;
                case MatchType.Tourney:
                    gameModeMultiplier = gameSettings.GoldMultiplierTourney;
                    break;
                case MatchType.Demo:
                case MatchType.Practice:
                case MatchType.Story:
                case MatchType.Brawl:
                case MatchType.Puzzle:
                    break;
                default:
                    XDebug.LogWarning($"Unhandled match type: {matchType}");
                    break;
            }

            // Determine bonus based on day of week.
            double scheduledGameModeMultiplier = 1.0;
            // Today's weekday comes from DateTime.UtcNow, not from a server time passed in. All
            // entries for this match type whose weekday matches today are multiplied together, so
            // two Saturday entries of 2 and 1.5 give 3.
            ScheduledGameModeMultiplier gameModeScheduledMultiplier = GetOrCalculateScheduledGameModeMultiplier(gameSettings);
            if (gameModeScheduledMultiplier != null 
                && gameModeScheduledMultiplier.MatchTypeToGameModeMultipliers.TryGetValue(matchType, out List<ScheduledGameModeMultiplierEntry> entries)
                && entries != null)
            {
                DateTime now = DateTime.UtcNow;
                foreach (ScheduledGameModeMultiplierEntry entry in entries)
                {
                    if (entry.DayOfWeek == now.DayOfWeek)
                    {
                        scheduledGameModeMultiplier *= entry.Multiplier;
                    }
                }
            }

            
            // For example, 15 pool gold with a global multiplier of 1.0, a mode multiplier of 1.5
            // and a weekday multiplier of 2 gives Math.Round(45) = 45.
            return (int)Math.Round(trickleGoldReward * gameSettings.GlobalGoldMultiplier * gameModeMultiplier * scheduledGameModeMultiplier);
        }

        /// <summary>
        /// Returns the cached schedule while its CacheString equals the current setting. Otherwise
        /// it parses each setting line into a match type, a multiplier and a weekday, logs and
        /// skips lines that fail, and stores the new schedule in the static cache. If
        /// ParseSettingLines returns null, the previous cached value is stored back unchanged, and
        /// the mismatch makes the next call try parsing again.
        /// </summary>
        static private ScheduledGameModeMultiplier GetOrCalculateScheduledGameModeMultiplier(GameSettings gameSettings)
        {
            ScheduledGameModeMultiplier gameModeScheduledMultiplier = ScheduledGameModeMultiplier;
            if (gameModeScheduledMultiplier == null || gameModeScheduledMultiplier.CacheString != gameSettings.GoldMultiplierSchedule)
            {
                HashSet<string> lines = GameSettings.ParseSettingLines(gameSettings.GoldMultiplierSchedule);
                if (lines != null)
                {
                    gameModeScheduledMultiplier = new ScheduledGameModeMultiplier(gameSettings.GoldMultiplierSchedule);
                    foreach (string line in lines)
                    {
                        // Split() with no arguments splits on whitespace. Consecutive spaces
                        // produce empty tokens, which then fail one of the parses below, and
                        // tokens beyond the third are ignored.
                        string[] values = line.Split();
                        if (values.Length > 2)
                        {
                            if (!values[0].TryParse(out MatchType matchType))
                            {
                                XDebug.LogWarning("Failed to parse match type: " + values[0] + " for line: " + line);
                                continue;
                            }

                            if (!double.TryParse(values[1], out double multiplier))
                            {
                                XDebug.LogWarning("Failed to parse multiplier " + values[1] + " for line " + line);
                                continue;
                            }

                            if (!values[2].TryParse(out DayOfWeek dayOfWeek))
                            {
                                XDebug.LogWarning("Failed to parse day of week " + values[2] + " for line " + line);
                                continue;
                            }

                            // Lines for the same match type append to one shared list. A line such
                            // as "Ranked 2 Saturday" adds a factor of 2 for Ranked on Saturdays
                            // alongside any other Ranked lines.
                            gameModeScheduledMultiplier.MatchTypeToGameModeMultipliers.GetOrAdd(matchType, XList.Create<ScheduledGameModeMultiplierEntry>).Add(new ScheduledGameModeMultiplierEntry(multiplier, dayOfWeek));
                        }
                        else
                        {
                            XDebug.LogWarning("Expected line to be formatted as MatchType Multiplier DayOfWeek: " + line);
                        }
                    }
                }

                // The static field is replaced only after the whole schedule has been built.
                ScheduledGameModeMultiplier = gameModeScheduledMultiplier;
            }

            return gameModeScheduledMultiplier;
        }
        
        /// <summary>
        /// Extracts the specified base and bonus values from the Bonus Pools of the player.  This method optionally updates
        /// the bonus pool state on the player and returns the final amount of Gold computed. 
        /// </summary>
        /// <param name="gameSettings">GameSettings so we know the allotted amounts for a day.</param>
        /// <param name="playerData">Can reference data on the user, but is only modified if updatePlayerDataBonusState parameter is true.</param>
        /// <param name="hadHumanOpponent">Did the player have a human opponent</param>
        /// <param name="baseGold">Base gold desired</param>
        /// <param name="bonusGold">Bonus gold desired</param>
        /// <param name="updatePlayerDataBonusState">Update the PlayerData bonus state if this value is true.</param>
        /// <returns>The total amount of gold to reward the player.</returns>
        static public int ExtractTrickleGoldFromBonusPools(GameSettings gameSettings, IPlayerData playerData, bool hadHumanOpponent,
                                                   int baseGold, int bonusGold, bool updatePlayerDataBonusState)
        {
            // Grab the Current Bonus Day state
            DateTime state_lastGauntletBonusRefreshTime = playerData.LastBonusRefreshTime; 
            // The pools are worked on in local copies, so nothing on playerData changes unless the
            // write-back at the end runs.
            int state_todaysGauntletBonusPveCount = playerData.PveBonusEarnedToday;
            int state_todaysGauntletBonusPvpCount = playerData.PvpBonusEarnedToday;
            int state_todaysIndependentBonusPveCount = playerData.PersistentBonusEarnedToday;
            int state_cumulativeIndependentBonusCount = playerData.PersistentBonus;

            // Extract Any Bonus elements that we can to add to the current gold reward, caping the reward at the daily
            // max for the award.
            int goldToReward = bonusGold + baseGold;
            int goldRewarded = 0;

            // Games against humans draw from the daily PvP pool first, then from the same PvE
            // pools that AI games use.
            if (hadHumanOpponent)
            {
                int bonusGoldLeftInDailyPvpPool = Math.Max(gameSettings.PvpBonusPerDay - state_todaysGauntletBonusPvpCount, 0);
                int bonusGoldToExtract = Math.Min(goldToReward - goldRewarded, bonusGoldLeftInDailyPvpPool);
                state_todaysGauntletBonusPvpCount += bonusGoldToExtract;
                goldRewarded += bonusGoldToExtract;
            }
            
            int bonusGoldLeftInDailyPveBonus = Math.Max(gameSettings.PveBonusPerDay - state_todaysGauntletBonusPveCount, 0);
            int todaysPveAllotmentToExtract = Math.Min(goldToReward - goldRewarded, bonusGoldLeftInDailyPveBonus);
            state_todaysGauntletBonusPveCount += todaysPveAllotmentToExtract;
            goldRewarded += todaysPveAllotmentToExtract;

            // Ok, now let's see if we can fill some of our pve gold out of our one time pve gold pool
            int bonusGoldLeftInPveBonus = Math.Max(state_cumulativeIndependentBonusCount, 0);
            int bonusGoldToExtract_independent = Math.Min(goldToReward - goldRewarded, bonusGoldLeftInPveBonus);
            state_todaysIndependentBonusPveCount += bonusGoldToExtract_independent;
            state_cumulativeIndependentBonusCount = Math.Max(state_cumulativeIndependentBonusCount - bonusGoldToExtract_independent, 0);
            goldRewarded += bonusGoldToExtract_independent;
            
            
            // Free-form Bonus Gold doesn't count towards our limited bonus pool...so make sure that we pay out the base reward regardless.
            if (goldRewarded < baseGold)
            {
                int bonusGoldToExtract = baseGold - goldRewarded;
                if (hadHumanOpponent)
                {
                    state_todaysGauntletBonusPvpCount += bonusGoldToExtract;
                }
                else
                {
                    state_todaysGauntletBonusPveCount += bonusGoldToExtract;
                }
                goldRewarded += bonusGoldToExtract;
            }
            
            // LastBonusRefreshTime is written back with the value it was read with; only the
            // earned counts and the persistent balance change.
            if (updatePlayerDataBonusState)
            {
                // Persist the state change to the daily bonus on the player.
                playerData.LastBonusRefreshTime = state_lastGauntletBonusRefreshTime;
                playerData.PveBonusEarnedToday = state_todaysGauntletBonusPveCount;
                playerData.PvpBonusEarnedToday = state_todaysGauntletBonusPvpCount;
                playerData.PersistentBonusEarnedToday = state_todaysIndependentBonusPveCount;
                playerData.PersistentBonus = state_cumulativeIndependentBonusCount;
            }

            // The Final Base & Bonus adjusting...up based on how much we could extract from our daily cap
            return goldRewarded;
        }
        
        /// <summary>
        /// Public wrapper that estimates gold without writing the player's bonus pool state.
        /// </summary>
        public static int EstimateTrickleGoldReward(GameSettings gameSettings, IPlayerData playerData,
                                                    bool hadHumanOpponent, bool isWinner, MatchType matchType,
                                                    float gameTypeScaler,
                                                    out bool gotBonusCoin)
        {
            return computeTrickleGoldReward(gameSettings, playerData, hadHumanOpponent, isWinner, matchType,
                                            gameTypeScaler, false, out gotBonusCoin);
        }
        
        /// <summary>
        /// Computes gold with updatePlayerDataBonusState true, so the player's bonus pools are
        /// consumed. The gold is added to the rewards only when it is positive.
        /// </summary>
        protected static void RewardTrickleGold(IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult, float rewardScaler, Rewards rewards)
        {
            bool gotBonusGold;
            int goldReward = computeTrickleGoldReward(serverSettings.GameSettings, playerData, playerResult.HadHumanOpponent,
                                                      playerResult.IsWinner, playerResult.MatchType, rewardScaler,
                                                      true, out gotBonusGold);
            if (goldReward > 0)
            {
                rewards.AddGold(goldReward);
            }
        }

        /// <summary>
        /// Generates items from the given loot table and adds them to the rewards. Returns false
        /// for a null player, an invalid table guid, a table the database doesn't have, or a failed
        /// generation. Otherwise it returns the result of AddLootTableResults.
        /// </summary>
        protected static bool AddRewardsFromLootTable(IServerSettings serverSettings, IPlayerData playerData, IRng rng, Rewards rewards, GUID lootTableGuid)
        {
            if (!XDebug.Verify(playerData != null))
            {
                return false;
            }
            if (!XDebug.Verify(lootTableGuid != GUID.Invalid))
            {
                return false;
            }
            LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(lootTableGuid);
            if (!XDebug.Verify(lootTable != null))
            {
                return false;
            }
            
            List<Item> itemList = new List<Item>();
            if (!XDebug.Verify(lootTable.GenerateItems(itemList, serverSettings, playerData, rng, null) == LootTableResult.Success))
            {
                return false;
            }

            return rewards.AddLootTableResults(itemList, true);
        }

        /// <summary>
        /// Winners only. Against humans, a successful roll fills the candidates from the random
        /// portrait loot table. Against AI, a successful roll makes the first AI seat's portrait
        /// (other than this player's own) the candidate. Candidates the world database lacks,
        /// hidden portraits and portraits the player already unlocked are skipped, and the HashSet
        /// removes duplicates.
        /// </summary>
        protected static void RewardPortrait(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult, GameResultPlayer playerResult, float rewardScaler, Rewards rewards)
        {
            if (!playerResult.IsWinner)
            {
                // Must be a winner to win a portrait
                return;
            }
            
            // Get a list of potential card Portraits to give a reward
            HashSet<GUID> potentialPortraits = new HashSet<GUID>();
            if (playerResult.HadHumanOpponent)
            {
                double adjustedProbability = serverSettings.GameSettings.VsPlayerPortraitProbability * rewardScaler;
                if (rng.GenerateDouble() < adjustedProbability)
                {
                    LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomPortraitTable);
                    if (XDebug.Verify(lootTable != null))
                    {
                        List<Item> itemList = new List<Item>();
                        if (XDebug.Verify(lootTable.GenerateItems(itemList, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success))
                        {
                            foreach (Item item in itemList)
                            {
                                potentialPortraits.Add(item.ItemTypeGuid);
                            }

                        }
                    }
                }
            }
            else
            {
                double adjustedProbability = serverSettings.GameSettings.VsAiPortraitProbability * rewardScaler;
                if (rng.GenerateDouble() < adjustedProbability)
                {
                    PlayerSetup aiPlayerSetup = null;
                    foreach (PlayerSetup ps in gameSetup.players)
                    {
                        // Only the first AI seat that is not this player is used, so in a game
                        // with several AI seats only the first one's portrait can be won.
                        if (ps.id != playerResult.AccountId && ps.isAi)
                        {
                            aiPlayerSetup = ps;
                            break;
                        }
                    }

                    if (aiPlayerSetup != null)
                    {
                        potentialPortraits.Add(aiPlayerSetup.portrait);
                    }
                }
            }

            // Give the rewards
            foreach (GUID portraitGuid in potentialPortraits)
            {
                PlayerPortraitData playerPortraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portraitGuid);
                if (playerPortraitData != null)
                {
                    if (!playerPortraitData.Hidden && !playerData.UnlockedPlayerPortraits.Contains(portraitGuid))
                    {
                        rewards.AddPortrait(portraitGuid);
                    }
                }
            }
        }
        
        /// <summary>
        /// Winners only. Against humans the player cardback probability applies; against AI a
        /// chance exists only in Ranked. Every other case leaves the chance at 0. On a successful
        /// roll, every item from the random cardback table is added as a cardback.
        /// </summary>
        protected static void RewardCardback(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData, GameResult gameResult, GameResultPlayer playerResult, float rewardScaler, Rewards rewards)
        {
            if (!playerResult.IsWinner)
            {
                // Must be a winner to win a card back
                return;
            }
            
            // Get a list of potential card Cardbacks to give a reward
            double adjustedProbability = 0;
            if (playerResult.HadHumanOpponent)
            {
                adjustedProbability = serverSettings.GameSettings.VsPlayerCardbackProbability * rewardScaler;
            }
            else if (playerResult.MatchType == MatchType.Ranked)
            {
                adjustedProbability = serverSettings.GameSettings.VsAiCardbackProbability * rewardScaler;
            }
            
            // Because the chance > 0 check short-circuits, no random number is drawn when there is
            // no chance at all.
            if ((adjustedProbability > 0) && (rng.GenerateDouble() < adjustedProbability))
            {
                LootTable lootTable = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomCardbackTable);
                if (XDebug.Verify(lootTable != null))
                {
                    List<Item> itemList = new List<Item>();
                    if (XDebug.Verify(lootTable.GenerateItems(itemList, serverSettings, playerData, rng, new HashSet<GUID>()) == LootTableResult.Success))
                    {
                        foreach (Item item in itemList)
                        {
                            rewards.AddCardback(item.ItemTypeGuid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Computes experience for one outcome. Against humans it uses the win or loss base;
        /// against AI only a win has a base, so an AI loss stays 0. The base is then multiplied by
        /// the global, per-mode and reward scalers and rounded. For example, a base of 100, a
        /// global multiplier of 1, a Ranked multiplier of 1.5 and a scaler of 0.6 give 90.
        /// </summary>
        protected static int CalculateRewardExperience(IServerSettings serverSettings, IPlayerData playerData, bool isWinner, 
                                                       bool hadHumanOpponent, MatchType matchType, float rewardScaler)
        {
            GameSettings gameSettings = serverSettings.GameSettings;
            int experience = 0; 
            if (hadHumanOpponent)
            {
                experience = isWinner ? gameSettings.VsPlayerExperienceBase : gameSettings.VsPlayerExperienceLossBase;
            }
            else if (isWinner)
            {
                experience = gameSettings.VsAiExperienceBase;
            }

            // A negative configured base skips scaling and returns 0.
            if (experience >= 0)
            {
                double gameModeMultiplier = 1.0;
                switch (matchType)
                {
                    case MatchType.Gauntlet:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierGauntlet;
                        break;
                    case MatchType.Versus:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierVersus;
                        break;
                    case MatchType.Ranked:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierRanked;
                        break;
                    case MatchType.Arena:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierArena;
                        break;
                    case MatchType.TwoHG:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierTwoHG;
                        break;
                    case MatchType.Trials:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierTrials;
                        break;
                    case MatchType.Tourney:
                        gameModeMultiplier = gameSettings.ExperienceMultiplierTourney;
                        break;
                    case MatchType.Demo:
                    case MatchType.Practice:
                    case MatchType.Story:
                    case MatchType.Brawl:
                    case MatchType.Puzzle:
                        break;
                    default:
                        XDebug.LogWarning($"Unhandled match type: {matchType}");
                        break;
                }

                return (int)Math.Round(experience * gameSettings.GlobalExperienceMultiplier * gameModeMultiplier * rewardScaler);
            }

            return 0;
        }

        /// <summary>
        /// Adds the computed experience to the rewards. It then replays the gain on local copies of
        /// level and experience. Because those ints are copies, AddXpAndCheckPlayerLevel can change
        /// only the locals here and not playerData. When the call returns true and the collection
        /// has a level-up mission, that mission is added.
        /// </summary>
        protected static void RewardExperience(IServerSettings serverSettings, IPlayerData playerData, GameResultPlayer playerResult, float rewardScaler, Rewards rewards)
        {
            int experience = CalculateRewardExperience(serverSettings, playerData, playerResult.IsWinner, playerResult.HadHumanOpponent, playerResult.MatchType, rewardScaler);
            if (experience > 0)
            {
                rewards.AddExperience(experience);
                
                int level = playerData.Level;
                int xp = playerData.Experience;
                int deltaXp = experience;
                if (MTSingleton<WorldDatabase>.Instance.AddXpAndCheckPlayerLevel(ref level, ref xp, ref deltaXp, null, 0))
                {

                    if (playerData.DailyMissionCollection != null)
                    {
                        GUID levelupMission = playerData.DailyMissionCollection.GetLevelupMission(playerData);
                        if (levelupMission != GUID.Invalid)
                        {
                            rewards.AddDailyMissionAdd(levelupMission);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Winners only. Grants the next daily win loot if the player is below the daily cap and
        /// passes the scaled probability roll. The table index is DailyWins, limited to the last
        /// table entry; for example, with 3 tables and 5 wins it uses index 2. DailyWins is
        /// incremented, logged and reported to metrics only after the loot was added successfully.
        /// </summary>
        protected static void RewardDailyWin(IRng rng, IServerSettings serverSettings, IPlayerData playerData,
                                             GameResultPlayer playerResult,  float rewardScaler,
                                             Rewards rewards, string source)
        {
            if (!playerResult.IsWinner)
            {
                return;
            }

            GameSettings gameSettings = serverSettings.GameSettings;
            double adjustedProbability =  playerResult.HadHumanOpponent ? gameSettings.VsPlayerDailyWinProbability : gameSettings.VsAiDailyWinProbability;
            adjustedProbability *= rewardScaler;
            
            // The cap is checked before the roll, so a capped player draws no random number here.
            if (playerData.DailyWins >= serverSettings.GameSettings.DailyWinRewards)
            {
                return;
            }

            if (rng.GenerateDouble() >= adjustedProbability)
            {
                return;
            }

            if (!XDebug.Verify(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable != null && MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count > 0))
            {
                return;
            }
            
            int lootTableIndex = Math.Min(MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable.Count - 1, playerData.DailyWins);
            if (!AddRewardsFromLootTable(serverSettings, playerData, rng, rewards, MTSingleton<LootTableDatabase>.Instance.DailyRewardsTable[lootTableIndex]))
            {
                return;
            }

            int newDailyWins = playerData.DailyWins + 1;
            playerData.DailyWins = newDailyWins;
            XDebug.Log("Player={0}; AccountId={1}; Received daily reward. DailyReward#={2};", playerData.Name, playerData.AccountId, newDailyWins);
            SMetrics.Instance.BeginWrite(new SMetricsDailyWinReward(playerData.AccountId, newDailyWins, source));
        }

        /// <summary>
        /// Winners only. Adds one elite mission picked by weight from those the player qualifies
        /// for. A mission qualifies if the player's level reaches its MinLevel, the elite level
        /// lies within its inclusive elite range, and its PickWeight is positive. IxEmote missions
        /// also require an unowned emote. Returns without effect if the collection isn't loaded, no
        /// elite missions exist, or the scaled roll fails.
        /// </summary>
        protected static void RewardEliteMission(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData,
            GameResultPlayer playerResult, float rewardScaler,
            Rewards rewards)
        {
            if (!playerResult.IsWinner)
            {
                return;
            }

            SDailyMissionCollection sDailyMissionCollection = playerData.DailyMissionCollection;
            if (sDailyMissionCollection == null)
            {
                // Not loaded.
                return;
            }

            List<DailyMissionData> eliteMissions = MTSingleton<DailyMissionDatabase>.Instance.EliteMissions;
            if (eliteMissions == null || eliteMissions.Count == 0)
            {
                // Empty.
                return;
            }

            GameSettings gameSettings = serverSettings.GameSettings;
            double adjustedProbability = playerResult.HadHumanOpponent ? gameSettings.VsPlayerEliteMissionProbability : gameSettings.VsAiEliteMissionProbability;
            
            // Guarantee the chance at elite level 0.
            if (sDailyMissionCollection.EliteLevel == 0)
            {
                // At elite level 0 the base chance becomes 1, but it is still scaled below, so a
                // rewardScaler of 0.5 still gives only a 0.5 chance.
                adjustedProbability = 1.0;
            }
            
            adjustedProbability *= rewardScaler;

            if (rng.GenerateDouble() >= adjustedProbability)
            {
                return;
            }

            int playerLevel = playerData.Level;
            int eliteLevel = sDailyMissionCollection.EliteLevel;

            Picker<DailyMissionData> xPicker = new Picker<DailyMissionData>();

            foreach (DailyMissionData missionData in eliteMissions)
            {
                if (playerLevel >= missionData.MinLevel && eliteLevel >= missionData.MinEliteLevel && eliteLevel <= missionData.MaxEliteLevel && missionData.PickWeight > 0)
                {
                    DailyMissionData.SpecialPick specialPick = missionData.specialPick;
                    switch (specialPick)
                    {
                        case DailyMissionData.SpecialPick.IxEmote:
                            // The emote check runs once for each IxEmote mission that passes the
                            // level and weight filters.
                            if (canRewardIxEmoteMission(rng, gameSetup, serverSettings, playerData, playerResult, rewardScaler, rewards))
                            {
                                xPicker.Add(missionData, missionData.PickWeight);
                            }
                            break;

                        default:
                            xPicker.Add(missionData, missionData.PickWeight);
                            break;
                    }
                }
            }

            // If no mission qualifies, the picker is empty and nothing is added.
            if (xPicker.Count > 0)
            {
                DailyMissionData missionData = xPicker.Pick(rng);

                if (missionData != null)
                {
                    rewards.AddDailyMissionAdd(missionData.Guid);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true when the player's inventory lacks at least one emote listed among the
        /// pick-one entries of the unowned emote loot table. Returns false if the player or
        /// inventory is null, the table or its entries are missing, or every listed emote is
        /// already owned. The other parameters are not read.
        /// </summary>
        protected static bool canRewardIxEmoteMission(IRng rng, GameSetup gameSetup, IServerSettings serverSettings, IPlayerData playerData,
            GameResultPlayer playerResult, float rewardScaler,
            Rewards rewards)
        {
            if (playerData != null && playerData.Inventory != null)
            {
                Inventory unlocked = playerData.Inventory;

                LootTable lootTable;
                lootTable = MTSingleton<LootTableDatabase>.Instance.Get(LootTableDatabase.RandomUnownedIxEmoteTable);
                if (lootTable != null && lootTable.PickOneEntries != null)
                {
                    foreach (LootTableEntry entry in lootTable.PickOneEntries)
                    {
                        if (!unlocked.HasEmote(entry.Guid))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
