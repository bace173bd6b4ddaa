namespace JalleDor.Css.Values;

/// <summary>
/// Computation of the CSS Values 4 math functions.
///
/// <para>The semantics are those of the specification's function list: the two-argument
/// rounding and modulo remainder operations, the absolute value and sign, the
/// trigonometric family (whose degrees or radians reading is fixed by the argument's
/// dimension and is exact for angles at the axis directions), the power and root
/// family, and exponential and logarithmic functions. A function with no real value
/// returns NaN, which both the tree and the linear form represent.</para>
/// </summary>
internal static class CalcFunctions
{
    /// <summary>
    /// Inverse trigonometric results are divided by this factor to give degrees.
    /// </summary>
    private const double DegToRad = Math.PI / 180;

    public static void WriteOpening(System.Text.StringBuilder sb, CalcFunctionKind kind) =>
        sb.Append(kind switch
        {
            CalcFunctionKind.RoundNearest => "round(",
            CalcFunctionKind.RoundUp => "round(up, ",
            CalcFunctionKind.RoundDown => "round(down, ",
            CalcFunctionKind.RoundToZero => "round(to-zero, ",
            CalcFunctionKind.Mod => "mod(",
            CalcFunctionKind.Rem => "rem(",
            CalcFunctionKind.Abs => "abs(",
            CalcFunctionKind.Sign => "sign(",
            CalcFunctionKind.Sin => "sin(",
            CalcFunctionKind.Cos => "cos(",
            CalcFunctionKind.Tan => "tan(",
            CalcFunctionKind.Asin => "asin(",
            CalcFunctionKind.Acos => "acos(",
            CalcFunctionKind.Atan => "atan(",
            CalcFunctionKind.Atan2 => "atan2(",
            CalcFunctionKind.Pow => "pow(",
            CalcFunctionKind.Sqrt => "sqrt(",
            CalcFunctionKind.Hypot => "hypot(",
            CalcFunctionKind.Log => "log(",
            CalcFunctionKind.Exp => "exp(",
            _ => "(",
        });

    /// <summary>
    /// Evaluates a function over its arguments in resolved-value form. Angle arguments
    /// flagged as degrees and inverse trigonometric results are in degrees, times in
    /// milliseconds; the conversion from the argument's own unit is the context's business.
    /// </summary>
    public static double Evaluate(CalcFunctionKind kind, bool degrees, double[] args)
    {
        // With no arguments the first argument reads as NaN.
        var a = args.Length > 0 ? args[0] : double.NaN;
        switch (kind)
        {
            case CalcFunctionKind.Multiply:
            {
                var product = 1.0;
                // An empty argument list gives 1.
                foreach (var v in args) product *= v;
                return product;
            }

            case CalcFunctionKind.Invert: return 1 / a;
            case CalcFunctionKind.RoundNearest:
            case CalcFunctionKind.RoundUp:
            case CalcFunctionKind.RoundDown:
            // The step defaults to 1, so round(2.5) rounds to a whole number.
            case CalcFunctionKind.RoundToZero: return Round(kind, a, args.Length > 1 ? args[1] : 1);
            // Mod, Rem, Atan2 and Pow index the second argument directly, so callers pass two
            // arguments.
            case CalcFunctionKind.Mod: return Mod(a, args[1]);
            case CalcFunctionKind.Rem: return Rem(a, args[1]);
            case CalcFunctionKind.Abs: return Math.Abs(a);
            case CalcFunctionKind.Sign: return Sign(a);
            case CalcFunctionKind.Sin: return degrees ? SinDegrees(a) : Math.Sin(a);
            case CalcFunctionKind.Cos: return degrees ? CosDegrees(a) : Math.Cos(a);
            case CalcFunctionKind.Tan: return degrees ? TanDegrees(a) : Math.Tan(a);
            // The result is in degrees, e.g. asin(1) gives 90.
            case CalcFunctionKind.Asin: return Math.Asin(a) / DegToRad;
            case CalcFunctionKind.Acos: return Math.Acos(a) / DegToRad;
            case CalcFunctionKind.Atan: return Math.Atan(a) / DegToRad;
            case CalcFunctionKind.Atan2: return Math.Atan2(a, args[1]) / DegToRad;
            case CalcFunctionKind.Pow: return Math.Pow(a, args[1]);
            case CalcFunctionKind.Sqrt: return Math.Sqrt(a);
            case CalcFunctionKind.Hypot: return Hypot(args);
            // A second argument is the base, e.g. log(8, 2) gives 3.
            case CalcFunctionKind.Log: return args.Length > 1 ? Math.Log(a) / Math.Log(args[1]) : Math.Log(a);
            case CalcFunctionKind.Exp: return Math.Exp(a);
            // Kinds not listed here give NaN.
            default: return double.NaN;
        }
    }

    /// <summary>
    /// True for a negative value, including negative zero (so the sign of a rounded zero
    /// is kept when it rounds to zero).
    /// </summary>
    private static bool IsNegative(double v) => v < 0 || (v == 0 && BitConverter.DoubleToInt64Bits(v) < 0);

    private static double SignedZero(bool negative) => negative ? -0.0 : 0.0;

