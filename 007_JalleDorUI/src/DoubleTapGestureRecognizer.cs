/*
 * Recognizes a double tap with a phase machine held in _phase, driven by the pointer events that
 * HandleEvent receives along with their arena entries. The first down/up round keeps its entry
 * held inside a WaitingSecond phase, and a clock timer set by ScheduleTimer rejects that entry if
 * no qualifying second down arrives. A qualifying second down accepts the first entry, and a
 * second up within tolerance accepts its own entry, sets Ended and dispatches a DoubleTapEvent
 * through the target's root.
 */
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// 双击识别器：两次指针按下 → 抬起都在移动容差内，且第二次按下发生在第一次抬起后的
/// <see cref="Interval"/> 内、距第一次抬起位置不超过距离阈值才成功；第一次抬起后若
/// <see cref="Interval"/> 内没有第二次按下 → 整体失败。
/// </summary>
public sealed class DoubleTapGestureRecognizer : GestureRecognizer
{
    // 识别阶段（_phase 为 null 表示空闲）：
    //   空闲 --Down--> FirstDown
    //   FirstDown --Move/Up 越界--> 失败
    //   FirstDown --Up--> WaitingSecond                 [启动定时器]
    //   WaitingSecond --Down(合格)--> SecondDown        [接受第一轮的竞技场条目]
    //   WaitingSecond --Down(超时或越界)--> FirstDown   [视为新一轮]
    //   WaitingSecond --定时到期--> 失败
    //   SecondDown --Move/Up 越界--> 失败
    //   SecondDown --Up(未越界)--> Ended，派发 DoubleTap
    private object? _phase;

    /// <summary>第二次按下的判定窗口；<c>null</c> → <c>Settings.DoubleTapInterval</c>。</summary>
    public TimeSpan? Interval { get; set; }

    /// <summary>
    /// 第二次按下距第一次抬起的最大距离，同时也是每次按下到移动/抬起的容差；
    /// <c>null</c> → 分别取 <c>Settings.DoubleTapDistance</c> 与按指针类型的 slop。
    /// </summary>
    public float? MaxDistance { get; set; }

    /// <inheritdoc/>
    protected internal override bool AcceptsPointer(in PointerEvent down)
        => IsPrimaryPointer(in down);

    /// <summary>
    /// Clears any phase except WaitingSecond, so the pending timer and the held first-round entry
    /// outlive the arena reset between the two taps.
    /// </summary>
    internal override void Reset()
    {
        base.Reset();
        // 等待第二次按下的状态跨越竞技场的重置保留。
        if (_phase is not WaitingSecond)
            _phase = null;
    }

    /// <inheritdoc/>
    protected internal override void OnRejected(long pointerId)
    {
        if (_phase is WaitingSecond waiting)
        {
            // 等待第二次按下时被拒绝：停定时器并回到空闲，避免陈旧的定时器影响新的一轮。
            waiting.Timer?.Dispose();
            _phase = null;
        }
        base.OnRejected(pointerId);
    }

