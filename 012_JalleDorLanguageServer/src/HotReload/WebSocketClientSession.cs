/*
 * Wraps one accepted WebSocket together with its TcpClient and sends whole text or binary messages
 * to it. Sends are serialized by a one-slot semaphore, because a WebSocket allows only one send in
 * progress at a time. IsOpen is checked again inside the lock, since the socket may close while a
 * sender waits.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalleDor.LanguageServer.HotReload;

/// <summary>Minimal RFC 6455 WebSocket session for hot reload hub clients.</summary>
public sealed class WebSocketClientSession : IDisposable
{
    /// <summary>
    /// 0 while live and 1 once disposed; it is set through Interlocked.Exchange so that Dispose
    /// runs its cleanup once.
    /// </summary>
    private int _disposed;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    internal WebSocketClientSession(string id, WebSocket socket, TcpClient tcp)
    {
        Id = id;
        Socket = socket;
        Tcp = tcp;
    }

    public string Id { get; }
    public WebSocket Socket { get; }
    internal TcpClient Tcp { get; }
    public string? ClientInfo { get; set; }
    public bool IsOpen => Volatile.Read(ref _disposed) == 0 && Socket.State == WebSocketState.Open;

    public async Task SendTextAsync(string text, CancellationToken ct = default)
    {
        if (!IsOpen) return;
        // Encoded before the lock is taken, which keeps the locked section short.
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsOpen)
                await Socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async Task SendBinaryAsync(ReadOnlyMemory<byte> payload, CancellationToken ct = default)
    {
        if (!IsOpen) return;
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsOpen)
                await Socket.SendAsync(payload, WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Each dispose is guarded separately, so a throwing socket still lets the TCP connection
        // close.
        try { Socket.Dispose(); } catch { }
        try { Tcp.Dispose(); } catch { }
    }
}
