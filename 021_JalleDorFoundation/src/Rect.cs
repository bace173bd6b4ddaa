using System.Numerics;

namespace JalleDor.Foundation;

/// <summary>An axis-aligned rectangle in floating-point units.</summary>
public readonly struct Rect : IEquatable<Rect>
{
    /// <summary>Creates a rectangle from its origin and size.</summary>
    public Rect(float x, float y, float width, float height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    /// <summary>The empty rectangle at the origin.</summary>
    public static Rect Empty => default;

    public float X { get; }
    public float Y { get; }
    public float Width { get; }
    public float Height { get; }
    public float Left => X;
    public float Top => Y;
    public float Right => X + Width;
    public float Bottom => Y + Height;
    public Size Size => new(Width, Height);
    public Point TopLeft => new(X, Y);
    public Point TopRight => new(Right, Y);
    public Point BottomRight => new(Right, Bottom);
    public Point BottomLeft => new(X, Bottom);
    public Point Center => new(X + Width / 2, Y + Height / 2);

    /// <summary>True when the rectangle has no area (or a NaN extent).</summary>
    public bool IsEmpty => !(Width > 0 && Height > 0);

    /// <summary>True when every component is finite.</summary>
    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y) && float.IsFinite(Width) && float.IsFinite(Height);

    /// <summary>Creates a rectangle from its edges.</summary>
    public static Rect FromLTRB(float left, float top, float right, float bottom) => new(left, top, right - left, bottom - top);

    public Rect Offset(float dx, float dy) => new(X + dx, Y + dy, Width, Height);

    /// <summary>Grows every edge outward by <paramref name="amount"/> (negative shrinks).</summary>
    public Rect Inflate(float amount) => new(X - amount, Y - amount, Width + 2 * amount, Height + 2 * amount);

    /// <summary>The overlap of two rectangles; empty when they do not overlap.</summary>
    public Rect Intersect(Rect other)
    {
        float l = Math.Max(X, other.X), t = Math.Max(Y, other.Y);
        float r = Math.Min(Right, other.Right), b = Math.Min(Bottom, other.Bottom);
        return r > l && b > t ? FromLTRB(l, t, r, b) : Empty;
    }

    /// <summary>The smallest rectangle holding both; an empty side is ignored.</summary>
    public Rect Union(Rect other)
    {
        if (IsEmpty) return other;
        if (other.IsEmpty) return this;
        return FromLTRB(Math.Min(X, other.X), Math.Min(Y, other.Y), Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
    }

    public bool Intersects(Rect other) => other.X < Right && X < other.Right && other.Y < Bottom && Y < other.Bottom;

    public bool Contains(Point p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;

    /// <summary>The bounds of this rectangle's four corners after <paramref name="m"/>.</summary>
    public Rect TransformBounds(in Matrix3x2 m)
    {
        if (m.IsIdentity) return this;
        var a = Vector2.Transform(new Vector2(X, Y), m);
        var b = Vector2.Transform(new Vector2(Right, Y), m);
        var c = Vector2.Transform(new Vector2(Right, Bottom), m);
        var d = Vector2.Transform(new Vector2(X, Bottom), m);
        var min = Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
        var max = Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
        return FromLTRB(min.X, min.Y, max.X, max.Y);
    }

    public bool Equals(Rect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
    public override bool Equals(object? obj) => obj is Rect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(X, Y, Width, Height);
    public static bool operator ==(Rect a, Rect b) => a.Equals(b);
    public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
    public override string ToString() => $"{X},{Y},{Width},{Height}";
}
