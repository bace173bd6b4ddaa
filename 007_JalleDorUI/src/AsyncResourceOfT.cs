/*
 * Runs an async loader inside a reactive effect that reads a reload counter. Reload bumps the
 * counter and the effect reruns; the previous run's cleanup cancels that run and StartRun begins a
 * new one. Each run takes a fresh generation number and its own CancellationTokenSource under
 * _gate. Results go through Apply, which moves to the dispatcher thread and writes only if the
 * generation is still current and the resource is not disposed. The state moves between Pending,
 * Ready and Error snapshots, and the refreshing flag marks a reload over a value already held.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// 异步加载原语:构造时即开始加载,<see cref="Reload"/> 强制重新加载,新的加载会取消在途请求。
/// 状态经 <see cref="State"/> 可观察,只取三项:Pending · Ready(value) · Error(err)。
///
/// 加载器抛出的异常捕获为 Error 状态,不逃逸。
/// </summary>
public sealed partial class AsyncResource<T> : IDisposable
{
    /// <summary>可观察的状态切片。</summary>
    private readonly State<AsyncResourceSnapshot<T>> _state;

    /// <summary>重载信号:<see cref="Reload"/> 自增,使加载效果重新执行。</summary>
    private readonly State<int> _reloadTick;

    /// <summary>
    /// Apply posts to this dispatcher when called from another thread; if it is null, Apply writes
    /// on whichever thread completes the load.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    private readonly bool _keepPreviousDataOnError;
    private readonly IDisposable _effect;

    /// <summary>
    /// Source of the run in flight, swapped out under _gate so that Cancel and Dispose each cancel
    /// exactly the source they took.
    /// </summary>
    private CancellationTokenSource? _cts;

    // ── 代次 ── 完成回调检查代次而非仅靠 CancellationToken,
    //    理由:加载器可能不响应 token,代次检查防止迟到的完成写入状态。
    private int _generation;
    private bool _disposed;
    private readonly object _gate = new();
    /// <summary>
    /// Starts completed, so a caller awaiting CurrentTask before any asynchronous run exists
    /// finishes at once.
    /// </summary>
    private Task _currentTask = Task.CompletedTask;
    /// <summary>
    /// 构造并立即启动首次加载。
    /// </summary>
    /// <param name="dispatcher">写状态所用的调度器;null 时取当前线程调度器,再退回默认调度器。</param>
    public AsyncResource(Func<CancellationToken, Task<T>> loader, IDispatcher? dispatcher = null, bool keepPreviousDataOnError = true)
    {
        if (loader == null)
        {
            throw new ArgumentNullException(nameof(loader));
        }

        _dispatcher = dispatcher ?? Reactive.CurrentThreadDispatcher ?? Reactive.DefaultDispatcher;

        _keepPreviousDataOnError = keepPreviousDataOnError;

        _state = new State<AsyncResourceSnapshot<T>>(new AsyncResourceSnapshot<T>(AsyncResourceStatus.Pending), _dispatcher, true);
        _reloadTick = new State<int>(0, _dispatcher, true);
        _effect = Reactive.Effect(() =>
        {
            // Reading the tick registers it as a dependency of the effect; the value itself is
            // unused.
            _ = _reloadTick.Value;
            return StartRun(loader);
        });
    }

    /// <summary>可观察的状态,读取即被跟踪。</summary>
    public State<AsyncResourceSnapshot<T>> State => _state;

    public AsyncResourceSnapshot<T> Snapshot => _state.Value;

    public AsyncResourceStatus Status => _state.Value.Status;

    public T? Value => _state.Value.Value;

    public bool HasValue => _state.Value.HasValue;

    public Exception? Error => _state.Value.Error;

    public bool IsPending => _state.Value.IsPending;

    public bool IsReady => _state.Value.IsReady;

    public bool IsError => _state.Value.IsError;

    public bool IsRefreshing => _state.Value.IsRefreshing;

    public bool IsBusy => _state.Value.IsBusy;

    /// <summary>最近一次已启动的请求,可供调用方等待其完成。</summary>
    public Task CurrentTask
    {
        get
        {
            lock (_gate)
            {
                return _currentTask;
            }
        }
    }

    public bool IsDisposed
    {
        get
        {
            lock (_gate)
            {
                return _disposed;
            }
        }
    }

    /// <summary>
    /// 强制重新拉取:将重载信号自增,加载重新执行并取消在途请求。<br/>
    /// 取消在途请求不算错误,状态不会转为 <see cref="AsyncResourceStatus.Error"/>。
    /// </summary>
    public Task Reload()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return Task.CompletedTask;
            }
        }

        // CurrentTask is read after the bump, so if the effect reruns synchronously the caller
        // gets the new run's task.
        _reloadTick.Update(n => n + 1);
        return CurrentTask;
    }

    /// <summary>与 <see cref="Reload"/> 相同。</summary>
    public Task Refresh()
    {
        return Reload();
    }

    /// <summary>取消在途请求而不触发重载;清除刷新标记,不清空已有旧值。</summary>
    public void Cancel()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // Advancing the generation makes the in-flight completion fail Apply's check, so a
            // loader that ignores its token still cannot write its result.
            _generation++;
            cts = _cts;
            _cts = null;
        }

        // Cancelled after leaving the lock, so token callbacks run without _gate held.
        cts?.Cancel();
        // Only the refreshing flag is cleared: Pending stays Pending and a held value remains.
        _state.Update(s => s.IsRefreshing ? s.WithRefreshing(false) : s);
    }

    /// <summary>释放资源:停止加载效果并取消在途请求。可重复调用;状态保留最后值。</summary>
    public void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Bumping here drops late completions even before the effect's cleanup has run.
            _generation++;
            cts = _cts;
            _cts = null;
        }

        _effect.Dispose();
        cts?.Cancel();
    }

    /// <summary>启动一次加载;返回的清理动作取消该次加载。</summary>
    private Action StartRun(Func<CancellationToken, Task<T>> loader)
    {
        AsyncResourceSnapshot<T> next;
        int generation;
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_disposed)
            {
                // After disposal the effect may still call in; a no-op cleanup keeps its contract.
                return () => { };
            }
            // Trace: the first run gets 1; on Reload the old cleanup may bump it to 2 and this
            // line takes it further, so run 1's number no longer matches in Apply.
            _generation++;
            generation = _generation;
            cts = new CancellationTokenSource();
            _cts = cts;

            // 已有值时标记“刷新中”;Pending 时不改变状态,请求态由 Pending 表达
            var current = _state.Peek();
            // Ready(5) becomes Ready(5) with refreshing set, and an Error holding an old value
            // also gets the flag; a Pending snapshot is left as is.
            next = current.IsPending ? current : current.WithRefreshing(true);
        }
        // 在不跟踪依赖的上下文中写状态,避免效果依赖自身写入的状态
        Reactive.Untrack(() => { _state.Value = next; return 0; });

        Task<T> task;
        try
        {
            // A null task becomes an InvalidOperationException, which the general catch below
            // turns into an Error state.
            task = loader(cts.Token) ?? throw new InvalidOperationException("AsyncResource 的加载器返回了 null。");
        }
        catch (OperationCanceledException)
        {
            // A loader that throws cancellation synchronously leaves the state unchanged and only
            // releases this run's source.
            CompleteCancellation(generation, cts);
            return () => CancelGeneration(generation, cts);
        }
        catch (Exception ex)
        {
            // Synchronous failures are written the same way as asynchronous ones.
            Apply(generation, default, ex);
            ReleaseCtsIfCurrent(generation, cts);
            return () => CancelGeneration(generation, cts);
        }

        var awaited = AwaitAsync(generation, cts, task);
        lock (_gate)
        {
            // The task is recorded only while this run is newest, so an older task does not
            // replace the one of a run or Cancel that raced in.
            if (generation == _generation)
            {
                _currentTask = awaited;
            }
        }

        // 清理:效果重新执行或释放时取消本次加载
        return () => CancelGeneration(generation, cts);
    }

    /// <summary>取消指定代并使其失效,使该代迟到的完成不再写入。</summary>
    private void CancelGeneration(int generation, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            // Only the current generation is invalidated; a newer run's generation and source are
            // left alone.
            if (generation == _generation)
            {
                _generation++;
                _cts = null;
            }
        }
        try
        {
            // The source may already have been disposed by ReleaseCtsIfCurrent after completion,
            // hence the catch.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // CTS 已被释放,无需再取消
        }
    }

    /// <summary>加载器同步取消:释放本次的 CTS,状态不转为错误。</summary>
    private void CompleteCancellation(int generation, CancellationTokenSource cts)
    {
        ReleaseCtsIfCurrent(generation, cts);
    }

    /// <summary>代仍有效时释放 CTS 并清空引用。</summary>
    private void ReleaseCtsIfCurrent(int generation, CancellationTokenSource cts)
    {
        lock (_gate)
        {
            // Both checks stop a finished run from disposing a source that a newer run now owns.
            if (generation == _generation && ReferenceEquals(_cts, cts))
            {
                _cts = null;
                cts.Dispose();
            }
        }
    }

    /// <summary>等待一次加载的任务并写入结果;取消不算错误,状态保持不变。</summary>
    private async Task AwaitAsync(int generation, CancellationTokenSource cts, Task<T> task)
    {
        try
        {
            // Continues on a pool thread, and Apply moves the write back. A cancelled await writes
            // nothing, so the snapshot keeps the Pending or refreshing state that StartRun set.
            var value = await task.ConfigureAwait(false);
            Apply(generation, value, null);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Apply(generation, default, ex);
        }
        finally
        {
            ReleaseCtsIfCurrent(generation, cts);
        }
    }

    /// <summary>把结果(或失败)写入状态;不在调度器线程时转投过去。</summary>
    private void Apply(int generation, T? value, Exception? error)
    {
        var dispatcher = _dispatcher;
        // The post re-enters Apply on the dispatcher thread, so the generation check below
        // reflects the state at the moment of writing.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.Post(() => Apply(generation, value, error));
            return;
        }

        lock (_gate)
        {
            if (_disposed || generation != _generation)
            {
                return;
            }
            _cts = null;
        }

        // 清除刷新态;出错时旧值保留与否由 keepPreviousDataOnError 决定
        Reactive.Untrack(() =>
        {
            if (error == null)
            {
                // Success always yields Ready with HasValue true and the refreshing flag cleared.
                _state.Value = new AsyncResourceSnapshot<T>(AsyncResourceStatus.Ready, value, true);
            }
            else
            {
                var current = _state.Peek();
                // With keepPreviousDataOnError on, a failure over Ready(5) gives Error holding 5
                // with HasValue true; with it off, or with no prior value, it gives Error with
                // default and HasValue false.
                bool keepValue = _keepPreviousDataOnError && current.HasValue;
                _state.Value = new AsyncResourceSnapshot<T>(
                    AsyncResourceStatus.Error,
                    keepValue ? current.Value : default,
                    keepValue,
                    error);
            }
            return 0;
        });
    }
}
