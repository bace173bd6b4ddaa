/*
 * Decides when content that is being hidden may actually leave the tree, waiting for its exit
 * animations and transitions to end. Presence is a state machine over Mounted, UnmountSuspended
 * and Unmounted. SetPresent(false) reads a PresenceStyle snapshot and either unmounts at once or
 * suspends with a deadline. After that, OnAnimationEnd, OnTransitionEnd, or Tick at or past the
 * deadline moves it to Unmounted and raises StateChanged. PresenceGate drives one Presence from
 * the CSS pipeline. While hiding, it collects its element roots and owned overlay elements and
 * snapshots their pending finite motion. On each LayoutCompleted it compares fresh motion with
 * that snapshot to suspend, keep waiting or finish, and invalidates itself so Build renders
 * Children or Fallback.
 */
using System;
using System.Collections.Generic;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public readonly struct PresenceStyle
{
    public string? AnimationName { get; init; }
    public TimeSpan AnimationDuration { get; init; }
    public bool InfiniteAnimation { get; init; }
    public int RunningTransitions { get; init; }
    public TimeSpan TransitionDuration { get; init; }
    public bool DisplayNone { get; init; }

    /// <summary>
    /// "none" counts as no animation, the same as null or empty.
    /// </summary>
    internal bool HasAnimation =>
        !string.IsNullOrEmpty(AnimationName) && AnimationName != "none";
}

public sealed class Presence
{
    private ExitTracker? _exit;
    /// <summary>
    /// The animation name recorded while present. An exit counts as animated only when the exit
    /// style's name differs from this, so an animation already running on entry is not awaited. It
    /// is reset to "none" whenever the state reaches Unmounted.
    /// </summary>
    private string _prevAnimationName = "none";

    /// <summary>
    /// EndEventGrace is slack added after the longest known duration. FallbackTimeout replaces both
    /// when that duration is zero, e.g. transitions reported with a zero TransitionDuration.
    /// </summary>
    public TimeSpan EndEventGrace { get; set; } = TimeSpan.FromMilliseconds(100);
    public TimeSpan FallbackTimeout { get; set; } = TimeSpan.FromSeconds(2);

    public Presence(bool present) =>
        State = present ? PresenceState.Mounted : PresenceState.Unmounted;

    public PresenceState State { get; private set; }
    public bool IsPresent => State != PresenceState.Unmounted;
    public event Action<PresenceState>? StateChanged;

    /// <summary>
    /// Zero while no exit is pending.
    /// </summary>
    public TimeSpan Deadline => _exit?.Deadline ?? TimeSpan.Zero;

    public void RecordAnimationName(string? animationName) =>
        _prevAnimationName = Normalize(animationName);

    public void SetPresent(bool present, in PresenceStyle style, TimeSpan now)
    {
        // Showing again cancels a pending exit outright. Transition fires StateChanged only on a
        // real change, so showing during UnmountSuspended raises a single Mounted event.
        if (present)
        {
            _prevAnimationName = Normalize(style.AnimationName);
            _exit = null;
            Transition(PresenceState.Mounted);
            return;
        }
        // Only a mounted instance starts an exit. A second hide while suspended keeps the first
        // tracker and deadline.
        if (State != PresenceState.Mounted)
        {
            return;
        }

        string name = Normalize(style.AnimationName);
        // Infinite animations never end, so they are not awaited.
        bool animated = style.HasAnimation
            && !style.InfiniteAnimation
            && name != _prevAnimationName;
        bool transitions = style.RunningTransitions > 0;
        // With display none there is nothing visible to animate, so it unmounts at once, the same
        // as when no motion is awaited.
        if (style.DisplayNone || (!animated && !transitions))
        {
            Transition(PresenceState.Unmounted);
            return;
        }

        // The deadline uses the longer of the awaited durations. For example, a 300 ms animation
        // and 500 ms transitions give 500 ms, and with the default grace the deadline is now plus
        // 600 ms.
        TimeSpan longest = TimeSpan.Zero;
        if (animated && style.AnimationDuration > longest)
        {
            longest = style.AnimationDuration;
        }
        if (transitions && style.TransitionDuration > longest)
        {
            longest = style.TransitionDuration;
        }
        SuspendExit(
            longest,
            now,
            name,
            animated,
            transitions ? style.RunningTransitions : 0);
    }

    /// <summary>
    /// For callers that know only a duration. The tracker awaits no named animation and no
    /// transitions, so only Tick or FinishExit ends this exit.
    /// </summary>
    internal void SuspendExit(TimeSpan longest, TimeSpan now) =>
        SuspendExit(longest, now, null, false, 0);

