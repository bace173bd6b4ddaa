using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// The resolved arithmetic expression behind <see langword="calc()"/>, <see langword="min()"/>,
/// <see langword="max()"/>, <see langword="clamp()"/> and the other math functions. Leaves carry
/// px and percentage parts; <see cref="Evaluate(float)"/> resolves the tree against a percentage basis.
/// </summary>
public abstract class CalcExpression : IEquatable<CalcExpression>
{
    protected CalcExpression()
    {
    }

    /// <summary>Whether any <see cref="Leaf.Percent"/> is non-zero anywhere in the tree.</summary>
    public abstract bool HasPercentage { get; }

    /// <summary>Whether any leaf below this node is the <see cref="SizeKeyword"/>.</summary>
    public abstract bool HasSize { get; }

    /// <summary>Resolves the expression against a percentage basis, with no size basis (a
    /// <see cref="SizeKeyword"/> then resolves to <see cref="double.NaN"/>, clamped to zero).</summary>
    public float Evaluate(float percentageBasis)
        => CalcMath.Finite(this.EvaluateCore(percentageBasis, double.NaN));

    /// <summary>As <see cref="Evaluate(float)"/>, but with the <see cref="SizeKeyword"/> resolved
    /// against <paramref name="sizeBasis"/>.</summary>
    public float Evaluate(float percentageBasis, float sizeBasis)
        => CalcMath.Finite(this.EvaluateCore(percentageBasis, sizeBasis));

    /// <summary>
    /// Works in double and leaves NaN and infinities unclamped, so intermediate results such as
    /// infinity inside min() still combine correctly. Only the public Evaluate overloads narrow the
    /// result through CalcMath.Finite.
    /// </summary>
    internal abstract double EvaluateCore(double basis, double sizeBasis);

    /// <summary>Serializes the expression; a root-level sum/product may be written without a
    /// <see langword="calc()"/> wrapper, anything nested keeps its parentheses.</summary>
    internal abstract void Write(StringBuilder sb, CalcWriteMode mode);

    public abstract bool Equals(CalcExpression other);

    public abstract override int GetHashCode();

    public override bool Equals(object? obj) => obj is CalcExpression other && this.Equals(other);

