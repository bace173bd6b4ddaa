/*
 * Keeps a cache of query entries keyed by QueryKey, hands out Query, InfiniteQuery and Mutation
 * objects bound to this client, and reacts to window focus and app lifecycle changes. Entries,
 * pollers and the focus and activity flags sit behind _gate. Operations that call into existing
 * entries or pollers copy what they need under the lock and make the calls after releasing it. A
 * focus or activity change notifies every registered poller. When one flag turns on while the
 * other is already on, every entry is asked to refetch if stale. Timing uses the UIClock and
 * dispatcher chosen in the constructor, through DelayAsync and PostToUi.
 */
using System.Diagnostics;
using JalleDor.Platform;
using JalleDor.Scene;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// 异步服务端状态客户端。
/// 它拥有缓存、在途请求、重试、失效和窗口焦点。
/// </summary>
public sealed class QueryClient : IDisposable
{
    private readonly UIClock _clock;
    private readonly IDispatcher _dispatcher;

    /// <summary>
    /// Guards _entries, _pollers and the focus and activity flags.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One entry per key; a key stays bound to the value type of the entry that created it until
    /// that entry is removed.
    /// </summary>
    private readonly Dictionary<QueryKey, QueryCacheEntry> _entries = [];
    /// <summary>
    /// Pollers added through RegisterPoller, without duplicates; they are told about visibility
    /// changes and client disposal.
    /// </summary>
    private readonly List<IQueryPollingParticipant> _pollers = [];
    private bool _disposed;
    /// <summary>
    /// Both flags start true, so a new client behaves as focused and active until told otherwise;
    /// refetch on focus needs both to be true.
    /// </summary>
    private bool _isWindowFocused = true;
    private bool _isAppActive = true;

    public TimeSpan DefaultStaleTime { get; set; } = TimeSpan.Zero;
    /// <summary>
    /// Defaults to 0, so without a RetryCount in options RetryPolicy.CanRetry never allows a retry,
    /// because it needs attempt &lt; count.
    /// </summary>
    public int DefaultRetryCount { get; set; }
    public Func<int, Exception, TimeSpan> DefaultRetryDelay { get; set; }
        = DefaultExponentialBackoff;
    public bool DefaultRefetchOnWindowFocus { get; set; } = true;

    public QueryClient(UIClock? clock = null, IDispatcher? dispatcher = null)
    {
        // Dispatcher order is the explicit argument, then the current reactive context's
        // dispatcher, then the global default; the result can still be null.
        _dispatcher = dispatcher
            ?? Reactive.CurrentThreadDispatcher
            ?? Reactive.DefaultDispatcher;
        // Without a dispatcher the timer-based FallbackUIClock is used, so scheduled callbacks
        // then run on timer threads instead of a UI thread.
        _clock = clock
            ?? (_dispatcher is null
                ? new FallbackUIClock()
                : UIClock.CreateSystem(_dispatcher));
    }

    internal UIClock Clock => _clock;
    internal IDispatcher Dispatcher => _dispatcher;

    public bool IsWindowFocused
    {
        get { lock (_gate) { return _isWindowFocused; } }
    }

    public bool IsAppActive
    {
        get { lock (_gate) { return _isAppActive; } }
    }

    /// <summary>当前缓存条目数（用于诊断与测试）。</summary>
    public int EntryCount
    {
        get { lock (_gate) { return _entries.Count; } }
    }

    /// <summary>
    /// The delay doubles per attempt from one second and is capped at 30 seconds: attempt 0 gives
    /// 1000 ms and attempt 3 gives 8000 ms. Attempt 5 would give 32000 ms and is cut to 30000 ms.
    /// The exception argument is ignored.
    /// </summary>
    public static TimeSpan DefaultExponentialBackoff(int attempt, Exception _)
    {
        // Clamping to 10 keeps 1000 * (1 << attempt) at most 1024000, far from int overflow;
        // negative attempts act like 0.
        var clamped = Math.Clamp(attempt, 0, 10);
        var milliseconds = Math.Min(1000 * (1 << clamped), 30000);
        return TimeSpan.FromMilliseconds(milliseconds);
    }

