// Stand-in for the game server's play part: matchmaking (with the AI fallback), the online game, replays and spectating.
using BrisaTec.Util;

namespace BrisaTec.Ccg.ServerStandIn
{
    public sealed partial class GameServer
    {
        /// <summary>A player in the matchmaking queue, or seated in a match on deck.</summary>
        public sealed class PlaySeat
        {
            public Account Account;
            public MatchType MatchType;
            public DBID DeckId;
            public bool AllowAi;
            public ulong Token;
            public DBID SessionId;
            /// <summary>Partners who queue together for 2v2 (a challenge's match group).</summary>
            public DBID GroupId;
            public bool Ready;
        }

        /// <summary>A match on deck: its players ready up, then the game starts.</summary>
        public sealed class PlayMatch
        {
            public DBID GameId;
            public MatchType MatchType;
            public List<PlaySeat> Seats = new List<PlaySeat>();
            public bool AiOpponent;
        }

        /// <summary>A game the server runs: its own copy through GameSimulator tells it the end.</summary>
        public sealed class PlayGame
        {
            public GameSetup Setup;
            public SGame State;
            public GameHistory History;
            public List<Account> Humans = new List<Account>();
            public List<Account> Spectators = new List<Account>();
            public GameResult Result;
            public DBID Id { get { return Setup.id; } }
            public bool IsOver { get { return Result != null; } }
        }

        /// <summary>
        /// A human's seat in the server's copy of a game: its achievement and daily mission triggers
        /// credit the account (the shared SAchievementState and SDailyMission rules) and push the change to it.
        /// </summary>
        private sealed class PlayServerPlayer : IServerPlayer
        {
            public GameServer Server;
            public Account Account;
            public DBID AccountId { get { return Account.Id; } }
            public Dictionary<MessageThrottleClass, List<DateTime>> MessageThrottle { get { return null; } }

            public void DailyMissionProgressIncrement(GUID dailyMissionGuid, long incrementAmount)
            {
                List<NetMessage> updates = null;
                Server.missionsOf(Account.Player).Get(dailyMissionGuid)?.IncrementProgress(ref updates, incrementAmount);
                _ = Server.pushAll(Account, updates);
            }

            public void AchievementProgressIncrement(GUID achievementGuid, long incrementAmount)
            {
                AchievementSpec spec = MTSingleton<AchievementDatabase>.Instance.Get(achievementGuid, "AchievementProgressIncrement");
                if (spec == null)
                    return;
                List<AchievementState> states = XList.GetAndCreateIfNull(ref Account.Player.AchievementStateCollection);
                AchievementState state = states.FirstOrDefault(a => a.Guid == achievementGuid);
                if (state == null)
                    states.Add(state = new AchievementState(achievementGuid));
                if (state.AddProgress(incrementAmount, spec.Aggregation, spec.Levels))
                    _ = Server.Push(Account, new AchievementProgressUpdate_FeCl(state.Guid, state.Progress, state.LevelCompleted, state.RewardClaimed));
            }
        }

        /// <summary>How long the players of a match on deck have to ready up.</summary>
        public const long MatchOnDeckMs = 30000;

        public readonly List<PlaySeat> MatchQueue = new List<PlaySeat>();
        public readonly Dictionary<DBID, PlayMatch> Matches = new Dictionary<DBID, PlayMatch>();
        public readonly Dictionary<DBID, PlayGame> Games = new Dictionary<DBID, PlayGame>();
        public readonly Dictionary<int, SeasonInfo> Seasons = new Dictionary<int, SeasonInfo>();
        public readonly Dictionary<DBID, LeagueInfo> Leagues = new Dictionary<DBID, LeagueInfo>();
        private readonly Rng playRng = new Rng((uint)Environment.TickCount);

        /// <summary>The setup of a matchmade game, through the mode code's own player set-up and mob choice.</summary>
        private sealed class Matchmaker : BaseGameMode
        {
            public static GameSetup Build(IRng rng, GameSettings settings, MatchType matchType, List<PlayerSetup> humans, bool aiOpponent)
            {
                var players = new List<PlayerSetup>();
                foreach (PlayerSetup human in humans)
                {
                    human.MatchType = matchType;
                    if (!initializePlayer(settings, human))
                        return null;
                    players.Add(human);
                }
                if (aiOpponent)
                {
                    PlayerSetup mob = getRandomMob(settings, rng, matchType, GUID.Invalid, humans[0], 1, humans[0].Level, "en-US");
                    if (mob == null)
                        return null;
                    mob.MatchType = matchType;
                    players.Add(mob);
                }
                return Setup(rng, settings, matchType, players);
            }

