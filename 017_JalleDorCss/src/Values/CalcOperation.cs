/*
 * Computes a calc() operator node against a LengthContext and writes it back as CSS text. Compute
 * first computes every operand, then folds the results into one of three forms: a plain number, a
 * linear (px, pct) length, or a CalcExpression tree kept for evaluation time when a value can't be
 * folded yet. Math functions go through ComputeFunction, which picks how to read the arguments and
 * calls CalcFunctions.Evaluate. The context-dependence, viewport and percentage flags are gathered
 * from the operands once, in the constructor.
 */
using System.Text;

namespace JalleDor.Css.Values;

/// <summary>
/// A calc() operator: arithmetic, a math function, or the
/// min()/max()/clamp() family.
/// </summary>
internal sealed class CalcOperation : CalcNode
{
    private readonly bool _contextDependent;
    private readonly bool _viewport;
    private readonly bool _percent;

    /// <summary>An arithmetic, min()/max()/clamp() or calc() operator.</summary>
    public CalcOperation(Op op, CalcCategory category, CalcNode[] operands)
    {
        Operator = op;
        Category = category;
        Operands = operands;
        // Each flag becomes true if any operand reports it, so the overriding properties return a
        // stored answer instead of walking the operands on each query.
        foreach (var operand in operands)
        {
            if (operand.IsContextDependent) _contextDependent = true;
            if (operand.UsesViewport) _viewport = true;
            if (operand.HasPercent) _percent = true;
        }
    }

    /// <summary>A CSS Values 4 math function.</summary>
    public CalcOperation(CalcFunctionKind function, CalcCategory category, CalcNode[] operands)
        : this(Op.Function, category, operands)
    {
        Function = function;
        // The `is` pattern binds tighter than `&&`, so this is true only for sin, cos and tan
        // whose first operand is an angle. CalcFunctions.Evaluate then takes its degree paths,
        // which are exact at the axis directions.
        DegreesArgument = function is CalcFunctionKind.Sin or CalcFunctionKind.Cos
            or CalcFunctionKind.Tan && operands[0].Category == CalcCategory.Angle;
    }

    public Op Operator { get; }
    public CalcFunctionKind Function { get; }
    public bool DegreesArgument { get; }
    public CalcNode[] Operands { get; }

    public override bool IsContextDependent => _contextDependent;
    public override bool UsesViewport => _viewport;
    public override bool HasPercent => _percent;

    private static bool IsNumeric(CalcCategory c) =>
        c is CalcCategory.Number or CalcCategory.Angle or CalcCategory.Time;

