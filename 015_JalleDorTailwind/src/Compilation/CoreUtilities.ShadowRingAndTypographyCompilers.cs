/*
 * Turns parsed candidates into lists of declaration nodes for transition timing, containment, line
 * height and letter spacing, outline, text color and size, text shadow, numeric font variants and
 * the box-shadow/ring family, returning null when a candidate does not fit. Most value-taking
 * compilers try the same order: no value, then an arbitrary value whose declared or inferred data
 * type picks between a size reading and a color reading, then named keywords, then theme lookups,
 * then a bare positive integer. Effects are split into a custom property plus a real property that
 * reads it, often preceded by a shared static property block, so separate utilities can combine on
 * one element.
 */
using System;
using System.Collections.Generic;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// Compilers for the shadow/ring/animation/typography/... family of core utilities.
/// </summary>
internal sealed partial class CoreUtilities {

    // ================== Transitions & animation ==================

    internal List<AstNode>? TransitionDuration(Candidate c) {
        // A modifier is never valid here, and a bare duration with no value yields nothing.
        if (c.Modifier != null || c.Value == null) return null;
        string? ms;

        if (c.Value.IsArbitrary) {
            ms = c.Value.Value;
        } else {
            // The fraction form is preferred when the candidate has one; a bare integer missing
            // from the theme still works, so duration-150 gives "150ms".
            ms = _theme.Resolve(c.Value.Fraction ?? c.Value.Value, ["--transition-duration"]);
            if (ms == null && Js.IsPositiveInteger(c.Value.Value)) ms = c.Value.Value + "ms";
        }
        if (ms != null) {
            // The same value goes into --tw-duration and the real property, so other rules can
            // read the chosen duration.
            return [StaticDurationProps(), D("--tw-duration", ms), D("transition-duration", ms)];
        }
        return null;
    }

    /// <summary>
    /// The value arrives already resolved; it is stored both in --tw-ease and in
    /// transition-timing-function.
    /// </summary>
    internal List<AstNode>? TransitionTimingFunction(string v, string? a) =>
        [StaticEaseProps(), D("--tw-ease", v), D("transition-timing-function", v)];

    /// <summary>
    /// The real content property always reads through --tw-content rather than taking the value
    /// directly.
    /// </summary>
    internal List<AstNode>? Content(string v, string? a) =>
        [StaticContentProps(), D("--tw-content", v), D("content", "var(--tw-content)")];

    /// <summary>
    /// Each containment utility sets one of four custom properties and rewrites contain as their
    /// concatenation; the empty fallback after each comma lets pieces that are not set drop out, so
    /// size and paint utilities together yield both keywords.
    /// </summary>
    internal List<AstNode>? ContainSize() =>
        [StaticContainProps(), D("--tw-contain-size", "size"), D("contain", "var(--tw-contain-size, ) var(--tw-contain-layout, ) "
                                                                              + "var(--tw-contain-paint, ) var(--tw-contain-style, )")];

    /// <summary>
    /// Writes the same --tw-contain-size variable as ContainSize, so the two replace each other
    /// instead of combining.
    /// </summary>
    internal List<AstNode>? ContainInlineSize() =>
        [StaticContainProps(), D("--tw-contain-size", "inline-size"), D("contain", "var(--tw-contain-size, ) var(--tw-contain-layout, ) "
                                                                                     + "var(--tw-contain-paint, ) var(--tw-contain-style, )")];

    internal List<AstNode>? ContainLayout() =>
        [StaticContainProps(), D("--tw-contain-layout", "layout"), D("contain", "var(--tw-contain-size, ) var(--tw-contain-layout, ) "
                                                                                  + "var(--tw-contain-paint, ) var(--tw-contain-style, )")];

    internal List<AstNode>? ContainPaint() =>
        [StaticContainProps(), D("--tw-contain-paint", "paint"), D("contain", "var(--tw-contain-size, ) var(--tw-contain-layout, ) "
                                                                                + "var(--tw-contain-paint, ) var(--tw-contain-style, )")];

