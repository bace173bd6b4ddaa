/*
 * A handle over a shared cache entry. Construction gets or creates the entry from the client and
 * registers as an observer; Dispose unregisters once. State reads pass through to the entry's
 * snapshot. With a positive refetch interval, the handle registers with the client as a poller and
 * chains one-shot clock timers: each tick refetches all pages and schedules the next. Visibility
 * changes decide again whether a timer should run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.UI;

/// <summary>
/// 无限列表分页查询句柄。持有共享 entry 的强引用 (refcount+1)；
/// <see cref="Dispose"/> 递减 refcount (幂等)。
/// </summary>
public sealed class InfiniteQuery<TPage, TPageParam> : IQueryPollingParticipant, IDisposable
{
    private readonly QueryClient _client;
    private readonly InfiniteQueryCacheEntry<TPage, TPageParam> _entry;
    private readonly TimeSpan? _refetchInterval;
    private readonly bool _refetchIntervalInBackground;
    private readonly bool _enabled;
    private readonly object _gate = new();
    private IDisposable? _pollTimer;
    private bool _disposed;

    internal InfiniteQuery(
        QueryClient client,
        QueryKey key,
        TPageParam initialPageParam,
        Func<TPageParam, CancellationToken, Task<TPage>> fetcher,
        Func<TPage, IReadOnlyList<TPage>, TPageParam> getNextPageParam,
        InfiniteQueryOptions<TPage, TPageParam>? options)
    {
        _client = client;
        _enabled = options?.Enabled ?? true;
        // A zero or negative interval counts as none, so TimeSpan.Zero turns polling off.
        _refetchInterval = options?.RefetchInterval is { } iv && iv > TimeSpan.Zero ? iv : null;
        _refetchIntervalInBackground = options?.RefetchIntervalInBackground ?? false;

        _entry = client.GetOrCreateInfiniteEntry(key, initialPageParam, fetcher, getNextPageParam, options);
        // The entry is told whether this observer is enabled.
        _entry.AddObserver(_enabled);

        if (_refetchInterval.HasValue)
        {
            _client.RegisterPoller(this);
            SchedulePollIfAllowed();
        }
    }

    public QueryKey Key => _entry.Key;
    public InfiniteQuerySnapshot<TPage, TPageParam> Snapshot => _entry.State.Value;
    public QueryStatus Status => Snapshot.Status;
    public InfiniteData<TPage, TPageParam>? Data => Snapshot.Data;
    /// <summary>
    /// Empty until the entry holds data.
    /// </summary>
    public IReadOnlyList<TPage> Pages => Snapshot.Data?.Pages ?? Array.Empty<TPage>();
    public IReadOnlyList<TPageParam> PageParams => Snapshot.Data?.PageParams ?? Array.Empty<TPageParam>();
    public Exception? Error => Snapshot.Error;
    public bool IsPending => Snapshot.IsPending;
    public bool IsSuccess => Snapshot.IsSuccess;
    public bool IsError => Snapshot.IsError;
    public bool IsFetching => Snapshot.IsFetching;
    public bool IsStale => Snapshot.IsStale;
    public bool HasNextPage => Snapshot.HasNextPage;
    public bool IsFetchingNextPage => Snapshot.IsFetchingNextPage;
    public bool HasPreviousPage => Snapshot.HasPreviousPage;
    public bool IsFetchingPreviousPage => Snapshot.IsFetchingPreviousPage;

    public Task FetchNextPageAsync(CancellationToken cancellationToken = default)
    {
        // After Dispose these calls do nothing and return a completed task.
        if (_disposed) return Task.CompletedTask;
        return _entry.FetchNextPageAsync(cancellationToken);
    }

    public Task FetchPreviousPageAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return Task.CompletedTask;
        return _entry.FetchPreviousPageAsync(cancellationToken);
    }

    public Task RefetchAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed) return Task.CompletedTask;
        return _entry.RefetchAllPagesAsync(cancellationToken);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // The timer is disposed inside the lock, so a tick that takes the lock afterwards sees
            // _disposed and stops.
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        // Client and entry are released outside the lock.
        _client.UnregisterPoller(this);
        _entry.RemoveObserver();
    }

    // ---- 轮询 ----

    private void SchedulePollIfAllowed()
    {
        if (!_refetchInterval.HasValue) return;
        lock (_gate)
        {
            if (_disposed) return;

            // Any existing timer is dropped first, so repeated calls never leave two timers
            // running.
            _pollTimer?.Dispose();
            _pollTimer = null;

            // Enabled with background polling off and the window unfocused: no timer.
            // OnVisibilityChanged calls here again when focus returns.
            if (!_enabled ||
                (!_refetchIntervalInBackground && (!_client.IsAppActive || !_client.IsWindowFocused)))
            {
                return;
            }

            _pollTimer = _client.Clock.Schedule(_refetchInterval.Value, OnPollTick);
        }
    }

    private void OnPollTick()
    {
        lock (_gate)
        {
            // The firing timer is spent, so the field is cleared before anything else.
            _pollTimer = null;
            if (_disposed) return;
        }

        // Not awaited, so the next interval counts from this tick, not from when the refetch
        // finishes.
        _ = _entry.RefetchAllPagesAsync(CancellationToken.None);
        SchedulePollIfAllowed();
    }

    void IQueryPollingParticipant.OnVisibilityChanged() => SchedulePollIfAllowed();

    void IQueryPollingParticipant.OnClientDisposed()
    {
        lock (_gate)
        {
            // Stops polling without marking the handle disposed; Dispose is still needed to
            // release the entry.
            _pollTimer?.Dispose();
            _pollTimer = null;
        }
    }
}