            private static GameSetup Setup(IRng rng, GameSettings settings, MatchType matchType, List<PlayerSetup> players)
            {
                // A ranked game is a versus game whose players queued for Ranked (their PlayerSetup.MatchType).
                var setup = new GameSetup(DBID.Generate(DBID.Class.Game), (ulong)rng.GenerateUint() | 1uL, matchType == MatchType.Ranked ? MatchType.Versus : matchType,
                    matchType == MatchType.TwoHG ? GameMode.TwoHeadedGiant : GameMode.FreeForAll);
                setup.players.AddRange(players);
                SpecialEventsDatabase.SpecialEventsSetup(setup, settings, rng);
                return setup;
            }
        }

        private static T playField<T>(NetMessage m, string name)
        {
            object value = m.GetType().GetField(name)?.GetValue(m);
            return value is T t ? t : default(T);
        }

        partial void registerPlay()
        {
            // A client back in a running game says how far its copy got: one that went apart
            // takes up the server's (what it missed otherwise comes again with the reliable messages).
            Func<Session, NetMessage, Task> reconnect;
            if (handlers.TryGetValue(EMessage.LoginWithReconnectToken, out reconnect))
            {
                handlers[EMessage.LoginWithReconnectToken] = async (s, m) =>
                {
                    await reconnect(s, m).ConfigureAwait(false);
                    var login = (LoginWithReconnectTokenMessage)m;
                    Account account = s.Connection.Session.Account;
                    PlayGame game;
                    if (account == null || !Games.TryGetValue(login.GameId, out game) || game.IsOver || !game.Humans.Contains(account)
                        || login.GameActionCount > game.History.GameActionCount)
                        return;
                    uint expected = login.GameActionCount < game.History.GameActionCount ? game.History.GameAction(login.GameActionCount).PreChecksum : game.State.Checksum();
                    if (expected != login.GameChecksum)
                        await Push(account, new ResumeGame_FeCl(0, game.State, game.History)).ConfigureAwait(false);
                };
            }
            handlers[EMessage.EnterMatchmakingQueue] = (s, m) => enterQueue(s, m.Token, (MatchType)playField<long>(m, "Value"), playField<DBID>(m, "Dbid"), playField<bool>(m, "Flag"));
            handlers[EMessage.QueueChallengeGame] = async (s, m) =>
            {
                var queue = (QueueChallengeGame_ClFe)m;
                await Send(s, new QueueChallengeGame_FeCl(m.Token, queue.MatchGroupId, null), true).ConfigureAwait(false);
                await enterQueue(s, m.Token, MatchType.TwoHG, DBID.Invalid, false, queue.MatchGroupId).ConfigureAwait(false);
                // The host's partner who accepted queues with him as his team, his client told as the host's is.
                PendingChallenge team;
                if (Challenges.TryGetValue(queue.MatchGroupId, out team) && team.Challenger == s.Account && team.Accepted && team.Target.Online)
                {
                    await Push(team.Target, new QueueChallengeGame_FeCl(0, queue.MatchGroupId, null)).ConfigureAwait(false);
                    await enterQueue(team.Target.Session, 0, MatchType.TwoHG, DBID.Invalid, false, queue.MatchGroupId).ConfigureAwait(false);
                }
            };
            handlers[EMessage.CancelMatchmakingQueue] = (s, m) => leaveQueue(s.Account);
            handlers[EMessage.MatchmakingQueueUpdatePreferences] = (s, m) =>
            {
                var update = (MatchmakingUpdatePreferences_ClFe)m;
                PlaySeat seat = MatchQueue.FirstOrDefault(q => q.Account == s.Account && q.SessionId == update.MatchSessionId);
                if (seat == null)
                    return Task.CompletedTask;
                seat.AllowAi = update.Preferences.AllowAi;
                return pair(seat);
            };
            handlers[EMessage.MatchOnDeckUpdate] = (s, m) => readyUp(s.Account, playField<DBID>(m, "Dbid"), playField<bool>(m, "Flag"));
            handlers[EMessage.GameAction] = (s, m) => gameAction(s.Account, (GameActionMessage_FeCl)m);
            handlers[EMessage.GameEvent] = (s, m) =>
            {
                PlayGame game;
                if (!Games.TryGetValue(playField<DBID>(m, "Dbid"), out game) || !game.Humans.Contains(s.Account))
                    return Task.CompletedTask;
                var relayed = new GameEvent_FeCl(0, game.Id, playField<IGameEvent>(m, "GameEvent"));
                return Task.WhenAll(game.Humans.Where(a => a != s.Account).Select(a => Push(a, relayed)));
            };
            handlers[EMessage.GameError] = (s, m) =>
            {
                // The client's copy went astray: it takes up the server's.
                PlayGame game;
                if (!Games.TryGetValue(((GameErrorMessage_ClFe)m).GameId, out game) || game.IsOver || !game.Humans.Contains(s.Account))
                    return Task.CompletedTask;
                return Push(s.Account, new ResumeGame_FeCl(0, game.State, game.History));
            };
            handlers[EMessage.ExitGame] = (s, m) =>
            {
                // Leaving a running game concedes it.
                PlayGame game;
                if (!Games.TryGetValue(playField<DBID>(m, "Dbid"), out game) || game.IsOver)
                    return Task.CompletedTask;
                int seat = game.Setup.players.FindIndex(p => p.controller == s.Account.Id && !p.isAi);
                if (seat < 0)
                    return Task.CompletedTask;
                GameAction concede = GameAction.BuildConcede(game.State.GetPlayer(seat), 0);
                return gameAction(s.Account, new GameActionMessage_FeCl(0, game.Id, game.History.GameActionCount, seat, concede, game.State.Checksum(), 0, 0));
            };
            handlers[EMessage.GetRankedSeason] = (s, m) => Send(s, new GetRankedSeason_FeCl(m.Token, seasonInfo(playField<DBID>(m, "Dbid"))?.Clone("en-US")), true);
            handlers[EMessage.GetRanked] = (s, m) => Send(s, new GetRanked_FeCl(m.Token, leagueInfo(playField<DBID>(m, "Dbid"))), true);
            handlers[EMessage.JoinRanked] = (s, m) => joinRanked(s, m.Token);
            handlers[EMessage.ArenaGetState] = (s, m) => Send(s, new ArenaGetState_FeCl(m.Token, s.Account.Player.ArenaState), true);
            handlers[EMessage.ArenaAction] = (s, m) => arenaAction(s, m);
            handlers[EMessage.GauntletGetState] = (s, m) => Send(s, new GauntletGetState_FeCl(m.Token, s.Account.Player.GauntletState), true);
            handlers[EMessage.GauntletAction] = (s, m) => gauntletAction(s, m);
            handlers[EMessage.DraftPick] = (s, m) => draftPick(s, (DraftPick_ClFe)m);
            handlers[EMessage.Replay] = (s, m) =>
            {
                PlayGame game;
                if (!Games.TryGetValue(((Replay_ClFe)m).GameId, out game))
                    return Send(s, new ErrorMessage(m.Token, "ReplayNotFound"), true);
                // A running game is watched as it goes on.
                if (!game.IsOver && !game.Spectators.Contains(s.Account))
                    game.Spectators.Add(s.Account);
                return Send(s, new Replay_FeCl(m.Token, game.Id, game.Setup, game.History), true);
            };
        }

