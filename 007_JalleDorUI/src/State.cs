/*
 * Holds a mutable value that observers read with dependency tracking and that writers change
 * through SetCore. Each instance keeps a dispatcher for its owning thread: a tracked read from
 * another thread throws, and a write or update from another thread is posted back. SetCore ignores
 * equal values, bumps _version, calls Propagate to mark downstream cells, and flushes effects
 * unless a batch is open. An optional lazy initializer runs on the first read, and any write
 * discards it.
 */
namespace JalleDor.UI;

/// 可变 State 节点：写入推进图级版本并向观察者传播；跨线程写入回到所属线程执行。
///
public sealed class State<T> : ReactiveCell
{
    private T _value;
    private Func<T>? _lazy;
    private readonly IEqualityComparer<T> _comparer;
    private readonly JalleDor.Threading.IDispatcher? _dispatcher; // 所属 UI 线程调度器
    /// <summary>
    /// With pinning, a null dispatcher turns off thread checks entirely instead of falling back to
    /// the default dispatcher.
    /// </summary>
    private readonly bool _pinDispatcher; // 为 true 时只用固定的调度器，不回退到默认调度器

public State(T initial) : this(initial, (IEqualityComparer<T>?)null) { }

public State(T initial, IEqualityComparer<T>? comparer)
    {
        _value = initial;
        _comparer = comparer ?? EqualityComparer<T>.Default;
        _dispatcher = ReactiveRuntime.Current.Dispatcher ?? Reactive.DefaultDispatcher;
    }

    // The cell belongs to the given UI thread's dispatcher; null falls back to the default one.
    public State(T initial, JalleDor.Threading.IDispatcher? dispatcher) : this(initial, dispatcher, false) { }

    // 指定调度器（内部使用）
    internal State(T initial, JalleDor.Threading.IDispatcher? dispatcher, bool pinDispatcher)
    {
        _value = initial;
        _comparer = EqualityComparer<T>.Default;
        _dispatcher = dispatcher;
        _pinDispatcher = pinDispatcher;
    }

    // --- 惰性初始化：首次读取时才计算初值 ---
    public State(Func<T> lazyInitial) : this(lazyInitial, null) { }

    public State(Func<T> lazyInitial, IEqualityComparer<T>? comparer)
    {
        _lazy = lazyInitial ?? throw new ArgumentNullException(nameof(lazyInitial));
        _value = default!;
        _comparer = comparer ?? EqualityComparer<T>.Default;
        _dispatcher = ReactiveRuntime.Current.Dispatcher ?? Reactive.DefaultDispatcher;
    }

    public T Value
    {
        get
        {
            var rt = ReactiveRuntime.Current;
            // The thread check applies only while an observer is tracking; reads outside any
            // tracking frame skip it.
            if (rt.CurrentObserver != null)
            {
                var d = _pinDispatcher ? _dispatcher : (_dispatcher ?? Reactive.DefaultDispatcher);
                if (d != null && !d.CheckAccess())
                    throw new InvalidOperationException("State<T> cannot be observed across different UI threads (design/38). Marshal state changes through IndependentWindowHandle.Dispatcher.Post or a thread-safe message channel.");
            }
            EnsureInitialized();
            rt.Track(this);
            return _value;
        }
        set
        {
            var d = _pinDispatcher ? _dispatcher : (_dispatcher ?? Reactive.DefaultDispatcher);
            if (d != null && !d.CheckAccess())
            {
                var v = value;
                // The write becomes asynchronous, so a read on the calling thread right afterwards
                // can still see the old value.
                d.Post(() => SetCore(v));     // 跨线程：回 UI 线程执行
                return;
            }
            SetCore(value);
        }
    }

    /// 不收集依赖、不做线程检查的读取
public T Peek() { EnsureInitialized(); return _value; }
    /// 基于当前值计算新值并写入；跨线程调用时回到所属线程执行
public void Update(Func<T, T> updater)
{
    if (updater == null) throw new ArgumentNullException(nameof(updater));
    var d = _pinDispatcher ? _dispatcher : (_dispatcher ?? Reactive.DefaultDispatcher);
    if (d != null && !d.CheckAccess())
    {
        // The updater runs on the owning thread against the value current when the post executes,
        // not the value when Update was called.
        d.Post(() => SetCore(updater(Peek())));  // 读取当前值同样回 UI 线程
        return;
    }
    SetCore(updater(Peek()));
}

    private void EnsureInitialized()
{
    var f = _lazy; if (f == null) return;
    // Cleared before calling the initializer so that it runs at most once.
    _lazy = null;
    _value = f();
}

private void SetCore(T value)
{
    _lazy = null;  // 写入覆盖惰性初值
    // Equality is checked first, so writing an equal value inside a Computed is ignored rather
    // than rejected.
    if (_comparer.Equals(_value, value)) return;
    var rt = ReactiveRuntime.Current;
    if (rt.ComputingDepth > 0) // Computed 计算期间禁止写入
        throw new InvalidOperationException("不能在 Computed 的计算函数中写入 State：Computed 必须是无副作用的纯计算。");
    if (rt.CurrentObserver is ComponentObserver co) co.Component.ReportStateWriteDuringBuild(); // 组件构建期间的写入交给组件报告
    _value = value;
	_version++;
	rt.Propagate(this);
    // Inside a batch (BatchDepth above 0), marked effects stay queued until a later flush.
    if (rt.BatchDepth == 0) rt.FlushEffects();
}

public override string ToString() => _lazy != null ? "(未初始化)" : (_value?.ToString() ?? "");
}
