/*
 * Turns a computed style's transform, scale, rotate, translate and perspective values into
 * Matrix4x4 values in the System.Numerics row-vector convention. GetTransform composes the
 * element's own transform about its origin, and GetChildPerspective builds the projection for its
 * children. To2D and Is2D let callers drop to a Matrix3x2 when nothing 3D remains.
 */
using System.Numerics;

namespace JalleDor.Css.Values;

/// <summary>Computes the absolute transform produced by a computed style.</summary>
public static class CssTransforms
{
    public static bool HasTransform(ComputedStyle style)
    {
        if (style is null)
            throw new System.ArgumentNullException(nameof(style));
        return !style.Transform.IsNone || !style.Translate.IsNone || !style.Rotate.IsNone || !style.Scale.IsNone;
    }

    /// <summary>The UA-row-vector transform around the transform-origin.</summary>
    public static Matrix4x4 GetTransform(ComputedStyle style, Rect referenceBox)
    {
        if (style is null)
            throw new System.ArgumentNullException(nameof(style));
        float w = referenceBox.Width;
        float h = referenceBox.Height;
        var o = style.TransformOrigin;
        // Each origin is resolved against the box size and then offset by the box position, so the
        // matrices share referenceBox's coordinate space.
        float ox = referenceBox.X + o.X.Resolve(w);
        float oy = referenceBox.Y + o.Y.Resolve(h);
        float oz = o.Z;

        // Moving the origin to zero first and back at the end makes every step pivot on it. With
        // row vectors, the transform list acts on a point before scale, rotate and translate do.
        var result = Matrix4x4.CreateTranslation(-ox, -oy, -oz);
        if (!style.Transform.IsNone)
            result = result * style.Transform.ToMatrix(w, h);

        // Specific order from css-transforms: scale, rotate, translate.
        var scale = style.Scale;
        if (!scale.IsNone)
            result = result * Matrix4x4.CreateScale(scale.X, scale.Y, scale.Z);

        var rotate = style.Rotate;
        if (!rotate.IsNone)
            result = result * Rotation3D(rotate.AxisX, rotate.AxisY, rotate.AxisZ, rotate.Angle);

        var translate = style.Translate;
        if (!translate.IsNone)
            result = result * Matrix4x4.CreateTranslation(translate.X.Resolve(w), translate.Y.Resolve(h), translate.Z);

        return result * Matrix4x4.CreateTranslation(ox, oy, oz);
    }

    /// <summary>The child coordinate perspective rooted at perspective-origin.</summary>
    public static Matrix4x4? GetChildPerspective(ComputedStyle style, Rect referenceBox)
    {
        if (style is null)
            throw new System.ArgumentNullException(nameof(style));
        float d = style.Perspective;
        // A negative perspective gives null, and a perspective below 1 is treated as 1. For d =
        // 500, M34 is -0.002, so a point at z = 100 gets w = 0.8, and its x and y grow by 1.25
        // after the divide.
        if (d < 0)
            return null;
        var origin = style.PerspectiveOrigin;
        float ox = referenceBox.X + origin.X.Resolve(referenceBox.Width);
        float oy = referenceBox.Y + origin.Y.Resolve(referenceBox.Height);
        var projection = Matrix4x4.Identity;
        projection.M34 = -1f / System.Math.Max(1f, d);
        return Matrix4x4.CreateTranslation(-ox, -oy, 0f) * projection * Matrix4x4.CreateTranslation(ox, oy, 0f);
    }

    /// <summary>
    /// Keeps only the 2D linear and translation terms. The result is only meaningful when Is2D
    /// holds, and Is2D checks the dropped entries with exact comparisons.
    /// </summary>
    public static Matrix3x2 To2D(in Matrix4x4 m) => new(m.M11, m.M12, m.M21, m.M22, m.M41, m.M42);

    public static bool Is2D(in Matrix4x4 m) =>
        m.M13 == 0 && m.M14 == 0 && m.M23 == 0 && m.M24 == 0 && m.M31 == 0 && m.M32 == 0 && m.M33 == 1 &&
        m.M34 == 0 && m.M43 == 0 && m.M44 == 1;

    internal static Matrix4x4 Rotation3D(float x, float y, float z, float degrees)
    {
        float length = System.MathF.Sqrt(x * x + y * y + z * z);
        // A zero or NaN axis length returns identity instead of dividing by zero. Otherwise the
        // axis is normalized, so (0, 0, 2) becomes (0, 0, 1).
        if (length == 0 || float.IsNaN(length))
            return Matrix4x4.Identity;
        return Matrix4x4.CreateFromAxisAngle(new Vector3(x / length, y / length, z / length), degrees * System.MathF.PI / 180f);
    }
}