    private void SuspendExit(
        TimeSpan longest, TimeSpan now, string? animationName, bool waitingAnimation, int pendingTransitions)
    {
        // With longest zero and the defaults, now 1 s gives a deadline of 3 s. Saturating addition
        // keeps a TimeSpan.MaxValue duration from throwing.
        TimeSpan deadline = longest > TimeSpan.Zero
            ? SaturatingAdd(SaturatingAdd(now, longest), EndEventGrace)
            : SaturatingAdd(now, FallbackTimeout);
        // A new tracker replaces any earlier one, so end events counted for a previous exit no
        // longer apply.
        _exit = new ExitTracker
        {
            AnimationName = animationName,
            WaitingAnimation = waitingAnimation,
            PendingTransitions = pendingTransitions,
            Deadline = deadline,
        };
        Transition(PresenceState.UnmountSuspended);
    }

    public void OnAnimationEnd(string? animationName)
    {
        ExitTracker? exit = _exit;
        if (exit is null || !exit.WaitingAnimation)
        {
            return;
        }
        // The tracked name may be a comma-separated list such as "fade, slide". The end of any one
        // listed name clears the animation wait.
        string name = animationName ?? "";
        if (!ContainsName(exit.AnimationName, name))
        {
            return;
        }
        exit.WaitingAnimation = false;
        // The exit completes only when the animation and every counted transition have ended.
        if (exit.PendingTransitions == 0)
        {
            FinishExit();
        }
    }

    public void OnTransitionEnd()
    {
        ExitTracker? exit = _exit;
        // End events beyond the counted transitions are ignored, so the counter never goes below
        // zero.
        if (exit is null || exit.PendingTransitions <= 0)
        {
            return;
        }
        exit.PendingTransitions--;
        if (exit.PendingTransitions == 0 && !exit.WaitingAnimation)
        {
            FinishExit();
        }
    }

    /// <summary>
    /// Returns true only when this call finished a pending exit. ObserveExit relies on this to
    /// learn that the state just became Unmounted.
    /// </summary>
    public bool Tick(TimeSpan now)
    {
        ExitTracker? exit = _exit;
        // A deadline equal to now counts as expired.
        if (exit is null || now < exit.Deadline)
        {
            return false;
        }
        FinishExit();
        return true;
    }

    internal void FinishExit()
    {
        _exit = null;
        Transition(PresenceState.Unmounted);
    }

    private void Transition(PresenceState next)
    {
        if (State == next)
        {
            return;
        }
        State = next;
        if (next == PresenceState.Unmounted)
        {
            _prevAnimationName = "none";
        }
        StateChanged?.Invoke(next);
    }

    /// <summary>
    /// Clamps to TimeSpan.MaxValue or MinValue instead of letting the TimeSpan constructor receive
    /// a wrapped tick count.
    /// </summary>
    private static TimeSpan SaturatingAdd(TimeSpan a, TimeSpan b)
    {
        long x = a.Ticks;
        long y = b.Ticks;
        long sum = x + y;
        // Overflow 仅在两个操作数同号而结果异号时发生
        if (((x ^ sum) & (y ^ sum)) < 0)
        {
            // Overflow needs both operands to share a sign, so a positive x means the sum
            // overflowed upward.
            return x > 0 ? TimeSpan.MaxValue : TimeSpan.MinValue;
        }
        return new TimeSpan(sum);
    }

    private static string Normalize(string? name) =>
        string.IsNullOrEmpty(name) ? "none" : name.Trim();

    /// <summary>
    /// Matching is exact and case-sensitive after each list item is trimmed. An empty name never
    /// matches.
    /// </summary>
    private static bool ContainsName(string? list, string name)
    {
        if (list is null || name.Length == 0)
        {
            return false;
        }
        foreach (string item in list.Split(','))
        {
            if (item.Trim() == name)
            {
                return true;
            }
        }
        return false;
    }

    private sealed class ExitTracker
    {
        public string? AnimationName;
        public int PendingTransitions;
        public bool WaitingAnimation;
        public TimeSpan Deadline;
    }
}

public sealed class PresenceGate : Component
{
    /// <summary>
    /// One observed exit: the root and clock it started on, the elements whose motion is watched,
    /// the current motion set, and the handle of the pending deadline timer.
    /// </summary>
    private sealed class ExitWatch
    {
        public readonly UIRoot Root;
        public readonly UIClock Clock;
        public readonly System.Collections.Generic.List<Element> Targets;
        public System.Collections.Generic.HashSet<Css.Animation.CssPendingMotion> Motion;
        public IDisposable? Deadline;

