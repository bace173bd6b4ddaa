using JalleDor.Css;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// The user-agent rules for styling inline content — the inline-level analogue
/// of <see cref="TableStyleSheet"/>.<br/>
/// A <see cref="VisualNode"/> already honours what it is told, so the one rule
/// that genuinely matters is the block display of this engine's block elements
/// (a <c>&lt;div&gt;</c> reads inline to a stylesheet); everything else is the
/// same behaviour most browsers ship, without which a highlighted span loses
/// its colour and a link loses its underline.
/// </summary>
public static class InlineStyleSheet {
    /// <summary>
    /// The block-display list is the rule the engine depends on; the rest are conventional
    /// defaults. a:any-link:active is more specific than a:any-link, so its colour wins while both
    /// match. pre takes its block display and its monospace family from two separate rules.
    /// </summary>
    public const string Text = @"address, article, aside, blockquote, body, dd, details, dl, dt, fieldset, figcaption, figure, footer, form,
h1, h2, h3, h4, h5, h6, header, hgroup, hr, html, legend, main, nav, p, pre, search, section, summary { display: block; }
address, cite, dfn, em, i, var { font-style: italic; }
b, strong { font-weight: bolder; }
code, kbd, samp, pre, tt { font-family: monospace; }
pre { white-space: pre; }
small { font-size: smaller; }
sub { vertical-align: sub; font-size: smaller; line-height: normal; }
sup { vertical-align: super; font-size: smaller; line-height: normal; }
u, ins { text-decoration: underline; }
s, del, strike { text-decoration: line-through; }
abbr[title] { text-decoration: dotted underline; }
mark { background-color: Mark; color: MarkText; }
q::before { content: open-quote; }
q::after { content: close-quote; }
a:any-link { color: LinkText; text-decoration: underline; cursor: pointer; }
a:any-link:active { color: ActiveText; }
h1 { font-size: 2em; font-weight: bold; }
h2 { font-size: 1.5em; font-weight: bold; }
h3 { font-size: 1.17em; font-weight: bold; }
h4 { font-size: 1em; font-weight: bold; }
h5 { font-size: 0.83em; font-weight: bold; }
h6 { font-size: 0.67em; font-weight: bold; }
hr { color: gray; border-style: inset; border-width: 1px; margin: 0.5em auto; }
blockquote, figure { margin-inline: 40px; }
dd { margin-inline-start: 40px; }";

    /// <summary>
    /// Parsed once, on first access. Lazy's default mode also makes concurrent first reads share a
    /// single parse.
    /// </summary>
    private static readonly Lazy<StyleSheet> s_sheet = new(() =>
        StyleSheet.Parse(Text, "JalleDor inline-formatting stylesheet"));

    public static StyleSheet Sheet => s_sheet.Value;
}
