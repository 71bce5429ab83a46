using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The account jobs from the login screen against the in-process GameServer: the start runs
    /// as the program does with ClientSettings' URLs pointed at the server, then the login
    /// screen's panels are used as a user uses them.
    /// </summary>
    [Collection("Engine")]
    public class AccountJobTests : IDisposable
    {
        private const int Frames = 3600;
        private readonly GameServer server = new GameServer();
        private readonly string siteConfigUrl;
        private readonly string maintenanceStatusUrl;

        public AccountJobTests()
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

        /// <summary>A new process's state: ClientSettings (from -SiteConfigUrl and -MaintenanceModeStatusUrl) name the server, nothing fetched yet.</summary>
        private void NewProcess(bool freshEngine = true)
        {
            if (freshEngine)
                Engine.Fresh();
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = server.SiteConfigUrl;
            settings.MaintenanceModeStatusUrl = server.MaintenanceStatusUrl;
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
        }

        private static MainMenu2 Menu { get { return MainMenu2.Instance; } }
        private static ClientController Client { get { return ClientController.Instance; } }

        [Fact]
        public void TheStartLogsInWithEmailAndPasswordAndTheMenuShowsTheAccount()
        {
            NewProcess();
            server.Player.Gold = 1234;
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));

            Assert.Equal(ConnectionState.LoggedIn, Client.ConnectionState);
            Assert.Equal(EPanel.Main, Client.CurrentPanel);
            Assert.Equal(server.AccountId, Client.LoginInfo.AccountId);
            Assert.Equal(1234, TopBar.Instance.GoldCounter.TargetValue);
            Assert.Equal(server.Player.DeckList.Decks.Select(d => d.Name), Client.PlayerData.DeckList.Decks.Select(d => d.Name));
            Assert.True(server.HasReceived(EMessage.GetInventory));
            StandAloneClient.AssertNoErrors();
        }
    }
}
