using System.Text;

namespace JalleDor.Css.Selectors;

/// <summary>
/// Shadow-tree :host()/:host-context() functions (CSS Scoping 1). Kept so the grammar
/// round-trips; with no shadow-tree matching model, document matching treats them as
/// non-matching.
/// </summary>
public sealed class HostFunctionSelector : SimpleSelector
{
    internal HostFunctionSelector(bool context, SelectorList argument)
    {
        IsContext = context;
        Argument = argument;
    }

    public bool IsContext { get; }

    public SelectorList Argument { get; }

    /// <summary>
    /// The function counts as one class, plus its argument's most specific selector.
    /// </summary>
    public override Specificity Specificity => new Specificity(0, 1, 0) + Argument.MaxSpecificity;

    internal override int InnerMatchDepth => Argument.MatchDepth + 1;

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append(IsContext ? ":host-context(" : ":host(");
        Argument.WriteCss(sb);
        sb.Append(')');
    }

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        // Always false in document matching, whatever the argument.
        return false;
    }
}
