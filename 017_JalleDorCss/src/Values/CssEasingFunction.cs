/*
 * Holds one easing function as an immutable value of one kind: linear, cubic Bezier, steps or
 * linear() points. Only the fields that kind uses are set, and the rest stay zero or null. The
 * keyword forms are shared static instances, and the parsers build functional forms through the
 * internal factories. Evaluate maps input progress to output progress for the kind, Equals
 * compares kind, keyword and that kind's parameters, and ToString returns the keyword or a
 * functional spelling.
 */
using System;

namespace JalleDor.Css.Values;

/// <summary>
/// A CSS <c>&lt;easing-function&gt;</c>: the timing of a transition or animation,
/// resolved to the cascade's timing model — a sampled curve for transitions, an
/// easing descriptor for keyframe animations.
/// </summary>
public sealed class CssEasingFunction : IEquatable<CssEasingFunction>
{
    public static readonly CssEasingFunction Linear = new(CssEasingKind.Linear, "linear", 0, 0, 1, 1, 0, CssStepPosition.JumpEnd, null, null);
    public static readonly CssEasingFunction Ease = Bezier(0.25, 0.1, 0.25, 1, "ease");
    public static readonly CssEasingFunction EaseIn = Bezier(0.42, 0, 1, 1, "ease-in");
    public static readonly CssEasingFunction EaseOut = Bezier(0, 0, 0.58, 1, "ease-out");
    public static readonly CssEasingFunction EaseInOut = Bezier(0.42, 0, 0.58, 1, "ease-in-out");
    /// <summary>
    /// One-step functions that keep their keyword, so they print as `step-start` and `step-end` and
    /// are not equal to a parsed `steps(1, jump-start)`.
    /// </summary>
    public static readonly CssEasingFunction StepStart = new(CssEasingKind.Steps, "step-start", 0, 0, 0, 0, 1, CssStepPosition.JumpStart, null, null);
    public static readonly CssEasingFunction StepEnd = new(CssEasingKind.Steps, "step-end", 0, 0, 0, 0, 1, CssStepPosition.JumpEnd, null, null);

    private CssEasingFunction(CssEasingKind kind, string? keyword, double x1, double y1, double x2, double y2,
        int steps, CssStepPosition position, double[]? outputs, double[]? inputs)
    {
        Kind = kind; Keyword = keyword;
        X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
        StepCount = steps; StepPosition = position;
        _outputs = outputs; _inputs = inputs;
    }

    private static CssEasingFunction Bezier(double x1, double y1, double x2, double y2, string keyword)
        => new(CssEasingKind.CubicBezier, keyword, x1, y1, x2, y2, 0, CssStepPosition.JumpEnd, null, null);

    internal static CssEasingFunction CubicBezier(double x1, double y1, double x2, double y2) => Bezier(x1, y1, x2, y2, null!);
    internal static CssEasingFunction Steps(int count, CssStepPosition position)
        => new(CssEasingKind.Steps, null, 0, 0, 0, 0, count, position, null, null);
    /// <summary>
    /// Parallel arrays of equal length; Evaluate and Equals index both at the same position, and
    /// Evaluate needs at least one point.
    /// </summary>
    internal static CssEasingFunction Points(double[] outputs, double[] inputs)
        => new(CssEasingKind.LinearPoints, null, 0, 0, 1, 1, 0, CssStepPosition.JumpEnd, outputs, inputs);

    public CssEasingKind Kind { get; }
    /// <summary>The keyword spelling, for the spec keywords and their Bezier/steps shorthands.</summary>
    public string? Keyword { get; }
    public double X1 { get; }
    public double Y1 { get; }
    public double X2 { get; }
    public double Y2 { get; }
    public int StepCount { get; }
    public CssStepPosition StepPosition { get; }
    public System.Collections.Generic.IReadOnlyList<double> PointOutputs => _outputs ?? Array.Empty<double>();
    public System.Collections.Generic.IReadOnlyList<double> PointInputs => _inputs ?? Array.Empty<double>();

    private readonly double[]? _outputs;
    private readonly double[]? _inputs;