        public ExitWatch(UIRoot root, UIClock clock, System.Collections.Generic.List<Element> targets,
            System.Collections.Generic.HashSet<Css.Animation.CssPendingMotion> motion)
        {
            Root = root;
            Clock = clock;
            Targets = targets;
            Motion = motion;
        }
    }

    private Presence? _presence;
    private ExitWatch? _exit;

    public bool Present { get; set; }
    public bool ForceMount { get; set; }
    public NodeList? Children { get; set; } = new();
    public Node? Fallback { get; set; }

    public PresenceState State => _presence?.State ?? PresenceState.Unmounted;

    protected override Node Build()
    {
        // Created once with the Present value at that time, and dropped again in OnUnmount.
        _presence ??= new Presence(Present);

        UIRoot? root = Root;
        // A clock is taken only while hiding without ForceMount. Showing, force-mounting, or a
        // root lacking a clock or RenderPipeline all take the immediate branch below.
        UIClock? clock = !Present && !ForceMount ? root?.Clock : null;
        RenderPipeline? pipeline = root?.Pipeline as RenderPipeline;
        if (pipeline is null || clock is null)
        {
            StopWatchingExit();
            if (Present)
            {
                // A default style and zero time suffice here, because the present path reads only
                // the animation name.
                _presence.SetPresent(true, default, TimeSpan.Zero);
            }
            else
            {
                // With no way to observe motion, hiding unmounts at once. This also runs under
                // ForceMount, which still renders Children below.
                _presence.FinishExit();
            }
        }
        else if (_presence.State == PresenceState.Mounted && _exit is null)
        {
            // A watch starts only from Mounted with none active, so repeated Builds during an exit
            // do not restart it.
            var targets = new System.Collections.Generic.List<Element>();
            AddTargets(GetRootElements(), targets);
            // Overlay layers owned by this gate are watched as well as the gate's own element
            // roots.
            foreach (Element overlay in root!.Overlay.Layers)
            {
                if (ReferenceEquals(overlay.Owner, this))
                {
                    AddTargets(overlay.Children, targets);
                }
            }
            if (targets.Count == 0)
            {
                _presence.FinishExit();
            }
            else
            {
                // Motion pending right now is stored as a baseline. The first ObserveExit treats
                // only motion outside this set as exit motion, and Presence stays Mounted until
                // then.
                _exit = new ExitWatch(
                    root!, clock, targets, new System.Collections.Generic.HashSet<Css.Animation.CssPendingMotion>(PendingMotion(pipeline, targets)));
                // Stays subscribed until StopWatchingExit unsubscribes.
                root!.LayoutCompleted += ObserveExit;
            }
        }

        // During UnmountSuspended, IsPresent is still true, so Children stay rendered while the
        // exit plays.
        if (!ForceMount && !_presence.IsPresent)
        {
            return new Fragment { Children = new NodeList { Fallback! } };
        }
        return new Fragment(Children ?? new NodeList());
    }

    private static void AddTargets(
        System.Collections.Generic.IReadOnlyList<Element> roots,
        System.Collections.Generic.List<Element> targets)
    {
        foreach (Element element in roots)
        {
            if (element.IsTextNode)
            {
                continue;
            }
            // For popper content wrapped in an element marked data-aw-popper-content-wrapper, the
            // wrapper's first element child is watched instead of the wrapper.
            Element target = element.Owner is PopperContent
                && element.GetAttribute("data-aw-popper-content-wrapper") is not null
                && element.ElementChildren.Count > 0
                ? element.ElementChildren[0]
                : element;
            targets.Add(target);
        }
    }

