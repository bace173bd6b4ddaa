using JalleDor.Css.Selectors;

namespace JalleDor.Css.Cascade;

/// <summary>A single <c>@scope</c> boundary on the descent path — the ancestor's
/// <c>@scope</c> rule plus the chain link to the <c>@scope</c> it is nested in (CSS Cascade
/// 6 §2.3 proximity levels). Shared by the tree cascade matcher and the builder's build-time
/// matcher so an accepted <c>:has()</c> descendant anchors to the <i>innermost</i> scoping
/// root.</summary>
internal sealed class ScopeGate
{
    public ScopeGate(CssScopeRule rule, ScopeGate? parent)
    {
        Rule = rule;
        Start = rule.Start;
        End = rule.End;
        Parent = parent;
        // True when this or any enclosing gate's start or end uses :has(), so the flag covers the
        // whole chain.
        ContainsHas = parent?.ContainsHas == true || HasIn(Start) || HasIn(End);
    }

    private static bool HasIn(SelectorList? list)
    {
        // An absent start or end list adds no :has().
        if (list == null)
        {
            return false;
        }
        foreach (ComplexSelector c in list.Selectors)
        {
            if (c.ContainsHas)
            {
                return true;
            }
        }
        return false;
    }

    public bool ContainsHas { get; }

    public CssScopeRule Rule { get; }

    public SelectorList? Start { get; }

    public SelectorList? End { get; }

    public ScopeGate? Parent { get; }
}