    /// <summary>
    /// Subscribes two handlers to the host. Disposing the returned object removes the same delegate
    /// instances, and only the first Dispose has any effect.
    /// </summary>
    public IDisposable Attach(UIHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        Action<bool> activated = activatedWindow => SetWindowFocused(activatedWindow);
        // Active and Foreground count as active; every other lifecycle state marks the app
        // inactive.
        Action<AppLifecycle> lifecycle = state => SetAppActive(
            state == AppLifecycle.Active || state == AppLifecycle.Foreground);

        host.WindowActivated += activated;
        host.LifecycleChanged += lifecycle;
        return new ActionDisposable(() =>
        {
            host.WindowActivated -= activated;
            host.LifecycleChanged -= lifecycle;
        });
    }

    /// <summary>
    /// Repeated values and calls after Dispose are ignored. Pollers hear about every change, but
    /// stale entries are refetched only on a false-to-true change while the app is also active.
    /// </summary>
    public void SetWindowFocused(bool focused)
    {
        bool becameFocused;
        lock (_gate)
        {
            if (_disposed || _isWindowFocused == focused) return;
            becameFocused = !_isWindowFocused && focused;
            _isWindowFocused = focused;
        }
        // Called after leaving the lock, so pollers and entries run without _gate held.
        NotifyPollersVisibilityChanged();
        // IsAppActive takes the lock again, so it reads the flag's current value, not one captured
        // in the block above.
        if (becameFocused && IsAppActive) RefetchStaleOnFocus();
    }

    /// <summary>
    /// Same logic as SetWindowFocused with the roles of the two flags swapped.
    /// </summary>
    public void SetAppActive(bool active)
    {
        bool becameActive;
        lock (_gate)
        {
            if (_disposed || _isAppActive == active) return;
            becameActive = !_isAppActive && active;
            _isAppActive = active;
        }
        NotifyPollersVisibilityChanged();
        if (becameActive && IsWindowFocused) RefetchStaleOnFocus();
    }

    public Query<T> UseQuery<T>(
        QueryKey key,
        Func<CancellationToken, Task<T>> fetcher,
        QueryOptions<T>? options = null)
    {
        ArgumentNullException.ThrowIfNull(fetcher);
        // Only validates and forwards to the Query constructor; after Dispose this throws
        // ObjectDisposedException.
        ThrowIfDisposed();
        return new Query<T>(this, key, fetcher, options);
    }

    public Query<T> UseQuery<T>(
        Func<QueryKey?> keySelector,
        Func<QueryKey, CancellationToken, Task<T>> fetcher,
        QueryOptions<T>? options = null)
    {
        ArgumentNullException.ThrowIfNull(keySelector);
        ArgumentNullException.ThrowIfNull(fetcher);
        // In this variant the key comes from keySelector, which may return null, and the fetcher
        // receives the selected key.
        ThrowIfDisposed();
        return new Query<T>(this, keySelector, fetcher, options);
    }

    public InfiniteQuery<TPage, TPageParam> UseInfiniteQuery<TPage, TPageParam>(
        QueryKey key,
        TPageParam initialPageParam,
        Func<TPageParam, CancellationToken, Task<TPage>> fetcher,
        Func<TPage, IReadOnlyList<TPage>, TPageParam?> getNextPageParam,
        InfiniteQueryOptions<TPage, TPageParam>? options = null)
    {
        ArgumentNullException.ThrowIfNull(fetcher);
        ArgumentNullException.ThrowIfNull(getNextPageParam);
        ThrowIfDisposed();
        return new InfiniteQuery<TPage, TPageParam>(
            this,
            key,
            initialPageParam,
            fetcher,
            getNextPageParam,
            options);
    }

