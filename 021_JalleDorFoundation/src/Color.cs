/*
 * An RGBA colour with four float channels, built from bytes or parsed from hex text, that prints
 * back as eight hex digits.
 */
using System.Globalization;

namespace JalleDor.Foundation;

/// <summary>A straight (not premultiplied) RGBA colour, each channel 0..1.</summary>
public readonly struct Color : IEquatable<Color>
{
    public Color(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    public static Color Black => new(0, 0, 0, 1);
    public static Color White => new(1, 1, 1, 1);
    /// <summary>
    /// The default value has all channels zero, which is transparent black.
    /// </summary>
    public static Color Transparent => default;

    public bool IsOpaque => A >= 1f;
    public bool IsTransparent => A <= 0f;

    public static Color FromRgb(byte r, byte g, byte b) => FromRgba(r, g, b, 255);
    public static Color FromRgba(byte r, byte g, byte b, byte a) => new(r / 255f, g / 255f, b / 255f, a / 255f);

    public Color WithAlpha(float a) => new(R, G, B, a);

    /// <summary>Parses "#rgb", "#rgba", "#rrggbb" or "#rrggbbaa".</summary>
    public static bool TryParse(string? s, out Color color)
    {
        // Short forms double each digit, so "#f80" becomes ff8800. Six-digit input then gets alpha
        // FF, giving 0xFF8800FF and the bytes 255, 136, 0, 255. The '#' is optional and
        // surrounding spaces are trimmed. Any length other than 3, 4, 6 or 8, or non-hex text,
        // returns false and leaves color at default.
        color = default;
        if (s is null) return false;
        var hex = s.Trim();
        if (hex.StartsWith('#')) hex = hex[1..];
        if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
        if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return false;
        if (hex.Length == 6) v = (v << 8) | 0xFF;
        color = FromRgba((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }

    public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override bool Equals(object? obj) => obj is Color c && Equals(c);
    public override int GetHashCode() => HashCode.Combine(R, G, B, A);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public override string ToString()
    {
        // Each channel is clamped to 0..1 and rounded, and alpha is always written, so White
        // prints #FFFFFFFF.
        static int B8(float v) => (int)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
        return $"#{B8(R):X2}{B8(G):X2}{B8(B):X2}{B8(A):X2}";
    }
}
