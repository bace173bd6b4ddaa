/*
 * Represents one transform function as a kind plus generic slots, or as a deferred interpolation
 * between two transform lists at a progress value. The kind decides which slots matter:
 * translations read X, Y and Z, and scales read A, B and C. Rotations read A in degrees, rotate3d
 * takes its axis from B, C and D and its angle from A, skews read A and B, perspective reads A,
 * and the matrix kinds read the float array. ToMatrix turns the slots into a Matrix4x4 that
 * CssTransformList multiplies in reverse order, and ToString writes them back as CSS text.
 */
using System.Numerics;
using System.Text;
using JalleDor.Css.Animation;

namespace JalleDor.Css.Values;

/// <summary>
/// One parsed 〈transform-function〉.
/// </summary>
public sealed class CssTransformFunction : System.IEquatable<CssTransformFunction>
{
    /// <summary>
    /// Six entries, a to f, for Matrix and sixteen row-major entries for Matrix3D. It is null for
    /// other kinds, which the Matrix property exposes as an empty list.
    /// </summary>
    private readonly float[] _matrix;
    /// <summary>
    /// Set only by the interpolation constructor; for every other kind these stay null and zero.
    /// </summary>
    private readonly CssTransformList _from;
    private readonly CssTransformList _to;
    private readonly double _progress;

    internal CssTransformFunction(CssTransformFunctionKind kind, LengthPercentage x, LengthPercentage y, float z, float a, float b, float c, float d, float[] matrix)
    {
        Kind = kind;
        X = x;
        Y = y;
        Z = z;
        A = a;
        B = b;
        C = c;
        D = d;
        _matrix = matrix;
    }

    /// <summary>
    /// Stores both endpoint lists and the progress without multiplying anything. The reference size
    /// that percentages resolve against is only supplied when ToMatrix is called.
    /// </summary>
    internal CssTransformFunction(CssTransformList from, CssTransformList to, double progress)
    {
        Kind = CssTransformFunctionKind.Interpolated;
        _from = from;
        _to = to;
        _progress = progress;
    }

    public CssTransformList InterpolatedFrom => _from;

    public CssTransformList InterpolatedTo => _to;

    public double InterpolatedProgress => _progress;

    public CssTransformFunctionKind Kind { get; }

    public LengthPercentage X { get; }

    public LengthPercentage Y { get; }

    public float Z { get; }

    public float A { get; }

    public float B { get; }

    public float C { get; }

    public float D { get; }

    public System.Collections.Generic.IReadOnlyList<float> Matrix => _matrix ?? System.Array.Empty<float>();

    /// <summary>
    /// An interpolated function counts as 3D when either endpoint list contains a 3D function.
    /// </summary>
    public bool Is3D => Kind switch
    {
        CssTransformFunctionKind.Matrix3D or CssTransformFunctionKind.TranslateZ or CssTransformFunctionKind.Translate3D or CssTransformFunctionKind.ScaleZ or CssTransformFunctionKind.Scale3D or CssTransformFunctionKind.RotateX or CssTransformFunctionKind.RotateY or CssTransformFunctionKind.Rotate3D or CssTransformFunctionKind.Perspective => true,
        CssTransformFunctionKind.Interpolated => TransformInterpolation.Is3D(_from) || TransformInterpolation.Is3D(_to),
        _ => false,
    };

