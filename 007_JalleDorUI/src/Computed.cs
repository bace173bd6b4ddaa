/*
 * Derives a value from other reactive cells by running a compute function lazily and caching
 * either its result or the exception it threw. Reading Value or Peek calls Refresh, which decides
 * whether a recompute is needed. A linked cell in Clean status returns at once. An unlinked cell
 * returns at once if GlobalVersion has not moved since its last decision. Otherwise the runtime
 * verifies each dependency edge before recomputing. Recompute runs the function inside a tracking
 * frame, commits the edges it read through FinishTracking, and bumps _version only when the result
 * differs under the comparer, so an equal result stops downstream cells from rerunning.
 */
namespace JalleDor.UI;

/// 派生 Computed 节点：惰性、缓存，仅在依赖实质改变时重算
///
public sealed class Computed<T> : ReactiveCell, IComputedCell
{
    private readonly Func<T> _compute;
    private readonly IEqualityComparer<T> _comparer;
    private T _value;
    private Exception? _error;
    private bool _initialized;
    private bool _computing;
    private long _globalSeen = -1; // 无订阅时的快路径：上次裁决时的 GlobalVersion

public Computed(Func<T> compute) : this(compute, null) { }
    public Computed(Func<T> compute, IEqualityComparer<T>? comparer)
    {
        _compute = compute ?? throw new ArgumentNullException(nameof(compute));
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    public T Value
    {
        get
        {
            // 先刷新，再登记依赖；缓存的异常原样重抛
            Refresh();
            // Tracking comes before the rethrow, so a reader still depends on this cell while it
            // holds an error and will see the recovery.
            ReactiveRuntime.Current.Track(this);
            if (_error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw();
            return _value!;
        }
    }
    /// 不收集依赖的读取；缓存的异常原样重抛
    public T Peek()
    {
        Refresh();
        if (_error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_error).Throw();
        return _value!;
    }

    internal override bool IsLinked => _subs != null; // 有订阅者才算已链接

    internal override void Refresh()
    {
        // _computing is set both while this cell checks its dependencies and while its function
        // runs, so re-entering Refresh means the cell has reached itself through a chain of reads.
        if (_computing) throw new InvalidOperationException("Computed 之间存在循环依赖。");
        var rt = ReactiveRuntime.Current;
        if (_initialized)
        {
            var linked = _subs != null;
            if (linked && _status == CellStatus.Clean) return; // 已链接且干净：推送标记保证无需检查
            if (!linked && _globalSeen == rt.GlobalVersion) return; // 快路：自上次裁决以来无任何 State 写入
            // A linked Dirty cell skips the edge check and recomputes directly. An unlinked cell
            // always verifies edges first, because its edges are not hung on its sources and so
            // push marks never reach it.
            if (!linked || _status != CellStatus.Dirty)
            {
                _computing = true;
                bool changed;
                try { changed = ReactiveRuntime.DependenciesChanged(this); }
                finally { _computing = false; }
                if (!changed) { _status = CellStatus.Clean; _globalSeen = rt.GlobalVersion; return; }
            }
        }
        Recompute(rt);
    }

    private void Recompute(ReactiveRuntime rt)
    {
        _computing = true;
        rt.ComputingDepth++;
        var frame = rt.PushFrame(this); // 追踪帧：取自 Runtime 备池
        T val = default!; Exception? err = null;
        bool topoChange;
        try
        {
            try { val = _compute(); } catch (Exception e) { err = e; }
            finally { rt.ComputingDepth--; _computing = false; }
            topoChange = rt.FinishTracking(this, frame); // 差分提交本次采集的依赖边
        }
        finally { rt.PopFrame(); } // 栈帧出栈
        bool valueChanged;
        // Errors compare by reference: a different exception object counts as a new value and
        // bumps the version, while holding the same object again does not.
        if (err != null) { valueChanged = !ReferenceEquals(err, _error); _error = err; }
        else
        {
            valueChanged = !_initialized || _error != null || !_comparer.Equals(_value, val);
            if (valueChanged) _value = val;
            _error = null;
        }
        _initialized = true;
        if (valueChanged) _version++;
        // topoChange means some source's version moved after it was read during this run, so the
        // cell stays Dirty and recomputes on its next read.
        _status = topoChange ? CellStatus.Dirty : CellStatus.Clean;
        _globalSeen = rt.GlobalVersion;
    }

void IComputedCell.OnBecameObserved()
{
    var o = _deps;
	// When the first subscriber arrives, this cell hangs its own edges on its sources, so pushes
	// reach it from now on.
	if (o != null) foreach (var e in o) ReactiveRuntime.Link(e);
    if (_initialized && _globalSeen != ReactiveRuntime.Current.GlobalVersion && _status == CellStatus.Clean)
        _status = CellStatus.Unverified; // 无订阅期间可能错过写入：标记为待验证
}
void IComputedCell.OnBecameUnobserved()
{
    var o = _deps;
	if (o != null) foreach (var e in o) if (e.Linked) ReactiveRuntime.Unlink(e);
}

public override string ToString() => _initialized ? (_value?.ToString() ?? "") : "(未计算)";
}
