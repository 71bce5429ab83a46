/*
 * Manages one WebSocket connection at a time, with each attempt held in its own Session. Connect
 * checks the URL, aborts any earlier session and starts runSession on the thread pool. runSession
 * connects through connectSocket, starts sendLoop and then, if the main thread has not closed the
 * session, runs receiveLoop. Frames travel through the session's queues as text, so the main
 * thread builds them in Send and parses them in ReceiveMessage. Session state is an int read and
 * swapped with Volatile and Interlocked by both threads, and Close only marks it Closed; the
 * background tasks then finish the close and dispose the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Connects, sends and receives on background tasks; the main thread polls ReceiveMessage and
    /// reads the IsConnected / IsClosed state. Each WebSocket text frame holds one message:
    /// {"Seq":7,"EMessage":162,"Message":{...}} where Seq is the reliable sequence number (0 for
    /// unreliable messages) and Message the message's own JSON (with "$type" naming its class;
    /// without it the class is looked up from the EMessage id). Messages are serialized and
    /// parsed on the main thread; the background tasks only move text.
    /// </summary>
    public class ClientServerConnection : INetSocket, IDisposable
    {
        /// <summary>
        /// Started means only that the background attempt has begun. Success shows up later as
        /// IsConnected, and failure as IsClosed with LastError set.
        /// </summary>
        public enum ConnectResult
        {
            Started,
            BadURI,
        }

        /// <summary>A received message and its reliable sequence number (0 if unreliable); Message is null when nothing is waiting.</summary>
        public struct MessageDesc
        {
            public NetMessage Message;
            public ulong Seq;

            public MessageDesc(NetMessage message, ulong seq)
            {
                Message = message;
                Seq = seq;
            }
        }

        /// <summary>Debug aid: connection attempts wait until this time (used to simulate a slow reconnect).</summary>
        public static DateTime DebugDelayConnectUntilTime = DateTime.MinValue;

        private const Json.OptionFlags WireFlags = Json.OptionFlags.Transmit | Json.OptionFlags.DoNotMask;
        /// <summary>
        /// This is the size of each ReceiveAsync read, not a limit on message size. Larger messages
        /// are assembled across reads, so a 40 KB message needs at least three.
        /// </summary>
        private const int ReceiveBufferSize = 16 * 1024;
        /// <summary>
        /// Caps how long sendLoop waits for CloseOutputAsync. When it expires the linked token
        /// cancels, and sendLoop's catch swallows the exception.
        /// </summary>
        private static readonly TimeSpan CloseHandshakeTimeout = TimeSpan.FromSeconds(2);

        private enum State
        {
            Idle,
            Connecting,
            Open,
            Closed,
        }

        /// <summary>One connection attempt and everything that belongs to it; a new Connect makes a new session.</summary>
        private class Session
        {
            /// <summary>
            /// Cancelled by an abortive Close and at the end of sendLoop. It is also the parent of
            /// the connect and close-handshake timeouts.
            /// </summary>
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            /// <summary>
            /// Filled by receiveLoop on a background thread and drained by ReceiveMessage on the
            /// main thread.
            /// </summary>
            public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
            /// <summary>
            /// Because the channel is unbounded, TryWrite fails only once the writer has been
            /// completed. Completing the writer is what tells sendLoop to finish.
            /// </summary>
            public readonly Channel<string> Outgoing = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
            /// <summary>
            /// Set inside runSession. It stays null if the session fails before reaching that
            /// point, which is why the cleanup checks for null.
            /// </summary>
            public ClientWebSocket Socket;
            public HttpMessageInvoker Invoker;
            /// <summary>
            /// Kept as an int rather than the enum so that Volatile and Interlocked can operate on
            /// it.
            /// </summary>
            private int state = (int)State.Connecting;

            public State State
            {
                get { return (State)Volatile.Read(ref state); }
                set { Volatile.Write(ref state, (int)value); }
            }

            /// <summary>Connecting -> Open, unless the main thread closed the session meanwhile.</summary>
            public bool TryOpen()
            {
                // Only one side wins. If Close has already set Closed, this returns false and the
                // receive loop never starts. Otherwise a later Close still sets Closed, and
                // receiveLoop checks that on every pass.
                return Interlocked.CompareExchange(ref state, (int)State.Open, (int)State.Connecting) == (int)State.Connecting;
            }
            /// <summary>
            /// Written by Close before the outgoing channel is completed, and read by sendLoop
            /// after it drains.
            /// </summary>
            public volatile bool Graceful;
        }

        /// <summary>
        /// Replaced on each Connect. Every background task works on the Session it was handed, not
        /// on this field.
        /// </summary>
        private Session session;
        /// <summary>
        /// Set by connectSocket when a TCP connect succeeds. It stays Unknown until then.
        /// </summary>
        private AddressFamily addressFamily = AddressFamily.Unknown;

        /// <summary>Address family tried first; null lets the resolver's order decide.</summary>
        public AddressFamily? PreferredAddressFamily { get; set; }

        /// <summary>
        /// Read once per Connect. It covers the whole ConnectAsync call, including the address
        /// lookup and socket connects in connectSocket, but not the debug delay.
        /// </summary>
        public TimeSpan ConnectTimeout { get; set; }

        /// <summary>Address family of the last connection that succeeded.</summary>
        public AddressFamily AddressFamily { get { return addressFamily; } }

        /// <summary>
        /// Set only for a URL that passes validation, so a BadURI result leaves the previous Url in
        /// place.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>Why the last connection closed or failed, null if it has not.</summary>
        public string LastError { get; private set; }

        public bool IsConnected
        {
            get
            {
                // The field is copied once so that the null check and the state read see the same
                // session.
                Session s = session;
                return s != null && s.State == State.Open;
            }
        }

        /// <summary>True when there is no connection and none is being made (never connected, failed, or closed).</summary>
        public bool IsClosed
        {
            get
            {
                // While a session is Connecting, both IsConnected and IsClosed are false.
                Session s = session;
                return s == null || s.State == State.Closed || s.State == State.Idle;
            }
        }

        public ClientServerConnection()
        {
            // Changing this affects only Connect calls made afterwards.
            ConnectTimeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Starts connecting to url (ws:// or wss://) on a background task, dropping any current
        /// connection. validateServerCertificate checks the server's certificate for wss (null
        /// accepts what the system accepts).
        /// </summary>
        public ConnectResult Connect(string url, RemoteCertificateValidationCallback validateServerCertificate)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            {
                // This returns before Close, so a bad URL leaves any current connection running.
                LastError = "BadURI: " + url;
                return ConnectResult.BadURI;
            }

            // Aborts the previous session, so frames still queued on it are discarded.
            Close(false);

            Url = url;
            LastError = null;
            var s = new Session();
            session = s;
            // Both values are captured now, so changing the properties later does not alter an
            // attempt already running.
            AddressFamily? preferred = PreferredAddressFamily;
            TimeSpan timeout = ConnectTimeout;
            // Not awaited. The outcome reaches the main thread only through session state and
            // LastError.
            Task.Run(() => runSession(s, uri, validateServerCertificate, preferred, timeout));
            return ConnectResult.Started;
        }

        /// <summary>
        /// Closes the connection. graceful sends what is queued and a close frame first (in the
        /// background); otherwise the socket is aborted. The connection counts as closed at once.
        /// </summary>
        public void Close(bool graceful)
        {
            Session s = session;
            // With no session or one already closed, Close does nothing, so repeated calls have no
            // further effect.
            if (s == null || s.State == State.Closed)
            {
                return;
            }
            s.Graceful = graceful;
            // Closed is set at once, so IsClosed turns true and enqueue drops new frames even
            // while sendLoop is still draining.
            s.State = State.Closed;
            // Completing the writer lets sendLoop send what is already queued and then leave its
            // loop.
            s.Outgoing.Writer.TryComplete();
            if (!graceful)
            {
                // Cancelling the token makes any pending connect, send or receive throw, so no
                // close handshake is attempted.
                s.Cancel.Cancel();
            }
        }

        public void Dispose()
        {
            Close(false);
            // With the session cleared, IsClosed is true and ReceiveMessage returns empty, even if
            // frames were still waiting.
            session = null;
        }

        //----------------------------------------------------
        // Sending (INetSocket)
        //----------------------------------------------------

        public string GetSerializedMessageAsString(NetMessage message)
        {
            // Serialization runs on the calling thread, not on a background task.
            return Json.Write<NetMessage>(message, WireFlags);
        }

        public void Send(NetMessage message, ulong seq)
        {
            // A null message is reported through Verify and nothing is sent.
            if (!XDebug.Verify(message != null, XDebug.PG))
            {
                return;
            }
            enqueue(buildFrame(message.EMessage, seq, GetSerializedMessageAsString(message)));
        }

        public void SendUnreliable(NetMessage message)
        {
            // Sequence number 0 marks the message as unreliable in the frame.
            Send(message, 0);
        }

        public void SendPreserialized(NetMessageNode messageNode)
        {
            if (!XDebug.Verify(messageNode != null, XDebug.PG))
            {
                return;
            }
            // The node's Seq and serialized text are used as they are, so no serialization happens
            // here.
            enqueue(buildFrame(messageNode.EMessage, messageNode.Seq, messageNode.SerializedMessage));
        }

        private static string buildFrame(EMessage emessage, ulong seq, string serializedMessage)
        {
            // The extra 48 characters are only a capacity hint for the wrapper, and StringBuilder
            // grows if a long sequence number needs more.
            var strb = new StringBuilder(serializedMessage.Length + 48);
            strb.Append("{\"Seq\":").Append(seq);
            // The message id is written as its integer value, which TryParseFrame reads back with
            // a cast.
            strb.Append(",\"EMessage\":").Append((int)emessage);
            strb.Append(",\"Message\":").Append(serializedMessage);
            strb.Append('}');
            return strb.ToString();
        }

        private void enqueue(string frame)
        {
            Session s = session;
            // Frames are accepted while Connecting. They wait in the channel and sendLoop sends
            // them once ConnectAsync completes.
            if (s == null || s.State == State.Closed || s.State == State.Idle || !s.Outgoing.Writer.TryWrite(frame))
            {
                XDebug.LogWarning("ClientServerConnection: not connected, message dropped");
            }
        }

        //----------------------------------------------------
        // Receiving
        //----------------------------------------------------

        /// <summary>
        /// The next received message, or a MessageDesc with a null Message when none is waiting.
        /// Frames that cannot be read are logged and skipped.
        /// </summary>
        public MessageDesc ReceiveMessage()
        {
            Session s = session;
            if (s == null)
            {
                // No session gives an empty MessageDesc, the same as an empty queue.
                return new MessageDesc();
            }
            string frame;
            // Unreadable frames are skipped so one bad frame does not stall the queue. Each call
            // returns at most one message.
            while (s.Received.TryDequeue(out frame))
            {
                MessageDesc desc;
                string error;
                if (TryParseFrame(frame, out desc, out error))
                {
                    return desc;
                }
                XDebug.LogWarning("ClientServerConnection: dropped unreadable message: {0}\n{1}", error, frame);
            }
            return new MessageDesc();
        }

        /// <summary>
        /// Static cache of the Json.TryGetValue method, shared by every connection and filled on
        /// first use.
        /// </summary>
        private static MethodInfo tryGetValueMethod;

        /// <summary>Reads one frame: the sequence number, the id and the message as its class.</summary>
        public static bool TryParseFrame(string frame, out MessageDesc desc, out string error)
        {
            desc = new MessageDesc();
            Dictionary<string, object> data;
            if (!Json.Parse(frame, out data, out error))
            {
                return false;
            }
            // A valid JSON text whose top level is not an object leaves data null.
            if (data == null)
            {
                error = "frame is not an object";
                return false;
            }

            ulong seq = 0;
            object seqValue;
            // A Seq that is missing or null counts as 0. A Seq that is present but cannot be read
            // as a ulong rejects the frame.
            if (data.TryGetValue("Seq", out seqValue) && seqValue != null && !Json.TryGetValue(data, "Seq", out seq, out error))
            {
                return false;
            }

            object raw;
            if (!data.TryGetValue("Message", out raw) || raw == null)
            {
                error = "frame without a message";
                return false;
            }

            // A message naming its class ("$type") was already read as that class.
            var message = raw as NetMessage;
            if (message == null)
            {
                int id;
                // The id comes from the wrapper first and otherwise from inside the message body.
                // For example, a frame with no outer EMessage but Message {"EMessage":162} still
                // yields 162.
                if (!Json.TryGetValue(data, "EMessage", out id, out error))
                {
                    var body = raw as Dictionary<string, object>;
                    if (body == null || !Json.TryGetValue(body, "EMessage", out id, out error))
                    {
                        return false;
                    }
                }
                // The int is cast without a range check. GetReceivedType decides whether the id is
                // known, and a null type rejects the frame.
                var emessage = (EMessage)id;
                Type type = NetMessage.GetReceivedType(emessage);
                if (type == null)
                {
                    error = "no message class for " + emessage;
                    return false;
                }
                if (tryGetValueMethod == null)
                {
                    tryGetValueMethod = typeof(Json).GetMethod("TryGetValue");
                }
                // The array mirrors TryGetValue's parameters (data, key, out value, out error).
                // After Invoke, the out values are read back from slots 2 and 3.
                object[] args = { data, "Message", null, null };
                bool ok = (bool)tryGetValueMethod.MakeGenericMethod(type).Invoke(null, args);
                if (!ok)
                {
                    error = (string)args[3];
                    return false;
                }
                message = (NetMessage)args[2];
                if (message == null)
                {
                    error = "null message";
                    return false;
                }
                // The id from the frame replaces whatever EMessage the deserialized body held.
                message.EMessage = emessage;
            }

            desc = new MessageDesc(message, seq);
            error = null;
            return true;
        }

        //----------------------------------------------------
        // Background work
        //----------------------------------------------------

        private async Task runSession(Session s, Uri uri, RemoteCertificateValidationCallback validate, AddressFamily? preferred, TimeSpan timeout)
        {
            Task sending = null;
            try
            {
                // With the default MinValue the delay is negative and there is no wait. For
                // example, a time 2.5 seconds ahead waits 2.5 seconds unless an abort cancels it.
                TimeSpan delay = DebugDelayConnectUntilTime - DateTime.UtcNow;
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, s.Cancel.Token).ConfigureAwait(false);
                }

                // The custom connect callback is what applies the preferred address order and
                // records the family. Proxies are bypassed.
                var handler = new SocketsHttpHandler
                {
                    ConnectCallback = (context, ct) => new ValueTask<Stream>(connectSocket(context.DnsEndPoint, preferred, ct)),
                    UseProxy = false,
                };
                if (validate != null)
                {
                    handler.SslOptions.RemoteCertificateValidationCallback = validate;
                }
                s.Invoker = new HttpMessageInvoker(handler);
                s.Socket = new ClientWebSocket();

                using (var connectCancel = CancellationTokenSource.CreateLinkedTokenSource(s.Cancel.Token))
                {
                    // Either an abortive Close or the timeout cancels the connect. Both throw into
                    // the catch below.
                    connectCancel.CancelAfter(timeout);
                    await s.Socket.ConnectAsync(uri, s.Invoker, connectCancel.Token).ConfigureAwait(false);
                }

                // Sending starts even when the main thread closed meanwhile: a graceful close
                // still delivers what was queued.
                sending = sendLoop(s);
                // When TryOpen fails, cleanup still awaits sendLoop, so a graceful close delivers
                // frames queued during the connect.
                if (s.TryOpen())
                {
                    await receiveLoop(s).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Failures after the main thread has closed the session are expected and are not
                // recorded in LastError.
                if (s.State != State.Closed)
                {
                    LastError = describe(e);
                    XDebug.Log("ClientServerConnection to {0} failed: {1}", uri, LastError);
                }
            }

            // Every path ends with Closed and a completed writer, so IsClosed becomes true and
            // sendLoop is released even after a server close or a failure.
            s.State = State.Closed;
            s.Outgoing.Writer.TryComplete();
            if (sending != null)
            {
                // sendLoop is awaited before the socket is disposed so it never uses a disposed
                // socket.
                await sending.ConfigureAwait(false);
            }
            if (s.Socket != null)
            {
                s.Socket.Abort();
                s.Socket.Dispose();
            }
            if (s.Invoker != null)
            {
                s.Invoker.Dispose();
            }
        }

        private async Task<Stream> connectSocket(DnsEndPoint endPoint, AddressFamily? preferred, CancellationToken ct)
        {
            IPAddress[] addresses;
            IPAddress literal;
            if (IPAddress.TryParse(endPoint.Host, out literal))
            {
                // A literal IP address skips the DNS lookup.
                addresses = new[] { literal };
            }
            else
            {
                addresses = await Dns.GetHostAddressesAsync(endPoint.Host, ct).ConfigureAwait(false);
            }
            if (preferred.HasValue)
            {
                // Addresses of the preferred family come first, and both groups keep the
                // resolver's order. For example, [v6a, v4a, v6b] with IPv4 preferred becomes [v4a,
                // v6a, v6b].
                var ordered = new List<IPAddress>();
                foreach (IPAddress a in addresses)
                {
                    if (a.AddressFamily == preferred.Value)
                    {
                        ordered.Add(a);
                    }
                }
                foreach (IPAddress a in addresses)
                {
                    if (a.AddressFamily != preferred.Value)
                    {
                        ordered.Add(a);
                    }
                }
                addresses = ordered.ToArray();
            }

            Exception last = null;
            foreach (IPAddress address in addresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(new IPEndPoint(address, endPoint.Port), ct).ConfigureAwait(false);
                    // Only a successful connect updates the family that AddressFamily reports.
                    addressFamily = address.AddressFamily;
                    // The stream owns the socket, so disposing the stream also closes the socket.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    socket.Dispose();
                    last = e;
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
            // An empty address list has no recorded error, so HostNotFound is thrown instead.
            throw last ?? new SocketException((int)SocketError.HostNotFound);
        }

        private async Task receiveLoop(Session s)
        {
            var buffer = new byte[ReceiveBufferSize];
            var message = new MemoryStream();
            // The loop checks both the session state and the socket state. A graceful Close only
            // ends it once sendLoop cancels the pending ReceiveAsync.
            while (s.State == State.Open && s.Socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await s.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), s.Cancel.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // After a server close, runSession marks the session closed, and sendLoop sees
                    // CloseReceived and answers the handshake.
                    LastError = string.Format("Closed by server: {0} {1}", result.CloseStatus, result.CloseStatusDescription);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // Binary messages are read but discarded. GetBuffer avoids a copy, and
                        // Length limits decoding to the bytes actually written.
                        s.Received.Enqueue(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    }
                    // Resetting the length keeps the buffer's capacity for the next message.
                    message.SetLength(0);
                }
            }
        }

        /// <summary>
        /// Sends queued frames until the queue is completed (the connection closed), then ends the
        /// WebSocket handshake unless the close was an abort, and stops the receive loop.
        /// </summary>
        private static async Task sendLoop(Session s)
        {
            try
            {
                ChannelReader<string> reader = s.Outgoing.Reader;
                // This returns false only once the writer is completed and the channel is empty,
                // so every queued frame is sent first.
                while (await reader.WaitToReadAsync(s.Cancel.Token).ConfigureAwait(false))
                {
                    string frame;
                    while (reader.TryRead(out frame))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(frame);
                        await s.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, s.Cancel.Token).ConfigureAwait(false);
                    }
                }

                WebSocketState state = s.Socket.State;
                // The handshake runs for a graceful close or a close the server started, and only
                // while the socket can still send a close frame.
                if ((s.Graceful || state == WebSocketState.CloseReceived) && (state == WebSocketState.Open || state == WebSocketState.CloseReceived))
                {
                    using (var closeCancel = CancellationTokenSource.CreateLinkedTokenSource(s.Cancel.Token))
                    {
                        closeCancel.CancelAfter(CloseHandshakeTimeout);
                        await s.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Client closed", closeCancel.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                // aborted or lost: the connection is closed either way
            }
            s.State = State.Closed;
            // Cancelling here ends any ReceiveAsync still waiting in receiveLoop, which would
            // otherwise wait for the server.
            s.Cancel.Cancel();
        }

        private static string describe(Exception e)
        {
            // Unwraps wrapper exceptions down to the root cause. For example, a WebSocketException
            // around a SocketException is described as "SocketException: ...".
            while (e.InnerException != null && (e is WebSocketException || e is HttpRequestException || e is AggregateException))
            {
                e = e.InnerException;
            }
            return e.GetType().Name + ": " + e.Message;
        }
    }
}
