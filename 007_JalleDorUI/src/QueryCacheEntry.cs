using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.UI;

/// <summary>
/// Per-key cache entry. Holds the reactive <see cref="State{T}"/> the
/// query's snapshot derives from plus the bookkeeping the observer
/// machinery needs: the attached observers, the in-flight fetch's
/// cancellation source, and the scheduled stale timer.
///
/// <para>
/// The non-generic base <see cref="QueryCacheEntry"/> lets the client
/// store entries of different value types together.
/// </para>
/// </summary>
internal sealed class QueryCacheEntry<T> : QueryCacheEntry
{
    private readonly QueryClient _client;
    private readonly QueryKey _key;
    private readonly State<QuerySnapshot<T>> _state;
    private readonly object _gate = new();
    private readonly List<QueryObserverRegistration> _observers = [];

    private Func<CancellationToken, Task<T>>? _lastFetcher;
    private RetryPolicy _lastRetryPolicy;
    private TimeSpan _staleTime;
    private bool _invalidated;
    private int _generation;
    private CancellationTokenSource? _inFlightCts;
    private Task<T>? _inFlightTask;
    private IDisposable? _staleTimer;
    private bool _disposed;

    public QueryCacheEntry(QueryClient client, QueryKey key, QueryOptions<T>? options)
    {
        _client = client;
        _key = key;
        _staleTime = options?.StaleTime ?? client.DefaultStaleTime;
        _lastRetryPolicy = client.ResolveRetryPolicy(options);

        // If the caller seeded initial data, the entry starts as success
        // and is marked stale on the next observer attach if `staleTime`
        // has elapsed by TanStack rules.
        if (options is { HasInitialData: true })
        {
            _state = new State<QuerySnapshot<T>>(
                new QuerySnapshot<T>(
                    status: QueryStatus.Success,
                    data: options.InitialData,
                    hasData: true,
                    error: null,
                    isFetching: false,
                    isStale: _staleTime == TimeSpan.Zero,
                    failureCount: 0,
                    dataUpdatedAt: client.Clock.Now,
                    errorUpdatedAt: null),
                client.Dispatcher);
            return;
        }

        _state = new State<QuerySnapshot<T>>(
            new QuerySnapshot<T>(
                status: QueryStatus.Pending,
                data: default,
                hasData: false,
                error: null,
                isFetching: false,
                isStale: true,
                failureCount: 0,
                dataUpdatedAt: null,
                errorUpdatedAt: null),
            client.Dispatcher);
    }

    public override Type ValueType => typeof(T);

    public QueryKey Key => _key;
    public State<QuerySnapshot<T>> State => _state;

    /// <summary>
    /// Returns cached data when the entry already has it.
    /// </summary>
    public bool TryGetData(out T data)
    {
        // Reads without the lock and ignores staleness, so stale data, or data kept after an
        // error, is returned too.
        var snap = _state.Peek();
        if (snap.HasData)
        {
            data = snap.Data!;
            return true;
        }

        data = default!;
        return false;
    }

    /// <summary>
    /// Returns cached data when the snapshot is non-stale against the
    /// supplied <paramref name="staleTime"/> policy.
    /// </summary>
    public bool TryGetFreshData(TimeSpan staleTime, out T data)
    {
        // The lock is needed because IsStaleCore also reads _invalidated.
        lock (_gate)
        {
            var snap = _state.Peek();
            if (snap.HasData && !IsStaleCore(snap, staleTime))
            {
                data = snap.Data!;
                return true;
            }
        }

        data = default!;
        return false;
    }

    public void SetData(T data)
    {
        _client.PostToUi(() =>
        {
            TimeSpan now;
            TimeSpan effectiveStale;
            bool hasObservers;
            lock (_gate)
            {
                if (_disposed) return;
                now = _client.Clock.Now;
                // Writing data directly ends any invalidation, the same as a successful fetch.
                _invalidated = false;
                effectiveStale = EffectiveStaleTimeLocked();
                hasObservers = _observers.Count > 0;
            }

            var isStale = effectiveStale == TimeSpan.Zero;
            Reactive.Untrack(() =>
            {
                var prev = _state.Peek();
                _state.Value = new QuerySnapshot<T>(
                    status: QueryStatus.Success,
                    data: data,
                    hasData: true,
                    error: null,
                    isFetching: prev.IsFetching,
                    isStale: isStale,
                    failureCount: 0,
                    dataUpdatedAt: now,
                    errorUpdatedAt: prev.ErrorUpdatedAt);
                return 0;
            });

            if (hasObservers && !isStale)
            {
                ScheduleStaleTimer(now, effectiveStale);
            }
            else
            {
                CancelStaleTimer();
            }
        });
    }