    /// <summary>round() over an optional resolution: a result that rounds to zero keeps its sign.</summary>
    internal static double Round(CalcFunctionKind strategy, double a, double b)
    {
        if (double.IsNaN(a) || double.IsNaN(b)) return double.NaN;
        // The sign of the step is ignored, so round(7, -2) equals round(7, 2).
        b = Math.Abs(b);
        if (b == 0) return double.NaN;
        // An infinite value with a finite step is returned unchanged; when both are infinite the
        // result is NaN.
        if (double.IsInfinity(a)) return double.IsInfinity(b) ? double.NaN : a;
        var negative = IsNegative(a);
        // With an infinite step every finite value rounds to zero, except up from a positive value
        // and down from a negative one.
        if (double.IsInfinity(b))
        {
            return strategy switch
            {
                CalcFunctionKind.RoundUp => a > 0 ? double.PositiveInfinity : SignedZero(negative),
                CalcFunctionKind.RoundDown => a < 0 ? double.NegativeInfinity : SignedZero(negative),
                _ => SignedZero(negative),
            };
        }

        var x = a / b;
        double n;
        switch (strategy)
        {
            case CalcFunctionKind.RoundUp: n = Math.Ceiling(x); break;
            case CalcFunctionKind.RoundDown: n = Math.Floor(x); break;
            case CalcFunctionKind.RoundToZero: n = x < 0 ? Math.Ceiling(x) : Math.Floor(x); break;
            default:
            {
                var lo = Math.Floor(x);
                var hi = Math.Ceiling(x);
                // Ties go toward positive infinity: round(2.5) gives 3, and round(-2.5) gives -2.
                n = x - lo < hi - x ? lo : hi;
                break;
            }
        }

        var result = n * b;
        // A zero result keeps the value's sign, e.g. round(-0.3) gives -0.
        return result == 0 ? SignedZero(negative) : result;
    }

    /// <summary>
    /// mod(): the remainder taking the sign of the divisor. An infinite dividend yields NaN;
    /// an infinite divisor returns a dividend of its own sign and NaN otherwise.
    /// </summary>
    internal static double Mod(double a, double b)
    {
        if (double.IsNaN(a) || double.IsNaN(b) || b == 0 || double.IsInfinity(a)) return double.NaN;
        if (double.IsInfinity(b)) return IsNegative(a) == IsNegative(b) ? a : double.NaN;
        var result = a % b;
        // The result is shifted onto the divisor's side, e.g. mod(-7, 3): -7 % 3 is -1, plus 3
        // gives 2.
        if (result != 0 && (result < 0) != (b < 0)) result += b;
        return result;
    }

    /// <summary>rem(): the remainder taking the sign of the dividend; an infinite divisor returns the dividend.</summary>
    internal static double Rem(double a, double b)
    {
        if (double.IsNaN(a) || double.IsNaN(b) || b == 0 || double.IsInfinity(a)) return double.NaN;
        // The % operator keeps the dividend's sign, e.g. rem(-7, 3) gives -1.
        return double.IsInfinity(b) ? a : a % b;
    }

    internal static double Sign(double a)
    {
        // NaN and both zeros are returned unchanged, so -0 stays -0.
        if (double.IsNaN(a) || a == 0) return a;
        return a > 0 ? 1 : -1;
    }

    /// <summary>
    /// hypot(): the square root of the sum of the squares, scaled by the largest magnitude
    /// to avoid overflow.
    /// </summary>
    private static double Hypot(double[] args)
    {
        var largest = 0.0;
        var nan = false;
        // An infinite argument dominates everything, including NaN.
        foreach (var v in args)
        {
            if (double.IsInfinity(v)) return double.PositiveInfinity;
            if (double.IsNaN(v)) nan = true;
            else largest = Math.Max(largest, Math.Abs(v));
        }

        if (nan) return double.NaN;
        // All-zero or empty arguments return 0 here, avoiding the 0 / 0 division below.
        if (largest == 0) return 0;
        var sum = 0.0;
        foreach (var v in args)
        {
            var x = v / largest;
            sum += x * x;
        }

        // For example, hypot(3, 4): the largest is 4, the scaled sum is 0.5625 + 1 = 1.5625, and 4
        // * 1.25 gives 5.
        return largest * Math.Sqrt(sum);
    }

    /// <summary>sin() with an argument in degrees: exact at the axis directions.</summary>
    private static double SinDegrees(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return double.NaN;
        // The remainder keeps the sign of d, so 90 and -270 name the same direction.
        var r = d % 360;
        // Math.Sin of π gives about 1.2e-16 rather than 0, hence this table. A zero input is
        // returned as is, so -0 stays -0.
        if (r == 0 || r == 180 || r == -180) return d == 0 ? d : 0;
        if (r == 90 || r == -270) return 1;
        if (r == -90 || r == 270) return -1;
        return Math.Sin(d * DegToRad);
    }

    /// <summary>cos() with an argument in degrees: exact at the axis directions.</summary>
    private static double CosDegrees(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return double.NaN;
        var r = d % 360;
        // Math.Cos of π/2 gives about 6.1e-17, so the axis directions are answered exactly.
        if (r == 0) return 1;
        if (r == 180 || r == -180) return -1;
        if (r == 90 || r == -90 || r == 270 || r == -270) return 0;
        return Math.Cos(d * DegToRad);
    }

    /// <summary>tan() with an argument in degrees: infinite at the asymptotes.</summary>
    private static double TanDegrees(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return double.NaN;
        var r = d % 360;
        if (r == 0 || r == 180 || r == -180) return d == 0 ? d : 0;
        // Math.Tan near π/2 gives a large finite value, so the asymptotes return infinities with
        // their sign.
        if (r == 90 || r == -270) return double.PositiveInfinity;
        if (r == -90 || r == 270) return double.NegativeInfinity;
        return Math.Tan(d * DegToRad);
    }
}
