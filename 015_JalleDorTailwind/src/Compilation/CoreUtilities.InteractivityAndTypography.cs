/*
 * Registers the cursor, touch, selection, resize, scroll-snap, scroll margin/padding, list,
 * appearance, color-scheme, column and break utilities, then the SVG fill and stroke, object-fit,
 * padding, text alignment, font, text-transform, decoration, placeholder and animation utilities,
 * and supplies a few helpers for other registration code. Most entries tie a fixed class name to
 * literal CSS declarations. The functional ones get a candidate and try its forms in a set order:
 * an arbitrary bracket value first, then theme lookups through `_theme`, then a bare value. In the
 * fill, stroke and decoration handlers that order decides whether a value becomes a color or a
 * width.
 */
using System;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Theming;
using JalleDor.Tailwind.Ast;
using Js = JalleDor.Tailwind.Internal.Js;
using DataTypes = JalleDor.Tailwind.Internal.DataTypes;
namespace JalleDor.Tailwind.Compilation;

internal sealed partial class CoreUtilities
{
    /// <summary>
    /// Registers the interactivity group. Each keyword array is expanded so that every entry yields
    /// one class whose name is the prefix plus the keyword and whose CSS value is that same
    /// keyword.
    /// </summary>
    private void RegisterInteractivity()
    {
        foreach (var d in new[]
        {
            "auto", "default", "pointer", "wait", "text", "move", "help", "not-allowed", "none",
            "context-menu", "progress", "cell", "crosshair", "vertical-text", "alias", "copy", "no-drop",
            "grab", "grabbing", "all-scroll", "col-resize", "row-resize", "n-resize", "e-resize",
            "s-resize", "w-resize", "ne-resize", "nw-resize", "se-resize", "sw-resize", "ew-resize",
            "ns-resize", "nesw-resize", "nwse-resize", "zoom-in", "zoom-out",
        })
            S("cursor-" + d, ("cursor", d));
        // Covers cursor names outside the fixed list. The value resolved through the `--cursor`
        // theme keys, or an arbitrary value, is written to `cursor` unchanged.
        Functional("cursor", new FunctionalOptions
        {
            ThemeKeys = K("--cursor"),
            Handle = (v, _) => L(D("cursor", v))
        });

        foreach (var d in new[] { "auto", "none", "manipulation" })
            S("touch-" + d, ("touch-action", d));
        // The three pan and pinch variables are shared by every `touch-pan-*` and
        // `touch-pinch-zoom` class. Each class fills in one variable and writes the same combined
        // `touch-action`.
        var tp = Props(P("--tw-pan-x"), P("--tw-pan-y"), P("--tw-pinch-zoom"));
        // The x, left and right directions all set `--tw-pan-x`, for example `touch-pan-left`
        // gives `pan-left`. The empty fallback in each `var(..., )` makes unset variables add
        // nothing, so `touch-pan-x` plus `touch-pinch-zoom` combine to `pan-x pinch-zoom`.
        foreach (var tt in new[] { "x", "left", "right" })
            S("touch-pan-" + tt, () => L(tp(), D("--tw-pan-x", "pan-" + tt),
                D("touch-action", "var(--tw-pan-x, ) var(--tw-pan-y, ) var(--tw-pinch-zoom, )")));
        foreach (var tt in new[] { "y", "up", "down" })
            S("touch-pan-" + tt, () => L(tp(), D("--tw-pan-y", "pan-" + tt),
                D("touch-action", "var(--tw-pan-x, ) var(--tw-pan-y, ) var(--tw-pinch-zoom, )")));
        S("touch-pinch-zoom", () => L(tp(), D("--tw-pinch-zoom", "pinch-zoom"),
            D("touch-action", "var(--tw-pan-x, ) var(--tw-pan-y, ) var(--tw-pinch-zoom, )")));

        foreach (var d in new[] { "none", "text", "all", "auto" })
            S("select-" + d, ("-webkit-user-select", d), ("user-select", d));
        S("resize-none", ("resize", "none")); S("resize-x", ("resize", "horizontal")); S("resize-y", ("resize", "vertical")); S("resize", ("resize", "both"));

        S("snap-none", ("scroll-snap-type", "none"));
        // The strictness variable is declared with `proximity` as its initial value. This lets
        // `snap-x` work without `snap-mandatory` or `snap-proximity`, which only change the
        // variable.
        var sp = Props(P("--tw-scroll-snap-strictness", "proximity", "*"));
        foreach (var v in new[] { "x", "y", "both" })
            S("snap-" + v, () => L(sp(), D("scroll-snap-type", v + " var(--tw-scroll-snap-strictness)")));
        S("snap-mandatory", () => L(sp(), D("--tw-scroll-snap-strictness", "mandatory")));
        S("snap-proximity", () => L(sp(), D("--tw-scroll-snap-strictness", "proximity")));
        S("snap-align-none", ("scroll-snap-align", "none")); S("snap-start", ("scroll-snap-align", "start"));
        S("snap-end", ("scroll-snap-align", "end")); S("snap-center", ("scroll-snap-align", "center"));
        S("snap-normal", ("scroll-snap-stop", "normal")); S("snap-always", ("scroll-snap-stop", "always"));

        // Only scroll margins accept negative values. The scroll-padding loop below passes no
        // `supportsNegative`.
        foreach (var (u, p) in new[] { ("scroll-m", "scroll-margin"), ("scroll-mx", "scroll-margin-inline"), ("scroll-my", "scroll-margin-block"), ("scroll-ms", "scroll-margin-inline-start"), ("scroll-me", "scroll-margin-inline-end"), ("scroll-mbs", "scroll-margin-block-start"), ("scroll-mbe", "scroll-margin-block-end"), ("scroll-mt", "scroll-margin-top"), ("scroll-mr", "scroll-margin-right"), ("scroll-mb", "scroll-margin-bottom"), ("scroll-ml", "scroll-margin-left") })
            Spacing(u, K("--scroll-margin", "--spacing"), v => L(D(p, v)), supportsNegative: true);
        foreach (var (u, p) in new[] { ("scroll-p", "scroll-padding"), ("scroll-px", "scroll-padding-inline"), ("scroll-py", "scroll-padding-block"), ("scroll-ps", "scroll-padding-inline-start"), ("scroll-pe", "scroll-padding-inline-end"), ("scroll-pbs", "scroll-padding-block-start"), ("scroll-pbe", "scroll-padding-block-end"), ("scroll-pt", "scroll-padding-top"), ("scroll-pr", "scroll-padding-right"), ("scroll-pb", "scroll-padding-bottom"), ("scroll-pl", "scroll-padding-left") })
            Spacing(u, K("--scroll-padding", "--spacing"), v => L(D(p, v)));

        S("list-inside", ("list-style-position", "inside")); S("list-outside", ("list-style-position", "outside"));
        Functional("list", new FunctionalOptions
        {
            ThemeKeys = K("--list-style-type"),
            Handle = (v, _) => L(D("list-style-type", v)),
            StaticValues = Statics(("none", L(D("list-style-type", "none"))), ("disc", L(D("list-style-type", "disc"))), ("decimal", L(D("list-style-type", "decimal"))))
        });
        Functional("list-image", new FunctionalOptions
        {
            ThemeKeys = K("--list-style-image"),
            Handle = (v, _) => L(D("list-style-image", v)),
            StaticValues = Statics(("none", L(D("list-style-image", "none"))))
        });

        S("appearance-none", ("appearance", "none")); S("appearance-auto", ("appearance", "auto"));
        S("scheme-normal", ("color-scheme", "normal")); S("scheme-dark", ("color-scheme", "dark")); S("scheme-light", ("color-scheme", "light"));
        S("scheme-light-dark", ("color-scheme", "light dark")); S("scheme-only-dark", ("color-scheme", "only dark")); S("scheme-only-light", ("color-scheme", "only light"));

        // `columns` accepts a bare integer, for example `columns-3`. It also accepts theme values
        // from `--columns` or `--container`, and the static `auto`.
        Functional("columns", new FunctionalOptions
        {
            ThemeKeys = K("--columns", "--container"),
            HandleBareValue = BareInteger,
            Handle = (v, _) => L(D("columns", v)),
            StaticValues = Statics(("auto", L(D("columns", "auto"))))
        });

        foreach (var v in new[] { "auto", "avoid", "all", "avoid-page", "page", "left", "right", "column" })
            S("break-before-" + v, ("break-before", v));
        foreach (var v in new[] { "auto", "avoid", "avoid-page", "avoid-column" })
            S("break-inside-" + v, ("break-inside", v));
        foreach (var v in new[] { "auto", "avoid", "all", "avoid-page", "page", "left", "right", "column" })
            S("break-after-" + v, ("break-after", v));
    }
    /// <summary>
    /// Registers SVG and typography utilities. Several prefixes here (`stroke`, `decoration`,
    /// `font`) share one name between two CSS properties, and each handler's check order picks
    /// which property a value goes to.
    /// </summary>
    private void RegisterSvgAndTypography()
    {
        // fill
        S("fill-none", ("fill", "none"));
        Fn("fill", c =>
        {
            // A bare prefix such as `fill` with no value yields no rule, and `fill-none` is
            // handled by its own entry.
            if (c.Value == null) return null;
            if (c.Value.IsArbitrary)
            {
                // Arbitrary values are read as colors, and the modifier is passed along as the
                // opacity part.
                var col = Colors.AsColor(c.Value.Value, c.Modifier, _theme);
                return col == null ? null : L(D("fill", col));
            }
            // Named values are only looked up as theme colors from the `--fill` and `--color`
            // keys. Anything unresolved yields null.
            var thCol = Colors.ResolveThemeColor(c, _theme, K("--fill", "--color"));
            return thCol == null ? null : L(D("fill", thCol));
        });
        // stroke
        S("stroke-none", ("stroke", "none"));
        Fn("stroke", c =>
        {
            if (c.Value == null) return null;
            if (c.Value.IsArbitrary)
            {
                var v = c.Value.Value;
                // An explicit data type hint wins. Otherwise the value is inferred, so
                // `stroke-[3px]` becomes a length and `stroke-[#000]` a color.
                var dt = c.Value.DataType ?? DataTypes.Infer(v, "color", "number", "length", "percentage");
                // Widths take no modifier, so `stroke-[2px]/50` is rejected instead of dropping
                // the `/50`.
                if (dt == "number" || dt == "length" || dt == "percentage")
                    return c.Modifier == null ? L(D("stroke-width", v)) : null;
                var col = Colors.AsColor(c.Value.Value, c.Modifier, _theme);
                return col == null ? null : L(D("stroke", col));
            }
            // Theme colors are tried before widths. A name present in both scales therefore
            // produces `stroke`, not `stroke-width`.
            var th = Colors.ResolveThemeColor(c, _theme, K("--stroke", "--color"));
            if (th != null) return L(D("stroke", th));
            // A modifier is only valid with a color, so once no color matched it makes the
            // candidate invalid.
            if (c.Modifier != null) return null;
            var width = _theme.Resolve(c.Value.Value, K("--stroke-width"));
            if (width != null) return L(D("stroke-width", width));
            // Bare positive integers are written without a unit. For example, `stroke-2` gives
            // `stroke-width: 2`, while `stroke-foo` gives null.
            return Js.IsPositiveInteger(c.Value.Value) ? L(D("stroke-width", c.Value.Value)) : null;
        });
        // object-fit / object-position
        foreach (var v in new[] { "contain", "cover", "fill", "none", "scale-down" })
            S("object-" + v, ("object-fit", v));
        Functional("object", new FunctionalOptions
        {
            ThemeKeys = K("--object-position"),
            Handle = (v, _) => L(D("object-position", v)),
            StaticValues = Statics(("top", L(D("object-position", "top"))), ("top-left", L(D("object-position", "left top"))), ("top-right", L(D("object-position", "right top"))), ("bottom", L(D("object-position", "bottom"))), ("bottom-left", L(D("object-position", "left bottom"))), ("bottom-right", L(D("object-position", "right bottom"))), ("left", L(D("object-position", "left"))), ("right", L(D("object-position", "right"))), ("center", L(D("object-position", "center"))))
        });

        // padding (sides as well, spacing-based)
        foreach (var (u, p) in new[] { ("p", "padding"), ("px", "padding-inline"), ("py", "padding-block"), ("ps", "padding-inline-start"), ("pe", "padding-inline-end"), ("pbs", "padding-block-start"), ("pbe", "padding-block-end"), ("pt", "padding-top"), ("pr", "padding-right"), ("pb", "padding-bottom"), ("pl", "padding-left") })
            Spacing(u, K("--padding", "--spacing"), v => L(D(p, v)));

        // text-align
        foreach (var v in new[] { "left", "center", "right", "justify", "start", "end" })
            S("text-" + v, ("text-align", v));
        Spacing("indent", K("--text-indent", "--spacing"), v => L(D("text-indent", v)), supportsNegative: true);
        foreach (var v in new[] { "baseline", "top", "middle", "bottom", "text-top", "text-bottom", "sub", "super" })
            S("align-" + v, ("vertical-align", v));
        Functional("align", new FunctionalOptions { Handle = (v, _) => L(D("vertical-align", v)) });

        // font family / weight / features / variation
        var fw = Props(P("--tw-font-weight"));
        Fn("font", c =>
        {
            // No `font-*` form accepts a modifier.
            if (c.Value == null || c.Modifier != null) return null;
            if (c.Value.IsArbitrary)
            {
                var v = c.Value.Value;
                // Inference picks between a weight and a family. `font-[Inter]` infers a family
                // name and sets `font-family`, while `font-[550]` sets the weight.
                var rtd = c.Value.DataType ?? DataTypes.Infer(v, "number", "generic-name", "family-name");
                if (rtd == "generic-name" || rtd == "family-name") return L(D("font-family", v));
                // Any arbitrary value not typed as a name is treated as a weight, including one
                // whose inference matched none of the three types. It sets both the
                // `--tw-font-weight` variable and `font-weight`.
                return L(fw(), D("--tw-font-weight", v), D("font-weight", v));
            }
            // Family lookup also fetches the matching feature and variation settings stored with
            // the `--font` entry. Their values may be absent and are then passed on as null.
            var res = _theme.ResolveWith(c.Value.Value, K("--font"), K("--font-feature-settings", "--font-variation-settings"));
            if (res != null)
            {
                var (family, extra) = res.Value;
                extra.TryGetValue("--font-feature-settings", out var fs);
                extra.TryGetValue("--font-variation-settings", out var vs);
                return L(D("font-family", family), D("font-feature-settings", fs), D("font-variation-settings", vs));
            }
            // A name that is not a family falls back to the `--font-weight` scale, so `font-bold`
            // resolves only here.
            var wn = _theme.Resolve(c.Value.Value, K("--font-weight"));
            return wn != null ? L(fw(), D("--tw-font-weight", wn), D("font-weight", wn)) : null;
        });
        Functional("font-features", new FunctionalOptions { Handle = (v, _) => L(D("font-feature-settings", v)) });

        // text-transform / font-style / decoration
        S("uppercase", ("text-transform", "uppercase")); S("lowercase", ("text-transform", "lowercase"));
        S("capitalize", ("text-transform", "capitalize")); S("normal-case", ("text-transform", "none"));
        S("italic", ("font-style", "italic")); S("not-italic", ("font-style", "normal"));
        S("underline", ("text-decoration-line", "underline")); S("overline", ("text-decoration-line", "overline"));
        S("line-through", ("text-decoration-line", "line-through")); S("no-underline", ("text-decoration-line", "none"));
        foreach (var v in new[] { "normal", "ultra-condensed", "extra-condensed", "condensed", "semi-condensed", "semi-expanded", "expanded", "extra-expanded", "ultra-expanded" })
            S("font-stretch-" + v, ("font-stretch", v));
        // Adds percentage stretches next to the keyword list above.
        Functional("font-stretch", new FunctionalOptions
        {
            HandleBareValue = v =>
            {
                var val = v.Value;
                // Only bare values ending in `%` qualify, so `font-stretch-75` without the sign is
                // rejected.
                if (!val.EndsWith("%", StringComparison.Ordinal)) return null;
                var n = Js.Number(val[..^1]);
                // The number before `%` must be an integer from 50 to 200. `font-stretch-75%`
                // returns `75%`, while `font-stretch-250%` and `font-stretch-12.5%` return null.
                return Js.IsPositiveInteger(n) && !double.IsNaN(n) && n >= 50 && n <= 200 ? val : null;
            },
            Handle = (v, _) => L(D("font-stretch", v))
        });

        // placeholder color
        Color("placeholder", K("--placeholder-color", "--color"), v =>
            L(Rule("&::placeholder", D("--tw-sort", "placeholder-color"), D("color", v))));

        // text-decoration-style / decoration
        foreach (var v in new[] { "solid", "double", "dotted", "dashed", "wavy" })
            S("decoration-" + v, ("text-decoration-style", v));
        S("decoration-auto", ("text-decoration-thickness", "auto"));
        S("decoration-from-font", ("text-decoration-thickness", "from-font"));
        // `decoration` serves both thickness and color. Unlike `stroke`, thickness is tried before
        // theme colors here.
        Fn("decoration", c =>
        {
            if (c.Value == null) return null;
            if (c.Value.IsArbitrary)
            {
                var v = c.Value.Value;
                // Numbers are not offered to inference, so a bracket value is taken as a thickness
                // only when inferred as a length or percentage.
                var dt = c.Value.DataType ?? DataTypes.Infer(v, "color", "length", "percentage");
                if (dt == "length" || dt == "percentage")
                    return c.Modifier == null ? L(D("text-decoration-thickness", v)) : null;
                var col = Colors.AsColor(c.Value.Value, c.Modifier, _theme);
                return col == null ? null : L(D("text-decoration-color", col));
            }
            // A thickness from the theme keys wins even if a color shares the name. With a
            // modifier the candidate is rejected rather than read as a color.
            var th = _theme.Resolve(c.Value.Value, K("--text-decoration-thickness"));
            if (th != null) return c.Modifier == null ? L(D("text-decoration-thickness", th)) : null;
            // Bare integers gain a `px` unit. For example, `decoration-2` gives
            // `text-decoration-thickness: 2px`, unlike `stroke-2`, which stays unitless.
            if (Js.IsPositiveInteger(c.Value.Value)) return c.Modifier == null ? L(D("text-decoration-thickness", c.Value.Value + "px")) : null;
            // Theme colors are reached only after both thickness checks fail.
            var tc = Colors.ResolveThemeColor(c, _theme, K("--text-decoration-color", "--color"));
            return tc == null ? null : L(D("text-decoration-color", tc));
        });

        // animation
        Functional("animate", new FunctionalOptions
        {
            ThemeKeys = K("--animate"),
            Handle = (v, _) => L(D("animation", v)),
            StaticValues = Statics(("none", L(D("animation", "none"))))
        });
    }
    private static readonly string[] s_spacing = { "--spacing" };
    /// <summary>
    /// Builds the interpolation clause for gradients from a modifier. No modifier gives `in oklab`.
    /// The hue keywords give `in oklch longer hue` and the like. Another named modifier such as
    /// `srgb` gives `in srgb`, and an arbitrary modifier is returned as its raw value.
    /// </summary>
    internal static string GradientInterpolation(CandidateModifier m) { var bg = "in oklab"; if (m != null && !m.IsArbitrary) { bg = m.Value is "longer" or "shorter" or "increasing" or "decreasing" ? "in oklch " + m.Value + " hue" : "in " + m.Value; } else if (m != null) bg = m.Value; return bg; }
    /// <summary>
    /// Records theme keys for a utility name on `_u` and marks it as supporting an opacity
    /// modifier.
    /// </summary>
    private void ColorKeys(string name, params string[] keys) => _u.SetMetadata(name, new UtilityMetadata { ThemeKeys = keys, SupportsOpacity = true });
    /// <summary>
    /// Records theme keys for a utility name on `_u` without opacity support.
    /// </summary>
    private void Keys(string name, params string[] keys) => _u.SetMetadata(name, new UtilityMetadata { ThemeKeys = keys });
    /// <summary>
    /// Builds an inset ring of width `w`. For example, `2px` becomes `inset 0 0 0 2px
    /// var(--tw-inset-ring-color, currentcolor)`, falling back to the current text color when no
    /// ring color is set.
    /// </summary>
    internal static string InsetRingShadow(string w) => "inset 0 0 0 " + w + " var(--tw-inset-ring-color, currentcolor)";
    /// <summary>
    /// Wraps the raw text of a bare candidate value for the bare-value handlers in this class, such
    /// as the degree builder below.
    /// </summary>
    private readonly struct CandidateValueBare
    {
        public readonly string Value;
        public CandidateValueBare(string value) { Value = value; }
    }
    /// <summary>
    /// Returns a bare-value handler that turns a positive integer into an angle, negated when
    /// `negative` is true. Any other text gives null.
    /// </summary>
    private static Func<CandidateValueBare, string> BareDegrees(bool negative)
    {
        return v =>
        {
            if (!Js.IsPositiveInteger(v.Value)) return null;
            var n = Js.Number(v.Value);
            // Zero stays `0deg` even when negated, so no `-0deg` is produced.
            if (n == 0) return "0deg";
            if (n == 1) return negative ? "-1deg" : "1deg";
            // Larger values are scaled with `calc`. For example, `45` gives `calc(1deg * 45)`, or
            // `calc(1deg * -45)` when negated.
            return negative ? "calc(1deg * -" + v.Value + ")" : "calc(1deg * " + v.Value + ")";
        };
    }
}
