/*
 * Tracks one asynchronous load as reactive state. Load, Reload and Cancel use the lock to bump a
 * generation counter, swap the cancellation source and read the current snapshot; they then cancel
 * the old token and write the new snapshot outside the lock. RunAsync awaits the loader and passes
 * its value or exception to Apply. When called off the owning thread, Apply posts itself to the
 * dispatcher, and it writes only if its generation still matches, so only the newest load lands.
 * Readers see one immutable ResourceSnapshot per write.
 */
namespace JalleDor.UI;

/// 异步资源的不可变快照。不可变性保证读者一次裁决看到的状态、数据与错误来自同一次状态写入。
/// 刷新时 `IsReloading` 叠加在已有状态上（乐观刷新：旧值保留，后台请求进行中）。
public readonly struct ResourceSnapshot<T> : IEquatable<ResourceSnapshot<T>>
{
    public ResourceSnapshot(ResourceStatus status, T value = default, Exception? error = null, bool isReloading = false)
    {
        // Only Failure requires an error. Other statuses still accept one, and Value defaults when
        // it is omitted.
        if (status == ResourceStatus.Failure && error is null)
            throw new ArgumentNullException(nameof(error), "失败状态必须提供异常。");
        Status = status;
        Value = value;
        Error = error;
        IsReloading = isReloading;
    }

    public ResourceStatus Status { get; }
    public T? Value { get; }
    public Exception? Error { get; }
    /// 加载请求是否正在进行中（包括乐观刷新的后台请求）。
    public bool IsReloading { get; }

    public bool IsLoading => Status == ResourceStatus.Loading;
    public bool IsSuccess => Status == ResourceStatus.Success;
    public bool IsFailure => Status == ResourceStatus.Failure;
    /// <summary>
    /// HasValue follows Status alone, so a Success snapshot that is reloading still reports true.
    /// </summary>
    public bool HasValue => Status == ResourceStatus.Success;
    /// 任一加载请求进行中。
    public bool IsBusy => IsLoading || IsReloading;

    internal ResourceSnapshot<T> WithReloading(bool isReloading)
        => new(Status, Value, Error, isReloading);

    /// <summary>
    /// Errors compare by reference, so two failures carrying distinct exception objects are unequal
    /// and still count as a state change.
    /// </summary>
    public bool Equals(ResourceSnapshot<T> other)
        => Status == other.Status
           && IsReloading == other.IsReloading
           && EqualityComparer<T>.Default.Equals(Value, other.Value)
           && ReferenceEquals(Error, other.Error);

    public override bool Equals(object? obj) => obj is ResourceSnapshot<T> other && Equals(other);

    /// <summary>
    /// The hash mixes the same four fields that Equals compares, chained with a multiplier of 31,
    /// so equal snapshots get equal hashes.
    /// </summary>
    public override int GetHashCode()
        => (((((byte)Status * 31) + (IsReloading ? 1 : 0)) * 31
             + (Error is null ? 0 : Error.GetHashCode())) * 31)
           + (Value is null ? 0 : EqualityComparer<T>.Default.GetHashCode(Value));

    public static bool operator ==(ResourceSnapshot<T> left, ResourceSnapshot<T> right) => left.Equals(right);
    public static bool operator !=(ResourceSnapshot<T> left, ResourceSnapshot<T> right) => !left.Equals(right);

    public override string ToString()
        => Status switch
        {
            ResourceStatus.Failure => $"Failure({Error?.Message})",
            _ => $"{Status}({(Value is null ? "" : Value.ToString())})",
        };
}

/// 异步资源：把后台加载、取消、过期结果（latest-only）与当前状态收进依赖追踪。
/// 异步完成的结果经调度器回到所属线程再写入状态。
public sealed partial class Resource<T> : IDisposable
{
    private readonly State<ResourceSnapshot<T>> _state;
    private readonly object _gate = new object();
    private readonly JalleDor.Threading.IDispatcher? _dispatcher;
    private Func<CancellationToken, Task<T>>? _loader;
    private CancellationTokenSource? _cts;
    private int _generation;
    private bool _disposed;

    /// 用当前线程的调度器构造。
    public Resource() : this(null) { }

    /// 用指定线程的调度器构造。异步完成会在那个线程上应用结果，保证当前值写入发生在状态的 UI 线程上。
    public Resource(JalleDor.Threading.IDispatcher? dispatcher)
    {
        // The dispatcher is chosen in this order: the argument, then the current thread's runtime
        // dispatcher, then the default one.
        _dispatcher = dispatcher ?? ReactiveRuntime.Current.Dispatcher ?? Reactive.DefaultDispatcher;
        // A fresh resource starts in Loading with no value, so it reads as busy before any Load.
        _state = new State<ResourceSnapshot<T>>(new ResourceSnapshot<T>(ResourceStatus.Loading));
    }

