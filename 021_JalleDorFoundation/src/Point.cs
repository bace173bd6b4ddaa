/*
 * A float 2D point with a length, a transform by a 3x2 matrix through System.Numerics, and
 * subtraction.
 */
using System.Numerics;

namespace JalleDor.Foundation;

/// <summary>A point in floating-point units.</summary>
public readonly struct Point : IEquatable<Point>
{
    public Point(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Point Zero => default;
    public float X { get; }
    public float Y { get; }

    /// <summary>The distance from the origin.</summary>
    public float Length => MathF.Sqrt(X * X + Y * Y);

    /// <summary>
    /// Vector2.Transform applies the full affine matrix, so the matrix's translation moves the
    /// point as well as its scale and rotation.
    /// </summary>
    public Point Transform(Matrix3x2 m) => (Point)Vector2.Transform((Vector2)this, m);

    /// <summary>
    /// Subtraction is the only arithmetic here, so (a - b).Length gives the distance between two
    /// points; (3, 4) minus Zero has length 5.
    /// </summary>
    public static Point operator -(Point a, Point b) => new(a.X - b.X, a.Y - b.Y);
    public static explicit operator Vector2(Point p) => new(p.X, p.Y);
    public static explicit operator Point(Vector2 v) => new(v.X, v.Y);

    public bool Equals(Point other) => X == other.X && Y == other.Y;
    public override bool Equals(object? obj) => obj is Point p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public static bool operator ==(Point a, Point b) => a.Equals(b);
    public static bool operator !=(Point a, Point b) => !a.Equals(b);
    public override string ToString() => $"{X},{Y}";
}
