/*
 * Converts CSS angle and time quantities to degrees and milliseconds, matching unit names without
 * regard to ASCII case.
 */
using System;
using System.Globalization;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>CSS angle and time unit conversions.</summary>
public static class CssUnits {
    public static bool TryAngleToDegrees(double value, string unit, out double degrees) {
        // The out value stays 0 whenever the unit is not recognized.
        degrees = 0;
        switch (CssSerializer.ToAsciiLower(unit)) {
            case "deg": degrees = value; return true;
            // A full circle is 400grad or 360deg, so 100grad gives 90deg.
            case "grad": degrees = value * 0.9; return true;
            case "rad": degrees = value * 180.0 / Math.PI; return true;
            // One turn is 360 degrees, so 0.25turn gives 90deg.
            case "turn": degrees = value * 360.0; return true;
            default: return false;
        }
    }

    /// <summary>Seconds/milliseconds → milliseconds (CSS Times: s × 1000 / ms as is).</summary>
    public static bool TryTimeToMilliseconds(double value, string unit, out double milliseconds) {
        milliseconds = 0;
        switch (CssSerializer.ToAsciiLower(unit)) {
            case "s": milliseconds = value * 1000.0; return true;
            case "ms": milliseconds = value; return true;
            default: return false;
        }
    }


    /// <summary>Round-trip number formatting with the invariant culture.</summary>
    internal static string Format(double value) =>
        value.ToString("R", CultureInfo.InvariantCulture);
}
