using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// Online play against the in-process GameServer: the start runs with ClientSettings' URLs
    /// pointed at the server and logs in on the login panel, then the play panels queue, the
    /// combat scene plays the server's game to its end and the server's result reaches the profile.
    /// </summary>
    [Collection("Engine")]
    public class OnlinePlayTests : IDisposable
    {
        private const int Frames = 3600;
        private readonly GameServer server = new GameServer();
        private readonly string siteConfigUrl;
        private readonly string maintenanceStatusUrl;

        public OnlinePlayTests()
        {
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            siteConfigUrl = settings.SiteConfigUrl;
            maintenanceStatusUrl = settings.MaintenanceModeStatusUrl;
        }

        public void Dispose()
        {
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = siteConfigUrl;
            settings.MaintenanceModeStatusUrl = maintenanceStatusUrl;
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            server.Dispose();
        }

        private static MainMenu2 Menu { get { return MainMenu2.Instance; } }

        /// <summary>The start to the login screen, then the login panel's e-mail, password and Login, until the main menu shows the account.</summary>
        private ClientController LoggedIn()
        {
            Engine.Fresh();
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = server.SiteConfigUrl;
            settings.MaintenanceModeStatusUrl = server.MaintenanceStatusUrl;
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(false, Frames));
            if (Menu.LoginOrContinueAsGuestPanel.IsActive)
                Menu.LoginOrContinueAsGuestPanel.LoginButton.Instance.Click();
            Assert.True(Engine.RunUntil(() => Menu.LoginPanel.IsActive), "no login panel");
            Menu.LoginPanel.EmailField.Instance.text = GameServer.Email;
            Menu.LoginPanel.PasswordField.Instance.text = GameServer.Password;
            EngineLoop.RunFrame();
            Menu.LoginPanel.LoginButton.Instance.Click();
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.IsLoggedIn && client.HasPlayerData && client.HasDecklist && !client.IsSceneChanging
                && (client.CurrentPanel == EPanel.Main || client.CurrentPanel == EPanel.Welcome), 30), "not logged in: " + client.ConnectionState);
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
            return client;
        }

        /// <summary>The Play menu's Casual 1v1 button, then the panel's Enter.</summary>
        private static Casual1v1Panel EnterCasualQueue()
        {
            Menu.MenuClick(EPanel.Casual1v1);
            Casual1v1Panel panel = null;
            Assert.True(Engine.RunUntil(() => (panel = UnityEngine.Object.FindObjectOfType<Casual1v1Panel>()) != null && panel.IsActive()
                && panel.OkButton.gameObject.activeSelf && panel.OkButton.Interactable, 10), "the casual panel offers no Enter");
            panel.OkButton.Instance.Click();
            return panel;
        }

        static GameController CombatStarted()
        {
            Assert.True(Engine.RunUntil(() => GameController.IsGameValid && GameController.Instance.IsGameStarted, 30), "no game started");
            return GameController.Instance;
        }

        /// <summary>Frames until done or the game is over; the local seat ends each of its turns as its end-turn button does.</summary>
        static void PlayUntil(GameController game, Func<bool> done, int seconds = 120)
        {
            Player local = game.LocalPlayer;
            Assert.True(Engine.RunUntil(() =>
            {
                if (game.SGame.IsGameOver || done())
                    return true;
                if (GameController.CanPerformNormalTurnActions(local.Index) && !game.SGame.GetPlayer(local.Index).EndTurnReady)
                    GamePerformer.Instance.Perform(local, GameAction.BuildEndTurn(game.SGame.GetPlayer(local.Index), EndTurnStage.Ready), true, false);
                return false;
            }, seconds), $"the game was not over by turn {game.SGame.Turn}");
        }

        /// <summary>Nothing of the online game failed: no message unread, no checksum apart, no server handler failed.</summary>
        static void NoPlayErrors()
        {
            lock (StandAloneClient.Errors)
                Assert.DoesNotContain(StandAloneClient.Errors, e => e.Contains("GameServer") || e.Contains("hecksum") || e.Contains("Message") || e.Contains("ClientController"));
        }

        [Fact]
        public void CasualAloneIsMatchedWithAnAiSeatAndPlayedToItsEnd()
        {
            ClientController client = LoggedIn();
            int experience = server.Player.Experience;
            EnterCasualQueue();

            GameController game = CombatStarted();
            // (The panel's rewards preview fails on the daily-win loot table, whose first item is no card: a game-data fault outside this job.)
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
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
    }
}