    /// <summary>Serializes the expression in its <see langword="calc()"/>-wrapped form.</summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        this.Write(sb, CalcWriteMode.CalcTop);
        return sb.ToString();
    }

    /// <summary>Formats a number rounded to four decimal places for serialization.</summary>
    private static string Num(double v)
    {
        // Rounds to four places for output only; evaluation always uses the unrounded value.
        double r = Math.Round(v, 4);
        // A tiny negative value rounds to negative zero, and the r == 0 test maps it to 0. For
        // example, -0.00003 writes "0", not "-0".
        return CssSerializer.FormatNumber(r == 0 ? 0 : r);
    }

    private static bool ListEquals(IReadOnlyList<CalcExpression> a, IReadOnlyList<CalcExpression> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!a[i].Equals(b[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static int ListHash(IReadOnlyList<CalcExpression> list, int seed)
    {
        int h = seed;
        for (int i = 0; i < list.Count; i++)
        {
            h = HashCodeCompat.Combine(h, list[i].GetHashCode());
        }

        return h;
    }

    /// <summary>The box-size keyword <c>size</c>; resolves to the size basis passed to
    /// <see cref="Evaluate(float, float)"/>.</summary>
    public sealed class SizeKeyword : CalcExpression
    {
        private SizeKeyword()
        {
        }

        /// <summary>
        /// Only instance; Equals matches on type alone, so any SizeKeyword equals any other.
        /// </summary>
        public static readonly SizeKeyword Instance = new SizeKeyword();
        public override bool HasPercentage => false;
        public override bool HasSize => true;
        internal override double EvaluateCore(double basis, double sizeBasis) => sizeBasis;
        internal override void Write(StringBuilder sb, CalcWriteMode mode) => sb.Append("size");

        public override bool Equals(CalcExpression other) => other is SizeKeyword;

        /// <summary>
        /// Fixed hash, because every SizeKeyword compares equal.
        /// </summary>
        public override int GetHashCode() => 0x517E;
    }

    /// <summary>A leaf: <see cref="Px"/> device pixels plus <see cref="Percent"/> of the
    /// percentage basis — purely-px leaves serialize as <c>Npx</c>, purely-percentage ones as
    /// <c>N%</c>, mixed ones as <c>calc(N% ± Mpx)</c>.</summary>
    public sealed class Leaf : CalcExpression
    {
        public Leaf(double px, double percent)
        {
            this.Px = px;
            this.Percent = percent;
        }

        public double Px { get; }
        public double Percent { get; }

        /// <summary>
        /// A leaf with Percent exactly 0 counts as px-only, even though it can still take a basis.
        /// </summary>
        public override bool HasPercentage => this.Percent != 0;
        public override bool HasSize => false;
        /// <summary>
        /// The Percent != 0 guard keeps a non-finite basis out of px-only leaves. With a NaN basis,
        /// a 10px leaf still yields 10 instead of NaN (0 * NaN would be NaN).
        /// </summary>
        internal override double EvaluateCore(double basis, double sizeBasis) => Px + (Percent != 0 ? Percent / 100.0 * basis : 0.0);

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            // The Percent test comes first, so a leaf with both parts zero writes "0px".
            if (Percent == 0)
            {
                sb.Append(CalcExpression.Num(Px)).Append("px");
            }
            else if (Px == 0)
            {
                sb.Append(CalcExpression.Num(Percent)).Append('%');
            }
            else
            {
                if (mode != CalcWriteMode.BareTop)
                {
                    sb.Append(mode == CalcWriteMode.CalcTop ? "calc(" : "(");
                }

                // Percentage first, with the sign of Px folded into the operator. Percent 50 with
                // Px -5 writes "calc(50% - 5px)" at CalcTop.
                sb.Append(CalcExpression.Num(Percent)).Append("% ")
                    .Append(Px < 0 ? "- " : "+ ")
                    .Append(CalcExpression.Num(Math.Abs(Px)))
                    .Append("px");

                if (mode != CalcWriteMode.BareTop)
                {
                    sb.Append(')');
                }
            }
        }

        /// <summary>
        /// double.Equals treats NaN as equal to NaN, which keeps Equals consistent with GetHashCode
        /// for NaN parts.
        /// </summary>
        public override bool Equals(CalcExpression other) => other is Leaf l && l.Px.Equals(Px) && l.Percent.Equals(Percent);
        public override int GetHashCode() => HashCodeCompat.Combine(Px.GetHashCode(), Percent.GetHashCode());
    }

    /// <summary>A sum of terms.</summary>
    public sealed class Sum : CalcExpression
    {
        private readonly bool _hasPct;
        private readonly bool _hasSize;

        /// <summary>
        /// The percentage and size flags are computed once here, so the terms list must not change
        /// after construction.
        /// </summary>
        public Sum(IReadOnlyList<CalcExpression> terms)
        {
            this.Terms = terms;
            for (int i = 0; i < terms.Count; i++)
            {
                if (terms[i].HasPercentage)
                {
                    _hasPct = true;
                }

                if (terms[i].HasSize)
                {
                    _hasSize = true;
                }
            }
        }

        public IReadOnlyList<CalcExpression> Terms { get; }
        public override bool HasPercentage => _hasPct;
        public override bool HasSize => _hasSize;
        internal override double EvaluateCore(double basis, double sizeBasis)
        {
            double sum = 0;
            for (int i = 0; i < Terms.Count; i++)
            {
                sum += Terms[i].EvaluateCore(basis, sizeBasis);
            }

            return sum;
        }

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            // A root-level sum is written bare, not wrapped in its own `calc()`; a negative leaf
            // is merged into the operator (`- 5px`) instead of `+ -5px`.
            if (mode == CalcWriteMode.BareTop)
            {
                for (int i = 0; i < Terms.Count; i++)
                {
                    CalcExpression term = Terms[i];
                    if (i > 0)
                    {
                        // Only purely-px or purely-percentage negative leaves fold into " - ".
                        // Terms [10px, -5px] write "10px - 5px"; a mixed or non-leaf term always
                        // gets " + ".
                        if (term is Leaf { Percent: 0, Px: < 0 } pxLeaf)
                        {
                            sb.Append(" - ").Append(CalcExpression.Num(-pxLeaf.Px)).Append("px");
                            continue;
                        }

                        if (term is Leaf { Px: 0, Percent: < 0 } pctLeaf)
                        {
                            sb.Append(" - ").Append(CalcExpression.Num(-pctLeaf.Percent)).Append('%');
                            continue;
                        }

                        sb.Append(" + ");
                    }

                    // A product or leaf stays bare inside a bare sum; every other term is written nested.
                    term.Write(sb, term is Product or Leaf ? CalcWriteMode.BareTop : CalcWriteMode.Nested);
                }
            }
            else
            {
                // A nested sum gets plain parentheses; only the root gets a calc( wrapper.
                sb.Append(mode == CalcWriteMode.CalcTop ? "calc(" : "(");
                for (int i = 0; i < Terms.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(" + ");
                    }

                    // Outside bare mode no sign folding happens, so a negative leaf writes as "+
                    // -5px".
                    Terms[i].Write(sb, Terms[i] is Leaf ? CalcWriteMode.BareTop : CalcWriteMode.Nested);
                }

                sb.Append(')');
            }
        }

        public override bool Equals(CalcExpression other) => other is Sum s && CalcExpression.ListEquals(Terms, s.Terms);
        /// <summary>
        /// The seed 1 keeps a sum's hash apart from min (2), max (3) and functions (16 and up) over
        /// the same list.
        /// </summary>
        public override int GetHashCode() => CalcExpression.ListHash(Terms, 1);
    }

    /// <summary>An expression times a numeric factor.</summary>
    public sealed class Product : CalcExpression
    {
        public Product(CalcExpression operand, double factor)
        {
            this.Operand = operand;
            this.Factor = factor;
        }

        public CalcExpression Operand { get; }
        public double Factor { get; }
        public override bool HasPercentage => this.Operand.HasPercentage;
        public override bool HasSize => this.Operand.HasSize;
        /// <summary>
        /// The factor scales the whole operand, both px and percentage parts.
        /// </summary>
        internal override double EvaluateCore(double basis, double sizeBasis) => Operand.EvaluateCore(basis, sizeBasis) * Factor;

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            // At the bare root the product is written without a wrapper, e.g. "10px * 2".
            if (mode == CalcWriteMode.BareTop)
            {
                Operand.Write(sb, CalcWriteMode.Nested);
                sb.Append(" * ").Append(CalcExpression.Num(Factor));
            }
            else
            {
                sb.Append(mode == CalcWriteMode.CalcTop ? "calc(" : "(");
                Operand.Write(sb, CalcWriteMode.Nested);
                sb.Append(" * ").Append(CalcExpression.Num(Factor)).Append(')');
            }
        }

        public override bool Equals(CalcExpression other) => other is Product p && p.Factor.Equals(Factor) && p.Operand.Equals(Operand);
        public override int GetHashCode() => HashCodeCompat.Combine(Operand.GetHashCode(), Factor.GetHashCode());
    }

    /// <summary><c>min()</c> / <c>max()</c> over any number of argument expressions, applied after the
    /// percentage basis is known.</summary>
    public sealed class MinMax : CalcExpression
    {
        private readonly bool _hasPct;
        private readonly bool _hasSize;

        public MinMax(bool isMin, IReadOnlyList<CalcExpression> arguments)
        {
            this.IsMin = isMin;
            this.Arguments = arguments;
            for (int i = 0; i < arguments.Count; i++)
            {
                if (arguments[i].HasPercentage)
                {
                    _hasPct = true;
                }

                if (arguments[i].HasSize)
                {
                    _hasSize = true;
                }
            }
        }

        public bool IsMin { get; }
        public IReadOnlyList<CalcExpression> Arguments { get; }
        public override bool HasPercentage => _hasPct;
        public override bool HasSize => _hasSize;
        internal override double EvaluateCore(double basis, double sizeBasis)
        {
            // Needs at least one argument; an empty list throws here.
            double v = Arguments[0].EvaluateCore(basis, sizeBasis);
            for (int i = 1; i < Arguments.Count; i++)
            {
                double a = Arguments[i].EvaluateCore(basis, sizeBasis);
                // Math.Min and Math.Max return NaN if either input is NaN, so one NaN argument
                // makes the whole result NaN. Evaluate then turns that into 0.
                v = IsMin ? Math.Min(v, a) : Math.Max(v, a);
            }

            return v;
        }

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            sb.Append(IsMin ? "min(" : "max(");
            for (int i = 0; i < Arguments.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                // Each argument is written as its own top-level value, so a sum argument appears
                // as calc(...) inside min().
                Arguments[i].Write(sb, CalcWriteMode.CalcTop);
            }

            sb.Append(')');
        }

        public override bool Equals(CalcExpression other) => other is MinMax m && m.IsMin == IsMin && CalcExpression.ListEquals(Arguments, m.Arguments);
        public override int GetHashCode() => CalcExpression.ListHash(Arguments, IsMin ? 2 : 3);
    }

    /// <summary><c>clamp(MIN, VALUE, MAX)</c>, evaluated as <c>max(MIN, min(VALUE, MAX))</c>.</summary>
    public sealed class Clamp : CalcExpression
    {
        public Clamp(CalcExpression min, CalcExpression value, CalcExpression max)
        {
            this.Min = min;
            this.Value = value;
            this.Max = max;
        }

        public CalcExpression Min { get; }
        public CalcExpression Value { get; }
        public CalcExpression Max { get; }
        public override bool HasPercentage => Min.HasPercentage || Value.HasPercentage || Max.HasPercentage;
        public override bool HasSize => Min.HasSize || Value.HasSize || Max.HasSize;
        /// <summary>
        /// MIN wins when it exceeds MAX: clamp(20px, 5px, 10px) gives max(20, min(5, 10)) = 20.
        /// </summary>
        internal override double EvaluateCore(double basis, double sizeBasis) => Math.Max(Min.EvaluateCore(basis, sizeBasis), Math.Min(Value.EvaluateCore(basis, sizeBasis), Max.EvaluateCore(basis, sizeBasis)));

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            sb.Append("clamp(");
            Min.Write(sb, CalcWriteMode.CalcTop);
            sb.Append(", ");
            Value.Write(sb, CalcWriteMode.CalcTop);
            sb.Append(", ");
            Max.Write(sb, CalcWriteMode.CalcTop);
            sb.Append(')');
        }

        public override bool Equals(CalcExpression other) => other is Clamp c && c.Min.Equals(Min) && c.Value.Equals(Value) && c.Max.Equals(Max);
        public override int GetHashCode() => HashCodeCompat.Combine(Min.GetHashCode(), Value.GetHashCode(), Max.GetHashCode());
    }

    /// <summary>A bare numeric leaf, optionally tagged with a unit; serializes as the number itself
    /// followed by its unit suffix.</summary>
    public sealed class Constant : CalcExpression
    {
        public Constant(double value, string? unit)
        {
            this.Value = value;
            // A null unit is stored as "", so Equals and GetHashCode never see null.
            Unit = unit ?? string.Empty;
        }

        public double Value { get; }
        /// <summary>The originating unit, <c>""</c> when the constant had none.</summary>
        public string Unit { get; }
        public override bool HasPercentage => false;
        public override bool HasSize => false;
        /// <summary>
        /// Returns the raw number; the unit is not used in evaluation and the basis is ignored.
        /// </summary>
        internal override double EvaluateCore(double basis, double sizeBasis) => Value;

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            // NaN is tested first because it fails every comparison, including the infinity sign
            // test below.
            if (double.IsNaN(Value))
            {
                // NaN and infinities keep their unit by being multiplied by `1<unit>`.
                sb.Append(Unit.Length == 0 ? "NaN" : "(NaN * 1" + Unit + ")");
            }
            else if (double.IsInfinity(Value))
            {
                // The sign of the infinity is kept: a negative value writes "-infinity".
                string inf = Value > 0 ? "infinity" : "-infinity";
                sb.Append(Unit.Length == 0 ? inf : "(" + inf + " * 1" + Unit + ")");
            }
            else
            {
                sb.Append(CalcExpression.Num(Value)).Append(Unit);
            }
        }

        public override bool Equals(CalcExpression other) => other is Constant c && c.Value.Equals(Value) && c.Unit == Unit;
        public override int GetHashCode() => HashCodeCompat.Combine(Value.GetHashCode(), Unit.GetHashCode());
    }

    /// <summary>A math function node (trig, exp/log, sign/abs/round/mod/rem, hypot, multiply, invert, …),
    /// evaluated by <see cref="CalcFunctions"/> over its argument values. <see cref="HasPercentage"/> is the
    /// OR over the arguments.</summary>
    public sealed class Function : CalcExpression
    {
        private readonly bool _hasPct;
        private readonly bool _hasSize;

        public Function(CalcFunctionKind kind, IReadOnlyList<CalcExpression> arguments, bool degreesArgument = false)
        {
            this.Kind = kind;
            // A null list is rejected up front; the loop below and evaluation index it without
            // checks.
            this.Arguments = arguments ?? throw new ArgumentNullException(nameof(arguments));
            DegreesArgument = degreesArgument;
            for (int i = 0; i < arguments.Count; i++)
            {
                if (arguments[i].HasPercentage)
                {
                    _hasPct = true;
                }

                if (arguments[i].HasSize)
                {
                    _hasSize = true;
                }
            }
        }

        public CalcFunctionKind Kind { get; }
        public IReadOnlyList<CalcExpression> Arguments { get; }
        public bool DegreesArgument { get; }
        public override bool HasPercentage => _hasPct;
        public override bool HasSize => _hasSize;
        internal override double EvaluateCore(double basis, double sizeBasis)
        {
            // Every argument is evaluated before the kind-specific evaluation, and results are
            // passed in argument order.
            double[] args = new double[Arguments.Count];
            for (int i = 0; i < args.Length; i++)
            {
                args[i] = Arguments[i].EvaluateCore(basis, sizeBasis);
            }

            return CalcFunctions.Evaluate(Kind, DegreesArgument, args);
        }

        internal override void Write(StringBuilder sb, CalcWriteMode mode)
        {
            // Multiply and invert serialize as arithmetic (`a * b`, `1 / a`); every other kind as a
            // named function with comma-separated arguments.
            switch (Kind)
            {
                case CalcFunctionKind.Multiply:
                case CalcFunctionKind.Invert:
                    // At the bare root, multiply and invert are written without an enclosing
                    // calc() or parentheses.
                    if (mode != CalcWriteMode.BareTop)
                    {
                        sb.Append(mode == CalcWriteMode.CalcTop ? "calc(" : "(");
                    }

                    if (Kind == CalcFunctionKind.Invert)
                    {
                        // Invert writes "1 / " before the argument, so an argument of 4 at CalcTop
                        // writes "calc(1 / 4)".
                        sb.Append("1 / ");
                    }

                    for (int i = 0; i < Arguments.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(" * ");
                        }

                        Arguments[i].Write(sb, CalcWriteMode.Nested);
                    }

                    if (mode != CalcWriteMode.BareTop)
                    {
                        sb.Append(')');
                    }

                    break;
                default:
                    CalcFunctions.WriteOpening(sb, Kind);
                    for (int i = 0; i < Arguments.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(", ");
                        }

                        Arguments[i].Write(sb, CalcWriteMode.CalcTop);
                    }

                    sb.Append(')');
                    break;
            }
        }

        /// <summary>
        /// DegreesArgument is part of identity: the same kind and arguments with a different flag
        /// are unequal.
        /// </summary>
        public override bool Equals(CalcExpression other) => other is Function f && f.Kind == Kind && f.DegreesArgument == DegreesArgument && CalcExpression.ListEquals(Arguments, f.Arguments);
        /// <summary>
        /// The seed gives each kind two slots above Sum's and MinMax's seeds. For example, kind 3
        /// with DegreesArgument set seeds 16 + 6 + 1 = 23.
        /// </summary>
        public override int GetHashCode() => CalcExpression.ListHash(Arguments, 16 + ((byte)Kind * 2) + (DegreesArgument ? 1 : 0));
    }
}

