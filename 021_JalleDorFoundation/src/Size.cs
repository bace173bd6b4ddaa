/*
 * A float width and height with value equality. IsEmpty is written as the negation of both extents
 * being positive, so a NaN extent also counts as empty.
 */
namespace JalleDor.Foundation;

/// <summary>A width and height in floating-point units.</summary>
public readonly struct Size : IEquatable<Size>
{
    public Size(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>True when either extent is zero or less.</summary>
    public bool IsEmpty => !(Width > 0 && Height > 0);

    public bool Equals(Size other) => Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is Size s && Equals(s);
    public override int GetHashCode() => HashCode.Combine(Width, Height);
    public static bool operator ==(Size a, Size b) => a.Equals(b);
    public static bool operator !=(Size a, Size b) => !a.Equals(b);
    public override string ToString() => $"{Width}x{Height}";
}
