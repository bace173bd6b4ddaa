/*
 * Maps utility class names to CSS declarations for grid tracks and auto-flow, flex direction and
 * wrap, alignment and justification, gaps, spacing between children, accent, caret and divide
 * colors, overflow, scrolling and scrollbars, and text wrapping. Fixed names are paired with
 * literal property values, mostly by looping over tables of key and value pairs. Value-taking
 * families (grid tracks, gaps, space, colors, tab) are given theme keys, a bare-value handler and
 * a declaration builder. IsZeroSpacing is used by the space handler to print plain zeros instead
 * of calc expressions.
 */
namespace JalleDor.Tailwind.Compilation;

#nullable enable

using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

internal sealed partial class CoreUtilities
{
    /// <summary>
    /// Everything here runs in one pass; the table loops build each name by joining a fixed prefix
    /// to the key, so the key on the left can differ from the CSS value on the right.
    /// </summary>
    private void RegisterFlexGrid()
    {
        // Grid auto flow.
        S("grid-flow-row", ("grid-auto-flow", "row"));
        S("grid-flow-col", ("grid-auto-flow", "column"));
        S("grid-flow-dense", ("grid-auto-flow", "dense"));
        S("grid-flow-row-dense", ("grid-auto-flow", "row dense"));
        S("grid-flow-col-dense", ("grid-auto-flow", "column dense"));

        // Grid auto columns/rows.
        foreach (var (name, prop, themeKey) in new[] { ("auto-cols", "grid-auto-columns", "--grid-auto-columns"), ("auto-rows", "grid-auto-rows", "--grid-auto-rows") })
        {
            // Each lambda below captures prop0, so the auto-cols handlers keep grid-auto-columns
            // and the auto-rows handlers keep grid-auto-rows.
            var prop0 = prop;
            // A bare number becomes a --spacing() call only when the theme resolves a spacing
            // value and Js.IsMultipleOfQuarter accepts the number, so auto-cols-4 yields
            // --spacing(4); in any other case the handler returns null and produces no value.
            Functional(name, new FunctionalOptions
            {
                ThemeKeys = K(themeKey),
                HandleBareValue = v =>
                    _theme.Resolve(null, s_spacing) != null && Js.IsMultipleOfQuarter(v.Value)
                        ? $"--spacing({v.Value})"
                        : null,
                Handle = (v, _) => L(D(prop0, v)),
                StaticValues = Statics(
                    ("auto", L(D(prop0, "auto"))),
                    ("min", L(D(prop0, "min-content"))),
                    ("max", L(D(prop0, "max-content"))),
                    ("fr", L(D(prop0, "minmax(0, 1fr)")))),
            });
        }

        // Grid template columns/rows.
        foreach (var (name, prop, themeKey) in new[] { ("grid-cols", "grid-template-columns", "--grid-template-columns"), ("grid-rows", "grid-template-rows", "--grid-template-rows") })
        {
            var prop0 = prop;
            // A bare value must pass Js.IsStrictPositiveInteger, so grid-cols-3 gives repeat(3,
            // minmax(0, 1fr)); zero, negatives and fractions return null.
            Functional(name, new FunctionalOptions
            {
                ThemeKeys = K(themeKey),
                HandleBareValue = v =>
                    !Js.IsStrictPositiveInteger(v.Value) ? null : $"repeat({v.Value}, minmax(0, 1fr))",
                Handle = (v, _) => L(D(prop0, v)),
                StaticValues = Statics(
                    ("none", L(D(prop0, "none"))),
                    ("subgrid", L(D(prop0, "subgrid")))),
            });
        }

        // Flex direction/wrap.
        S("flex-row", ("flex-direction", "row"));
        S("flex-row-reverse", ("flex-direction", "row-reverse"));
        S("flex-col", ("flex-direction", "column"));
        S("flex-col-reverse", ("flex-direction", "column-reverse"));
        S("flex-wrap", ("flex-wrap", "wrap"));
        S("flex-nowrap", ("flex-wrap", "nowrap"));
        S("flex-wrap-reverse", ("flex-wrap", "wrap-reverse"));

        // place-content *.
        foreach (var (key, value) in new (string, string)[]
        {
            ("center", "center"), ("start", "start"), ("end", "end"),
            ("center-safe", "safe center"), ("end-safe", "safe end"),
            ("between", "space-between"), ("around", "space-around"), ("evenly", "space-evenly"),
            ("baseline", "baseline"), ("stretch", "stretch"),
        })
        {
            // The safe variants reorder the words, so place-content-center-safe emits "safe
            // center" rather than the key itself.
            S("place-content-" + key, ("place-content", value));
        }
        // place-items *.
        foreach (var (key, value) in new (string, string)[]
        {
            ("center", "center"), ("start", "start"), ("end", "end"),
            ("center-safe", "safe center"), ("end-safe", "safe end"),
            ("baseline", "baseline"), ("stretch", "stretch"),
        })
        {
            S("place-items-" + key, ("place-items", value));
        }
        // content-* (align-content).
        foreach (var (key, value) in new (string, string)[]
        {
            ("normal", "normal"), ("center", "center"), ("start", "flex-start"), ("end", "flex-end"),
            ("center-safe", "safe center"), ("end-safe", "safe flex-end"), ("between", "space-between"),
            ("around", "space-around"), ("evenly", "space-evenly"), ("baseline", "baseline"), ("stretch", "stretch"),
        })
        {
            // Unlike place-content, start and end here map to flex-start and flex-end.
            S("content-" + key, ("align-content", value));
        }
        // items-* (align-items).
        foreach (var (key, value) in new (string, string)[]
        {
            ("center", "center"), ("start", "flex-start"), ("end", "flex-end"),
            ("center-safe", "safe center"), ("end-safe", "safe flex-end"),
            ("baseline", "baseline"), ("baseline-last", "last baseline"), ("stretch", "stretch"),
        })
        {
            // baseline-last becomes "last baseline" for align-items.
            S("items-" + key, ("align-items", value));
        }
        // justify-* (justify-content).
        foreach (var (key, value) in new (string, string)[]
        {
            ("normal", "normal"), ("center", "center"), ("start", "flex-start"), ("end", "flex-end"),
            ("center-safe", "safe center"), ("end-safe", "safe flex-end"), ("between", "space-between"),
            ("around", "space-around"), ("evenly", "space-evenly"), ("baseline", "baseline"), ("stretch", "stretch"),
        })
        {
            S("justify-" + key, ("justify-content", value));
        }
        // justify-items-*.
        foreach (var (key, value) in new (string, string)[]
        {
            ("normal", "normal"), ("center", "center"), ("start", "start"), ("end", "end"),
            ("center-safe", "safe center"), ("end-safe", "safe end"), ("stretch", "stretch"),
        })
        {
            // justify-items keeps plain start and end, while justify-* (justify-content) uses
            // flex-start and flex-end.
            S("justify-items-" + key, ("justify-items", value));
        }

        // gap / gap-x / gap-y.
        foreach (var (name, prop) in new (string, string)[] { ("gap", "gap"), ("gap-x", "column-gap"), ("gap-y", "row-gap") })
        {
            var prop0 = prop;
            // gap-x targets column-gap and gap-y targets row-gap; all three are given the theme
            // keys --gap and --spacing.
            Spacing(name, K("--gap", "--spacing"), v => L(D(prop0, v)));
        }

        // space-x / space-y.
        foreach (var axis in new[] { "x", "y" })
        {
            var start = axis == "x" ? "margin-inline-start" : "margin-block-start";
            var end = axis == "x" ? "margin-inline-end" : "margin-block-end";
            // The --tw-sort value is row-gap for the x axis and column-gap for the y axis.
            var sort = axis == "x" ? "row-gap" : "column-gap";
            // The props factory is built once per axis and called inside every output, so space-x
            // and space-x-reverse emit the same property list.
            var props = Props(P($"--tw-space-{axis}-reverse", "0", null));
            // With --tw-space-x-reverse at 0, the start margin is v * 0 = 0 and the end margin is
            // v * (1 - 0) = v; when the reverse utility sets it to 1, start becomes v and end
            // becomes 0, moving the space to the other side of each child.
            Spacing("space-" + axis, K("--space", "--spacing"), v =>
            {
                // A zero value writes both margins as plain 0, skipping the calc wrappers.
                var zero = IsZeroSpacing(v);
                return L(
                    props(),
                    Rule(":where(& > :not(:last-child))",
                        D("--tw-sort", sort),
                        D($"--tw-space-{axis}-reverse", "0"),
                        D(start, zero ? "0" : $"calc({v} * var(--tw-space-{axis}-reverse))"),
                        D(end, zero ? "0" : $"calc({v} * calc(1 - var(--tw-space-{axis}-reverse)))")));
            }, supportsNegative: true);
            // This only sets the reverse flag to 1 on the same child selector; the margins still
            // come from a matching space-* utility reading that variable.
            S("space-" + axis + "-reverse", () => L(
                props(),
                Rule(":where(& > :not(:last-child))",
                    D("--tw-sort", sort),
                    D($"--tw-space-{axis}-reverse", "1"))));
        }

        // Accent / caret / divide colors.
        S("accent-auto", ("accent-color", "auto"));
        Color("accent", K("--accent-color", "--color"), v => L(D("accent-color", v)));
        Color("caret", K("--caret-color", "--color"), v => L(D("caret-color", v)));
        // Divide colors apply border-color to every child except the last, with --tw-sort set to
        // divide-color; its theme keys include --border-color besides --divide-color and --color.
        Color("divide", K("--divide-color", "--border-color", "--color"), v =>
            L(Rule(":where(& > :not(:last-child))",
                D("--tw-sort", "divide-color"),
                D("border-color", v))));

        // place-self-* (align + justify self).
        foreach (var (key, value) in new (string, string)[]
        {
            ("auto", "auto"), ("start", "start"), ("end", "end"), ("center", "center"),
            ("end-safe", "safe end"), ("center-safe", "safe center"), ("stretch", "stretch"),
        })
        {
            S("place-self-" + key, ("place-self", value));
        }

        // self-* (align-self).
        foreach (var (key, value) in new (string, string)[]
        {
            ("auto", "auto"), ("start", "flex-start"), ("end", "flex-end"), ("center", "center"),
            ("end-safe", "safe flex-end"), ("center-safe", "safe center"), ("stretch", "stretch"),
            ("baseline", "baseline"), ("baseline-last", "last baseline"),
        })
        {
            S("self-" + key, ("align-self", value));
        }

        // justify-self-*.
        foreach (var (key, value) in new (string, string)[]
        {
            ("auto", "auto"), ("start", "flex-start"), ("end", "flex-end"), ("center", "center"),
            ("end-safe", "safe flex-end"), ("center-safe", "safe center"), ("stretch", "stretch"),
        })
        {
            S("justify-self-" + key, ("justify-self", value));
        }

        // Overflow.
        foreach (var key in new[] { "auto", "hidden", "clip", "visible", "scroll" })
        {
            S("overflow-" + key, ("overflow", key));
            S("overflow-x-" + key, ("overflow-x", key));
            S("overflow-y-" + key, ("overflow-y", key));
        }

        // Overscroll.
        foreach (var key in new[] { "auto", "contain", "none" })
        {
            S("overscroll-" + key, ("overscroll-behavior", key));
            S("overscroll-x-" + key, ("overscroll-behavior-x", key));
            S("overscroll-y-" + key, ("overscroll-behavior-y", key));
        }

        // Scroll behavior.
        S("scroll-auto", ("scroll-behavior", "auto"));
        S("scroll-smooth", ("scroll-behavior", "smooth"));

        // Scrollbar.
        S("scrollbar-auto", ("scrollbar-width", "auto"));
        S("scrollbar-thin", ("scrollbar-width", "thin"));
        S("scrollbar-none", ("scrollbar-width", "none"));
        // Both custom properties are typed as colors and start at #0000, a fully transparent
        // color.
        var scrollbarProps = Props(
            P("--tw-scrollbar-thumb", "#0000", "<color>"),
            P("--tw-scrollbar-track", "#0000", "<color>"));
        // Thumb and track each set only their own variable but write scrollbar-color from both, so
        // using just one leaves the other at its transparent initial value.
        Color("scrollbar-thumb", K("--color"), v => L(
            scrollbarProps(),
            D("--tw-scrollbar-thumb", v),
            D("scrollbar-color", "var(--tw-scrollbar-thumb) var(--tw-scrollbar-track)")));
        Color("scrollbar-track", K("--color"), v => L(
            scrollbarProps(),
            D("--tw-scrollbar-track", v),
            D("scrollbar-color", "var(--tw-scrollbar-thumb) var(--tw-scrollbar-track)")));

        // Scrollbar gutter.
        S("scrollbar-gutter-auto", ("scrollbar-gutter", "auto"));
        S("scrollbar-gutter-stable", ("scrollbar-gutter", "stable"));
        S("scrollbar-gutter-both", ("scrollbar-gutter", "stable both-edges"));

        // truncate, text-ellipsis, text-clip.
        S("truncate",
            ("overflow", "hidden"),
            ("text-overflow", "ellipsis"),
            ("white-space", "nowrap"));
        S("text-ellipsis", ("text-overflow", "ellipsis"));
        S("text-clip", ("text-overflow", "clip"));

        // Hyphens.
        foreach (var key in new[] { "none", "manual", "auto" })
        {
            // Each hyphens utility writes the -webkit- prefixed property before the standard one,
            // both with the same key.
            S("hyphens-" + key,
                ("-webkit-hyphens", key),
                ("hyphens", key));
        }

        // Whitespace.
        foreach (var key in new[] { "normal", "nowrap", "pre", "pre-line", "pre-wrap", "break-spaces" })
        {
            S("whitespace-" + key, ("white-space", key));
        }

        // Tab size.
        Functional("tab", new FunctionalOptions
        {
            HandleBareValue = BareInteger,
            Handle = (v, _) => L(D("tab-size", v)),
        });

        // Text wrap / overflow-wrap / word-break.
        S("text-wrap", ("text-wrap", "wrap"));
        S("text-nowrap", ("text-wrap", "nowrap"));
        S("text-balance", ("text-wrap", "balance"));
        S("text-pretty", ("text-wrap", "pretty"));
        // break-normal resets both overflow-wrap and word-break, whereas break-all and break-keep
        // touch only word-break.
        S("break-normal",
            ("overflow-wrap", "normal"),
            ("word-break", "normal"));
        S("break-all", ("word-break", "break-all"));
        S("break-keep", ("word-break", "keep-all"));
        S("wrap-anywhere", ("overflow-wrap", "anywhere"));
        S("wrap-break-word", ("overflow-wrap", "break-word"));
        S("wrap-normal", ("overflow-wrap", "normal"));
    }

    /// <summary>
    /// Decides whether a spacing value is zero so the space handler can print 0 instead of a calc;
    /// any other input returns false and keeps the calc form.
    /// </summary>
    private static bool IsZeroSpacing(string v)
    {
        // These two spellings are matched as literal text before any parsing, covering the
        // bare-value output for 0 and -0.
        if (v == "--spacing(0)" || v == "--spacing(-0)")
        {
            return true;
        }

        // A zero counts when it has no unit, as in "0", or when DataTypes.IsLength accepts the
        // whole string, as it is meant to for "0px"; a zero whose unit IsLength rejects, or
        // anything Dimension.Parse cannot read, stays nonzero.
        var dim = Dimension.Parse(v);
        return dim.HasValue && dim.Value.Number == 0 && (dim.Value.Unit == null || DataTypes.IsLength(v));
    }
}
