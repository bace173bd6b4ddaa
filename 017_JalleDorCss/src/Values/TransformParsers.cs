/*
 * Parses the CSS transform, translate, rotate, scale, transform-origin and perspective property
 * values from a ValueReader, and returns null whenever the input does not match. A transform list
 * becomes one SpecifiedFunction per function. When none of its length nodes depends on context,
 * the list is computed at once with a fixed LengthContext; otherwise Compute runs later with the
 * caller's context. Translate and transform-origin keep CalcNodes that ComputeTranslate and
 * ComputeOrigin resolve later. Rotate and scale are fully resolved while parsing and wrapped in
 * PrecomputedValue.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// CSS Transforms L1/L2 value grammars: the 2D/3D transform list
/// functions, translate (independent), rotate/scale, the shared
/// transform-origin, and perspective. Computed forms (CssTransformList,
/// CssTranslate, CssRotate, CssScale, CssTransformOrigin) hold resolved,
/// finite values.
/// </summary>
internal static class TransformParsers
{
    /// <summary>
    /// Upper bound on functions in one transform list. The check runs before each new function is
    /// added, so 1024 functions are accepted and a 1025th makes the whole value invalid.
    /// </summary>
    private const int MaxFunctions = 1024;

    /// <summary>
    /// One environment instance shared by every fixed LengthContext built in this class, used both
    /// for eager list computation and for resolving number and number-or-percentage arguments.
    /// </summary>
    private static readonly CssEnvironment s_env = new CssEnvironment();

    /// <summary>
    /// A leading "none" gives an empty function array with CssTransformList.None. Otherwise every
    /// remaining component must be a parseable function. A non-function component, a rejected
    /// function or too many functions invalidates the whole value.
    /// </summary>
    public static CssValue TransformList(ref ValueReader r)
    {
        if (r.TryIdent("none"))
        {
            return new TransformListValue(Array.Empty<SpecifiedFunction>(), CssTransformList.None);
        }

        var functions = new List<SpecifiedFunction>();
        while (!r.AtEnd)
        {
            if (r.Next() is not CssFunction fn || functions.Count >= MaxFunctions)
            {
                return null;
            }

            SpecifiedFunction parsed = Function(fn);
            if (parsed == null)
            {
                return null;
            }

            functions.Add(parsed);
        }

        // A reader already at its end yields no functions, and an empty list is not a valid
        // transform.
        if (functions.Count == 0)
        {
            return null;
        }

        SpecifiedFunction[] specified = functions.ToArray();
        // Only X, Y, Z and Distance are CalcNodes. Matrix entries, angles and scale factors were
        // already turned into doubles in Function, so they can never make the list
        // context-dependent.
        bool contextDependent = false;
        foreach (SpecifiedFunction f in specified)
        {
            if (IsContextDependent(f.X) || IsContextDependent(f.Y) || IsContextDependent(f.Z) || IsContextDependent(f.Distance))
            {
                contextDependent = true;
            }
        }

        // Computed stays null for context-dependent lists, so consumers must then call Compute
        // themselves with a real LengthContext.
        CssTransformList computed = null;
        if (!contextDependent)
        {
            var ctx = new LengthContext(16d, 16d, s_env);
            computed = Compute(specified, in ctx);
        }

        return new TransformListValue(specified, computed);
    }

    private static bool IsContextDependent(CalcNode node) => node != null && node.IsContextDependent;

    /// <summary>
    /// Resolves each specified function in order into a CssTransformFunction, narrowing doubles to
    /// float. Absent X or Y become default LengthPercentage values, and an absent Z becomes 0. Z
    /// passes through CalcMath.Finite.
    /// </summary>
    internal static CssTransformList Compute(SpecifiedFunction[] arr, in LengthContext ctx)
    {
        var result = new CssTransformFunction[arr.Length];
        for (int i = 0; i < arr.Length; i++)
        {
            SpecifiedFunction f = arr[i];
            LengthPercentage x = f.X != null ? f.X.Compute(in ctx).ToLengthPercentage() : default;
            LengthPercentage y = f.Y != null ? f.Y.Compute(in ctx).ToLengthPercentage() : default;
            float z = f.Z == null ? 0f : CalcMath.Finite(f.Z.Compute(in ctx).Px);

            float[] matrix = null;
            if (f.Matrix != null)
            {
                // Copies the matrix into a new float array rather than sharing the specified
                // double array.
                matrix = new float[f.Matrix.Length];
                for (int k = 0; k < matrix.Length; k++)
                {
                    matrix[k] = (float)f.Matrix[k];
                }
            }

            // A perspective length resolves here and is clamped to 0.
            double a = f.Distance != null ? Math.Max(0d, f.Distance.Compute(in ctx).Px) : f.A;
            // For perspective(none), Distance is null and A is positive infinity, which the float
            // cast keeps as float infinity.
            result[i] = new CssTransformFunction(f.Kind, x, y, z, (float)a, (float)f.B, (float)f.C, (float)f.D, matrix);
        }

        return new CssTransformList(result);
    }

    /// <summary>
    /// Dispatches on the ASCII-lowercased function name. Each case checks the argument count and
    /// types, then fills the SpecifiedFunction fields that its kind uses. An unknown name or any
    /// bad argument returns null.
    /// </summary>
    private static SpecifiedFunction Function(CssFunction f)
    {
        string name = CssSerializer.ToAsciiLower(f.Name);
        List<CssComponentValue> args = SplitArgs(f.Arguments, out bool commas);
        if (args == null)
        {
            return null;
        }

        var d = new SpecifiedFunction();
        switch (name)
        {
            case "matrix":
            case "matrix3d":
            {
                int count = name == "matrix" ? 6 : 16;
                // matrix needs exactly 6 numbers and matrix3d exactly 16, separated by commas.
                if (args.Count != count || (!commas && count > 1))
                {
                    return null;
                }

                d.Kind = name == "matrix" ? CssTransformFunctionKind.Matrix : CssTransformFunctionKind.Matrix3D;
                d.Matrix = new double[count];
                for (int i = 0; i < count; i++)
                {
                    if (!Number(args[i], out d.Matrix[i]))
                    {
                        return null;
                    }
                }

                return d;
            }

            case "translate":
                if (args.Count < 1 || args.Count > 2)
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.Translate;
                d.X = Lp(args[0]);
                // A single argument leaves Y at a 0px leaf, so translate(10px) means X 10px and Y
                // 0px.
                d.Y = args.Count > 1 ? Lp(args[1]) : CalcLeaf.Length(CssLength.Px(0d));
                return d.X != null && d.Y != null ? d : null;

            case "translatex":
                if (args.Count != 1 || (d.X = Lp(args[0])) == null)
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.TranslateX;
                return d;

            case "translatey":
                if (args.Count != 1 || (d.Y = Lp(args[0])) == null)
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.TranslateY;
                return d;

            case "translatez":
                if (args.Count != 1 || (d.Z = Len(args[0])) == null)
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.TranslateZ;
                return d;

            case "translate3d":
                if (args.Count != 3
                    || (d.X = Lp(args[0])) == null
                    || (d.Y = Lp(args[1])) == null
                    || (d.Z = Len(args[2])) == null)
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.Translate3D;
                return d;

            // Accepts a number or a percentage through NumPct. With one argument both axes share
            // it, so scale(2) gives A 2, B 2 and C 1.
            case "scale":
                if (args.Count < 1 || args.Count > 2 || !NumPct(args[0], out d.A))
                {
                    return null;
                }

                d.B = d.A;
                if (args.Count == 2 && !NumPct(args[1], out d.B))
                {
                    return null;
                }

                d.C = 1d;
                d.Kind = CssTransformFunctionKind.Scale;
                return d;

            case "scalex":
                if (args.Count != 1 || !NumPct(args[0], out d.A))
                {
                    return null;
                }

                // The unused axes of the single-axis scales are set to 1 so they scale nothing.
                d.B = d.C = 1d;
                d.Kind = CssTransformFunctionKind.ScaleX;
                return d;

            case "scaley":
                if (args.Count != 1 || !NumPct(args[0], out d.B))
                {
                    return null;
                }

                d.A = d.C = 1d;
                d.Kind = CssTransformFunctionKind.ScaleY;
                return d;

            case "scalez":
                if (args.Count != 1 || !NumPct(args[0], out d.C))
                {
                    return null;
                }

                d.A = d.B = 1d;
                d.Kind = CssTransformFunctionKind.ScaleZ;
                return d;

            case "scale3d":
                if (args.Count != 3 || !NumPct(args[0], out d.A) || !NumPct(args[1], out d.B) || !NumPct(args[2], out d.C))
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.Scale3D;
                return d;

            // All four rotations store their angle, in degrees, in A, and the name picks the kind.
            case "rotate":
            case "rotatez":
            case "rotatex":
            case "rotatey":
                if (args.Count != 1 || !Angle(args[0], out d.A))
                {
                    return null;
                }

                d.Kind = name switch
                {
                    "rotate" => CssTransformFunctionKind.Rotate,
                    "rotatez" => CssTransformFunctionKind.RotateZ,
                    "rotatex" => CssTransformFunctionKind.RotateX,
                    _ => CssTransformFunctionKind.RotateY,
                };
                return d;

            case "rotate3d":
                // The axis components go to B, C and D, and the angle still goes to A, matching
                // the other rotations.
                if (args.Count != 4 || !Number(args[0], out d.B) || !Number(args[1], out d.C) || !Number(args[2], out d.D) || !Angle(args[3], out d.A))
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.Rotate3D;
                return d;

            // With one argument B stays at its default of 0, so skew(10deg) skews X by 10 degrees
            // and Y by 0.
            case "skew":
                if (args.Count < 1 || args.Count > 2 || !Angle(args[0], out d.A))
                {
                    return null;
                }

                if (args.Count == 2 && !Angle(args[1], out d.B))
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.Skew;
                return d;

            case "skewx":
                if (args.Count != 1 || !Angle(args[0], out d.A))
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.SkewX;
                return d;

            // The Y skew lives in B, so A stays 0 for skewY.
            case "skewy":
                if (args.Count != 1 || !Angle(args[0], out d.B))
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.SkewY;
                return d;

            case "perspective":
            {
                if (args.Count != 1)
                {
                    return null;
                }

                d.Kind = CssTransformFunctionKind.Perspective;
                // perspective(none) is stored as an infinite A with no Distance node.
                if (args[0] is CssToken token && token.IsIdent("none"))
                {
                    d.A = double.PositiveInfinity;
                    return d;
                }

                CalcNode length = Len(args[0]);
                // A literal negative length is rejected. A calc() result that is not a single leaf
                // is instead clamped to 0 when computed.
                if (length == null || (length is CalcLeaf leaf && leaf.Value < 0d))
                {
                    return null;
                }

                // Kept as a node and resolved in Compute, like X, Y and Z.
                d.Distance = length;
                return d;
            }

            default:
                return null;
        }
    }

    /// <summary>
    /// Requires exactly one comma between consecutive values and none before the first. A comma or
    /// null where a value is expected rejects the list. The out flag turns true once any separator
    /// comma is consumed, and an empty argument list returns an empty list.
    /// </summary>
    private static List<CssComponentValue> SplitArgs(IReadOnlyList<CssComponentValue> args, out bool commas)
    {
        var result = new List<CssComponentValue>();
        commas = false;
        var reader = new ValueReader(args);
        while (!reader.AtEnd)
        {
            if (result.Count > 0)
            {
                if (!reader.TryComma())
                {
                    return null;
                }

                commas = true;
            }

            CssComponentValue value = reader.Next();
            if (value == null || (value is CssToken token && token.Type == CssTokenType.Comma))
            {
                return null;
            }

            result.Add(value);
            // Sixteen is the largest argument count any function here accepts (matrix3d), so
            // longer lists are cut off early.
            if (result.Count > 16)
            {
                return null;
            }
        }

        return result;
    }

    /// <summary>
    /// Lp accepts lengths and percentages, while Len below passes false for the percentage flag and
    /// so accepts lengths only.
    /// </summary>
    private static CalcNode Lp(CssComponentValue v) => ValueParsers.LengthPercentageNode(v, false, true);

    private static CalcNode Len(CssComponentValue v) => ValueParsers.LengthPercentageNode(v, false, false);

    /// <summary>
    /// Resolves a number node immediately with the fixed context and forces the result finite.
    /// Matrix entries and rotate3d axes are therefore stored as plain doubles. On failure n is
    /// still set to 0.
    /// </summary>
    private static bool Number(CssComponentValue v, out double n)
    {
        n = 0d;
        CalcNode node = ValueParsers.NumberNode(v, false);
        if (node == null)
        {
            return false;
        }

        var ctx = new LengthContext(16d, 16d, s_env);
        n = CalcMath.FiniteDouble(node.Compute(in ctx).Number);
        return true;
    }

    /// <summary>
    /// Percentages are parsed in number mode, and any node whose category is not Number, such as a
    /// length, is rejected.
    /// </summary>
    internal static bool NumPct(CssComponentValue v, out double n)
    {
        n = 0d;
        CalcNode node = CalcParser.ParseComponent(v, PercentMode.Number, false);
        if (node == null || node.Category != CalcCategory.Number)
        {
            return false;
        }

        var ctx = new LengthContext(16d, 16d, s_env);
        n = CalcMath.FiniteDouble(node.Compute(in ctx).Number);
        return true;
    }

    /// <summary>
    /// Returns the angle in degrees, which is the unit every rotate and skew field stores.
    /// </summary>
    private static bool Angle(CssComponentValue v, out double degrees) => ValueParsers.TryAngle(v, out degrees);

    /// <summary>
    /// The "none" form stores three null nodes, which ComputeTranslate maps to CssTranslate.None.
    /// Otherwise it takes x, then an optional y and an optional z, where z must be a length without
    /// a percentage. A missing y becomes a 0px leaf.
    /// </summary>
    public static CssValue Translate(ref ValueReader r)
    {
        if (r.TryIdent("none"))
        {
            return new TranslateValue(null, null, null);
        }

        CalcNode x = Lp(r.Next());
        if (x == null)
        {
            return null;
        }

        CalcNode y = null;
        CalcNode z = null;
        if (!r.AtEnd)
        {
            // Peeks before advancing so the reader only moves past a component once it has parsed.
            CssComponentValue next = r.Peek();
            y = next != null ? Lp(next) : null;
            if (y == null)
            {
                return null;
            }

            r.Advance();
            if (!r.AtEnd)
            {
                next = r.Peek();
                z = next != null ? Len(next) : null;
                if (z == null)
                {
                    return null;
                }

                r.Advance();
            }
        }

        return new TranslateValue(x, y ?? CalcLeaf.Length(CssLength.Px(0d)), z);
    }

    /// <summary>
    /// The value must be a TranslateValue. A null X marks "none". When X is set, Y is never null
    /// because Translate substitutes 0px, and a missing Z computes to 0.
    /// </summary>
    public static CssTranslate ComputeTranslate(CssValue v, in LengthContext ctx)
    {
        var value = (TranslateValue)v;
        if (value.X == null)
        {
            return CssTranslate.None;
        }

        return new CssTranslate(
            value.X.Compute(in ctx).ToLengthPercentage(),
            value.Y.Compute(in ctx).ToLengthPercentage(),
            value.Z == null ? 0f : CalcMath.Finite(value.Z.Compute(in ctx).Px));
    }

    /// <summary>
    /// Accepts an angle and an optional axis in either order, with at most two items. The axis is a
    /// keyword x, y or z, or three numbers. The default axis is (0, 0, 1), so "rotate: y 45deg"
    /// gives axis (0, 1, 0) and angle 45.
    /// </summary>
    public static CssValue Rotate(ref ValueReader r)
    {
        if (r.TryIdent("none"))
        {
            return new PrecomputedValue<CssRotate>(CssRotate.None);
        }

        double? angle = null;
        double x = 0d;
        double y = 0d;
        double z = 1d;
        bool hasAxis = false;
        for (int i = 0; i < 2 && !r.AtEnd; i++)
        {
            CssComponentValue next = r.Peek();
            // Bare number tokens are kept out of the angle branch, so "1 0 0 90deg" reads 1 as the
            // start of an axis rather than as an angle.
            if (!angle.HasValue && Angle(next, out double degrees)
                && !(next is CssToken { Type: CssTokenType.Number }))
            {
                r.Advance();
                angle = degrees;
                continue;
            }

            if (!hasAxis)
            {
                string axis = r.PeekIdentLower();
                if (axis == "x" || axis == "y" || axis == "z")
                {
                    r.Advance();
                    x = axis == "x" ? 1d : 0d;
                    y = axis == "y" ? 1d : 0d;
                    z = axis == "z" ? 1d : 0d;
                    hasAxis = true;
                    continue;
                }

                // Tries three numbers as an axis. If that fails, for example "rotate: 0" reaching
                // the end after one number, the position is restored so the same token can be
                // retried as a unitless zero angle.
                int start = r.Position;
                if (Number(r.Next(), out x) && !r.AtEnd && Number(r.Next(), out y) && !r.AtEnd && Number(r.Next(), out z))
                {
                    hasAxis = true;
                    continue;
                }

                r.Position = start;
            }

            // A unitless 0 is the only bare number accepted as an angle, and it means 0 degrees.
            if (!angle.HasValue && next is CssToken token && token.Type == CssTokenType.Number && token.Number == 0d)
            {
                r.Advance();
                angle = 0d;
                continue;
            }

            return null;
        }

        // An angle is required and nothing may follow, while the axis is optional.
        if (!angle.HasValue || !r.AtEnd)
        {
            return null;
        }

        return new PrecomputedValue<CssRotate>(new CssRotate((float)x, (float)y, (float)z, (float)angle.Value));
    }

    /// <summary>
    /// Takes one to three number-or-percentage factors. A missing y copies x, and a missing z is 1,
    /// so "scale: 2" gives (2, 2, 1) and "scale: 2 3" gives (2, 3, 1). A fourth value fails at
    /// count 3.
    /// </summary>
    public static CssValue Scale(ref ValueReader r)
    {
        if (r.TryIdent("none"))
        {
            return new PrecomputedValue<CssScale>(CssScale.None);
        }

        Span<double> values = stackalloc double[3];
        int count = 0;
        while (!r.AtEnd)
        {
            if (count == 3 || !NumPct(r.Next(), out values[count]))
            {
                return null;
            }

            count++;
        }

        if (count == 0)
        {
            return null;
        }

        double sx = values[0];
        double sy = count > 1 ? values[1] : sx;
        double sz = count > 2 ? values[2] : 1d;
        return new PrecomputedValue<CssScale>(new CssScale((float)sx, (float)sy, (float)sz));
    }

    /// <summary>
    /// Edge maps left and top to 0%, right and bottom to 100%, and anything else (center) to 50%.
    /// Up to four parts are read so that a fourth can be detected and rejected.
    /// </summary>
    public static CssValue Origin(ref ValueReader r)
    {
        static CalcNode Edge(string keyword) => keyword switch
        {
            "left" or "top" => CalcLeaf.Percent(0d),
            "right" or "bottom" => CalcLeaf.Percent(100d),
            _ => CalcLeaf.Percent(50d),
        };

        var parts = new List<CssComponentValue>(3);
        while (!r.AtEnd && parts.Count < 4)
        {
            parts.Add(r.Next());
        }

        if (parts.Count == 0 || parts.Count > 3)
        {
            return null;
        }

        CalcNode x = null;
        CalcNode y = null;
        CalcNode z = null;
        // A single value sets the other axis to 50%. A length or percentage goes to x, top or
        // bottom goes to y, and left, right or center goes to x. Any other keyword leaves x null
        // and is rejected.
        if (parts.Count == 1)
        {
            string keyword = IdentLower(parts[0]);
            if (keyword == null)
            {
                x = Lp(parts[0]);
                y = CalcLeaf.Percent(50d);
            }
            else if (keyword == "top" || keyword == "bottom")
            {
                x = CalcLeaf.Percent(50d);
                y = Edge(keyword);
            }
            else if (keyword == "left" || keyword == "right" || keyword == "center")
            {
                x = Edge(keyword);
                y = CalcLeaf.Percent(50d);
            }

            if (x == null)
            {
                return null;
            }

            return new OriginValue(x, y, null);
        }

        string first = IdentLower(parts[0]);
        string second = IdentLower(parts[1]);
        // A vertical keyword first or a horizontal keyword second means the pair is written in
        // y-then-x order. For example, "top right" is swapped to right and top, giving x 100% and
        // y 0%. Pairs such as "left right" or "top bottom" are rejected. A length paired with a
        // keyword in swapped order, as in "top 10px", is also rejected.
        if (first == "top" || first == "bottom" || second == "left" || second == "right")
        {
            if (first == "left" || first == "right" || second == "top" || second == "bottom")
            {
                return null;
            }

            if (first == null || second == null)
            {
                return null;
            }

            (first, second) = (second, first);
            (parts[0], parts[1]) = (parts[1], parts[0]);
        }

        // After any swap, x accepts a length or percentage or left, right or center, and y accepts
        // top, bottom or center. Any other keyword leaves the node null, so the value is rejected.
        if (first == null)
        {
            x = Lp(parts[0]);
        }
        else if (first == "left" || first == "right" || first == "center")
        {
            x = Edge(first);
        }

        if (second == null)
        {
            y = Lp(parts[1]);
        }
        else if (second == "top" || second == "bottom" || second == "center")
        {
            y = Edge(second);
        }

        if (x == null || y == null)
        {
            return null;
        }

        // The optional third part is a z offset that must be a plain length, not a percentage.
        if (parts.Count == 3)
        {
            z = Len(parts[2]);
            if (z == null)
            {
                return null;
            }
        }

        return new OriginValue(x, y, z);
    }

    /// <summary>
    /// The value must be an OriginValue. X and Y are always set by Origin, and a missing Z computes
    /// to 0.
    /// </summary>
    public static CssTransformOrigin ComputeOrigin(CssValue v, in LengthContext ctx)
    {
        var value = (OriginValue)v;
        return new CssTransformOrigin(
            value.X.Compute(in ctx).ToLengthPercentage(),
            value.Y.Compute(in ctx).ToLengthPercentage(),
            value.Z == null ? 0f : CalcMath.Finite(value.Z.Compute(in ctx).Px));
    }

    /// <summary>
    /// "none" is stored as the number -1 in a NumericValue. Anything else must be a single length
    /// node parsed with the first flag set to true.
    /// </summary>
    public static CssValue Perspective(ref ValueReader r)
    {
        if (r.TryIdent("none"))
        {
            return new NumericValue(CalcLeaf.Number(-1d));
        }

        CalcNode node = ValueParsers.LengthPercentageNode(r.Next(), true, false);
        return node != null ? new NumericValue(node) : null;
    }

    /// <summary>
    /// Returns the lowercased identifier, or null for any component that is not an ident token,
    /// such as a length or a function.
    /// </summary>
    internal static string IdentLower(CssComponentValue c)
    {
        if (c is not CssToken token || token.Type != CssTokenType.Ident)
        {
            return null;
        }

        return CssSerializer.ToAsciiLower(token.Value);
    }

    /// <summary>
    /// Storage per kind: X, Y and Z hold translate lengths. A, B and C hold scale factors. A holds
    /// a rotate angle, the X skew or a none perspective distance, Distance holds a perspective
    /// length, and B holds the Y skew. Matrix holds
    /// the 6 or 16 matrix numbers. Fields a kind does not use stay at their defaults.
    /// </summary>
    internal sealed class SpecifiedFunction
    {
        public CssTransformFunctionKind Kind;
        public CalcNode X;
        public CalcNode Y;
        public CalcNode Z;
        public double A;
        public double B;
        public double C;
        public double D;
        public double[] Matrix;
        public CalcNode Distance;
    }

    /// <summary>
    /// Functions is empty for "none". Computed is null when the list depends on context and must be
    /// computed later.
    /// </summary>
    internal sealed class TransformListValue : CssValue
    {
        public TransformListValue(SpecifiedFunction[] functions, CssTransformList computed)
        {
            Functions = functions;
            Computed = computed;
        }

        public SpecifiedFunction[] Functions { get; }

        public CssTransformList Computed { get; }
    }

    /// <summary>
    /// All three nodes are null only for "none". Otherwise X and Y are set, and Z stays null when
    /// no z was given.
    /// </summary>
    internal sealed class TranslateValue : CssValue
    {
        public TranslateValue(CalcNode x, CalcNode y, CalcNode z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public CalcNode X { get; }

        public CalcNode Y { get; }

        public CalcNode Z { get; }
    }

    /// <summary>
    /// X and Y are always set. Z is null unless a third value was given.
    /// </summary>
    internal sealed class OriginValue : CssValue
    {
        public OriginValue(CalcNode x, CalcNode y, CalcNode z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public CalcNode X { get; }

        public CalcNode Y { get; }

        public CalcNode Z { get; }
    }
}