/// <summary>Helpers for <see cref="CalcExpression"/> evaluation — clamps results to a finite range so an
/// out-of-range value degrades to a finite extreme and NaN to zero.</summary>
internal static class CalcMath
{
    /// <summary>Maximum magnitude of a resolved value.</summary>
    public const double MaxFinite = 1e30;

    /// <summary>Converts a resolved <see cref="double"/> to a finite, clamped <see cref="float"/>;
    /// NaN becomes zero.</summary>
    public static float Finite(double v)
    {
        // NaN must be caught first: both range comparisons are false for NaN, so it would
        // otherwise reach the cast unchanged.
        if (double.IsNaN(v)) return 0f;
        // 1e30 is well inside float range, so the cast stays finite. Positive infinity becomes
        // about 1e30 rather than float infinity.
        if (v > MaxFinite) return (float)MaxFinite;
        if (v < -MaxFinite) return (float)-MaxFinite;
        return (float)v;
    }

    /// <summary><see cref="Finite"/>, but keeps the resolved <see cref="double"/> instead of narrowing
    /// it to a <see cref="float"/>.</summary>
    public static double FiniteDouble(double v)
    {
        if (double.IsNaN(v)) return 0d;
        if (v > MaxFinite) return MaxFinite;
        if (v < -MaxFinite) return -MaxFinite;
        return v;
    }

    /// <summary>Standard clamp-to-range.</summary>
    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
}
