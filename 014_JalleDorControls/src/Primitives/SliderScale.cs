using System;
using System.Globalization;

namespace JalleDor.Controls.Primitives;

/// <summary>the discrete positions a slider can rest at, pure numeric arithmetic. a position
/// is <c>Min + n * Step</c> clamped into <c>[Min, Max]</c>, or <c>Max</c> itself: when the range
/// is not a whole multiple of the step, the last full tick falls short of <c>Max</c>, yet the
/// slider can still rest on <c>Max</c>.
/// pointer drags snap to the nearest position via <see cref="AtFraction"/>, keyboard steps
/// through <see cref="StepFrom"/>. no I/O, no rendering, tree independent, so every function
/// is pure and trivially table driven under test.</summary>
internal readonly struct SliderScale
{
    private readonly double _length;
    private readonly int _decimalPlaces;

    /// <summary>throws <see cref="ArgumentOutOfRangeException"/> unless all three values are
    /// finite, <c>Max >= Min</c> and <c>step > 0</c>.</summary>
    public SliderScale(double min, double max, double step)
    {
        // Min is checked on its own so that a non-finite Min is reported as Min, before the range
        // check below could report it as Max.
        if (!IsFinite(min))
        {
            throw new ArgumentOutOfRangeException("Min", "Min must be finite.");
        }

        // The range is taken before Max is validated. A NaN or infinite Max, or two finite ends
        // whose difference overflows (-1e308 to 1e308), all leave a non-finite length and are
        // rejected here.
        _length = max - min;
        if (!IsFinite(_length) || _length < 0)
        {
            throw new ArgumentOutOfRangeException("Max", "Max must be at least Min, with a finite range.");
        }

        if (!IsFinite(step) || step <= 0)
        {
            throw new ArgumentOutOfRangeException("Step", "Step must be finite and positive.");
        }

        Min = min;
        Max = max;
        Step = step;

        // ticks are min + n*step computed in floating point, so 0.1 accumulates 0.30000000000000004
        // and a drag re-evaluating an unchanged fraction would snap between two near-identical
        // values. rounding each tick to the decimal places named in min and step removes the
        // drift.
        _decimalPlaces = Math.Max(DecimalPlaces(min), DecimalPlaces(step));
    }

    public double Min { get; }

    public double Max { get; }

    private double Step { get; }

    /// <summary>clamped into <c>[Min, Max]</c>. NaN maps to <see cref="Min"/>.</summary>
    public double Clamp(double value) =>
        double.IsNaN(value) ? Min : Math.Max(Min, Math.Min(Max, value));

    /// <summary>0 at <see cref="Min"/>, 1 at <see cref="Max"/>, linear in between.
    /// out-of-range input clamps, so the result is always within <c>[0, 1]</c>. a zero range
    /// (max == min) also returns 0 rather than dividing by zero.</summary>
    public double Fraction(double value) => _length == 0 ? 0 : (Clamp(value) - Min) / _length;

    /// <summary>the nearest tick to <c>Min + fraction * length</c>, clamped into
    /// <c>[Min, Max]</c>. pinned at each end so tiny floating point error near an endpoint
    /// can never drift past it: <c>fraction <= 0</c> or a zero range returns
    /// <see cref="Min"/>, <c>fraction >= 1</c> returns <see cref="Max"/>.</summary>
    public double AtFraction(double fraction)
    {
        if (fraction <= 0 || _length == 0)
        {
            return Min;
        }

        if (fraction >= 1)
        {
            return Max;
        }

        double continuous = fraction * _length;
        double clamped = Clamp(Min + continuous);
        // continuous is finite, but a tiny Step can still push the quotient to infinity.
        double quotient = continuous / Step;
        if (!IsFinite(quotient))
        {
            // min/max at the edge of double range makes (max - min) / step overflow; the
            // clamped value is then the nearest representable tick
            return clamped;
        }

        // The quotient is never negative here, so away-from-zero rounding sends halves up: a
        // quotient of 2.5 snaps to tick 3, not to the even tick 2.
        double nearest = Clamp(Tick(Math.Round(quotient, MidpointRounding.AwayFromZero)));

        // floating point division can round a fraction just shy of 1 up onto the final tick's
        // index, or snap past the largest index back down to it. the clamped exact position
        // never overshoots, so when it sits closer to Max than any tick, Max itself is the
        // nearest position.
        return Max - clamped <= Math.Abs(nearest - clamped) ? Max : nearest;
    }

    /// <summary>clamps <paramref name="value"/>, steps it one tick up (<paramref name="direction"/> &gt; 0)
    /// or down (&lt; 0), then clamps again. stepping down from an off-tick range ceiling lands
    /// on the last full tick rather than jumping to <see cref="Max"/>; a value already at the
    /// relevant end is returned unchanged.</summary>
    public double StepFrom(double value, int direction)
    {
        value = Clamp(value);
        if (direction < 0 ? value == Min : value == Max)
        {
            return value;
        }

        double quotient = (value - Min) / Step;
        if (!IsFinite(quotient))
        {
            // Min/Max at the edge of double range, the tick index cannot be computed in
            // floating point, fall back to a plain arithmetic step
            return Clamp(value + (direction * Step));
        }

        // Rounding only picks a starting tick, and the check below moves it when it is not
        // strictly past value in the step direction. With Step 1, 2.3 steps up to 3 and down to 2,
        // and 2.7 steps up to 3.
        double index = Math.Round(quotient);

        // tick(index) can drift off value under floating point (0.30000000000000004 for the
        // 0.1/0.2 step scale). only advance the index when the rounded tick still sits on the
        // wrong side of value, so an off-tick value the user dragged to steps to its neighbouring tick.
        double current = Tick(index);
        if (direction < 0 ? current >= value : current <= value)
        {
            index += direction;
        }

        return Clamp(Tick(index));
    }

    private double Tick(double index)
    {
        // A zero or negative index returns Min exactly, never a rounded copy of it.
        if (index <= 0)
        {
            return Min;
        }

        double raw = Min + (index * Step);

        // keeps the raw float for very precise user inputs (16+ decimal places) rather
        // than truncating them away
        return _decimalPlaces > 15 ? raw : Math.Round(raw, _decimalPlaces);
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>decimal places implied by <paramref name="value"/>'s own round trip text,
    /// locale independent (<see cref="CultureInfo.InvariantCulture"/>). <c>double.ToString()</c>
    /// alone emits exponent notation (<c>1E-05</c>) for very small magnitudes, which a naive
    /// string search for <c>'.'</c> would misread as zero decimal places, so the exponent is
    /// factored in explicitly.</summary>
    private static int DecimalPlaces(double value)
    {
        // 0.25 gives 2; 1E-05 gives 0 - (-5) = 5; 1.5E-07 gives 1 - (-7) = 8.
        string text = value.ToString("R", CultureInfo.InvariantCulture);
        int exponentIndex = text.IndexOf('E');
        int mantissaLength = exponentIndex < 0 ? text.Length : exponentIndex;
        int dotIndex = text.IndexOf('.');
        int fractional = dotIndex < 0 ? 0 : (mantissaLength - dotIndex - 1);
        if (exponentIndex < 0)
        {
            return fractional;
        }

        // The exponent text carries its sign, as in -05, which int.Parse accepts under the
        // invariant culture.
        int exponent = int.Parse(text.Substring(exponentIndex + 1), CultureInfo.InvariantCulture);
        return fractional - exponent;
    }
}
