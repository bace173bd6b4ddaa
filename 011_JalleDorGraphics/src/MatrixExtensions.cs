using System.Numerics;

namespace JalleDor.Graphics;

/// <summary>
/// Scale and translation queries on <see cref="Matrix3x2"/> used when recording and replaying
/// display lists.
/// </summary>
public static class MatrixExtensions
{
    /// <summary>True when the matrix has no rotation or skew (only scale and translation).</summary>
    public static bool IsScaleTranslate(this in Matrix3x2 m) => m.M12 == 0f && m.M21 == 0f;

    /// <summary>
    /// The largest factor by which the matrix stretches a length (its larger singular value).
    /// </summary>
    public static float MaxScale(this in Matrix3x2 m)
    {
        if (m.M12 == 0f && m.M21 == 0f) return MathF.Max(MathF.Abs(m.M11), MathF.Abs(m.M22));
        // Singular values of [a b; c d]: sqrt((s ± sqrt(s² - 4·det²)) / 2) with s the sum of
        // the squared entries.
        float s = m.M11 * m.M11 + m.M12 * m.M12 + m.M21 * m.M21 + m.M22 * m.M22;
        float det = m.M11 * m.M22 - m.M12 * m.M21;
        float disc = MathF.Sqrt(MathF.Max(0f, s * s - 4f * det * det));
        return MathF.Sqrt((s + disc) * 0.5f);
    }

    /// <summary>The geometric mean of the two scale factors: sqrt(|det|).</summary>
    public static float AverageScale(this in Matrix3x2 m)
        => MathF.Sqrt(MathF.Abs(m.M11 * m.M22 - m.M12 * m.M21));

    /// <summary>
    /// Applies a translation before <paramref name="m"/>, in its local space: T(dx, dy) × m.
    /// </summary>
    public static Matrix3x2 PreTranslate(this in Matrix3x2 m, float dx, float dy)
    {
        Matrix3x2 r = m;
        r.M31 += dx * m.M11 + dy * m.M21;
        r.M32 += dx * m.M12 + dy * m.M22;
        return r;
    }
}
