using System.Globalization;

namespace JalleDor.Controls;

/// <summary>
/// Conversions between RGB colors, HSV, and the hex strings shown in color inputs.
/// Hue is measured in degrees [0, 360); saturation and value lie in [0, 1].
/// </summary>
public static class ColorMath
{
    /// <summary>Converts an RGB color to HSV, clamping out-of-range channels to [0, 1].</summary>
    public static (double H, double S, double V, double A) ColorToHsv(Color color)
    {
        var r = Clamp01(color.R);
        var g = Clamp01(color.G);
        var b = Clamp01(color.B);
        var a = Clamp01(color.A);
        var max = System.Math.Max(r, System.Math.Max(g, b));
        var min = System.Math.Min(r, System.Math.Min(g, b));
        var delta = max - min;

        var hue = 0d;
        // Grays (delta close to 0) get hue 0 and avoid a division by almost zero.
        if (delta > 1e-6)
        {
            if (max == r) hue = 60d * (((g - b) / delta) % 6d);
            else if (max == g) hue = 60d * (((b - r) / delta) + 2d);
            else hue = 60d * (((r - g) / delta) + 4d);
            if (hue < 0) hue += 360d;
        }
        // Black has no defined saturation and reports 0.
        var saturation = max <= 1e-6 ? 0d : delta / max;
        return (hue, saturation, max, a);
    }

    /// <summary>Converts HSV (hue in degrees, saturation and value in [0, 1]) to an RGB color with the given alpha.</summary>
    public static Color HsvToColor(double h, double s, double v, double a = 1d)
    {
        // A C# remainder keeps the sign, so -30 stays -30 here and becomes 330 on the next line.
        h %= 360d;
        if (h < 0) h += 360d;
        s = Clamp01(s);
        v = Clamp01(v);
        a = Clamp01(a);

        var chroma = v * s;
        var x = chroma * (1d - System.Math.Abs(((h / 60d) % 2d) - 1d));
        var m = v - chroma;
        double r1, g1, b1;
        if (h < 60d) { r1 = chroma; g1 = x; b1 = 0d; }
        else if (h < 120d) { r1 = x; g1 = chroma; b1 = 0d; }
        else if (h < 180d) { r1 = 0d; g1 = chroma; b1 = x; }
        else if (h < 240d) { r1 = 0d; g1 = x; b1 = chroma; }
        else if (h < 300d) { r1 = x; g1 = 0d; b1 = chroma; }
        else { r1 = chroma; g1 = 0d; b1 = x; }
        return new Color((float)(r1 + m), (float)(g1 + m), (float)(b1 + m), (float)a);
    }

    /// <summary>Formats a color as "#RRGGBB", adding alpha as "#AARRGGBB" when includeAlpha is true.</summary>
    public static string FormatHex(Color color, bool includeAlpha = false)
    {
        var r = ToByte(color.R);
        var g = ToByte(color.G);
        var b = ToByte(color.B);
        // With alpha the order is alpha first (#AARRGGBB), which matches the 8-digit layout that
        // TryParseHex reads.
        if (!includeAlpha) return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", r, g, b);
        var a = ToByte(color.A);
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}", a, r, g, b);
    }

    /// <summary>Parses "#RGB", "#RRGGBB", and (when allowAlpha) "#AARRGGBB" hex strings into a <paramref name="color"/>.</summary>
    public static bool TryParseHex(string? text, bool allowAlpha, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = text.Trim();
        // Trim leaves at least one character, so s[0] is in range; a lone "#" then fails every
        // length check.
        if (s[0] == '#') s = s[1..];
        if (s.Length == 3)
        {
            // Shorthand doubles each digit: "f80" becomes "ff8800".
            s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
        }
        if (s.Length == 6 && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var six))
        {
            color = Color.FromRgb((byte)(six >> 16), (byte)(six >> 8), (byte)six);
            return true;
        }
        if (s.Length == 8 && allowAlpha && uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var eight))
        {
            color = Color.FromRgba((byte)(eight >> 16), (byte)(eight >> 8), (byte)eight, (byte)(eight >> 24));
            return true;
        }
        return false;
    }

    private static double Clamp01(double value) => value < 0 ? 0 : value > 1 ? 1 : value;

    /// <summary>
    /// Math.Round rounds half to even: 0.5 gives 127.5, which becomes 128.
    /// </summary>
    private static byte ToByte(float value) => (byte)System.Math.Round(Clamp01(value) * 255d);
}