    /// 内部状态 cell：需要单 State 读写的界面可直接观察这个 cell，不必拼多个投影。
    public State<ResourceSnapshot<T>> State => _state;
    /// 当前不可变快照。需要同时读取多个投影时优先读这个值，避免边界之间发生竞态。
    public ResourceSnapshot<T> Snapshot => _state.Value;

    // 状态投影：每次读取都会登记依赖。
    public ResourceStatus Status => _state.Value.Status;
    public T? Value => _state.Value.Value;
    public Exception? Error => _state.Value.Error;
    public bool IsLoading => _state.Value.IsLoading;
    public bool IsSuccess => _state.Value.IsSuccess;
    public bool IsFailure => _state.Value.IsFailure;
    public bool IsReloading => _state.Value.IsReloading;
    public bool IsBusy => _state.Value.IsBusy;
    public bool HasValue => _state.Value.HasValue;

    /// 最近一次 `Load` 指定的加载源；未加载时为 `null`。
    public Func<CancellationToken, Task<T>>? Loader
    {
        get { lock (_gate) return _loader; }
    }

    public bool IsDisposed
    {
        get { lock (_gate) return _disposed; }
    }

    /// 初始化或切换数据源：开始新的 generation、取消旧请求，并标记为重载中。
    public Task Load(Func<CancellationToken, Task<T>> loader)
    {
        if (loader == null) throw new ArgumentNullException(nameof(loader));
        CancellationTokenSource? oldCts;
        CancellationTokenSource cts;
        int generation;
        ResourceSnapshot<T> next;
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            oldCts = _cts;
            _loader = loader;
            generation = ++_generation;
            cts = new CancellationTokenSource();
            _cts = cts;
            // Peek avoids registering a dependency for whatever observer is calling Load. For
            // example, Success(5) becomes Success(5) with IsReloading set, and a Loading snapshot
            // is kept as it is.
            var current = _state.Peek();
            next = current.IsLoading ? current : current.WithReloading(true);
        }
        // The cancel and the state write happen outside the lock, so callbacks on the old token
        // and observers woken by the write do not run while _gate is held.
        oldCts?.Cancel();
        _state.Value = next;
        // Loader exceptions are caught in RunAsync and turned into a Failure snapshot through
        // Apply.
        return RunAsync(generation, cts, loader);
    }

    /// 用最近一次的加载源重新加载；没有加载源时什么也不做。
    public Task Reload()
    {
        Func<CancellationToken, Task<T>>? loader;
        lock (_gate)
        {
            if (_disposed) return Task.CompletedTask;
            loader = _loader;
        }
        return loader != null ? Load(loader) : Task.CompletedTask;
    }

    public Task Refresh() => Reload();

    /// 取消当前请求：使飞行中的加载失效并清除重载标记。
    public void Cancel()
    {
        CancellationTokenSource? oldCts;
        lock (_gate)
        {
            if (_disposed) return;
            _generation++;               // 失效飞行中的加载
            oldCts = _cts;
            _cts = null;
        }
        oldCts?.Cancel();
        // Update goes through State's comparer, so if the snapshot was not reloading, the
        // unchanged snapshot causes no propagation.
        _state.Update(snapshot => snapshot.IsReloading ? snapshot.WithReloading(false) : snapshot);
    }

    public void Dispose()
    {
        CancellationTokenSource? oldCts;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;               // 失效飞行中的结果
            oldCts = _cts;
            _cts = null;
        }
        // Dispose leaves the current snapshot as it was; it only cancels the request and
        // invalidates results still in flight.
        oldCts?.Cancel();
    }

    private void Apply(int generation, T? value, Exception? error)
    {
        var dispatcher = _dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // The generation is captured in the closure, so the staleness check below runs on the
            // owning thread against the generation current at that time.
            dispatcher.Post(() => Apply(generation, value, error));
            return;
        }
        lock (_gate)
        {
            // For example, Load yields generation 3 and a second Load yields 4; when generation
            // 3's result arrives, it is dropped here.
            if (_disposed || generation != _generation) return;
            _cts = null;
        }
        _state.Value = error is null
            ? new ResourceSnapshot<T>(ResourceStatus.Success, value!)
            : new ResourceSnapshot<T>(ResourceStatus.Failure, default!, error);
    }

    /// Runs the loader off the caller's frame and hands its value or failure to Apply. A load that
    /// was cancelled (by Cancel, Dispose or a newer Load) writes nothing.
    private async Task RunAsync(int generation, CancellationTokenSource cts, Func<CancellationToken, Task<T>> loader)
    {
        // The filter swallows only cancellation of this load's own token. An
        // OperationCanceledException from any other source reaches the general catch and becomes a
        // Failure.
        try
        {
            var value = await loader(cts.Token).ConfigureAwait(false);
            Apply(generation, value, null);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Apply(generation, default, ex);
        }
    }
}
