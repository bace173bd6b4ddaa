/*
 * Client endpoint over a ClientWebSocket. ConnectAsync accepts only ws or wss URIs, uses default
 * options when none are given, and disposes the transport if connecting throws. Messages go out as
 * Text frames and blobs as Binary frames through SendFramesAsync. _state moves to closed once,
 * which guards a single Disconnected notification. Dispose cancels the token source while
 * connected, aborts and disposes the socket, and then marks the transport disconnected.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.Diagnostics.Transport;

public sealed class WebSocketClientTransportOptions
{
    /// <summary>
    /// Default is 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    public int MaxMessageSize { get; set; } = 64 * 1024 * 1024;

    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(10);

    public TimeSpan KeepAliveInterval { get; set; } = TimeSpan.Zero;
}

public sealed partial class WebSocketClientTransport : DevToolsTransport
{
    const int StateConnected = 1;
    const int StateClosed = 2;

    readonly WebSocketClientTransportOptions _options;
    readonly ClientWebSocket _socket = new();
    readonly SemaphoreSlim _sendLock = new(1, 1);
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Stays 0 until connected, then takes StateConnected and finally StateClosed.
    /// </summary>
    int _state;
    Task _receiveLoop;

    WebSocketClientTransport(Uri uri, WebSocketClientTransportOptions options)
    {
        Uri = uri;
        _options = options;
    }

    public Uri Uri { get; }

    public int? RemoteCloseCode { get; private set; }

    public static async Task<WebSocketClientTransport> ConnectAsync(
        Uri uri,
        WebSocketClientTransportOptions options = null,
        CancellationToken cancellationToken = default)
    {
        if (uri == null)
            throw new ArgumentNullException(nameof(uri));
        if (uri.Scheme != "ws" && uri.Scheme != "wss")
            throw new ArgumentException("The URI scheme must be ws or wss.", nameof(uri));

        var transport = new WebSocketClientTransport(uri, options ?? new WebSocketClientTransportOptions());
        try
        {
            await transport.ConnectCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Disposing before rethrowing means a caller never receives a transport whose connect
            // failed.
            transport.Dispose();
            throw;
        }
        return transport;
    }

    static bool IsBrowser
        => RuntimeInformation.IsOSPlatform(OSPlatform.Create("BROWSER"));

    /// <summary>
    /// Both checks must pass, so a socket that is no longer Open reads as disconnected even while
    /// _state still says connected.
    /// </summary>
    public override bool IsConnected
        => Volatile.Read(ref _state) == StateConnected && _socket.State == WebSocketState.Open;

    public override bool SupportsBlobs => true;

    public override Task SendAsync(ReadOnlyMemory<byte> message)
        => SendFramesAsync(new[] { (message, WebSocketMessageType.Text) });

    public override Task SendBlobAsync(ReadOnlyMemory<byte> data)
        => SendFramesAsync(new[] { (data, WebSocketMessageType.Binary) });

    // The whole commit-step set is sent together, in order.
    public override Task SendWithBlobsAsync(ReadOnlyMemory<byte> message,
        IReadOnlyList<ReadOnlyMemory<byte>> blobs)
    {
        if (blobs == null)
            throw new ArgumentNullException(nameof(blobs));
        // Text message at index 0, then one Binary frame per blob in the given order.
        var frames = new (ReadOnlyMemory<byte>, WebSocketMessageType)[blobs.Count + 1];
        frames[0] = (message, WebSocketMessageType.Text);
        for (int i = 0; i < blobs.Count; i++)
            frames[i + 1] = (blobs[i], WebSocketMessageType.Binary);
        return SendFramesAsync(frames);
    }

    void MarkDisconnected()
    {
        // Exchange returns the prior state, so only the first caller raises Disconnected; later
        // calls return at once.
        if (Interlocked.Exchange(ref _state, StateClosed) == StateClosed)
            return;
        try
        {
            // Handler exceptions are swallowed so Dispose still completes.
            OnDisconnected();
        }
        catch (Exception)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        // On the finalizer path nothing is touched, since the socket and token source are managed
        // objects.
        if (!disposing)
            return;
        if (Volatile.Read(ref _state) == StateConnected)
        {
            try
            {
                // The ObjectDisposedException catch lets Dispose go on if the token source was
                // already disposed.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
        // No orderly close here: Abort releases the socket promptly.
        try
        {
            _socket.Abort();
        }
        catch (Exception)
        {
        }
        _socket.Dispose();
        MarkDisconnected();
    }
}
