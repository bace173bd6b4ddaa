/*
 * Implements the nth-child family of selectors: it stores the an+b pair, serializes it back to
 * CSS, and tests whether an element's one-based position equals an+b for some n of zero or more.
 * Plain child forms read the element's sibling index directly. Of-type and of-clause forms instead
 * count qualifying siblings one by one. Each counting step is charged to the match context's walk
 * budget, and the match returns false when that budget runs out.
 */
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// CSS4 nth-child family pseudo-classes plus nth-of-type / nth-last-of-type.
/// Carries the an+b coefficients. When <see cref="Of"/> is non-null the of-clause filters
/// the sibling set to members the list matches.
/// </summary>
public sealed class NthSelector : SimpleSelector
{
    internal NthSelector(NthKind nthKind, int a, int b, SelectorList? of)
    {
        NthKind = nthKind;
        A = a;
        B = b;
        Of = of;
    }

    public NthKind NthKind { get; }

    /// <summary>The coefficient of n. 0 means a fixed position (only B).</summary>
    public int A { get; }

    /// <summary>The B offset.</summary>
    public int B { get; }

    /// <summary>The of-clause, or null for the plain (non-of) form.</summary>
    public SelectorList? Of { get; }

    public override Specificity Specificity =>
        new Specificity(0, 1, 0) + (Of?.MaxSpecificity ?? Specificity.Zero);

    internal override int InnerMatchDepth => Of?.MatchDepth + 1 ?? 0;

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append(NthKind switch
        {
            NthKind.Child => ":nth-child(",
            NthKind.LastChild => ":nth-last-child(",
            NthKind.OfType => ":nth-of-type(",
            _ => ":nth-last-of-type(",
        });
        sb.Append(FormatAnB(A, B));
        if (Of != null)
        {
            sb.Append(" of ");
            Of.WriteCss(sb);
        }
        sb.Append(')');
    }

    public static string FormatAnB(int a, int b)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // When a is 0 only b is printed; a of 1 or -1 becomes "n" or "-n"; b gets an explicit sign
        // and is left out when zero, e.g. (2,1) gives "2n+1", (-1,3) gives "-n+3", (0,0) gives
        // "0".
        if (a == 0)
        {
            return b.ToString(c);
        }

        var s = a == 1
            ? "n"
            : a == -1
                ? "-n"
                : a.ToString(c) + "n";
        if (b > 0)
        {
            s += "+" + b.ToString(c);
        }
        else if (b < 0)
        {
            s += b.ToString(c);
        }

        return s;
    }

    public static bool MatchesIndex(int a, int b, int index)
    {
        // Subtracting in long keeps index minus b from overflowing for extreme b. The index
        // matches when d is a non-negative multiple of a: for 2n+1 at index 5, d=4 gives n=2; for
        // -n+3 at index 5, d=2 gives n=-2 and fails.
        var d = (long)index - b;
        if (a == 0)
        {
            return d == 0;
        }

        return d % a == 0 && d / a >= 0;
    }

    internal override bool Matches(StyleElement e, ref MatchContext context)
    {
        var fromEnd = NthKind is NthKind.LastChild or NthKind.LastOfType;
        var ofType = NthKind is NthKind.OfType or NthKind.LastOfType;

        // Without of-type or an of-clause, the position comes straight from the sibling index,
        // counted from the end for the last-child kinds.
        if (!ofType && Of == null)
        {
            return MatchesIndex(A, B, fromEnd ? e.GetChildIndexFromEnd() : e.GetChildIndex());
        }

        // With an of-clause, the element itself must match the list before its position is
        // counted.
        if (Of != null && !SelectorMatcher.MatchesAny(Of, e, ref context))
        {
            return false;
        }

        // The ordinal starts at 1 for the element itself. It then counts preceding siblings
        // (following ones for the last kinds) that share its tag for of-type kinds, or that match
        // the of-clause otherwise.
        var ordinal = 1;
        for (var s = fromEnd ? e.NextSibling : e.PreviousSibling; s != null; s = fromEnd ? s.NextSibling : s.PreviousSibling)
        {
            if (!context.VisitSelectorWalkStep())
            {
                return false;
            }

            if (ofType
                ? AsciiCase.EqualsIgnoreCase(s.Tag, e.Tag)
                : SelectorMatcher.MatchesAny(Of!, s, ref context))
            {
                ordinal++;
            }

            // A budget cut inside nested matching leaves the count unproven, so the match returns
            // false instead of testing a partial count.
            if (context.HasBudgetExceeded)
            {
                return false;
            }
        }

        return MatchesIndex(A, B, ordinal);
    }

    internal static bool HasNoSameTypeSibling(StyleElement e, bool forward, ref MatchContext context)
    {
        for (var s = forward ? e.NextSibling : e.PreviousSibling; s != null; s = forward ? s.NextSibling : s.PreviousSibling)
        {
            // Walks siblings in one direction; a same-tag sibling or a refused walk step returns
            // false, so true means the walk reached the end.
            if (!context.VisitSelectorWalkStep() || AsciiCase.EqualsIgnoreCase(s.Tag, e.Tag))
            {
                return false;
            }
        }

        return true;
    }
}