        /// <summary>A season as the server keeps it (the current one for DBID.Invalid), its leagues made as it sets them up.</summary>
        private SeasonInfo seasonInfo(DBID seasonId)
        {
            SeasonData data = seasonId.IsValid ? WorldDatabase.Instance.seasondb.GetByDbid(seasonId) : WorldDatabase.Instance.GetCurrentSeasonData();
            if (data == null)
                return null;
            SeasonInfo season;
            if (!Seasons.TryGetValue(data.Index, out season))
            {
                season = new SeasonInfo(data.Index, data.Dbid, data.Start, data.End);
                season.Init();
                Seasons[data.Index] = season;
            }
            return season;
        }

        private LeagueInfo leagueInfo(DBID leagueId)
        {
            LeagueInfo league;
            if (Leagues.TryGetValue(leagueId, out league))
                return league;
            SeasonData data = WorldDatabase.Instance.GetSeasonData(SeasonInfo.GetSeasonFromLeagueDbid(leagueId));
            SeasonInfo season = data != null ? seasonInfo(data.Dbid) : null;
            RankTier tier = RankTier.None;
            SeasonInfo.LeagueDigest digest = season != null ? season.GetLeague(leagueId, out tier) : null;
            if (digest == null)
                return null;
            league = new LeagueInfo(tier, digest.Index, leagueId) { Season = season.Dbid, Name = digest.Name };
            Leagues[leagueId] = league;
            return league;
        }

        /// <summary>The player joins the league of its rank's tier in the current season (a first ranking starts at 0 RP).</summary>
        private async Task joinRanked(Session s, ulong token)
        {
            SeasonInfo season = seasonInfo(DBID.Invalid);
            PlayerData player = s.Account.Player;
            if (season == null)
            {
                await Send(s, new ErrorMessage(token, "NoSeason"), true).ConfigureAwait(false);
                return;
            }
            if (player.Ranking == null)
                player.Ranking = new Ranking();
            int rp = player.Ranking.HasRanking(season.Index) ? player.Ranking.LatestRP : 0;
            RankTier tier = Ranking.GetRankTierFromRP(rp);
            DBID leagueId = season.GetFirstLeagueId(tier);
            LeagueInfo league = leagueInfo(leagueId);
            if (!league.Ladder.Any(e => e.CachedPlayerName.AccountId == s.Account.Id))
            {
                league.Add(new LeagueInfo.LadderEntry(s.Account.Id, player.Portrait, player.Name, rp));
                season.GetLeague(tier, leagueId).Count++;
            }
            player.Ranking.JoinLeague(season.Index, leagueId, SeasonInfo.GetLeagueName("en-US", tier, league.Index), rp);
            await Send(s, new PlayerDataMessage(0, player), true).ConfigureAwait(false);
            await Send(s, new JoinLeague_FeCl(token, leagueId, null), true).ConfigureAwait(false);
        }

