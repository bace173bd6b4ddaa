using System.Text;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A logical pseudo-class: :not(), :is() or :where() (same matching as :is(), zero
/// specificity).
/// </summary>
public sealed class LogicalSelector : SimpleSelector
{
    internal LogicalSelector(LogicalKind logicalKind, SelectorList arguments)
    {
        LogicalKind = logicalKind;
        Arguments = arguments;
    }

    public LogicalKind LogicalKind { get; }

    public SelectorList Arguments { get; }

    /// <summary>
    /// :not() and :is() take their most specific argument. :where() always contributes zero.
    /// </summary>
    public override Specificity Specificity => LogicalKind == LogicalKind.Where
        ? Specificity.Zero
        : Arguments.MaxSpecificity;

    internal override int InnerMatchDepth => Arguments.MatchDepth + 1;

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append(LogicalKind switch
        {
            LogicalKind.Not => ":not(",
            LogicalKind.Is => ":is(",
            _ => ":where(",
        });
        Arguments.WriteCss(sb);
        sb.Append(')');
    }

    /// <summary>
    /// The argument list is matched once, and :not() negates the result only after the budget
    /// check.
    /// </summary>
    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        var inner = SelectorMatcher.MatchesAny(Arguments, element, ref context);
        // A budget-aborted arm has not proven the argument unmatched; negating it would let
        // :not() report a false match. Let the caller's budget check abort the style result.
        if (context.HasBudgetExceeded)
        {
            return false;
        }

        return LogicalKind == LogicalKind.Not ? !inner : inner;
    }
}