    /// <summary>
    /// The output value at progress <paramref name="t"/>. <paramref name="before"/>
    /// selects the before-flag form of <c>steps()</c> that decides an exact tick point
    /// while reversing, so a reverse jumps at the same boundary as the forward pass.
    /// </summary>
    public double Evaluate(double t, bool before = false)
    {
        switch (Kind)
        {
            case CssEasingKind.Linear:
                return t;
            case CssEasingKind.CubicBezier:
                return EvaluateBezier(t);
            case CssEasingKind.Steps:
            {
                // The output transition point count and the rounding offsets both
                // depend on the jump term (CSS Easing Functions §3.2.3).
                int n = StepCount;
                int numSteps = StepPosition switch
                {
                    CssStepPosition.JumpNone => n - 1,
                    CssStepPosition.JumpBoth => n + 1,
                    _ => n,
                };
                // Example, steps(4) with jump-end at t = 0.5: floor(2) = 2 of 4 steps gives 0.5.
                // With before set, t·n is whole, so the step drops to 1 and the result is 0.25.
                // With jump-both, steps(2) at t = 0.25 gives (0 + 1) / 3.
                double currentStep = Math.Floor(t * n);
                if (StepPosition == CssStepPosition.JumpStart || StepPosition == CssStepPosition.JumpBoth)
                    currentStep += 1;
                if (before && Math.Floor(t * n) == t * n)
                    currentStep -= 1;
                // Within the unit interval the step stays between zero and the step count.
                if (t >= 0 && currentStep < 0)
                    currentStep = 0;
                // The clamps act only inside the interval: at t = 1, steps(2, jump-start) would
                // reach 3 and is held at 2, giving 1, while t = 1.5 with jump-end gives 3 / 2.
                if (t <= 1 && currentStep > numSteps)
                    currentStep = numSteps;
                // numSteps is 0 for jump-none with one step, so that case returns 0 instead of
                // dividing by zero.
                return numSteps > 0 ? currentStep / numSteps : 0;
            }
            default:
            {
                var outputs = _outputs!;
                var inputs = _inputs!;
                if (outputs.Length == 1)
                    return outputs[0];
                int i = 0;
                // Stops at the last segment, so t beyond either end extrapolates along the first
                // or last segment. Outputs [0, 0.5, 0.5, 1] over inputs [0, 0.25, 0.75, 1] at t =
                // 0.5 land in segment 1 and return 0.5.
                while (i < inputs.Length - 2 && t > inputs[i + 1])
                    i++;
                double span = inputs[i + 1] - inputs[i];
                // Equal adjacent inputs make a vertical jump: t before the shared input takes the
                // earlier output, otherwise the later one.
                return span <= 0 ? (t < inputs[i] ? outputs[i] : outputs[i + 1])
                    : outputs[i] + (outputs[i + 1] - outputs[i]) * (t - inputs[i]) / span;
            }
        }
    }