    public Mutation<TInput, TResult, TContext> UseMutation<TInput, TResult, TContext>(
        Func<TInput, CancellationToken, Task<TResult>> mutationFn,
        MutationOptions<TInput, TResult, TContext>? options = null)
    {
        ArgumentNullException.ThrowIfNull(mutationFn);
        ThrowIfDisposed();
        // Mutations always get options that name a QueryClient. If none name one, a new options
        // object bound to this client is built, copying the cancel and invalidate keys and the
        // four callbacks. The caller's instance is left unmodified. Options that already name a
        // client pass through as they are.
        options = options is null
            ? new MutationOptions<TInput, TResult, TContext> { QueryClient = this }
            : options.QueryClient is null
                ? new MutationOptions<TInput, TResult, TContext>
                {
                    QueryClient = this,
                    CancelQueryKeys = options.CancelQueryKeys,
                    InvalidateQueryKeys = options.InvalidateQueryKeys,
                    OnMutate = options.OnMutate,
                    OnSuccess = options.OnSuccess,
                    OnError = options.OnError,
                    OnSettled = options.OnSettled
                }
                : options;
        // The mutation receives this client's dispatcher, which may be null.
        return new Mutation<TInput, TResult, TContext>(mutationFn, options, _dispatcher);
    }

    /// <summary>无上下文变体，使用默认空上下文选项。</summary>
    public Mutation<TInput, TResult> UseMutation<TInput, TResult>(
        Func<TInput, CancellationToken, Task<TResult>> mutationFn,
        MutationOptions<TInput, TResult, object>? options = null)
    {
        ArgumentNullException.ThrowIfNull(mutationFn);
        ThrowIfDisposed();
        // Same option handling as the three-type-parameter overload, with object as the context
        // type.
        options = options is null
            ? new MutationOptions<TInput, TResult, object> { QueryClient = this }
            : options.QueryClient is null
                ? new MutationOptions<TInput, TResult, object>
                {
                    QueryClient = this,
                    CancelQueryKeys = options.CancelQueryKeys,
                    InvalidateQueryKeys = options.InvalidateQueryKeys,
                    OnMutate = options.OnMutate,
                    OnSuccess = options.OnSuccess,
                    OnError = options.OnError,
                    OnSettled = options.OnSettled
                }
                : options;
        return new Mutation<TInput, TResult>(mutationFn, options, _dispatcher);
    }

    public Task<T> FetchQueryAsync<T>(
        QueryKey key,
        Func<CancellationToken, Task<T>> fetcher,
        QueryOptions<T>? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fetcher);
        ThrowIfDisposed();

        // The entry is created before the freshness check, so a failed or cancelled fetch still
        // leaves an entry for the key. A key bound to another type throws here.
        var entry = GetOrCreateEntry(key, options);
        var staleTime = options?.StaleTime ?? DefaultStaleTime;
        // Cached data is returned synchronously when the entry accepts it as fresh for the
        // resolved stale time. Otherwise the entry fetches with the resolved retry policy.
        if (entry.TryGetFreshData(staleTime, out var data))
            return Task.FromResult(data);

