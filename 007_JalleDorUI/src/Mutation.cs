/*
 * Runs a caller-supplied asynchronous change and exposes its progress as an immutable
 * MutationSnapshot held in a State. Mutate starts MutateSafeAsync fire-and-forget. Each run, Reset
 * and Dispose bump _generation under _gate, and PublishSnapshot drops any snapshot whose
 * generation is no longer current, so only the newest run or reset is visible. ApplySnapshot moves
 * writes onto the dispatcher thread when they come from elsewhere. MutationOptions can tie in a
 * QueryClient whose listed queries are cancelled before a run and invalidated after a success.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// Mutation 的不可变快照。
/// Error 须可观察；Data 只保留最近一次 Success；Reset 清为初始快照。
/// </summary>
public readonly struct MutationSnapshot<TResult> : IEquatable<MutationSnapshot<TResult>>
{
    public MutationSnapshot(
        MutationStatus status,
        TResult? data = default,
        bool hasData = false,
        Exception? error = null)
    {
        Status = status;
        Data = data;
        // Success always sets HasData, even when the result is default; e.g. a Success snapshot of
        // a null result still reports HasData true.
        HasData = hasData || status == MutationStatus.Success;
        Error = error;
    }

    public MutationStatus Status { get; }
    public TResult? Data { get; }
    public bool HasData { get; }
    public Exception? Error { get; }

    public bool IsIdle => Status == MutationStatus.Idle;
    public bool IsPending => Status == MutationStatus.Pending;
    public bool IsSuccess => Status == MutationStatus.Success;
    public bool IsError => Status == MutationStatus.Error;

    public bool Equals(MutationSnapshot<TResult> other)
        => Status == other.Status
           && HasData == other.HasData
           && EqualityComparer<TResult?>.Default.Equals(Data, other.Data)
           && ReferenceEquals(Error, other.Error);

    public override bool Equals(object? obj) =>
        obj is MutationSnapshot<TResult> s && Equals(s);

    public override int GetHashCode() =>
        HashCode.Combine((int)Status, HasData, Data, Error);

    public static bool operator ==(MutationSnapshot<TResult> left, MutationSnapshot<TResult> right)
        => left.Equals(right);

    public static bool operator !=(MutationSnapshot<TResult> left, MutationSnapshot<TResult> right)
        => !left.Equals(right);
}

/// <summary>
/// Mutation 生命周期选项。
/// 可指定 QueryClient 以及需要取消/失效的查询键与各阶段回调。
/// </summary>
public sealed class MutationOptions<TInput, TResult, TContext>
{
    public QueryClient? QueryClient { get; init; }
    /// <summary>
    /// Used only when QueryClient is set. Each key is cancelled before OnMutate runs.
    /// </summary>
    public IReadOnlyList<QueryKey>? CancelQueryKeys { get; init; }
    /// <summary>
    /// Used only when QueryClient is set. Invalidated after the Success snapshot is published, and
    /// never after a failure.
    /// </summary>
    public IReadOnlyList<QueryKey>? InvalidateQueryKeys { get; init; }
    /// <summary>
    /// Its result becomes the context passed to later callbacks. The context stays default if
    /// OnMutate is absent or throws.
    /// </summary>
    public Func<TInput, CancellationToken, Task<TContext>>? OnMutate { get; init; }
    public Func<TResult, TInput, TContext?, Task>? OnSuccess { get; init; }
    public Func<Exception, TInput, TContext?, Task>? OnError { get; init; }
    public Func<TResult?, Exception?, TInput, TContext?, Task>? OnSettled { get; init; }
}

/// <summary>
/// Mutation&lt;TInput, TResult, TContext&gt; — 变更操作包装器。
/// 最新快照经 <see cref="State{T}"/> 在 UI 线程通知。
/// </summary>
public partial class Mutation<TInput, TResult, TContext> : IDisposable
{
    private readonly Func<TInput, CancellationToken, Task<TResult>> _mutationFn;
    private readonly MutationOptions<TInput, TResult, TContext>? _options;
    private readonly IDispatcher _dispatcher;
    private readonly State<MutationSnapshot<TResult>> _state;
    private readonly object _gate = new();
    /// <summary>
    /// Token source of the newest run; cancelled by Dispose.
    /// </summary>
    private CancellationTokenSource? _cts;
    private int _generation;
    private bool _disposed;

    public Mutation(
        Func<TInput, CancellationToken, Task<TResult>> mutationFn,
        MutationOptions<TInput, TResult, TContext>? options = null,
        IDispatcher? dispatcher = null)
    {
        _mutationFn = mutationFn ?? throw new ArgumentNullException(nameof(mutationFn));
        _options = options;
        // Dispatcher precedence: the explicit argument, then the client's, then the current
        // thread's, then the default.
        _dispatcher = dispatcher
                      ?? (options?.QueryClient is { } client
                          ? client.Dispatcher
                          : Reactive.CurrentThreadDispatcher ?? Reactive.DefaultDispatcher);
        _state = new State<MutationSnapshot<TResult>>(new MutationSnapshot<TResult>(MutationStatus.Idle), _dispatcher, true);
    }

    /// <summary>不可变 Mutation 快照状态。修改仅在 UI 线程上执行。</summary>
    public State<MutationSnapshot<TResult>> State => _state;

    public MutationSnapshot<TResult> Snapshot => _state.Value;
    public MutationStatus Status => _state.Value.Status;
    public TResult? Data => _state.Value.Data;
    public bool HasData => _state.Value.HasData;
    public Exception? Error => _state.Value.Error;
    public bool IsIdle => _state.Value.IsIdle;
    public bool IsPending => _state.Value.IsPending;
    public bool IsSuccess => _state.Value.IsSuccess;
    public bool IsError => _state.Value.IsError;

    /// <summary>
    /// The task is discarded; the outcome is visible only through State.
    /// </summary>
    public void Mutate(TInput input) { _ = MutateSafeAsync(input); }

    /// <summary>清除数据、错误与状态，回到 MutationStatus.Idle。</summary>
    public void Reset()
    {
        int generation;
        lock (_gate)
        {
            if (_disposed) return;
            // A run still in progress keeps going, but the new generation drops its later
            // snapshots, so Idle is not overwritten.
            generation = ++_generation;
        }

        ApplySnapshot(generation, new MutationSnapshot<TResult>(MutationStatus.Idle));
    }

    public void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _generation++;
            cts = _cts;
            _cts = null;
        }
        // Cancels the token of the current run; the generation bump above drops anything it
        // publishes afterwards.
        if (cts != null) try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// One mutation run: cancels the configured queries, runs OnMutate, the mutation and
    /// OnSuccess / OnError, publishes Pending then Success or Error, invalidates the configured
    /// queries after a success and always runs OnSettled. Nothing escapes: a failure is only
    /// published, and a failing callback counts as the mutation's failure.
    /// </summary>
    private async Task MutateSafeAsync(TInput input)
    {
        int generation;
        CancellationTokenSource cts;
        lock (_gate)
        {
            if (_disposed) return;
            // A new run supersedes the previous one. The earlier run is not cancelled here, but
            // its later snapshots are dropped.
            generation = ++_generation;
            cts = new CancellationTokenSource();
            _cts = cts;
        }

        var options = _options;
        var client = options?.QueryClient;
        TContext? context = default;
        TResult? result = default;
        Exception? error = null;
        // Pending is published before any callback runs, and it carries no data, so earlier Data
        // is cleared.
        ApplySnapshot(generation, new MutationSnapshot<TResult>(MutationStatus.Pending));
        try
        {
            if (client != null && options!.CancelQueryKeys is { } cancelKeys)
                foreach (var key in cancelKeys) client.CancelQueries(key);
            // If OnMutate throws, the mutation function never runs and the catch block sees a
            // default context.
            if (options?.OnMutate is { } onMutate) context = await onMutate(input, cts.Token).ConfigureAwait(false);
            result = await _mutationFn(input, cts.Token).ConfigureAwait(false);
            // OnSuccess runs before Success is published. If it throws, the state becomes Error,
            // invalidation is skipped, and OnSettled still receives the non-default result along
            // with the error.
            if (options?.OnSuccess is { } onSuccess) await onSuccess(result, input, context).ConfigureAwait(false);
            ApplySnapshot(generation, new MutationSnapshot<TResult>(MutationStatus.Success, result, true));
            if (client != null && options!.InvalidateQueryKeys is { } invalidateKeys)
                foreach (var key in invalidateKeys) _ = client.InvalidateQueries(key);
        }
        catch (Exception ex)
        {
            error = ex;
            if (options?.OnError is { } onError)
            {
                // Exceptions from OnError are ignored, so the Error snapshot is still published.
                try { await onError(ex, input, context).ConfigureAwait(false); }
                catch { }
            }
            ApplySnapshot(generation, new MutationSnapshot<TResult>(MutationStatus.Error, error: ex));
        }
        finally
        {
            if (options?.OnSettled is { } onSettled)
            {
                // Exceptions from OnSettled are ignored. Both result and error may be set, when
                // the failure came from OnSuccess.
                try { await onSettled(result, error, input, context).ConfigureAwait(false); }
                catch { }
            }
            // Clears _cts only if no newer run has replaced it.
            lock (_gate) { if (ReferenceEquals(_cts, cts)) _cts = null; }
        }
    }

    private void ApplySnapshot(int generation, MutationSnapshot<TResult> snapshot)
    {
        // Calls from other threads are posted. On the dispatcher thread the snapshot is published
        // inline, so Pending is visible before the first await.
        if (_dispatcher != null && !_dispatcher.CheckAccess())
        {
            _dispatcher.Post(() => PublishSnapshot(generation, snapshot));
            return;
        }
        PublishSnapshot(generation, snapshot);
    }

    private void PublishSnapshot(int generation, MutationSnapshot<TResult> snapshot)
    {
        // The generation is checked at publish time, so a Reset or newer run made between post and
        // publish wins.
        lock (_gate) { if (_disposed || generation != _generation) return; }
        Reactive.Untrack(() =>
        {
            _state.Value = snapshot;
            return 0;
        });
    }
}
