using System.Text;

namespace JalleDor.Css.Selectors;

/// <summary>
/// The scope-start reference matched by :scope: the context's scope root, or, with no
/// scope root, a root element.
/// </summary>
public sealed class ScopeRootSelector : SimpleSelector
{
    /// <summary>
    /// Only the two static instances exist. They behave identically and differ only by reference.
    /// </summary>
    private ScopeRootSelector()
    {
    }

    public override Specificity Specificity => Specificity.Zero;

    public override void WriteCss(StringBuilder sb)
    {
        // Written wrapped in :where() so that a re-parse keeps its zero specificity.
        sb.Append(":where(:scope)");
    }

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        var scope = context.ScopeRoot;
        return scope != null ? ReferenceEquals(element, scope) : element.IsRoot;
    }

    internal static readonly ScopeRootSelector Implicit = new();
    internal static readonly ScopeRootSelector Explicit = new();
}

/// <summary>
/// :scope inside a relational argument: the anchor element of the current :has() evaluation.
/// </summary>
public sealed class HasAnchorSelector : SimpleSelector
{
    private HasAnchorSelector()
    {
    }

    public override Specificity Specificity => Specificity.Zero;

    public override void WriteCss(StringBuilder sb) => sb.Append(":scope");

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        // Compared by reference identity against the anchor of the current :has() evaluation.
        return ReferenceEquals(element, context.HasAnchor);
    }

    internal static readonly HasAnchorSelector Instance = new();
}