        return entry.FetchAsync(
            fetcher,
            ResolveRetryPolicy(options),
            staleTime,
            cancellationToken);
    }

    /// <summary>
    /// Read-only lookup: it never creates an entry, and returns false instead of throwing when the
    /// key is missing or holds another type.
    /// </summary>
    public bool TryGetQueryData<T>(QueryKey key, out T data)
    {
        QueryCacheEntry? entry;
        // Only the dictionary read is locked; TryGetData runs on the entry outside _gate.
        lock (_gate) { _entries.TryGetValue(key, out entry); }
        if (entry is QueryCacheEntry<T> typed && typed.TryGetData(out data))
            return true;

        data = default!;
        return false;
    }

    public T GetQueryData<T>(QueryKey key)
    {
        // Returns default(T) on a miss, so for value types a miss and a stored default value look
        // the same.
        return TryGetQueryData<T>(key, out var data) ? data : default!;
    }

    public void SetQueryData<T>(QueryKey key, T data)
    {
        ThrowIfDisposed();
        // Creates the entry without options if needed; throws InvalidOperationException if the key
        // already holds another type.
        GetOrCreateEntry<T>(key, options: null).SetData(data);
    }

    public void SetQueryData<T>(QueryKey key, Func<T, T> updater)
    {
        ArgumentNullException.ThrowIfNull(updater);
        ThrowIfDisposed();
        // The entry applies updater to its current data through UpdateData.
        GetOrCreateEntry<T>(key, options: null).UpdateData(updater);
    }

    public Task InvalidateQueries(
        QueryKey queryKey,
        bool exact = false,
        bool refetchActive = true)
    {
        // With exact only the equal key matches; otherwise every key starting with queryKey
        // matches, and an empty key matches all. The returned task finishes when every
        // invalidation task still running has finished.
        var matches = CollectMatchingEntries(queryKey, exact);
        List<Task>? tasks = null;
        for (var i = 0; i < matches.Count; i++)
        {
            var task = matches[i].Invalidate(refetchActive);
            // Null and already completed tasks are dropped, so Task.WhenAll only waits on pending
            // work.
            if (task is not null && !task.IsCompleted)
                (tasks ??= []).Add(task);
        }
        return tasks is null ? Task.CompletedTask : Task.WhenAll(tasks);
    }

    public void CancelQueries(QueryKey queryKey, bool exact = false)
    {
        var matches = CollectMatchingEntries(queryKey, exact);
        // Uses the same matching rules as InvalidateQueries; each matching entry cancels its own
        // in-flight fetch.
        for (var i = 0; i < matches.Count; i++) matches[i].CancelInFlight();
    }

    public void RemoveQueries(QueryKey queryKey, bool exact = false)
    {
        var removed = new List<QueryCacheEntry>();
        lock (_gate)
        {
            // Keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws.
            List<QueryKey>? keys = null;
            foreach (var pair in _entries)
            {
                if (exact ? pair.Key == queryKey : pair.Key.StartsWith(queryKey))
                {
                    (keys ??= []).Add(pair.Key);
                    removed.Add(pair.Value);
                }
            }

            if (keys is not null)
            {
                for (var i = 0; i < keys.Count; i++) _entries.Remove(keys[i]);
            }
        }

        // Removed entries are disposed after the lock is released.
        for (var i = 0; i < removed.Count; i++) removed[i].Dispose();
    }

    public void Clear()
    {
        // Empties the cache but leaves the client usable; pollers stay registered.
        List<QueryCacheEntry> entries;
        lock (_gate)
        {
            entries = new List<QueryCacheEntry>(_entries.Values);
            _entries.Clear();
        }
        for (var i = 0; i < entries.Count; i++) entries[i].Dispose();
    }

    public void Dispose()
    {
        List<QueryCacheEntry> entries;
        List<IQueryPollingParticipant> pollers;
        lock (_gate)
        {
            // Later calls return here at once, so Dispose runs its work only once.
            if (_disposed) return;
            _disposed = true;
            entries = [.. _entries.Values];
            _entries.Clear();
            pollers = [.. _pollers];
            _pollers.Clear();
        }

        // Pollers are notified before entries are disposed, both from copies taken under the lock.
        for (var i = 0; i < pollers.Count; i++) pollers[i].OnClientDisposed();
        for (var i = 0; i < entries.Count; i++) entries[i].Dispose();
    }

    /// <summary>
    /// Returns the entry for key, creating it when absent. options take effect only on creation. A
    /// key that already holds another value type throws InvalidOperationException.
    /// </summary>
    internal QueryCacheEntry<T> GetOrCreateEntry<T>(
        QueryKey key,
        QueryOptions<T>? options)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                if (existing is QueryCacheEntry<T> typed) return typed;
                throw new InvalidOperationException(
                    $"查询键 {key} 已绑定到类型 {existing.ValueType.Name}，不能再以类型 {typeof(T).Name} 读取。");
            }

            var created = new QueryCacheEntry<T>(this, key, options);
            _entries[key] = created;
            return created;
        }
    }

    /// <summary>
    /// Same rule for paged entries: a key holding any other entry type throws, and the fetch
    /// functions and options are used only when creating.
    /// </summary>
    internal InfiniteQueryCacheEntry<TPage, TPageParam> GetOrCreateInfiniteEntry<TPage, TPageParam>(
        QueryKey key,
        TPageParam initialPageParam,
        Func<TPageParam, CancellationToken, Task<TPage>> fetcher,
        Func<TPage, IReadOnlyList<TPage>, TPageParam?> getNextPageParam,
        InfiniteQueryOptions<TPage, TPageParam>? options)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                if (existing is InfiniteQueryCacheEntry<TPage, TPageParam> typed)
                    return typed;
                throw new InvalidOperationException(
                    $"查询键 {key} 已绑定到类型 {existing.ValueType.Name}，不能再以分页类型 InfiniteData<{typeof(TPage).Name}, {typeof(TPageParam).Name}> 读取。");
            }

            var created = new InfiniteQueryCacheEntry<TPage, TPageParam>(
                this,
                key,
                initialPageParam,
                fetcher,
                getNextPageParam,
                options);
            _entries[key] = created;
            return created;
        }
    }

    internal void RegisterPoller(IQueryPollingParticipant poller)
    {
        lock (_gate)
        {
            // Duplicates and registrations after Dispose are ignored.
            if (_disposed || _pollers.Contains(poller)) return;
            _pollers.Add(poller);
        }
    }

    internal void UnregisterPoller(IQueryPollingParticipant poller)
    {
        // Removing a poller that is not registered does nothing.
        lock (_gate) { _pollers.Remove(poller); }
    }

    internal RetryPolicy ResolveRetryPolicy<T>(QueryOptions<T>? options)
    {
        // Each option field overrides its client default separately; ShouldRetry has no client
        // default and stays null when unset.
        return new RetryPolicy(
            options?.RetryCount ?? DefaultRetryCount,
            options?.RetryDelay ?? DefaultRetryDelay,
            options?.ShouldRetry);
    }

    internal RetryPolicy ResolveRetryPolicy(int? retryCount, Func<int, Exception, TimeSpan>? retryDelay)
    {
        // ShouldRetry is always null here, so only the count limits retries.
        return new RetryPolicy(retryCount ?? DefaultRetryCount, retryDelay ?? DefaultRetryDelay, null);
    }

    internal Task DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        // Zero or negative delays finish at once, and an already cancelled token gives a cancelled
        // task.
        if (delay <= TimeSpan.Zero) return Task.CompletedTask;
        if (ct.IsCancellationRequested) return Task.FromCanceled(ct);

        var tcs = new TaskCompletionSource<bool>();
        // The local gate and finished flag decide between the timer and cancellation: whichever
        // sets finished first completes the task, and the other returns without effect.
        var gate = new object();
        IDisposable? timer = null;
        var reg = default(CancellationTokenRegistration);
        var finished = false;

        if (ct.CanBeCanceled)
        {
            // On cancellation the timer, if it already exists, is disposed and the task is marked
            // cancelled.
            reg = ct.Register(() =>
            {
                IDisposable? t;
                lock (gate)
                {
                    if (finished) return;
                    finished = true;
                    t = timer;
                    timer = null;
                }
                t?.Dispose();
                tcs.TrySetCanceled(ct);
            });
        }

        // The timer is created through PostToUi, so with a dispatcher it is scheduled on the UI
        // thread.
        PostToUi(() =>
        {
            lock (gate)
            {
                // Skips scheduling when cancellation has won before this posted work ran.
                if (finished || ct.IsCancellationRequested) return;
                timer = _clock.Schedule(delay, () =>
                {
                    CancellationTokenRegistration regCopy;
                    lock (gate)
                    {
                        if (finished) return;
                        finished = true;
                        timer = null;
                        // The registration is taken under the lock and disposed outside it.
                        regCopy = reg;
                        reg = default;
                    }
                    regCopy.Dispose();
                    tcs.TrySetResult(true);
                });
            }
        });

        return tcs.Task;
    }

    /// <summary>将工作切回 UI 线程（已在目标线程则直接执行）。</summary>
    internal void PostToUi(Action action)
    {
        var d = _dispatcher;
        // Runs inline when there is no dispatcher or the caller is already on its thread;
        // otherwise the action is posted and runs later.
        if (d is not null && !d.CheckAccess())
            d.Post(action);
        else
            action();
    }

    private List<QueryCacheEntry> CollectMatchingEntries(QueryKey queryKey, bool exact)
    {
        // The matches are copied under the lock so callers can invoke entry methods without
        // holding _gate.
        var result = new List<QueryCacheEntry>();
        lock (_gate)
        {
            foreach (var pair in _entries)
            {
                if (exact ? pair.Key == queryKey : pair.Key.StartsWith(queryKey))
                    result.Add(pair.Value);
            }
        }
        return result;
    }

    private void NotifyPollersVisibilityChanged()
    {
        IQueryPollingParticipant[] snapshot;
        lock (_gate)
        {
            snapshot = [.. _pollers];
        }
        for (var i = 0; i < snapshot.Length; i++) snapshot[i].OnVisibilityChanged();
    }

    private void RefetchStaleOnFocus()
    {
        QueryCacheEntry[] snapshot;
        lock (_gate)
        {
            // Each entry decides for itself whether it is stale and should refetch.
            snapshot = [.. _entries.Values];
        }
        for (var i = 0; i < snapshot.Length; i++) snapshot[i].RefetchIfStaleOnFocus();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(QueryClient));
    }

    /// <summary>
    /// Runs its action at most once: Interlocked.Exchange clears the field, so repeated or
    /// concurrent Dispose calls find null.
    /// </summary>
    private sealed class ActionDisposable(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose()
        {
            var action = Interlocked.Exchange(ref _dispose, null);
            action?.Invoke();
        }
    }

    /// <summary>
    /// 于 .NET 线程池计时器计时，回调在计时器线程上直接执行。
    /// 用于 <c>new QueryClient()</c> 无调度器、且未显式注入 <see cref="UIClock"/> 的场景。
    /// </summary>
    private sealed class FallbackUIClock : UIClock
    {
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        /// <summary>
        /// Time elapsed since this clock was created.
        /// </summary>
        public override TimeSpan Now => _watch.Elapsed;

        public override IDisposable Schedule(TimeSpan delay, Action callback)
        {
            ArgumentNullException.ThrowIfNull(callback);
            return new Pending(delay, callback);
        }

        private sealed class Pending : IDisposable
        {
            private readonly Action _callback;
            private Timer? _timer;
            private int _state; // 0 待发, 1 已发, 2 已取消

            public Pending(TimeSpan delay, Action callback)
            {
                _callback = callback;
                // The delay is clamped to 0 through int.MaxValue - 1 milliseconds and rounded up:
                // 1.2 ms becomes 2 ms, and negative delays fire at once.
                var ms = (long)Math.Ceiling(Math.Max(0d, Math.Min(delay.TotalMilliseconds, int.MaxValue - 1)));
                // An infinite period makes the timer fire only once.
                _timer = new Timer(Fire, null, ms, System.Threading.Timeout.Infinite);
            }

            private void Fire(object? _)
            {
                // Moves the state from 0 to 1. If Dispose already set 2, or the timer fired
                // before, nothing runs, so the callback runs at most once.
                if (Interlocked.CompareExchange(ref _state, 1, 0) != 0) return;
                Interlocked.Exchange(ref _timer, null)?.Dispose();
                _callback();
            }

            public void Dispose()
            {
                // Cancels only while still pending; after firing, Dispose does nothing.
                if (Interlocked.CompareExchange(ref _state, 2, 0) != 0) return;
                Interlocked.Exchange(ref _timer, null)?.Dispose();
            }
        }
    }
}