    public override CalcResult Compute(in LengthContext context)
    {
        // The calc() wrapper has a single operand and passes its result through unchanged.
        if (Operator == Op.Calc) return Operands[0].Compute(context);

        var results = new CalcResult[Operands.Length];
        var tree = false;
        for (var i = 0; i < results.Length; i++)
        {
            results[i] = Operands[i].Compute(context);
            // Records whether any operand result is held as an expression rather than as folded
            // values.
            tree |= results[i].Tree is not null;
        }

        if (Operator == Op.Function) return ComputeFunction(results, tree);

        var numeric = IsNumeric(Category);
        // For numeric categories, any tree operand turns the whole operator into a tree. For a
        // length product, only a tree in a number factor does this, because a length tree can
        // still be scaled symbolically through Scale.
        if (tree && (numeric || Operator == Op.Product && NumberFactorIsTree(results)))
            return new CalcResult(BuildTree(results));

        switch (Operator)
        {
            case Op.Negate: return Scale(results[0], -1, numeric);
            // Follows IEEE division, so inverting zero gives infinity.
            case Op.Invert: return new CalcResult(1 / results[0].Number);
            case Op.Sum:
            {
                if (numeric)
                {
                    var sum = 0.0;
                    foreach (var r in results) sum += r.Number;
                    return new CalcResult(sum);
                }

                // Without trees, lengths add lane by lane. For example, 10px + 5% + 2px gives px
                // 12 and pct 5, with HasPct true.
                if (!tree)
                {
                    double px = 0, pct = 0;
                    var hasPct = false;
                    foreach (var r in results)
                    {
                        px += r.Px;
                        pct += r.Pct;
                        hasPct |= r.HasPct;
                    }

                    return new CalcResult(px, pct, hasPct);
                }

                // At least one operand is a tree, so every term becomes an expression and the sum
                // is kept whole.
                var parts = new CalcExpression[results.Length];
                for (var i = 0; i < results.Length; i++) parts[i] = results[i].ToExpression();
                return new CalcResult(new CalcExpression.Sum(parts));
            }

            case Op.Product:
            {
                var factor = 1.0;
                CalcResult? other = null;
                for (var i = 0; i < results.Length; i++)
                {
                    // Number operands multiply into one factor, and the non-number operand is the
                    // one that gets scaled. For example, 2 * 3 * 10px gives factor 6 and a result
                    // of 60px.
                    if (Operands[i].Category == CalcCategory.Number) factor *= results[i].Number;
                    else other = results[i];
                }

                // With only number operands, the product is a plain number.
                if (other is null) return new CalcResult(factor);
                return Scale(other.Value, factor, numeric);
            }

            case Op.Min:
            case Op.Max:
            {
                var min = Operator == Op.Min;
                // Lengths can be compared now only when no result is a tree or carries a
                // percentage. Otherwise, as with min(10px, 5%), the percentage basis is unknown,
                // and a MinMax expression is kept.
                var linear = !tree;
                if (linear) foreach (var r in results) if (r.HasPct) linear = false;
                if (numeric)
                {
                    var best = results[0].Number;
                    for (var i = 1; i < results.Length; i++)
                        best = min ? Math.Min(best, results[i].Number) : Math.Max(best, results[i].Number);
                    return new CalcResult(best);
                }

                if (linear)
                {
                    var best = results[0].Px;
                    for (var i = 1; i < results.Length; i++)
                        best = min ? Math.Min(best, results[i].Px) : Math.Max(best, results[i].Px);
                    return new CalcResult(best, 0, false);
                }

                var args = new CalcExpression[results.Length];
                for (var i = 0; i < results.Length; i++) args[i] = results[i].ToExpression();
                return new CalcResult(new CalcExpression.MinMax(min, args));
            }

            case Op.Clamp:
            {
                // clamp(min, center, max) clamps the center between the range ends.
                var low = results[0];
                var center = results[1];
                var high = results[2];
                // The lower end wins when the range is inverted: clamp(10, 5, 3) computes min(5,
                // 3) = 3, then max(10, 3) = 10.
                if (numeric) return new CalcResult(Math.Max(low.Number, Math.Min(center.Number, high.Number)));
                if (!tree && !low.HasPct && !center.HasPct && !high.HasPct)
                    return new CalcResult(Math.Max(low.Px, Math.Min(center.Px, high.Px)), 0, false);
                return new CalcResult(new CalcExpression.Clamp(
                    low.ToExpression(), center.ToExpression(), high.ToExpression()));
            }

            default:
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// True if a <c>&lt;number&gt;</c> factor of the product computed to something unscalable
    /// (a tree), so the whole product cannot be scaled by it.
    /// </summary>
    private bool NumberFactorIsTree(CalcResult[] results)
    {
        // Only operands of Number category are checked, because those are the ones folded into the
        // product's factor.
        for (var i = 0; i < results.Length; i++)
            if (Operands[i].Category == CalcCategory.Number && results[i].Tree is not null) return true;
        return false;
    }

    /// <summary>
    /// Computes a <c>Function</c> node.
    ///
    /// <para>Arguments and results travel in their resolved-value representation: numeric
    /// and angle arguments as plain doubles, a time argument in milliseconds, a length or
    /// percentage as (px, pct). A result is numeric when its category is; a percentage
    /// result is carried in the percentage lane; anything else is a length or percentage.
    /// If an argument stops being an affine length the whole function becomes opaque and is
    /// left to evaluation time, exactly like any other math expression.</para>
    /// </summary>
    private CalcResult ComputeFunction(CalcResult[] results, bool tree)
    {
        var count = results.Length;
        var forceTree = tree;
        // These constants name the reading modes; HeldPercent also covers arguments that are
        // already trees.
        const int Numeric = 0, Linear = 1, Percent = 2, HeldPercent = 3;

        // How the arguments are read: as numbers, as pure lengths, as pure percentages,
        // or held as an expression when an argument is already a tree or lengths and
        // percentages are mixed.
        var mode = forceTree ? HeldPercent : Numeric;
        if (mode == Numeric)
        {
            var numeric = true;
            var hasPct = false;
            var pctOnly = true;
            for (var i = 0; i < count; i++)
            {
                if (!IsNumeric(Operands[i].Category)) numeric = false;
                if (results[i].HasPct) hasPct = true;
                // Percent mode needs every argument to carry a percentage with zero px. A single
                // pure length or number argument rules it out.
                if (!results[i].HasPct || results[i].Px != 0) pctOnly = false;
            }

            // Precedence: all-numeric wins, then length-only, then percentage-only, and any mix of
            // px and pct is held. For example, round(15px, 10px) is Linear: x = 1.5, lo 1, hi 2,
            // and since 0.5 < 0.5 is false it picks hi, giving 20px. round(50%, 10%) is Percent.
            mode = numeric ? Numeric : !hasPct ? Linear : pctOnly ? Percent : HeldPercent;
        }

        if (mode == HeldPercent)
        {
            // Each argument keeps its symbolic form, so the function is resolved later, once
            // percentages have a basis.
            var args = new CalcExpression[count];
            for (var i = 0; i < count; i++)
                args[i] = Expression(Operands[i], results[i]);
            return new CalcResult(new CalcExpression.Function(Function, args, DegreesArgument));
        }

        var values = new double[count];
        for (var i = 0; i < count; i++)
        {
            // Linear mode, the remaining case, reads the px lane.
            values[i] = mode switch
            {
                Percent => results[i].Pct,
                Numeric => results[i].Number,
                _ => results[i].Px,
            };
        }

        var result = CalcFunctions.Evaluate(Function, DegreesArgument, values);
        // A function whose own category is numeric returns a plain number. Otherwise the result
        // goes back into the lane its arguments were read from.
        if (IsNumeric(Category)) return new CalcResult(result);
        return mode == Percent ? new CalcResult(0, result, true) : new CalcResult(result, 0, false);
    }

    /// <summary>An operand's symbolic form for an operator that cannot fold it.</summary>
    private static CalcExpression Expression(CalcNode node, CalcResult r)
    {
        // An operand already held as an expression keeps it.
        if (r.Tree is not null) return r.Tree;
        // Numbers become unitless constants, while angles and times are tagged deg and ms, the
        // units their doubles are already resolved to.
        return node.Category switch
        {
            CalcCategory.Number => new CalcExpression.Constant(r.Number, string.Empty),
            CalcCategory.Angle => new CalcExpression.Constant(r.Number, "deg"),
            CalcCategory.Time => new CalcExpression.Constant(r.Number, "ms"),
            _ => new CalcExpression.Leaf(r.Px, r.Pct),
        };
    }

    /// <summary>The expression kept for a result that cannot be scaled or merged directly.</summary>
    private CalcExpression BuildTree(CalcResult[] results)
    {
        // Product and Invert become the Multiply and Invert function kinds. CalcFunctions.Evaluate
        // folds these by multiplying all arguments or by taking 1 / the first.
        var nodes = new CalcExpression[results.Length];
        for (var i = 0; i < results.Length; i++)
            nodes[i] = Expression(Operands[i], results[i]);
        return Operator switch
        {
            Op.Sum => new CalcExpression.Sum(nodes),
            Op.Product => new CalcExpression.Function(CalcFunctionKind.Multiply, nodes, false),
            Op.Negate => new CalcExpression.Product(nodes[0], -1),
            Op.Invert => new CalcExpression.Function(CalcFunctionKind.Invert, nodes, false),
            Op.Min => new CalcExpression.MinMax(true, nodes),
            Op.Max => new CalcExpression.MinMax(false, nodes),
            Op.Clamp => new CalcExpression.Clamp(nodes[0], nodes[1], nodes[2]),
            _ => throw new InvalidOperationException(),
        };
    }

    /// <summary>Scales a result by a factor, carrying the factor symbolically for an expression.</summary>
    private static CalcResult Scale(CalcResult r, double factor, bool numeric)
    {
        // A numeric result scales its number, a tree gets a symbolic Product node, and a linear
        // length scales both lanes while keeping HasPct.
        if (numeric) return new CalcResult(r.Number * factor);
        if (r.Tree is not null) return new CalcResult(new CalcExpression.Product(r.Tree, factor));
        return new CalcResult(r.Px * factor, r.Pct * factor, r.HasPct);
    }

    /// <summary>
    /// Apart from calc() and the function forms, every operator is wrapped in its own parentheses,
    /// so the text keeps the tree's grouping without relying on operator precedence. Negate and
    /// Invert are written as explicit multiplication and division.
    /// </summary>
    public override void Write(StringBuilder sb)
    {
        switch (Operator)
        {
            case Op.Calc:
                sb.Append("calc(");
                Operands[0].Write(sb);
                sb.Append(')');
                return;
            case Op.Negate:
                sb.Append("(-1 * ");
                Operands[0].Write(sb);
                sb.Append(')');
                return;
            case Op.Invert:
                sb.Append("(1 / ");
                Operands[0].Write(sb);
                sb.Append(')');
                return;
            case Op.Sum:
            case Op.Product:
            {
                sb.Append('(');
                for (var i = 0; i < Operands.Length; i++)
                {
                    if (i > 0) sb.Append(Operator == Op.Sum ? " + " : " * ");
                    Operands[i].Write(sb);
                }

                sb.Append(')');
                return;
            }
            case Op.Function:
            {
                // The opening includes the function name and, for round() with a strategy, the
                // strategy keyword and its comma, so operands follow directly.
                CalcFunctions.WriteOpening(sb, Function);
                for (var i = 0; i < Operands.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    Operands[i].Write(sb);
                }

                sb.Append(')');
                return;
            }
            default:
            {
                // The remaining operators, Min, Max and Clamp, share the comma-separated form.
                sb.Append(Operator == Op.Min ? "min(" : Operator == Op.Max ? "max(" : "clamp(");
                for (var i = 0; i < Operands.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    Operands[i].Write(sb);
                }

                sb.Append(')');
                return;
            }
        }
    }

    public enum Op : byte
    {
        Sum,
        Product,
        Invert,
        Negate,
        Min,
        Max,
        Clamp,
        Calc,
        Function,
    }
}
