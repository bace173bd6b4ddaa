/*
 * An integer rectangle for device pixels, which can be rounded outward from a float Rect,
 * intersected, united and converted back.
 */
namespace JalleDor.Foundation;

/// <summary>An axis-aligned rectangle in whole device pixels.</summary>
public readonly struct PixelRect : IEquatable<PixelRect>
{
    public PixelRect(int x, int y, int width, int height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public bool IsEmpty => Width <= 0 || Height <= 0;
    public PixelSize Size => new(Width, Height);

    public static PixelRect FromLTRB(int left, int top, int right, int bottom) => new(left, top, right - left, bottom - top);

    /// <summary>The smallest pixel rectangle that covers <paramref name="r"/>.</summary>
    public static PixelRect RoundOut(Rect r)
    {
        // An empty Rect gives the zero rectangle. Otherwise left and top are floored and right and
        // bottom are raised: a Rect at (0.5, 1.2) sized 2 by 2 becomes X 0, Y 1, width 3, height
        // 3.
        if (r.IsEmpty) return default;
        return FromLTRB((int)MathF.Floor(r.X), (int)MathF.Floor(r.Y), (int)MathF.Ceiling(r.Right), (int)MathF.Ceiling(r.Bottom));
    }

    public PixelRect Intersect(PixelRect other)
    {
        // Rectangles that only touch or do not overlap give the zero rectangle. (0, 0, 10, 10)
        // with (5, 5, 10, 10) gives (5, 5, 5, 5).
        int l = Math.Max(X, other.X), t = Math.Max(Y, other.Y);
        int r = Math.Min(Right, other.Right), b = Math.Min(Bottom, other.Bottom);
        return r > l && b > t ? FromLTRB(l, t, r, b) : default;
    }

    /// <summary>The smallest rectangle holding both; an empty side is ignored.</summary>
    public PixelRect Union(PixelRect other)
    {
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        // The result is the bounding box, so it can cover pixels in neither input, as when the two
        // rectangles sit diagonally apart.
        return FromLTRB(Math.Min(X, other.X), Math.Min(Y, other.Y), Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
    }

    public Rect ToRect() => new(X, Y, Width, Height);

    public bool Equals(PixelRect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is PixelRect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
    public static bool operator ==(PixelRect a, PixelRect b) => a.Equals(b);
    public static bool operator !=(PixelRect a, PixelRect b) => !a.Equals(b);
    public override string ToString() => $"{X},{Y},{Width},{Height}";
}
