namespace JalleDor.Css.Selectors;

/// <summary>
/// Whether a parsed selector contains a :has() relational pseudo-class (which makes the
/// rule unavailable to style sharing: it cannot be keyed without tree relations).
/// </summary>
internal static class SelectorFeatures
{
    /// <summary>
    /// Returning true sends the rule away from style sharing, so any doubt resolves to true.
    /// </summary>
    public static bool ContainsHas(ComplexSelector s, int depth)
    {
        // Beyond 64 nested lists the answer is assumed true rather than recursing further.
        if (depth > 64)
        {
            return true; // Too deep to inspect: treat as containing :has().
        }

        foreach (var c in s.Compounds)
        {
            foreach (var simple in c.Selectors)
            {
                if (ContainsHas(simple, depth))
                {
                    return true;
                }
            }

            // Pseudo-element state selectors are inspected as well as the ordinary ones.
            foreach (var simple in c.PseudoElementStates)
            {
                if (ContainsHas(simple, depth))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Only selectors that hold a nested list recurse, one depth level each.
    /// </summary>
    private static bool ContainsHas(SimpleSelector x, int depth)
    {
        switch (x)
        {
            case HasSelector:
                return true;
            case LogicalSelector logical:
                return ContainsHas(logical.Arguments, depth + 1);
            case NthSelector nth:
                return nth.Of is { } list && ContainsHas(list, depth + 1);
            case NestingSelector nesting:
                return nesting.Parent is { } parent && ContainsHas(parent, depth + 1);
            default:
                return false;
        }
    }

    private static bool ContainsHas(SelectorList list, int depth)
    {
        foreach (var s in list.Selectors)
        {
            if (ContainsHas(s, depth))
            {
                return true;
            }
        }

        return false;
    }
}
