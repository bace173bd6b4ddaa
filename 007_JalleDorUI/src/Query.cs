using System;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// Reactive, declarative handle on a <see cref="QueryClient"/> cache
/// entry. Tracks <see cref="QuerySnapshot{T}"/> through the active entry's
/// <see cref="State{T}"/> cell so observers re-render exactly when the
/// snapshot changes — no manual <c>OnPropertyChanged</c> plumbing.
///
/// <para>
/// The query observes its <see cref="QueryKey"/> through an optional
/// reactive <c>keySelector</c> (read inside a <see cref="Reactive.Effect"/>
/// created at construction). When the selector emits a new key, the old
/// observer is detached and a new one attached through
/// <see cref="Reactive.Untrack"/> so the effect itself does not
/// pick up the inner reads. When the selector returns <c>null</c>, the
/// query switches into the disabled state.
/// </para>
///
/// <para>
/// All public reads go through the active entry's state, which the
/// reactive runtime auto-tracks because every getter runs inside the
/// consuming effect's tracking scope. That makes <c>query.Snapshot</c> /
/// <c>query.Data</c> / <c>query.IsSuccess</c> the idiomatic way to drive
/// fine-grained subscriptions.
/// </para>
/// </summary>
public sealed class Query<T> : IQueryPollingParticipant, IDisposable
{
    private readonly QueryClient _client;
    private readonly QueryOptions<T>? _options;
    private readonly State<QueryCacheEntry<T>?> _activeEntry;
    private readonly State<QueryKey> _activeKey;
    private readonly IDisposable? _keyEffect;
    private readonly object _gate = new();
    private readonly TimeSpan? _refetchInterval;
    private readonly bool _refetchIntervalInBackground;

    private QueryCacheEntry<T>.QueryObserverRegistration? _registration;
    private IDisposable? _pollTimer;
    private bool _disposed;

    internal Query(
        QueryClient client,
        QueryKey key,
        Func<CancellationToken, Task<T>> fetcher,
        QueryOptions<T>? options)
    {
        _client = client;
        _options = options;
        // A zero or negative interval disables polling entirely, so no poller is registered; an
        // interval of 0 behaves like null.
        _refetchInterval = options?.RefetchInterval is { } interval && interval > TimeSpan.Zero
            ? interval
            : null;
        _refetchIntervalInBackground = options?.RefetchIntervalInBackground ?? false;
        _activeKey = new State<QueryKey>(key, client.Dispatcher);
        _activeEntry = new State<QueryCacheEntry<T>?>(null, client.Dispatcher);
        AttachKey(key, fetcher);

        if (_refetchInterval is not null)
        {
            _client.RegisterPoller(this);
            SchedulePollIfAllowed();
        }
    }

    internal Query(
        QueryClient client,
        Func<QueryKey?> keySelector,
        Func<QueryKey, CancellationToken, Task<T>> fetcher,
        QueryOptions<T>? options)
    {
        _client = client;
        _options = options;
        _refetchInterval = options?.RefetchInterval is { } interval && interval > TimeSpan.Zero
            ? interval
            : null;
        _refetchIntervalInBackground = options?.RefetchIntervalInBackground ?? false;
        _activeKey = new State<QueryKey>(default, client.Dispatcher);
        _activeEntry = new State<QueryCacheEntry<T>?>(null, client.Dispatcher);

        // The effect reruns whenever a reactive value read by keySelector changes. Each run
        // detaches the old observer before attaching the new one, so the query never holds two
        // registrations.
        _keyEffect = Reactive.Effect(() =>
        {
            // Run the user's selector inside the effect so its reads register
            // as dependencies; the closure-captured `keySelector` invocation
            // is the only place the effect calls back into user code that
            // touches reactive state.
            var nextKey = keySelector();

            Reactive.Untrack(() =>
            {
                DetachCurrent();
                if (nextKey is { } k)
                {
                    _activeKey.Value = k;
                    AttachKey(k, ct => fetcher(k, ct));
                }
                else
                {
                    // A null key leaves no active entry, so Snapshot falls back to its placeholder
                    // pending snapshot.
                    _activeKey.Value = default;
                    _activeEntry.Value = null;
                }
                return 0;
            });
            return null;
        });

        if (_refetchInterval is not null)
        {
            _client.RegisterPoller(this);
            SchedulePollIfAllowed();
        }
    }

    /// <summary>The active cache key. <c>default</c> when the query is disabled.</summary>
    public QueryKey Key => _activeKey.Value;

    /// <summary>The full snapshot — full control over consumer rendering.</summary>
    public QuerySnapshot<T> Snapshot => _activeEntry.Value?.State.Value
        ?? new QuerySnapshot<T>(
            status: QueryStatus.Pending,
            data: default,
            hasData: false,
            error: null,
            isFetching: false,
            isStale: true,
            failureCount: 0,
            dataUpdatedAt: null,
            errorUpdatedAt: null);

