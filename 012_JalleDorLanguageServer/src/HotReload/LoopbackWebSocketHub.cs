using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.LanguageServer.HotReload;

/// <summary>
/// Minimal RFC 6455 WebSocket server on 127.0.0.1. Only connections that
/// supply the per-session token can exchange hot-reload messages with the
/// developer.
///
/// Why not HttpListener: HttpListener doesn't give us byte-level access to the
/// HTTP request line and forces a prefix-routing step we'd have to validate.
/// Raw TcpListener + a hand-rolled handshake keeps the security boundary small
/// and easy to audit, at the cost of a couple hundred lines we otherwise would
/// not need.
/// </summary>
public sealed class LoopbackWebSocketHub : IDisposable
{
    /// <summary>
    /// Clients hash their own key with this exact value to check Sec-WebSocket-Accept. Any change
    /// here makes every handshake fail on the client side.
    /// </summary>
    private const string WsGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private CancellationTokenSource? _cts;
    private TcpListener? _listener;
    private Task? _acceptLoop;
    private readonly ConcurrentDictionary<string, WebSocketClientSession> _clients = new(StringComparer.Ordinal);
    private readonly object _lifecycleLock = new();

    public LoopbackWebSocketHub(string? token = null)
    {
        // A null or empty token falls back to a generated one, so an empty string never becomes
        // the accepted token.
        Token = string.IsNullOrEmpty(token) ? GenerateToken() : token!;
    }

    /// <summary>Per-session token clients must supply. Generated if not provided.</summary>
    public string Token { get; }

    /// <summary>TCP port the server is listening on (0 before Start).</summary>
    public int Port { get; private set; }

    /// <summary>True while the accept loop and per-client tasks are running.</summary>
    public bool IsRunning => _listener is not null;

    /// <summary>Full WebSocket URL (ws://127.0.0.1:PORT/?token=...) for external tooling.</summary>
    public string EndpointUrl => $"ws://127.0.0.1:{Port}/?token={Token}";

    /// <summary>Number of active authenticated clients.</summary>
    public int ClientCount => _clients.Count;

    /// <summary>
    /// Fires for each text message a client successfully sends. Invoked on a
    /// worker thread; subscribers should marshal anything UI-bound themselves.
    /// </summary>
    public event Action<WebSocketClientSession, string>? TextMessageReceived;

    /// <summary>
    /// Fires for each binary message.
    /// </summary>
    public event Action<WebSocketClientSession, byte[]>? BinaryMessageReceived;

    /// <summary>Fires after a client has finished the upgrade handshake.</summary>
    public event Action<WebSocketClientSession>? ClientConnected;

    /// <summary>Fires after a client connection has closed (cleanly or otherwise).</summary>
    public event Action<WebSocketClientSession>? ClientDisconnected;

    /// <summary>
    /// Binds the listener and starts accepting connections. No-op if already running.
    /// </summary>
    public void Start()
    {
        lock (_lifecycleLock)
        {
            if (_listener is not null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            // Port 0 lets the OS choose a free port, so Port is only known after Start.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            // Captured locally so the loop keeps a valid token after Stop has disposed _cts and
            // set it to null.
            var token = _cts.Token;
            _acceptLoop = Task.Run(() => AcceptLoopAsync(token));
        }
    }

    /// <summary>Stops the listener and closes every active client.</summary>
    public void Stop()
    {
        lock (_lifecycleLock)
        {
            if (_cts is not null)
            {
                // Cancel comes before Dispose so the accept loop and every receive loop observe
                // cancellation and exit.
                try { _cts.Cancel(); } catch { }
                try { _cts.Dispose(); } catch { }
                _cts = null;
            }

            try { _listener?.Stop(); } catch { }
            _listener = null;
            Port = 0;

            // Snapshot and clear before notifying, so a handler whose finally block runs
            // concurrently finds nothing to remove in RemoveClient and cannot raise
            // ClientDisconnected a second time for the same session.
            var snapshot = new System.Collections.Generic.List<WebSocketClientSession>(_clients.Values);
            _clients.Clear();
            foreach (var session in snapshot)
            {
                // The event fires before Dispose, so subscribers still see the session before it
                // is torn down.
                try { ClientDisconnected?.Invoke(session); } catch { }
                session.Dispose();
            }
        }
    }

    /// <summary>
    /// Sends <paramref name="text"/> to every authenticated client. Clients
    /// that throw during the send are removed from the active set; the number
    /// of successful sends is returned.
    /// </summary>
    public async Task<int> BroadcastTextAsync(string text, CancellationToken ct = default)
    {
        int count = 0;
        // Enumerating the concurrent dictionary tolerates adds and removes mid-loop. A client that
        // connects during a broadcast may or may not receive it. Sends run one at a time, so a
        // slow client delays the rest.
        foreach (var session in _clients.Values)
        {
            if (!session.IsOpen)
            {
                continue;
            }
            try
            {
                await session.SendTextAsync(text, ct).ConfigureAwait(false);
                count++;
            }
            catch
            {
                RemoveClient(session);
            }
        }
        return count;
    }

    /// <summary>See <see cref="BroadcastTextAsync"/> for semantics — binary variant.</summary>
    public async Task<int> BroadcastBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        int count = 0;
        foreach (var session in _clients.Values)
        {
            if (!session.IsOpen)
            {
                continue;
            }
            try
            {
                await session.SendBinaryAsync(payload, ct).ConfigureAwait(false);
                count++;
            }
            catch
            {
                RemoveClient(session);
            }
        }
        return count;
    }

