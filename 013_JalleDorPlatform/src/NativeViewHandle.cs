/*
 * Two small value types that pass native view data between JalleDor and platform code: a handle
 * paired with an optional text tag, and per-corner radii. Both compare by value through
 * IEquatable, with matching operators and hash codes, so they can serve as dictionary keys.
 */
namespace JalleDor.Platform;

using System;
using System.Runtime.CompilerServices;

/// <summary>Pointer-sized native object handle with an optional tag. Never retain native pointers beyond their documented lifetime.</summary>
public readonly struct NativeViewHandle : IEquatable<NativeViewHandle>
{
    public NativeViewHandle(IntPtr handle, string? tag = null)
    {
        Handle = handle;
        Tag = tag;
    }

    public IntPtr Handle { get; }
    public string? Tag { get; }

    /// <summary>
    /// The default value: a zero handle with a null tag.
    /// </summary>
    public static NativeViewHandle Empty => default;
    /// <summary>
    /// Treats a null tag and an empty tag alike, so a zero handle tagged "" also reports empty.
    /// </summary>
    public bool IsEmpty => Handle == IntPtr.Zero && string.IsNullOrEmpty(Tag);

    /// <summary>
    /// Tags compare ordinally and case-sensitively; here a null tag and an empty tag are not equal.
    /// </summary>
    public bool Equals(NativeViewHandle other) => Handle == other.Handle && string.Equals(Tag, other.Tag, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is NativeViewHandle b && Equals(b);
    public override int GetHashCode() => (Handle.GetHashCode() * 397) ^ (Tag == null ? 0 : StringComparer.Ordinal.GetHashCode(Tag));
    public static bool operator ==(NativeViewHandle left, NativeViewHandle right) => left.Equals(right);
    public static bool operator !=(NativeViewHandle left, NativeViewHandle right) => !left.Equals(right);
    /// <summary>
    /// Formats the handle as uppercase hex: handle 255 with tag "view" gives "view(0xFF)", and
    /// without a tag gives "0xFF".
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Tag) ? $"0x{Handle.ToInt64():X}" : $"{Tag}(0x{Handle.ToInt64():X})";
}

/// <summary>Per-corner radius supplied by JalleDor layout/rendering code. Negative, NaN and infinite values become zero.</summary>
public readonly struct NativeViewCornerRadius : IEquatable<NativeViewCornerRadius>
{
    /// <summary>
    /// Sets all four corners to the same sanitized value.
    /// </summary>
    public NativeViewCornerRadius(float uniform) : this(uniform, uniform, uniform, uniform)
    {
    }

    public NativeViewCornerRadius(float topLeft, float topRight, float bottomRight, float bottomLeft)
    {
        TopLeft = Sanitize(topLeft);
        TopRight = Sanitize(topRight);
        BottomRight = Sanitize(bottomRight);
        BottomLeft = Sanitize(bottomLeft);
    }

    /// <summary>
    /// Infinity needs its own check because it passes v &gt; 0, while NaN already fails it; for
    /// example -3 and NaN become 0, and 4.5 stays 4.5.
    /// </summary>
    private static float Sanitize(float v) => v > 0 && !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0;

    public float TopLeft { get; }
    public float TopRight { get; }
    public float BottomRight { get; }
    public float BottomLeft { get; }
    public static NativeViewCornerRadius Zero => default;
    public bool IsZero => TopLeft == 0 && TopRight == 0 && BottomRight == 0 && BottomLeft == 0;
    public bool Equals(NativeViewCornerRadius other) => TopLeft.Equals(other.TopLeft) && TopRight.Equals(other.TopRight) && BottomRight.Equals(other.BottomRight) && BottomLeft.Equals(other.BottomLeft);
    public override bool Equals(object? obj) => obj is NativeViewCornerRadius b && Equals(b);
    public override int GetHashCode() => (((TopLeft.GetHashCode() * 397) ^ TopRight.GetHashCode()) * 397 ^ BottomRight.GetHashCode()) * 397 ^ BottomLeft.GetHashCode();
    public static bool operator ==(NativeViewCornerRadius left, NativeViewCornerRadius right) => left.Equals(right);
    public static bool operator !=(NativeViewCornerRadius left, NativeViewCornerRadius right) => !left.Equals(right);
    public override string ToString() => $"({TopLeft}, {TopRight}, {BottomRight}, {BottomLeft})";
}
