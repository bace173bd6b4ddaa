/*
 * Keeps the cached state of a paged query: an observable snapshot of the loaded pages, plus the
 * bookkeeping that lets only one fetch run at a time. FetchNextPageAsync, FetchPreviousPageAsync
 * and RefetchAllPagesAsync each take _gate. If a fetch is still running they return its task;
 * otherwise they bump _generation, create a linked token source and a completion source, and start
 * a background run outside the lock. SetFetching, ApplyData, ApplyError and ReleaseInFlight ignore
 * any generation that is no longer current, so CancelInFlight and Dispose discard outstanding work
 * just by incrementing _generation. Snapshot writes are posted to the UI thread through the
 * client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace JalleDor.UI;

/// <summary>
/// 已完成分页拉取后物化为 InfiniteData&lt;TPage, TPageParam&gt;,
/// 通过 QueryKey→InfiniteData&lt;,&gt; 单一映射写入 QueryClient。
/// </summary>
internal sealed partial class InfiniteQueryCacheEntry<TPage, TPageParam> : QueryCacheEntry
{
    private readonly QueryClient _client;
    private readonly QueryKey _key;
    private readonly TPageParam _initialPageParam;
    private readonly Func<TPageParam, CancellationToken, Task<TPage>> _fetcher;
    private readonly Func<TPage, IReadOnlyList<TPage>, TPageParam> _getNextPageParam;
    private readonly Func<TPage, IReadOnlyList<TPage>, TPageParam>? _getPreviousPageParam;
    private readonly TimeSpan _staleTime;
    private readonly RetryPolicy _retryPolicy;
    private readonly bool _refetchOnWindowFocus;
    private readonly State<InfiniteQuerySnapshot<TPage, TPageParam>> _state;
    private readonly object _gate = new();
    /// <summary>
    /// Net count of AddObserver minus RemoveObserver calls, clamped at zero. Invalidate and
    /// RefetchIfStaleOnFocus only refetch while it is above zero.
    /// </summary>
    private int _observerCount;
    /// <summary>
    /// Set by Invalidate and cleared only when ApplyData publishes a current result. While it is
    /// set, IsStaleLocked reports stale whatever the age of the data.
    /// </summary>
    private bool _invalidated;
    /// <summary>
    /// Incremented on every fetch start, cancel and dispose. A callback carrying an older number is
    /// a no-op.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Token source and task of the running fetch. While _inFlightTask is incomplete, new fetch
    /// requests join it instead of starting another.
    /// </summary>
    private CancellationTokenSource? _inFlightCts;
    private Task? _inFlightTask;
    private bool _disposed;

    public InfiniteQueryCacheEntry(
        QueryClient client,
        QueryKey key,
        TPageParam initialPageParam,
        Func<TPageParam, CancellationToken, Task<TPage>> fetcher,
        Func<TPage, IReadOnlyList<TPage>, TPageParam> getNextPageParam,
        InfiniteQueryOptions<TPage, TPageParam>? options)
    {
        _client = client;
        _key = key;
        _initialPageParam = initialPageParam;
        _fetcher = fetcher;
        _getNextPageParam = getNextPageParam;
        _getPreviousPageParam = options?.GetPreviousPageParam;
        // A null options object or a null field falls back to the client's defaults.
        _staleTime = options?.StaleTime ?? client.DefaultStaleTime;
        _retryPolicy = client.ResolveRetryPolicy(options?.RetryCount, options?.RetryDelay);
        _refetchOnWindowFocus = options?.RefetchOnWindowFocus ?? client.DefaultRefetchOnWindowFocus;
        // The entry starts Pending with no data; the snapshot's isStale defaults to true.
        _state = new State<InfiniteQuerySnapshot<TPage, TPageParam>>(
            new InfiniteQuerySnapshot<TPage, TPageParam>(QueryStatus.Pending), client.Dispatcher, true);
    }

    public override Type ValueType => typeof(InfiniteData<TPage, TPageParam>);
    public QueryKey Key => _key;
    public State<InfiniteQuerySnapshot<TPage, TPageParam>> State => _state;

    public void AddObserver(bool enabled)
    {
        bool triggerInitialFetch = false;
        lock (_gate)
        {
            if (_disposed) return;
            _observerCount++;
            var snap = _state.Peek();
            // Fetches on attach only when the observer is enabled and there is nothing cached or
            // the cached data is stale by IsStaleLocked.
            if (enabled && (snap.Data == null || IsStaleLocked(snap)))
                triggerInitialFetch = true;
        }

        if (triggerInitialFetch)
            _ = RefetchAllPagesAsync(CancellationToken.None);
    }

    public void RemoveObserver()
    {
        lock (_gate)
        {
            // Clamped so that an extra RemoveObserver cannot drive the count negative.
            if (_observerCount > 0) _observerCount--;
        }
    }

    // ---- Fetch ----

    public Task FetchNextPageAsync(CancellationToken ct)
    {
        TPageParam? cursor;
        InfiniteData<TPage, TPageParam>? oldData;
        int gen;
        CancellationTokenSource cts;
        TaskCompletionSource<bool> tcs;

        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            // Any running fetch, including a full refetch, is returned as is. A next-page request
            // made during a refetch therefore waits on the refetch and loads no extra page.
            if (_inFlightTask != null && !_inFlightTask.IsCompleted)
                return _inFlightTask;
            var snap = _state.Peek();
            // With no pages there is nothing to extend, so this loads the first page through a
            // full refetch.
            if (snap.Data == null || snap.Data.Pages.Count == 0)
                return RefetchAllPagesAsync(ct);
            var pages = snap.Data.Pages;
            // The cursor is derived from the last page and the whole list. A null cursor means
            // there is no further page, and the call completes at once.
            var nextCursor = _getNextPageParam(pages[^1], pages);
            if (!HasCursor(nextCursor)) return Task.CompletedTask;

            oldData = snap.Data;
            cursor = nextCursor;
            gen = ++_generation;
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // RunContinuationsAsynchronously keeps awaiting callers' continuations from running
            // inline on the thread that completes tcs.
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlightCts = cts;
            _inFlightTask = tcs.Task;
        }

        // The run gets the generation, token source and pages captured under the lock. Callers
        // await tcs.Task, not the run itself.
        _ = RunFetchPageAsync(gen, cts, tcs, oldData, cursor!, next: true);
        return tcs.Task;
    }

    public Task FetchPreviousPageAsync(CancellationToken ct)
    {
        TPageParam? cursor;
        InfiniteData<TPage, TPageParam>? oldData;
        int gen;
        CancellationTokenSource cts;
        TaskCompletionSource<bool> tcs;

        lock (_gate)
        {
            // Without a previous-page function, backward paging is disabled and the call completes
            // immediately.
            if (_disposed || _getPreviousPageParam == null)
                return Task.CompletedTask;
            if (_inFlightTask != null && !_inFlightTask.IsCompleted)
                return _inFlightTask;
            var snap = _state.Peek();
            if (snap.Data == null || snap.Data.Pages.Count == 0)
                return RefetchAllPagesAsync(ct);
            var pages = snap.Data.Pages;
            // The backward cursor is derived from the first page, mirroring the next-page case.
            var prevCursor = _getPreviousPageParam(pages[0], pages);
            if (!HasCursor(prevCursor)) return Task.CompletedTask;

            oldData = snap.Data;
            cursor = prevCursor;
            gen = ++_generation;
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlightCts = cts;
            _inFlightTask = tcs.Task;
        }

        _ = RunFetchPageAsync(gen, cts, tcs, oldData, cursor!, next: false);
        return tcs.Task;
    }

    public Task RefetchAllPagesAsync(CancellationToken ct)
    {
        int gen, count;
        CancellationTokenSource cts;
        TaskCompletionSource<bool> tcs;

        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            if (_inFlightTask != null && !_inFlightTask.IsCompleted)
                return _inFlightTask;
            var snap = _state.Peek();
            // The number of pages to reload keeps the list length: with 3 pages loaded count is 3,
            // and with no data or an empty list it is 1.
            int existingCount = snap.Data?.Pages is { Count: > 0 } p ? p.Count : 0;
            count = Math.Max(existingCount, 1);
            gen = ++_generation;
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlightCts = cts;
            _inFlightTask = tcs.Task;
        }

        _ = RunRefetchAllAsync(gen, cts, tcs, count);
        return tcs.Task;
    }

    public override Task? Invalidate(bool refetchActive)
    {
        bool hasActiveObservers;
        lock (_gate)
        {
            if (_disposed) return null;
            _invalidated = true;
            hasActiveObservers = _observerCount > 0;
        }

        _client.PostToUi(() =>
        {
            Reactive.Untrack(() =>
            {
                _state.Update(s =>
                {
                    // Returning the same value when already stale avoids writing an equal
                    // snapshot.
                    if (s.IsStale) return s;
                    return s.WithStale(true);
                });
                return 0;
            });
        });

        // Refetches only when asked and someone is observing. CancelInFlight clears _inFlightTask
        // first, so RefetchAllPagesAsync starts a fresh run instead of returning the old one.
        if (refetchActive && hasActiveObservers)
        {
            CancelInFlight();
            return RefetchAllPagesAsync(CancellationToken.None);
        }

        return null;
    }

    public override void CancelInFlight()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            // Bumping the generation turns every pending callback of the cancelled run into a
            // no-op.
            _generation++;
            cts = _inFlightCts;
            _inFlightCts = null;
            _inFlightTask = null;
        }

        if (cts != null)
        {
            // Cancel runs outside the lock, so token callbacks it triggers do not run while _gate
            // is held.
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
        }

        _client.PostToUi(() =>
        {
            Reactive.Untrack(() =>
            {
                // The cancelled run's own updates will be dropped, so the fetching flags are
                // cleared here. WithFetching(false) also resets the next and previous flags.
                _state.Update(s => s.IsFetching
                    ? s.WithFetching(false)
                    : s);
                return 0;
            });
        });
    }

    public override void RefetchIfStaleOnFocus()
    {
        bool shouldRefetch;
        lock (_gate)
        {
            // Needs an observer, the focus option and stale data, checked in that order under the
            // lock.
            if (_disposed || _observerCount == 0 || !_refetchOnWindowFocus)
                return;
            shouldRefetch = IsStaleLocked(_state.Peek());
        }
        if (shouldRefetch)
            _ = RefetchAllPagesAsync(CancellationToken.None);
    }

    /// <summary>
    /// Idempotent. It stops future callbacks and cancels the running fetch but leaves the last
    /// snapshot in State.
    /// </summary>
    public override void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            cts = _inFlightCts;
            _inFlightCts = null;
            _inFlightTask = null;
            _observerCount = 0;
        }
        if (cts != null)
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    // ---- internal helpers ----

    private void SetFetching(int generation, bool isFetching, bool next, bool prev)
    {
        _client.PostToUi(() =>
        {
            // The generation is checked when the posted action runs, not when it is posted, so a
            // cancel in between still wins.
            lock (_gate) { if (_disposed || generation != _generation) return; }
            Reactive.Untrack(() =>
            {
                _state.Update(s => s.WithFetching(isFetching, next, prev));
                return 0;
            });
        });
    }

    private void ApplyData(int generation, InfiniteData<TPage, TPageParam> data)
    {
        // Whether more pages exist is computed on the calling thread before posting, from the same
        // cursor functions the fetch methods use.
        bool hasNext = data.Pages.Count > 0 && HasCursor(_getNextPageParam(data.Pages[^1], data.Pages));
        bool hasPrev = data.Pages.Count > 0 && _getPreviousPageParam != null
                       && HasCursor(_getPreviousPageParam(data.Pages[0], data.Pages));

        _client.PostToUi(() =>
        {
            TimeSpan updatedAt;
            lock (_gate)
            {
                if (_disposed || generation != _generation) return;
                // _invalidated is cleared only once current data is actually published, so a
                // dropped result leaves the entry stale.
                _invalidated = false;
                updatedAt = _client.Clock.Now;
            }
            // The snapshot's IsStale is true only for a zero stale time; other cases are judged
            // later by IsStaleLocked against the timestamp.
            bool isStale = _staleTime == TimeSpan.Zero;

            Reactive.Untrack(() =>
                _state.Value = new InfiniteQuerySnapshot<TPage, TPageParam>(
                    QueryStatus.Success,
                    data,
                    null,
                    isFetching: false,
                    isFetchingNextPage: false,
                    isFetchingPreviousPage: false,
                    hasNextPage: hasNext,
                    hasPreviousPage: hasPrev,
                    isStale: isStale,
                    dataUpdatedAt: updatedAt));
        });
    }

    private void ApplyError(int generation, Exception error)
    {
        _client.PostToUi(() =>
        {
            lock (_gate) { if (_disposed || generation != _generation) return; }
            Reactive.Untrack(() =>
            {
                // An error keeps the previous pages, paging flags and timestamp, so a failed
                // refetch still shows the old data, with Error set and the snapshot marked stale.
                var cur = _state.Peek();
                _state.Value = new InfiniteQuerySnapshot<TPage, TPageParam>(
                    QueryStatus.Error,
                    cur.Data,
                    error,
                    isFetching: false,
                    isFetchingNextPage: false,
                    isFetchingPreviousPage: false,
                    hasNextPage: cur.HasNextPage,
                    hasPreviousPage: cur.HasPreviousPage,
                    isStale: true,
                    dataUpdatedAt: cur.DataUpdatedAt);
                return 0;
            });
        });
    }

    private void ReleaseInFlight(int generation, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            // The slot is cleared and disposed only if this run still owns it: same generation and
            // same token source. A newer fetch's slot is left alone.
            if (generation == _generation && ReferenceEquals(_inFlightCts, cts))
            {
                _inFlightCts = null;
                _inFlightTask = null;
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Must be called with _gate held. Checks run in order: invalidated or missing data, then an
    /// infinite stale time (never stale), then zero or negative (always stale), then age. With a
    /// 30s stale time and data updated at 100s, Now=125s is fresh and Now=130s is stale.
    /// </summary>
    private bool IsStaleLocked(InfiniteQuerySnapshot<TPage, TPageParam> snap)
    {
        if (_invalidated || snap.Data == null || snap.DataUpdatedAt == null)
            return true;
        if (_staleTime == Timeout.InfiniteTimeSpan)
            return false;
        if (_staleTime <= TimeSpan.Zero)
            return true;
        return _client.Clock.Now - snap.DataUpdatedAt.Value >= _staleTime;
    }

    /// <summary>
    /// A null cursor ends paging. For a non-nullable value-type TPageParam, the comparison is
    /// always true, so every cursor counts as present.
    /// </summary>
    private static bool HasCursor(TPageParam cursor) => cursor != null;
}