    public void UpdateData(Func<T, T> updater)
    {
        _client.PostToUi(() =>
        {
            var prev = _state.Peek();
            // The updater receives default when the entry holds no data yet.
            var data = prev.HasData ? prev.Data! : default!;
            SetData(updater(data));
        });
    }

    public void AddObserver(QueryObserverRegistration reg)
    {
        bool shouldFetch = false;
        Func<CancellationToken, Task<T>>? fetcher = null;
        RetryPolicy retryPolicy = default;
        TimeSpan staleTime = TimeSpan.Zero;
        bool stateNeedsUpdate = false;
        bool nextStale = true;
        TimeSpan? dataUpdatedAt = null;

        lock (_gate)
        {
            if (_disposed) return;
            // A disabled observer is still registered and still updates the stale flag and timer;
            // it only skips the fetch.
            _observers.Add(reg);

            // The most recently-added observer wins for fetcher / policy
            // routing — typically there's exactly one per query in the
            // common case.
            _lastFetcher = reg.Fetcher;
            _lastRetryPolicy = reg.RetryPolicy;
            _staleTime = reg.StaleTime;

            var snap = _state.Peek();
            nextStale = IsStaleCore(snap, reg.StaleTime);
            if (snap.IsStale != nextStale)
            {
                stateNeedsUpdate = true;
            }

            dataUpdatedAt = snap.DataUpdatedAt;
            // Fetch on attach when enabled and the data is missing or stale; fresh data is served
            // from the cache.
            if (reg.Enabled && (!snap.HasData || nextStale))
            {
                shouldFetch = true;
                fetcher = reg.Fetcher;
                retryPolicy = reg.RetryPolicy;
                staleTime = reg.StaleTime;
            }
            else if (!nextStale && dataUpdatedAt.HasValue)
            {
                staleTime = reg.StaleTime;
            }
        }

        // State changes run outside the lock and through Untrack, so the calling effect does not
        // subscribe to this entry as a side effect.
        if (stateNeedsUpdate)
        {
            Reactive.Untrack(() =>
            {
                _state.Update(s => s.WithStale(nextStale));
                return 0;
            });
        }

        if (!nextStale && dataUpdatedAt.HasValue)
        {
            ScheduleStaleTimer(dataUpdatedAt.Value, staleTime);
        }

        if (shouldFetch && fetcher is not null)
        {
            FetchAsync(fetcher, retryPolicy, staleTime, CancellationToken.None);
        }
    }

    public void RemoveObserver(QueryObserverRegistration reg)
    {
        lock (_gate)
        {
            _observers.Remove(reg);
            // Removing the last observer stops the stale countdown. A fetch already in flight
            // keeps running and still applies its result.
            if (_observers.Count == 0)
            {
                CancelStaleTimerLocked();
            }
        }
    }