    internal List<AstNode>? ContainStyle() =>
        [StaticContainProps(), D("--tw-contain-style", "style"), D("contain", "var(--tw-contain-size, ) var(--tw-contain-layout, ) "
                                                                                + "var(--tw-contain-paint, ) var(--tw-contain-style, )")];

    // ================== Typography ==================

    internal List<AstNode>? Leading(string v) => [StaticLeadingProps(), D("--tw-leading", v), D("line-height", v)];

    /// <summary>
    /// Mirrors the leading compiler: the value is kept in --tw-tracking so the text utility's theme
    /// letter spacing can defer to it.
    /// </summary>
    internal List<AstNode>? Tracking(string v, string? a) => [StaticTrackingProps(), D("--tw-tracking", v), D("letter-spacing", v)];

    // ================== Outline ==================

    private List<AstNode> OutlineWidthDecls(string w) =>
        [StaticOutlineProps(), D("outline-style", "var(--tw-outline-style)"), D("outline-width", w)];

    /// <summary>
    /// Named values are tried as a theme color before a width, so outline-2 becomes "2px" only when
    /// neither --outline-color-2, --color-2 nor --outline-width-2 resolves.
    /// </summary>
    internal List<AstNode>? OutlineUtility(Candidate c) {
        if (c.Value == null) {
            // A bare outline uses the theme's default width or 1px; a modifier with no value has
            // nothing to apply to and is rejected.
            return c.Modifier == null ? OutlineWidthDecls(_theme.Get("--default-outline-width") ?? "1px") : null;
        }
        if (c.Value.IsArbitrary) {
            string v = c.Value.Value;
            string? dt = c.Value.DataType ?? DataTypes.Infer(v, ["color", "length", "number", "percentage"]);
            // Number and percentage count as widths here as well as length, and a width takes no
            // modifier.
            if (dt is "length" or "number" or "percentage") {
                return c.Modifier == null ? OutlineWidthDecls(v) : null;
            }
            // Any other arbitrary value is tried as a color, with the modifier handed to AsColor.
            string? color = Colors.AsColor(v, c.Modifier, _theme);
            return color != null ? [D("outline-color", color)] : null;
        }
        string? themeColor = Colors.ResolveThemeColor(c, _theme, ["--outline-color", "--color"]);
        if (themeColor != null) return [D("outline-color", themeColor)];
        // Once no color matched, a modifier has nothing left to attach to, so the width paths
        // below run only without one.
        if (c.Modifier != null) return null;

        string? width = _theme.Resolve(c.Value.Value, ["--outline-width"]);
        if (width != null) return OutlineWidthDecls(width);
        if (Js.IsPositiveInteger(c.Value.Value)) return OutlineWidthDecls(c.Value.Value + "px");
        return null;
    }

    // ================== Text (color + size) ==================

