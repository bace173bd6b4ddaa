/*
 * Abstract base for the dev-tools channel: subclasses supply SendAsync and IsConnected, and raise
 * the four events through the protected On helpers. Text messages and binary blobs travel on
 * separate paths; the default blob send returns a task faulted with NotSupportedException. Dispose
 * follows the standard pattern by routing to the virtual Dispose(bool).
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalleDor.Diagnostics.Transport;

public abstract class DevToolsTransport : IDisposable
{
    public abstract bool IsConnected { get; }

    public event Action<ReadOnlyMemory<byte>> Received;

    public event Action<ReadOnlyMemory<byte>> BlobReceived;

    public event Action Connected;

    public event Action Disconnected;

    public abstract Task SendAsync(ReadOnlyMemory<byte> message);

    public virtual bool SupportsBlobs => false;

    public virtual Task SendBlobAsync(ReadOnlyMemory<byte> data)
        => Task.FromException(new NotSupportedException("This transport does not support binary messages."));

    public virtual Task SendWithBlobsAsync(ReadOnlyMemory<byte> message, System.Collections.Generic.IReadOnlyList<ReadOnlyMemory<byte>> blobs)
    {
        if (blobs == null)
            throw new ArgumentNullException(nameof(blobs));
        // Each send starts without awaiting the previous one; the returned task is the last blob's
        // send, or the message's own when blobs is empty.
        var t = SendAsync(message);
        for (int i = 0; i < blobs.Count; i++)
            t = SendBlobAsync(blobs[i]);
        return t;
    }

    public virtual bool AcceptsRemoteConnections => false;

    public virtual Task DisconnectAsync(string reason) => Task.CompletedTask;

    /// <summary>
    /// With no subscribers nothing happens; a throwing subscriber's exception reaches the caller.
    /// </summary>
    protected void OnReceived(ReadOnlyMemory<byte> message)
        => Received?.Invoke(message);

    protected void OnBlobReceived(ReadOnlyMemory<byte> data)
        => BlobReceived?.Invoke(data);

    protected void OnConnected()
        => Connected?.Invoke();

    protected void OnDisconnected()
        => Disconnected?.Invoke();

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }
}
