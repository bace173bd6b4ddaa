/*
 * Runs a side effect, records what it reads as dependencies, and is queued by the runtime when a
 * source is written. RunIfNeeded asks ShouldRun before calling Run. Run first calls the cleanup
 * returned by the previous run, then tracks the new run. Dispose unlinks every edge and runs the
 * last cleanup.
 */
namespace JalleDor.UI;

/// 副作用节点：订阅其读取的一切，依赖变化时入队。
/// `_action` 与 `_withCleanup` 二选一
///
internal sealed class EffectCell : ReactiveCell, IDisposable
{
    private readonly Action? _action;
    private readonly Func<Action?>? _withCleanup;
    private Action? _cleanup;
    private bool _disposed;
    public EffectCell(Action? action, Func<Action?>? withCleanup)
    {
        _action = action;
        _withCleanup = withCleanup;
    }

    internal override bool IsLinked => !_disposed;
    internal override void Schedule() => ReactiveRuntime.Current.EnqueueEffect(this);

    /// 出队执行：先裁决是否需要运行
public void RunIfNeeded()
{
    if (_disposed) return;
    if (!ReactiveRuntime.ShouldRun(this)) return;
    Run();
}

    /// 执行并跟踪依赖；运行前先执行上次返回的清理函数
public void Run()
{
    var rt = ReactiveRuntime.Current;
    // Cleared before the action runs. A write during the run that marks this cell lets Mark
    // schedule it and leaves the status above Clean, so the check after the run does not enqueue
    // it a second time.
    _status = CellStatus.Clean;
    RunCleanup(rt);
    var frame = rt.PushFrame(this);
    var changed = false;
    try
    {
        if (_withCleanup != null) _cleanup = _withCleanup();
        else _action!();
    }
    finally { changed = rt.FinishTracking(this, frame); rt.PopFrame(); }
    // 执行期间依赖又变化：重新标记并入队
    if (changed && _status == CellStatus.Clean) { _status = CellStatus.Dirty; Schedule(); }
}
    private void RunCleanup(ReactiveRuntime rt)
    {
        var c = _cleanup;
        if (c == null) return;
        _cleanup = null;             // 先摘除
        rt.PushFrame(null);          // Untrack：清理函数内的读取不建立依赖
        try { c(); } finally { rt.PopFrame(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        ReactiveRuntime.UnlinkAll(this);
        RunCleanup(ReactiveRuntime.Current);
    }
}
