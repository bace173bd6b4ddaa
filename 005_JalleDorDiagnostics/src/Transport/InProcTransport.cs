/*
 * Links two in-memory endpoints made by CreatePair so that each send on one side is copied into
 * the other side's inbox. The receiver delivers queued items on whichever thread first finds its
 * inbox idle, raising Received or BlobReceived per item, and passes the pump to the thread pool
 * after 256 items in a row. Disposing either end detaches both and raises Disconnected on each.
 * Later sends on the disposed end fail with ObjectDisposedException, while sends from the
 * surviving end are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalleDor.Diagnostics.Transport;

public sealed class InProcTransport : DevToolsTransport
{
    readonly object _gate = new();
    readonly Queue<Delivery> _inbox = new();
    /// <summary>
    /// Set only by CreatePair and cleared when either end is disposed; null means disconnected.
    /// </summary>
    InProcTransport _peer;
    volatile bool _disposed;
    /// <summary>
    /// Guarded by the _inbox lock rather than _gate; true while one thread owns the pump.
    /// </summary>
    bool _delivering;

    const int MaxBatch = 256;

    private InProcTransport()
    {
    }

    public static (InProcTransport Client, InProcTransport UnoHost) CreatePair()
    {
        var client = new InProcTransport();
        var unoHost = new InProcTransport();
        client._peer = unoHost;
        unoHost._peer = client;
        return (client, unoHost);
    }

    public override bool IsConnected
    {
        get
        {
            lock (_gate)
                return _peer != null;
        }
    }

    public override bool SupportsBlobs => true;

    public override Task SendAsync(ReadOnlyMemory<byte> message)
        => Post(new[]
        {
            new Delivery(message.ToArray(), false)
        });

    public override Task SendBlobAsync(ReadOnlyMemory<byte> data)
        => Post(new[]
        {
            new Delivery(data.ToArray(), true)
        });

    // The commit-step blob set in ONE inbox batch, ordered.
    public override Task SendWithBlobsAsync(ReadOnlyMemory<byte> message, IReadOnlyList<ReadOnlyMemory<byte>> blobs)
    {
        if (blobs == null)
            throw new ArgumentNullException(nameof(blobs));
        // The message goes at index 0 and the blobs follow in order; Enqueue adds them all under
        // one lock, so another sender's items cannot land between them.
        var items = new Delivery[blobs.Count + 1];
        items[0] = new Delivery(message.ToArray(), false);
        for (int i = 0; i < blobs.Count; i++)
            items[i + 1] = new Delivery(blobs[i].ToArray(), true);
        return Post(items);
    }

    Task Post(Delivery[] items)
    {
        InProcTransport peer;
        lock (_gate)
        {
            if (_disposed)
                return Task.FromException(new ObjectDisposedException(nameof(InProcTransport)));
            peer = _peer;
        }
        // Runs outside _gate and may deliver to the peer's handlers on this thread before the
        // completed task is returned.
        peer?.Enqueue(items);
        return Task.CompletedTask;
    }

    // The first arrival starts one pump that drains until the inbox is empty, so a
    // send burst is applied as one batch.
    void Enqueue(Delivery[] items)
    {
        lock (_inbox)
        {
            foreach (var item in items)
                _inbox.Enqueue(item);
            // A pump is already running and will pick up these items.
            if (_delivering)
                return;
            _delivering = true;
        }
        Drain();
    }

    void Drain()
    {
        int processed = 0;
        while (true)
        {
            Delivery item;
            lock (_inbox)
            {
                // Checks the receiving end's own disposed flag; disposal discards anything still
                // queued.
                if (_inbox.Count == 0 || _disposed)
                {
                    _inbox.Clear();
                    _delivering = false;
                    break;
                }
                // E.g. with 300 queued items, 256 are delivered here and a pool thread delivers
                // the other 44; _delivering stays true across the hand-off, so new arrivals do not
                // start a second pump.
                if (processed == MaxBatch)
                {
                    // Yield the pump to the thread pool so other work in this
                    // process interleaves; never tail-recurse (deep chains).
                    Task.Run(Drain);
                    break;
                }
                item = _inbox.Dequeue();
            }
            try
            {
                if (item.IsBlob)
                    OnBlobReceived(item.Data);
                else
                    OnReceived(item.Data);
            }
            catch (Exception)
            {
                // A faulting handler never tears down the pump.
            }
            // Counts failed deliveries too, so a run of faulting handlers still reaches the
            // hand-off.
            processed++;
        }
    }

    protected override void Dispose(bool disposing)
    {
        InProcTransport peer;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            peer = _peer;
            _peer = null;
        }
        if (peer != null)
        {
            // The peer's gate is taken only after this end's gate is released, so one thread never
            // holds both locks at once.
            lock (peer._gate)
                peer._peer = null;
            peer.OnDisconnected();
        }
        OnDisconnected();
    }

    readonly struct Delivery
    {
        public readonly bool IsBlob;
        public readonly byte[] Data;

        public Delivery(byte[] data, bool isBlob)
        {
            Data = data;
            IsBlob = isBlob;
        }
    }
}
