/*
 * Represents a CSS calc-size() value as a sizing basis plus an expression that is simplified on
 * construction. Each expression goes through ExprSimplifier, which folds sums and products into
 * coefficients for px, percent and the size keyword. Min/max, clamp, function nodes and nodes
 * nested past the depth limit are kept as opaque terms, and equal opaque terms have their weights
 * merged. SubstituteSize and CombineExpressions use the same accumulator, so their results come
 * out in the same term order.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Css.Values
{
    /// <summary>A calc-size() value: a sizing basis plus its simplified &lt;calc-sum> expression.</summary>
    public sealed class CalcSizeValue : IEquatable<CalcSizeValue>
    {
        public CalcSizeValue(CalcSizeBasisKind basisKind, LengthPercentage basisLength, CalcExpression expression)
        {
            BasisKind = basisKind;
            // The length is kept only for a length-percentage basis. For keyword bases it is reset
            // to default, so a passed-in value cannot affect Equals or GetHashCode.
            BasisLength = basisKind == CalcSizeBasisKind.LengthPercentage ? basisLength : default;
            // The expression is stored simplified, so equivalent sums reduce to the same term list
            // before Equals compares them. A null expression throws before Simplify runs.
            Expression = Simplify(expression ?? throw new ArgumentNullException(nameof(expression)));
        }

        public CalcSizeBasisKind BasisKind { get; }

        public LengthPercentage BasisLength { get; }

        public CalcExpression Expression { get; }

        /// <summary>
        /// A keyword basis never adds a percentage; only the expression or a length-percentage
        /// basis can.
        /// </summary>
        public bool HasPercentage => Expression.HasPercentage || (BasisKind == CalcSizeBasisKind.LengthPercentage && BasisLength.HasPercentage);

        public bool UsesSize => Expression.HasSize;

        /// <summary>
        /// The percentage basis resolves % terms and the size basis supplies the value of the size
        /// keyword. The raw result goes through CalcMath.Finite before it is returned.
        /// </summary>
        public float Evaluate(float percentageBasis, float sizeBasis) => CalcMath.Finite(Expression.EvaluateCore(percentageBasis, sizeBasis));

        /// <summary>Substitutes the &lt;size> keyword with <paramref name="replacement"/>
        /// (simplification combines the merged terms). Returns <paramref name="expr"/>
        /// unchanged when it has no &lt;size> keyword.</summary>
        public static CalcExpression SubstituteSize(CalcExpression expr, CalcExpression replacement)
        {
            // Returns the same instance, so trees with nothing to replace are not rebuilt or
            // re-simplified.
            if (!expr.HasSize) return expr;
            // Simplifying after replacement folds the inserted terms into the surrounding ones.
            // Example: size*2 + 5px with replacement 10px becomes 10px*2 + 5px, which the
            // accumulator sums to one 25px leaf.
            return Simplify(SubstituteCore(expr, replacement));
        }

        /// <summary>
        /// Rebuilds the tree with each size keyword replaced, recursing into sums, products,
        /// min/max, clamp and function arguments. Leaves and other node kinds are returned
        /// unchanged, and nothing is simplified here.
        /// </summary>
        private static CalcExpression SubstituteCore(CalcExpression expr, CalcExpression replacement) => expr switch
        {
            CalcExpression.SizeKeyword => replacement,
            CalcExpression.Sum s => new CalcExpression.Sum(MapList(s.Terms, replacement)),
            CalcExpression.Product p => new CalcExpression.Product(SubstituteCore(p.Operand, replacement), p.Factor),
            CalcExpression.MinMax m => new CalcExpression.MinMax(m.IsMin, MapList(m.Arguments, replacement)),
            CalcExpression.Clamp k => new CalcExpression.Clamp(
                SubstituteCore(k.Min, replacement), SubstituteCore(k.Value, replacement), SubstituteCore(k.Max, replacement)),
            CalcExpression.Function fn => new CalcExpression.Function(fn.Kind, MapList(fn.Arguments, replacement), fn.DegreesArgument),
            _ => expr,
        };

        private static CalcExpression[] MapList(IReadOnlyList<CalcExpression> list, CalcExpression replacement)
        {
            var result = new CalcExpression[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = SubstituteCore(list[i], replacement);
            return result;
        }

        /// <summary>Combines like terms by dimension (px / % / &lt;size>), merges
        /// &lt;size> replacements, flattens transparent nesting.</summary>
        public static CalcExpression Simplify(CalcExpression expr)
        {
            // A weight of 1 keeps the expression's own scale. The accumulator is a local struct,
            // so Add mutates this copy in place.
            var acc = new ExprSimplifier();
            acc.Add(expr, 1d);
            return acc.Build();
        }

        // Adds a*wa + b*wb into one simplified sum.
        internal static CalcExpression CombineExpressions(CalcExpression a, double wa, CalcExpression b, double wb)
        {
            // Both operands feed one accumulator, so their like terms merge. Example: a = 10px
            // with wa 0.5 and b = size with wb 2 give px 5 and size 2, built as size*2 + 5px.
            var acc = new ExprSimplifier();
            acc.Add(a, wa);
            acc.Add(b, wb);
            return acc.Build();
        }

        public bool Equals(CalcSizeValue? other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (other is null || BasisKind != other.BasisKind) return false;
            // BasisLength is compared only for a length-percentage basis. This matches the
            // constructor, which defaults it otherwise, and GetHashCode, which hashes 0 in its
            // place.
            if (BasisKind == CalcSizeBasisKind.LengthPercentage && !BasisLength.Equals(other.BasisLength)) return false;
            return Expression.Equals(other.Expression);
        }

        public override bool Equals(object? obj) => obj is CalcSizeValue v && Equals(v);

        public override int GetHashCode() => HashCodeCompat.Combine(
            (int)BasisKind,
            BasisKind == CalcSizeBasisKind.LengthPercentage ? BasisLength.GetHashCode() : 0,
            Expression.GetHashCode());

        public override string ToString()
        {
            var sb = new StringBuilder("calc-size(");
            switch (BasisKind)
            {
                case CalcSizeBasisKind.Any: sb.Append("any"); break;
                case CalcSizeBasisKind.Auto: sb.Append("auto"); break;
                case CalcSizeBasisKind.MinContent: sb.Append("min-content"); break;
                case CalcSizeBasisKind.MaxContent: sb.Append("max-content"); break;
                case CalcSizeBasisKind.FitContent: sb.Append("fit-content"); break;
                case CalcSizeBasisKind.Content: sb.Append("content"); break;
                // Uses LengthPercentage.ToString, so a linear or calc basis is written in its own
                // calc() form.
                case CalcSizeBasisKind.LengthPercentage: sb.Append(BasisLength); break;
            }
            sb.Append(", ");
            Expression.Write(sb, CalcWriteMode.BareTop);
            return sb.Append(')').ToString();
        }

        // Linear accumulation under a sum: coefficients per dimension, merged
        // <size> operands (kept in first-seen order for stable output).
        private struct ExprSimplifier
        {
            /// <summary>
            /// Running coefficients for px, percent and the size keyword, each scaled by the weight
            /// in effect when the term was reached.
            /// </summary>
            private double _px, _pct, _size;
            /// <summary>
            /// Opaque terms with their summed weights. This is null until the first such term,
            /// because the struct starts as default.
            /// </summary>
            private System.Collections.Generic.List<(CalcExpression Key, double Weight)> _terms;

            public void Add(CalcExpression e, double w, int depth = 0)
            {
                // Zero weight adds nothing, so a product by 0 drops its whole subtree.
                if (w == 0d) return;
                switch (e)
                {
                    case CalcExpression.Leaf l:
                        // A leaf can carry both px and percent, and both are scaled by the same
                        // weight.
                        _px += l.Px * w;
                        _pct += l.Percent * w;
                        return;
                    case CalcExpression.SizeKeyword:
                        _size += w;
                        return;
                    case CalcExpression.Sum s:
                        // From 64 levels of nesting on, the node is no longer unfolded. It is kept
                        // whole as an opaque term, which bounds the recursion.
                        if (depth >= 64) break;
                        for (int i = 0; i < s.Terms.Count; i++) Add(s.Terms[i], w, depth + 1);
                        return;
                    case CalcExpression.Product p:
                        if (depth >= 64) break;
                        // A product multiplies the incoming weight by its factor. Example: weight
                        // 2 reaching (10px + size)*3 adds 60 to px and 6 to size.
                        Add(p.Operand, w * p.Factor, depth + 1);
                        return;
                    case CalcExpression.MinMax m:
                    {
                        if (depth >= 64) break;
                        var margs = new CalcExpression[m.Arguments.Count];
                        // Each argument is simplified on its own with a fresh accumulator. The
                        // rebuilt node is then stored as an opaque term and not merged into px or
                        // percent.
                        for (int i = 0; i < margs.Length; i++) margs[i] = Simplify(m.Arguments[i]);
                        e = new CalcExpression.MinMax(m.IsMin, margs);
                        break;
                    }
                    case CalcExpression.Clamp c:
                    {
                        if (depth >= 64) break;
                        e = new CalcExpression.Clamp(Simplify(c.Min), Simplify(c.Value), Simplify(c.Max));
                        break;
                    }
                    case CalcExpression.Function f:
                    {
                        // At the depth limit the function is kept as given, and its arguments are
                        // not simplified.
                        if (depth >= 64) { e = f; break; }
                        var fargs = new CalcExpression[f.Arguments.Count];
                        for (int i = 0; i < fargs.Length; i++) fargs[i] = Simplify(f.Arguments[i]);
                        e = new CalcExpression.Function(f.Kind, fargs, f.DegreesArgument);
                        break;
                    }
                }
                // Reached for min/max, clamp, functions, nodes at the depth limit and any node
                // kind not listed above.
                _terms ??= new System.Collections.Generic.List<(CalcExpression, double)>();
                for (int i = 0; i < _terms.Count; i++)
                {
                    // Equal opaque terms merge by summing weights, so min(a, b) seen twice with
                    // weight 1 builds as min(a, b)*2. The linear scan keeps first-seen order.
                    if (_terms[i].Key.Equals(e))
                    {
                        _terms[i] = (e, _terms[i].Weight + w);
                        return;
                    }
                }
                _terms.Add((e, w));
            }

            public CalcExpression Build()
            {
                // Output order is fixed: size keyword, then opaque terms in first-seen order, then
                // percent, then px.
                var terms = new System.Collections.Generic.List<CalcExpression>(4);
                // Each coefficient passes through CalcMath.FiniteDouble before it is tested, and
                // terms whose coefficient is then 0 are dropped.
                double size = CalcMath.FiniteDouble(_size);
                // A coefficient of exactly 1 yields the bare term; any other coefficient becomes a
                // Product.
                if (size != 0d) terms.Add(size == 1d ? CalcExpression.SizeKeyword.Instance : new CalcExpression.Product(CalcExpression.SizeKeyword.Instance, size));
                if (_terms is not null)
                {
                    for (int i = 0; i < _terms.Count; i++)
                    {
                        var (t, w) = _terms[i];
                        double c = CalcMath.FiniteDouble(w);
                        if (c != 0d) terms.Add(c == 1d ? t : new CalcExpression.Product(t, c));
                    }
                }
                double pct = CalcMath.FiniteDouble(_pct), px = CalcMath.FiniteDouble(_px);
                // Percent and px become separate leaves, so 50% + 10px stays a two-term sum and is
                // not merged into one mixed leaf.
                if (pct != 0d) terms.Add(new CalcExpression.Leaf(0d, pct));
                if (px != 0d) terms.Add(new CalcExpression.Leaf(px, 0d));
                // When everything cancels, as in 10px - 10px, the result is a zero leaf and not an
                // empty sum.
                if (terms.Count == 0) return new CalcExpression.Leaf(0d, 0d);
                // A lone term is returned without a Sum around it.
                return terms.Count == 1 ? terms[0] : new CalcExpression.Sum(terms);
            }
        }
    }
}