    /// <summary>
    /// Lazy iterator. Each caller enumerates it at once, so it reflects the animation state at that
    /// moment.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Css.Animation.CssPendingMotion> PendingMotion(
        RenderPipeline pipeline, System.Collections.Generic.List<Element> targets)
    {
        foreach (Element target in targets)
        {
            if (!target.IsRendered)
            {
                continue;
            }
            Css.Animation.CssAnimationState? state = pipeline.GetAnimationState(target);
            if (state is not null)
            {
                foreach (Css.Animation.CssPendingMotion motion in state.PendingFiniteMotion)
                {
                    yield return motion;
                }
            }
        }
    }

    private void ObserveExit(UIRoot root)
    {
        ExitWatch? exit = _exit;
        if (exit is null)
        {
            return;
        }
        // A missing pipeline or clock, or a clock other than the one the watch started with,
        // abandons observation and finishes the exit.
        if (root.Pipeline is not RenderPipeline pipeline || root.Clock is not { } clock
            || !ReferenceEquals(clock, exit.Clock))
        {
            CompleteExit();
            return;
        }
        // Deadline reached: Presence is already Unmounted, so only teardown and a rebuild remain.
        if (_presence!.Tick(clock.Now))
        {
            StopWatchingExit();
            Invalidate();
            return;
        }
        foreach (Element target in exit.Targets)
        {
            // Targets that moved to another root are skipped. If any remaining target or one of
            // its ancestors still needs layout, pending motion is not final, so the gate rebuilds
            // and checks again on a later LayoutCompleted.
            if (!ReferenceEquals(target.Root, root))
            {
                continue;
            }
            Element? node = target;
            while (node is not null)
            {
                if ((node.DirtyFlags & ElementDirtyFlags.Layout) != 0)
                {
                    Invalidate();
                    return;
                }
                node = node.Parent;
            }
        }
        // First settled pass of a watch: motion present now but absent from the baseline is taken
        // as the exit motion.
        if (_presence.State == PresenceState.Mounted)
        {
            var present = new System.Collections.Generic.HashSet<Css.Animation.CssPendingMotion>();
            TimeSpan now = clock.Now;
            double longest = 0;
            foreach (Css.Animation.CssPendingMotion motion in PendingMotion(pipeline, exit.Targets))
            {
                if (!exit.Motion.Contains(motion))
                {
                    present.Add(motion);
                    // Seconds until the latest end time, e.g. now 10 s with end times 10.3 s and
                    // 10.5 s gives 0.5 s.
                    longest = Math.Max(longest, motion.EndTime - now.TotalSeconds);
                }
            }
            if (present.Count > 0)
            {
                exit.Motion = present;
                // Keeps FromSeconds in range for huge end times.
                TimeSpan remaining = longest >= TimeSpan.MaxValue.TotalSeconds
                    ? TimeSpan.MaxValue
                    : TimeSpan.FromSeconds(longest);
                // Suspends with a deadline of now plus longest plus the grace. exit.Motion now
                // holds only the exit motion.
                _presence.SuspendExit(remaining, now);
                ScheduleDeadline(exit, present);
                return;
            }
        }
        else
        {
            // Already suspended: keep waiting while any tracked exit motion is still pending. Once
            // none remains, the code falls through and completes the exit.
            foreach (Css.Animation.CssPendingMotion motion in PendingMotion(pipeline, exit.Targets))
            {
                if (exit.Motion.Contains(motion))
                {
                    return;
                }
            }
        }
        // Reached when mounted with no new motion, or when suspended and all tracked motion has
        // ended.
        CompleteExit();
    }

    private void ScheduleDeadline(ExitWatch exit, System.Collections.Generic.HashSet<Css.Animation.CssPendingMotion> exits)
    {
        // If the deadline has already passed, the method invalidates instead of scheduling a
        // timer.
        TimeSpan delay = _presence!.Deadline - exit.Clock.Now;
        if (delay <= TimeSpan.Zero)
        {
            Invalidate();
            return;
        }
        // The callback acts only while this watch and motion set are still current. It schedules
        // again for any remainder, and once the remainder is not positive it invalidates the gate.
        exit.Deadline = exit.Clock.Schedule(delay, () =>
        {
            if (ReferenceEquals(_exit, exit) && exit.Motion == exits)
            {
                ScheduleDeadline(exit, exits);
            }
        });
    }

    private void CompleteExit()
    {
        StopWatchingExit();
        _presence!.FinishExit();
        Invalidate();
    }

    private void StopWatchingExit()
    {
        // _exit is cleared before the timer is disposed, so a timer callback already under way
        // fails its ReferenceEquals check and does nothing.
        ExitWatch? exit = _exit;
        if (exit is null)
        {
            return;
        }
        _exit = null;
        exit.Root.LayoutCompleted -= ObserveExit;
        exit.Deadline?.Dispose();
    }

    protected override void OnUnmount()
    {
        StopWatchingExit();
        // A later remount builds a fresh Presence from the Present value at that time.
        _presence = null;
    }

    protected override bool PropsEqual(Component other) =>
        other is PresenceGate o
        && EqualityComparer<bool>.Default.Equals(Present, o.Present)
        && EqualityComparer<bool>.Default.Equals(ForceMount, o.ForceMount)
        && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
        && EqualityComparer<Node?>.Default.Equals(Fallback, o.Fallback);

    /// <summary>
    /// Only props are copied. _presence and any active watch are kept, so the change takes effect
    /// through the next Build.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        var o = (PresenceGate)other;
        Present = o.Present;
        ForceMount = o.ForceMount;
        Children = o.Children;
        Fallback = o.Fallback;
    }
}
