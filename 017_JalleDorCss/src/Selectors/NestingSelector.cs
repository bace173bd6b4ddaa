using System.Text;

namespace JalleDor.Css.Selectors;

/// <summary>
/// The CSS Nesting & selector. In a nested rule it matches when the element matches the
/// parent rule's selector list; at the root it matches elements with no parent element
/// (document root or detached).
/// </summary>
public sealed class NestingSelector : SimpleSelector
{
    internal NestingSelector(SelectorList? parent)
    {
        Parent = parent;
    }

    /// <summary>The parent rule's selector list, or null at the root level.</summary>
    public SelectorList? Parent { get; }

    /// <summary>
    /// Inside a scope root, the parent list contributes its scope-nesting specificity rather than
    /// its maximum.
    /// </summary>
    public override Specificity Specificity => Parent is null
        ? Specificity.Zero
        : Parent.IsScopeRoot
            ? Parent.ScopeNestingSpecificity
            : Parent.MaxSpecificity;

    internal override int InnerMatchDepth => Parent?.MatchDepth + 1 ?? 0;

    public override void WriteCss(StringBuilder sb) => sb.Append('&');

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        if (Parent != null)
        {
            return SelectorMatcher.MatchesAny(Parent, element, ref context);
        }

        // At the root level, & behaves like :root, so detached elements with no parent also match.
        return element.IsRoot;
    }
}
