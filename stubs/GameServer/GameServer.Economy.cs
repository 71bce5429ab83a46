// Stand-in for the game server's economy part: decks, crafting, packs, the store, the weekly chest, missions, claims, codes and the profile.
using BrisaTec.Util;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        /// <summary>The server's settings: the shared rules' own numbers, with this server's GameSettings.</summary>
        private sealed class EconomySettings : StandaloneServerSettings, IServerSettings, IServerSettingsHandle
        {
            public GameSettings Game;
            GameSettings IServerSettings.GameSettings { get { return Game; } }
            public IServerSettings ServerSettings { get { return this; } }
        }

        private EconomySettings economy;

        /// <summary>The provider of real-money purchases the payment config names: Unity IAP's fake store.</summary>
        public PaymentProvider PaymentProvider = PaymentProvider.UnityIapFake;
        private readonly Rng rng = new Rng((uint)Environment.TickCount);

        /// <summary>A field of a request the client sends without a class of its own (ClientController's Request_ClFe).</summary>
        private static T arg<T>(NetMessage m, string name)
        {
            object value = m.GetType().GetField(name)?.GetValue(m);
            return value is T typed ? typed : default(T);
        }

        /// <summary>The rewards rules over an account, their game events going to its achievements and daily missions.</summary>
        private SRewardsController rewardsOf(PlayerData player)
        {
            return new SRewardsController(XDebug.LogInstance, player, economy, eventsOf(player, out _));
        }

        private SDailyMissionCollection missionsOf(PlayerData player)
        {
            eventsOf(player, out SDailyMissionCollection missions);
            return missions;
        }

        /// <summary>Where an account's game events go: its achievements and its daily missions (which fire events of their own).</summary>
        private SGameEventDispatcher eventsOf(PlayerData player, out SDailyMissionCollection missions)
        {
            if (player.DailyMissionStateCollection == null)
                player.DailyMissionStateCollection = new SDailyMissionStateCollection();
            var events = new SGameEventDispatcher();
            missions = new SDailyMissionCollection(XDebug.LogInstance, economy, events, player.DailyMissionStateCollection);
            events.InitializeRefereneces(new SAchievementCollection(player.AchievementStateCollection), missions);
            return events;
        }

        private Task reply(Session s, NetMessage m, string error)
        {
            return Send(s, error != null ? new ErrorMessage(m.Token, error) : (NetMessage)new PlayerDataMessage(m.Token, s.Account.Player), true);
        }

        partial void registerEconomy()
        {
            economy = new EconomySettings { Game = Settings };

            // Decks: a deck new to the account gets its id here.
            handlers[EMessage.SaveDeck] = (s, m) =>
            {
                Deck deck = arg<Deck>(m, "Deck");
                PlayerData player = s.Account.Player;
                if (!player.DeckList.HasDeck(deck.Dbid))
                    deck.Dbid = DBID.Generate(DBID.Class.Deck);
                deck.LastModified = XTime.Seconds;
                player.SetDeck(deck);
                return Send(s, new DeckSaveResponse_FeCl(m.Token, deck), true);
            };
            handlers[EMessage.DeleteDeck] = (s, m) =>
            {
                s.Account.Player.DeckList.Remove(arg<DBID>(m, "Dbid"));
                return Task.CompletedTask;
            };
            handlers[EMessage.SetEquippedDeck] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                DBID deckId = ((SetEquippedDeckMessage)m).DeckId;
                if (player.DeckList.HasDeck(deckId))
                    player.DeckList.Equipped = player.CurrentDeck = deckId;
                return Send(s, new SetEquippedDeckMessage(m.Token, player.DeckList.Equipped), true);
            };

            // Crafting: the shared make and unmake rules (CardCollection.Make / Unmake).
            handlers[EMessage.MakeCard] = (s, m) => reply(s, m, CardCollection.Make(s.Account.Player, Settings, arg<GUID>(m, "Guid"), arg<bool>(m, "Flag"), arg<bool>(m, "Flag2")));
            handlers[EMessage.UnmakeCard] = (s, m) => reply(s, m, CardCollection.Unmake(s.Account.Player, Settings, arg<GUID>(m, "Guid")));
            handlers[EMessage.AutoUnmake] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                int essence = player.Essence;
                List<AutoUnmake_FeCl.Info> cards = player.Collection.GetExcessCopies(Settings, out int count);
                int total = cards.Sum(card => card.essence);
                if (!((AutoUnmake_ClFe)m).Charge)
                    foreach (AutoUnmake_FeCl.Info card in cards)
                        player.Collection.SetCardCount(card.guid, GameDatabase.GetMaxCountInDeckByRarity(MTSingleton<CardDatabase>.Instance.GetCardData(card.guid).rarity));
                // The preview tells the totals; the unmake tells the essence before and each card's share.
                if (((AutoUnmake_ClFe)m).Charge)
                    return Send(s, new AutoUnmake_FeCl(m.Token, count, total, cards), true);
                player.Essence += total;
                return Send(s, new AutoUnmake_FeCl(m.Token, count, essence, cards), true);
            };

            // Packs: the server rolls the cards (LootTableDatabase.OpenPack).
            handlers[EMessage.OpenPack] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                GUID type = arg<GUID>(m, "Guid");
                Item pack = Item.IsBooster(type) ? player.Inventory.Items.FirstOrDefault(ii => ii != null && ii.ItemTypeGuid == type && ii.Quantity > 0) : null;
                if (pack == null)
                    return Send(s, new ErrorMessage(m.Token, "NoPackToOpen"), true);
                List<GUID> cards = LootTableDatabase.OpenPack(economy, player, pack.DbId, type, out _, player.Karma, rng);
                if (cards == null)
                    return Send(s, new ErrorMessage(m.Token, "OpenPackFailed"), true);
                if (--pack.Quantity <= 0)
                    player.Inventory.Items.Remove(pack);
                foreach (GUID card in cards)
                {
                    player.Collection.SetCardCount(card, player.Collection.GetCardCount(card) + 1);
                    player.Collection.SetIsNew(card, true);
                }
                return Send(s, new PackOpenResponse_FeCl(m.Token, cards), true);
            };

            // The store, with gold or mythril (SStore), through the store's action handlers.
            StoreActionHandlerCollection.StaticInitialize();
            handlers[EMessage.BuyStoreItemWithGold] = async (s, m) =>
            {
                List<NetMessage> updates = null;
                PurchaseResult result = SStore.ProcessPurchaseWithGold(economy, s.Account.Player, ((BuyStoreItemWithGold_ClFe)m).Sku, 1, false, rewardsOf(s.Account.Player), ref updates);
                await Send(s, new BuyStoreItemPurchaseResponse_FeCl(m.Token, result), true).ConfigureAwait(false);
                await pushAll(s.Account, updates).ConfigureAwait(false);
            };
            handlers[EMessage.BuyStoreItemWithMythril] = async (s, m) =>
            {
                List<NetMessage> updates = null;
                PurchaseResult result = SStore.ProcessPurchaseWithMythril(economy, s.Account.Player, ((BuyStoreItemWithMythril_ClFe)m).Sku, 1, false, rewardsOf(s.Account.Player), ref updates);
                await Send(s, new BuyStoreItemPurchaseResponse_FeCl(m.Token, result), true).ConfigureAwait(false);
                await pushAll(s.Account, updates).ConfigureAwait(false);
            };

            // The weekly chest (SStoreWeeklyChest) grants its roll.
            handlers[EMessage.OpenWeeklyChest] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                WeeklyChestOpenResponse_FeCl result = new SStoreWeeklyChest(new WeeklyChest { Player = player, Game = Settings }).OpenChest(economy, player);
                result.Token = m.Token;
                return grant(s, result, result.Rewards, "WeeklyChest");
            };

            // As the account logs in (its first player data): the daily missions due are handed out
            // (SDailyMissionCollection), and the payment config names the provider of real-money purchases.
            Func<Session, NetMessage, Task> getPlayerData;
            handlers.TryGetValue(EMessage.GetPlayerData, out getPlayerData);
            handlers[EMessage.GetPlayerData] = async (s, m) =>
            {
                missionsOf(s.Account.Player).RefreshDailyMissions(s.Account.Player, economy, out _);
                await Send(s, new PaymentConfigMessage(PaymentProvider, ""), true).ConfigureAwait(false);
                await (getPlayerData != null ? getPlayerData(s, m) : Send(s, new PlayerDataMessage(m.Token, s.Account.Player), true)).ConfigureAwait(false);
            };
            handlers[EMessage.DailyMissionReroll] = (s, m) =>
            {
                SDailyMissionCollection missions = missionsOf(s.Account.Player);
                GUID guid = arg<GUID>(m, "Guid");
                XResult<SDailyMission> result = missions.Reroll(Settings, s.Account.Player, guid);
                return Send(s, result.IsFaulted ? new ErrorMessage(m.Token, result.Error.ErrorMsg) : (NetMessage)new DailyMissionRerollResponse_FeCl(m.Token, guid, result.Result.SerializeForClient(), missions.LastReroll), true);
            };
            // The missions tab asks for the next day's missions once the day's refresh time has passed: the refresh rule hands out those due, with its refresh time.
            handlers[EMessage.DailyMissionGenerateNext] = (s, m) =>
            {
                SDailyMissionCollection missions = missionsOf(s.Account.Player);
                List<SDailyMissionState> added = missions.RefreshDailyMissions(s.Account.Player, economy, out _);
                return Send(s, new DailyMissionsAdded_FeCl(added, missions.LastDailyMissionRefresh), true);
            };
            handlers[EMessage.DailyMissionClaim] = async (s, m) =>
            {
                PlayerData player = s.Account.Player;
                PersistenceTableAsFlags changed = PersistenceTableAsFlags.None;
                SGameEventDispatcher events = eventsOf(player, out SDailyMissionCollection missions);
                var rewards = new SRewardsController(XDebug.LogInstance, player, economy, events);
                XResult<List<NetMessage>> result = missions.TryClaim(m.Token, ((DailyMissionClaim_ClFe)m).DailyMissionGuid, rng, economy, player, rewards, ref changed);
                if (result.IsFaulted)
                    await Send(s, new ErrorMessage(m.Token, result.Error.ErrorMsg), true).ConfigureAwait(false);
                else
                {
                    foreach (NetMessage message in result.Result)
                        await Send(s, message, true).ConfigureAwait(false);
                    // The rewards are the account's now: the client's copy of its data follows.
                    await Send(s, new PlayerDataMessage(0, player), true).ConfigureAwait(false);
                }
            };

            // Claims: achievements, player levels, Maat and ranked seasons, each once.
            handlers[EMessage.AchievementRewardClaim] = async (s, m) =>
            {
                PlayerData player = s.Account.Player;
                GUID guid = ((AchievementRewardClaim_ClFl)m).AchievementGuid;
                AchievementState state = player.AchievementStateCollection?.FirstOrDefault(a => a.Guid == guid);
                Rewards rewards = state?.ClaimNextReward(MTSingleton<AchievementDatabase>.Instance.Get(guid, "AchievementRewardClaim"));
                if (rewards == null)
                {
                    await Send(s, new ErrorMessage(m.Token, "ErrorAlreadyClaimed"), true).ConfigureAwait(false);
                    return;
                }
                await grant(s, new SuccessMessage(m.Token), rewards, "Achievement_" + guid).ConfigureAwait(false);
                // The slug applies nothing itself: the new player data follows.
                await Send(s, new PlayerDataMessage(0, player), true).ConfigureAwait(false);
            };
            handlers[EMessage.LevelUpRewardClaim] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                int level = ((LevelUpRewardClaim_ClFe)m).Level;
                Rewards rewards = player.GetClaimableRewards(false, level, out string error);
                if (error == null)
                    markClaimed(ref player.ClaimedLevelRewards, level, MTSingleton<WorldDatabase>.Instance.MaxPlayerLevel + 1);
                return error != null ? Send(s, new ErrorMessage(m.Token, error), true) : grant(s, new LevelUpRewardClaim_FeCl(m.Token, level, rewards), rewards, "Level_" + level);
            };
            handlers[EMessage.MaatRewardClaim] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                int index = ((MaatRewardClaim_ClFe)m).Index;
                Rewards rewards = player.GetClaimableRewards(true, index, out string error);
                if (error == null)
                    markClaimed(ref player.ClaimedMaatRewards, index, MTSingleton<WorldDatabase>.Instance.MaxMaatIndex + 1);
                return error != null ? Send(s, new ErrorMessage(m.Token, error), true) : grant(s, new MaatRewardClaim_FeCl(m.Token, index, rewards), rewards, "Maat_" + index);
            };
            handlers[EMessage.SeasonRewardsClaim] = async (s, m) =>
            {
                PlayerData player = s.Account.Player;
                int season = (int)arg<long>(m, "Value");
                if (player.Ranking == null)
                {
                    await Send(s, new ErrorMessage(m.Token, "NoRanking"), true).ConfigureAwait(false);
                    return;
                }
                var updates = new List<NetMessage>();
                player.Ranking.TryClaimFinalSeasonRewards(rng, economy, player, season, rewardsOf(player), ref updates, out Rewards rewards, out string error, out _);
                await Send(s, error != null ? new ErrorMessage(m.Token, error) : (NetMessage)new SeasonRewardsClaim_FeCl(m.Token, season, rewards), true).ConfigureAwait(false);
                await pushAll(s.Account, updates).ConfigureAwait(false);
            };

            // Codes, from the stand-in's own RedeemCodes.json; each once per account.
            handlers[EMessage.RedeemCode] = (s, m) =>
            {
                string code = (arg<string>(m, "Text") ?? "").Trim().ToUpperInvariant();
                Rewards rewards;
                if (!RedeemCodes.TryGetValue(code, out rewards))
                    return Send(s, new ErrorMessage(m.Token, "RedeemCodeInvalid"), true);
                if (!redeemed.Add(s.Account.Id + "/" + code))
                    return Send(s, new ErrorMessage(m.Token, "RedeemCodeUsed"), true);
                return grant(s, new CodeRedeemResponse_FeCl(m.Token, rewards), rewards, "RedeemCode_" + code);
            };

            // The profile and the player's settings, kept in the account's player data.
            handlers[EMessage.ChangePlayerName] = (s, m) =>
            {
                // One name change per account (the client's UsedNameChange).
                if (s.Account.Player.GetFlag(PlayerDataStatusFlags.UsedNameChange))
                    return Send(s, new ErrorMessage(m.Token, "ErrorNameChangeUsed"), true);
                s.Account.Player.Name = arg<string>(m, "Text");
                s.Account.Player.SetFlag(PlayerDataStatusFlags.UsedNameChange, true);
                return Send(s, new SuccessMessage(m.Token), true);
            };
            handlers[EMessage.SetPlayerProfileData] = (s, m) =>
            {
                var profile = (SetPlayerProfileDataMessage)m;
                s.Account.Player.Portrait = profile.Portrait;
                s.Account.Player.PortraitFrame = profile.PortraitFrame;
                return Send(s, profile, true);
            };
            handlers[EMessage.SetOption] = (s, m) =>
            {
                var option = (SetOptionMessage)m;
                string error = setOption(s.Account.Player, option.Option ?? "", option.Value);
                return Send(s, error != null ? new ErrorMessage(m.Token, error) : (NetMessage)option, true);
            };
            handlers[EMessage.SetUserSettings] = (s, m) =>
            {
                s.Account.Player.UserSettings = arg<UserSettings>(m, "UserSettings");
                return Task.CompletedTask;
            };
            handlers[EMessage.SetDifficulty] = (s, m) =>
            {
                s.Account.Player.Difficulty = (GameDifficulty)arg<long>(m, "Value");
                return Task.CompletedTask;
            };
            handlers[EMessage.SetHint] = (s, m) =>
            {
                if (s.Account.Player.Hints == null)
                    s.Account.Player.Hints = new SHints();
                s.Account.Player.Hints.Add((Hint)arg<long>(m, "Value"), out _);
                return Task.CompletedTask;
            };
            handlers[EMessage.ClearNewCards] = (s, m) =>
            {
                s.Account.Player.Collection.IsNew?.Clear();
                return Task.CompletedTask;
            };
            handlers[EMessage.ResetSaveState] = (s, m) =>
            {
                PlayerData player = s.Account.Player;
                foreach (PlayerDataStatusFlags flag in new[] { PlayerDataStatusFlags.StoryGameInProgress, PlayerDataStatusFlags.BrawlGameInProgress, PlayerDataStatusFlags.PracticeGameInProgress, PlayerDataStatusFlags.PuzzleGameInProgress })
                    player.SetFlag(flag, false);
                player.SavedGameState = player.SavedPuzzleState = null;
                player.SavedGameHistory = null;
                player.InProgressGuid = player.InProgressPuzzleGuid = GUID.Invalid;
                return Send(s, new SuccessMessage(m.Token), true);
            };
            handlers[EMessage.GetPlayerProfile] = (s, m) =>
            {
                Account account;
                lock (sync)
                    account = Accounts.FirstOrDefault(a => a.Id == ((GetPlayerProfile_ClFe)m).Account);
                return Send(s, account == null ? new ErrorMessage(m.Token, "PlayerNotFound") : (NetMessage)new GetPlayerProfile_FeCl(m.Token, profileOf(account)), true);
            };
            handlers[EMessage.GetMatchHistory] = (s, m) =>
            {
                DBID id = ((GetMatchHistoryMessage_ClFe)m).Account;
                Account account;
                lock (sync)
                    account = Accounts.FirstOrDefault(a => a.Id == id);
                return Send(s, account == null ? new ErrorMessage(m.Token, "PlayerNotFound") : (NetMessage)new GetMatchHistoryMessage_FeCl(m.Token, id, account.Player.MatchHistory), true);
            };
        }

        /// <summary>The codes the stand-in accepts, with their rewards.</summary>
        public readonly Dictionary<string, Rewards> RedeemCodes = loadRedeemCodes();
        private readonly HashSet<string> redeemed = new HashSet<string>();

        private sealed class CodeFile
        {
            public string About;
            public Dictionary<string, Rewards> Codes;
        }

        private static Dictionary<string, Rewards> loadRedeemCodes()
        {
            using (Stream stream = typeof(GameServer).Assembly.GetManifestResourceStream("RedeemCodes.json"))
            using (var reader = new StreamReader(stream))
            {
                CodeFile file;
                string error;
                if (!Json.Parse(reader.ReadToEnd(), out file, out error))
                    throw new InvalidDataException("RedeemCodes.json: " + error);
                return file.Codes;
            }
        }

        /// <summary>A SetOption request kept in the player data, as ClientController keeps it stand-alone.</summary>
        private string setOption(PlayerData player, string option, long value)
        {
            switch (option)
            {
                case "favcard":
                    player.FavoriteCard = new GUID((ulong)value);
                    return null;
                case "favcardbackmaterial":
                    player.FavoriteCardback = new DeckCardback(new GUID((ulong)value), player.FavoriteCardback.CardbackTrim);
                    return null;
                case "favcardbacktrim":
                    player.FavoriteCardback = new DeckCardback(player.FavoriteCardback.CardbackBackground, new GUID((ulong)value));
                    return null;
                case "faction":
                    return missionsOf(player).SetFaction((ManaType)value) ? null : "InvalidFaction";
            }
            int slot;
            if (!option.StartsWith("emote", StringComparison.Ordinal) || !int.TryParse(option.Substring(5), out slot))
                return "InvalidOption";
            PersistenceTableAsFlags changed = PersistenceTableAsFlags.None;
            player.Emotes = PlayerData.SetEmotes(player.Emotes, player.Inventory, slot, new GUID((ulong)value), ref changed);
            return null;
        }

        /// <summary>Another player's profile, as the profile panel shows it.</summary>
        private static PlayerProfileData profileOf(Account account)
        {
            PlayerData player = account.Player;
            return new PlayerProfileData
            {
                Id = account.Id,
                Online = account.Online,
                Name = player.Name,
                Pic = player.Portrait,
                PortraitFrame = player.PortraitFrame,
                Level = player.Level,
                XP = player.Experience,
                Maat = player.Maat,
                Wins = player.PlayStats.Wins,
                Ranking = player.Ranking,
                Creation = player.Creation,
                TotalTimePlayed = player.TotalTimePlayed,
                FavoriteCard = player.FavoriteCard,
                // The profile panel asks for the match history on its own (GetMatchHistory).
                Cards = player.Collection != null ? PlayerProfileData.GetCollectionCompletionCount(player.Collection) : null,
            };
        }

        /// <summary>Applies the rewards to the account (SRewardsController), answers, then pushes what they changed.</summary>
        private async Task grant(Session s, NetMessage answer, Rewards rewards, string source)
        {
            List<NetMessage> updates = null;
            if (rewards != null && !(answer is WeeklyChestOpenResponse_FeCl chest && chest.Error != null))
                rewardsOf(s.Account.Player).Apply(rewards, ref updates, MatchType.None, source);
            await Send(s, answer, true).ConfigureAwait(false);
            await pushAll(s.Account, updates).ConfigureAwait(false);
        }

        private async Task pushAll(Account account, List<NetMessage> updates)
        {
            foreach (NetMessage update in updates ?? new List<NetMessage>())
                await Push(account, update).ConfigureAwait(false);
        }

        /// <summary>
        /// What the end of a game does to an account's progress (the play part calls it; the game's
        /// events advanced its achievements and daily missions as it was played): missions whose
        /// time ran out leave, its rewards are applied, and the changes are pushed
        /// (DailyMissionsRemoved, the rewards' updates such as DailyMissionsAdded).
        /// </summary>
        private Task ApplyGameResult(Account account, MatchType matchType, Rewards rewards)
        {
            PlayerData player = account.Player;
            SGameEventDispatcher dispatcher = eventsOf(player, out SDailyMissionCollection missions);
            List<NetMessage> updates = null;
            var held = new List<SDailyMissionState>(player.DailyMissionStateCollection.BreadcrumbMissions ?? new List<SDailyMissionState>());
            if (missions.ExpireMissions())
                XList.GetAndCreateIfNull(ref updates).Add(new DailyMissionsRemoved_FeCl(held.Except(player.DailyMissionStateCollection.BreadcrumbMissions ?? new List<SDailyMissionState>()).ToList()));
            if (rewards != null)
                new SRewardsController(XDebug.LogInstance, player, economy, dispatcher).Apply(rewards, ref updates, matchType, "Game");
            return pushAll(account, updates);
        }

        /// <summary>Marks a level's (or Maat step's) reward claimed, once PlayerData.GetClaimableRewards allowed the claim.</summary>
        private static void markClaimed(ref BitSet claimed, int index, int size)
        {
            if (claimed == null)
                claimed = new BitSet(size);
            else
                claimed.Resize(size);
            claimed.Set(index);
        }

        /// <summary>The weekly chest's state in the account's player data.</summary>
        private sealed class WeeklyChest : IStoreWeeklyChestDataAccessor
        {
            public PlayerData Player;
            public GameSettings Game;
            public int Emblems { get { return Player.Emblems; } set { Player.Emblems = value; } }
            public DateTime LastOpen { get { return Player.WeeklyChestLastOpen; } set { Player.WeeklyChestLastOpen = value; } }
            public DateTime EnergyTimestamp { get { return Player.WeeklyChestEnergyTimestamp; } set { Player.WeeklyChestEnergyTimestamp = value; } }
            public ulong ChestSeed { get { return Player.WeeklyChestSeed; } set { Player.WeeklyChestSeed = value; } }
            public GameSettings GameSettings { get { return Game; } }
        }
    }
}
