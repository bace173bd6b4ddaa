/*
 * A whole-pixel size. FromSize scales a float Size and rounds each side up, so 100 by 50.2 at
 * scale 1.5 becomes 150 by 76.
 */
namespace JalleDor.Foundation;

/// <summary>A width and height in whole device pixels.</summary>
public readonly struct PixelSize : IEquatable<PixelSize>
{
    public PixelSize(int width, int height)
    {
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>The device size of <paramref name="size"/> at <paramref name="scale"/>, rounded up.</summary>
    public static PixelSize FromSize(Size size, double scale)
        => new((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale));

    public bool Equals(PixelSize other) => Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is PixelSize s && Equals(s);
    public override int GetHashCode() => HashCode.Combine(Width, Height);
    public static bool operator ==(PixelSize a, PixelSize b) => a.Equals(b);
    public static bool operator !=(PixelSize a, PixelSize b) => !a.Equals(b);
    public override string ToString() => $"{Width}x{Height}";
}