        /// <summary>Arena: start (0 free, 1 gold entry held in escrow), the drafted deck, the final rewards.</summary>
        private Task arenaAction(Session s, NetMessage m)
        {
            PlayerData player = s.Account.Player;
            var deck = m as ArenaActionSendDeck_ClFe;
            if (deck != null)
            {
                string error = player.ArenaState != null ? player.ArenaState.SetDeck(deck.Cards, deck.PlayerModifiers, deck.Name, deck.Art, deck.Cardback, player) : "NoArena";
                return Send(s, error != null ? (NetMessage)new ErrorMessage(m.Token, error) : new ArenaAction_FeCl(m.Token, ArenaState.EAction.Deck, 1), true);
            }
            var action = (ArenaAction_ClFe)m;
            switch (action.Action)
            {
                case ArenaState.EAction.Start:
                {
                    bool paid = action.Value == 1;
                    if (paid && player.Gold < Settings.ArenaEntryFeeGold)
                        return Send(s, new ErrorMessage(m.Token, "NotEnoughGold"), true);
                    var state = new ArenaState();
                    if (!state.Begin(playRng, Settings, paid, null))
                        return Send(s, new ErrorMessage(m.Token, "ArenaBeginFailed"), true);
                    if (paid)
                        player.Gold -= Settings.ArenaEntryFeeGold;
                    state.DraftState.DealOptions();
                    player.ArenaState = state;
                    player.SetFlag(PlayerDataStatusFlags.ArenaInProgress, true);
                    return Send(s, new ArenaAction_FeCl(m.Token, ArenaState.EAction.Start, 1), true);
                }
                case ArenaState.EAction.CollectReward:
                {
                    if (player.ArenaState == null)
                        return Send(s, new ErrorMessage(m.Token, "NoArena"), true);
                    Rewards rewards = player.ArenaState.GetFinalRewards(economy, player, playRng);
                    applyRewards(player, rewards, MatchType.Arena);
                    player.ArenaState = null;
                    player.SetFlag(PlayerDataStatusFlags.ArenaInProgress, false);
                    return Send(s, new ArenaActionRewards_FeCl(m.Token, rewards), true);
                }
                default:
                    return Send(s, new ErrorMessage(m.Token, "UnknownArenaAction"), true);
            }
        }

        /// <summary>Gauntlet: start (gold entry with Value 1), the drafted deck, the next bout against a mob, continuing a bout, the final rewards.</summary>
        private async Task gauntletAction(Session s, NetMessage m)
        {
            PlayerData player = s.Account.Player;
            GauntletState state = player.GauntletState;
            var deck = m as GauntletActionSendDeck_ClFe;
            if (deck != null)
            {
                string error = state != null ? state.SetDeck(deck.Cards, deck.PlayerModifiers, deck.Name, deck.Art, deck.Cardback, player) : "NoGauntlet";
                await Send(s, error != null ? (NetMessage)new ErrorMessage(m.Token, error) : new GauntletAction_FeCl(m.Token, GauntletState.EAction.Deck, 1), true).ConfigureAwait(false);
                return;
            }
            var action = (GauntletAction_ClFe)m;
            switch (action.Action)
            {
                case GauntletState.EAction.Start:
                {
                    bool paid = action.Value == 1;
                    if (paid && player.Gold < Settings.GauntletEntryFeeGold)
                    {
                        await Send(s, new ErrorMessage(m.Token, "NotEnoughGold"), true).ConfigureAwait(false);
                        return;
                    }
                    state = state ?? new GauntletState();
                    if (!state.Begin(playRng, null))
                    {
                        await Send(s, new ErrorMessage(m.Token, "GauntletBeginFailed"), true).ConfigureAwait(false);
                        return;
                    }
                    if (paid)
                        player.Gold -= Settings.GauntletEntryFeeGold;
                    state.DraftState.DealOptions();
                    player.GauntletState = state;
                    player.SetFlag(PlayerDataStatusFlags.GauntletInProgress, true);
                    await Send(s, new GauntletAction_FeCl(m.Token, GauntletState.EAction.Start, 1), true).ConfigureAwait(false);
                    return;
                }
                case GauntletState.EAction.Next:
                {
                    GameSetup setup = state != null ? state.BeginNextBout(playRng, Settings, humanSetup(s.Account, state.Deck), "en-US") : null;
                    if (setup == null)
                    {
                        await Send(s, new ErrorMessage(m.Token, "NoNextBout"), true).ConfigureAwait(false);
                        return;
                    }
                    var stage = state.Stages[state.Stage];
                    registerGame(setup, new List<Account> { s.Account });
                    await Send(s, new GauntletActionNextBout_FeCl(m.Token, setup, stage), true).ConfigureAwait(false);
                    return;
                }
                case GauntletState.EAction.Continue:
                {
                    PlayGame game = Games.Values.FirstOrDefault(g => !g.IsOver && g.Setup.MatchType == MatchType.Gauntlet && g.Humans.Contains(s.Account));
                    if (game == null)
                        await Send(s, new ErrorMessage(m.Token, "NoGauntletGame"), true).ConfigureAwait(false);
                    else
                        await Send(s, new ResumeGame_FeCl(m.Token, game.State, game.History), true).ConfigureAwait(false);
                    return;
                }
                case GauntletState.EAction.CollectReward:
                {
                    if (state == null)
                    {
                        await Send(s, new ErrorMessage(m.Token, "NoGauntlet"), true).ConfigureAwait(false);
                        return;
                    }
                    Rewards rewards = state.GetFinalRewards(economy, player, playRng);
                    applyRewards(player, rewards, MatchType.Gauntlet);
                    state.Reset("collect rewards");
                    player.SetFlag(PlayerDataStatusFlags.GauntletInProgress, false);
                    await Send(s, new GauntletActionRewards_FeCl(m.Token, rewards), true).ConfigureAwait(false);
                    return;
                }
                default:
                    await Send(s, new ErrorMessage(m.Token, "UnknownGauntletAction"), true).ConfigureAwait(false);
                    return;
            }
        }

