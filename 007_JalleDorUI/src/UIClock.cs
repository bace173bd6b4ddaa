/*
 * A UI time source with two implementations. The system clock reads Now from a stopwatch and posts
 * each timer callback through a dispatcher. The manual clock moves only when Advance is called and
 * runs due callbacks inline, in deadline order. Both return an IDisposable for each scheduled
 * callback, and disposing it removes or cancels the pending item. The manual clock sets Now to
 * each callback's deadline before running it, so delays scheduled inside a callback count from
 * that moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// UI 框架的时间源（动画等定时推进）：<see cref="Now"/> 为相对创建的单调时间，
/// <see cref="Schedule"/> 登记一次性延时回调并返回可取消项。回调随源各自的线程模型送达：
/// 系统源经 IDispatcher.Post 送入 UI 线程，手动源在 <see cref="ManualUIClock.Advance"/> 的调用线程执行。
/// </summary>
public abstract class UIClock
{
    /// <summary>自源创建起经过的时间。</summary>
    public abstract TimeSpan Now { get; }

    /// <summary>登记一次性延时回调。<paramref name="delay"/> 的零值或负值表示尽快；释放返回值即取消。</summary>
    public abstract IDisposable Schedule(TimeSpan delay, Action callback);

    /// <summary>以系统 <see cref="Stopwatch"/> 为时基的实现；回调经 <paramref name="dispatcher"/> 送入 UI 线程。</summary>
    public static UIClock CreateSystem(IDispatcher dispatcher)
        => new SystemUIClock(dispatcher ?? throw new ArgumentNullException(nameof(dispatcher)));

    private sealed class SystemUIClock : UIClock
    {
        private readonly IDispatcher _dispatcher;
        private readonly Stopwatch _watch = Stopwatch.StartNew();

        public SystemUIClock(IDispatcher dispatcher) => _dispatcher = dispatcher;

        public override TimeSpan Now => _watch.Elapsed;

        public override IDisposable Schedule(TimeSpan delay, Action callback)
        {
            if (callback is null) throw new ArgumentNullException(nameof(callback));
            return new Pending(this, delay, callback);
        }

        private sealed class Pending : IDisposable
        {
            private readonly SystemUIClock _clock;
            private readonly Action _callback;
            /// <summary>
            /// Whichever of Fire or Dispose wins the state change swaps the timer out and disposes
            /// it.
            /// </summary>
            private Timer? _timer;
            private int _state; // 0 待触发 1 已送达调度器 2 已取消

            public Pending(SystemUIClock clock, TimeSpan delay, Action callback)
            {
                _clock = clock;
                _callback = callback;
                // The delay is clamped to 0 to int.MaxValue - 1 ms and rounded up, so a 0.2 ms
                // delay waits 1 ms and a negative delay fires at once.
                double ms = Math.Ceiling(Math.Max(0, Math.Min(delay.TotalMilliseconds, int.MaxValue - 1)));
                // A period of Timeout.Infinite makes this a one-shot timer.
                _timer = new Timer(Fire, null, (long)ms, Timeout.Infinite);
            }

            private void Fire(object? _)
            {
                // Only the move from 0 to 1 proceeds; if Dispose already set the state to 2, the
                // callback is dropped.
                if (Interlocked.CompareExchange(ref _state, 1, 0) != 0) return;
                Interlocked.Exchange(ref _timer, null)?.Dispose();
                _clock._dispatcher.Post(_callback);
            }

            // 已送达调度器后再取消不起作用，排队的回调照常执行。
            public void Dispose()
            {
                // Only a still-pending item can be cancelled; once Fire has claimed it, this call
                // does nothing.
                if (Interlocked.CompareExchange(ref _state, 2, 0) != 0) return;
                Interlocked.Exchange(ref _timer, null)?.Dispose();
            }
        }
    }
}

/// <summary>
/// 由调用方单调推进的确定性时间源：<see cref="Advance"/> 在单次调用内循环送达期限已到的回调
/// （含回调登记的期限在终点之内的项），更晚的期限留待后续推进。测试与回放据此复现定时序列。
/// 回调在调用 <see cref="Advance"/> 的线程上执行，不启动独立工作线程。
/// </summary>
public sealed class ManualUIClock : UIClock
{
    /// <summary>单次 <see cref="Advance"/> 送达回调的上限，防止回调无限自我登记。</summary>
    public const int MaxCallbacksPerAdvance = 100_000;

    private readonly List<Entry> _pending = new();
    private TimeSpan _now;
    /// <summary>
    /// Each entry gets an increasing number, so entries with equal deadlines run in the order they
    /// were scheduled.
    /// </summary>
    private long _seq;

    public override TimeSpan Now => _now;

    /// <summary>已登记未触发的延时项数。</summary>
    public int PendingCount => _pending.Count;

    /// <summary>最早待发期限；无登记时为 null。</summary>
    public TimeSpan? NextDue
    {
        get
        {
            TimeSpan? d = null;
            // A linear scan, because the entries are kept in insertion order rather than sorted.
            foreach (var e in _pending)
                if (d is null || e.Due < d.Value) d = e.Due;
            return d;
        }
    }

    public override IDisposable Schedule(TimeSpan delay, Action callback)
    {
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        // A negative delay is treated as zero, so the entry is due at the current Now.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        var entry = new Entry(this, _now + delay, ++_seq, callback);
        _pending.Add(entry);
        return entry;
    }

    /// <summary>
    /// 推进 <paramref name="delta"/> 并按到期送达回调。
    /// 每次选出期限不晚于终点的最早项（同期限按登记序），移除后把 Now 推到该项期限再送达，
    /// 使回调中登记的延时以该时刻为起点。最后 Now 设为终点。
    /// </summary>
    /// <remarks>
    /// 达到 <see cref="MaxCallbacksPerAdvance"/> 时停止送达，剩余到期项留待下次推进。
    /// </remarks>
    public void Advance(TimeSpan delta)
    {
        if (delta < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(delta));
        TimeSpan end = _now + delta;

        // Each pass rescans all pending entries for the earliest one due at or before end, so
        // entries scheduled by a callback in the loop are found on a later pass.
        for (int delivered = 0; delivered < MaxCallbacksPerAdvance; delivered++)
        {
            Entry? best = null;
            foreach (var e in _pending)
            {
                if (e.Due > end) continue;
                if (best is null || e.Due < best.Due || (e.Due == best.Due && e.Seq < best.Seq))
                    best = e;
            }
            if (best is null) break;

            // The entry is removed before its callback runs, so a callback that disposes its own
            // handle or schedules again never finds it still pending.
            _pending.Remove(best);
            // Now never moves backwards, so an entry already overdue runs without a rewind.
            // Example: from Now 0, Advance(10) with items due at 3 and 7 runs them at Now 3 and 7,
            // then ends at 10.
            if (best.Due > _now) _now = best.Due;

            best.Callback();
        }
        // If the cap ends the loop, Now still jumps to end, and the remaining due items wait for
        // the next Advance.
        _now = end;
    }

    private sealed class Entry : IDisposable
    {
        private readonly ManualUIClock _owner;

        public Entry(ManualUIClock owner, TimeSpan due, long seq, Action callback)
        {
            _owner = owner;
            Due = due;
            Seq = seq;
            Callback = callback;
        }

        public TimeSpan Due { get; }
        public long Seq { get; }
        public Action Callback { get; }
        /// <summary>
        /// Disposing after delivery, or disposing twice, has no effect, because List.Remove returns
        /// false when the entry is absent.
        /// </summary>
        public void Dispose() => _owner._pending.Remove(this);
    }
}
