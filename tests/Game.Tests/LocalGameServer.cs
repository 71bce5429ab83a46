// Test helper: a local stand-in for the game server on 127.0.0.1 (site config and maintenance status over HTTP, the game connection over WebSocket).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg.Tests
{
    /// <summary>
    /// One account on an HttpListener at a free loopback port. It speaks the client's wire format
    /// (text frames {"Seq":n,"EMessage":id,"Message":{...}}) and answers, with the messages' own
    /// classes, only what the tests use: Hello, LoginWithPassword, LoginWithReconnectToken,
    /// GetPlayerData, GetInventory and Ping. Reliable messages are numbered and acknowledged both
    /// ways so a reconnect can resume where the client left off.
    /// </summary>
    public sealed class LocalGameServer : IDisposable
    {
        public const string Email = "tester@example.com";
        public const string Password = "correct horse";
        public const string Version = "0.17.3.16";

        /// <summary>A message the client sent, as read by the server.</summary>
        public sealed class Received
        {
            public ulong Seq;
            public EMessage EMessage;
            public NetMessage Message;
        }

        private sealed class Connection
        {
            public WebSocket Socket;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        private const Json.OptionFlags WireFlags = Json.OptionFlags.Transmit | Json.OptionFlags.DoNotMask;

        private readonly HttpListener listener;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object sync = new object();
        private readonly List<Connection> connections = new List<Connection>();
        // Reliable messages sent to the client (seq, frame), kept until acknowledged.
        private readonly List<KeyValuePair<ulong, string>> unacknowledged = new List<KeyValuePair<ulong, string>>();
        private ulong lastSentSeq;
        private ulong lastRecvSeq;
        private int connectionCount;

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string WebSocketUrl { get { return "ws://127.0.0.1:" + Port + "/ws/"; } }
        public string SiteConfigUrl { get { return BaseUrl + "SiteConfig"; } }
        public string MaintenanceStatusUrl { get { return BaseUrl + "maintenancestatus.json"; } }

        public readonly DBID AccountId = new DBID(0x4200000000000042uL);
        public readonly string LoginToken = "login-token-" + Guid.NewGuid().ToString("N");
        public ulong ReconnectToken { get; private set; } = 7001;

        /// <summary>The account's data, built from DefaultPlayer as a new account's is.</summary>
        public readonly PlayerData Player;

        /// <summary>Everything the client sent, in order.</summary>
        public readonly ConcurrentQueue<Received> Log = new ConcurrentQueue<Received>();

        public int ConnectionCount { get { return Volatile.Read(ref connectionCount); } }

        public LocalGameServer()
        {
            PlayerSaveData save = PlayerSaveData.LoadDefaultPlayer();
            save.name = "ServerTester";
            Player = new PlayerData();
            Player.Clear();
            Player.InitFromPlayerSave(save, new StandaloneServerSettings());
            Player.AccountId = AccountId;

            for (int attempt = 0; ; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener = new HttpListener();
                listener.Prefixes.Add(BaseUrl);
                try
                {
                    listener.Start();
                    break;
                }
                catch (HttpListenerException) when (attempt < 5)
                {
                    listener.Close();
                }
            }
            Task.Run(acceptLoop);
        }

        /// <summary>The messages of a kind the client sent.</summary>
        public List<T> ReceivedOf<T>() where T : NetMessage
        {
            return Log.Select(r => r.Message).OfType<T>().ToList();
        }

        public bool HasReceived(EMessage emessage)
        {
            return Log.Any(r => r.EMessage == emessage);
        }

        /// <summary>The server ends every open game connection with a close frame.</summary>
        public void CloseConnections()
        {
            List<Connection> open;
            lock (sync)
            {
                open = connections.ToList();
                connections.Clear();
            }
            foreach (Connection c in open)
            {
                c.SendLock.Wait();
                try
                {
                    if (c.Socket.State == WebSocketState.Open)
                        c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Server closed", CancellationToken.None).Wait(2000);
                }
                catch (Exception)
                {
                }
                finally
                {
                    c.SendLock.Release();
                }
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            List<Connection> open;
            lock (sync)
            {
                open = connections.ToList();
                connections.Clear();
            }
            foreach (Connection c in open)
                c.Socket.Abort();
            listener.Close();
        }

        //----------------------------------------------------
        // HTTP
        //----------------------------------------------------

        private async Task acceptLoop()
        {
            while (!stop.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => serve(context));
            }
        }

        private async Task serve(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/ws/" && context.Request.IsWebSocketRequest)
                {
                    HttpListenerWebSocketContext ws = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
                    await serveGame(new Connection { Socket = ws.WebSocket }).ConfigureAwait(false);
                }
                else if (path == "/SiteConfig")
                {
                    var config = new SiteConfig { FrontendServerAddress = WebSocketUrl, WebsiteBase = BaseUrl, CdnBase = BaseUrl };
                    respond(context, 200, Json.Write(config));
                }
                else if (path == "/maintenancestatus.json")
                {
                    respond(context, 200, Json.Write(new MaintenanceModeStatus { IsGameAvailable = true }));
                }
                else
                {
                    respond(context, 404, "{}");
                }
            }
            catch (Exception e)
            {
                XDebug.Log("LocalGameServer: {0}", e.Message);
            }
        }

        private static void respond(HttpListenerContext context, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        //----------------------------------------------------
        // The game connection
        //----------------------------------------------------

        private async Task serveGame(Connection c)
        {
            Interlocked.Increment(ref connectionCount);
            lock (sync)
                connections.Add(c);
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            try
            {
                while (c.Socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
                {
                    WebSocketReceiveResult result = await c.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    string frame = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    await handleFrame(c, frame).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
                // closed or aborted
            }
            lock (sync)
                connections.Remove(c);
        }

        private async Task handleFrame(Connection c, string frame)
        {
            Dictionary<string, object> data;
            string error;
            if (!Json.Parse(frame, out data, out error) || data == null)
            {
                XDebug.LogError("LocalGameServer: unreadable frame: {0}\n{1}", error, frame);
                return;
            }
            ulong seq = 0;
            int id;
            Json.TryGetValue(data, "Seq", out seq, out error);
            Json.TryGetValue(data, "EMessage", out id, out error);
            object raw;
            data.TryGetValue("Message", out raw);
            var received = new Received { Seq = seq, EMessage = (EMessage)id, Message = raw as NetMessage };
            if (received.Message == null)
            {
                XDebug.LogError("LocalGameServer: frame without a message class: {0}", frame);
                return;
            }
            Log.Enqueue(received);

            if (seq != 0)
            {
                lock (sync)
                {
                    // A message sent again after a reconnect that had already arrived.
                    if (seq <= lastRecvSeq)
                        return;
                    lastRecvSeq = seq;
                }
                await send(c, new SeqAckMessage(seq), false).ConfigureAwait(false);
            }

            NetMessage m = received.Message;
            switch (received.EMessage)
            {
                case EMessage.Hello:
                    await send(c, new GreetingsMessage(m.Token, "LocalGameServer", Version, default(TitleTextPair), DateTime.UtcNow), false).ConfigureAwait(false);
                    break;
                case EMessage.LoginWithPassword:
                    var login = (LoginWithPasswordMessage)m;
                    if (login.Email == Email && login.Password != null && Encoding.UTF8.GetString(login.Password) == Password)
                        await send(c, new LoginResponseMessage(m.Token, AccountId, login.RememberMe ? LoginToken : null, ReconnectToken, false), false).ConfigureAwait(false);
                    else
                        await send(c, new ErrorMessage(m.Token, "InvalidLogin"), false).ConfigureAwait(false);
                    break;
                case EMessage.LoginWithReconnectToken:
                    await reconnect(c, (LoginWithReconnectTokenMessage)m).ConfigureAwait(false);
                    break;
                case EMessage.GetPlayerData:
                    await send(c, new PlayerDataMessage(m.Token, Player), true).ConfigureAwait(false);
                    break;
                case EMessage.GetInventory:
                    await send(c, new InventoryGetResponse_FeCl(m.Token, Player.Inventory), true).ConfigureAwait(false);
                    break;
                case EMessage.Ping:
                    await send(c, new PingMessage_FeCl(((PingMessage_ClFe)m).Time), false).ConfigureAwait(false);
                    break;
                case EMessage.SeqAck:
                    acknowledge(((SeqAckMessage)m).Seq);
                    break;
            }
        }

        /// <summary>Restores the session: the client learns what arrived, and gets again what it missed.</summary>
        private async Task reconnect(Connection c, LoginWithReconnectTokenMessage m)
        {
            if (m.AccountId != AccountId || m.ReconnectToken != ReconnectToken)
            {
                await send(c, new ErrorMessage(m.Token, "InvalidReconnectToken"), false).ConfigureAwait(false);
                return;
            }
            ulong received;
            List<string> missed;
            lock (sync)
            {
                ReconnectToken++;
                received = lastRecvSeq;
                acknowledge(m.LastRecvSeq);
                missed = unacknowledged.Select(u => u.Value).ToList();
            }
            await send(c, new ReconnectResponseMessage(m.Token, received, ReconnectToken), false).ConfigureAwait(false);
            foreach (string frame in missed)
                await sendFrame(c, frame).ConfigureAwait(false);
        }

        private void acknowledge(ulong seq)
        {
            lock (sync)
                unacknowledged.RemoveAll(u => u.Key <= seq);
        }

        private async Task send(Connection c, NetMessage message, bool reliable)
        {
            string frame;
            lock (sync)
            {
                ulong seq = reliable ? ++lastSentSeq : 0;
                frame = "{\"Seq\":" + seq + ",\"EMessage\":" + (int)message.EMessage + ",\"Message\":" + Json.Write<NetMessage>(message, WireFlags) + "}";
                if (reliable)
                    unacknowledged.Add(new KeyValuePair<ulong, string>(seq, frame));
            }
            await sendFrame(c, frame).ConfigureAwait(false);
        }

        private static async Task sendFrame(Connection c, string frame)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(frame);
            await c.SendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (c.Socket.State == WebSocketState.Open)
                    await c.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // the connection went away; a reliable message waits for the reconnect
            }
            finally
            {
                c.SendLock.Release();
            }
        }
    }
}