        /// <summary>A pick of the running arena or gauntlet draft: the option's cards join the collection, the next round is dealt.</summary>
        private Task draftPick(Session s, DraftPick_ClFe pick)
        {
            PlayerData player = s.Account.Player;
            SDraft draft = player.ArenaState != null && player.ArenaState.DraftState != null && !player.ArenaState.DraftState.Done ? player.ArenaState.DraftState
                : player.GauntletState != null ? player.GauntletState.DraftState : null;
            DraftResponse response = draft != null && pick.Round == draft.Round ? draft.Pick(pick.CardGuid, pick.Index) : new DraftResponse { Error = "InvalidPick" };
            return Send(s, new DraftResponse_FeCl(pick.Token, response), true);
        }

        /// <summary>The deck an account queues with: its arena deck for arena bouts, else one of its decks.</summary>
        private static Deck queueDeck(Account account, MatchType matchType, DBID deckId)
        {
            if (matchType == MatchType.Arena)
                return account.Player.ArenaState != null ? account.Player.ArenaState.Deck : null;
            return account.Player.GetDeck(deckId.IsValid ? deckId : account.Player.DeckList.Equipped);
        }

        private async Task enterQueue(Session s, ulong token, MatchType matchType, DBID deckId, bool allowAi, DBID groupId = default(DBID))
        {
            Deck deck = queueDeck(s.Account, matchType, deckId);
            if (deck == null || deck.Count == 0)
            {
                await Send(s, new ErrorMessage(token, "InvalidDeck"), true).ConfigureAwait(false);
                return;
            }
            await leaveQueue(s.Account).ConfigureAwait(false);
            // A first ranked game of the season places the player in a league.
            SeasonData current = WorldDatabase.Instance.GetCurrentSeasonData();
            if (matchType == MatchType.Ranked && current != null && !Ranking.HasRanking(s.Account.Player.Ranking, current.Index))
                await joinRanked(s, token).ConfigureAwait(false);
            var seat = new PlaySeat
            {
                Account = s.Account,
                MatchType = matchType,
                DeckId = deck.Dbid,
                AllowAi = allowAi,
                Token = token,
                SessionId = DBID.Generate(DBID.Class.Other),
                GroupId = groupId,
            };
            MatchQueue.Add(seat);
            await Send(s, new MatchmakingQueueUpdate_FeCl(token, seat.SessionId, matchType), true).ConfigureAwait(false);
            await pair(seat).ConfigureAwait(false);
        }

        /// <summary>Takes the account out of the queue and out of any match on deck (the others go back to the queue).</summary>
        private async Task leaveQueue(Account account)
        {
            MatchQueue.RemoveAll(q => q.Account == account);
            foreach (PlayMatch match in Matches.Values.Where(x => x.Seats.Any(q => q.Account == account)).ToList())
                await dissolve(match, account).ConfigureAwait(false);
        }