/// <summary>
/// Retry settings resolved by QueryClient; negative counts are stored as 0.
/// </summary>
internal readonly struct RetryPolicy(
    int retryCount,
    Func<int, Exception, TimeSpan> retryDelay,
    Func<int, Exception, bool>? shouldRetry)
{
    public int RetryCount { get; } = Math.Max(0, retryCount);
    public Func<int, Exception, TimeSpan> RetryDelay { get; } = retryDelay;
    public Func<int, Exception, bool>? ShouldRetry { get; } = shouldRetry;

    /// <summary>
    /// Allows a retry while attempt is below RetryCount and ShouldRetry does not return false; a
    /// null predicate allows it. With RetryCount 2, attempts 0 and 1 may retry and attempt 2 may
    /// not.
    /// </summary>
    public bool CanRetry(int attempt, Exception error)
        => attempt < RetryCount && ShouldRetry?.Invoke(attempt, error) != false;
}

/// <summary>
/// A non-generic base lets entries of every value type share one dictionary; ValueType names the
/// bound type in mismatch errors.
/// </summary>
internal abstract class QueryCacheEntry : IDisposable
{
    public abstract Type ValueType { get; }
    public abstract Task? Invalidate(bool refetchActive);
    public abstract void CancelInFlight();
    public abstract void RefetchIfStaleOnFocus();
    public abstract void Dispose();
}