    internal List<AstNode>? TextUtility(Candidate c) {
        // Text needs a value; the bare form produces nothing.
        if (c.Value == null) return null;

        if (c.Value.IsArbitrary) {
            string v = c.Value.Value;
            // An explicit "size" data type hint is accepted alongside the inferred size kinds.
            string? dt = c.Value.DataType ?? DataTypes.Infer(v, ["color", "length", "percentage", "absolute-size", "relative-size"]);
            if (dt is "size" or "length" or "percentage" or "absolute-size" or "relative-size") {
                if (c.Modifier != null) {
                    // The modifier becomes a line height: arbitrary text verbatim, else a
                    // --leading theme entry, else a quarter multiple mapped to a spacing call,
                    // else "none" as 1; text-[14px]/6 with no --leading-6 yields line-height
                    // "--spacing(6)".
                    string? lh = c.Modifier.IsArbitrary ? c.Modifier.Value
                                 : _theme.Resolve(c.Modifier.Value, ["--leading"]);
                    if (lh == null && Js.IsMultipleOfQuarter(c.Modifier.Value)) {
                        // A quarter-multiple modifier without a spacing base in the theme fails
                        // the whole candidate instead of falling through to the "none" check.
                        if (_theme.Resolve(null, s_spacing) == null) return null;
                        lh = "--spacing(" + c.Modifier.Value + ")";
                    }
                    if (lh == null && c.Modifier.Value == "none") lh = "1";
                    return lh == null ? null : [D("font-size", v), D("line-height", lh)];
                }
                return [D("font-size", v)];
            }
            string? color1 = Colors.AsColor(v, c.Modifier, _theme);
            return color1 != null ? [D("color", color1)] : null;
        }
        // Named values are tried as colors before font sizes.
        string? themeColor = Colors.ResolveThemeColor(c, _theme, ["--text-color", "--color"]);
        if (themeColor != null) return [D("color", themeColor)];

        // ResolveWith returns the font size together with any companion line-height,
        // letter-spacing and font-weight entries the theme defines for that size.
        var resolved = _theme.ResolveWith(c.Value.Value, ["--text"], ["--line-height", "--letter-spacing", "--font-weight"]);
        if (resolved == null) return null;
        var (fontSize, extra) = resolved.Value;

        // A line-height modifier replaces all theme extras, so letter spacing and font weight are
        // not emitted in this path.
        if (c.Modifier != null) {
            string? lh = c.Modifier.IsArbitrary ? c.Modifier.Value
                         : _theme.Resolve(c.Modifier.Value, ["--leading"]);
            if (lh == null && Js.IsMultipleOfQuarter(c.Modifier.Value)) {
                if (_theme.Resolve(null, s_spacing) == null) return null;
                lh = "--spacing(" + c.Modifier.Value + ")";
            }
            if (lh == null && c.Modifier.Value == "none") lh = "1";
            return lh == null ? null : [D("font-size", fontSize), D("line-height", lh)];
        }

        // Each extra is wrapped in a var with the theme value as fallback, so a line height of 1.5
        // becomes "var(--tw-leading, 1.5)" and an explicit leading utility still wins; a null
        // value is passed to D when the theme has no such extra.
        extra.TryGetValue("--line-height",   out string? de);
        extra.TryGetValue("--letter-spacing", out string? tr);
        extra.TryGetValue("--font-weight",    out string? fw);
        return [D("font-size", fontSize),
                D("line-height",    de != null ? "var(--tw-leading, " + de + ")" : null),
                D("letter-spacing", tr != null ? "var(--tw-tracking, " + tr + ")" : null),
                D("font-weight",    fw != null ? "var(--tw-font-weight, " + fw + ")" : null)];
    }

    // ================== Text shadow ==================

    private List<AstNode> StaticTextShadowProps() =>
        [StaticTextShadowPropsProps(), D("--tw-text-shadow-color", "initial")];

