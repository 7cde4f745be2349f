/*
 * Runs a small WebSocket server on a raw TcpListener so companion apps can connect, authenticate
 * and exchange JSON text. Start binds a port and launches an accept loop. Each accepted socket
 * gets its own task that reads the HTTP head, checks the upgrade and the token, answers the
 * handshake, then registers a Client and runs a receive loop beside a send loop. Received text is
 * queued in _inbound for the main thread to pull. Send and Broadcast only enqueue into a client's
 * Outbox and signal its semaphore, so socket writes for one client happen only on that client's
 * send loop. Stop cancels the shared token, closes the listener and aborts every registered
 * socket.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace PeakCompanion.Bridge
{
    /// <summary>
    /// 本地 WebSocket 桥接：伴侣 App 作为客户端连入 ws://HOST:PORT/。
    /// Sockets run on pool threads. Received text frames wait in a queue that the main thread
    /// drains through TryDequeue; sends go through a per-client outbox, so any thread may call
    /// Send and Broadcast.
    /// </summary>
    public sealed class LocalBridgeServer
    {
        /// <summary>A busy port moves at most this many ports up, when fallback is allowed.</summary>
        private const int PortShiftRange = 10;
        /// <summary>
        /// The fixed value the WebSocket handshake appends to the client's Sec-WebSocket-Key before
        /// SHA-1 hashing; clients reject an upgrade whose Sec-WebSocket-Accept was not built from
        /// it.
        /// </summary>
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// One received text message, tagged with the sending client's id so a reply can go back
        /// through Send.
        /// </summary>
        public readonly struct Inbound
        {
            public Inbound(int clientId, string text) { ClientId = clientId; Text = text; }
            public int ClientId { get; }
            public string Text { get; }
        }

        /// <summary>
        /// Per-connection state. Outbox and Pending work as a pair: every Post adds one string and
        /// one semaphore count, and the send loop waits on the count and then drains the queue.
        /// </summary>
        private sealed class Client
        {
            public int Id;
            public WebSocket Socket;
            public readonly ConcurrentQueue<string> Outbox = new ConcurrentQueue<string>();
            /// <summary>
            /// Starts at zero so the send loop blocks until the first Post; connection teardown
            /// releases it once more so a waiting send loop wakes and sees that the client is gone.
            /// </summary>
            public readonly SemaphoreSlim Pending = new SemaphoreSlim(0);
        }

        private readonly ManualLogSource _log;
        private readonly string _token;
        /// <summary>
        /// Holds only fully upgraded connections. Broadcast and ClientCount read it from any
        /// thread, while the connection tasks and Stop write it.
        /// </summary>
        private readonly ConcurrentDictionary<int, Client> _clients = new ConcurrentDictionary<int, Client>();
        private readonly ConcurrentQueue<Inbound> _inbound = new ConcurrentQueue<Inbound>();
        private TcpListener _listener;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Incremented with Interlocked, so ids start at 1 and stay unique across concurrent
        /// accepts and across restarts of this object.
        /// </summary>
        private int _nextClientId;
        private int _authRejections;

        public LocalBridgeServer(string host, int port, string token, ManualLogSource log)
        {
            // A blank host falls back to IPv4 loopback, so by default only this machine can reach
            // the server.
            Host = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
            ConfiguredPort = port;
            Port = port;
            // A null token is treated as empty, which switches the handshake to loopback-only
            // admission.
            _token = token ?? string.Empty;
            _log = log;
        }

        public string Host { get; }
        public int ConfiguredPort { get; }
        public int Port { get; private set; }
        /// <summary>
        /// Stop does not reset Port, so this reports false while stopped even if Port still holds a
        /// shifted value.
        /// </summary>
        public bool PortAutoShifted => IsListening && Port != ConfiguredPort;
        public bool IsListening { get; private set; }
        public int ClientCount => _clients.Count;
        public string WebSocketUrl => $"ws://{Host}:{Port}/";
        public string LastStartupError { get; private set; }
        public string LastAuthError { get; private set; }
        public int AuthRejectionCount => Volatile.Read(ref _authRejections);

        /// <summary>
        /// Binds ConfiguredPort, or with allowFallback the first free one of the ten after it.
        /// On failure LastStartupError says why and IsListening stays false.
        /// </summary>
        public bool Start(bool allowFallback)
        {
            // Stopping first tears down any previous listener, token and clients, so calling Start
            // again rebinds without leaving the old accept loop running.
            Stop();
            LastStartupError = null;
            IPAddress address;
            try
            {
                address = ResolveBindAddress(Host);
            }
            catch (Exception ex)
            {
                LastStartupError = $"无法解析监听地址 {Host}: {ex.Message}";
                _log?.LogError("[Bridge] " + LastStartupError);
                return false;
            }

            // The range is inclusive and capped at 65535. ConfiguredPort 8765 with fallback tries
            // 8765 through 8775, while 65530 tries only 65530 through 65535; without fallback only
            // ConfiguredPort is tried.
            int last = allowFallback ? Math.Min(65535, ConfiguredPort + PortShiftRange) : ConfiguredPort;
            for (int port = ConfiguredPort; port <= last; port++)
            {
                var listener = new TcpListener(address, port);
                try
                {
                    listener.Start();
                }
                catch (SocketException ex)
                {
                    // If every port fails, this message about the last port tried is the one
                    // logged below and left in LastStartupError.
                    LastStartupError = $"端口 {port} 无法监听: {ex.Message}";
                    continue;
                }

                _listener = listener;
                Port = port;
                IsListening = true;
                LastStartupError = null;
                // Each start gets a fresh token source. The accept loop and every connection task
                // share its token, so cancelling it in Stop ends them all.
                _cts = new CancellationTokenSource();
                // Not awaited: Start returns as soon as the port is bound, and the loop ends when
                // the listener stops or the token is cancelled.
                _ = AcceptLoopAsync(listener, _cts.Token);
                _log?.LogInfo(PortAutoShifted
                    ? $"[Bridge] 端口 {ConfiguredPort} 被占用，已顺延监听 {WebSocketUrl}"
                    : $"[Bridge] 正在监听 {WebSocketUrl}");
                return true;
            }

            _log?.LogError("[Bridge] 启动失败: " + LastStartupError);
            return false;
        }

        public void Stop()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts = null;
            }
            if (_listener != null)
            {
                // Stopping the listener makes a pending AcceptTcpClientAsync throw, which the
                // accept loop takes as its signal to exit.
                try { _listener.Stop(); } catch { }
                _listener = null;
            }
            IsListening = false;
            foreach (Client c in _clients.Values)
            {
                // Abort drops the connection without a close handshake; pending receives then
                // fail, and each connection task runs its cleanup.
                try { c.Socket.Abort(); } catch { }
            }
            _clients.Clear();
        }

        public bool TryDequeue(out Inbound message) => _inbound.TryDequeue(out message);

        public void Send(int clientId, string json)
        {
            if (_clients.TryGetValue(clientId, out Client c)) Post(c, json);
        }

        public void Broadcast(string json)
        {
            // Enumerating the concurrent dictionary does not block connects or disconnects, so a
            // client added during the loop may or may not get this message.
            foreach (Client c in _clients.Values) Post(c, json);
        }

        private static void Post(Client c, string json)
        {
            c.Outbox.Enqueue(json);
            // Each queued message adds one count. The send loop can drain several messages on one
            // wake, so leftover counts later wake it to an empty queue, which does no harm.
            c.Pending.Release();
        }

        private static IPAddress ResolveBindAddress(string host)
        {
            // Literal IPv4 or IPv6 addresses are used as given, and "localhost" maps to IPv4
            // loopback without a DNS lookup.
            if (IPAddress.TryParse(host, out IPAddress ip)) return ip;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return IPAddress.Loopback;
            // Any other name uses the first address DNS returns; an empty answer throws, which
            // Start catches and reports as a resolve failure.
            return Dns.GetHostAddresses(host)[0];
        }

        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient tcp;
                try
                {
                    // Any failure here, including cancellation or a stopped listener, ends the
                    // loop instead of retrying.
                    tcp = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    break;
                }
                _ = ServeClientAsync(tcp, ct);
            }
        }

        private async Task ServeClientAsync(TcpClient tcp, CancellationToken ct)
        {
            Client client = null;
            try
            {
                NetworkStream stream = tcp.GetStream();
                string request = await ReadHttpHeadAsync(stream, ct).ConfigureAwait(false);
                IPAddress remote = (tcp.Client.RemoteEndPoint as IPEndPoint)?.Address;
                // A peer that closes early or sends an oversized head is dropped with no response.
                if (request == null) return;
                // A refusal answers with the status and reason that TryAcceptHandshake chose (400,
                // 426 or 401), and the finally block then closes the connection.
                if (!TryAcceptHandshake(request, remote, out string key, out int status, out string refusal))
                {
                    byte[] deny = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {refusal}\r\nConnection: close\r\nContent-Length: 0\r\n\r\n");
                    await stream.WriteAsync(deny, 0, deny.Length, ct).ConfigureAwait(false);
                    return;
                }

                string accept;
                using (SHA1 sha1 = SHA1.Create())
                {
                    // The key plus the fixed GUID is ASCII-encoded, hashed with SHA-1 to 20 bytes,
                    // and base64-encoded into a 28-character value.
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + WebSocketGuid)));
                }
                byte[] upgrade = Encoding.ASCII.GetBytes(
                    "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                    $"Sec-WebSocket-Accept: {accept}\r\n\r\n");
                await stream.WriteAsync(upgrade, 0, upgrade.Length, ct).ConfigureAwait(false);

                client = new Client
                {
                    Id = Interlocked.Increment(ref _nextClientId),
                    Socket = WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(20)),
                };
                // The client becomes visible to Send and Broadcast only after the 101 response is
                // written, so no frame can go out before the upgrade completes.
                _clients[client.Id] = client;
                _log?.LogInfo($"[Bridge] 伴侣 App 已连入 (#{client.Id}, {remote})");

                // The send loop runs alongside while this task awaits the receive loop. The
                // connection lives as long as the receive loop does, and the finally block ends
                // the send loop.
                _ = SendLoopAsync(client, ct);
                await ReceiveLoopAsync(client, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                _log?.LogWarning($"[Bridge] 连接异常: {ex.Message}");
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // TryRemove both unregisters the client and makes sure the disconnect is logged
                // only once; after it, the send loop's ContainsKey check fails.
                if (client != null && _clients.TryRemove(client.Id, out _))
                {
                    _log?.LogInfo($"[Bridge] 伴侣 App 已断开 (#{client.Id})");
                }
                // Wakes a send loop blocked in WaitAsync so it can see that the client is gone and
                // return.
                client?.Pending.Release();
                try { client?.Socket.Dispose(); } catch { }
                tcp.Close();
            }
        }

        /// <summary>
        /// Checks the upgrade request and the token. An empty token admits loopback clients
        /// only; a set token must come as ?token= in the URL.
        /// </summary>
        private bool TryAcceptHandshake(string request, IPAddress remote, out string key, out int status, out string refusal)
        {
            key = null;
            status = 400;
            refusal = "Bad Request";
            // The head is split on CRLF only. The first line is the request line, for example "GET
            // /?token=abc HTTP/1.1", and its second field carries the path and query.
            string[] lines = request.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2 || requestLine[0] != "GET") return false;

            bool upgrade = false;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Skips lines with no colon or with an empty header name.
                if (colon <= 0) continue;
                string name = lines[i].Substring(0, colon).Trim();
                string value = lines[i].Substring(colon + 1).Trim();
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase)) key = value;
                if (name.Equals("Upgrade", StringComparison.OrdinalIgnoreCase) && value.Equals("websocket", StringComparison.OrdinalIgnoreCase)) upgrade = true;
            }
            // A request needs both an Upgrade: websocket header and a non-empty key; a plain HTTP
            // GET gets 426.
            if (!upgrade || string.IsNullOrEmpty(key))
            {
                status = 426;
                refusal = "Upgrade Required";
                return false;
            }

            string error = null;
            // With no token configured, every non-loopback peer is refused, including one whose
            // address could not be read.
            if (_token.Length == 0)
            {
                if (remote == null || !IPAddress.IsLoopback(remote))
                    error = $"未设置令牌时仅允许本机连接，已拒绝 {remote}";
            }
            else if (QueryValue(requestLine[1], "token") != _token)
            {
                // The comparison is ordinal and case-sensitive. A missing token parameter yields
                // null, so it never matches a non-empty token.
                error = $"令牌不匹配，已拒绝 {remote}";
            }

            if (error != null)
            {
                // Only the latest refusal reason is kept, while the counter records how many
                // refusals there were.
                LastAuthError = error;
                Interlocked.Increment(ref _authRejections);
                _log?.LogWarning("[Bridge] " + error);
                status = 401;
                refusal = "Unauthorized";
                return false;
            }
            return true;
        }

        private static string QueryValue(string target, string name)
        {
            int q = target.IndexOf('?');
            if (q < 0) return null;
            foreach (string pair in target.Substring(q + 1).Split('&'))
            {
                int eq = pair.IndexOf('=');
                string k = eq < 0 ? pair : pair.Substring(0, eq);
                // Names and values are percent-decoded, and '+' in a value becomes a space, so
                // "/?a=1&token=x%20y" gives "x y" for "token". A bare "token" with no '=' gives an
                // empty string, and the first matching pair wins.
                if (Uri.UnescapeDataString(k) == name)
                    return eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return null;
        }

        /// <summary>Reads up to the blank line that ends the HTTP head, one byte at a time so no
        /// WebSocket byte after it is consumed. Null when the peer closes or the head is over 8 KB.</summary>
        private static async Task<string> ReadHttpHeadAsync(Stream stream, CancellationToken ct)
        {
            var head = new StringBuilder();
            byte[] one = new byte[1];
            // The head is capped at 8192 characters, so a peer that never sends a blank line
            // cannot grow the buffer without bound.
            while (head.Length < 8192)
            {
                int n = await stream.ReadAsync(one, 0, 1, ct).ConfigureAwait(false);
                if (n == 0) return null;
                head.Append((char)one[0]);
                // The four-character comparison runs only after a newline byte, which avoids
                // taking a substring on every byte; the returned head leaves out the closing
                // CRLFCRLF.
                if (head.Length >= 4 && head[head.Length - 1] == '\n' && head.ToString(head.Length - 4, 4) == "\r\n\r\n")
                    return head.ToString(0, head.Length - 4);
            }
            return null;
        }

        private async Task ReceiveLoopAsync(Client client, CancellationToken ct)
        {
            // Messages larger than 16 KB arrive over several reads, and message collects them
            // until EndOfMessage.
            byte[] buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (client.Socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                // A close from the peer is answered with our own close frame, and the loop returns
                // so ServeClientAsync can unregister the client.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, ct).ConfigureAwait(false);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // Binary messages are assembled and then dropped; only text reaches the
                // main-thread queue.
                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy. The explicit length is needed because the buffer
                    // can be larger than the data written into it.
                    _inbound.Enqueue(new Inbound(client.Id, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length)));
                }
                message.SetLength(0);
            }
        }

        private async Task SendLoopAsync(Client client, CancellationToken ct)
        {
            try
            {
                // Runs until cleanup removes the client; cancelling the shared token also ends it
                // through the exception that WaitAsync throws.
                while (_clients.ContainsKey(client.Id))
                {
                    await client.Pending.WaitAsync(ct).ConfigureAwait(false);
                    // Drains everything queued since the last wake, stopping as soon as the socket
                    // is no longer Open.
                    while (client.Outbox.TryDequeue(out string json) && client.Socket.State == WebSocketState.Open)
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        // Each queued string goes out as one complete UTF-8 text frame, so
                        // messages never interleave.
                        await client.Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception)
            {
                // The receive loop notices the broken socket and removes the client.
            }
        }
    }
}
