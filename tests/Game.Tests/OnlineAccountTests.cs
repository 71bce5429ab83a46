using System.Diagnostics;
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The account and store jobs against the server program run in its own process, as the README
    /// runs it (with its switches), so nothing of the client's process set-up reaches the server:
    /// the start logs in as --login does, then the user clicks through the menus.
    /// </summary>
    [Collection("Engine")]
    public class OnlineAccountTests : IDisposable
    {
        private const int Frames = 3600;
        private ServerProgram server;

        private static MainMenu2 Menu { get { return MainMenu2.Instance; } }
        private static ClientController Client { get { return ClientController.Instance; } }

        /// <summary>The server program (dotnet GameServer.dll --port 0 and the switches), its errors read from its output.</summary>
        private sealed class ServerProgram : IDisposable
        {
            private readonly Process process;
            public readonly List<string> Errors = new List<string>();
            public readonly string BaseUrl;

            public ServerProgram(string home, string[] switches)
            {
                var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                start.ArgumentList.Add(typeof(GameServer).Assembly.Location);
                foreach (string arg in new[] { "--port", "0" }.Concat(switches))
                    start.ArgumentList.Add(arg);
                start.Environment["UNITY_STANDIN_HOME"] = Path.Combine(home, "server");
                process = Process.Start(start);
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null && (e.Data.StartsWith("[Error]") || e.Data.StartsWith("[Exception]") || e.Data.StartsWith("[Assert]")))
                        lock (Errors)
                            Errors.Add(e.Data);
                };
                var url = new TaskCompletionSource<string>();
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null && e.Data.StartsWith("Game server stand-in on "))
                        url.TrySetResult(e.Data.Substring("Game server stand-in on ".Length));
                };
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                Assert.True(url.Task.Wait(60000), "the server program did not start");
                BaseUrl = url.Task.Result;
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
        }

        public OnlineAccountTests()
        {
            CardDatabase.Instantiate();
            _ = WorldDatabase.Instance;
        }

        public void Dispose()
        {
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = settings.MaintenanceModeStatusUrl = null;
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            PaymentConfig.Reset();
            server?.Dispose();
        }

        /// <summary>The server program started with the switches, then a new process of the client pointed at it (its -SiteConfigUrl and -MaintenanceModeStatusUrl).</summary>
        private void StartServer(params string[] switches)
        {
            string home = Engine.Fresh();
            server = new ServerProgram(home, switches);
            NewProcess(false);
        }

        /// <summary>A later start of the client: the engine anew (PlayerPrefs kept when fresh is false).</summary>
        private void NewProcess(bool fresh = true)
        {
            if (fresh)
                Engine.Fresh();
            else
                EngineLoop.Reset();
            SiteConfig.ServerInstance = null;
            MaintenanceModeStatus.LastServerInstance = null;
            HttpAccessFactory.Shutdown();
            ClientSettings settings = MTSingleton<ClientSettings>.Instance;
            settings.SiteConfigUrl = server.BaseUrl + "SiteConfig";
            settings.MaintenanceModeStatusUrl = server.BaseUrl + "maintenancestatus.json";
            while (GameDialog.CurrentToken != 0)
                GameDialog.Hide(GameDialog.CurrentToken);
            lock (StandAloneClient.Errors)
                StandAloneClient.Errors.Clear();
        }

        /// <summary>Nothing logged as an error on either side.</summary>
        private void AssertNoErrors()
        {
            StandAloneClient.AssertNoErrors();
            lock (server.Errors)
                Assert.True(server.Errors.Count == 0, "the server logged:\n" + string.Join("\n", server.Errors));
        }

        private static void Await(Func<bool> condition, string what)
        {
            Assert.True(Engine.RunUntil(condition, 20), "no " + what);
        }

        [Fact]
        public void TheStoreSellsForGoldAndMythril()
        {
            StartServer();
            Assert.Equal(0, BrisaTec.Ccg.Start.Program.Run(GameServer.Email, GameServer.Password, Frames));
            int gold = Client.Gold, mythril = Client.Mythril;
            int packs = Client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);

            MainMenu2.Instance.StoreMenuClick();
            StoreTile tile = null;
            Await(() => (tile = StorePanel.Instance?.GetComponentsInChildren<StoreTile>().FirstOrDefault(t => t.StoreDisplayData.Name == "CardPackCore")) != null, "store tile");
            tile.BuyGoldButton.Instance.Click();
            Await(() => !tile.IsPurchasing && Client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack) == packs + 1, "the pack bought with gold");
            Assert.Equal(gold - 100, Client.Gold);
            tile.BuyMythrilButton.Instance.Click();
            Await(() => !tile.IsPurchasing && Client.Inventory.CountOfTypeGuid(Item.CoreBoosterPack) == packs + 2, "the pack bought with mythril");
            Assert.True(Client.Mythril < mythril);
            Assert.Null(GameDialog.CurrentText);
            AssertNoErrors();
        }
    }
}
