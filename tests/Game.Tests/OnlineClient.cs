using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// What the online test classes share: a GameServer started in-process on a free port for each
    /// test, ClientSettings' URLs pointed at it as -SiteConfigUrl and -MaintenanceModeStatusUrl point
    /// them, and on Dispose the URLs put back and the server stopped.
    /// </summary>
    public abstract class OnlineClient : IDisposable
    {
        protected readonly GameServer server;
        private readonly string siteConfigUrl = MTSingleton<ClientSettings>.Instance.SiteConfigUrl;
        private readonly string maintenanceStatusUrl = MTSingleton<ClientSettings>.Instance.MaintenanceModeStatusUrl;

        protected OnlineClient()
        {
            Engine.Fresh();
            CardDatabase.Instantiate();
            _ = WorldDatabase.Instance;
            server = new GameServer();
        }

        public void Dispose()
        {
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = siteConfigUrl;
            settings.MaintenanceModeStatusUrl = maintenanceStatusUrl;
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            PaymentConfig.Reset();
            server.Dispose();
        }

        /// <summary>A new process's state: ClientSettings (from -SiteConfigUrl and -MaintenanceModeStatusUrl) name the server, nothing fetched yet.</summary>
        protected void NewProcess(bool freshEngine = true)
        {
            if (freshEngine)
                Engine.Fresh();
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = server.SiteConfigUrl;
            settings.MaintenanceModeStatusUrl = server.MaintenanceStatusUrl;
            // Nor a dialog an earlier engine left queued.
            while (GameDialog.CurrentToken != 0)
                GameDialog.Hide(GameDialog.CurrentToken);
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
        }

        /// <summary>A new start of the program (start/Program.cs) logged in to the server with the login panel, as --login does.</summary>
        protected ClientController LogIn()
        {
            NewProcess();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, 3600));
            ClientController client = ClientController.Instance;
            Assert.True(Engine.RunUntil(() => client.HasDecklist && !client.IsSceneChanging, 20), "no deck list");
            return client;
        }
    }

    /// <summary>The same set-up for one online test of a class whose other tests are stand-alone.</summary>
    public sealed class OnlineSession : OnlineClient
    {
        public GameServer Server { get { return server; } }
        public new void NewProcess(bool freshEngine = true) { base.NewProcess(freshEngine); }
        public new ClientController LogIn() { return base.LogIn(); }
    }
}
