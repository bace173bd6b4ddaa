/*
 * Builds the style an element uses this frame by laying keyframe animations and transitions over
 * its cascaded style. All running state lives in a caller-owned CssAnimationState that is passed
 * by reference. Each frame the caller runs ResolveBase and then Animate on the same element, or
 * calls Resolve to do both. Tick only advances time on the saved base and does not re-resolve the
 * base style. Animate matches running animations to animation-name, samples them into scratch
 * dictionaries, compares the previous and animated styles to start or retarget transitions, and
 * samples again with transitions on top. The scratch containers and the transform cache belong to
 * the animator, so one instance serves one computation at a time, and ClearFrameCaches empties the
 * per-frame transform cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Css.Cascade;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// 在元素的基础样式之上运行 <c>@keyframes</c> 动画与 CSS 过渡，求出本帧实际使用的最终样式。
///
/// <list type="number">
/// <item>
/// <see cref="ResolveBase"/> 求该元素的<b>基础样式 B</b>，同时记录级联中位于动画层与过渡层之上的属性。
/// </item>
/// <item>
/// <see cref="Animate"/> 把本帧的动画插值作用到 B 上，得到 A。动画改变的 <c>font-size</c>、
/// <c>line-height</c> 与自定义属性交给 <see cref="StyleEngine.ResolveForAnimation"/> 重新解析。
/// </item>
/// <item>
/// 比较上一帧样式与 A，启动、更新或取消过渡，再把过渡叠加上去，得到最终样式 F。
/// 传入事件表时同时产出动画与过渡事件。
/// </item>
/// </list>
///
/// 只有一个替换合成的动画且没有过渡时走单动画快速路径；只含 opacity 与 transform 的关键帧
/// 直接写回合成值，transform 的插值结果按帧缓存。
///
/// 这个类只做插值，不依赖任何 UI 框架。
/// </summary>
public sealed class CssAnimator
{
    private readonly StyleEngine _engine;

    /// <summary>
    /// Upper bound on cached transition plans. When it is reached, PlanFor drops the whole cache
    /// before inserting, so at most 256 plans are held at once.
    /// </summary>
    private const int MaxCachedPlans = 256;

    // Animate 必须紧接在对同一元素的 ResolveBase 之后调用。
    private bool _baseValid;

    // transform 插值结果的帧内缓存，由 ClearFrameCaches 清空。
    private TransformSampleEntry[] _transformCache;
    /// <summary>
    /// Set whenever InterpolateTransformCached touches the cache, so ClearFrameCaches can skip
    /// clearing the array on frames that never sampled a transform.
    /// </summary>
    private bool _transformCacheUsed;

    // ResolveBase 时记录的、级联中位于动画层与过渡层之上的属性。
    private readonly CascadeLevelSink _levels = new CascadeLevelSink();
    // 中间容器在帧循环里复用，避免每帧分配。
    private readonly List<KeyValuePair<CssPropertyId, AnimatedValue>> _values = new();
    /// <summary>
    /// Maps a property id to its latest animated value on the general path. Each animation reads
    /// its underlying value from here before writing, so later animations stack on earlier ones,
    /// and transitions overwrite last.
    /// </summary>
    private readonly Dictionary<CssPropertyId, AnimatedValue> _current = new();
    /// <summary>
    /// Same role as _current for custom properties, keyed by name with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, CustomPropertyValue> _currentCustom = new(StringComparer.Ordinal);

    // transition 计划只随 <c>transition-property</c> 列表变化，按列表引用缓存；
    // 条目过多时整体清除（计划本身是纯数据，清除不影响正确性）。
    private readonly Dictionary<CssList<string>, TransitionPlan> _plans = new();
    // transition 的候选属性集与自定义属性关键帧的中间表。
    private readonly List<CssPropertyId> _candidates = new();
    /// <summary>
    /// Mirrors _candidates so each property id enters the candidate list once, while the list keeps
    /// insertion order.
    /// </summary>
    private readonly HashSet<CssPropertyId> _candidateSet = new();
    /// <summary>
    /// Scratch list for SampleCustom: the offset, group index and easing of each keyframe group
    /// that declares the custom property, plus implicit end points with group -1.
    /// </summary>
    private readonly List<(double Offset, int Group, CssEasingFunction Easing)> _customFrames = new();

    /// <summary>
    /// The engine is required, because every resolution, keyframe lookup and value application goes
    /// through it.
    /// </summary>
    public CssAnimator(StyleEngine engine) => _engine = engine ?? throw new ArgumentNullException(nameof(engine));

    public StyleEngine Engine => _engine;

    /// <summary>
    /// 减弱动效开关。为 true 时动画直接取结束时的值，过渡不再启动。
    /// </summary>
    public bool Instant { get; set; }

    /// <summary>
    /// 快速否决：样式没有实际的 <c>animation-name</c>，也没有总时长为正的过渡时返回 false。
    /// </summary>
    public static bool HasAnimationDeclarations(ComputedStyle style)
    {
        if (style == null) throw new ArgumentNullException(nameof(style));
        // 动画分组仍是初始值时既没有动画也没有过渡。
        if (ReferenceEquals(style.AnimationGroup, ComputedStyle.Initial.AnimationGroup)) return false;
        // An entry with an empty name does not count. Any non-empty name returns true even if no
        // keyframes match it, because keyframe lookup happens later in UpdateAnimations.
        var names = style.AnimationName;
        for (int i = 0; i < names.Count; i++)
            if (names[i].Length > 0) return true;
        return HasPositiveTransitionTime(style);
    }

    private static bool HasPositiveTransitionTime(ComputedStyle style)
    {
        // Repeats the early rejection of HasAnimationDeclarations, so Animate can call this method
        // on its own.
        if (ReferenceEquals(style.AnimationGroup, ComputedStyle.Initial.AnimationGroup)) return false;
        var props = style.TransitionProperty;
        if (props.Count == 0) return false;
        var durations = style.TransitionDuration;
        var delays = style.TransitionDelay;
        // GetRepeated cycles a shorter list over the property list: with durations [300] and three
        // properties, every property gets 300. Negative durations count as zero but delays keep
        // their sign. So duration 0 with delay 200 returns true, while duration 300 with delay
        // -500 sums to -200 and is skipped.
        for (int i = 0; i < props.Count; i++)
        {
            double duration = durations.Count == 0 ? 0 : durations.GetRepeated(i);
            double delay = delays.Count == 0 ? 0 : delays.GetRepeated(i);
            if (Math.Max(duration, 0) + delay > 0) return true;
        }
        return false;
    }

    /// <summary>
    /// 求元素的动画与过渡之后的最终样式。<paramref name="events"/> 非 null 时同步产出事件表
    /// （AnimationStart / Iteration / End / Cancel、Transition Run / Start / End / Cancel）。
    /// 没有状态且样式不声明动画或过渡时直接返回基础样式。
    /// </summary>
    public ComputedStyle Resolve(StyleElement element, ComputedStyle parentStyle,
        PseudoElementKind pseudoElement, ComputedStyle previousStyle, bool parentRendered,
        ref CssAnimationState state, double now, List<CssAnimationEvent> events)
    {
            // The base must be resolved first because the shortcut below inspects it. With no
            // saved state and no declarations, the base style is already the final style.
            var baseStyle = ResolveBase(element, parentStyle, pseudoElement);

        if (state == null && !HasAnimationDeclarations(baseStyle)) return baseStyle;

        // Animate consumes the pairing flag that ResolveBase set just above.
        return Animate(element, baseStyle, parentStyle, pseudoElement, previousStyle, parentRendered,
            ref state, now, events);
    }

    /// <summary>
    /// 求动画基线 B，并记录位于动画层与过渡层之上的属性。之后必须对同一元素调用 <see cref="Animate"/>。
    /// </summary>
    public ComputedStyle ResolveBase(StyleElement element, ComputedStyle parentStyle,
        PseudoElementKind pseudoElement = PseudoElementKind.None)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        // The flag is cleared before the engine call, so a resolution that throws leaves Animate
        // refusing to run rather than pairing with a stale base. The same call refills _levels.
        _baseValid = false;
        var baseStyle = _engine.ResolveForAnimation(element, parentStyle, pseudoElement, false, _levels);
        _baseValid = true;
        return baseStyle;
    }

    /// <summary>
    /// 在 <see cref="ResolveBase"/> 求得的基础样式上更新动画与过渡并返回最终样式。
    /// 元素不再渲染时取消全部动画与过渡，并把 <paramref name="state"/> 置为 null。
    /// </summary>
        public ComputedStyle Animate(StyleElement element, ComputedStyle baseStyle, ComputedStyle parentStyle,
        PseudoElementKind pseudoElement, ComputedStyle previousStyle, bool parentRendered,
        ref CssAnimationState state, double now, List<CssAnimationEvent> events)
    {
        if (element == null) throw new ArgumentNullException(nameof(element));
        if (baseStyle == null) throw new ArgumentNullException(nameof(baseStyle));
        // ResolveBase sets the flag and Animate consumes it here, so a second Animate without a
        // new ResolveBase throws.
        if (!_baseValid)
            throw new InvalidOperationException("Animate 必须紧接在对同一元素的 ResolveBase 之后调用。");
        _baseValid = false;

        // With no saved state and nothing declared, no animation or transition has run, so the
        // base style is returned without allocating state.
        bool declarationsActive = HasAnimationDeclarations(baseStyle);
        if (state == null && !declarationsActive)
            return baseStyle;

        // The element renders only if its parent rendered and its own base display is not none.
        bool rendered = parentRendered && baseStyle.Display != CssDisplay.None;
        // State is created lazily and only written back through the ref at exit. Each cancel path
        // writes null, so the caller's reference is cleared.
        var st = state ?? new CssAnimationState();
        // A missing or display:none previous style means the element is appearing, which makes
        // @starting-style the transition origin.
        bool firstStyle = previousStyle == null || previousStyle.Display == CssDisplay.None;
        // Transitions are processed when some are running, or when Instant is off and some listed
        // transition has a positive duration plus delay.
        bool transitionsActive = st.Transitions.Count > 0 || (!Instant && HasPositiveTransitionTime(baseStyle));

        // 过渡比较的起点：首次出现时取 @starting-style，否则取上一帧的基础样式（含动画）。
        ComputedStyle before;
        if (firstStyle)
        {
            // The starting style is resolved only when transitions could start from it. Otherwise
            // before stays null and no new transition starts this frame.
            before = transitionsActive && _engine.HasStartingStyle(element, pseudoElement)
                ? _engine.ResolveStartingStyle(element, parentStyle, pseudoElement)
                : null;
        }
        else
        {
            // With a saved base and running animations, the previous animated style is rebuilt at
            // the current time from the old base and the old animation list, before
            // UpdateAnimations changes it, with no events and no transitions. With no animations
            // the saved base is used, and without a saved base the caller's previous style is
            // used.
            var guard = st.Base;
            before = guard != null
                ? transitionsActive && st.Animations.Count > 0
                    ? ComputeAnimated(st, guard, now, null, null, false, false)
                    : guard
                : previousStyle;
        }

        // Element, pseudo and parent are stored so later ComputeAnimated and Tick calls can
        // re-resolve font-size, line-height and custom properties and compute keyframe styles
        // without the caller.
        st.Element = element;
        st.Pseudo = pseudoElement;
        st.Parent = parentStyle;
        st.AboveAnimation.Clear();
        // The level sets are copied because the next ResolveBase refills _levels, possibly for
        // another element, while Tick and later samples still need this element's sets.
        foreach (var id in _levels.AboveAnimation)
            st.AboveAnimation.Add(id);
        st.AboveTransition.Clear();
        foreach (var id in _levels.AboveTransition)
            st.AboveTransition.Add(id);

        // Cancels when the parent is not rendered. It also cancels when this element is
        // display:none, has no running transitions, and does not list display with allow-discrete.
        // Otherwise a hidden element keeps being processed.
        if (!parentRendered || (!rendered && st.Transitions.Count == 0 && !AllowsDiscreteDisplay(baseStyle)))
        {
            Cancel(st, now, events);
            state = null;
            return baseStyle;
        }

        // The base is saved before sampling, so Tick and the next frame's origin computation both
        // use it.
        st.Base = baseStyle;
        UpdateAnimations(st, baseStyle, now, events);
        // Animated properties are recorded only when transitions are active, which lets
        // UpdateTransitions skip properties that animations drive.
        var animated = ComputeAnimated(st, baseStyle, now, events, null, false, transitionsActive);
        if (transitionsActive)
            UpdateTransitions(st, before, animated, baseStyle, now, events);

        // When transitions exist, a second pass samples the animations again and lays transitions
        // on top. Animation events are passed as null here because the first pass already emitted
        // them.
        var final = st.Transitions.Count == 0
            ? animated
            : ComputeAnimated(st, baseStyle, now, null, events, true, false);
        // If the final style is display none, including a display set by an animation or
        // transition, everything is cancelled and the plain base is returned.
        if (final.Display == CssDisplay.None)
        {
            Cancel(st, now, events);
            state = null;
            return baseStyle;
        }

        st.Final = final;
        // A state that reports itself empty is dropped, so the caller stops tracking it.
        state = st.IsEmpty ? null : st;
        return final;
    }

    private bool AllowsDiscreteDisplay(ComputedStyle style)
    {
        // Looks up display in the cached transition plan and reads transition-behavior at the
        // matching list position, repeating the list as needed.
        var props = style.TransitionProperty;
        if (props.Count == 0) return false;
        var plan = PlanFor(props);
        int index = plan.Index[(ushort)CssPropertyId.Display];
        return index >= 0 &&
               Repeat(style.TransitionBehavior, index, CssTransitionBehavior.Normal) == CssTransitionBehavior.AllowDiscrete;
    }

    /// <summary>
    /// 不重新求基础样式，按 <paramref name="now"/> 在上次保存的基础样式上重算动画与过渡，
    /// 返回最终样式。<paramref name="state"/> 必须已经过 Resolve。
    /// </summary>
    public ComputedStyle Tick(CssAnimationState state, double now, List<CssAnimationEvent> events)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var leading = state.Base;
        if (leading == null)
            throw new InvalidOperationException("状态还没有经过 Resolve。");
        // Samples against the saved base, parent and level sets. It neither matches animation-name
        // again nor starts transitions, so only time advances. The same list receives both
        // animation and transition events.
        var final = ComputeAnimated(state, leading, now, events, events, true, false);
        state.Final = final;
        return final;
    }

    /// <summary>
    /// 停止全部动画与过渡；处于延迟期或活动期的条目产生取消事件。
    /// </summary>
    public void Cancel(CssAnimationState state, double now, List<CssAnimationEvent> events)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        // Animations emit their cancel events before transitions. Both lists are emptied, but the
        // state object itself stays with the caller.
        foreach (var a in state.Animations)
            CancelAnimation(state, a, now, events);
        state.Animations.Clear();
        foreach (var t in state.Transitions)
            CancelTransition(state, t, now, events);
        state.Transitions.Clear();
    }

    /// <summary>
    /// 元素下一次需要重新求值的时间点：有动画处于活动期时返回 <paramref name="now"/>，
    /// 延迟期内返回其开始时间，没有需要更新的内容时返回 +∞。
    /// </summary>
    public double NextUpdateTime(CssAnimationState state, double now)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        double next = double.PositiveInfinity;
        if (Instant) return next;
        // A transition contributes its delayed start time while waiting and now once it has
        // started.
        foreach (var t in state.Transitions)
        {
            double start = t.StartTime + t.Delay;
            next = Math.Min(next, now < start ? start : now);
        }
        foreach (var a in state.Animations)
        {
            if (a.Keyframes == null) continue;
            // 暂停中的动画值不变，不需要更新。
            if (double.IsNaN(a.HoldTime))
            {
                var t = Timing(a);
                double local = now - a.StartTime;
                var phase = PhaseAt(t, local);
                // Any active animation forces an update now, so the loop stops early. An animation
                // waiting out a delay adds its activation time: started at 10 with delay 0.5 gives
                // 10.5. Finished animations add nothing, which leaves +∞ when nothing else is
                // pending.
                if (phase == AnimationPhase.Active) return now;
                if (phase == AnimationPhase.Before) next = Math.Min(next, a.StartTime + t.BeforeActive);
            }
        }
        return next;
    }

    // ------------------------------------------------------------------
    // 动画
    // ------------------------------------------------------------------

    private void UpdateAnimations(CssAnimationState st, ComputedStyle style, double now, List<CssAnimationEvent> events)
    {
        var names = style.AnimationName;
        // The generation is recorded before the early exit. When it differs from the stored one,
        // each reused animation's cached frame styles are dropped below.
        int generation = _engine.CompileGeneration;
        bool generationChanged = st.KeyframesGeneration != generation;
        st.KeyframesGeneration = generation;
        if (names.Count == 0 && st.Animations.Count == 0) return;
        var old = st.Animations;
        // 同名的运行中动画按出现顺序复用；没有被复用的在最后取消。
        var matched = new bool[old.Count == 0 ? 0 : old.Count];
        var next = new List<RunningAnimation>(names.Count);

        for (int i = 0; i < names.Count; i++)
        {
            string name = names[i];
            // Empty names and names without @keyframes produce no animation. An old animation with
            // that name is then left unmatched and cancelled.
            if (name.Length == 0) continue;
            var keyframes = _engine.FindKeyframes(name);
            if (keyframes == null) continue;

            RunningAnimation running = null;
            for (int k = 0; k < old.Count; k++)
            {
                if (!matched[k] && string.Equals(old[k].Name, name, StringComparison.Ordinal))
                { matched[k] = true; running = old[k]; break; }
            }

            // Play state repeats like the other animation-* lists; an empty list means running.
            bool paused = style.AnimationPlayState.Count > 0 &&
                          style.AnimationPlayState.GetRepeated(i) == CssAnimationPlayState.Paused;
            if (running == null)
            {
                running = new RunningAnimation(name, now);
                // A new animation created in the paused state holds at local time 0.
                if (paused) running.HoldTime = 0;
            }
            else if (paused && double.IsNaN(running.HoldTime))
            {
                // Pausing freezes elapsed time. An animation started at 2 and paused at 5 holds at
                // 3; resuming at 8 moves the start to 5, so local time continues from 3.
                running.HoldTime = Math.Max(0, now - running.StartTime);
            }
            else if (!paused && !double.IsNaN(running.HoldTime))
            {
                // 从暂停处继续。
                running.StartTime = now - running.HoldTime;
                running.HoldTime = double.NaN;
            }

            // 关键帧变化或样式表重新编译后，作废关键帧样式缓存。
            if (!ReferenceEquals(running.Keyframes, keyframes) || generationChanged)
            {
                // Clearing CacheBase and FrameStyles makes EnsureFrameStyles recompute the
                // per-group styles on next use.
                running.Keyframes = keyframes;
                running.CacheBase = null;
                running.FrameStyles = null;
            }
            var durs = style.AnimationDuration;
            float dur = Repeat(durs, i, 0f);
            // Style times are divided by 1000, so the timing math below runs in the same unit as
            // now. The delay may stay negative.
            running.Duration = dur < 0 ? 0 : dur / 1000.0;       // 负时长按 0 处理
            running.Delay = Repeat(style.AnimationDelay, i, 0f) / 1000.0;
            // Negative iteration counts become 0, and an empty list defaults to 1.
            running.Iterations = Math.Max(0f, Repeat(style.AnimationIterationCount, i, 1f));
            running.Direction = Repeat(style.AnimationDirection, i, CssAnimationDirection.Normal);
            running.Fill = Repeat(style.AnimationFillMode, i, CssAnimationFillMode.None);
            running.Easing = Repeat(style.AnimationTimingFunction, i, CssEasingFunction.Ease);
            // The composition value is cast directly to the composite operation enum that keyframe
            // sampling uses.
            running.Composite = (CssCompositeOperation)Repeat(style.AnimationComposition, i, CssAnimationComposition.Replace);
            next.Add(running);
        }

        // Unmatched old animations are cancelled first. The state's list is then refilled in place
        // rather than replaced.
        for (int k = 0; k < old.Count; k++)
            if (!matched[k]) CancelAnimation(st, old[k], now, events);
        old.Clear();
        old.AddRange(next);
    }

    /// <summary>
    /// Shared accessor for the repeating animation-* and transition-* lists: an empty list gives
    /// the fallback, otherwise index i wraps around the list.
    /// </summary>
    private static T Repeat<T>(CssList<T> list, int i, T fallback) =>
        list.Count == 0 ? fallback : list.GetRepeated(i);

    /// <summary>
    /// Derives the phase boundaries, clamped at 0. Delay 1, duration 2, iterations 3 give active 6,
    /// end 7, before-active 1 and active-after 7. Delay -1 with the same values gives end 5,
    /// before-active 0 and active-after 5. Zero duration or zero iterations give active 0; infinite
    /// iterations give infinite active and end.
    /// </summary>
    private static TimingInfo Timing(RunningAnimation a)
    {
        var t = new TimingInfo { Delay = a.Delay, Duration = a.Duration, Iterations = a.Iterations };
        t.ActiveDuration = a.Duration == 0 || a.Iterations == 0 ? 0 : a.Duration * a.Iterations;
        t.EndTime = Math.Max(a.Delay + t.ActiveDuration, 0);
        t.BeforeActive = Math.Max(Math.Min(a.Delay, t.EndTime), 0);
        t.ActiveAfter = Math.Max(Math.Min(a.Delay + t.ActiveDuration, t.EndTime), 0);
        return t;
    }

    /// <summary>
    /// Boundaries are half-open: local time equal to before-active is already active, and local
    /// time equal to active-after is after. With zero delay and zero active duration, local 0 is
    /// after.
    /// </summary>
    private static AnimationPhase PhaseAt(TimingInfo t, double local)
    {
        if (local < t.BeforeActive) return AnimationPhase.Before;
        if (local >= t.ActiveAfter) return AnimationPhase.After;
        return AnimationPhase.Active;
    }

    // Instant 时直接取结束时间；暂停时取保持时间。
    private double LocalTime(RunningAnimation a, TimingInfo t, double now)
    {
        // Instant jumps to the end time, which puts the sample in the after phase. With infinite
        // active duration there is no end, so local 0 is used instead.
        if (Instant)
            return double.IsInfinity(t.ActiveDuration)
                ? 0
                : t.EndTime;

        // When a hold time is set it replaces the clock, so a paused animation samples a fixed
        // point.
        return double.IsNaN(a.HoldTime) ? now - a.StartTime : a.HoldTime;
    }

    private static Sample SampleAt(RunningAnimation a, TimingInfo t, double local)
    {
        var s = new Sample { Phase = PhaseAt(t, local) };
        // Active time exists only when the phase's fill applies. The before phase needs backwards
        // or both; the after phase needs forwards or both and clamps to the active duration. Null
        // means the animation has no effect.
        double? active = s.Phase switch
        {
            AnimationPhase.Before => a.Fill is CssAnimationFillMode.Backwards or CssAnimationFillMode.Both
                ? Math.Max(local - t.Delay, 0)
                : null,
            AnimationPhase.Active => local - t.Delay,
            _ => a.Fill is CssAnimationFillMode.Forwards or CssAnimationFillMode.Both
                ? Math.Max(Math.Min(local - t.Delay, t.ActiveDuration), 0)
                : null,
        };

        double iteration, progress;
        if (active == null)
        {
            // Without an effect the iteration is still computed from elapsed time and capped at
            // the count, so iteration tracking for events stays current.
            iteration = t.Duration == 0 ? 0 : Math.Max(0, local - t.Delay) / t.Duration;
            if (!double.IsInfinity(t.Iterations)) iteration = Math.Min(iteration, t.Iterations);
        }
        else
        {
            // A zero-length iteration counts as iteration 0 before the start and as the full
            // iteration count otherwise.
            iteration = t.Duration == 0
                ? s.Phase == AnimationPhase.Before ? 0 : t.Iterations
                : active.Value / t.Duration;
        }

        progress = double.IsInfinity(iteration) ? 0 : iteration - Math.Floor(iteration);
        // An exact end lands on progress 1 of the last iteration rather than progress 0 of the
        // next. Iterations 2, duration 2, fill forwards, after phase: active 4, iteration 2,
        // progress 0 raised to 1, current iteration 1.
        if (progress == 0 && s.Phase != AnimationPhase.Before && active is double a2 &&
            a2 == t.ActiveDuration && t.Iterations != 0)
            progress = 1;
        double simpleIter = (s.Phase == AnimationPhase.After && double.IsInfinity(t.Iterations))
            ? double.PositiveInfinity
            : progress == 1 ? Math.Floor(iteration) - 1 : Math.Floor(iteration);

        // Alternate plays even iterations forwards and odd ones backwards; alternate-reverse does
        // the opposite. An infinite current iteration counts as forwards for alternate and
        // backwards for alternate-reverse. For example, iteration 1 is odd, so alternate turns
        // progress 0.5 into 1 - 0.5.
        bool forwards = a.Direction switch
        {
            CssAnimationDirection.Reverse => false,
            CssAnimationDirection.Alternate => double.IsInfinity(simpleIter) || Math.IEEERemainder(simpleIter, 2) == 0,
            CssAnimationDirection.AlternateReverse => !double.IsInfinity(simpleIter) && Math.IEEERemainder(simpleIter, 2) != 0,
            _ => true,
        };

        s.HasEffect = active != null;
        s.Progress = forwards ? progress : 1 - progress;
        // The before flag is set in the before phase when playing forwards, or in the after phase
        // when playing backwards, and is passed on to easing evaluation.
        s.BeforeFlag = s.Phase == AnimationPhase.Before && forwards || s.Phase == AnimationPhase.After && !forwards;
        s.Iteration = simpleIter;
        return s;
    }

    private void AnimationEvents(CssAnimationState st, RunningAnimation a, TimingInfo t, Sample s,
        List<CssAnimationEvent> events)
    {
        // Phase and iteration are updated even when events is null. The next call with a list then
        // compares against the latest sample and does not replay earlier changes.
        var last = a.LastPhase;
        var cur = s.Phase;
        a.LastPhase = cur;
        double lastIter = a.LastIteration;
        a.LastIteration = s.Iteration;
        if (events == null) return;

        // Elapsed times for start and end events are clamped to the active interval. Delay -1 with
        // active 6 reports the start at 1; after0 is the end time minus the delay, clamped the
        // same way.
        double before0 = Math.Max(Math.Min(-t.Delay, t.ActiveDuration), 0);
        double after0 = Math.Max(Math.Min(t.EndTime - t.Delay, t.ActiveDuration), 0);

        // Events depend on the phase pair. Idle or before to active gives start; straight to after
        // gives start then end. Active to after gives end, active to before gives end at the
        // before boundary, and a changed finite iteration within active gives iteration with
        // elapsed iteration × duration. Leaving the after phase emits nothing.
        switch (last)
        {
            case AnimationPhase.Idle:
            case AnimationPhase.Before:
                if (cur == AnimationPhase.Active)
                    Emit(CssAnimationEventType.AnimationStart, before0);
                else if (cur == AnimationPhase.After)
                {
                    Emit(CssAnimationEventType.AnimationStart, before0);
                    Emit(CssAnimationEventType.AnimationEnd, after0);
                }
                break;

            case AnimationPhase.Active:
                if (cur == AnimationPhase.After)
                    Emit(CssAnimationEventType.AnimationEnd, after0);
                else if (cur == AnimationPhase.Active && s.Iteration != lastIter && !double.IsInfinity(s.Iteration))
                    Emit(CssAnimationEventType.AnimationIteration, s.Iteration * t.Duration);
                else if (cur == AnimationPhase.Before)
                    Emit(CssAnimationEventType.AnimationEnd, before0);
                break;
        }

        void Emit(CssAnimationEventType type, double elapsed) =>
            events.Add(new CssAnimationEvent(type, a.Name, elapsed, st.Pseudo));
    }

    private void CancelAnimation(CssAnimationState st, RunningAnimation a, double now, List<CssAnimationEvent> events)
    {
        var last = a.LastPhase;
        // Only an animation last seen in the before or active phase reports a cancel. Its elapsed
        // time is clamped to [0, active duration], with double.MaxValue as the bound when the
        // active duration is infinite.
        if (last == AnimationPhase.Before || last == AnimationPhase.Active)
        {
            if (events != null)
            {
                var t = Timing(a);
                double local = LocalTime(a, t, now);
                double elapsed = Math.Max(0, Math.Min(local - t.Delay,
                    double.IsInfinity(t.ActiveDuration) ? double.MaxValue : t.ActiveDuration));
                events.Add(new CssAnimationEvent(CssAnimationEventType.AnimationCancel, a.Name, elapsed, st.Pseudo));
            }
        }
        // The phase resets to idle, so a reused animation entry reports start again.
        a.LastPhase = AnimationPhase.Idle;
    }

    public void ClearFrameCaches()
    {
        // The 512-slot array is cleared only if a transform was sampled since the last clear. The
        // engine's frame caches are cleared on every call.
        if (_transformCacheUsed && _transformCache != null)
        {
            Array.Clear(_transformCache, 0, _transformCache.Length);
            _transformCacheUsed = false;
        }
        _engine.ClearAnimationFrameCaches();
    }

    // 两路组相联缓存：按 (from, to, eased) 散列到一组两个槽位，未命中时把第一槽移到第二槽，
    // 新结果写入第一槽。
    private CssTransformList InterpolateTransformCached(CssTransformList from, CssTransformList to, double eased)
    {
        // Keys use the reference identity of both transform lists plus the exact eased value, so
        // equal but separate lists do not share entries.
        var slots = _transformCache ??= new TransformSampleEntry[512];
        _transformCacheUsed = true;
        int hash = RuntimeHelpers.GetHashCode(from) * unchecked((int)0x9E3779B1)
                   ^ RuntimeHelpers.GetHashCode(to) * unchecked((int)0x85EBCA77)
                   ^ BitConverter.DoubleToInt64Bits(eased).GetHashCode() * unchecked((int)0xC2B2AE3D);
        // Bits 23 to 30 of the mixed hash choose one of 256 sets. Each set is two adjacent slots,
        // so index reaches at most 510 and index + 1 at most 511, inside the 512-slot array.
        int set = hash >>> 23 & 0xFF;
        int index = set << 1;
        ref var probe0 = ref slots[index];
        // A null result marks an empty slot, so cleared entries never match.
        if (ReferenceEquals(probe0.From, from) && ReferenceEquals(probe0.To, to) && probe0.Progress.Equals(eased)
            && probe0.Result != null)
            return probe0.Result;

        ref var probe1 = ref slots[index + 1];
        if (ReferenceEquals(probe1.From, from) && ReferenceEquals(probe1.To, to) && probe1.Progress.Equals(eased)
            && probe1.Result != null)
            return probe1.Result;

        var m = TransformInterpolation.Interpolate(from, to, eased);
        // On a miss, the old first slot is copied over the second and the new result goes into the
        // first, which evicts the older of the two.
        probe1 = probe0;
        probe0.From = from;
        probe0.To = to;
        probe0.Progress = eased;
        probe0.Result = m;
        return m;
    }

    // ------------------------------------------------------------------
    // 组合播放中的动画与过渡的最终样式：把各自算好的 AnimatedValue 写到基础样式的副本上。
    // font-size、line-height 与自定义属性先交给 StyleEngine 重新解析，其余属性再一次性写回。
    // ------------------------------------------------------------------
    private ComputedStyle ComputeAnimated(CssAnimationState st, ComputedStyle baseStyle, double now,
        List<CssAnimationEvent> animationEvents, List<CssAnimationEvent> transitionEvents,
        bool includeTransitions, bool recordAnimatedProperties)
    {
        // AnimatedProperties is rebuilt only when this pass is asked to record; otherwise the
        // previous record stays.
        if (recordAnimatedProperties)
            st.AnimatedProperties.Clear();

        // 单个替换合成的动画且没有过渡时走快速路径，不使用中间字典。
        if (st.Animations.Count == 1 && (!includeTransitions || st.Transitions.Count == 0))
        {
            var animation = st.Animations[0];
            if (animation.Composite == CssCompositeOperation.Replace)
            {
                var keyframes = animation.Keyframes;
                if (keyframes != null)
                {
                    // Fast paths apply only to a single replace animation with keyframes.
                    // IsFastComposited is checked before IsSimpleReplace, and anything else falls
                    // through to the dictionary path.
                    if (keyframes.IsFastComposited)
                        return ComputeFastComposited(st, animation, keyframes, baseStyle,
                            now, animationEvents, recordAnimatedProperties);
                    if (keyframes.IsSimpleReplace)
                        return ComputeSingleReplace(st, animation, keyframes, baseStyle,
                            now, animationEvents, recordAnimatedProperties);
                }
            }
        }

        // General path: the scratch dictionaries are reset, then each animation in list order lays
        // its values over those written by earlier animations.
        _current.Clear();
        _currentCustom.Clear();
        for (int i = 0; i < st.Animations.Count; i++)
            ApplyAnimation(st, st.Animations[i], baseStyle, now, animationEvents,
                recordAnimatedProperties);

        // Transitions run after all animations, so a transitioned property overwrites an animated
        // one in _current.
        if (includeTransitions && st.Transitions.Count > 0)
            ApplyTransitions(st, baseStyle, now, transitionEvents);

        // If nothing was sampled, because every animation is outside its effect or every property
        // sits above the animation layer, the base instance is returned unchanged.
        if (_current.Count == 0 && _currentCustom.Count == 0)
            return baseStyle;

        EarlyAnimatedValues early = null;
        _values.Clear();
        // font-size and line-height are split out because the engine resolves them before the
        // other values are written.
        foreach (var kv in _current)
        {
            if (kv.Key == CssPropertyId.FontSize)
                (early ??= new EarlyAnimatedValues()).FontSize = kv.Value.AsFloat();
            else if (kv.Key == CssPropertyId.LineHeight)
                (early ??= new EarlyAnimatedValues()).LineHeight = kv.Value.AsLineHeight();
            else _values.Add(kv);
        }

        // The custom map is copied because _currentCustom is reused on the next call.
        if (_currentCustom.Count > 0)
            (early ?? (early = new EarlyAnimatedValues())).Custom =
                new Dictionary<string, CustomPropertyValue>(_currentCustom, StringComparer.Ordinal);

        var resolvedBase = baseStyle;
        // When early values exist, the engine re-resolves the base from the element and the
        // remaining values are then written onto it. Without an element the early values are not
        // applied.
        if (early != null && st.Element != null)
            resolvedBase = _engine.ResolveForAnimation(
                st.Element, st.Parent, st.Pseudo, false, null, early);
        return _engine.ApplyComputedValues(resolvedBase, _values);
    }

    private ComputedStyle ComputeSingleReplace(CssAnimationState st, RunningAnimation a,
        CssKeyframes kf, ComputedStyle baseStyle, double now, List<CssAnimationEvent> events,
        bool recordAnimatedProperties)
    {
        // Same timing and events as ApplyAnimation, but values are read directly from keyframe
        // styles or the base, with no underlying value to compose with.
        var t = Timing(a);
        double local = LocalTime(a, t, now);
        var sample = SampleAt(a, t, local);
        if (events != null)
            AnimationEvents(st, a, t, sample, events);
        if (!sample.HasEffect)
            return baseStyle;

        EnsureFrameStyles(st, a, kf, baseStyle);

        var tracks = kf.Tracks;
        var interpolateSize = baseStyle.InterpolateSize;
        int n = tracks.Length;

        // 级联中位于动画层之上的属性不受动画影响。
        bool above = st.AboveAnimation.Count > 0;
        EarlyAnimatedValues early = null;
        _values.Clear();
        for (int pi = 0; pi < n; pi++)
        {
            ref var track = ref tracks[pi];
            var id = track.Id;
            // Properties set above the animation layer are skipped and not recorded as animated,
            // so transitions can still start on them.
            if (above && st.AboveAnimation.Contains(id)) continue;
            if (recordAnimatedProperties) st.AnimatedProperties.Add(id);

            var sampled = SampleTrackReplace(a, track.Frames, id, baseStyle, interpolateSize, sample);
            if (!sampled.HasValue) continue;

            if (id == CssPropertyId.FontSize)
                (early ??= new EarlyAnimatedValues()).FontSize = sampled.AsFloat();
            else if (id == CssPropertyId.LineHeight)
                (early ??= new EarlyAnimatedValues()).LineHeight = sampled.AsLineHeight();
            else
                _values.Add(new KeyValuePair<CssPropertyId, AnimatedValue>(id, sampled));
        }

        // No early values and no regular values mean no visible change, so the base instance is
        // returned.
        if (early == null)
        {
            if (_values.Count == 0)
                return baseStyle;
        }

        var resolvedBase = baseStyle;
        if (early != null && st.Element != null)
            resolvedBase = _engine.ResolveForAnimation(
                st.Element, st.Parent, st.Pseudo, false, null, early);
        return _engine.ApplyComputedValues(resolvedBase, _values);
    }

    // 替换合成下，关键帧缺省的一端取基础样式的值。
    private static AnimatedValue SampleTrackReplace(RunningAnimation a, KeyframeIntervalEntry[] frames,
        CssPropertyId id, ComputedStyle baseStyle, CssInterpolateSize interpolateSize, Sample s)
    {
        // No frames yields the default value, which callers test with HasValue.
        if (frames.Length == 0) return default;
        double p = s.Progress;
        // Finds the segment that contains the progress, using the last segment for anything beyond
        // it. Offsets 0, 0.5, 1 with progress 0.7 select the 0.5 to 1 segment with local 0.4. A
        // zero-width segment gives local 1.
        int idx = 0;
        while (idx < frames.Length - 2 && p >= frames[idx + 1].Offset) idx++;
        ref var from = ref frames[idx];
        ref var to = ref frames[idx + 1];
        double span = to.Offset - from.Offset;
        double local = span <= 0 ? 1 : (p - from.Offset) / span;
        // The segment's own easing takes priority over the animation's, and the before flag is
        // passed through.
        double eased = (from.Easing ?? a.Easing).Evaluate(local, s.BeforeFlag);

        // An eased value of exactly 0 or 1 returns that end's value without interpolating. A group
        // of -1, or a group with no computed style, falls back to the base style.
        if (eased == 0)
            return AnimationDispatch.GetAnimatedValue(a.FrameStyles is { } fs && from.Group >= 0
                ? fs[from.Group] ?? baseStyle
                : baseStyle, id);
        if (eased == 1)
            return AnimationDispatch.GetAnimatedValue(a.FrameStyles is { } fs && to.Group >= 0
                ? fs[to.Group] ?? baseStyle
                : baseStyle, id);

        var fromStyle = a.FrameStyles is { } styles && from.Group >= 0
            ? styles[from.Group] ?? baseStyle
            : baseStyle;
        var toStyle = a.FrameStyles is { } styles2 && to.Group >= 0
            ? styles2[to.Group] ?? baseStyle
            : baseStyle;

        var fromValue = AnimationDispatch.GetAnimatedValue(fromStyle, id);
        var toValue = AnimationDispatch.GetAnimatedValue(toStyle, id);
        CssInterpolation.Interpolate(id, fromValue, toValue, eased, interpolateSize, out var result);
        return result;
    }

    private ComputedStyle ComputeFastComposited(CssAnimationState st, RunningAnimation a,
        CssKeyframes kf, ComputedStyle baseStyle, double now, List<CssAnimationEvent> events,
        bool recordAnimatedProperties)
    {
        // Opacity and transform are sampled separately and handed to the engine as composited
        // values instead of going through ApplyComputedValues.
        var t = Timing(a);
        double local = LocalTime(a, t, now);
        var sample = SampleAt(a, t, local);
        if (events != null)
            AnimationEvents(st, a, t, sample, events);
        if (!sample.HasEffect)
            return baseStyle;

        EnsureFrameStyles(st, a, kf, baseStyle);

        bool hasOpacity = false;
        bool hasTransform = false;
        float opacity = 1f;
        CssTransformList transform = null;
        var tracks = kf.Tracks;
        bool above = st.AboveAnimation.Count > 0;
        for (int i = 0; i < tracks.Length; i++)
        {
            ref var track = ref tracks[i];
            var id = track.Id;
            if (above && st.AboveAnimation.Contains(id)) continue;
            if (recordAnimatedProperties) st.AnimatedProperties.Add(id);
            if (id == CssPropertyId.Opacity)
            {
                if (TrySampleTrackInterval(a, track.Frames, sample, out var from,
                        out var to, out var eased))
                {
                    // A missing group or frame style falls back to the base opacity. When Alpha
                    // fails, the value switches discretely at eased 0.5.
                    var fromOpacity = from.Group >= 0 ? a.FrameStyles?[from.Group]?.EffectsGroup.Opacity
                        ?? baseStyle.EffectsGroup.Opacity : baseStyle.EffectsGroup.Opacity;
                    var toOpacity = to.Group >= 0 ? a.FrameStyles?[to.Group]?.EffectsGroup.Opacity
                        ?? baseStyle.EffectsGroup.Opacity : baseStyle.EffectsGroup.Opacity;
                    opacity = eased == 0 ? fromOpacity : eased == 1 ? toOpacity
                        : CssInterpolation.Alpha(fromOpacity, toOpacity, eased, false, out var alpha) ? alpha : eased < .5 ? fromOpacity : toOpacity;
                    hasOpacity = true;
                }
            }
            else if (id == CssPropertyId.Transform &&
                TrySampleTrackInterval(a, track.Frames, sample, out var transformFrom,
                    out var transformTo, out var transformEased))
            {
                var fromTransform = transformFrom.Group >= 0
                    ? a.FrameStyles?[transformFrom.Group]?.TransformGroup.Transform
                        ?? baseStyle.TransformGroup.Transform
                    : baseStyle.TransformGroup.Transform;
                var toTransform = transformTo.Group >= 0
                    ? a.FrameStyles?[transformTo.Group]?.TransformGroup.Transform
                        ?? baseStyle.TransformGroup.Transform
                    : baseStyle.TransformGroup.Transform;
                // Interpolated transforms go through the per-frame cache; exact ends reuse the
                // keyframe's own list.
                transform = transformEased == 0 ? fromTransform : transformEased == 1
                    ? toTransform : InterpolateTransformCached(fromTransform, toTransform, transformEased);
                hasTransform = true;
            }
        }

        // The two flags mark which of opacity and transform were sampled, so only those are passed
        // on as set.
        return _engine.ApplyCompositedValues(baseStyle, hasOpacity, opacity, hasTransform, transform);
    }

    private static bool TrySampleTrackInterval(RunningAnimation a, KeyframeIntervalEntry[] frames,
        Sample s, out KeyframeIntervalEntry start, out KeyframeIntervalEntry end, out double eased)
    {
        // Same segment search as SampleTrackReplace, but it returns both frame entries and the
        // eased progress so the caller can read typed values directly.
        if (frames.Length == 0)
        {
            start = end = default;
            eased = 0;
            return false;
        }

        double p = s.Progress;
        int index = 0;
        while (index < frames.Length - 2 && p >= frames[index + 1].Offset) index++;
        start = frames[index];
        end = frames[index + 1];
        double span = end.Offset - start.Offset;
        double local = span <= 0 ? 1 : (p - start.Offset) / span;
        eased = (start.Easing ?? a.Easing).Evaluate(local, s.BeforeFlag);
        return true;
    }

    private void ApplyAnimation(CssAnimationState st, RunningAnimation a, ComputedStyle baseStyle,
        double now, List<CssAnimationEvent> events, bool recordAnimatedProperties)
    {
        // Animations without keyframes contribute nothing and emit no events.
        var kf = a.Keyframes;
        if (kf == null) return;

        var t = Timing(a);
        double local = LocalTime(a, t, now);
        var s = SampleAt(a, t, local);
        if (events != null) AnimationEvents(st, a, t, s, events);
        if (!s.HasEffect) return;

        EnsureFrameStyles(st, a, kf, baseStyle);
        var groups = kf.Groups;

        var tracks = kf.Tracks;
        var interpolateSize = baseStyle.InterpolateSize;
        bool above = st.AboveAnimation.Count > 0;
        for (int i = 0; i < tracks.Length; i++)
        {
            ref var track = ref tracks[i];
            var id = track.Id;
            if (above && st.AboveAnimation.Contains(id)) continue;
            if (recordAnimatedProperties) st.AnimatedProperties.Add(id);
            // The underlying value is whatever an earlier animation wrote in this pass, otherwise
            // the base value. Add and accumulate compose onto it.
            var underlying = _current.TryGetValue(id, out var started)
                ? started
                : AnimationDispatch.GetAnimatedValue(baseStyle, id);
            var sampled = SampleProperty(a, track.Frames, id, underlying, interpolateSize, s);
            if (sampled.HasValue) _current[id] = sampled;
        }

        // Custom properties use the group list instead of tracks. A name missing from both the
        // scratch map and the base gives a null underlying value.
        foreach (string name in kf.CustomProperties)
        {
            _currentCustom.TryGetValue(name, out var underlying);
            if (underlying == null) baseStyle.CustomProperties.TryGetValue(name, out underlying);
            var sampled = SampleCustom(a, groups, name, underlying, s);
            if (sampled != null) _currentCustom[name] = sampled;
        }
    }

    // 懒创建各关键帧组在当前基础样式上的计算样式；基础样式不变时复用。
    private void EnsureFrameStyles(CssAnimationState st, RunningAnimation a, CssKeyframes kf,
        ComputedStyle baseStyle)
    {
        // Frame styles are keyed by the base style instance. A different base instance recomputes
        // them, while Tick on the saved base reuses them.
        if (ReferenceEquals(a.CacheBase, baseStyle) && a.FrameStyles != null)
            return;

        var groups = kf.Groups;
        var styles = new ComputedStyle[groups.Count];
        // Groups with no frozen declarations, or a missing element, leave a null entry, which
        // every sampler treats as the base style.
        for (int i = 0; i < groups.Count; i++)
            if (groups[i].Frozen.Length != 0 && st.Element != null)
                styles[i] = _engine.ComputeDeclarations(
                    st.Element, baseStyle, st.Parent, groups[i].Frozen);
        a.FrameStyles = styles;
        a.CacheBase = baseStyle;
    }

    private static AnimatedValue SampleProperty(RunningAnimation a, KeyframeIntervalEntry[] frames,
        CssPropertyId id, AnimatedValue underlying, CssInterpolateSize interpolateSize, Sample s)
    {
        if (frames.Length == 0) return default;

        double p = s.Progress;
        int idx = 0;
        while (idx < frames.Length - 2 && p >= frames[idx + 1].Offset) idx++;
        ref var from = ref frames[idx];
        ref var to = ref frames[idx + 1];
        double span = to.Offset - from.Offset;
        double local = span <= 0 ? 1 : (p - from.Offset) / span;

        // Both ends are composed before easing is applied; an exact 0 or 1 returns the composed
        // end directly.
        var fromValue = FrameValue(a, from, id, underlying, interpolateSize);
        var toValue = FrameValue(a, to, id, underlying, interpolateSize);
        double eased = (from.Easing ?? a.Easing).Evaluate(local, s.BeforeFlag);
        if (eased == 0) return fromValue;
        if (eased == 1) return toValue;

        CssInterpolation.Interpolate(id, fromValue, toValue, eased, interpolateSize, out var result);
        return result;
    }

    // 关键帧没有声明该属性时取底层值；否则按 add / accumulate 与底层值合成。
    private static AnimatedValue FrameValue(RunningAnimation a, in KeyframeIntervalEntry f, CssPropertyId id,
        AnimatedValue underlying, CssInterpolateSize interpolateSize)
    {
        // A frame without a computed style is an implicit end and yields the underlying value.
        // Composition uses the frame's operation before the animation's; when adding fails, the
        // frame value replaces the underlying one.
        if (f.Group < 0 || a.FrameStyles?[f.Group] is not { } frame)
            return underlying;
        var value = AnimationDispatch.GetAnimatedValue(frame, id);

        var composite = f.Composite ?? a.Composite;
        if (composite != CssCompositeOperation.Replace &&
            CssInterpolation.TryAddCore(id, underlying, value, composite == CssCompositeOperation.Accumulate,
                interpolateSize, out var composed))
            return composed;
        return value;
    }

    private CustomPropertyValue SampleCustom(RunningAnimation animation,
        IReadOnlyList<KeyframeGroup> groups, string name, CustomPropertyValue underlying, Sample s)
    {
        // 注册过语法的自定义属性按语法插值，否则离散切换。
        _engine.Registry.TryGet(name, out var syntax);

        // Only groups that declare the name become frames. Missing 0 and 1 end points are added
        // with group -1, which reads the underlying value. A single group at 0.5 gives frames 0
        // (underlying), 0.5 and 1 (underlying).
        var frames = _customFrames;
        frames.Clear();
        for (int i = 0; i < groups.Count; i++)
            if (groups[i].Declares(name))
                frames.Add((groups[i].Offset, i, groups[i].Easing));
        if (frames.Count == 0) return null;
        if (frames[0].Offset != 0) frames.Insert(0, (0, -1, null));
        if (frames[frames.Count - 1].Offset != 1) frames.Add((1, -1, null));

        double p = s.Progress;
        int idx = 0;
        while (idx < frames.Count - 2 && p >= frames[idx + 1].Offset) idx++;
        var (offset, groupA, easingA) = frames[idx];
        var (end, groupB, _) = frames[idx + 1];
        var fromValue = CustomFrameValue(animation, groupA, name, underlying);
        var toValue = CustomFrameValue(animation, groupB, name, underlying);

        double span = end - offset;
        double local = span <= 0 ? 1 : (p - offset) / span;
        double eased = (easingA ?? animation.Easing).Evaluate(local, s.BeforeFlag);
        // If either end is missing, the value flips at eased 0.5. Otherwise the interpolation
        // result is returned as given.
        if (fromValue == null || toValue == null)
            return eased < .5 ? fromValue : toValue;
        CustomPropertyInterpolation.TryInterpolate(syntax, fromValue, toValue, eased, out var result);
        return result;
    }

    /// <summary>
    /// A declared group whose computed style lacks the property yields null, which forces a
    /// discrete switch in SampleCustom. Group -1 yields the underlying value.
    /// </summary>
    private static CustomPropertyValue CustomFrameValue(RunningAnimation animation, int group,
        string name, CustomPropertyValue underlying) =>
        group >= 0 && animation.FrameStyles?[group] is { } frame
            ? frame.CustomProperties.TryGetValue(name, out var value) ? value : null
            : underlying;

    // ------------------------------------------------------------------
    // 过渡
    // ------------------------------------------------------------------

    private TransitionPlan PlanFor(CssList<string> names)
    {
        if (_plans.TryGetValue(names, out var plan))
            return plan;
        if (_plans.Count >= MaxCachedPlans)
            _plans.Clear();
        plan = new TransitionPlan(names);
        _plans[names] = plan;
        return plan;
    }

    private void UpdateTransitions(CssAnimationState st, ComputedStyle before, ComputedStyle after,
        ComputedStyle style, double now, List<CssAnimationEvent> events)
    {
        var propNames = style.TransitionProperty;
        var plan = propNames.Count == 0 ? null : PlanFor(propNames);

        // 取消不再列在 transition-property 中的过渡。
        for (int i = st.Transitions.Count - 1; i >= 0; i--)
        {
            // Walking backwards lets RemoveAt run inside the loop. Custom transitions match by
            // name in the plan's custom map, others by a non-negative plan index.
            var t = st.Transitions[i];
            bool listed = plan != null && (t.Custom == null
                ? plan.Index[(ushort)t.Id] >= 0
                : plan.Custom.ContainsKey(t.Custom));
            if (!listed)
            {
                CancelTransition(st, t, now, events);
                st.Transitions.RemoveAt(i);
            }
        }

        // With no transition-property list, the loop above is the only work done.
        if (plan == null) return;

        // 候选：`all` 时取所在属性分组发生变化的属性，否则取列出的属性；再加上正在过渡的属性。
        _candidates.Clear();
        _candidateSet.Clear();
        // Under all, only properties whose property group value differs between before and after
        // become candidates. With no before style there are none.
        if (plan.All && before != null)
        {
            // The loop bound equals the length of the plan's index array.
            for (int i = 0; i < 237; i++)
            {
                if (plan.Index[i] < 0) continue;
                var group = CssProperties.Get((CssPropertyId)i).Group!.Value;
                if (AnimationDispatch.GetGroup(before, group) != AnimationDispatch.GetGroup(after, group) && _candidateSet.Add((CssPropertyId)i))
                    _candidates.Add((CssPropertyId)i);
            }
        }
        else if (!plan.All)
            foreach (var id in plan.Listed)
                if (_candidateSet.Add(id)) _candidates.Add(id);
        // Running transitions are always candidates, so they can be retargeted or cancelled even
        // when their group did not change.
        foreach (var t in st.Transitions)
            if (t.Custom == null && _candidateSet.Add(t.Id)) _candidates.Add(t.Id);

        foreach (var id in _candidates)
        {
            int index = plan.Index[(ushort)id];
            // Properties outside the plan are skipped here; any transition on them was already
            // cancelled above.
            if (index < 0) continue;
            var running = FindTransition(st, id, null);
            // A new transition needs an origin style, a property not driven by an animation in
            // this pass, and a changed value.
            if (running == null)
            {
                // 被动画驱动的属性不启动过渡。
                if (before != null && !st.AnimatedProperties.Contains(id) && !AnimationDispatch.ValueEquals(before, after, id))
                {
                    var toV = AnimationDispatch.GetAnimatedValue(after, id);
                    var start = AnimationDispatch.GetAnimatedValue(before, id);
                    StartOrUpdate(st, id, null, index, style, null, start, toV, now, events);
                }
            }
            else
            {
                // 过渡中途目标值改变：被动画接管时取消，否则从当前值重新开始。
                var toV = AnimationDispatch.GetAnimatedValue(after, id);
                // Retargeting happens only when the new target differs from the running end; an
                // equal target leaves the transition untouched.
                if (!toV.Equals(running.End))
                {
                    if (st.AnimatedProperties.Contains(id))
                    {
                        CancelTransition(st, running, now, events);
                        st.Transitions.Remove(running);
                    }
                    else
                    {
                    // The restart origin is the transition's current sampled value, so the motion
                    // continues from where it is.
                    var current = TransitionValue(running, now);
                        StartOrUpdate(st, id, null, index, style, running, current, toV, now, events);
                    }
                }
            }
        }

        // 自定义属性过渡：只有注册了类型的自定义属性才会过渡。
        foreach (var kv in plan.Custom)
        {
            string name = kv.Key;
            _engine.Registry.TryGet(name, out var syntax);
            // Custom properties without a typed registration never transition, even when listed.
            if (!CustomPropertyInterpolation.IsTyped(syntax)) continue;
            after.CustomProperties.TryGetValue(name, out var toClass);
            // Custom transitions are stored with the display id, but FindTransition compares only
            // the name when a name is given.
            var running = FindTransition(st, CssPropertyId.Display, name);
            // When the target value is gone, any running transition on that name is cancelled.
            if (toClass == null)
            {
                if (running != null)
                {
                    CancelTransition(st, running, now, events);
                    st.Transitions.Remove(running);
                }
                continue;
            }
            {
                var toRaw = AnimatedValue.FromClass(toClass);
                if (running == null || !running.End.Equals(toRaw))
                {
                    // 新过渡从上一帧的值开始；已有过渡从其当前值开始。
                    AnimatedValue current;
                    // A new custom transition starts from the before style's value, or from an
                    // empty value when there is none.
                    if (running == null)
                        current = before != null && before.CustomProperties.TryGetValue(name, out var c) && c != null
                            ? AnimatedValue.FromClass(c)
                            : default;
                    else
                        current = TransitionValue(running, now);
                    StartOrUpdate(st, CssPropertyId.Display, name, kv.Value, style, running, current, toRaw, now, events);
                }
            }
        }
    }

    private static RunningTransition FindTransition(CssAnimationState st, CssPropertyId id, string custom)
    {
        foreach (var t in st.Transitions)
            if (custom == null ? t.Custom == null && t.Id == id : t.Custom == custom) return t;
        return null;
    }

    private void StartOrUpdate(CssAnimationState st, CssPropertyId id, string custom, int index,
        ComputedStyle style, RunningTransition running, AnimatedValue before, AnimatedValue after,
        double now, List<CssAnimationEvent> events)
    {
        // Transition times are divided by 1000. The duration is clamped at 0, but the delay keeps
        // its sign.
        double duration = Math.Max(0, Repeat(style.TransitionDuration, index, 0f)) / 1000.0;
        double delay = Repeat(style.TransitionDelay, index, 0f) / 1000.0;
        var easing = Repeat(style.TransitionTimingFunction, index, CssEasingFunction.Ease);
        bool discrete = Repeat(style.TransitionBehavior, index, CssTransitionBehavior.Normal) == CssTransitionBehavior.AllowDiscrete;
        var interpolateSize = style.InterpolateSize;

        // 过渡周期 = duration + delay；周期 ≤ 0 时不过渡。
        double cycle = duration + delay;

        // A new transition starts only with a present origin that differs from the target, a
        // positive cycle, Instant off, and a transitionable pair. Its reversing start is its own
        // origin, with factor 1.
        if (running == null)
        {
            // 首末值相同、周期 ≤ 0 或减弱动效时不启动。
            if (before.HasValue && !before.Equals(after) && cycle > 0 && !Instant &&
                Transitionable(id, custom, before, after, discrete, interpolateSize, out bool isDiscrete))
            {
                Begin(st, id, custom, before, after, before, 1, now, delay, duration, easing, isDiscrete,
                    interpolateSize);
            }
            return;
        }

        var runningStart = before;
        // Retargeting to the current value, to a pair that cannot transition, to a non-positive
        // cycle, or while Instant is on cancels the running transition with no replacement.
        if (runningStart.Equals(after) ||
            !Transitionable(id, custom, runningStart, after, discrete, interpolateSize, out bool discreteOnly) ||
            cycle <= 0 || Instant)
        {
            CancelTransition(st, running, now, events);
            st.Transitions.Remove(running);
            return;
        }

        // Any other retarget also cancels the running transition first, so a cancel event may come
        // before the replacement's run event.
        CancelTransition(st, running, now, events);
        st.Transitions.Remove(running);
        // Reversing to the old start: a 0 to 100 transition over 1 s, halfway at eased progress
        // 0.5 with factor 1, gets factor |0.5 × 1 + 1 − 1| = 0.5, so it runs back over 0.5 s. Its
        // reversing start becomes the old end, 100. Only a negative delay is scaled.
        if (running.ReversingAdjustedStart.Equals(after))
        {
            // 回到原起点：按已完成的进度缩短新过渡的时长（reversing shortening factor）。
            double progress = running.Duration <= 0
                ? 1
                : running.Easing.Evaluate(Math.Max(0, Math.Min(1, (now - running.StartTime - running.Delay) / running.Duration)), false);
            double factor = Math.Abs(progress * running.ShorteningFactor + 1 - running.ShorteningFactor);
            factor = Math.Max(0, Math.Min(1, factor));
            double delta = delay < 0 ? delay * factor : delay;
            Begin(st, id, custom, runningStart, after, running.End, factor, now, delta, duration * factor, easing,
                discreteOnly, interpolateSize);
        }
        else
        {
            // Other retargets start from the current value with the full duration and factor 1.
            Begin(st, id, custom, runningStart, after, runningStart, 1, now, delay, duration, easing,
                discreteOnly, interpolateSize);
        }
    }

    /// <summary>
    /// The start time is the style change time; delay and duration are stored separately for
    /// TransitionValue and ApplyTransitions.
    /// </summary>
    private static void Begin(CssAnimationState st, CssPropertyId id, string custom, AnimatedValue start,
        AnimatedValue end, AnimatedValue reversingAdjustedStart, double factor, double styleChangeTime,
        double delay, double duration, CssEasingFunction easing, bool discrete,
        CssInterpolateSize interpolateSize) =>
        st.Transitions.Add(new RunningTransition(id, custom)
        {
            Start = start,
            End = end,
            ReversingAdjustedStart = reversingAdjustedStart,
            ShorteningFactor = factor,
            StartTime = styleChangeTime,
            Delay = delay,
            Duration = duration,
            Easing = easing,
            Discrete = discrete,
            InterpolateSize = interpolateSize,
        });

    // 可过渡：两端值能插值，或 allow-discrete 下可动画的属性作离散切换。
    private bool Transitionable(CssPropertyId id, string custom, AnimatedValue a, AnimatedValue b, bool allowDiscrete,
        CssInterpolateSize interpolateSize, out bool discrete)
    {
        // Interpolation is probed at 0.5. A custom pair that cannot interpolate needs
        // allow-discrete; a built-in property must also not be marked not animatable. The out flag
        // tells the caller the transition will switch discretely.
        discrete = false;
        if (custom != null)
        {
            _engine.Registry.TryGet(custom, out var syntax);
            if (CustomPropertyInterpolation.TryInterpolate(syntax,
                    a.AsClass<CustomPropertyValue>(), b.AsClass<CustomPropertyValue>(), 0.5, out _))
                return true;
            discrete = true;
            return allowDiscrete;
        }
        if (AnimationDispatch.IsInterpolable(id) && CssInterpolation.TryInterpolateCore(id, a, b, 0.5, interpolateSize, out _))
            return true;
        discrete = true;
        return allowDiscrete && CssProperties.Get(id).Animatable != CssAnimatable.No;
    }

    /// <summary>
    /// Until the delay ends the start value holds. At or past the duration, or with zero duration,
    /// the end value is returned.
    /// </summary>
    private AnimatedValue TransitionValue(RunningTransition t, double now)
    {
        double local = now - t.StartTime - t.Delay;
        if (local <= 0) return t.Start;
        if (t.Duration <= 0 || local >= t.Duration) return t.End;
        double eased = t.Easing.Evaluate(local / t.Duration, false);
        return Interpolate(t, eased);
    }

    private AnimatedValue Interpolate(RunningTransition t, double p)
    {
        // Discrete custom transitions flip at 0.5; built-in discrete ones go through
        // CssInterpolation.Discrete with the raw progress.
        if (t.Custom != null)
        {
            _engine.Registry.TryGet(t.Custom, out var syntax);
            if (t.Discrete)
                return p < 0.5 ? t.Start : t.End;
            CustomPropertyInterpolation.TryInterpolate(syntax,
                t.Start.AsClass<CustomPropertyValue>(), t.End.AsClass<CustomPropertyValue>(), p, out var c);
            return AnimatedValue.FromClass(c);
        }

        if (t.Discrete)
            return CssInterpolation.Discrete(t.Id, t.Start, t.End, p);
        CssInterpolation.Interpolate(t.Id, t.Start, t.End, p, t.InterpolateSize, out var result);
        return result;
    }

    private void ApplyTransitions(CssAnimationState st, ComputedStyle baseStyle, double now,
        List<CssAnimationEvent> events)
    {
        // The phase uses the transition's own timing: negative local time is before, and reaching
        // the duration is after, so a zero-duration transition ends as soon as its delay passes.
        // Finished transitions emit their events and are then removed in place.
        for (int i = 0; i < st.Transitions.Count; i++)
        {
            var t = st.Transitions[i];
            double local = now - t.StartTime - t.Delay;
            var phase = local < 0 ? AnimationPhase.Before : local >= t.Duration ? AnimationPhase.After : AnimationPhase.Active;

            TransitionEvents(st, t, phase, local, events);

            if (phase == AnimationPhase.After)
            {
                st.Transitions.RemoveAt(i--);
                continue;
            }

            // In the before phase the start value already applies. Custom values go to the custom
            // map, and built-in properties set above the transition layer are left alone.
            var value = phase == AnimationPhase.Before ? t.Start : Interpolate(t, t.Easing.Evaluate(local / t.Duration, false));
            if (t.Custom != null)
                _currentCustom[t.Custom] = value.AsClass<CustomPropertyValue>();
            else if (!st.AboveTransition.Contains(t.Id))
                _current[t.Id] = value;
        }
    }

    private void TransitionEvents(CssAnimationState st, RunningTransition t, AnimationPhase cur, double active,
        List<CssAnimationEvent> events)
    {
        // Events fire only on phase changes. Run and start report the negative delay clamped to
        // [0, duration], so delay −0.3 with duration 1 reports 0.3; end reports the duration.
        var last = t.LastPhase;
        t.LastPhase = cur;
        if (events == null || last == cur) return;
        double before0 = Math.Max(Math.Min(-t.Delay, t.Duration), 0);
        double after0 = t.Duration;
        // 离开 idle 时发 Run；从 idle 或 before 进入 active / after 时发 Start。
        switch (last)
        {
            case AnimationPhase.Idle:
                Emit(CssAnimationEventType.TransitionRun, before0);
                if (cur == AnimationPhase.Active || cur == AnimationPhase.After)
                    Emit(CssAnimationEventType.TransitionStart, before0);
                break;
            case AnimationPhase.Before:
                if (cur == AnimationPhase.Active || cur == AnimationPhase.After)
                    Emit(CssAnimationEventType.TransitionStart, before0);
                break;
        }
        // End follows any run or start from the same call, so a transition that jumps from idle
        // straight to after emits run, start and end together.
        if (cur == AnimationPhase.After)
            Emit(CssAnimationEventType.TransitionEnd, after0);

        void Emit(CssAnimationEventType type, double elapsed) =>
            events.Add(new CssAnimationEvent(type, t.Name, elapsed, st.Pseudo));
    }

    private void CancelTransition(CssAnimationState st, RunningTransition t, double now, List<CssAnimationEvent> events)
    {
        var last = t.LastPhase;
        // As with animations, only a transition last seen in the before or active phase reports a
        // cancel, with elapsed time clamped to [0, duration].
        if (last == AnimationPhase.Before || last == AnimationPhase.Active)
        {
            if (events != null)
            {
                double elapsed = Math.Max(0, Math.Min(now - t.StartTime - t.Delay, t.Duration));
                events.Add(new CssAnimationEvent(CssAnimationEventType.TransitionCancel, t.Name, elapsed, st.Pseudo));
            }
        }
        t.LastPhase = AnimationPhase.Idle;
    }

    /// <summary>
    /// Derived from one transition-property list. All records an "all" entry, Index maps each
    /// property id to its list position or −1, Custom maps custom names to positions, and Listed
    /// holds the indexed ids.
    /// </summary>
    private sealed class TransitionPlan
    {
        public bool All;
        public readonly int[] Index = new int[237];
        public readonly Dictionary<string, int> Custom = new(StringComparer.Ordinal);
        public readonly List<CssPropertyId> Listed = new();

        public TransitionPlan(CssList<string> names)
        {
            // Positions come from the name list, and later entries overwrite earlier ones: "all,
            // opacity" maps opacity to 1 and every other animatable property to 0. Unknown names
            // are ignored but keep their position, so durations stay aligned with the list.
            for (int i = 0; i < Index.Length; i++) Index[i] = -1;
            for (int i = 0; i < names.Count; i++)
            {
                string name = names[i];
                // Names starting with -- are custom properties. They keep their list position in
                // Custom and never set Index.
                if (name.StartsWith("--", StringComparison.Ordinal))
                {
                    Custom[name] = i;
                    continue;
                }
                if (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase))
                {
                    All = true;
                    for (int p = 0; p < Index.Length; p++)
                        if (CssProperties.Get((CssPropertyId)p).Animatable != CssAnimatable.No)
                            Index[p] = i;
                }
                else if (CssProperties.TryGet(name, out var property))
                {
                    // A shorthand spreads its position to each of its animatable longhands.
                    if (property.IsShorthand)
                    {
                        foreach (var id in property.LonghandIds)
                            if (CssProperties.Get(id).Animatable != CssAnimatable.No)
                                Index[(int)id] = i;
                    }
                    else if (property.Animatable != CssAnimatable.No)
                    {
                        Index[(int)property.Id] = i;
                    }
                }
            }
            // Listed is built in property id order, not in list order.
            for (int i = 0; i < Index.Length; i++)
                if (Index[i] >= 0) Listed.Add((CssPropertyId)i);
        }
    }

    /// <summary>
    /// One transform cache slot; a null Result marks the slot as empty.
    /// </summary>
    private struct TransformSampleEntry
    {
        public CssTransformList From;
        public CssTransformList To;
        public double Progress;
        public CssTransformList Result;
    }

    /// <summary>
    /// Timing values for one animation as derived by Timing, in the same unit as the
    /// RunningAnimation fields they come from.
    /// </summary>
    private struct TimingInfo
    {
        public double Delay, Duration, Iterations;
        public double ActiveDuration, EndTime, BeforeActive, ActiveAfter;
    }

    /// <summary>
    /// Result of SampleAt. HasEffect false means property values are left alone, Progress already
    /// includes direction, and Iteration is the current iteration index, which may be +∞.
    /// </summary>
    private struct Sample
    {
        public bool HasEffect;
        public double Progress;
        public bool BeforeFlag;
        public double Iteration;
        public AnimationPhase Phase;
    }
}