        private async Task dissolve(PlayMatch match, Account leaving)
        {
            Matches.Remove(match.GameId);
            foreach (PlaySeat seat in match.Seats.Where(q => q.Account != leaving))
            {
                seat.Ready = false;
                MatchQueue.Add(seat);
                await Push(seat.Account, new MatchOnDeckUpdate_FeCl(0, match.GameId, match.Seats.Count, 0, true)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Pairs the seat with another queued for the same match type; alone and with AI allowed it
        /// gets a match against an AI seat once it has waited QueueTimetoMatchDisallowPlayerSec for
        /// a player (aiNow). 2v2 takes four who queued for it, alone or as partners.
        /// </summary>
        private async Task pair(PlaySeat seat, bool aiNow = false)
        {
            if (!MatchQueue.Contains(seat))
                return;
            var match = new PlayMatch { GameId = DBID.Generate(DBID.Class.Game), MatchType = seat.MatchType };
            if (seat.MatchType == MatchType.TwoHG)
            {
                // Two teams of two: partners who queued together, or two who queued alone (a closed client's seat waits for its reconnect).
                List<PlaySeat> queued = MatchQueue.Where(q => q.MatchType == MatchType.TwoHG && q.Account.Online).ToList();
                var teams = queued.Where(q => q.GroupId.IsValid).GroupBy(q => q.GroupId).Where(g => g.Count() >= 2).Select(g => g.Take(2).ToList()).ToList();
                List<PlaySeat> alone = queued.Where(q => !q.GroupId.IsValid).ToList();
                for (int i = 0; i + 1 < alone.Count; i += 2)
                    teams.Add(new List<PlaySeat> { alone[i], alone[i + 1] });
                if (teams.Count < 2)
                    return;
                match.Seats.AddRange(teams[0].Concat(teams[1]));
            }
            else
            {
                PlaySeat other = MatchQueue.FirstOrDefault(q => q != seat && q.MatchType == seat.MatchType && q.Account != seat.Account && q.Account.Online);
                if (other != null)
                    match.Seats.Add(other);
                else if (!seat.AllowAi)
                    return;
                else if (!aiNow)
                {
                    _ = pairWithAiLater(seat);
                    return;
                }
                else
                    match.AiOpponent = true;
                match.Seats.Add(seat);
            }
            foreach (PlaySeat q in match.Seats)
                MatchQueue.Remove(q);
            Matches[match.GameId] = match;
            foreach (PlaySeat q in match.Seats)
                await Push(q.Account, new MatchOnDeck_FeCl(0, match.GameId, match.MatchType, MatchOnDeckMs, match.Seats.Count, true)).ConfigureAwait(false);
        }

        /// <summary>The seat still alone in the queue after the wait gets its AI seat (under the gate the handlers run under), unless the server stopped.</summary>
        private async Task pairWithAiLater(PlaySeat seat)
        {
            await Task.Delay(TimeSpan.FromSeconds(economy.QueueTimetoMatchDisallowPlayerSec)).ConfigureAwait(false);
            if (stop.IsCancellationRequested)
                return;
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                await pair(seat, true).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }

        private async Task readyUp(Account account, DBID gameId, bool ready)
        {
            PlayMatch match;
            if (!Matches.TryGetValue(gameId, out match))
                return;
            PlaySeat seat = match.Seats.FirstOrDefault(q => q.Account == account);
            if (seat == null)
                return;
            if (!ready)
            {
                // Declined: the player leaves, the others go back to the queue.
                await dissolve(match, account).ConfigureAwait(false);
                return;
            }
            seat.Ready = true;
            int readyCount = match.Seats.Count(q => q.Ready);
            foreach (PlaySeat q in match.Seats)
                await Push(q.Account, new MatchOnDeckUpdate_FeCl(0, match.GameId, match.Seats.Count, readyCount, false)).ConfigureAwait(false);
            if (readyCount < match.Seats.Count)
                return;
            Matches.Remove(gameId);
            foreach (DBID group in match.Seats.Select(q => q.GroupId).Distinct().ToList())
                await beginTeamChallenge(group).ConfigureAwait(false);
            var humans = match.Seats.Select(q => new KeyValuePair<Account, Deck>(q.Account, queueDeck(q.Account, q.MatchType, q.DeckId))).ToList();
            await StartGame(match.MatchType, humans, match.AiOpponent).ConfigureAwait(false);
        }

        /// <summary>A human's seat, as the client builds its own (ClientController.buildLocalPlayerSetup).</summary>
        private static PlayerSetup humanSetup(Account account, Deck deck)
        {
            PlayerData data = account.Player;
            var player = new PlayerSetup
            {
                controller = account.Id,
                portrait = data.Portrait,
                portraitFrame = data.PortraitFrame,
                Level = data.Level,
                Emotes = data.Emotes,
                cardback = deck.Cardback,
                RP = data.Ranking != null ? data.Ranking.LatestRP : -1,
                MMR = data.Ranking != null ? data.Ranking.MMR : 0,
                // The achievements the account has still to complete: the game's script advances them (GameSimulator.setupSessionScript).
                ActiveAchievements = MTSingleton<AchievementDatabase>.Instance.ByGuid.Values
                    .Where(a => a.Enabled && data.AchievementStateCollection?.FirstOrDefault(st => st.Guid == a.Guid)?.IsComplete != true).Select(a => a.Guid).ToList(),
            };
            player.CachedPlayerName.AccountId = account.Id;
            player.CachedPlayerName.Name = data.Name;
            player.ConfigureDeck(deck);
            return player;
        }

        /// <summary>Builds the game for the accounts (each with its deck) and sends each its start.</summary>
        public async Task<PlayGame> StartGame(MatchType matchType, List<KeyValuePair<Account, Deck>> humans, bool aiOpponent)
        {
            GameSetup setup = Matchmaker.Build(playRng, Settings, matchType, humans.Select(h => humanSetup(h.Key, h.Value)).ToList(), aiOpponent);
            if (setup == null)
            {
                XDebug.LogError("GameServer: no game setup for {0}", matchType);
                return null;
            }
            PlayGame game = registerGame(setup, humans.Select(h => h.Key).ToList());
            foreach (Account account in game.Humans)
                await Push(account, new StartMultiPlayerGame_FeCl(0, setup)).ConfigureAwait(false);
            foreach (Account account in game.Humans)
                await notifyFollowers(account, SocialNotify.EnterGame).ConfigureAwait(false);
            return game;
        }

        /// <summary>The server's own copy of a new game, entered in its players' match history.</summary>
        private PlayGame registerGame(GameSetup setup, List<Account> humans)
        {
            var game = new PlayGame { Setup = setup, History = new GameHistory() };
            game.History.Init();
            game.Humans.AddRange(humans);
            foreach (PlayerSetup seat in setup.players.Where(p => !p.isAi))
            {
                Account human = humans.FirstOrDefault(a => a.Id == seat.controller);
                if (human == null)
                    continue;
                seat.ServerPlayer = new PlayServerPlayer { Server = this, Account = human };
                // The account's incomplete daily missions for this game, as the client sets them stand-alone (ClientController.setLocalServerPlayer).
                seat.DailyMissionCollection = missionsOf(human.Player).GetActiveMissionGuids(setup.MatchType, setup.players.All(p => !p.isAi));
            }
            game.State = new SGame(setup, true);
            GameSimulator.SetupGame(game.State, DBID.Invalid, false);
            // The server's copy is a simulation, whose script runs no session triggers, only triggers
            // flagged Simulation: the seats' achievement and daily mission triggers run as such here.
            ScenarioScript script = game.State.ScenarioScript;
            if (script?.SessionTriggers != null)
            {
                script.SessionTriggers.ForEach(t => t.Simulation = true);
                script.Triggers = (script.Triggers ?? new List<GameScriptTrigger>()).Concat(script.SessionTriggers).ToList();
                script.SimulationTrigger = true;
            }
            GameSimulator.BeginGame(game.State);
            Games[setup.id] = game;
            foreach (Account account in humans)
            {
                if (account.Player.MatchHistory == null)
                    account.Player.MatchHistory = new MatchHistory(account.Id);
                account.Player.MatchHistory.EnterGame(setup, account.Id);
            }
            return game;
        }

        partial void startChallengeGame(PendingChallenge challenge)
        {
            // Partners of a friend's 2v2 challenge queue its match group together (QueueChallengeGame); an organizer's pairing seats the partners, then their opponents.
            if (challenge.MatchType == MatchType.TwoHG && challenge.Organizer == null)
                return;
            var humans = challenge.Asked.Prepend(challenge.Challenger).Select(a => new KeyValuePair<Account, Deck>(a, a.Player.GetDeck(a.Player.DeckList.Equipped))).ToList();
            _ = StartGame(challenge.MatchType, humans, false);
        }

        /// <summary>
        /// An action of a seat the sender controls: applied to the server's copy in the order
        /// received, recorded, relayed to the other players; the game's end sends each player its
        /// result. A game between players of different accounts is played true client-server
        /// (GameSetup.UseTrueClientServer): the sender has only sent its move, so it gets it back
        /// too (its token tells it its own), or the error that takes the move back.
        /// </summary>
        private async Task gameAction(Account account, GameActionMessage_FeCl m)
        {
            PlayGame game;
            if (!Games.TryGetValue(m.GameId, out game) || game.IsOver || m.PlayerIndex < 0 || m.PlayerIndex >= game.Setup.players.Count
                || game.Setup.players[m.PlayerIndex].controller != account.Id)
            {
                XDebug.Log("GameServer: action for game {0} seat {1} refused", m.GameId, m.PlayerIndex);
                return;
            }
            uint pre = game.State.Checksum();
            SGame next = game.State.CloneForValidation();
            string error = GameSimulator.ApplyAction(next, m.PlayerIndex, m.Action);
            bool trueClientServer = game.Setup.UseTrueClientServer;
            if (error != null)
            {
                XDebug.Log("GameServer: action {0} of game {1} failed: {2}", m.Action, m.GameId, error);
                await Push(account, trueClientServer ? (NetMessage)new ErrorMessage(m.Token, error) : new ResumeGame_FeCl(0, game.State, game.History)).ConfigureAwait(false);
                return;
            }
            uint post = next.Checksum();
            game.History.Add(m.Token, account.Id, m.Action, pre, post, game.State, m.MovesConsidered);
            for (int turn = game.State.Turn; turn < next.Turn; turn++)
                game.History.AddEndTurn(turn);
            game.State = next;
            foreach (Account other in game.Humans.Where(a => a != account || trueClientServer))
                await Push(other, new GameActionMessage_FeCl(other == account ? m.Token : 0, game.Id, m.GameActionIndex, m.PlayerIndex, m.Action, pre, post, m.MovesConsidered)).ConfigureAwait(false);
            var broadcast = new BroadcastGameAction_FeCl(0, game.Id, game.History.GameAction(game.History.GameActionCount - 1));
            foreach (Account spectator in game.Spectators)
                await Push(spectator, broadcast).ConfigureAwait(false);
            if (next.IsGameOver)
                await endGame(game).ConfigureAwait(false);
        }

        /// <summary>A run's final rewards applied to the account by the shared rewards code (the client applies them on its side from the reply).</summary>
        private void applyRewards(PlayerData player, Rewards rewards, MatchType matchType)
        {
            var updates = new List<NetMessage>();
            if (rewards != null)
                rewardsOf(player).Apply(rewards, ref updates, matchType, "game");
        }

        /// <summary>The result of the server's copy, each human's rewards from the mode's GetRewards applied to its account.</summary>
        private async Task endGame(PlayGame game)
        {
            SGame sgame = game.State;
            var result = new GameResult(game.Id, game.Setup.MatchType, sgame.Turn);
            for (int i = 0; i < sgame.players.Count; i++)
            {
                SPlayer splayer = sgame.players[i];
                PlayerSetup setup = splayer.SetupData;
                bool hadHumanOpponent = Enumerable.Range(0, sgame.players.Count).Any(j => j != i && !sgame.players[j].IsAi && sgame.GetRelation(i, j).IsRelationHostile());
                result.Add(new GameResultPlayer(setup.controller, setup.flags, setup.MatchType, setup.name, setup.portrait, setup.mobGuid, setup.deckId,
                    setup.RP, setup.Level, splayer.IsWinner, splayer.IsLoser, hadHumanOpponent, null));
            }
            var settings = economy;
            foreach (Account account in game.Humans)
            {
                GameResultPlayer own = result.Players.FirstOrDefault(p => p.AccountId == account.Id && p.MobGuid == GUID.Invalid);
                Rewards rewards = BaseGameMode.GetRewards(playRng, game.Setup, settings, DateTime.UtcNow, result, account.Player);
                // The ladder's part: RP and MMR from Ranking, worked out on the server's copy of the game.
                int seat = game.Setup.players.FindIndex(p => p.controller == account.Id && !p.isAi);
                foreach (Rewards ranked in new[] { Ranked.GetRpReward(playRng, settings, sgame, sgame.players[seat]), Ranked.GetMmrReward(playRng, settings, sgame, sgame.players[seat]) })
                {
                    if (ranked != null)
                        rewards = Rewards.Merge(playRng, settings, account.Player, rewards, ranked);
                }
                await ApplyGameResult(account, game.Setup.MatchType, rewards).ConfigureAwait(false);
                if (own != null)
                {
                    own.Rewards = rewards;
                    account.Player.MatchHistory.RecordResult(result, own);
                    // A win counts in the account's play statistics (the profile's wins, a guest's register prompt).
                    if (own.IsWinner)
                        account.Player.PlayStats.RecordWin(result.MatchType);
                }
                ArenaState arena = account.Player.ArenaState;
                if (game.Setup.MatchType == MatchType.Arena && arena != null && own != null)
                {
                    var stage = new ArenaState.ArenaStage(arena.Stage, game.Id) { State = own.IsWinner ? ArenaState.ArenaStage.EState.Won : ArenaState.ArenaStage.EState.Lost };
                    var bout = new ArenaActionBoutResult_FeCl(stage, arena.Wins + (own.IsWinner ? 1 : 0), arena.Losses + (own.IsLoser ? 1 : 0), ArenaState.EState.OnDeck, 0);
                    arena.HandleBoutResult(bout);
                    await Push(account, bout).ConfigureAwait(false);
                }
            }
            game.Result = result;
            foreach (Account account in game.Humans)
                await Push(account, new GameResult_FeCl(0, result)).ConfigureAwait(false);
            // A matchmade game's players leave it (StartGame told their followers they entered; a gauntlet bout goes untold).
            if (game.Setup.MatchType != MatchType.Gauntlet)
                foreach (Account account in game.Humans)
                    await notifyFollowers(account, SocialNotify.ExitGame).ConfigureAwait(false);
        }
    }
}
