/*
 * Holds the per-element data the CSS animation code reads and changes: the event record reported
 * to callers, the live animation and transition records, and a handle used to predict when finite
 * motions finish. CssAnimationState owns the two running lists and the property sets, and exposes
 * read-only views over them such as counts, transitioning property names and predicted end times.
 * RunningAnimation and RunningTransition are mutable records whose fields are written elsewhere
 * and read here. PendingFiniteMotion wraps each record in a CssPendingMotion keyed by the record's
 * reference, so handles from successive enumerations compare equal while the same record is live.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

public readonly struct CssAnimationEvent
{
    public CssAnimationEvent(
        CssAnimationEventType type, string name, double elapsedTime,
        PseudoElementKind pseudoElement)
    {
        Type = type;
        Name = name;
        ElapsedTime = elapsedTime;
        PseudoElement = pseudoElement;
    }

    public CssAnimationEventType Type { get; }
    public string Name { get; }
    public double ElapsedTime { get; }
    public PseudoElementKind PseudoElement { get; }

    /// <summary>
    /// Depends on the declaration order of CssAnimationEventType: every value at or before
    /// AnimationCancel counts as an animation event, and any later value does not.
    /// </summary>
    public bool IsAnimationEvent => Type <= CssAnimationEventType.AnimationCancel;

    /// <summary>
    /// Elapsed time prints with up to three decimals in invariant culture, so 1.23456 shows as
    /// 1.235s and 2.0 as 2s.
    /// </summary>
    public override string ToString() => Type + "(" + Name + ", " +
        ElapsedTime.ToString("0.###", CultureInfo.InvariantCulture) + "s)";
}

public readonly struct CssPendingMotion : IEquatable<CssPendingMotion>
{
    private readonly object? _identity;

    internal CssPendingMotion(object identity, double endTime)
    {
        _identity = identity;
        EndTime = endTime;
    }

    public double EndTime { get; }

    /// <summary>
    /// Equality uses only the reference of the wrapped record and never EndTime, so two handles for
    /// the same running animation compare equal even if its predicted end time moved between
    /// enumerations.
    /// </summary>
    public bool Equals(CssPendingMotion other)
        => ReferenceEquals(_identity, other._identity);

    public override bool Equals(object? obj)
        => obj is CssPendingMotion m && Equals(m);

    /// <summary>
    /// The identity hash matches the reference equality above; a default struct has a null
    /// identity, hashes to 0 and equals only other default handles.
    /// </summary>
    public override int GetHashCode()
        => _identity is null ? 0 : System.Runtime.CompilerServices
            .RuntimeHelpers.GetHashCode(_identity);
}

/// <summary>Per-(element, pseudo-element) CSS motion bookkeeping — the live
/// <see cref="RunningAnimation"/> and RunningTransition lists, the
/// previous-phase detection fields and the per-property above layers.</summary>
public sealed class CssAnimationState
{
    internal readonly List<RunningAnimation> Animations = new();
    internal readonly List<RunningTransition> Transitions = new();

    internal readonly HashSet<CssPropertyId> AboveAnimation = new();
    internal readonly HashSet<CssPropertyId> AboveTransition = new();

    /// <summary>Every non-custom property animated by the current frame's
    /// rules.</summary>
    internal readonly HashSet<CssPropertyId> AnimatedProperties = new();
    internal readonly HashSet<string> AnimatedCustom = new(StringComparer.Ordinal);

    internal int KeyframesGeneration = -1;

    internal ComputedStyle? Base, Final, Parent;
    internal StyleElement? Element;
    internal PseudoElementKind Pseudo;

    /// <summary>The unanimated computed style.</summary>
    public ComputedStyle? BaseStyle => Base;

    /// <summary>The displayed computed style.</summary>
    public ComputedStyle? CurrentStyle => Final;

    public int AnimationCount => Animations.Count;
    public int TransitionCount => Transitions.Count;

    /// <summary>Properties with a transition still in flight, by name.</summary>
    public IEnumerable<string> TransitioningProperties
    {
        get { foreach (var r in Transitions) yield return r.Name; }
    }

    /// <summary>Predicted end time of every still-incomplete finite motion;
    /// infinite-iteration animations are excluded.</summary>
    public IEnumerable<CssPendingMotion> PendingFiniteMotion
    {
        get
        {
            foreach (var a in Animations)
            {
                // Only animations last seen in the Before or Active phase whose HoldTime is still
                // NaN are considered; any other hold time value excludes the animation.
                if (a.LastPhase is not (AnimationPhase.Before or AnimationPhase.Active)
                    || !double.IsNaN(a.HoldTime))
                    continue;
                double iterations = a.Iterations;
                if (double.IsInfinity(iterations))
                    continue;
                // A negative delay can pull the end before StartTime, and the clamp keeps it at
                // StartTime at the earliest: start 2, delay -5, duration 1 and 3 iterations give 2
                // + max(0, -2) = 2.
                double endTime = a.StartTime + Math.Max(0.0,
                    a.Delay + a.Duration * iterations);
                // This comparison also drops NaN and infinite results, such as those from an
                // infinite duration, because neither is less than positive infinity.
                if (endTime < double.PositiveInfinity)
                    yield return new CssPendingMotion(a, endTime);
            }
            foreach (var r in Transitions)
            {
                // Transitions get no phase filter and no clamp, so a negative delay can yield an
                // end time before StartTime.
                double endTime = r.StartTime + r.Delay + r.Duration;
                if (endTime < double.PositiveInfinity)
                    yield return new CssPendingMotion(r, endTime);
            }
        }
    }

    public bool IsEmpty => Animations.Count == 0 && Transitions.Count == 0;
}

internal sealed class RunningAnimation
{
    public RunningAnimation(string name, double startTime)
    {
        Name = name;
        StartTime = startTime;
    }

    public string Name { get; }
    public CssKeyframes? Keyframes;
    public double StartTime;
    public double Delay;
    public double Duration;
    /// <summary>
    /// Defaults to a single iteration; PendingFiniteMotion multiplies Duration by this value and
    /// skips infinite values.
    /// </summary>
    public double Iterations = 1.0;
    public CssAnimationDirection Direction;
    public CssAnimationFillMode Fill;
    public CssCompositeOperation Composite;
    public CssEasingFunction Easing = CssEasingFunction.Ease;
    /// <summary>
    /// NaN means no hold time; PendingFiniteMotion treats any other value as excluding the
    /// animation from end-time prediction.
    /// </summary>
    public double HoldTime = double.NaN;
    public AnimationPhase LastPhase;
    public double LastIteration;

    public ComputedStyle? CacheBase;
    public ComputedStyle?[]? FrameStyles;
}

internal sealed class RunningTransition
{
    public RunningTransition(CssPropertyId id, string? custom)
    {
        Id = id;
        Custom = custom;
    }

    public CssPropertyId Id { get; }
    public string? Custom { get; }
    /// <summary>
    /// A custom property reports its own name; otherwise the registered name of Id is used.
    /// </summary>
    public string Name => Custom ?? CssProperties.Get(Id).Name;

    public AnimatedValue Start;
    public AnimatedValue End;
    public AnimatedValue ReversingAdjustedStart;
    public double StartTime;
    public double Delay;
    public double Duration;
    public double ShorteningFactor = 1.0;
    public CssEasingFunction Easing = CssEasingFunction.Ease;
    public bool Discrete;
    public CssInterpolateSize InterpolateSize;
    public AnimationPhase LastPhase;
}
