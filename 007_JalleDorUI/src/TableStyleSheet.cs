using JalleDor.Css;
using JalleDor.Css.Values;

namespace JalleDor.UI;

/// <summary>
/// The user-agent rules for table parts — the HTML defaults CSS 2.1 §17.2.2 and HTML §15.3.1
/// attach to those elements. Once the pipeline parses these part displays (see
/// <see cref="TableBuilder"/>), author and inline stylesheets override them like any other
/// UA-origin rule, and a table displayed beneath a styled part keeps the user's rules.
/// <br/>No <c>padding-bottom: 0</c> on captions (one fewer HTML-ism than the authorities) and
/// no <c>vertical-align: middle</c> on cells (a real behaviour change, taken on its own merits).
/// </summary>
public static class TableStyleSheet {
    /// <summary>
    /// table &gt; tr, td and th are more specific than the plain tr and td, th rules. Rows and
    /// cells placed directly in a table therefore get middle alignment instead of inherit.
    /// </summary>
    public const string Text = @"table { display: table; border-spacing: 2px; border-collapse: separate; text-indent: 0; }
caption { display: table-caption; text-align: center; }
colgroup { display: table-column-group; }
col { display: table-column; }
thead { display: table-header-group; vertical-align: middle; }
tbody { display: table-row-group; vertical-align: middle; }
tfoot { display: table-footer-group; vertical-align: middle; }
tr { display: table-row; vertical-align: inherit; }
td, th { display: table-cell; vertical-align: inherit; padding: 1px; }
table > tr, table > td, table > th { vertical-align: middle; }
th { font-weight: bold; text-align: center; }";

    /// <summary>
    /// Parsed once, on first access, like the inline sheet.
    /// </summary>
    private static readonly Lazy<StyleSheet> s_sheet = new(() =>
        StyleSheet.Parse(Text, "JalleDor table stylesheet"));

    public static StyleSheet Sheet => s_sheet.Value;
}