    internal List<AstNode>? TextShadowUtility(Candidate c) {
        // The modifier is read as a shadow alpha, and inject wraps each color inside the shadow as
        // var(--tw-text-shadow-color, original) so a separate color utility can replace it.
        string? alpha = ShadowAlpha(c.Modifier);
        Func<string, string> inject = shadow => "var(--tw-text-shadow-color, " + shadow + ")";

        if (c.Value == null) {
            string? shadow = _theme.Get(["--text-shadow"]);
            // A modifier that does not yield an alpha rejects the candidate rather than being
            // ignored.
            if (shadow == null || (c.Modifier != null && alpha == null)) return null;
            var nodes2 = new List<AstNode> { StaticTextShadowPropsProps(), D("--tw-text-shadow-alpha", alpha) };
            nodes2.AddRange(ShadowColors.AlphaReplacedShadow("text-shadow", shadow, alpha, inject, ""));
            return nodes2;
        }

        if (c.Value.IsArbitrary) {
            string v = c.Value.Value;
            // An arbitrary color only sets the color variable, with --tw-text-shadow-alpha as its
            // opacity so the alpha set by a shadow-size utility still applies.
            if ((c.Value.DataType ?? DataTypes.Infer(v, ["color"])) == "color") {
                string? color = Colors.AsColor(v, c.Modifier, _theme);
                return color != null ? [StaticTextShadowPropsProps(), D("--tw-text-shadow-color", Colors.WithAlpha(color, "var(--tw-text-shadow-alpha)"))] : null;
            }
            // Any non-color arbitrary value is treated as a whole shadow definition.
            if (c.Modifier != null && alpha == null) return null;
            var nodes = new List<AstNode> { StaticTextShadowPropsProps(), D("--tw-text-shadow-alpha", alpha) };
            nodes.AddRange(ShadowColors.AlphaReplacedShadow("text-shadow", v, alpha, inject, ""));
            return nodes;
        }

        // The keywords are checked before the theme, and neither accepts a modifier.
        switch (c.Value.Value) {
            case "none":
                return c.Modifier != null ? null : [StaticTextShadowPropsProps(), D("text-shadow", "none")];
            case "inherit":
                return c.Modifier != null ? null : [StaticTextShadowPropsProps(), D("--tw-text-shadow-color", "inherit")];
        }

        // Theme shadow sizes take precedence over colors of the same name.
        string? shadowVal = _theme.Get("--text-shadow-" + c.Value.Value);
        if (shadowVal != null) {
            if (c.Modifier != null && alpha == null) return null;
            var nodes = new List<AstNode> { StaticTextShadowPropsProps(), D("--tw-text-shadow-alpha", alpha) };
            nodes.AddRange(ShadowColors.AlphaReplacedShadow("text-shadow", shadowVal, alpha, inject, ""));
            return nodes;
        }

        // Only reached when the name is no shadow size; the color again defers to the alpha
        // variable.
        string? color2 = Colors.ResolveThemeColor(c, _theme, ["--text-shadow-color", "--color"]);
        return color2 == null ? null : [StaticTextShadowPropsProps(), D("--tw-text-shadow-color", Colors.WithAlpha(color2, "var(--tw-text-shadow-alpha)"))];
    }

    // ================== font-variant-numeric ==================

    internal List<AstNode>? NumericSet(string prop, string value) =>
        [StaticNumericProps(), D(prop, value),
         D("font-variant-numeric", "var(--tw-ordinal, ) var(--tw-slashed-zero, ) var(--tw-numeric-figure, ) "
                                  + "var(--tw-numeric-spacing, ) var(--tw-numeric-fraction, )")];

    // ================== Shadow / ring family ==================