    /// <summary>
    /// Each derived property reads Snapshot, which tracks both the active entry and that entry's
    /// state, so a key switch and a data change both notify readers.
    /// </summary>
    public QueryStatus Status => Snapshot.Status;
    public T? Data => Snapshot.Data;
    public bool HasData => Snapshot.HasData;
    public Exception? Error => Snapshot.Error;
    public bool IsPending => Snapshot.IsPending;
    public bool IsSuccess => Snapshot.IsSuccess;
    public bool IsError => Snapshot.IsError;
    public bool IsFetching => Snapshot.IsFetching;
    public bool IsStale => Snapshot.IsStale;
    public int FailureCount => Snapshot.FailureCount;
    public TimeSpan? DataUpdatedAt => Snapshot.DataUpdatedAt;
    public TimeSpan? ErrorUpdatedAt => Snapshot.ErrorUpdatedAt;

    /// <summary>Force a refetch for this query.</summary>
    public Task<T?> RefetchAsync(CancellationToken cancellationToken = default)
    {
        QueryCacheEntry<T>? entry;
        QueryCacheEntry<T>.QueryObserverRegistration? reg;
        lock (_gate)
        {
            // A disposed query, or one whose key selector returned null, resolves to default
            // without fetching.
            if (_disposed) return Task.FromResult<T?>(default);
            entry = _activeEntry.Peek();
            reg = _registration;
        }

        if (entry is null || reg is null)
        {
            return Task.FromResult<T?>(default);
        }

        return RefetchCoreAsync(entry, reg, cancellationToken);
    }

    /// <summary>
    /// Fetches through the entry with this query's registration; a fetch already in flight is
    /// joined. Failures propagate to the caller as well as into the snapshot.
    /// </summary>
    private static async Task<T?> RefetchCoreAsync(
        QueryCacheEntry<T> entry,
        QueryCacheEntry<T>.QueryObserverRegistration reg,
        CancellationToken cancellationToken)
        => await entry.FetchAsync(reg.Fetcher, reg.RetryPolicy, reg.StaleTime, cancellationToken).ConfigureAwait(false);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pollTimer?.Dispose();
            _pollTimer = null;
        }

        _client.UnregisterPoller(this);
        // The key effect is disposed before detaching so the selector cannot reattach an observer
        // afterwards.
        _keyEffect?.Dispose();
        // _activeEntry still points at the last entry, so its last snapshot stays readable after
        // disposal.
        DetachCurrent();
    }

    private void AttachKey(QueryKey key, Func<CancellationToken, Task<T>> fetcher)
    {
        var entry = _client.GetOrCreateEntry(key, _options);
        var reg = new QueryCacheEntry<T>.QueryObserverRegistration(
            fetcher: fetcher,
            staleTime: _options?.StaleTime ?? _client.DefaultStaleTime,
            retryPolicy: _client.ResolveRetryPolicy(_options),
            refetchOnWindowFocus: _options?.RefetchOnWindowFocus ?? _client.DefaultRefetchOnWindowFocus,
            enabled: _options?.Enabled ?? true);

        lock (_gate)
        {
            // A query disposed in the meantime neither registers an observer nor publishes the
            // entry, though the cache entry itself has already been created.
            if (_disposed) return;
            _registration = reg;
        }

        // The entry is published before AddObserver, so the stale and fetching updates it makes
        // are visible through this query.
        _activeEntry.Value = entry;
        entry.AddObserver(reg);
    }

    private void DetachCurrent()
    {
        QueryCacheEntry<T>? entry;
        QueryCacheEntry<T>.QueryObserverRegistration? reg;
        lock (_gate)
        {
            entry = _activeEntry.Peek();
            reg = _registration;
            _registration = null;
        }

        if (entry is not null && reg is not null)
        {
            entry.RemoveObserver(reg);
        }
    }

    private void SchedulePollIfAllowed()
    {
        if (_refetchInterval is not { } interval) return;
        lock (_gate)
        {
            if (_disposed) return;
            // The previous timer is always dropped first, so at most one poll timer exists per
            // query.
            _pollTimer?.Dispose();
            _pollTimer = null;
            if (!CanPollNow()) return;
            _pollTimer = _client.Clock.Schedule(interval, OnPollTick);
        }
    }

    private bool CanPollNow()
    {
        if (_refetchInterval is null) return false;
        // Enabled is read from the options, so a disabled query never polls.
        if (!(_options?.Enabled ?? true)) return false;

        // Without background polling, the app must be active and the window focused.
        return _refetchIntervalInBackground || (_client.IsAppActive && _client.IsWindowFocused);
    }

    private void OnPollTick()
    {
        QueryCacheEntry<T>? entry;
        QueryCacheEntry<T>.QueryObserverRegistration? reg;
        lock (_gate)
        {
            // This timer has fired, so it is cleared before any early return and is not disposed
            // by a later reschedule.
            _pollTimer = null;
            if (_disposed) return;
            if (!CanPollNow()) return;
            entry = _activeEntry.Peek();
            reg = _registration;
        }

        if (entry is not null && reg is not null)
        {
            // Fire-and-forget; the entry's own status handling annotates
            // the snapshot with success / error / fetching.
            _ = entry.FetchAsync(reg.Fetcher, reg.RetryPolicy, reg.StaleTime, CancellationToken.None)
                .ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        // Re-schedule against whatever the visibility predicate says now.
        SchedulePollIfAllowed();
    }

    void IQueryPollingParticipant.OnVisibilityChanged() => SchedulePollIfAllowed();

    void IQueryPollingParticipant.OnClientDisposed()
    {
        // Only the poll timer stops; the observer stays attached until Dispose.
        lock (_gate)
        {
            _pollTimer?.Dispose();
            _pollTimer = null;
        }
    }
}
