using System.Text;
using BrisaTec.Util;
using BrisaTec.Ccg.ServerStandIn;
using UnityEngine;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// The online jobs against GameServer: the client finds the server the way it does in the
    /// field, through ClientSettings' maintenance-status and site-config URLs, the site config
    /// naming the game server's address.
    /// </summary>
    [Collection("Engine")]
    public class NetworkJobTests : OnlineClient
    {
        /// <summary>
        /// Every state change of the client, in order. The reconnect test clears it after logging
        /// in, so that only the reconnect's states remain.
        /// </summary>
        private readonly List<ConnectionState> states = new List<ConnectionState>();

        /// <summary>A fresh engine and an online client pointed at the local server, as the program starts one.</summary>
        private ClientController StartClient()
        {
            // The handler is attached right after the controller is created, so states sees the
            // whole login.
            NewProcess();
            ClientController client = StandAloneClient.Controller();
            client.ConnectionStateChangedEvent += (from, to) => states.Add(to);
            // The controller must be an online client, not a stand-alone one.
            Assert.False(client.IsStandAlone);
            return client;
        }

        /// <summary>MainMenu2's login panel: e-mail and password, then on success its onLogin requests.</summary>
        private ClientController LogIn(List<ClientController.LoginParameters.ELoginPhase> phases = null)
        {
            ClientController client = StartClient();
            bool succeeded = false;
            string failure = null;
            // The arguments are, in order: the e-mail, the password as UTF-8 bytes, the phase
            // callback, the success callback and the failure callback.
            client.ConnectAndLogin(ClientController.LoginParameters.LoginWithPassword(
                GameServer.Email, Encoding.UTF8.GetBytes(GameServer.Password),
                phase => phases?.Add(phase),
                () =>
                {
                    succeeded = true;
                    client.SendTimeZone();
                    // The local save is cleared before player data is requested, so the data the
                    // test reads comes from the server.
                    client.ClearLocalPlayerSave();
                    client.RetrievePlayerData(true);
                    client.GetInventory();
                },
                (p, error) => failure = error ?? "failed",
                null));

            // Success alone does not end the wait, because player data arrives with a later reply.
            // Either a failure or success together with HasPlayerData does.
            Assert.True(Engine.RunUntil(() => failure != null || succeeded && client.HasPlayerData, 20), "no login within 20 s, state " + client.ConnectionState);
            Assert.Null(failure);
            return client;
        }

        [Fact]
        public void LogInWithEmailAndPasswordReceivesThePlayerData()
        {
            var phases = new List<ClientController.LoginParameters.ELoginPhase>();
            ClientController client = LogIn(phases);

            Assert.Equal(ConnectionState.LoggedIn, client.ConnectionState);
            Assert.Equal(server.WebSocketUrl, client.ServerAddress);
            // The login phases must arrive exactly in this order and number.
            Assert.Equal(new[]
            {
                ClientController.LoginParameters.ELoginPhase.FetchingMaintenanceStatus,
                ClientController.LoginParameters.ELoginPhase.FetchingSiteConfig,
                ClientController.LoginParameters.ELoginPhase.Connecting,
                ClientController.LoginParameters.ELoginPhase.VersionCheck,
                ClientController.LoginParameters.ELoginPhase.Authenticating,
            }, phases);

            // Exactly one password login must reach the server.
            LoginWithPasswordMessage login = Assert.Single(server.ReceivedOf<LoginWithPasswordMessage>());
            Assert.Equal(GameServer.Email, login.Email);
            Assert.Equal(GameServer.Version, Assert.Single(server.ReceivedOf<ClientHelloMessage>()).ClientVersion);
            Assert.Equal(server.AccountId, client.LoginInfo.AccountId);
            Assert.Equal(GameServer.Email, client.LoginInfo.Email);

            PlayerData data = client.PlayerData;
            Assert.Equal(server.Player.Name, data.Name);
            Assert.Equal(server.Player.Gold, data.Gold);
            Assert.Equal(server.Player.Level, data.Level);
            Assert.Equal(server.Player.DeckList.Decks.Select(d => d.Name), data.DeckList.Decks.Select(d => d.Name));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ARequestsReplyReachesItThroughTheResponseTable()
        {
            ClientController client = LogIn();
            int packs = client.PlayerData.Inventory.CountOfTypeGuid(Item.CoreBoosterPack);

            // The server grants a pack; the client asks for its inventory.
            server.Player.Inventory.Add(new Item(new DBID(0x6000000000000099uL), Item.CoreBoosterPack));
            var warnings = new List<string>();
            // Warnings can be logged from any thread, so the list is guarded by a lock both here
            // and where it is read.
            Application.LogCallback listen = (message, stack, type) => { if (type == LogType.Warning) lock (warnings) warnings.Add(message); };
            Application.logMessageReceivedThreaded += listen;
            try
            {
                client.GetInventory();
                Assert.True(Engine.RunUntil(() => client.PlayerData.Inventory.CountOfTypeGuid(Item.CoreBoosterPack) == packs + 1, 10));
            }
            finally
            {
                // The handler is removed in finally, so a failed wait does not leave it attached
                // for later tests.
                Application.logMessageReceivedThreaded -= listen;
            }

            NetMessage request = server.Log.Last(r => r.EMessage == EMessage.GetInventory).Message;
            // The request carried a non-zero token, which is what lets its reply be matched.
            Assert.NotEqual(0uL, request.Token);
            lock (warnings)
                Assert.DoesNotContain(warnings, w => w.Contains("ResponseTable"));
            StandAloneClient.AssertNoErrors();
        }

        [Fact]
        public void ADroppedConnectionIsNoticedAndTheSessionRestored()
        {
            ClientController client = LogIn();
            int connections = server.ConnectionCount;
            states.Clear();
            ReconnectResponseMessage restored = null;
            // The callback stores the reconnect response so that the wait below can see it.
            client.OnReconnectSuccess = m => restored = m;

            // The server closes every open connection, and the client must notice within 10
            // seconds.
            server.CloseConnections();
            Assert.True(Engine.RunUntil(() => client.ConnectionState != ConnectionState.LoggedIn, 10), "the closed connection went unnoticed");
            Assert.True(client.IsReconnecting);
            // A request made while reconnecting waits in the reliable buffer.
            server.Player.Gold += 25;
            // Gold is raised on the server first; the request is made while the client is still
            // reconnecting.
            client.RetrievePlayerData(false);

            // The wait ends only when the reconnect has succeeded and the raised gold has arrived,
            // so the request made during the outage was answered.
            Assert.True(Engine.RunUntil(() => restored != null && client.PlayerData.Gold == server.Player.Gold, 20), "no reconnect, state " + client.ConnectionState);
            Assert.Equal(ConnectionState.LoggedIn, client.ConnectionState);
            // The reconnect opened exactly one new connection.
            Assert.Equal(connections + 1, server.ConnectionCount);
            Assert.Contains(ConnectionState.Reconnecting, states);
            Assert.Contains(ConnectionState.LoggingInReconnect, states);
            LoginWithReconnectTokenMessage reconnect = Assert.Single(server.ReceivedOf<LoginWithReconnectTokenMessage>());
            Assert.Equal(server.AccountId, reconnect.AccountId);
            // The reconnect response carries the server's reconnect token.
            Assert.Equal(server.ReconnectToken, restored.ReconnectToken);
            StandAloneClient.AssertNoErrors();
        }
    }
}