    private void RegisterShadowFamily(string name, string variable, string colorVar, string alphaVar, string themeNs, bool inset) {
        // Same wrapping as for text shadows, but with the color variable of the family being
        // registered.
        Func<string, string> inject = x => "var(" + colorVar + ", " + x + ")";

        // Registers a static utility that resets the family's color variable to initial.
        S(name + "-initial", () => [StaticShadowPropsProps(), D(colorVar, "initial")]);
        // Follows the text-shadow order, but every shadow path also sets box-shadow to
        // BoxShadowValue, which stacks the shadow layers.
        Fn(name, c => {
            string? alpha = ShadowAlpha(c.Modifier);
            if (c.Value == null) {
                string? shadow = _theme.Get(themeNs);
                if (shadow == null || (c.Modifier != null && alpha == null)) return null;
                var nodes2 = new List<AstNode> { StaticShadowPropsProps(), D(alphaVar, alpha) };
                nodes2.AddRange(ShadowColors.AlphaReplacedShadow(variable, shadow, alpha, inject, ""));
                nodes2.Add(D("box-shadow", BoxShadowValue));
                return nodes2;
            }
            if (c.Value.IsArbitrary) {
                string v = c.Value.Value;
                if ((c.Value.DataType ?? DataTypes.Infer(v, ["color"])) == "color") {
                    string? color = Colors.AsColor(v, c.Modifier, _theme);
                    return color != null ? [StaticShadowPropsProps(), D(colorVar, Colors.WithAlpha(color, "var(" + alphaVar + ")"))] : null;
                }
                if (c.Modifier != null && alpha == null) return null;
                var nodes = new List<AstNode> { StaticShadowPropsProps(), D(alphaVar, alpha) };
                // Only arbitrary shadows receive the "inset" prefix when the family is inset;
                // default and theme shadows pass an empty prefix.
                nodes.AddRange(ShadowColors.AlphaReplacedShadow(variable, v, alpha, inject, inset ? "inset" : ""));
                nodes.Add(D("box-shadow", BoxShadowValue));
                return nodes;
            }
            switch (c.Value.Value) {
                case "none":
                    // "none" sets the layer to a zero-size transparent shadow, keeping the inset
                    // keyword for the inset family.
                    return c.Modifier != null ? null : [StaticShadowPropsProps(), D(variable, inset ? "inset 0 0 #0000" : "0 0 #0000"), D("box-shadow", BoxShadowValue)];
                case "inherit":
                    return c.Modifier != null ? null : [StaticShadowPropsProps(), D(colorVar, "inherit")];
            }
            string? value = _theme.Get(themeNs + "-" + c.Value.Value);
            if (value != null) {
                if (c.Modifier != null && alpha == null) return null;
                var nodes = new List<AstNode> { StaticShadowPropsProps(), D(alphaVar, alpha) };
                nodes.AddRange(ShadowColors.AlphaReplacedShadow(variable, value, alpha, inject, ""));
                nodes.Add(D("box-shadow", BoxShadowValue));
                return nodes;
            }
            // Colors are resolved from --box-shadow-color for every family registered here.
            string? color2 = Colors.ResolveThemeColor(c, _theme, ["--box-shadow-color", "--color"]);
            return color2 == null ? null : [StaticShadowPropsProps(), D(colorVar, Colors.WithAlpha(color2, "var(" + alphaVar + ")"))];
        });
    }

    private List<AstNode> StaticRingInsetProps() => [StaticShadowPropsProps(), D("--tw-ring-inset", "inset")];

    /// <summary>
    /// The ring is a zero-blur spread of the ring width plus the offset width; w of 2px gives
    /// calc(2px + var(--tw-ring-offset-width)), colored by --tw-ring-color or DefaultRingColor.
    /// </summary>
    private string DefaultRingShadowDeclaration(string w) =>
        "var(--tw-ring-inset, ) 0 0 0 calc(" + w + " + var(--tw-ring-offset-width)) var(--tw-ring-color, " + DefaultRingColor + ")";

    internal List<AstNode>? RingUtility(Candidate c) {
        // A bare ring uses the theme's default ring width or 1px, and takes no modifier.
        if (c.Value == null) {
            if (c.Modifier != null) return null;
            string width = _theme.Get("--default-ring-width") ?? "1px";
            return [StaticShadowPropsProps(), D("--tw-ring-shadow", DefaultRingShadowDeclaration(width)), D("box-shadow", BoxShadowValue)];
        }
        if (c.Value.IsArbitrary) {
            string v = c.Value.Value;
            // Only "length" counts as a width here, unlike the outline compiler, which also takes
            // numbers and percentages.
            if ((c.Value.DataType ?? DataTypes.Infer(v, ["color", "length"])) == "length") {
                return c.Modifier == null ? [StaticShadowPropsProps(), D("--tw-ring-shadow", DefaultRingShadowDeclaration(v)), D("box-shadow", BoxShadowValue)] : null;
            }
            string? color = Colors.AsColor(v, c.Modifier, _theme);
            return color != null ? [D("--tw-ring-color", color)] : null;
        }
        // Colors are checked first; ring-2 becomes a 2px width only when no ring color or color
        // named 2 exists.
        string? themeColor = Colors.ResolveThemeColor(c, _theme, ["--ring-color", "--color"]);
        if (themeColor != null) return [D("--tw-ring-color", themeColor)];
        if (c.Modifier != null) return null;

        string? width2 = _theme.Resolve(c.Value.Value, ["--ring-width"]);
        if (width2 == null && Js.IsPositiveInteger(c.Value.Value)) width2 = c.Value.Value + "px";
        return width2 == null ? null : [StaticShadowPropsProps(), D("--tw-ring-shadow", DefaultRingShadowDeclaration(width2)), D("box-shadow", BoxShadowValue)];
    }

