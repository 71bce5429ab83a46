// Stand-in for the game's server: an HTTP and WebSocket listener on 127.0.0.1 that speaks the client's wire format with the client's own message classes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using BrisaTec.Util;

namespace BrisaTec.Ccg.ServerStandIn
{
    /// <summary>
    /// The game server the client logs in to, in memory. HTTP serves the site config (its
    /// FrontendServerAddress is this server's WebSocket), the maintenance status and the routes
    /// the parts add; the WebSocket carries text frames {"Seq":n,"EMessage":id,"Message":{...}}.
    /// Reliable messages are numbered and acknowledged both ways per session, so a reconnect
    /// resumes where the client left off. Frames are handled one at a time, server-wide. Each part
    /// (accounts, economy, play, social) registers its message handlers and HTTP routes in its own
    /// file; answers come from the project's shared server code and the account's state.
    /// </summary>
    public sealed partial class GameServer : IDisposable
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
            public Session Session;
        }

        /// <summary>One WebSocket connection.</summary>
        public sealed class Connection
        {
            public WebSocket Socket;
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
            public Session Session;
        }

        /// <summary>A client's session: made with its connection, kept with its account across reconnects.</summary>
        public sealed class Session
        {
            public Connection Connection;
            public Account Account;
            public ulong LastSentSeq;
            public ulong LastRecvSeq;
            public ulong ReconnectToken;
            /// <summary>Its connection closed without Log Out: offline to the others until a reconnect takes the session up.</summary>
            public bool Closed;
            // Reliable messages sent to the client (seq, frame), kept until acknowledged.
            public readonly List<KeyValuePair<ulong, string>> Unacknowledged = new List<KeyValuePair<ulong, string>>();
        }

        /// <summary>An account, held in memory.</summary>
        public sealed class Account
        {
            public DBID Id;
            public string Email;
            public string Password;
            public string LoginToken;
            public PlayerData Player;
            public Session Session;
            public bool Online { get { return Session != null && !Session.Closed; } }
        }

        private const Json.OptionFlags WireFlags = Json.OptionFlags.Transmit | Json.OptionFlags.DoNotMask;

        private readonly HttpListener listener;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object sync = new object();
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly List<Connection> connections = new List<Connection>();
        private readonly Dictionary<EMessage, Func<Session, NetMessage, Task>> handlers = new Dictionary<EMessage, Func<Session, NetMessage, Task>>();
        private readonly Dictionary<string, Func<HttpListenerContext, Task>> routes = new Dictionary<string, Func<HttpListenerContext, Task>>(StringComparer.OrdinalIgnoreCase);
        private ulong nextReconnectToken = 7001;
        private ulong nextAccountId = 0x4200000000000042uL;
        private int connectionCount;

        public readonly List<Account> Accounts = new List<Account>();

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }
        public string WebSocketUrl { get { return "ws://127.0.0.1:" + Port + "/ws/"; } }
        public string SiteConfigUrl { get { return BaseUrl + "SiteConfig"; } }
        public string MaintenanceStatusUrl { get { return BaseUrl + "maintenancestatus.json"; } }

        /// <summary>The first account (Email, Password).</summary>
        public Account Default { get { return Accounts[0]; } }
        public DBID AccountId { get { return Default.Id; } }
        public string LoginToken { get { return Default.LoginToken; } }
        public PlayerData Player { get { return Default.Player; } }
        public ulong ReconnectToken { get { return Default.Session != null ? Default.Session.ReconnectToken : 0; } }

        /// <summary>The game settings the server sends its clients (GameSettingsMessage).</summary>
        public readonly GameSettings Settings = new GameSettings();

        /// <summary>What /maintenancestatus.json answers.</summary>
        public bool IsGameAvailable = true;
        /// <summary>The announcement the greetings carry to every client.</summary>
        public TitleTextPair Announcement;
        /// <summary>What /maintenancestatus.json gives as its status text.</summary>
        public string MaintenanceStatus;

        /// <summary>Everything the clients sent, in order.</summary>
        public readonly ConcurrentQueue<Received> Log = new ConcurrentQueue<Received>();

        public int ConnectionCount { get { return Volatile.Read(ref connectionCount); } }

        /// <summary>A server on the given loopback port, or on a free one when port is 0.</summary>
        public GameServer(int port = 0)
        {
            // The first account organizes tournaments (every account takes part in them).
            CreateAccount(Email, Password, "ServerTester").Player.SetFlag(PlayerDataStatusFlags.TourneyOrganizer);

            for (int attempt = 0; ; attempt++)
            {
                Port = port;
                if (port == 0)
                {
                    var probe = new TcpListener(IPAddress.Loopback, 0);
                    probe.Start();
                    Port = ((IPEndPoint)probe.LocalEndpoint).Port;
                    probe.Stop();
                }
                listener = new HttpListener();
                listener.Prefixes.Add(BaseUrl);
                try
                {
                    listener.Start();
                    break;
                }
                catch (HttpListenerException) when (attempt < 5 && port == 0)
                {
                    listener.Close();
                }
            }

            routes["/SiteConfig"] = context =>
            {
                var config = new SiteConfig { FrontendServerAddress = WebSocketUrl, WebsiteBase = BaseUrl, CdnBase = BaseUrl, ApprovedLocales = Settings.ApprovedLocales };
                Respond(context, 200, Json.Write(config));
                return Task.CompletedTask;
            };
            routes["/maintenancestatus.json"] = context =>
            {
                Respond(context, 200, Json.Write(new MaintenanceModeStatus { IsGameAvailable = IsGameAvailable, Status = MaintenanceStatus }));
                return Task.CompletedTask;
            };
            handlers[EMessage.Hello] = (s, m) => Send(s, new GreetingsMessage(m.Token, "GameServer", Version, Announcement, DateTime.UtcNow), false);
            handlers[EMessage.Ping] = (s, m) => Send(s, new PingMessage_FeCl(((PingMessage_ClFe)m).Time), false);
            handlers[EMessage.SeqAck] = (s, m) =>
            {
                acknowledge(s, ((SeqAckMessage)m).Seq);
                return Task.CompletedTask;
            };
            registerAccounts();
            registerEconomy();
            registerPlay();
            registerSocial();
            // The gallery's full-size art (GameSettings.GalleryUrlFormat: {0} the size, {1} the art's
            // file): a blank picture for each art of the art database, in each size the client asks for.
            Settings.GalleryUrlFormat = BaseUrl + "gallery/{0}/{1}";
            byte[] blank = new UnityEngine.Texture2D(4, 4).EncodeToPNG();
            foreach (ArtData art in ArtDatabase.Instance.ArtByGuid.Values)
                foreach (int size in new[] { 1024, 2048, 4096 })
                    routes["/gallery/" + size + "/" + art.file + ".jpg"] = context =>
                    {
                        context.Response.Headers["Last-Modified"] = DateTime.UtcNow.Date.ToString("R");
                        if (context.Request.HttpMethod == "HEAD")
                        {
                            context.Response.ContentLength64 = blank.Length;
                            context.Response.Close();
                        }
                        else
                            Respond(context, 200, blank, "image/png");
                        return Task.CompletedTask;
                    };
            Task.Run(acceptLoop);
        }

        partial void registerAccounts();
        partial void registerEconomy();
        partial void registerPlay();
        partial void registerSocial();
        /// <summary>An accepted challenge becomes a game between the two accounts (the play part starts it).</summary>
        partial void startChallengeGame(PendingChallenge challenge);

        /// <summary>A new account whose PlayerData is made from DefaultPlayer, as a new account's is.</summary>
        public Account CreateAccount(string email, string password, string name)
        {
            PlayerSaveData save = PlayerSaveData.LoadDefaultPlayer();
            save.name = name;
            var player = new PlayerData();
            player.Clear();
            player.InitFromPlayerSave(save, new StandaloneServerSettings());
            player.TourneyState = new PlayerTourneyState();
            var account = new Account
            {
                Id = new DBID(nextAccountId++),
                Email = email,
                Password = password,
                LoginToken = "login-token-" + Guid.NewGuid().ToString("N"),
                Player = player,
            };
            player.AccountId = account.Id;
            player.Email = email;
            lock (sync)
                Accounts.Add(account);
            return account;
        }

        /// <summary>Binds a session to the account it logged in to, with a new reconnect token.</summary>
        public void BindSession(Session session, Account account)
        {
            lock (sync)
            {
                session.Account = account;
                session.ReconnectToken = nextReconnectToken++;
                account.Session = session;
            }
        }

        /// <summary>The messages of a kind the clients sent.</summary>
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
                Func<HttpListenerContext, Task> route;
                if (path == "/ws/" && context.Request.IsWebSocketRequest)
                {
                    HttpListenerWebSocketContext ws = await context.AcceptWebSocketAsync(null).ConfigureAwait(false);
                    await serveGame(new Connection { Socket = ws.WebSocket }).ConfigureAwait(false);
                }
                // A route ending in "/*" serves every file of its folder.
                else if (routes.TryGetValue(path, out route) || routes.TryGetValue(path.Substring(0, path.LastIndexOf('/') + 1) + "*", out route))
                {
                    await route(context).ConfigureAwait(false);
                }
                else
                {
                    Respond(context, 404, "{}");
                }
            }
            catch (Exception e)
            {
                XDebug.Log("GameServer: {0}", e.Message);
            }
        }

        public static void Respond(HttpListenerContext context, int status, string body, string contentType = "application/json")
        {
            Respond(context, status, Encoding.UTF8.GetBytes(body), contentType);
        }

        public static void Respond(HttpListenerContext context, int status, byte[] body, string contentType)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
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
            c.Session = new Session { Connection = c };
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
                    await gate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await handleFrame(c, frame).ConfigureAwait(false);
                    }
                    finally
                    {
                        gate.Release();
                    }
                }
            }
            catch (Exception)
            {
                // closed or aborted
            }
            lock (sync)
                connections.Remove(c);
            await connectionClosed(c).ConfigureAwait(false);
        }

        private async Task handleFrame(Connection c, string frame)
        {
            Dictionary<string, object> data;
            string error;
            if (!Json.Parse(frame, out data, out error) || data == null)
            {
                XDebug.LogError("GameServer: unreadable frame: {0}\n{1}", error, frame);
                return;
            }
            ulong seq = 0;
            int id;
            Json.TryGetValue(data, "Seq", out seq, out error);
            Json.TryGetValue(data, "EMessage", out id, out error);
            object raw;
            data.TryGetValue("Message", out raw);
            Session session = c.Session;
            var received = new Received { Seq = seq, EMessage = (EMessage)id, Message = raw as NetMessage, Session = session };
            if (received.Message == null)
            {
                XDebug.LogError("GameServer: frame without a message class: {0}", frame);
                return;
            }
            Log.Enqueue(received);

            if (seq != 0)
            {
                lock (sync)
                {
                    // A message sent again after a reconnect that had already arrived.
                    if (seq <= session.LastRecvSeq)
                        return;
                    session.LastRecvSeq = seq;
                }
                await Send(session, new SeqAckMessage(seq), false).ConfigureAwait(false);
            }

            Func<Session, NetMessage, Task> handler;
            if (handlers.TryGetValue(received.EMessage, out handler))
            {
                try
                {
                    await handler(c.Session, received.Message).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    XDebug.LogError("GameServer: {0} failed: {1}", received.EMessage, e);
                    await Send(c.Session, new ErrorMessage(received.Message.Token, "ServerError"), false).ConfigureAwait(false);
                }
            }
            else
            {
                XDebug.Log("GameServer: no handler for {0}", received.EMessage);
            }
        }

        /// <summary>Restores a session after a reconnect: this connection takes over the account's session.</summary>
        public bool AdoptSession(Connection c, DBID accountId, ulong reconnectToken, ulong lastRecvSeq, out ulong received)
        {
            received = 0;
            lock (sync)
            {
                Account account = Accounts.FirstOrDefault(a => a.Id == accountId);
                Session old = account != null ? account.Session : null;
                if (old == null || old.ReconnectToken != reconnectToken)
                    return false;
                old.Connection = c;
                old.Closed = false;
                c.Session = old;
                old.ReconnectToken = nextReconnectToken++;
                received = old.LastRecvSeq;
                acknowledge(old, lastRecvSeq);
                return true;
            }
        }

        /// <summary>Sends again what the session's client has not acknowledged.</summary>
        public async Task ResendUnacknowledged(Session s)
        {
            List<string> missed;
            lock (sync)
                missed = s.Unacknowledged.Select(u => u.Value).ToList();
            foreach (string frame in missed)
                await sendFrame(s.Connection, frame).ConfigureAwait(false);
        }

        private void acknowledge(Session s, ulong seq)
        {
            lock (sync)
                s.Unacknowledged.RemoveAll(u => u.Key <= seq);
        }

        /// <summary>Sends a message on the session's connection; a reliable one is numbered and kept until acknowledged.</summary>
        public async Task Send(Session s, NetMessage message, bool reliable)
        {
            string frame;
            lock (sync)
            {
                ulong seq = reliable ? ++s.LastSentSeq : 0;
                // The player data carries its daily missions as the shared code serializes them for the client.
                PlayerData data = (message as PlayerDataMessage)?.Data;
                SDailyMissionStateCollection missions = data?.DailyMissionStateCollection;
                if (missions != null)
                    data.DailyMissionStateCollection = SDailyMissionCollection.SerializeForClient(missions);
                frame = "{\"Seq\":" + seq + ",\"EMessage\":" + (int)message.EMessage + ",\"Message\":" + Json.Write<NetMessage>(message, WireFlags) + "}";
                if (missions != null)
                    data.DailyMissionStateCollection = missions;
                if (reliable)
                    s.Unacknowledged.Add(new KeyValuePair<ulong, string>(seq, frame));
            }
            if (s.Connection != null)
                await sendFrame(s.Connection, frame).ConfigureAwait(false);
        }

        /// <summary>Sends a reliable message to an account wherever it is logged in; nothing when it is not.</summary>
        public Task Push(Account account, NetMessage message)
        {
            Session s = account.Session;
            return s == null ? Task.CompletedTask : Send(s, message, true);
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
