namespace JalleDor.Controls;

/// <summary>
/// Contract-independent range and text math shared by the common progress indicators. A maximum
/// lower than the minimum swaps the bounds, non-finite bounds fall back to 0 and 100, and text
/// uses .NET composite formatting with a whole-percent fallback.
/// </summary>
public static class ProgressMath
{
    /// <summary>
    /// Examples: (NaN, 50) gives 0..50, and (100, 0) is swapped to 0..100.
    /// </summary>
    public static void NormalizeRange(double minimum, double maximum, out double min, out double max)
    {
        min = IsFinite(minimum) ? minimum : 0d;
        max = IsFinite(maximum) ? maximum : 100d;
        if (max < min)
        {
            (min, max) = (max, min);
        }
    }

    public static double ClampValue(double value, double min, double max)
    {
        if (double.IsNaN(value))
        {
            // NaN has no ordering, so it is pinned to the lower bound rather than passed through.
            return min;
        }

        return value < min ? min : value > max ? max : value;
    }

    public static double Fraction(double value, double min, double max) =>
        max > min ? (ClampValue(value, min, max) - min) / (max - min) : 0d;

    public static double Percentage(double value, double min, double max) =>
        Fraction(value, min, max) * 100d;

    public static string FormatText(string format, double value, double min, double max)
    {
        var percentage = Percentage(value, min, max);
        // A null or empty format uses the default whole-percent pattern.
        var source = string.IsNullOrEmpty(format) ? "{0:0}%" : format;
        try
        {
            // The user's format is applied in the current culture, e.g. "{0:0.0} done" gives "25.0
            // done" or "25,0 done".
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, source, percentage);
        }
        catch (FormatException)
        {
            // A malformed format, such as one referencing "{1}", falls back to invariant whole
            // percent, e.g. "25%".
            return percentage.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }

    private static bool IsFinite(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);
}