    internal List<AstNode>? InsetRingUtility(Candidate c) {
        if (c.Value == null) {
            // The bare inset ring is fixed at 1px and does not consult a default-width theme
            // entry.
            return c.Modifier == null
                ? [StaticShadowPropsProps(), D("--tw-inset-ring-shadow", InsetRingShadow("1px")), D("box-shadow", BoxShadowValue)]
                : null;
        }
        if (c.Value.IsArbitrary) {
            string v = c.Value.Value;
            if ((c.Value.DataType ?? DataTypes.Infer(v, ["color", "length"])) == "length") {
                return c.Modifier == null ? [StaticShadowPropsProps(), D("--tw-inset-ring-shadow", InsetRingShadow(v)), D("box-shadow", BoxShadowValue)] : null;
            }
            string? color = Colors.AsColor(v, c.Modifier, _theme);
            return color != null ? [D("--tw-inset-ring-color", color)] : null;
        }
        // Colors come from the same --ring-color namespace as the ring, but land in
        // --tw-inset-ring-color.
        string? themeColor = Colors.ResolveThemeColor(c, _theme, ["--ring-color", "--color"]);
        if (themeColor != null) return [D("--tw-inset-ring-color", themeColor)];
        if (c.Modifier != null) return null;

        // Widths share the --ring-width namespace with the ring utility.
        string? width = _theme.Resolve(c.Value.Value, ["--ring-width"]);
        if (width == null && Js.IsPositiveInteger(c.Value.Value)) width = c.Value.Value + "px";
        return width == null ? null : [StaticShadowPropsProps(), D("--tw-inset-ring-shadow", InsetRingShadow(width)), D("box-shadow", BoxShadowValue)];
    }

    internal List<AstNode>? RingOffsetUtility(Candidate c) {
        // A bare ring offset produces nothing.
        if (c.Value == null) return null;
        if (c.Value.IsArbitrary) {
            string v = c.Value.Value;
            if ((c.Value.DataType ?? DataTypes.Infer(v, ["color", "length"])) == "length") {
                return c.Modifier == null ? [D("--tw-ring-offset-width", v), D("--tw-ring-offset-shadow", "var(--tw-ring-inset, ) 0 0 0 var(--tw-ring-offset-width) var(--tw-ring-offset-color)")] : null;
            }
            string? color = Colors.AsColor(v, c.Modifier, _theme);
            return color != null ? [D("--tw-ring-offset-color", color)] : null;
        }
        // Unlike ring, widths are checked before colors, so ring-offset-2 becomes "2px" even if a
        // color named 2 exists.
        string? width = _theme.Resolve(c.Value.Value, ["--ring-offset-width"]);
        if (width != null) {
            // A width rewrites the offset shadow to read the width variable, and rejects any
            // modifier.
            return c.Modifier == null ? [D("--tw-ring-offset-width", width), D("--tw-ring-offset-shadow", "var(--tw-ring-inset, ) 0 0 0 var(--tw-ring-offset-width) var(--tw-ring-offset-color)")] : null;
        }
        if (Js.IsPositiveInteger(c.Value.Value)) {
            return c.Modifier == null ? [D("--tw-ring-offset-width", c.Value.Value + "px"), D("--tw-ring-offset-shadow", "var(--tw-ring-inset, ) 0 0 0 var(--tw-ring-offset-width) var(--tw-ring-offset-color)")] : null;
        }
        // Reached only for names that are neither theme widths nor positive integers.
        string? themeColor = Colors.ResolveThemeColor(c, _theme, ["--ring-offset-color", "--color"]);
        return themeColor == null ? null : [D("--tw-ring-offset-color", themeColor)];
    }
}