    public Task<T> FetchAsync(
        Func<CancellationToken, Task<T>> fetcher,
        RetryPolicy retryPolicy,
        TimeSpan staleTime,
        CancellationToken callerToken)
    {
        Task<T> inFlight;
        bool launch = false;
        CancellationTokenSource? fetchCts = null;
        TaskCompletionSource<T>? tcs = null;
        int generation = 0;

        lock (_gate)
        {
            if (_disposed)
            {
                // After disposal, every fetch request gets an already cancelled task and nothing
                // is launched.
                return Task.FromCanceled<T>(new CancellationToken(canceled: true));
            }

            _lastFetcher = fetcher;
            _lastRetryPolicy = retryPolicy;
            _staleTime = staleTime;

            // Be-dedupe consecutive invalidations — TanStack's invalidateQueries
            // semantics. If a fetch is already in flight, share its result
            // instead of issuing a duplicate.
            if (_inFlightTask is not null && !_inFlightTask.IsCompleted)
            {
                // Joining callers share the running fetch, which keeps the fetcher, retry policy
                // and stale time it was launched with. Only the routing fields above take the new
                // values.
                inFlight = _inFlightTask;
            }
            else
            {
                // Each UI callback captures its generation and compares it with the current one,
                // so a new generation turns every callback queued by an earlier fetch into a
                // no-op.
                generation = ++_generation;
                fetchCts = new CancellationTokenSource();
                // RunContinuationsAsynchronously keeps awaiters of the shared task from running
                // inline on whichever thread completes it.
                tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
                _inFlightCts = fetchCts;
                inFlight = tcs.Task;
                _inFlightTask = inFlight;
                launch = true;
            }
        }

        if (launch)
        {
            // Flip `IsFetching` on the UI thread unless this fetch has
            // already been superseded, cancelled or disposed by then.
            _client.PostToUi(() =>
            {
                lock (_gate)
                {
                    if (_disposed || generation != _generation || _inFlightTask is null) return;
                }

                Reactive.Untrack(() =>
                {
                    _state.Update(s => s.IsFetching ? s : s.WithFetching(true));
                    return 0;
                });
            });

            // Run the retry loop on a non-UI thread; final state transitions
            // hop back to the UI thread via the client's dispatcher.
            _ = RunFetchWithRetryAsync(
                generation: generation,
                fetchCts: fetchCts!,
                tcs: tcs!,
                fetcher: fetcher,
                retryPolicy: retryPolicy,
                staleTime: staleTime);
        }

        // The caller's token is never linked to fetchCts, so cancelling it cannot stop the shared
        // fetch here. An uncancellable token gets the shared task itself.
        if (!callerToken.CanBeCanceled)
        {
            return inFlight;
        }

        return WaitWithCancellationAsync(inFlight, callerToken);
    }

    public override Task? Invalidate(bool refetchActive)
    {
        Func<CancellationToken, Task<T>>? refetchFetcher = null;
        RetryPolicy refetchRetry = default;
        TimeSpan refetchStale = TimeSpan.Zero;
        bool shouldRefetch = false;

        lock (_gate)
        {
            if (_disposed) return null;
            // Stays set until a success or SetData, so every staleness check in between reports
            // stale whatever the observers' stale time.
            _invalidated = true;
            CancelStaleTimerLocked();

            // Pick the most recently-registered enabled observer's config
            // for the refetch — mirrors the routing rule used by AddObserver.
            for (int i = _observers.Count - 1; i >= 0; i--)
            {
                if (_observers[i].Enabled)
                {
                    shouldRefetch = true;
                    refetchFetcher = _observers[i].Fetcher;
                    refetchRetry = _observers[i].RetryPolicy;
                    refetchStale = _observers[i].StaleTime;
                    break;
                }
            }

            refetchFetcher ??= _lastFetcher;
        }

        _client.PostToUi(() =>
        {
            Reactive.Untrack(() =>
            {
                _state.Update(s => s.IsStale ? s : s.WithStale(true));
                return 0;
            });
        });

        if (refetchActive && shouldRefetch && refetchFetcher is not null)
        {
            // Cancelling first clears the in-flight task, so FetchAsync launches a fresh fetch
            // instead of joining the one started before the invalidation.
            CancelInFlight();
            return FetchAsync(refetchFetcher, refetchRetry, refetchStale, CancellationToken.None);
        }

        return null;
    }

