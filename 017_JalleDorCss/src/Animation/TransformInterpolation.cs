/*
 * Interpolates, concatenates and accumulates CSS transform lists. Interpolate walks both lists in
 * pairs, padding the shorter one with identity functions, and mixes each matching primitive
 * directly. At the first mismatched pair it passes the remaining tails to InterpolateRest. That
 * method either defers them in one function that keeps both tails, when percentages or earlier
 * deferrals need a reference box, or converts them with ToMatrix and mixes them through Decompose,
 * per-component lerp, quaternion Slerp and Recompose. Matrices use the System.Numerics row-vector
 * layout, with translation in M41–M43. No mutable state is kept between calls.
 */
using System;
using System.Numerics;
using JalleDor.Css.Values;
namespace JalleDor.Css.Animation;
/// <summary>
/// Interpolation of `transform` (css-transforms-1 §11; css-transforms-2 §17.2): per-primitive §11.1 interpolation,
/// discrete flip at 0.5, the §11.2 decomposed interpolation for unmatched pairs, and list addition/accumulation as
/// composition.
/// </summary>
public static class TransformInterpolation
{
    /// <summary>
    /// Cap on how deeply deferred remainders may nest inside each other. InterpolateRest gives up
    /// (returns null, so the caller flips at 50%) once either side already reaches this depth.
    /// </summary>
    private const int MaxDeferredDepth = 8;
    /// <summary>
    /// Pairs functions by index. For example, from translate(10px) to translate(20px) scale(2) at
    /// progress 0.5 gives translate(15px) scale(1.5), because the missing scale on the from side
    /// becomes scale(1,1,1).
    /// </summary>
    public static CssTransformList Interpolate(CssTransformList from, CssTransformList to, double progress)
    {
        if (from == null) throw new ArgumentNullException(nameof(from));
        if (to == null) throw new ArgumentNullException(nameof(to));
        // Equal lists, or none to none, return the from list unchanged, so no new list is built.
        if (from.Equals(to)) return from;
        if (from.IsNone && to.IsNone) return from;
        var a = from.Functions;
        var b = to.Functions;
        // The output has one slot per position of the longer list. A mismatch later shrinks it to
        // the positions actually written.
        int count = Math.Max(a.Count, b.Count);
        var output = new CssTransformFunction[count];
        int written = 0;
        for (int i = 0; i < count; i++)
        {
            // At most one side can be out of range here, since i < max(a.Count, b.Count). A
            // missing from function becomes the identity of the to function's type.
            var fa = i < a.Count ? a[i] : Identity(b[i]);
            // When the to list is shorter, the identity is built from fa, so the pair always
            // shares a primitive unless fa's kind maps to none.
            var fb = i < b.Count ? b[i] : Identity(fa);
            var primitive = InterpolatePrimitive(fa, fb, progress);
            // A null result means the two functions are different primitives, or their kind maps
            // to no primitive.
            if (primitive != null) { output[written++] = primitive; continue; }
            // Different (or non-primitive) functions at this position — interpolate the rest of the lists as
            // decomposed matrices (§11.2).
            var fromRest = Slice(from, i);
            // Both tails start at the same index i. Either may be empty, in which case Slice
            // returns CssTransformList.None.
            var toRest = Slice(to, i);
            var rest = InterpolateRest(fromRest, toRest, progress);
            if (rest == null)
            {
                // No valid interpolation (e.g. a non-invertible matrix in the list) — flip at 50%, it does not
                // abort the transition.
                return progress < 0.5 ? from : to;
            }
            // The single rest function takes slot i. The result has i + 1 functions, and the
            // resize drops the unused slots at the end.
            output[written++] = rest;
            Array.Resize(ref output, written);
            return new CssTransformList(output);
        }
        // Reached only when every position matched, so every slot was filled and the array needs
        // no resize.
        return new CssTransformList(output);
    }
    /// <summary>Concatenation — the functions of a followed by the functions of b (order matters: translate(10px) then
    /// rotate(45deg) differs from rotate then translate).</summary>
    public static CssTransformList Concat(CssTransformList a, CssTransformList b)
    {
        // A none list is the neutral element, so the other list is returned as it is, with no
        // copy.
        if (a.IsNone) return b;
        if (b.IsNone) return a;
        // The result has exactly a.Count + b.Count functions, in order: a's first, then b's.
        var output = new CssTransformFunction[a.Functions.Count + b.Functions.Count];
        int n = 0;
        foreach (var f in a.Functions) output[n++] = f;
        foreach (var f in b.Functions) output[n++] = f;
        return new CssTransformList(output);
    }
    /// <summary>css-transforms-2 §17: accumulation (underlying + new): for lists of equal length, matching translates add,
    /// scales add around the neutral 1, rotations about the same axis add angles, skews add; anything else falls back to
    /// concatenation.</summary>
    public static CssTransformList Accumulate(CssTransformList a, CssTransformList b)
    {
        if (a.IsNone) return b;
        if (b.IsNone) return a;
        if (a.Functions.Count != b.Functions.Count) return Concat(a, b);
        var output = new CssTransformFunction[a.Functions.Count];
        for (int i = 0; i < output.Length; i++)
        {
            var fa = a.Functions[i];
            var fb = b.Functions[i];
            var primitive = PrimitiveOf(fa.Kind);
            // Matrix pairs and kinds that map to no primitive always concatenate, as do pairs of
            // different primitives.
            if (primitive != PrimitiveOf(fb.Kind) || primitive == Primitive.None || primitive == Primitive.Matrix)
                return Concat(a, b);      // different primitives / matrices concatenate
            switch (primitive)
            {
                case Primitive.Translate:
                    // Adds the x and y lengths with weight 1 each and adds z. The kind widens
                    // through Merge; for example, translateX plus translateZ gives translate3d.
                    output[i] = Make(Merge(fa.Kind, fb.Kind),
                        CssInterpolation.Combine(fa.X, 1, fb.X, 1), CssInterpolation.Combine(fa.Y, 1, fb.Y, 1), fa.Z + fb.Z,
                        0, 0, 0, 0);
                    break;
                // Example: scale(2) accumulated with scale(3) gives (2 − 1) + (3 − 1) + 1 = 4 per
                // component.
                case Primitive.Scale:       // neutral 1 → accumulate (sa - 1) + (sb - 1) + 1 per component
                    output[i] = Make(Merge(fa.Kind, fb.Kind), default, default, 0,
                        fa.A + fb.A - 1, fa.B + fb.B - 1, fa.C + fb.C - 1, 0); break;
                case Primitive.Skew:
                    // Both skew angles add. Merge always yields the generic skew kind for a skew
                    // pair.
                    output[i] = Make(Merge(fa.Kind, fb.Kind), default, default, 0, fa.A + fb.A, fa.B + fb.B, 0, 0); break;
                case Primitive.Rotate:
                    // Rotations about different axes cannot add their angles, so the whole lists
                    // concatenate.
                    if (!SameRotationAxis(fa, fb)) return Concat(a, b);
                    // Keeps a's kind and axis (B, C, D) and adds only the angles. For example,
                    // rotate(30deg) plus rotateZ(60deg) gives rotate(90deg).
                    output[i] = Make(fa.Kind, default, default, 0, fa.A + fb.A, fa.B, fa.C, fa.D); break;
                default: return Concat(a, b);   // Perspective → concatenate
            }
        }
        return new CssTransformList(output);
    }
    /// <summary>
    /// True when any function in the list reports itself as 3D. An empty list gives false.
    /// </summary>
    internal static bool Is3D(CssTransformList list)
    {
        foreach (var f in list.Functions)
            if (f.Is3D) return true;
        return false;
    }
    /// <summary>
    /// Groups the specific kinds into the families that can be paired for interpolation. Any kind
    /// not listed, such as the deferred Interpolated kind, maps to None and never pairs.
    /// </summary>
    private static Primitive PrimitiveOf(CssTransformFunctionKind k)
    {
        switch (k)
        {
            case CssTransformFunctionKind.Translate: case CssTransformFunctionKind.TranslateX: case CssTransformFunctionKind.TranslateY:
            case CssTransformFunctionKind.TranslateZ: case CssTransformFunctionKind.Translate3D: return Primitive.Translate;
            case CssTransformFunctionKind.Scale: case CssTransformFunctionKind.ScaleX: case CssTransformFunctionKind.ScaleY:
            case CssTransformFunctionKind.ScaleZ: case CssTransformFunctionKind.Scale3D: return Primitive.Scale;
            case CssTransformFunctionKind.Rotate: case CssTransformFunctionKind.RotateX: case CssTransformFunctionKind.RotateY:
            case CssTransformFunctionKind.RotateZ: case CssTransformFunctionKind.Rotate3D: return Primitive.Rotate;
            case CssTransformFunctionKind.Skew: case CssTransformFunctionKind.SkewX: case CssTransformFunctionKind.SkewY: return Primitive.Skew;
            case CssTransformFunctionKind.Perspective: return Primitive.Perspective;
            case CssTransformFunctionKind.Matrix: case CssTransformFunctionKind.Matrix3D: return Primitive.Matrix;
            default: return Primitive.None;
        }
    }
    /// <summary>
    /// Only the kinds listed here count as 3D for Merge. RotateZ, for example, is not among them,
    /// so rotate paired with rotateZ merges to plain rotate.
    /// </summary>
    private static bool Is3DKind(CssTransformFunctionKind k) => k is CssTransformFunctionKind.Matrix3D or CssTransformFunctionKind.TranslateZ
        or CssTransformFunctionKind.Translate3D or CssTransformFunctionKind.ScaleZ or CssTransformFunctionKind.Scale3D
        or CssTransformFunctionKind.RotateX or CssTransformFunctionKind.RotateY or CssTransformFunctionKind.Rotate3D;
    /// <summary>The kind of an interpolated pair of the same primitive: equal kinds stay; otherwise the generic 2D form,
    /// or its 3D form when either side is 3D.</summary>
    private static CssTransformFunctionKind Merge(CssTransformFunctionKind a, CssTransformFunctionKind b)
    {
        if (a == b) return a;
        bool any3D = Is3DKind(a) || Is3DKind(b);
        switch (PrimitiveOf(a))
        {
            case Primitive.Translate: return any3D ? CssTransformFunctionKind.Translate3D : CssTransformFunctionKind.Translate;
            case Primitive.Scale: return any3D ? CssTransformFunctionKind.Scale3D : CssTransformFunctionKind.Scale;
            case Primitive.Rotate: return any3D ? CssTransformFunctionKind.Rotate3D : CssTransformFunctionKind.Rotate;
            case Primitive.Skew: return CssTransformFunctionKind.Skew;
            // Reached only for perspective and matrix pairs, and both sides of a matched pair
            // share a's primitive, so a's kind is kept.
            default: return a;
        }
    }
    private static CssTransformFunction Make(CssTransformFunctionKind kind, LengthPercentage x, LengthPercentage y, float z,
        float a, float b, float c, float d)
        => new CssTransformFunction(kind, x, y, z, a, b, c, d, null);
    private static CssTransformFunction MakeMatrix(in Matrix4x4 m)
    {
        // A matrix that passes Is2DAffine collapses to matrix(a, b, c, d, e, f); anything else
        // keeps all sixteen values in row-major order.
        if (!Is2DAffine(m))
            return new CssTransformFunction(CssTransformFunctionKind.Matrix3D, default, default, 0, 0, 0, 0, 0,
                new float[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24, m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 });
        // The six 2D values come from M11, M12, M21, M22 and the translation row M41, M42. For
        // example, a 2D translation of 10px in x becomes matrix(1, 0, 0, 1, 10, 0).
        return new CssTransformFunction(CssTransformFunctionKind.Matrix, default, default, 0, 0, 0, 0, 0,
            new float[] { m.M11, m.M12, m.M21, m.M22, m.M41, m.M42 });
    }
    /// <summary>
    /// Uses exact equality, so a tiny nonzero z term left by float rounding still produces
    /// matrix3d.
    /// </summary>
    private static bool Is2DAffine(in Matrix4x4 m)
        => m.M13 == 0 && m.M14 == 0 && m.M23 == 0 && m.M24 == 0
           && m.M31 == 0 && m.M32 == 0 && m.M33 == 1 && m.M34 == 0
           && m.M43 == 0 && m.M44 == 1;
    /// <summary>The identity of the same function type.</summary>
    private static CssTransformFunction Identity(CssTransformFunction f)
    {
        switch (PrimitiveOf(f.Kind))
        {
            case Primitive.Translate: return Make(f.Kind, default, default, 0, 0, 0, 0, 0);
            case Primitive.Scale: return Make(f.Kind, default, default, 0, 1, 1, 1, 0);
            // Keeps f's axis with a zero angle, so SameRotationAxis holds and the angle alone
            // interpolates from 0.
            case Primitive.Rotate: return Make(f.Kind, default, default, 0, 0, f.B, f.C, f.D);
            case Primitive.Skew: return Make(f.Kind, default, default, 0, 0, 0, 0, 0);
            // The neutral perspective is ∞ (infinite depth). The ∞ start does not collapse linear interpolation because
            // perspective interpolates in the reciprocal and clamps finite results up to 1px.
            case Primitive.Perspective: return Make(f.Kind, default, default, 0, float.PositiveInfinity, 0, 0, 0);
            default:
                // Matrix kinds, and kinds that map to no primitive, pad with the identity matrix.
                // It is 2D affine, so MakeMatrix emits the six-value matrix form.
                var m = Matrix4x4.Identity;
                return MakeMatrix(m);
        }
    }
    /// <summary>
    /// rotateX and rotateY have fixed axes and rotate3d reads its axis from B, C and D. Every other
    /// kind, including rotate and rotateZ, falls to the z axis.
    /// </summary>
    private static void RotationAxis(CssTransformFunction f, out double x, out double y, out double z)
    {
        switch (f.Kind)
        {
            case CssTransformFunctionKind.RotateX: x = 1; y = 0; z = 0; break;
            case CssTransformFunctionKind.RotateY: x = 0; y = 1; z = 0; break;
            case CssTransformFunctionKind.Rotate3D: x = f.B; y = f.C; z = f.D; break;
            default: x = 0; y = 0; z = 1; break;
        }
    }
    /// <summary>
    /// Compares unit axes, so (0,0,2) matches rotateZ while (0,0,−1) does not. Two zero-length axes
    /// count as the same; a zero axis never matches a nonzero one.
    /// </summary>
    private static bool SameRotationAxis(CssTransformFunction a, CssTransformFunction b)
    {
        RotationAxis(a, out double ax, out double ay, out double az);
        RotationAxis(b, out double bx, out double by, out double bz);
        double la = Math.Sqrt(ax * ax + ay * ay + az * az);
        double lb = Math.Sqrt(bx * bx + by * by + bz * bz);
        if (la == 0 || lb == 0) return la == lb;
        double dx = ax / la - bx / lb, dy = ay / la - by / lb, dz = az / la - bz / lb;
        // The squared distance between the unit axes must be below 1e-12, a distance of about
        // 1e-6.
        return dx * dx + dy * dy + dz * dz < 1e-12;
    }
    /// <summary>
    /// Linear mix of a and b at p, passed through CalcMath.Finite before it is stored as a float
    /// component.
    /// </summary>
    private static float L(double a, double b, double p) => CalcMath.Finite(a + (b - a) * p);
    private static CssTransformFunction? InterpolatePrimitive(CssTransformFunction a, CssTransformFunction b, double p)
    {
        var primitive = PrimitiveOf(a.Kind);
        // Returns null for different primitives or an unpaired kind, which tells Interpolate to
        // switch to the decomposed rest path.
        if (primitive != PrimitiveOf(b.Kind) || primitive == Primitive.None) return null;
        var kind = Merge(a.Kind, b.Kind);
        switch (primitive)
        {
            // Lengths (percentages stay as percentages) and translate3d's z interpolate linearly; the perspective
            // length is interpolated in the reciprocal and recombined (the identity ∞ preserves exact endpoints).
            case Primitive.Translate:
                // The false argument goes to CssInterpolation.LerpLength for both x and y; z mixes
                // as a plain number.
                return Make(kind, CssInterpolation.LerpLength(a.X, b.X, p, false), CssInterpolation.LerpLength(a.Y, b.Y, p, false), L(a.Z, b.Z, p), 0, 0, 0, 0);
            case Primitive.Scale:
                return Make(kind, default, default, 0, L(a.A, b.A, p), L(a.B, b.B, p), L(a.C, b.C, p), 0);
            case Primitive.Skew:
                return Make(kind, default, default, 0, L(a.A, b.A, p), L(a.B, b.B, p), 0, 0);
            case Primitive.Perspective:
                // Works in the reciprocal 1/d, with infinity as 0 and d clamped to at least 1. For
                // example, from the identity (∞) to perspective(100px) at 0.5 gives r = 0.005,
                // which is 200px.
                double ra = float.IsInfinity(a.A) ? 0 : 1.0 / Math.Max(1.0, a.A);
                double rb = float.IsInfinity(b.A) ? 0 : 1.0 / Math.Max(1.0, b.A);
                double r = ra + (rb - ra) * p;
                // A reciprocal of zero or below maps back to infinite depth; otherwise the length
                // is clamped up to at least 1.
                return Make(kind, default, default, 0, r <= 0 ? float.PositiveInfinity : CalcMath.Finite(Math.Max(1.0, 1.0 / r)), 0, 0, 0);
            case Primitive.Rotate:
                // Same axis → interpolate angles; otherwise quaternion slerp (shortest arc).
                if (SameRotationAxis(a, b))
                {
                    // Takes the axis from whichever side already has the merged kind, so the
                    // stored axis fields fit the kind; a is the fallback when neither does.
                    RotationAxis(a.Kind == kind ? a : (b.Kind == kind ? b : a), out double cx, out double cy, out double cz);
                    return Make(kind, default, default, 0, L(a.A, b.A, p), (float)cx, (float)cy, (float)cz);
                }
                RotationAxis(a, out double ax, out double ay, out double az);
                RotationAxis(b, out double bx, out double by, out double bz);
                var qa = AxisAngleToQuaternion(ax, ay, az, a.A);
                var qb = AxisAngleToQuaternion(bx, by, bz, b.A);
                // Example: from the identity to rotateZ(90deg) at 0.5, the quaternions (0,0,0,1)
                // and (0,0,0.7071,0.7071) slerp to (0,0,0.3827,0.9239), which is 45deg about z.
                var q = Slerp(qa, qb, p);
                QuaternionToAxisAngle(q, out double sx, out double sy, out double sz, out double degrees);
                // The result is always rotate3d, because the slerped axis need not line up with
                // either input's kind.
                return Make(CssTransformFunctionKind.Rotate3D, default, default, 0, CalcMath.Finite(degrees), (float)sx, (float)sy, (float)sz);
            default:
                // matrix and matrix3d: interpolated as decomposed 4x4 matrices.
                var ma = a.ToMatrix(0, 0);
                var mb = b.ToMatrix(0, 0);
                return MakeMatrix(InterpolateMatrices(ma, mb, p));
        }
    }
    private static CssTransformList Slice(CssTransformList list, int start)
    {
        // A start at or past the end yields none, which Interpolate uses when one list is shorter
        // than the mismatch index.
        int n = list.Functions.Count - start;
        if (n <= 0) return CssTransformList.None;
        var output = new CssTransformFunction[n];
        for (int i = 0; i < n; i++) output[i] = list.Functions[start + i];
        return new CssTransformList(output);
    }
    /// <summary>True when the list can only be resolved with a concrete reference box (a percent translate or a deferred
    /// Interpolated remainder); lists without them decompose geometry-free.</summary>
    private static bool DependsOnReferenceBox(CssTransformList list)
    {
        foreach (var f in list.Functions)
        {
            if (f.Kind == CssTransformFunctionKind.Interpolated) return true;
            // A translate counts when either its x or its y length is not fixed.
            if (PrimitiveOf(f.Kind) == Primitive.Translate && (!f.X.IsFixed || !f.Y.IsFixed)) return true;
        }
        return false;
    }
    /// <summary>The deepest Interpolated remainder in a list (0 when there are none) — bounds the nesting so repeated
    /// deferral cannot recurse without end.</summary>
    private static int DeferredDepth(CssTransformList list, int depth)
    {
        // Walks both stored remainders of each deferred function. The result is the deepest
        // nesting level found, for example 2 for a deferral inside another deferral.
        int best = depth;
        // Stops descending once depth passes the cap. That bounds the walk even for deeply nested
        // deferrals, and the returned value is still at or above the cap, so InterpolateRest
        // rejects the list.
        if (depth > MaxDeferredDepth) return depth;
        foreach (var f in list.Functions)
            if (f.Kind == CssTransformFunctionKind.Interpolated)
                best = Math.Max(best, Math.Max(DeferredDepth(f.InterpolatedFrom, depth + 1), DeferredDepth(f.InterpolatedTo, depth + 1)));
        return best;
    }
    /// <summary>The §11.2 rest interpolation: decompose both sides to matrices and interpolate component-wise; null when
    /// no valid decomposition exists (the caller flips at 50%).</summary>
    private static CssTransformFunction? InterpolateRest(CssTransformList a, CssTransformList b, double p)
    {
        // Either side needing a reference box defers both, since ToMatrix(0, 0) could not resolve
        // percentages or nested remainders yet.
        if (DependsOnReferenceBox(a) || DependsOnReferenceBox(b))
        {
            // Bounded deferral: past MaxDeferredDepth the rest is treated as non-interpolable (flip at 50%).
            if (Math.Max(DeferredDepth(a, 0), DeferredDepth(b, 0)) >= MaxDeferredDepth) return null;
            // Keep both remainders for resolution once the reference box is known.
            return new CssTransformFunction(a, b, p);
        }
        var ma = a.ToMatrix(0, 0);
        var mb = b.ToMatrix(0, 0);
        // Checks decomposability before mixing. InterpolateMatrices would flip on its own, but
        // only between the two tail matrices; returning null here instead flips the whole lists in
        // Interpolate.
        if (!Decompose(ma, out _) || !Decompose(mb, out _)) return null;
        var m = InterpolateMatrices(ma, mb, p);
        return MakeMatrix(m);
    }
    /// <summary>§11.2: decompose both matrices, interpolate translate/scale/skew/perspective and the unit quaternion
    /// (shortest arc) componentwise, and recompose. When either side cannot be decomposed (non-finite, singular or a zero
    /// w component) the result flips at 50%.</summary>
    public static Matrix4x4 InterpolateMatrices(Matrix4x4 from, Matrix4x4 to, double progress)
    {
        // A matrix that cannot be decomposed (zero M44, a non-finite value or a singular upper
        // part) makes the result jump to the matching endpoint at progress 0.5.
        if (!Decompose(from, out var da) || !Decompose(to, out var db))
            return progress < 0.5 ? from : to;
        double p = progress;
        // Translation, scale, the three skews and the four perspective terms mix linearly. Only
        // the rotation uses Slerp, which takes the shorter arc.
        var d = new Decomposed
        {
            TX = da.TX + (db.TX - da.TX) * p,
            TY = da.TY + (db.TY - da.TY) * p,
            TZ = da.TZ + (db.TZ - da.TZ) * p,
            SX = da.SX + (db.SX - da.SX) * p,
            SY = da.SY + (db.SY - da.SY) * p,
            SZ = da.SZ + (db.SZ - da.SZ) * p,
            SkewXY = da.SkewXY + (db.SkewXY - da.SkewXY) * p,
            SkewXZ = da.SkewXZ + (db.SkewXZ - da.SkewXZ) * p,
            SkewYZ = da.SkewYZ + (db.SkewYZ - da.SkewYZ) * p,
            PX = da.PX + (db.PX - da.PX) * p,
            PY = da.PY + (db.PY - da.PY) * p,
            PZ = da.PZ + (db.PZ - da.PZ) * p,
            PW = da.PW + (db.PW - da.PW) * p,
            Q = Slerp(da.Q, db.Q, p)
        };
        return Recompose(d);
    }
    /// <summary>
    /// A rotation quaternion: X, Y and Z hold the axis scaled by sin(angle/2), and W holds
    /// cos(angle/2).
    /// </summary>
    internal readonly struct Quat
    {
        public readonly double X, Y, Z, W;
        public Quat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }
    }
    /// <summary>
    /// The parts Decompose extracts: translation T, scale S, three shear factors, a four-term
    /// perspective P (PW is 1 when there is none) and the rotation Q.
    /// </summary>
    internal struct Decomposed
    {
        public double TX, TY, TZ;
        public double SX, SY, SZ;
        public double SkewXY, SkewXZ, SkewYZ;
        public double PX, PY, PZ, PW;
        public Quat Q;
    }
    /// <summary>Row-vector decomposition into perspective, translation, scale, skew and rotation; false for a singular
    /// matrix or a non-finite component.</summary>
    internal static bool Decompose(in Matrix4x4 matrix, out Decomposed result)
    {
        // Copies the matrix into doubles in the same row order, so translation sits in row 3 and
        // the perspective terms in column 3.
        result = default;
        var m = new double[,] {
            { matrix.M11, matrix.M12, matrix.M13, matrix.M14 },
            { matrix.M21, matrix.M22, matrix.M23, matrix.M24 },
            { matrix.M31, matrix.M32, matrix.M33, matrix.M34 },
            { matrix.M41, matrix.M42, matrix.M43, matrix.M44 } };
        if (m[3, 3] == 0 || !IsFinite(m)) return false;
        double w = m[3, 3];
        // Divides every element by M44 so it becomes 1; a zero M44 was already rejected.
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) m[i, j] /= w;
        var u = (double[,])m.Clone();
        // u is the matrix with its perspective column cleared to (0,0,0,1). Its determinant near
        // zero (below 1e-12) means a flattened transform, which cannot be decomposed.
        for (int i = 0; i < 3; i++) u[i, 3] = 0;
        u[3, 3] = 1;
        double det = Determinant(u);
        if (Math.Abs(det) < 1e-12) return false;
        // Perspective terms are solved only when column 3 carries any; otherwise PX..PZ stay 0 and
        // PW becomes 1.
        if (m[0, 3] != 0 || m[1, 3] != 0 || m[2, 3] != 0)
        {
            var rhs = new[] { m[0, 3], m[1, 3], m[2, 3], m[3, 3] };
            // Multiplies the inverse of u by the column-3 vector. The inversion goes through float
            // Matrix4x4.Invert, and its failure also rejects the matrix.
            if (!Invert(u, out var inv)) return false;
            result.PX = inv[0, 0] * rhs[0] + inv[0, 1] * rhs[1] + inv[0, 2] * rhs[2] + inv[0, 3] * rhs[3];
            result.PY = inv[1, 0] * rhs[0] + inv[1, 1] * rhs[1] + inv[1, 2] * rhs[2] + inv[1, 3] * rhs[3];
            result.PZ = inv[2, 0] * rhs[0] + inv[2, 1] * rhs[1] + inv[2, 2] * rhs[2] + inv[2, 3] * rhs[3];
            result.PW = inv[3, 0] * rhs[0] + inv[3, 1] * rhs[1] + inv[3, 2] * rhs[2] + inv[3, 3] * rhs[3];
        }
        else result.PW = 1;
        // Row-vector layout: the translation is the bottom row. For example, a translation of 10px
        // in x has M41 = 10, so TX = 10.
        result.TX = m[3, 0];
        result.TY = m[3, 1];
        result.TZ = m[3, 2];
        // The three rows of the upper 3×3 block are split into scale, shear and rotation by
        // Gram–Schmidt: each row is made orthogonal to the earlier ones and then normalized.
        var r = new[] { m[0, 0], m[0, 1], m[0, 2] };
        var s = new[] { m[1, 0], m[1, 1], m[1, 2] };
        var t = new[] { m[2, 0], m[2, 1], m[2, 2] };
        result.SX = Length(r);
        Normalize(r);
        // The shear between x and y is the projection of row s onto the unit row r. It is then
        // removed from s and divided by SY, so it is stored as a ratio relative to the y scale.
        result.SkewXY = Dot(r, s);
        Combine(s, r, 1, -result.SkewXY);
        result.SY = Length(s);
        Normalize(s);
        if (result.SY != 0) result.SkewXY /= result.SY;
        result.SkewXZ = Dot(r, t);
        Combine(t, r, 1, -result.SkewXZ);
        result.SkewYZ = Dot(s, t);
        Combine(t, s, 1, -result.SkewYZ);
        result.SZ = Length(t);
        Normalize(t);
        // The xz and yz shears are divided by SZ only when SZ is nonzero; a zero scale leaves them
        // unscaled.
        if (result.SZ != 0) { result.SkewXZ /= result.SZ; result.SkewYZ /= result.SZ; }
        var pdum = Cross(s, t);
        // A negative triple product means the basis is mirrored. Negating all three scales and
        // rows restores a proper rotation, so the quaternion below stays valid.
        if (Dot(r, pdum) < 0)
        {
            result.SX = -result.SX;
            result.SY = -result.SY;
            result.SZ = -result.SZ;
            for (int i = 0; i < 3; i++) { r[i] = -r[i]; s[i] = -s[i]; t[i] = -t[i]; }
        }
        // Quaternion magnitudes come from the diagonal of the rotation rows; negative rounding
        // noise is clamped to 0 before the square root. The identity gives (0, 0, 0, 1).
        double qx = 0.5 * Math.Sqrt(Math.Max(1 + r[0] - s[1] - t[2], 0));
        double qy = 0.5 * Math.Sqrt(Math.Max(1 - r[0] + s[1] - t[2], 0));
        double qz = 0.5 * Math.Sqrt(Math.Max(1 - r[0] - s[1] + t[2], 0));
        double qw = 0.5 * Math.Sqrt(Math.Max(1 + r[0] + s[1] + t[2], 0));
        // Signs of x, y and z come from the antisymmetric off-diagonal pairs; W is always kept
        // non-negative.
        if (t[1] > s[2]) qx = -qx;
        if (r[2] > t[0]) qy = -qy;
        if (s[0] > r[1]) qz = -qz;
        result.Q = new Quat(qx, qy, qz, qw);
        return true;
    }
    /// <summary>Recomposition (§11.2): perspective × translation × rotation × skews, then the scale per column; the result
    /// is transposed into the row-vector layout and near-zero components snap to exact zero to keep axis-aligned
    /// matrices from drifting by a ULP.</summary>
    internal static Matrix4x4 Recompose(in Decomposed d)
    {
        // Snaps values below 1e-7 in magnitude to exactly 0 after narrowing to float.
        static float F(double v) { float f = CalcMath.Finite(v); return MathF.Abs(f) < 1e-7f ? 0f : f; }
        // These helper matrices use the column-vector layout, with translation in column 3 and
        // perspective in row 3. The final constructor transposes them back.
        var p = Identity4();
        p[3, 0] = d.PX;
        p[3, 1] = d.PY;
        p[3, 2] = d.PZ;
        p[3, 3] = d.PW;
        var t = Identity4();
        t[0, 3] = d.TX;
        t[1, 3] = d.TY;
        t[2, 3] = d.TZ;
        var m = Multiply(p, t);
        double qx = d.Q.X, qy = d.Q.Y, qz = d.Q.Z, qw = d.Q.W;
        var rot = Identity4();
        rot[0, 0] = 1 - 2 * (qy * qy + qz * qz);
        rot[0, 1] = 2 * (qx * qy - qz * qw);
        rot[0, 2] = 2 * (qx * qz + qy * qw);
        rot[1, 0] = 2 * (qx * qy + qz * qw);
        rot[1, 1] = 1 - 2 * (qx * qx + qz * qz);
        rot[1, 2] = 2 * (qy * qz - qx * qw);
        rot[2, 0] = 2 * (qx * qz - qy * qw);
        rot[2, 1] = 2 * (qy * qz + qx * qw);
        rot[2, 2] = 1 - 2 * (qx * qx + qy * qy);
        m = Multiply(m, rot);
        // Shears are applied in the order yz, xz, xy, and only when nonzero. A zero shear skips
        // the multiply.
        if (d.SkewYZ != 0) { var sk = Identity4(); sk[1, 2] = d.SkewYZ; m = Multiply(m, sk); }
        if (d.SkewXZ != 0) { var sk = Identity4(); sk[0, 2] = d.SkewXZ; m = Multiply(m, sk); }
        if (d.SkewXY != 0) { var sk = Identity4(); sk[0, 1] = d.SkewXY; m = Multiply(m, sk); }
        var sdiag = new[] { d.SX, d.SY, d.SZ };
        // Scaling each column j by the j-th scale equals multiplying on the right by the diagonal
        // scale matrix.
        for (int j = 0; j < 3; j++)
            for (int rc = 0; rc < 4; rc++)
                m[rc, j] *= sdiag[j];
        // The column-vector element [r, c] is passed as M(c+1)(r+1); for example, the translation
        // t[0,3] lands in M41.
        return new Matrix4x4(F(m[0, 0]), F(m[1, 0]), F(m[2, 0]), F(m[3, 0]),
                             F(m[0, 1]), F(m[1, 1]), F(m[2, 1]), F(m[3, 1]),
                             F(m[0, 2]), F(m[1, 2]), F(m[2, 2]), F(m[3, 2]),
                             F(m[0, 3]), F(m[1, 3]), F(m[2, 3]), F(m[3, 3]));
    }
    /// <summary>
    /// A zero axis returns the identity quaternion. Dividing the sine by the axis length normalizes
    /// the axis; for example, 90deg about (0,0,2) gives (0, 0, 0.7071, 0.7071).
    /// </summary>
    internal static Quat AxisAngleToQuaternion(double x, double y, double z, double degrees)
    {
        double len = Math.Sqrt(x * x + y * y + z * z);
        if (len == 0) return new Quat(0, 0, 0, 1);
        double half = degrees * Math.PI / 360.0;
        double sin = Math.Sin(half) / len;
        return new Quat(x * sin, y * sin, z * sin, Math.Cos(half));
    }
    internal static void QuaternionToAxisAngle(in Quat q, out double x, out double y, out double z, out double degrees)
    {
        // Clamps W into [−1, 1] so Acos and the square root stay defined despite rounding. The
        // angle is then in [0, 360] degrees.
        double w = Math.Max(-1, Math.Min(1, q.W));
        double sw = Math.Sqrt(Math.Max(0, 1 - w * w));
        degrees = 2 * Math.Acos(w) * 180.0 / Math.PI;
        // A near-zero sine means no usable axis, so the result is reported as 0deg about z rather
        // than dividing by almost nothing.
        if (sw < 1e-9) { x = 0; y = 0; z = 1; degrees = 0; return; }
        x = q.X / sw;
        y = q.Y / sw;
        z = q.Z / sw;
    }
    /// <summary>
    /// Hamilton product a·b: the vector part is a.W·b + b.W·a + a×b, and W is a.W·b.W minus the dot
    /// product of the vector parts.
    /// </summary>
    internal static Quat Multiply(in Quat a, in Quat b)
        => new Quat(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                    a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                    a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                    a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    internal static Quat Slerp(in Quat a0, in Quat b, double p)
    {
        var a = a0;
        double dot = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        // q and −q are the same rotation. Negating a when the dot product is negative makes the
        // interpolation take the shorter arc.
        if (dot < 0) { a = new Quat(-a.X, -a.Y, -a.Z, -a.W); dot = -dot; }
        dot = Math.Min(1, dot);
        // For nearly identical quaternions the sine below is almost 0, so a plain component lerp
        // is used instead; it is not renormalized.
        if (dot >= 0.999999999999)
            return new Quat(a.X + (b.X - a.X) * p, a.Y + (b.Y - a.Y) * p, a.Z + (b.Z - a.Z) * p, a.W + (b.W - a.W) * p);
        double angle = Math.Acos(dot);
        // sb equals sin(pθ)/sin θ and ca equals sin((1−p)θ)/sin θ, written through cos θ = dot;
        // these are the standard slerp weights.
        double sb = Math.Sin(p * angle) / Math.Sqrt(1 - dot * dot);
        double ca = Math.Cos(p * angle) - dot * sb;
        return new Quat(a.X * ca + b.X * sb, a.Y * ca + b.Y * sb, a.Z * ca + b.Z * sb, a.W * ca + b.W * sb);
    }
    private static bool IsFinite(double[,] m)
    {
        // Any NaN or infinity fails the check; Decompose then rejects the matrix.
        foreach (double v in m) if (double.IsNaN(v) || double.IsInfinity(v)) return false;
        return true;
    }
    private static double[,] Identity4() => new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } };
    /// <summary>
    /// Plain 4×4 product a·b, with rows of a times columns of b.
    /// </summary>
    private static double[,] Multiply(double[,] a, double[,] b)
    {
        var r = new double[4, 4];
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
            {
                double s = 0;
                for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                r[i, j] = s;
            }
        return r;
    }
    private static double Determinant(double[,] m)
    {
        // Laplace expansion in 2×2 minors: a..f come from rows 0–1 and g..l from rows 2–3. Each
        // term pairs complementary columns.
        double a = m[0, 0] * m[1, 1] - m[1, 0] * m[0, 1], b = m[0, 0] * m[1, 2] - m[1, 0] * m[0, 2], c = m[0, 0] * m[1, 3] - m[1, 0] * m[0, 3];
        double d = m[0, 1] * m[1, 2] - m[1, 1] * m[0, 2], e = m[0, 1] * m[1, 3] - m[1, 1] * m[0, 3], f = m[0, 2] * m[1, 3] - m[1, 2] * m[0, 3];
        double g = m[2, 2] * m[3, 3] - m[3, 2] * m[2, 3], h = m[2, 1] * m[3, 3] - m[3, 1] * m[2, 3], i = m[2, 1] * m[3, 2] - m[3, 1] * m[2, 2];
        double j = m[2, 0] * m[3, 3] - m[3, 0] * m[2, 3], k = m[2, 0] * m[3, 2] - m[3, 0] * m[2, 2], l = m[2, 0] * m[3, 1] - m[3, 0] * m[2, 1];
        return a * g - b * h + c * i + d * j - e * k + f * l;
    }
    private static bool Invert(double[,] m, out double[,] inv)
    {
        // Narrows to float so System.Numerics can invert. The result is widened back to double,
        // element for element.
        var mat = new Matrix4x4((float)m[0, 0], (float)m[0, 1], (float)m[0, 2], (float)m[0, 3],
                                (float)m[1, 0], (float)m[1, 1], (float)m[1, 2], (float)m[1, 3],
                                (float)m[2, 0], (float)m[2, 1], (float)m[2, 2], (float)m[2, 3],
                                (float)m[3, 0], (float)m[3, 1], (float)m[3, 2], (float)m[3, 3]);
        inv = new double[4, 4];
        if (!Matrix4x4.Invert(mat, out var r)) return false;
        inv[0, 0] = r.M11; inv[0, 1] = r.M12; inv[0, 2] = r.M13; inv[0, 3] = r.M14;
        inv[1, 0] = r.M21; inv[1, 1] = r.M22; inv[1, 2] = r.M23; inv[1, 3] = r.M24;
        inv[2, 0] = r.M31; inv[2, 1] = r.M32; inv[2, 2] = r.M33; inv[2, 3] = r.M34;
        inv[3, 0] = r.M41; inv[3, 1] = r.M42; inv[3, 2] = r.M43; inv[3, 3] = r.M44;
        return true;
    }
    private static double Length(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
    private static void Normalize(double[] v)
    {
        double l = Length(v);
        // A zero vector is left unchanged instead of being divided by zero.
        if (l == 0) return;
        v[0] /= l; v[1] /= l; v[2] /= l;
    }
    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    private static double[] Cross(double[] a, double[] b)
        => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    /// <summary>
    /// In place: a = a·sa + b·sb. Decompose uses it to subtract a projection onto an earlier row.
    /// </summary>
    private static void Combine(double[] a, double[] b, double sa, double sb)
    {
        for (int i = 0; i < 3; i++) a[i] = a[i] * sa + b[i] * sb;
    }
    /// <summary>
    /// Families that pair for interpolation and accumulation. None marks a kind that never pairs.
    /// </summary>
    private enum Primitive : byte
    {
        None = 0,
        Translate = 1,
        Scale = 2,
        Rotate = 3,
        Skew = 4,
        Perspective = 5,
        Matrix = 6,
    }
}
