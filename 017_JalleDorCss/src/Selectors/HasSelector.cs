using System.Text;

namespace JalleDor.Css.Selectors;

/// <summary>
/// CSS :has() relational pseudo-class. Results are cached per element in the
/// <see cref="HasMatchCache"/> held by the <see cref="MatchContext"/>, so the selector itself
/// stays immutable. Each evaluation traverses at most the subtree once, bounded by the
/// current style-result budget.
/// </summary>
public sealed class HasSelector : SimpleSelector
{
    /// <summary>
    /// Computed once from the arguments, taking the maximum of the per-selector values. An empty
    /// argument list yields Zero.
    /// </summary>
    private readonly Specificity _specificity;

    internal HasSelector(SelectorList arguments)
    {
        Arguments = arguments;
        var max = Specificity.Zero;
        foreach (var sel in arguments.Selectors)
        {
            max = Specificity.Max(max, sel.Specificity);
        }

        _specificity = max;
    }

    public SelectorList Arguments { get; }

    public override Specificity Specificity => _specificity;

    internal override int InnerMatchDepth => Arguments.MatchDepth + 1;

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append(":has(");
        Arguments.WriteCss(sb);
        sb.Append(')');
    }

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        context.EvaluatedHas = true; // A node reaching :has() cannot reuse the sharing cache.
        // The cache is created lazily on the context and shared by every :has() evaluated during
        // this match. It is keyed by selector and element.
        var cache = context.HasCache ??= new HasMatchCache();
        if (cache.TryGet(this, element, out var cached))
        {
            return cached;
        }

        var result = Evaluate(element, ref context);
        cache.Set(this, element, result);
        return result;
    }

    private bool Evaluate(StyleElement anchor, ref MatchContext context)
    {
        // The anchor fields are saved and restored in finally. A nested :has() inside an argument,
        // or an early return, then leaves the outer evaluation's anchor intact.
        var prevAnchor = context.HasAnchor;
        var prevParent = context.HasAnchorParent;
        var prevRel = context.HasRelative;
        context.HasAnchor = anchor;
        context.HasAnchorParent = anchor.Parent;
        try
        {
            foreach (var rel in Arguments.Selectors)
            {
                context.HasRelative = rel;
                if (MatchRelative(rel, anchor, ref context))
                {
                    return true;
                }

                // A style-result budget aborted relative-selector matching; this element's
                // :has() result is therefore inconclusive, not proven false.
                if (context.HasBudgetExceeded)
                {
                    break;
                }
            }

            return false;
        }
        finally
        {
            context.HasAnchor = prevAnchor;
            context.HasAnchorParent = prevParent;
            context.HasRelative = prevRel;
        }
    }

    /// <summary>
    /// Match a :has() relative selector anchored at <paramref name="anchor"/>. A leading
    /// descendant/child combinator scans the anchor's subtree; a leading sibling combinator
    /// probes the following siblings (and their subtrees when the chain needs depth).
    /// </summary>
    private static bool MatchRelative(ComplexSelector rel, StyleElement anchor, ref MatchContext context)
    {
        var combs = rel.Combinators;
        // Reads the first combinator, so every relative selector must start with one.
        var leadingSibling = combs[0] is Combinator.NextSibling or Combinator.SubsequentSibling;
        var anyDescendant = false;
        var anyChild = false;
        var allNext = true;
        var childCount = 0;
        foreach (var c in combs)
        {
            if (c == Combinator.Descendant)
            {
                anyDescendant = true;
            }
            else if (c == Combinator.Child)
            {
                anyChild = true;
                childCount++;
            }

            if (c != Combinator.NextSibling)
            {
                allNext = false;
            }
        }

        // The last compound is the subject.
        var last = rel.Compounds.Count - 1;

        // Leading descendant/child: scan the subtree, bounded by the number of child
        // combinators unless a descendant combinator allows any depth.
        if (!leadingSibling)
        {
            // Only child combinators bound the depth: "> a > b" scans two levels. Any descendant
            // combinator lifts the bound.
            var maxDepth = anyDescendant ? int.MaxValue : childCount;
            return ScanSubtree(rel, last, anchor, maxDepth, ref context);
        }

        // Leading sibling probes: a next-sibling-only chain tests just as many following
        // siblings as it has combinators; otherwise the whole sibling run is walked.
        var maxSteps = allNext ? combs.Count : int.MaxValue;
        // For example, "+ a + b" probes at most two following siblings. A chain with any "~" walks
        // the whole run.
        var steps = 0;
        for (var s = anchor.NextSibling; s != null && steps < maxSteps; s = s.NextSibling, steps++)
        {
            if (!Visit(ref context))
            {
                return false;
            }

            if (SelectorMatcher.MatchRelativeCandidate(rel, last, s, ref context))
            {
                return true;
            }

            if (context.HasBudgetExceeded)
            {
                return false;
            }

            // After a leading sibling combinator, a later child or descendant combinator can place
            // the subject inside that sibling's subtree.
            if (anyDescendant || anyChild)
            {
                var maxDepth = anyDescendant ? int.MaxValue : childCount;
                if (ScanSubtree(rel, last, s, maxDepth, ref context))
                {
                    return true;
                }
            }

            if (context.HasBudgetExceeded)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests the subject compound against descendants of root at most maxDepth levels down. A
    /// maxDepth of zero or less scans nothing.
    /// </summary>
    private static bool ScanSubtree(ComplexSelector rel, int last, StyleElement root, int maxDepth, ref MatchContext context)
    {
        if (maxDepth <= 0)
        {
            return false;
        }

        // Iterative pre-order walk of the descendants, at most maxDepth levels below root.
        var node = root.FirstChild;
        // Depth counts levels below root, so with maxDepth 1 only the direct children are tested.
        var depth = 1;
        while (node != null)
        {
            if (!Visit(ref context))
            {
                return false;
            }

            if (SelectorMatcher.MatchRelativeCandidate(rel, last, node, ref context))
            {
                return true;
            }

            if (context.HasBudgetExceeded)
            {
                return false;
            }

            var descend = depth < maxDepth ? node.FirstChild : null;
            if (descend != null)
            {
                node = descend;
                depth++;
                continue;
            }

            // The walk climbs until a sibling is found. Reaching root or depth 0 ends the walk, so
            // it never leaves root's subtree.
            while (node.NextSibling == null)
            {
                node = node.Parent;
                depth--;
                if (node == null || ReferenceEquals(node, root) || depth <= 0)
                {
                    return false;
                }
            }

            node = node.NextSibling;
        }

        return false;
    }

    // Charged for each node visited by a :has() probe.
    private static bool Visit(ref MatchContext context) => context.VisitHasStep();
}
