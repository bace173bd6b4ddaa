using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Selectors;

/// <summary>
/// :dir(ltr|rtl) compares the element's resolved direction. Hosts that do not track
/// direction report Ltr.
/// </summary>
public sealed class DirSelector : SimpleSelector
{
    internal DirSelector(StyleDirection direction)
    {
        Direction = direction;
    }

    /// <summary>The required resolved direction.</summary>
    public StyleDirection Direction { get; }

    public override Specificity Specificity => new Specificity(0, 1, 0);

    public override void WriteCss(StringBuilder sb) => sb.Append(Direction == StyleDirection.Rtl ? ":dir(rtl)" : ":dir(ltr)");

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        // The default Direction is Ltr, so :dir(rtl) matches only on hosts that override it.
        return element.Direction == Direction;
    }
}

/// <summary>
/// The functional :lang(en, *-Latn): the language tag of the nearest ancestor-or-self
/// carrying one matches when it equals a range or starts a "range-..." subtag sequence,
/// ASCII case-insensitively; "*" matches any non-empty tag and "*-x" matches a tag whose
/// subtags after the first start with "x". The ancestor walk is bounded.
/// </summary>
public sealed class LangSelector : SimpleSelector
{
    internal LangSelector(IReadOnlyList<string> ranges)
    {
        Ranges = ranges;
    }

    /// <summary>The ranges in source order (compared case-insensitively).</summary>
    public IReadOnlyList<string> Ranges { get; }

    public override Specificity Specificity => new Specificity(0, 1, 0);

    public override void WriteCss(StringBuilder sb)
    {
        sb.Append(":lang(");
        for (var i = 0; i < Ranges.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            CssSerializer.WriteIdent(sb, Ranges[i]);
        }

        sb.Append(')');
    }

    internal override bool Matches(StyleElement element, ref MatchContext context)
    {
        string? language = null;
        var depth = 0;
        // The walk stops after 4096 elements or when the budget runs out. Either way no language
        // is found and the result is false.
        for (StyleElement? e = element; e != null && depth++ < 4096; e = e.Parent)
        {
            if (!context.VisitSelectorWalkStep())
            {
                return false;
            }

            // The nearest non-null tag wins, even an empty one, which stops the climb.
            language = e.Language;
            if (language != null)
            {
                break;
            }
        }

        if (language == null)
        {
            return false;
        }

        foreach (var range in Ranges)
        {
            // Empty ranges are skipped.
            if (range.Length == 0)
            {
                continue;
            }

            // "*" decides immediately, so later ranges are not tried.
            if (range == "*")
            {
                return language.Length > 0;
            }

            if (range.StartsWith("*-", StringComparison.Ordinal))
            {
                // Only the subtags after the first dash are tested. For range "*-Latn" on
                // "sr-Latn-RS", dash is 2 and index 2+6-1=7 holds '-', so it matches. On
                // "sr-Latnx" that index holds 'x', so it does not.
                var dash = language.IndexOf('-');
                if (dash < 0 || !AsciiCase.StartsWith(language.Substring(dash), range.Substring(1), true))
                {
                    continue;
                }

                if (language.Length != dash + range.Length - 1 && language[dash + range.Length - 1] != '-')
                {
                    continue;
                }

                return true;
            }

            // "en" matches "en" and "en-US" but not "eng".
            if (AsciiCase.StartsWith(language, range, true)
                && (language.Length == range.Length || language[range.Length] == '-'))
            {
                return true;
            }
        }

        return false;
    }
}