    public override void CancelInFlight()
    {
        CancellationTokenSource? toCancel;
        lock (_gate)
        {
            // Bump the generation BEFORE cancelling so the in-flight retry
            // loop sees the mismatch at every checkpoint and bails out
            // instead of applying its result. We unconditionally cancel
            // any outstanding `_inFlightCts` even when no task is actually
            // running - this lets a fresh fetch (e.g. the imperative
            // `Invalidate(refetchActive: true)` after the user navigated
            // away and back) start cleanly without fighting a stale CTS.
            _generation++;
            toCancel = _inFlightCts;
            _inFlightCts = null;
            _inFlightTask = null;
        }

        if (toCancel is not null)
        {
            // The CTS may already be disposed if a previous cancel raced
            // with `RunFetchWithRetryAsync`'s finally block. Cancelling a
            // disposed `CancellationTokenSource` throws synchronously
            // off the user's invalidation path; swallow it because the
            // fetch we wanted to cancel has already terminated.
            try { toCancel.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        // Always reset `IsFetching` so a leftover `true` from a fetcher
        // that lost the cancellation race doesn't stick around forever
        // and starve the next invalidate.
        _client.PostToUi(() =>
        {
            Reactive.Untrack(() =>
            {
                _state.Update(s => s.IsFetching ? s.WithFetching(false) : s);
                return 0;
            });
        });
    }

    public override void RefetchIfStaleOnFocus()
    {
        Func<CancellationToken, Task<T>>? fetcher;
        RetryPolicy retryPolicy;
        TimeSpan staleTime;

        lock (_gate)
        {
            // Focus refetch never runs without observers, and only a registration that is both
            // enabled and opted in is considered.
            if (_disposed || _observers.Count == 0) return;

            // Walk observers in reverse so the most recently-mounted opt-in
            // observer wins - same routing rule as `Invalidate`. Stop at
            // the first registration that opted into window-focus refetch.
            QueryObserverRegistration? chosen = null;
            for (int i = _observers.Count - 1; i >= 0; i--)
            {
                if (_observers[i].Enabled && _observers[i].RefetchOnWindowFocus)
                {
                    chosen = _observers[i];
                    break;
                }
            }

            if (chosen is null) return;

            var snap = _state.Peek();
            // Fresh data is kept: focus only refetches when the chosen observer's stale time says
            // the data is stale.
            if (!IsStaleCore(snap, chosen.StaleTime)) return;

            fetcher = chosen.Fetcher;
            retryPolicy = chosen.RetryPolicy;
            staleTime = chosen.StaleTime;
        }

        if (fetcher is not null)
        {
            FetchAsync(fetcher, retryPolicy, staleTime, CancellationToken.None);
        }
    }

    public override void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            // Bumping the generation turns every UI callback this entry has queued into a no-op.
            _generation++;
            cts = _inFlightCts;
            _inFlightCts = null;
            _inFlightTask = null;
            _observers.Clear();
            CancelStaleTimerLocked();
        }

        if (cts is not null)
        {
            // The CTS may already have been disposed by the fetch loop;
            // don't let that exception escape.
            try { cts.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// The fetch loop: runs the fetcher, and on failure waits the policy's delay and tries again
    /// while the policy allows. The result goes to the snapshot (ApplySuccess / ApplyError) and to
    /// the shared task. Each checkpoint stops once the generation has moved on (cancel, a newer
    /// fetch, dispose); the task is then cancelled.
    /// </summary>
    private async Task RunFetchWithRetryAsync(
        int generation,
        CancellationTokenSource fetchCts,
        TaskCompletionSource<T> tcs,
        Func<CancellationToken, Task<T>> fetcher,
        RetryPolicy retryPolicy,
        TimeSpan staleTime)
    {
        var ct = fetchCts.Token;
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                if (!IsCurrent(generation) || ct.IsCancellationRequested)
                {
                    tcs.TrySetCanceled(ct);
                    return;
                }

                try
                {
                    var data = await fetcher(ct).ConfigureAwait(false);
                    ApplySuccess(generation, data, staleTime);
                    tcs.TrySetResult(data);
                    return;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    ClearInFlightIfCurrent(generation);
                    tcs.TrySetCanceled(ct);
                    return;
                }
                catch (Exception ex) when (!retryPolicy.CanRetry(attempt, ex))
                {
                    ApplyError(generation, ex, attempt + 1);
                    tcs.TrySetException(ex);
                    return;
                }
                catch (Exception ex)
                {
                    try
                    {
                        await _client.DelayAsync(retryPolicy.RetryDelay(attempt, ex), ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        tcs.TrySetCanceled(ct);
                        return;
                    }
                }
            }
        }
        finally
        {
            fetchCts.Dispose();
        }
    }

    private bool IsCurrent(int generation)
    {
        lock (_gate) return !_disposed && generation == _generation;
    }

    /// <summary>A caller's token cancels only its own wait, never the shared fetch.</summary>
    private static Task<T> WaitWithCancellationAsync(Task<T> inFlight, CancellationToken callerToken)
        => inFlight.WaitAsync(callerToken);

    private void ClearInFlightIfCurrent(int generation)
    {
        // This can be reached directly from a fetch task, so marshal the
        // mutation back to the UI dispatcher before signaling state.
        _client.PostToUi(() =>
        {
            lock (_gate)
            {
                // If a newer fetch or a cancel happened since this was queued, the in-flight
                // fields are left alone.
                if (_disposed || generation != _generation) return;
                _inFlightCts = null;
                _inFlightTask = null;
            }

            Reactive.Untrack(() =>
            {
                _state.Update(s => s.IsFetching ? s.WithFetching(false) : s);
                return 0;
            });
        });
    }

    private void ApplySuccess(int generation, T data, TimeSpan staleTime)
    {
        _client.PostToUi(() =>
        {
            TimeSpan now;
            TimeSpan effectiveStale;
            bool hasObservers;
            lock (_gate)
            {
                if (_disposed || generation != _generation) return;
                _inFlightCts = null;
                _inFlightTask = null;
                _invalidated = false;
                now = _client.Clock.Now;
                // Without observers, the stale time of the fetch that produced this data is used
                // instead of the stored one.
                effectiveStale = _observers.Count > 0
                    ? EffectiveStaleTimeLocked()
                    : staleTime;
                hasObservers = _observers.Count > 0;
            }

            // Only a zero stale time marks fresh data stale at once. An infinite one leaves it
            // fresh, and ScheduleStaleTimer arms nothing.
            var isStale = effectiveStale == TimeSpan.Zero;
            Reactive.Untrack(() =>
            {
                var prev = _state.Peek();
                _state.Value = new QuerySnapshot<T>(
                    status: QueryStatus.Success,
                    data: data,
                    hasData: true,
                    error: null,
                    isFetching: false,
                    isStale: isStale,
                    failureCount: 0,
                    dataUpdatedAt: now,
                    errorUpdatedAt: prev.ErrorUpdatedAt);
                return 0;
            });

            if (hasObservers && !isStale)
            {
                ScheduleStaleTimer(now, effectiveStale);
            }
            else
            {
                CancelStaleTimer();
            }
        });
    }

    private void ApplyError(int generation, Exception error, int failureCount)
    {
        _client.PostToUi(() =>
        {
            TimeSpan now;
            lock (_gate)
            {
                if (_disposed || generation != _generation) return;
                _inFlightCts = null;
                _inFlightTask = null;
                now = _client.Clock.Now;
            }

            Reactive.Untrack(() =>
            {
                var prev = _state.Peek();
                _state.Value = new QuerySnapshot<T>(
                    status: QueryStatus.Error,
                    // Per TanStack rules, a refetch failure does not clear the
                    // previous data — the UI keeps rendering the last success
                    // payload while exposing the fresh error.
                    data: prev.HasData ? prev.Data! : default!,
                    hasData: prev.HasData,
                    error: error,
                    isFetching: false,
                    isStale: true,
                    failureCount: failureCount,
                    dataUpdatedAt: prev.DataUpdatedAt,
                    errorUpdatedAt: now);
                return 0;
            });

            // An error snapshot is always stale, so a pending countdown has nothing left to flip.
            CancelStaleTimer();
        });
    }

    private bool IsStaleCore(QuerySnapshot<T> snap, TimeSpan staleTime)
    {
        // An invalidation makes the entry stale whatever the stale time, even an infinite one,
        // until a success or SetData clears the flag.
        if (_invalidated) return true;
        if (!snap.HasData || !snap.DataUpdatedAt.HasValue) return true;
        // InfiniteTimeSpan is minus one millisecond, so it must be tested before the "<= Zero"
        // check below; otherwise an infinite stale time would read as always stale.
        if (staleTime == Timeout.InfiniteTimeSpan) return false;
        if (staleTime <= TimeSpan.Zero) return true;
        // Example: with a stale time of 30s, data written at 10s and the clock at 40s, 30s have
        // elapsed. That counts as stale because the comparison is inclusive.
        return _client.Clock.Now - snap.DataUpdatedAt.Value >= staleTime;
    }

    /// <summary>
    /// The shortest finite stale time among attached observers governs the entry; infinite wins
    /// only when every observer is infinite. Example: {infinite, 10s, 5s} yields 5s. With no
    /// observers, the last stale time routed through AddObserver or FetchAsync applies.
    /// </summary>
    private TimeSpan EffectiveStaleTimeLocked()
    {
        if (_observers.Count == 0) return _staleTime;
        var min = _observers[0].StaleTime;
        for (int i = 1; i < _observers.Count; i++)
        {
            var candidate = _observers[i].StaleTime;
            // An infinite running minimum is replaced by any candidate, so a later finite value
            // never loses to an earlier infinite one.
            if (min == Timeout.InfiniteTimeSpan) { min = candidate; continue; }
            if (candidate == Timeout.InfiniteTimeSpan) continue;
            if (candidate < min) min = candidate;
        }
        return min;
    }

    private void ScheduleStaleTimer(TimeSpan updatedAt, TimeSpan staleTime)
    {
        // Infinite and zero stale times need no countdown: the first never goes stale by age, and
        // the second is stale already.
        if (staleTime == Timeout.InfiniteTimeSpan || staleTime <= TimeSpan.Zero)
        {
            CancelStaleTimer();
            return;
        }

        // Example: with a stale time of 60s, data written at 100s and the clock at 130s, 30s
        // remain, so the timer fires at 160s.
        var elapsed = _client.Clock.Now - updatedAt;
        var remaining = staleTime - elapsed;
        if (remaining <= TimeSpan.Zero)
        {
            // Already stale - mark immediately so observers refetch via the
            // next attach rather than waiting for a redundant timer tick.
            Reactive.Untrack(() =>
            {
                _state.Update(s => s.IsStale ? s : s.WithStale(true));
                return 0;
            });
            return;
        }

        // The lock is taken only after the state update above. The timer is armed only while
        // observers remain, matching RemoveObserver, which cancels it when the last one leaves.
        lock (_gate)
        {
            if (_disposed || _observers.Count == 0) return;
            CancelStaleTimerLocked();
            _staleTimer = _client.Clock.Schedule(remaining, OnStaleTimerFired);
        }
    }

    private void OnStaleTimerFired()
    {
        bool flip;
        lock (_gate)
        {
            // The fired timer is dropped first so a later cancel does not dispose it again.
            _staleTimer = null;
            if (_disposed) return;

            var snap = _state.Peek();
            // Re-evaluated against the observers attached now, which may differ from those
            // attached when the timer was armed.
            var stale = EffectiveStaleTimeLocked();
            flip = IsStaleCore(snap, stale);
        }

        if (flip)
        {
            Reactive.Untrack(() =>
            {
                _state.Update(s => s.IsStale ? s : s.WithStale(true));
                return 0;
            });
        }
    }

    private void CancelStaleTimer()
    {
        lock (_gate)
        {
            CancelStaleTimerLocked();
        }
    }

    private void CancelStaleTimerLocked()
    {
        _staleTimer?.Dispose();
        _staleTimer = null;
    }

    /// <summary>
    /// Per-observer config. Invalidate and focus refetch route through the most recently added
    /// enabled registration.
    /// </summary>
    internal sealed class QueryObserverRegistration
    {
        public Func<CancellationToken, Task<T>> Fetcher;
        public TimeSpan StaleTime;
        public RetryPolicy RetryPolicy;
        public bool RefetchOnWindowFocus;
        public bool Enabled;

        public QueryObserverRegistration(
            Func<CancellationToken, Task<T>> fetcher,
            TimeSpan staleTime,
            RetryPolicy retryPolicy,
            bool refetchOnWindowFocus,
            bool enabled)
        {
            Fetcher = fetcher;
            StaleTime = staleTime;
            RetryPolicy = retryPolicy;
            RefetchOnWindowFocus = refetchOnWindowFocus;
            Enabled = enabled;
        }
    }
}