    public Matrix4x4 ToMatrix(float referenceWidth, float referenceHeight)
    {
        switch (Kind)
        {
            case CssTransformFunctionKind.Matrix:
                float[] a = _matrix;
                // matrix(a, b, c, d, e, f) puts a, b and c, d in the first two rows and e, f in
                // the translation row. For example, matrix(1, 0, 0, 1, 10, 20) moves a point by
                // (10, 20).
                return new Matrix4x4(a[0], a[1], 0, 0, a[2], a[3], 0, 0, 0, 0, 1, 0, a[4], a[5], 0, 1);
            case CssTransformFunctionKind.Matrix3D:
                float[] b = _matrix;
                return new Matrix4x4(
                    b[0],  b[1],  b[2],  b[3],
                    b[4],  b[5],  b[6],  b[7],
                    b[8],  b[9],  b[10], b[11],
                    b[12], b[13], b[14], b[15]);
            case CssTransformFunctionKind.Translate:
            case CssTransformFunctionKind.TranslateX:
            case CssTransformFunctionKind.TranslateY:
            case CssTransformFunctionKind.TranslateZ:
            case CssTransformFunctionKind.Translate3D:
                // All five translate kinds share this path, so the axes a kind does not name must
                // hold zero. X resolves against the width and Y against the height.
                return Matrix4x4.CreateTranslation(X.Resolve(referenceWidth), Y.Resolve(referenceHeight), Z);
            case CssTransformFunctionKind.Scale:
            case CssTransformFunctionKind.ScaleX:
            case CssTransformFunctionKind.ScaleY:
            case CssTransformFunctionKind.ScaleZ:
            case CssTransformFunctionKind.Scale3D:
                // The unused factors must be 1 in the same way: scaleX(2) needs B = C = 1, or the
                // other axes are scaled too.
                return Matrix4x4.CreateScale(A, B, C);
            case CssTransformFunctionKind.Rotate:
            case CssTransformFunctionKind.RotateZ:
                // A holds degrees, and π/180 converts it to the radians Matrix4x4 expects; 90
                // becomes about 1.571.
                return Matrix4x4.CreateRotationZ(A * (System.MathF.PI / 180f));
            case CssTransformFunctionKind.RotateX:
                return Matrix4x4.CreateRotationX(A * (System.MathF.PI / 180f));
            case CssTransformFunctionKind.RotateY:
                return Matrix4x4.CreateRotationY(A * (System.MathF.PI / 180f));
            case CssTransformFunctionKind.Rotate3D:
                // Rotation3D normalizes the B, C, D axis and returns identity for a zero axis.
                return CssTransforms.Rotation3D(B, C, D, A);
            case CssTransformFunctionKind.Skew:
            case CssTransformFunctionKind.SkewX:
            case CssTransformFunctionKind.SkewY:
            {
                var skew = Matrix4x4.Identity;
                // With row vectors, M21 = tan(A) adds tan(A)·y to x, and M12 = tan(B) adds
                // tan(B)·x to y. So skewX(45deg) maps (0, 1) to (1, 1).
                skew.M21 = System.MathF.Tan(A * (System.MathF.PI / 180f));
                skew.M12 = System.MathF.Tan(B * (System.MathF.PI / 180f));
                return skew;
            }
            case CssTransformFunctionKind.Interpolated:
                // Both endpoints resolve against the same reference size before
                // InterpolateMatrices blends them at _progress.
                return TransformInterpolation.InterpolateMatrices(_from.ToMatrix(referenceWidth, referenceHeight), _to.ToMatrix(referenceWidth, referenceHeight), _progress);
        }

        // Any kind not handled above is perspective, with its distance in A. Infinity means none
        // and leaves identity. A distance below 1 is raised to 1, so A = 0.5 gives M34 = -1 and A
        // = 500 gives -0.002.
        var result = Matrix4x4.Identity;
        if (!float.IsInfinity(A))
        {
            result.M34 = -1f / System.Math.Max(1f, A);
        }
        return result;
    }

    public bool Equals(CssTransformFunction o)
    {
        if (ReferenceEquals(this, o))
            return true;
        if (o is null || Kind != o.Kind)
            return false;
        // Every slot is compared for every kind, so unused slots must match too.
        if (!X.Equals(o.X) || !Y.Equals(o.Y) || Z != o.Z || A != o.A || B != o.B || C != o.C || D != o.D)
            return false;
        if (Kind == CssTransformFunctionKind.Interpolated)
            return _progress == o._progress && _from.Equals(o._from) && _to.Equals(o._to);
        // A null matrix equals only another null matrix; otherwise the lengths and then each entry
        // must match exactly.
        if (_matrix is null)
            return o._matrix is null;
        if (o._matrix is null || o._matrix.Length != _matrix.Length)
            return false;
        for (int i = 0; i < _matrix.Length; i++)
        {
            if (_matrix[i] != o._matrix[i])
                return false;
        }
        return true;
    }

    public override bool Equals(object obj)
        => obj is CssTransformFunction o && Equals(o);

