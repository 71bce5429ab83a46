using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// Online play against the in-process GameServer: the start runs with ClientSettings' URLs
    /// pointed at the server and logs in on the login panel, then the play panels queue, the
    /// combat scene plays the server's game to its end and the server's result reaches the profile.
    /// </summary>
    [Collection("Engine")]
    public class OnlinePlayTests : OnlineClient
    {
        private static MainMenu2 Menu { get { return MainMenu2.Instance; } }

        /// <summary>A second player: a connection of its own that sends its messages directly, logged in to a second account.</summary>
        internal sealed class RawPlayer : IDisposable
        {
            private readonly ClientWebSocket socket = new ClientWebSocket();
            public readonly ConcurrentQueue<NetMessage> Received = new ConcurrentQueue<NetMessage>();
            public readonly GameServer.Account Account;

            public RawPlayer(GameServer server, string name)
            {
                Account = server.CreateAccount(name + "@example.com", "pw", name);
                socket.ConnectAsync(new Uri(server.WebSocketUrl), CancellationToken.None).Wait(5000);
                Task.Run(receive);
                Send(new LoginWithPasswordMessage(Account.Email, Encoding.UTF8.GetBytes("pw"), false, "Test"));
                Assert.True(Wait<LoginResponseMessage>() != null, name + " not logged in");
            }

            public void Queue(MatchType matchType, bool allowAi = false)
            {
                Request(EMessage.EnterMatchmakingQueue, 77, Account.Player.DeckList.Equipped, (long)matchType, allowAi);
                Assert.NotNull(Wait<MatchmakingQueueUpdate_FeCl>(10, m => m.MatchType == matchType));
            }

            /// <summary>A request without a message class of its own, as ClientController sends it.</summary>
            public void Request(EMessage emessage, ulong token, DBID dbid = default(DBID), long value = 0, bool flag = false)
            {
                Type type = typeof(ClientController).GetNestedType("Request_ClFe", System.Reflection.BindingFlags.NonPublic);
                var message = (NetMessage)Activator.CreateInstance(type, emessage, token);
                type.GetField("Dbid").SetValue(message, dbid);
                type.GetField("Value").SetValue(message, value);
                type.GetField("Flag").SetValue(message, flag);
                Send(message);
            }

            public void Send(NetMessage message)
            {
                string frame = "{\"Seq\":0,\"EMessage\":" + (int)message.EMessage + ",\"Message\":" + Json.Write<NetMessage>(message, Json.OptionFlags.Transmit | Json.OptionFlags.DoNotMask) + "}";
                socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
            }

            /// <summary>The first message of the kind received (and not taken before), or null after some seconds.</summary>
            public T Wait<T>(int seconds = 10, Func<T, bool> match = null) where T : NetMessage
            {
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < deadline)
                {
                    T found = Received.OfType<T>().FirstOrDefault(m => match == null || match(m));
                    if (found != null)
                        return found;
                    EngineLoop.RunFrame();
                    Thread.Sleep(1);
                }
                return null;
            }

            private async Task receive()
            {
                var buffer = new byte[64 * 1024];
                var frame = new MemoryStream();
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result;
                    try
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    frame.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    Dictionary<string, object> data;
                    string error;
                    Json.Parse(Encoding.UTF8.GetString(frame.ToArray()), out data, out error);
                    frame.SetLength(0);
                    int id;
                    Json.TryGetValue(data, "EMessage", out id, out error);
                    var read = typeof(Json).GetMethod("TryGetValue").MakeGenericMethod(NetMessage.GetReceivedType((EMessage)id));
                    object[] args = { data, "Message", null, null };
                    if ((bool)read.Invoke(null, args))
                        Received.Enqueue((NetMessage)args[2]);
                }
            }

            public void Dispose()
            {
                socket.Abort();
            }
        }

        /// <summary>The start to the login screen, then the login panel's e-mail, password and Login, until the main menu shows the account.</summary>
        private ClientController LoggedIn()
        {
            ClientController client = LogIn();
            Assert.True(client.CurrentPanel == EPanel.Main || client.CurrentPanel == EPanel.Welcome, "not logged in: " + client.CurrentPanel);
            return client;
        }

        /// <summary>The Play menu's Casual 1v1 button, then the panel's Enter.</summary>
        private static Casual1v1Panel EnterCasualQueue()
        {
            Menu.MenuClick(EPanel.Casual1v1);
            Casual1v1Panel panel = null;
            Assert.True(Engine.RunUntil(() => (panel = UnityEngine.Object.FindObjectOfType<Casual1v1Panel>()) != null && panel.IsActive()
                && panel.OkButton.gameObject.activeSelf && panel.OkButton.Interactable, 10), "the casual panel offers no Enter");
            PlayMenuTests.ClickWhereItLies(panel.OkButton);
            return panel;
        }

        static GameController CombatStarted()
        {
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 30), "no game started");
            return GameController.Instance;
        }

        /// <summary>Frames until done or the game is over; the user ends each of his turns by his seat's End Turn button.</summary>
        static void PlayUntil(GameController game, Func<bool> done, int seconds = 120)
        {
            Player local = game.LocalPlayer;
            Assert.True(Engine.RunUntil(() =>
            {
                if (game.SGame.IsGameOver || done())
                    return true;
                if (BoardTests.NoHint(game) && GameController.CanPerformNormalTurnActions(local.Index) && !game.SGame.GetPlayer(local.Index).EndTurnReady)
                    local.endTurnButton.OnPointerClick(new PointerEventData(EventSystem.current));
                return false;
            }, seconds), $"the game was not over by turn {game.SGame.Turn}");
        }

        /// <summary>Nothing of the online game failed: no message unread, no checksum apart, no server handler failed.</summary>
        static void NoPlayErrors()
        {
            lock (StandAloneClient.Errors)
                Assert.DoesNotContain(StandAloneClient.Errors, e => e.Contains("GameServer") || e.Contains("hecksum") || e.Contains("Message") || e.Contains("ClientController"));
        }

        /// <summary>The board's part lies on the screen below its middle (or above), where the pointer reaches it first.</summary>
        static void OnSide(Component part, bool below)
        {
            Vector3 place = BoardCreatureTests.ScreenPlace(part);
            Assert.True(place.y < Screen.height / 2 == below, part.name + " of seat " + part.GetComponentInParent<Player>()?.Index + " lies at " + place);
            Pointer.UnderThePointer(part, place);
        }

        [Fact]
        public void CasualAloneIsMatchedWithAnAiSeatAndPlayedToItsEnd()
        {
            ClientController client = LoggedIn();
            int experience = server.Player.Experience;
            EnterCasualQueue();

            GameController game = CombatStarted();
            StandAloneClient.AssertNoErrors();
            Assert.Equal(MatchType.Versus, game.MatchType);
            Assert.True(game.BackPlayer.IsAi && game.BackPlayer.IsLocal, "the AI seat is played by this client");
            GameServer.PlayGame played = Assert.Single(server.Games.Values);
            Assert.Equal(played.Id, client.GameId);

            // Some turns, then the AI seat concedes (as a player who leaves does).
            PlayUntil(game, () => game.SGame.Turn >= 2);
            Assert.False(game.SGame.IsGameOver);
            GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
            Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
            Assert.True(Engine.RunUntil(() => game.ReceivedGameResults, 20), "no result from the server");
            // The win advanced the account's win achievement to its first level, and its push (before the result) the client's.
            GUID win = AchievementDatabase.Instance.ByGuid.Values.Single(a => a.Name == "Achievement_WinGames").Guid;
            Assert.Equal(1, server.Player.AchievementStateCollection.Single(a => a.Guid == win).LevelCompleted);
            Assert.Equal(1, client.AchievementCollection.Get(win)?.Progress);
            // The server's own copy came to the same end through the relayed actions.
            Assert.True(played.IsOver);
            Assert.Equal(game.SGame.Checksum(), played.State.Checksum());
            Rewards rewards = game.GetRewards();
            Assert.NotNull(rewards);
            int earned = rewards.Where(r => r.type == Rewards.Type.Experience).Sum(r => r.value.iValue);
            Assert.True(earned > 0, "rewards: " + string.Join(",", rewards.Select(r => r.type + "=" + r.value.iValue)) + " winner " + game.SGame.players[game.FrontPlayerIdx].IsWinner);
            Assert.Equal(experience + earned, server.Player.Experience);
            Assert.True(Engine.RunUntil(() => client.PlayerData.Experience == server.Player.Experience, 10));
            NoPlayErrors();
        }
    
        [Fact]
        public void TheAiSeatsCreaturesAndWinDoNotCountForTheUsersAchievements()
        {
            ClientController client = LoggedIn();
            // The user outlives the AI seat's damage: at 20 health the AI rates a point of it above a creature, and a Pyra seat's Smite (1 damage for 2 mana) could beat him before it plays one.
            server.Settings.DefaultPlayerHealth = 1000;
            EnterCasualQueue();
            GameController game = CombatStarted();
            // The AI seat's hand is hidden from the user: its cards draw none of their face's parts.
            Component[] faceParts(Card c) => new Component[] { c.artMesh, c.nameText, c.cardText, c.typeText, c.manaText, c.attackText, c.healthText, c.durabilityText };
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
            Assert.NotEmpty(game.BackPlayer.Hand.Cards);
            Assert.All(game.BackPlayer.Hand.Cards, c => Assert.All(faceParts(c), p => Assert.False(p.gameObject.activeInHierarchy, c.CardData.name + " draws its " + p.name)));

            // The user ends his turns until the AI seat has a creature in play, then concedes from the board's escape menu.
            PlayUntil(game, () => Enumerable.Range(0, Globals.NumLanes2v2).Any(lane => game.SGame.GetPlayer(game.BackPlayer.Index).Team.GetCreatureFromLane(lane) != null));
            Assert.False(game.SGame.IsGameOver, "the AI seat played no creature by turn " + game.SGame.Turn);
            // Its creature's card, hidden in its hand, zoomed by a right click once played, draws each part of its face that holds something.
            Assert.True(Engine.RunUntil(() => GamePerformer.Instance.PresentationQueueEmpty && game.BackPlayer.Creatures.Any() && BoardTests.NoHint(game), 30));
            Card played = (Card)game.BackPlayer.Creatures.First().Card;
            Pointer.Click(game.BackPlayer.Creatures.First().gameObject, PointerEventData.InputButton.Right);
            Assert.True(Engine.RunUntil(() => played.Zoomed && !played.LerpToggle.IsLerping, 5));
            Assert.All(faceParts(played).Where(p => !(p is TMPro.TextMeshPro t) || t.text != ""), p => Assert.True(p.gameObject.activeInHierarchy, played.CardData.name + " does not draw its " + p.name));
            UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
            EngineLoop.RunFrame();
            // The server's game is not suspended: the menu offers no Suspend.
            Assert.False(UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Suspend.Instance.gameObject.activeInHierarchy, "Suspend is offered online");
            UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Concede.Instance.Click();
            Assert.True(Engine.RunUntil(() => game.ReceivedGameResults, 20), "no result from the server");
            Assert.True(Assert.Single(server.Games.Values).IsOver);
            Assert.False(game.SGame.GetPlayer(game.LocalPlayer.Index).IsWinner);

            foreach (string name in new[] { "Achievement_WinGames", "Achievement_PlayCreatures" })
            {
                GUID achievement = AchievementDatabase.Instance.ByGuid.Values.Single(a => a.Name == name).Guid;
                Assert.Equal(0, server.Player.AchievementStateCollection?.FirstOrDefault(a => a.Guid == achievement)?.Progress ?? 0);
                Assert.Equal(0, client.AchievementCollection.Get(achievement)?.Progress ?? 0);
            }
            NoPlayErrors();
        }

        [Fact]
        public void ARankedPlayerJoinsALeagueQueuesAndEarnsRankPointsFromAWin()
        {
            server.Player.Level = 5;
            ClientController client = LoggedIn();
            Assert.Null(server.Player.Ranking);
            Menu.MenuClick(EPanel.Ranked);
            RankedPanel panel = null;
            Assert.True(Engine.RunUntil(() => (panel = UnityEngine.Object.FindObjectOfType<RankedPanel>()) != null
                && panel.MatchPanelInstance.Button1.gameObject.activeSelf && panel.MatchPanelInstance.Button1.Interactable, 30), "the ranked panel offers no Enter");
            PlayMenuTests.ClickWhereItLies(panel.MatchPanelInstance.Button1);

            // The first ranked queue of the season places the player in the Bronze league.
            Assert.True(Engine.RunUntil(() => client.Ranking != null, 10));
            SeasonInfo season = Assert.Single(server.Seasons.Values);
            Assert.Equal(WorldDatabase.Instance.GetCurrentSeasonData().Index, season.Index);
            LeagueInfo league = Assert.Single(server.Leagues.Values);
            Assert.Equal(RankTier.Bronze, league.Tier);
            Assert.Equal(client.AccountId, Assert.Single(league.Ladder).CachedPlayerName.AccountId);
            Assert.Equal(league.Dbid, client.Ranking.GetLeague(season.Index));

            GameController game = CombatStarted();
            Assert.Equal(MatchType.Versus, game.MatchType);
            Assert.Equal(MatchType.Ranked, game.BackPlayer.SetupData.MatchType);
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty && BoardTests.NoHint(game), 30));
            GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
            Assert.True(Engine.RunUntil(() => game.ReceivedGameResults, 20), "no result from the server");
            int rp = game.GetRewards().Where(r => r.type == Rewards.Type.RP).Sum(r => r.value.iValue);
            Assert.True(rp > 0, "no RP for the win");
            Assert.Equal(rp, server.Player.Ranking.LatestRP);
            Assert.True(Engine.RunUntil(() => client.Ranking.LatestRP == rp, 10));
            // The rewards screen shows the points won.
            var texts = new List<string>();
            PlayMenuTests.EndScreenAndBackToTheMenu(game, true, texts);
            Assert.Contains(Localization.GetFormatted("RewardPlusRP", rp / 10, rp % 10), texts);
            Assert.DoesNotContain(texts, t => t.Contains("missing string"));
            NoPlayErrors();
        }

        [Fact]
        public void AFinishedGameIsWatchedFromTheMatchHistoryAndARunningOneSpectated()
        {
            ClientController client = LoggedIn();
            EnterCasualQueue();
            GameController game = CombatStarted();
            PlayUntil(game, () => game.SGame.Turn >= 2);
            GamePerformer.Instance.Perform(game.BackPlayer, GameAction.BuildConcede(game.BackPlayer, 0));
            Assert.True(Engine.RunUntil(() => game.ReceivedGameResults, 20));
            DBID finished = game.GameSetup.id;
            int actions = game.History.GameActionCount;
            MatchEntry entry = server.Player.MatchHistory.Matches.Single(e => e.GameId == finished);
            game.ExitGame();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));

            // The profile's match history: Watch on the game's row.
            Menu.ShowPanel(EPanel.PlayerProfileDetails);
            Assert.True(Engine.RunUntil(() => PlayerProfileDetailsPanel.IsInstantiated, 10), "no profile details");
            PlayerProfileDetailsPanel.Instance.OnClickContextWatch(new MatchEntryContext(entry.MatchType, finished, entry.Result, entry.Time), client.AccountId);
            GameController replay = null;
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && (replay = GameController.Instance) != game && replay.IsReplay, 30), "no replay");
            Assert.Equal(finished, replay.GameSetup.id);
            // Fastest speed; the recorded actions play back to the game's end.
            GameRecorder.SpeedSetting = GameRecorder.MaxSpeedSetting;
            Assert.True(Engine.RunUntil(() => replay.SGame.IsGameOver, 120), "the replay stopped at turn " + replay.SGame.Turn);
            Assert.Equal(actions, replay.History.GameActionCount);
            replay.ExitGame();
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == Globals.MainMenu2SceneName && !client.IsSceneChanging, 30));

            // A friend's running game, watched as it stands.
            using (var first = new RawPlayer(server, "First"))
            using (var second = new RawPlayer(server, "Second"))
            {
                GameServer.PlayGame running = null;
                Task.Run(async () => running = await server.StartGame(MatchType.Versus, new[] { first.Account, second.Account }
                    .Select(a => new KeyValuePair<GameServer.Account, Deck>(a, a.Player.GetDeck(a.Player.DeckList.Equipped))).ToList(), false)).Wait(5000);
                client.WatchMatch(running.Id);
                Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsSpectator, 30), "not spectating");
                Assert.Equal(running.Id, GameController.Instance.GameSetup.id);
                // What the players do next reaches the spectator: one leaves, the watched game ends.
                first.Request(EMessage.ExitGame, 0, running.Id);
                Assert.True(Engine.RunUntil(() => GameController.Instance.SGame.IsGameOver, 30), "the spectated game did not go on");
            }
            NoPlayErrors();
        }

        [Fact]
        public void TwoPartnersAndTwoWhoQueuedAlonePlayATwoVersusTwoGame()
        {
            server.Player.Level = 4;
            ClientController client = LoggedIn();
            using (var partnerA = new RawPlayer(server, "PartnerA"))
            using (var partnerB = new RawPlayer(server, "PartnerB"))
            using (var alone = new RawPlayer(server, "Alone"))
            {
                // Two partners queue their challenge's match group; a third queues alone.
                DBID group = DBID.Generate(DBID.Class.Other);
                partnerA.Send(new QueueChallengeGame_ClFe(5, group));
                partnerB.Send(new QueueChallengeGame_ClFe(6, group));
                Assert.Null(partnerA.Wait<QueueChallengeGame_FeCl>().Error);
                alone.Queue(MatchType.TwoHG);
                Assert.Null(alone.Wait<MatchOnDeck_FeCl>(1));

                // The client's 2v2 panel, alone: the fourth seat.
                Menu.MenuClick(EPanel.Casual2v2);
                Casual2v2Panel panel = null;
                Assert.True(Engine.RunUntil(() => (panel = UnityEngine.Object.FindObjectOfType<Casual2v2Panel>()) != null && panel.IsActive()
                    && panel.OkButton.gameObject.activeSelf && panel.OkButton.Interactable, 10), "the 2v2 panel offers no Enter");
                PlayMenuTests.ClickWhereItLies(panel.OkButton);
                MatchOnDeck_FeCl onDeck = alone.Wait<MatchOnDeck_FeCl>();
                Assert.Equal(4, onDeck.PlayerCount);
                foreach (RawPlayer raw in new[] { partnerA, partnerB, alone })
                    raw.Request(EMessage.MatchOnDeckUpdate, 0, onDeck.GameId, 0, true);
                if (!client.IsInGame)
                    client.MatchReady(true);

                GameController game = CombatStarted();
                Assert.Equal(MatchType.TwoHG, game.MatchType);
                Assert.True(game.IsFourPlayer);
                // The partner is the one who queued alone too; the partners face the client's team.
                Assert.Equal(alone.Account.Id, game.GetAlliedPlayer(game.FrontPlayerIdx).AccountId);
                Assert.Equal(2, game.GameSetup.players.Take(2).Select(p => p.controller).Intersect(new[] { partnerA.Account.Id, partnerB.Account.Id }).Count());
                // From his seat (the third or fourth) the user's hand cards and portrait lie below the lanes, his partner's
                // portrait beside his, the enemies' above.
                // (His first turn's hint zooms a hand card: answered, the card and the others are back in their places.)
                Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty && BoardTests.NoHint(game)
                    && game.FrontPlayer.Hand.Cards.All(c => !c.Zoomed && !c.Unzooming && !AnimPath.IsAnimating(c.gameObject)), 30));
                Assert.NotEmpty(game.FrontPlayer.Hand.Cards);
                Assert.All(game.FrontPlayer.Hand.Cards, card => OnSide(card, true));
                Assert.All(game.Players, p => OnSide(p.Portrait, p.TeamIndex == game.FrontTeamIdx));

                // Team turns: both partners end theirs at once (the client's seat by its End Turn button, the
                // others by their messages); the server's order holds on every copy and the turn passes. The user's
                // seat is his team's second (the board's turn player is the first): on their turns he burns a card by the
                // pointer (one after whose burn a card of his hand can be paid, if any), and the cards of his hand he can pay
                // are lit castable; the turns go on until one is.
                var raws = new[] { partnerA, partnerB, alone }.ToDictionary(r => game.GameSetup.players.FindIndex(p => p.controller == r.Account.Id));
                GameServer.PlayGame played = Assert.Single(server.Games.Values);
                bool lit = false;
                for (int turn = 0; turn < 2 || !lit; turn++)
                {
                    Assert.True(turn < 8, "no card of his hand could be paid by turn " + turn);
                    Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty, 30));
                    int[] team = Enumerable.Range(0, 4).Where(i => game.SGame.IsPlayersTurn(i)).ToArray();
                    Assert.Equal(2, team.Length);
                    if (team.Contains(game.FrontPlayerIdx))
                    {
                        Assert.Equal(3, game.FrontPlayerIdx);
                        Assert.True(Engine.RunUntil(() => BoardTests.NoHint(game) && GamePerformer.Instance.PresentationQueueEmpty, 30));
                        SPlayer me = game.SGame.GetPlayer(game.FrontPlayerIdx);
                        SCard burnt = me.hand.Where(b => BoardTests.Valid(game.SGame, me.Index, GameAction.BuildBurn(b)))
                            .OrderByDescending(b => GameSimulator.ValidateAction(game.SGame, me.Index, GameAction.BuildBurn(b), out SGame after, out _) == null
                                && after.GetPlayer(me.Index).hand.Any(c => after.GetPlayer(me.Index).CanPayCastingCost(c))).First();
                        BoardTests.PlayByPointer(game, GameAction.BuildBurn(burnt));
                        Assert.True(Engine.RunUntil(() => BoardTests.NoHint(game) && GamePerformer.Instance.PresentationQueueEmpty, 30));
                        me = game.SGame.GetPlayer(game.FrontPlayerIdx);
                        Card[] payable = game.FrontPlayer.Hand.Cards.Where(c => me.CanPayCastingCost(game.SGame.GetEntity<SCard>(c.Iid))).ToArray();
                        Assert.All(payable, c => Assert.True(c.IsCastable && c.GetComponent<HighlightSelector>().Flags.HasFlag(HighlightStyleFlags.Actionable), c.CardData.name + " is not lit castable"));
                        lit |= payable.Length > 0;
                    }
                    foreach (EndTurnStage stage in new[] { EndTurnStage.Ready, EndTurnStage.Hard })
                        foreach (int seat in team)
                            if (raws.ContainsKey(seat))
                                raws[seat].Send(new GameActionMessage_FeCl(0, game.GameSetup.id, 0, seat, GameAction.BuildEndTurn(game.SGame.GetPlayer(seat), stage), 0, 0, 0));
                            else if (stage == EndTurnStage.Ready)
                                game.Players[seat].endTurnButton.OnPointerClick(new PointerEventData(EventSystem.current));
                    Assert.True(Engine.RunUntil(() => game.SGame.Turn == turn + 1 && game.History.GameActionCount == played.History.GameActionCount, 20), "the team's turn did not pass");
                    Assert.Equal(played.State.Checksum(), game.SynchedSGame.Checksum());
                }

                // One partner leaves: his team loses, the client's wins.
                partnerA.Request(EMessage.ExitGame, 0, game.GameSetup.id);
                Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver && game.ReceivedGameResults, 20), "the exit did not end the game");
                Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
                NoPlayErrors();
            }
        }

        /// <summary>The second player queues, then the client's casual panel; both ready and the game starts for both.</summary>
        private GameController PairedGame(ClientController client, RawPlayer second)
        {
            second.Queue(MatchType.Versus);
            EnterCasualQueue();
            MatchOnDeck_FeCl onDeck = second.Wait<MatchOnDeck_FeCl>();
            Assert.NotNull(onDeck);
            Assert.Equal(2, onDeck.PlayerCount);
            // The panel readies by itself (auto-ready).
            Assert.True(Engine.RunUntil(() => client.MatchLocalPlayerReady || client.IsInGame, 10));
            second.Request(EMessage.MatchOnDeckUpdate, 0, onDeck.GameId, 0, true);
            GameController game = CombatStarted();
            StartMultiPlayerGame_FeCl start = second.Wait<StartMultiPlayerGame_FeCl>();
            Assert.Equal(game.GameSetup.id, start.GameSetup.id);
            Assert.False(game.BackPlayer.IsAi || game.BackPlayer.IsLocal);
            Assert.Equal(second.Account.Id, game.BackPlayer.AccountId);
            Assert.True(Engine.RunUntil(() => game.HasTurnBegun && GamePerformer.Instance.PresentationQueueEmpty && BoardTests.NoHint(game), 30));
            return game;
        }

        [Fact]
        public void TwoPlayersQueuedForCasualArePairedAndTheConcedeReachesTheOther()
        {
            ClientController client = LoggedIn();
            using (var second = new RawPlayer(server, "Second"))
            {
                GameController game = PairedGame(client, second);
                // The other seat's hand is hidden from the user: its cards read their card data's text only, none of their abilities' lines.
                Assert.NotEmpty(game.LocalPlayer.Opposite.Hand.Cards);
                foreach (Card hidden in game.LocalPlayer.Opposite.Hand.Cards)
                    Assert.Equal(string.IsNullOrEmpty(hidden.CardData.text) ? "" : Localization.Get(hidden.CardData.text), System.Text.RegularExpressions.Regex.Replace(hidden.cardText.text, "<[^>]*>", ""));

                // The portrait menu's emote, clicked, reaches the other seat.
                Player front = game.FrontPlayer;
                // From the second seat his portrait lies below the lanes.
                OnSide(front.Portrait, true);
                Pointer.Click(front.Portrait.gameObject);
                Pointer.Click(PlayMenuTests.OnTheScreen(front.Portrait.ContextMenu.Content.GetComponentsInChildren<XButton>()[0]));
                GameEvent_FeCl emote = second.Wait<GameEvent_FeCl>();
                Assert.Equal(front.Index, Assert.IsType<EmoteEvent>(emote.GameEvent).PlayerIndex);

                // The other's portrait opens his menu, which his seat sees open; its Profile, clicked where it lies, shows his
                // profile, whose Back, clicked where it lies, closes it; then (the other ending his turn first if it is his) End Turn,
                // clicked where it lies, ends the user's turn.
                Player back = game.BackPlayer;
                BoardTests.ProfileShownAndClosed(back, profile => profile.NameField.text == "Second");
                if (!GameController.CanPerformNormalTurnActions(front.Index))
                    foreach (EndTurnStage stage in new[] { EndTurnStage.Ready, EndTurnStage.Hard })
                        second.Send(new GameActionMessage_FeCl(0, game.GameSetup.id, 0, back.Index, GameAction.BuildEndTurn(game.SGame.GetPlayer(back.Index), stage), 0, 0, 0));
                Assert.True(Engine.RunUntil(() => GameController.CanPerformNormalTurnActions(front.Index) && GamePerformer.Instance.PresentationQueueEmpty && BoardTests.NoHint(game), 30), "not the user's turn");
                int turn = game.SGame.Turn;
                Pointer.Click(BoardCreatureTests.OnScreen(front.endTurnButton));
                Assert.True(Engine.RunUntil(() => game.SGame.Turn > turn, 10), "the turn did not end");

                // The escape menu's Concede: the server relays it, its copy ends, both get the result.
                UnityEngine.Object.FindObjectsOfType<ProxyButton>(true).Single(b => b.name == "MenuButton").Instance.Click();
                EngineLoop.RunFrame();
                UnityEngine.Object.FindObjectOfType<EscapeMenu>(true).Concede.Instance.Click();
                Assert.NotNull(second.Wait<GameActionMessage_FeCl>(10, m => m.Action.type == GameAction.Type.Concede && m.PlayerIndex == front.Index));
                GameResult_FeCl result = second.Wait<GameResult_FeCl>();
                Assert.True(result.Result.IsWinner(second.Account.Id));
                Assert.False(result.Result.IsWinner(client.AccountId));
                Assert.True(Engine.RunUntil(() => game.ReceivedGameResults, 10));
                // The end screen's good game, clicked where it lies, reaches the other seat.
                ProxyButton goodGame = game.winLoseController.GoodGameButton;
                Assert.True(Engine.RunUntil(() => goodGame.gameObject.activeInHierarchy, 10), "the end screen offers no good game");
                Pointer.Click(PlayMenuTests.OnTheScreen(goodGame.Instance));
                Assert.NotNull(second.Wait<GameEvent_FeCl>(10, m => m.GameEvent is EmoteEvent { Class: (int)EmoteClass.GoodGame }));
                NoPlayErrors();
            }
        }

        [Fact]
        public void AnOpponentWhoExitsARunningGameConcedesIt()
        {
            ClientController client = LoggedIn();
            using (var second = new RawPlayer(server, "Second"))
            {
                GameController game = PairedGame(client, second);
                second.Request(EMessage.ExitGame, 0, game.GameSetup.id);
                Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver && game.ReceivedGameResults, 20), "the exit did not end the game");
                Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
                NoPlayErrors();
            }
        }

        [Fact]
        public void AClientWhoseGameWentApartTakesUpTheServersCopy()
        {
            ClientController client = LoggedIn();
            EnterCasualQueue();
            GameController game = CombatStarted();
            PlayUntil(game, () => game.SGame.Turn >= 2);
            GameServer.PlayGame played = Assert.Single(server.Games.Values);
            int actions = played.History.GameActionCount;

            // What GamePerformer sends on a checksum mismatch.
            client.Send(new GameErrorMessage_ClFe(0, client.GameId, game.History.GameActionCount, 1, 2, client.GameSyncCounter));
            GameController resumed = null;
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && (resumed = GameController.Instance) != game && resumed.IsGameStarted, 30), "the game was not taken up again");
            Assert.Equal(played.Id, resumed.GameSetup.id);
            Assert.True(resumed.SGame.Turn >= 2);
            Assert.True(resumed.History.GameActionCount >= actions);
            NoPlayErrors();
        }

        [Fact]
        public void AClientThatLostItsConnectionInAGameReconnectsIntoIt()
        {
            ClientController client = LoggedIn();
            using (var second = new RawPlayer(server, "Second"))
            {
                GameController game = PairedGame(client, second);
                server.Default.Session.Connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "dropped", CancellationToken.None).Wait(2000);
                Assert.True(Engine.RunUntil(() => client.IsReconnecting, 10), "the lost connection went unnoticed");
                // What the opponent does meanwhile reaches the client once it is back.
                second.Request(EMessage.ExitGame, 0, game.GameSetup.id);
                Assert.True(Engine.RunUntil(() => game.SGame.IsGameOver && game.ReceivedGameResults, 30), "state " + client.ConnectionState);
                Assert.Equal(ConnectionState.LoggedIn, client.ConnectionState);
                LoginWithReconnectTokenMessage reconnect = Assert.Single(server.ReceivedOf<LoginWithReconnectTokenMessage>());
                Assert.Equal(game.GameSetup.id, reconnect.GameId);
                Assert.True(game.SGame.players[game.FrontPlayerIdx].IsWinner);
                NoPlayErrors();
            }
        }

        [Fact]
        public void TheQueuePairsPlayersOfTheSameMatchTypeAndNotOnesWhoCancelled()
        {
            Engine.Fresh();
            using (var ranked = new RawPlayer(server, "Ranked"))
            using (var casual = new RawPlayer(server, "Casual"))
            using (var leaving = new RawPlayer(server, "Leaving"))
            using (var third = new RawPlayer(server, "Third"))
            {
                ranked.Queue(MatchType.Ranked);
                casual.Queue(MatchType.Versus);
                Assert.Null(casual.Wait<MatchOnDeck_FeCl>(1));

                leaving.Queue(MatchType.Versus);
                MatchOnDeck_FeCl onDeck = leaving.Wait<MatchOnDeck_FeCl>();
                Assert.Equal(onDeck.GameId, casual.Wait<MatchOnDeck_FeCl>().GameId);
                // Declining sends the other back to the queue; the one who left is not paired again.
                leaving.Request(EMessage.MatchOnDeckUpdate, 0, onDeck.GameId, 0, false);
                Assert.NotNull(casual.Wait<MatchOnDeckUpdate_FeCl>(10, m => m.ReturnToQueue));
                casual.Request(EMessage.CancelMatchmakingQueue, 0);
                Assert.True(Engine.RunUntil(() => server.MatchQueue.ToArray().All(q => q.Account != casual.Account)), "the cancel was not taken");
                third.Queue(MatchType.Versus);
                Assert.Null(third.Wait<MatchOnDeck_FeCl>(1));
                Assert.Null(ranked.Wait<MatchOnDeck_FeCl>(0));
                Assert.Equal(new[] { ranked.Account, third.Account }, server.MatchQueue.Select(q => q.Account).ToArray());

                // Alone, a player who then allows AI opponents (MatchPanel's toggle) is matched with an AI seat.
                third.Send(new MatchmakingUpdatePreferences_ClFe(0, third.Wait<MatchmakingQueueUpdate_FeCl>().MatchSessionId, new MatchmakingPreferences { AllowAi = true }));
                Assert.Equal(1, third.Wait<MatchOnDeck_FeCl>().PlayerCount);
                Assert.True(Assert.Single(server.Matches.Values).AiOpponent);
            }
        }
    }
}