    /// <inheritdoc/>
    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        switch (e.Type)
        {
            case "pointerdown":
                {
                    // maxDist only limits how far the second down may land from the first up; the
                    // move and up checks use MaxDistance or the per-pointer-type slop instead.
                    TimeSpan interval = Interval ?? Settings.DoubleTapInterval;
                    float maxDist = MaxDistance ?? Settings.DoubleTapDistance;

                    if (_phase is WaitingSecond waiting)
                    {
                        // The pending timer is disposed on either branch, because this down
                        // settles the waiting round before the timer can.
                        waiting.Timer?.Dispose();
                        // The interval check is inclusive. With a 300 ms interval, an up at 1.00 s
                        // and a down at 1.30 s qualifies, while a down at 1.31 s starts a new
                        // round.
                        if (e.Timestamp - waiting.UpTimestamp <= interval
                            && WithinDistance(e.Position, waiting.UpPosition, maxDist))
                        {
                            // 合格的第二次按下：第一轮归双击所有，接受其竞技场条目（单击随之落败）。
                            waiting.FirstEntry.Accept();
                            _phase = new SecondDown(e.Position, e.PointerType);
                        }
                        else
                        {
                            // 间隔过长 / 距离越界：视为新一轮的第一次按下。
                            waiting.FirstEntry.Reject();
                            _phase = new FirstDown(e.Position, e.PointerType);
                        }
                    }
                    else
                    {
                        _phase = new FirstDown(e.Position, e.PointerType);
                    }
                    // Every down holds its own entry. That entry is later accepted, rejected
                    // through Fail, or carried into WaitingSecond by the matching up.
                    entry.Hold();
                    break;
                }

            case "pointermove":
                // Moves are checked only while a pointer is down; while idle or in WaitingSecond
                // they are ignored.
                if (_phase is FirstDown first)
                {
                    if (!WithinDistance(e.Position, first.DownPosition,
                            MaxDistance ?? Settings.SlopFor(e.PointerType)))
                        Fail(entry);
                }
                else if (_phase is SecondDown second
                    && !WithinDistance(e.Position, second.DownPosition,
                        MaxDistance ?? Settings.SlopFor(e.PointerType)))
                {
                    Fail(entry);
                }
                break;

            case "pointerup":
                if (_phase is SecondDown secondDown)
                {
                    // The phase is cleared before the distance check, so both the failure path and
                    // the success path leave the recognizer idle.
                    _phase = null;
                    if (!WithinDistance(e.Position, secondDown.DownPosition,
                            MaxDistance ?? Settings.SlopFor(e.PointerType)))
                    {
                        Fail(entry);
                        break;
                    }
                    entry.Accept();
                    State = GestureState.Ended;
                    // The event carries the up event's position and timestamp, but the pointer
                    // type recorded at the second down.
                    Dispatch(in e, secondDown.PointerType);
                }
                else if (_phase is FirstDown firstDown)
                {
                    if (!WithinDistance(e.Position, firstDown.DownPosition,
                            MaxDistance ?? Settings.SlopFor(e.PointerType)))
                    {
                        Fail(entry);
                        break;
                    }
                    // The first round's entry stays held in WaitingSecond until a second down
                    // accepts it or the timer or a cancel rejects it.
                    var waiting = new WaitingSecond(e.Position, e.Timestamp, e.PointerType, entry);
                    // The phase must already be this instance when the timer is scheduled, because
                    // the timer callback acts only while _phase is this same WaitingSecond.
                    _phase = waiting;
                    ScheduleTimer(waiting);
                }
                break;

            case "pointercancel":
                // Cancel ends as Cancelled rather than Failed. A held first entry is rejected, but
                // the entry passed with the cancel is left untouched.
                if (_phase is WaitingSecond pending)
                {
                    pending.Timer?.Dispose();
                    pending.FirstEntry.Reject();
                }
                _phase = null;
                State = GestureState.Cancelled;
                break;
        }
    }

    private void ScheduleTimer(WaitingSecond waiting)
    {
        UIClock? clock = Target?.Root?.Clock;
        // Without a root clock no timer runs, so the waiting phase lasts until a later down, a
        // cancel or a rejection ends it.
        if (clock == null) return;
        TimeSpan delay = Interval ?? Settings.DoubleTapInterval;
        // A negative Interval is clamped, so the expiry is scheduled with no delay.
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
        waiting.Timer = clock.Schedule(delay, () =>
        {
            waiting.Timer = null;
            // 只有仍在等待同一轮的第二次按下时，到期才算失败。
            if (_phase is not WaitingSecond current || !ReferenceEquals(current, waiting)) return;
            _phase = null;
            State = GestureState.Failed;
            waiting.FirstEntry.Reject();
        });
    }

    /// <summary>失败并通知竞技场。</summary>
    private void Fail(ArenaEntry entry)
    {
        State = GestureState.Failed;
        if (_phase is WaitingSecond waiting)
        {
            // 等待第二次按下时失败：停定时器并拒绝第一轮保留的条目。
            waiting.Timer?.Dispose();
            waiting.FirstEntry.Reject();
        }
        _phase = null;
        entry.Reject();
    }

    private void Dispatch(in PointerEvent e, PointerType pointerType)
    {
        UIRoot? root = Target?.Root;
        // With no root nothing is dispatched, although the caller has already accepted the entry
        // and set Ended.
        if (root == null) return;
        var evt = new DoubleTapEvent()
        {
            Position = e.Position,
            PointerType = pointerType,
            Timestamp = e.Timestamp,
        };
        root.Input.DispatchGesture(Target!, evt, EventKind.DoubleTap);
    }

    private sealed class FirstDown
    {
        public FirstDown(Point downPosition, PointerType pointerType)
        {
            DownPosition = downPosition;
            PointerType = pointerType;
        }

        public Point DownPosition { get; }

        public PointerType PointerType { get; }
    }

    /// <summary>
    /// State kept between the first up and the second down: the position and time of the up, and
    /// the first round's entry, which is still held.
    /// </summary>
    private sealed class WaitingSecond
    {
        public WaitingSecond(Point upPosition, TimeSpan upTimestamp, PointerType pointerType, ArenaEntry firstEntry)
        {
            UpPosition = upPosition;
            UpTimestamp = upTimestamp;
            PointerType = pointerType;
            FirstEntry = firstEntry;
        }

        public Point UpPosition { get; }

        public TimeSpan UpTimestamp { get; }

        public PointerType PointerType { get; }

        public ArenaEntry FirstEntry { get; }

        /// <summary>
        /// Handle returned by UIClock.Schedule; null when no clock was found or once the callback
        /// has run.
        /// </summary>
        public IDisposable? Timer { get; set; }
    }

    private sealed class SecondDown
    {
        public SecondDown(Point downPosition, PointerType pointerType)
        {
            DownPosition = downPosition;
            PointerType = pointerType;
        }

        public Point DownPosition { get; }

        public PointerType PointerType { get; }
    }
}