    /// <summary>
    /// Only Kind, X, A and B feed the hash. It stays consistent with Equals because equal functions
    /// agree on them, and functions that differ only in other slots share a hash.
    /// </summary>
    public override int GetHashCode()
        => HashCodeCompat.Combine((int)Kind, X.GetHashCode(), A.GetHashCode(), B.GetHashCode());

    public override string ToString()
    {
        switch (Kind)
        {
            case CssTransformFunctionKind.Matrix:
            case CssTransformFunctionKind.Matrix3D:
            {
                // Both matrix kinds print every stored entry separated by commas, so the array
                // length decides how many numbers appear.
                var sb = new StringBuilder(Kind == CssTransformFunctionKind.Matrix ? "matrix(" : "matrix3d(");
                int i;
                for (i = 0; i < _matrix.Length; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(Number(_matrix[i]));
                }

                return sb.Append(')').ToString();
            }
            case CssTransformFunctionKind.Translate:
                return "translate(" + X + ", " + Y + ")";
            case CssTransformFunctionKind.TranslateX:
                return "translateX(" + X + ")";
            case CssTransformFunctionKind.TranslateY:
                return "translateY(" + Y + ")";
            case CssTransformFunctionKind.TranslateZ:
                return "translateZ(" + ValueText.Px(Z) + ")";
            case CssTransformFunctionKind.Translate3D:
                return "translate3d(" + X + ", " + Y + ", " + ValueText.Px(Z) + ")";
            case CssTransformFunctionKind.Scale:
                return "scale(" + Number(A) + ", " + Number(B) + ")";
            case CssTransformFunctionKind.ScaleX:
                return "scaleX(" + Number(A) + ")";
            case CssTransformFunctionKind.ScaleY:
                return "scaleY(" + Number(B) + ")";
            case CssTransformFunctionKind.ScaleZ:
                return "scaleZ(" + Number(C) + ")";
            case CssTransformFunctionKind.Scale3D:
                return "scale3d(" + Number(A) + ", " + Number(B) + ", " + Number(C) + ")";
            case CssTransformFunctionKind.Rotate:
                return "rotate(" + Angle(A) + ")";
            case CssTransformFunctionKind.RotateX:
                return "rotateX(" + Angle(A) + ")";
            case CssTransformFunctionKind.RotateY:
                return "rotateY(" + Angle(A) + ")";
            case CssTransformFunctionKind.RotateZ:
                return "rotateZ(" + Angle(A) + ")";
            case CssTransformFunctionKind.Rotate3D:
                return "rotate3d(" + Number(B) + ", " + Number(C) + ", " + Number(D) + ", " + Angle(A) + ")";
            case CssTransformFunctionKind.Skew:
                return "skew(" + Angle(A) + ", " + Angle(B) + ")";
            case CssTransformFunctionKind.SkewX:
                return "skewX(" + Angle(A) + ")";
            case CssTransformFunctionKind.SkewY:
                return "skewY(" + Angle(B) + ")";
            case CssTransformFunctionKind.Interpolated:
            {
                // An interpolated value is resolved with a 0 × 0 reference size. Its sixteen
                // entries are then copied row by row into a Matrix3D function and printed as
                // matrix3d(...).
                Matrix4x4 m = ToMatrix(0, 0);
                return new CssTransformFunction(
                    CssTransformFunctionKind.Matrix3D,
                    default,
                    default,
                    0,
                    0,
                    0,
                    0,
                    0,
                    new[]
                    {
                        m.M11, m.M12, m.M13, m.M14,
                        m.M21, m.M22, m.M23, m.M24,
                        m.M31, m.M32, m.M33, m.M34,
                        m.M41, m.M42, m.M43, m.M44,
                    }).ToString();
            }
            default:
                // Infinity in A prints as perspective(none), matching the identity that ToMatrix
                // returns for it.
                return float.IsInfinity(A) ? "perspective(none)" : "perspective(" + ValueText.Px(A) + ")";
        }
    }

    internal static string Number(float f) => ValueText.Number(f);

    /// <summary>
    /// Angles are stored in degrees, so the unit is appended without conversion.
    /// </summary>
    internal static string Angle(float f) => ValueText.Number(f) + "deg";
}