    private double EvaluateBezier(double t)
    {
        // Coord is one coordinate of the cubic with end points 0 and 1, (1 - 3p2 + 3p1)s³ + (3p2 -
        // 6p1)s² + 3p1·s, in Horner form; Deriv is its derivative in s.
        static double Coord(double s, double p1, double p2) => ((1 - 3 * p2 + 3 * p1) * s + (3 * p2 - 6 * p1)) * s * s + 3 * p1 * s;
        static double Deriv(double s, double p1, double p2) => 3 * (1 - 3 * p2 + 3 * p1) * s * s + 2 * (3 * p2 - 6 * p1) * s + 3 * p1;

        // The curve before the unit interval continues as a straight line joining
        // the start of the curve to its initial tangent, and after the interval the
        // straight line through its final tangent (CSS Easing Functions §3.1).
        if (t <= 0)
        {
            // ease-in (0.42, 0) gives slope 0 here, while ease-out has X1 = 0 and Y1 = 0, so it
            // falls back to P2: t = -0.58 gives -1.
            if (X1 > 0) return Y1 / X1 * t;
            if (Y1 == 0 && X2 > 0) return Y2 / X2 * t;
            return 0;
        }
        if (t >= 1)
        {
            // ease (0.25, 0.1, 0.25, 1) has Y2 = 1, so the slope is 0 and every t >= 1 returns 1.
            if (X2 < 1) return 1 + (Y2 - 1) / (X2 - 1) * (t - 1);
            if (Y2 == 1 && X1 < 1) return 1 + (Y1 - 1) / (X1 - 1) * (t - 1);
            return 1;
        }

        // Newton-Raphson first, then a bisection fallback on the monotonic x curve.
        double s = t;
        // Searches for the parameter s with x(s) = t, starting from s = t; the result is the y
        // coordinate at that s. A near-zero slope hands over to bisection.
        for (int i = 0; i < 8; i++)
        {
            double dx = Coord(s, X1, X2) - t;
            if (Math.Abs(dx) < 1e-7) return Coord(s, Y1, Y2);
            double d = Deriv(s, X1, X2);
            if (Math.Abs(d) < 1e-6) break;
            s -= dx / d;
        }
        double lo = 0, hi = 1; s = t;
        // Halves [0, 1] up to 64 times until the bracket is narrower than 1e-9; this relies on x
        // rising with s, which holds while X1 and X2 lie in [0, 1].
        for (int i = 0; i < 64 && hi - lo > 1e-9; i++)
        {
            if (Coord(s, X1, X2) < t) lo = s; else hi = s;
            s = (lo + hi) / 2;
        }
        return Coord(s, Y1, Y2);
    }

    public bool Equals(CssEasingFunction? o)
    {
        if (ReferenceEquals(this, o)) return true;
        // Keyword takes part in equality, so `ease` and `cubic-bezier(0.25, 0.1, 0.25, 1)` are
        // different values.
        if (o is null || Kind != o.Kind || Keyword != o.Keyword) return false;
        switch (Kind)
        {
            case CssEasingKind.Linear: return true;
            case CssEasingKind.CubicBezier: return X1 == o.X1 && Y1 == o.Y1 && X2 == o.X2 && Y2 == o.Y2;
            case CssEasingKind.Steps: return StepCount == o.StepCount && StepPosition == o.StepPosition;
            default:
                if (_outputs!.Length != o._outputs!.Length) return false;
                for (int i = 0; i < _outputs.Length; i++)
                    if (_outputs[i] != o._outputs[i] || _inputs![i] != o._inputs![i]) return false;
                return true;
        }
    }

    public override bool Equals(object? obj) => obj is CssEasingFunction e && Equals(e);
    /// <summary>
    /// Hashes a subset of the fields Equals compares, so equal values always hash alike.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, X1.GetHashCode(), Y2.GetHashCode(), StepCount);

    public override string ToString()
    {
        // Rounding to six places makes a computed 0.30000000000000004 print as 0.3 would.
        static string N(double v) => JalleDor.Css.Syntax.CssSerializer.FormatNumber(Math.Round(v, 6));
        if (Keyword != null) return Keyword;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        switch (Kind)
        {
            case CssEasingKind.CubicBezier:
                return string.Concat("cubic-bezier(", N(X1), ", ", N(Y1), ", ", N(X2), ", ", N(Y2), ")");
            case CssEasingKind.Steps:
                // jump-end is the default and is left out; parsed `start` and `end` print in their
                // jump- spelling.
                return StepPosition switch
                {
                    CssStepPosition.JumpEnd => "steps(" + StepCount.ToString(inv) + ")",
                    CssStepPosition.JumpStart => "steps(" + StepCount.ToString(inv) + ", jump-start)",
                    CssStepPosition.JumpNone => "steps(" + StepCount.ToString(inv) + ", jump-none)",
                    _ => "steps(" + StepCount.ToString(inv) + ", jump-both)",
                };
            default:
            {
                var sb = new System.Text.StringBuilder("linear(");
                for (int i = 0; i < _outputs!.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    // Every point gets an explicit percentage, including inputs filled in during
                    // parsing, so the middle stop of `linear(0, 0.3, 1)` gains 50%.
                    sb.Append(N(_outputs[i])).Append(' ').Append(N(_inputs![i] * 100)).Append('%');
                }
                return sb.Append(')').ToString();
            }
        }
    }
}
