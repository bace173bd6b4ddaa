/*
 * Static entry points of the reactive library: a global fallback dispatcher, the dispatcher of
 * ReactiveRuntime.Current, batching, effects and untracked reads. Batch and new effects flush
 * pending effects only when the runtime's batch depth is 0.
 */
namespace JalleDor.UI;

/// 反应式库公共 API：Effect/Batch/Untrack 与调度器配置
public static class Reactive
{
    // 全局默认调度器：State 未取得当前线程调度器时的后备
    private static volatile JalleDor.Threading.IDispatcher? s_defaultDispatcher;
    /// <summary>
    /// volatile, so a dispatcher set on one thread is visible to reads on others.
    /// </summary>
    public static JalleDor.Threading.IDispatcher? DefaultDispatcher { get => s_defaultDispatcher; set => s_defaultDispatcher = value; }

    /// 当前线程响应式上下文的调度器
    public static JalleDor.Threading.IDispatcher? CurrentThreadDispatcher
    {
        get => ReactiveRuntime.Current.Dispatcher;
        set => ReactiveRuntime.Current.Dispatcher = value;
    }

    /// 批量写入（嵌套按深度计数，仅最外层结束时刷新副作用）
public static void Batch(Action action)
{
    if (action == null) throw new ArgumentNullException(nameof(action));
    // Depth is restored in finally. Only the call that brings it back to 0 flushes: nested batches
    // go 1, 2, 1 without flushing, then 0 flushes.
    var rt = ReactiveRuntime.Current;
    rt.BatchDepth++;
    try { action(); }
    finally
    {
        rt.BatchDepth--;
    }
    if (rt.BatchDepth == 0) rt.FlushEffects();
}

    /// 副作用：立即运行一次并跟踪依赖，依赖变化时重新运行；返回句柄供释放
public static IDisposable Effect(Action effect)
{
    if (effect == null) throw new ArgumentNullException(nameof(effect));
    var e = new EffectCell(effect, null);
    RunNew(e);
    return e;
}

    /// 带清理函数的副作用：effect 返回的清理函数在下次运行前、销毁时调用
public static IDisposable Effect(Func<Action?> effect)
{
    if (effect == null) throw new ArgumentNullException(nameof(effect));
    var e = new EffectCell(null, effect);
    RunNew(e);
    return e;
}

    private static void RunNew(EffectCell e)
    {
        // Runs the effect once now so it records its dependencies, then flushes queued effects
        // unless inside Batch.
        e.Run();
        var rt = ReactiveRuntime.Current;
        if (rt.BatchDepth == 0) rt.FlushEffects();
    }

    /// 不跟踪依赖地读取
public static T Untrack<T>(Func<T> read)
{
    if (read == null) throw new ArgumentNullException(nameof(read));
    // The frame without an observer keeps reads inside read from being recorded as dependencies;
    // PopFrame in finally restores the previous frame even on exceptions.
    var rt = ReactiveRuntime.Current;
    rt.PushFrame(null); // 空帧（观察者为 null）
    try { return read(); }
    finally { rt.PopFrame(); }
}

    /// 不跟踪依赖地执行
public static void Untrack(Action action)
{
    if (action == null) throw new ArgumentNullException(nameof(action));
    // Wraps the action in a Func returning 0 to reuse the generic overload.
    Untrack(() => { action(); return 0; });
}
}