    // ------------------------------------------------------------------ //
    // Accept loop                                                        //
    // ------------------------------------------------------------------ //

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            TcpClient? tcp = null;
            try
            {
                tcp = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch
            {
                // Transient error (e.g. socket closed during stop). Back off
                // briefly so a hot loop doesn't burn CPU if something's off.
                try { await Task.Delay(50, ct).ConfigureAwait(false); } catch { return; }
                continue;
            }

            // Each connection is handled on its own task, so a client that stalls in the handshake
            // does not block further accepts.
            _ = Task.Run(() => HandleClientAsync(tcp!, ct), ct);
        }
    }

    private async Task HandleClientAsync(TcpClient tcp, CancellationToken ct)
    {
        WebSocketClientSession? session = null;
        try
        {
            var stream = tcp.GetStream();
            // Have to read the request headers before choosing to upgrade or
            // reject, so the read has its own internal timeout to bound how
            // long a stalled or hostile client can hold this worker.
            var request = await ReadHttpRequestHeadersAsync(stream, ct).ConfigureAwait(false);
            // A null request covers EOF, the 8 KB header limit, and the 5 s timeout. All of these
            // get the same 403 as a bad token, so the response does not reveal which check failed.
            if (request is null || !ValidateUpgradeAndToken(request, out var secWebSocketKey))
            {
                var denied = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nConnection: close\r\n\r\n");
                await stream.WriteAsync(denied, ct).ConfigureAwait(false);
                tcp.Dispose();
                return;
            }

            var accept = ComputeAcceptKey(secWebSocketKey!);
            var responseBuilder = new StringBuilder();
            responseBuilder.Append("HTTP/1.1 101 Switching Protocols\r\n");
            responseBuilder.Append("Upgrade: websocket\r\n");
            responseBuilder.Append("Connection: Upgrade\r\n");
            responseBuilder.Append("Sec-WebSocket-Accept: ").Append(accept).Append("\r\n");
            responseBuilder.Append("\r\n");
            var responseBytes = Encoding.ASCII.GetBytes(responseBuilder.ToString());
            await stream.WriteAsync(responseBytes, ct).ConfigureAwait(false);
            // The flush ensures the 101 response is fully written before the WebSocket takes over
            // the stream.
            await stream.FlushAsync(ct).ConfigureAwait(false);

            var wsOptions = new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) };
            var ws = WebSocket.CreateFromStream(stream, wsOptions);
            session = new WebSocketClientSession(Guid.NewGuid().ToString("N"), ws, tcp);
            // The session is registered before ClientConnected fires, so handlers can already
            // count it and broadcast to it.
            _clients[session.Id] = session;
            ClientConnected?.Invoke(session);

            // Each client manages its own receive loop. The receive buffer
            // is allocated per-session so a slow client doesn't starve fast
            // ones — the cost is ~64 KB per active session, which is fine at
            // the scale this server runs at.
            var buffer = new byte[64 * 1024];
            using var ms = new System.IO.MemoryStream();
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                ms.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        try
                        {
                            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct).ConfigureAwait(false);
                        }
                        catch { }
                        return;
                    }
                    // Fragments are appended until EndOfMessage, so subscribers only ever see
                    // whole messages.
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy; only the first Length bytes are valid.
                    var text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    TextMessageReceived?.Invoke(session, text);
                }
                else if (result.MessageType == WebSocketMessageType.Binary)
                {
                    // ToArray gives each subscriber its own copy, because ms is reused for the
                    // next message.
                    BinaryMessageReceived?.Invoke(session, ms.ToArray());
                }

                // Shrink oversized buffers so a burst doesn't
                // pin megabytes per idle connection.
                if (ms.Capacity > 1024 * 1024)
                {
                    ms.SetLength(0);
                    // Length must be zero before Capacity can drop below it. The stream shrinks
                    // back to 64 KB once a message has pushed it past 1 MB.
                    ms.Capacity = 64 * 1024;
                }
            }
        }
        catch
        {
            // Normal — client disconnected or we shut down.
        }
        finally
        {
            // A null session means the handshake never completed. Only a registered session takes
            // over disposal of tcp.
            if (session is not null)
            {
                RemoveClient(session);
            }
            else
            {
                try { tcp.Dispose(); } catch { }
            }
        }
    }

    private void RemoveClient(WebSocketClientSession session)
    {
        // TryRemove gates the event and the Dispose call. Broadcast failures, the handler's
        // finally block and Stop can all reach a session, but only the first one to arrive
        // notifies and disposes.
        if (_clients.TryRemove(session.Id, out _))
        {
            ClientDisconnected?.Invoke(session);
            session.Dispose();
        }
    }

    // ------------------------------------------------------------------ //
    // Handshake / auth                                                   //
    // ------------------------------------------------------------------ //

    private bool ValidateUpgradeAndToken(string requestHead, out string? secWebSocketKey)
    {
        secWebSocketKey = null;
        var lines = requestHead.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return false;

        // Request line: "GET /?token=HEX HTTP/1.1"
        var reqLine = lines[0].Split(' ', StringSplitOptions.None);
        // Only the method and request target are checked; the HTTP version is ignored.
        if (reqLine.Length < 2 || !string.Equals(reqLine[0], "GET", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var tokenParam = ExtractQueryParam(reqLine[1], "token");
        // FixedTimeEquals does not stop at the first differing byte. Because the comparison is
        // byte-exact, a token differing only in letter case is rejected.
        if (tokenParam is null || !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(tokenParam),
                Encoding.UTF8.GetBytes(Token)))
        {
            return false;
        }

        bool sawUpgradeWebSocket = false;
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            var idx = line.IndexOf(':');
            // Lines with no colon, or with the colon at position 0, have no header name and are
            // skipped.
            if (idx <= 0) continue;
            var name = line.Substring(0, idx).Trim();
            var value = line.Substring(idx + 1).Trim();
            if (string.Equals(name, "Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
            {
                // If the header repeats, the last Sec-WebSocket-Key wins.
                secWebSocketKey = value;
            }
            else if (string.Equals(name, "Upgrade", StringComparison.OrdinalIgnoreCase) &&
                     string.Equals(value, "websocket", StringComparison.OrdinalIgnoreCase))
            {
                sawUpgradeWebSocket = true;
            }
        }
        // The Connection and Sec-WebSocket-Version headers are not checked. An Upgrade: websocket
        // header plus a non-empty key is enough.
        return sawUpgradeWebSocket && !string.IsNullOrEmpty(secWebSocketKey);
    }

    private static async Task<string?> ReadHttpRequestHeadersAsync(NetworkStream stream, CancellationToken ct)
    {
        // Per-stage timeout (linked with the caller's cancellation token):
        // a client that connects and stalls during the header phase would
        // otherwise pin a worker for an open-ended time, and a flood of them
        // would saturate the thread pool. 5s is generous for a localhost
        // handshake but short enough that hostile stalls don't matter.
        using var headerTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headerTimeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

        // HTTP GET with no body → final bytes are "\r\n\r\n". 8KB cap prevents
        // a hostile client sending infinite headers from wedging us.
        var buffer = new byte[8 * 1024];
        int total = 0;
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), headerTimeoutCts.Token).ConfigureAwait(false);
            if (read <= 0)
            {
                return null;
            }
            total += read;
            // Each read re-decodes the whole buffer. The 8 KB cap keeps that repeated scanning
            // small.
            if (total >= 4)
            {
                var decoded = Encoding.ASCII.GetString(buffer, 0, total);
                var sep = decoded.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (sep >= 0)
                {
                    return decoded.Substring(0, sep);
                }
            }
        }
        // A full buffer with no blank line counts as a rejected request.
        return null;
    }

    private static string? ExtractQueryParam(string pathAndQuery, string key)
    {
        var q = pathAndQuery.IndexOf('?');
        if (q < 0) return null;
        var queryString = pathAndQuery.Substring(q + 1);
        foreach (var part in queryString.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            // Parts like "=x" or a bare "token" are skipped.
            if (eq <= 0) continue;
            var name = part.Substring(0, eq);
            if (string.Equals(name, key, StringComparison.Ordinal))
            {
                // The first matching "token" parameter wins, and its value is percent-decoded
                // before the comparison.
                return Uri.UnescapeDataString(part.Substring(eq + 1));
            }
        }
        return null;
    }

    private static string ComputeAcceptKey(string secWebSocketKey)
    {
        // SHA1 is mandated by RFC 6455 §4.2.2 for the accept key.
        var bytes = SHA1.HashData(Encoding.ASCII.GetBytes(secWebSocketKey + WsGuid));
        // SHA-1 yields 20 bytes, which encode to a 28-character Base64 string.
        return Convert.ToBase64String(bytes);
    }

    private static string GenerateToken()
    {
        // 24 random bytes → 48 hex chars. Long enough that even at MHz/sec of
        // local guesses we won't get a hit before the app exits; short enough
        // to embed in ws:// URLs without awkward encoding.
        Span<byte> buf = stackalloc byte[24];
        RandomNumberGenerator.Fill(buf);
        // Lowercase hex needs no escaping in EndpointUrl, but clients must send it exactly as
        // generated, because the comparison is byte-exact.
        return Convert.ToHexString(buf).ToLowerInvariant();
    }

    /// <summary>
    /// Stop tolerates repeated calls, so disposing twice does no harm.
    /// </summary>
    public void Dispose() => Stop();
}
