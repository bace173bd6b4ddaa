
/*
 * Declares the sizing, container, flex, table, transform and legacy utility names, each tied to
 * the CSS declarations it yields. Fixed names get literal property/value pairs. Value-taking names
 * such as w, basis or border-spacing go through Spacing or Functional along with the theme
 * namespaces to search. A few names, like flex and max-w-screen, use hand-written handlers that
 * return null to reject a candidate. The container and max-w-screen handlers read the shared
 * _theme field each time they run, so they see the current theme rather than one captured at
 * registration.
 */
namespace JalleDor.Tailwind.Compilation;

using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;
using AstNode = Ast.AstNode;

internal sealed partial class CoreUtilities
{
    // ========================================================================
    //  Sizing
    // ========================================================================

    private void RegisterSizing()
    {
        // Each pair below becomes seven names: size-, w-, h-, min-w-, min-h-, max-w- and max-h-.
        // For example, fit yields w-fit with width: fit-content and size-fit with both width and
        // height set to fit-content. Every unit here, vw- and vh-based alike, is applied to both
        // width and height names.
        var simpleSizes = new[]
        {
            ("full", "100%"), ("svw", "100svw"), ("lvw", "100lvw"), ("dvw", "100dvw"),
            ("svh", "100svh"), ("lvh", "100lvh"), ("dvh", "100dvh"),
            ("min", "min-content"), ("max", "max-content"), ("fit", "fit-content"),
        };

        foreach (var (name, value) in simpleSizes)
        {
            // The --tw-sort pair comes before width and height. The same pair appears on size-auto
            // and on the Spacing-based size utility, so every size variant carries it.
            S($"size-{name}",
                ("--tw-sort", "size"),
                ("width", value), ("height", value));

            S($"w-{name}", ("width", value));
            S($"h-{name}", ("height", value));
            S($"min-w-{name}", ("min-width", value));
            S($"min-h-{name}", ("min-height", value));
            S($"max-w-{name}", ("max-width", value));
            S($"max-h-{name}", ("max-height", value));
        }

        // auto
        S("size-auto", ("--tw-sort", "size"), ("width", "auto"), ("height", "auto"));
        // auto is declared for width, height and their minimums only; there is no max-w-auto or
        // max-h-auto among these entries.
        S("w-auto", ("width", "auto"));
        S("h-auto", ("height", "auto"));
        S("min-w-auto", ("min-width", "auto"));
        S("min-h-auto", ("min-height", "auto"));

        // lh
        S("h-lh", ("height", "1lh"));
        // 1lh is applied to heights only; no w-lh names are declared here.
        S("min-h-lh", ("min-height", "1lh"));
        S("max-h-lh", ("max-height", "1lh"));

        // screen
        S("w-screen", ("width", "100vw"));
        // The screen names use the classic 100vw and 100vh units, not the small, large or dynamic
        // viewport units listed above.
        S("min-w-screen", ("min-width", "100vw"));
        S("max-w-screen", ("max-width", "100vw"));
        S("h-screen", ("height", "100vh"));
        S("min-h-screen", ("min-height", "100vh"));
        S("max-h-screen", ("max-height", "100vh"));

        // none
        S("max-w-none", ("max-width", "none"));
        // none is declared only for the max-* properties.
        S("max-h-none", ("max-height", "none"));

        // Fixed sizing - square size
        Spacing("size",
            K("--size", "--spacing"),
            v => L(D("--tw-sort", "size"), D("width", v), D("height", v)), supportsFractions: true);

        // Complex sizing
#pragma warning disable IDE0045, IDE0046
        foreach (var (key, themeKeys, prop) in new[]
        {
            ("w", K("--width", "--spacing", "--container"), "width"),
            ("min-w", K("--min-width", "--spacing", "--container"), "min-width"),
            ("max-w", K("--max-width", "--spacing", "--container"), "max-width"),
            ("h", K("--height", "--spacing"), "height"),
            ("min-h", K("--min-height", "--height", "--spacing"), "min-height"),
            ("max-h", K("--max-height", "--height", "--spacing"), "max-height"),
        })
        {
            var p = prop;
            // The key lists differ by axis. Width keys include --container and height keys do not.
            // min-h and max-h also list --height ahead of --spacing.
            Spacing(key, themeKeys, v => L(D(p, v)), supportsFractions: true);
        }
#pragma warning restore IDE0045, IDE0046

        // Logical sizing - block & inline

        foreach (var (name, value) in new[]
        {
            ("full", "100%"), ("min", "min-content"), ("max", "max-content"), ("fit", "fit-content"),
        })
        {
            // These mirror the physical sizes using the logical inline-size and block-size
            // properties.
            S($"inline-{name}", ("inline-size", value));
            S($"block-{name}", ("block-size", value));
            S($"min-inline-{name}", ("min-inline-size", value));
            S($"min-block-{name}", ("min-block-size", value));
            S($"max-inline-{name}", ("max-inline-size", value));
            S($"max-block-{name}", ("max-block-size", value));
        }

        // View sizes
        foreach (var (name, value) in new[]
        {
            ("svw", "100svw"), ("lvw", "100lvw"), ("dvw", "100dvw"),
        })
        {
            // Unlike the physical names, width-style viewport units go only to inline-size
            // properties here, and the svh/lvh/dvh set below goes only to block-size.
            S($"inline-{name}", ("inline-size", value));
            S($"min-inline-{name}", ("min-inline-size", value));
            S($"max-inline-{name}", ("max-inline-size", value));
        }

        foreach (var (name, value) in new[]
        {
            ("svh", "100svh"), ("lvh", "100lvh"), ("dvh", "100dvh"),
        })
        {
            S($"block-{name}", ("block-size", value));
            S($"min-block-{name}", ("min-block-size", value));
            S($"max-block-{name}", ("max-block-size", value));
        }

        S("inline-auto", ("inline-size", "auto"));
        S("block-auto", ("block-size", "auto"));
        S("min-inline-auto", ("min-inline-size", "auto"));
        S("min-block-auto", ("min-block-size", "auto"));

        S("block-lh", ("block-size", "1lh"));
        S("min-block-lh", ("min-block-size", "1lh"));
        S("max-block-lh", ("max-block-size", "1lh"));

        S("inline-screen", ("inline-size", "100vw"));
        S("min-inline-screen", ("min-inline-size", "100vw"));
        S("max-inline-screen", ("max-inline-size", "100vw"));
        S("block-screen", ("block-size", "100vh"));
        S("min-block-screen", ("min-block-size", "100vh"));
        S("max-block-screen", ("max-block-size", "100vh"));

        S("max-inline-none", ("max-inline-size", "none"));
        S("max-block-none", ("max-block-size", "none"));

        // Inline keys also search --container, while block keys use only --spacing. No
        // per-property namespace such as --width is listed for the logical forms.
        foreach (var (key, themeKeys, prop) in new[]
        {
            ("inline", K("--spacing", "--container"), "inline-size"),
            ("min-inline", K("--spacing", "--container"), "min-inline-size"),
            ("max-inline", K("--spacing", "--container"), "max-inline-size"),
            ("block", K("--spacing"), "block-size"),
            ("min-block", K("--spacing"), "min-block-size"),
            ("max-block", K("--spacing"), "max-block-size"),
        })
        {
            var p = prop;
            Spacing(key, themeKeys, v => L(D(p, v)), supportsFractions: true);
        }

        // ================================================================
        //  Container
        // ================================================================

        S("container", () =>
        {
            // Only the breakpoint values are collected; their theme keys are dropped.
            var sorted = new List<string>();
            foreach (var kv in _theme.Namespace("--breakpoint"))
                sorted.Add(kv.Value);
            // A stable sort keeps entries that compare equal in theme order, so the emitted @media
            // blocks have a fixed sequence.
            Sorting.StableSort(sorted, (a, b) => Js.CompareBreakpoints(a, b, true));
            // With breakpoints 40rem and 64rem, the result is width: 100% followed by @media
            // (width >= 40rem) { max-width: 40rem } and the same for 64rem. An empty breakpoint
            // namespace leaves only width: 100%.
            var result = L(D("--tw-sort", "--tw-container-component"), D("width", "100%"));
            foreach (var bp in sorted)
                result.Add(AstNode.AtRule("@media", $"(width >= {bp})", L(D("max-width", bp))));
            return result;
        });

        // ================================================================
        //  Flex
        // ================================================================

        S("flex-auto", ("flex", "auto"));
        S("flex-initial", ("flex", "0 auto"));
        S("flex-none", ("flex", "none"));

        // The handler returns null to reject a candidate. A missing value is rejected, so the bare
        // name flex yields nothing from this handler.
        Fn("flex", _ =>
        {
            if (_.Value is null) return null;
            // An arbitrary value is passed through verbatim, but only when no modifier is present.
            if (_.Value.IsArbitrary)
                return _.Modifier is null ? L(D("flex", _.Value.Value)) : null;
            if (_.Value.Fraction is not null)
            {
                // For a fraction, both sides must be positive integers. flex-1/2 becomes flex:
                // calc(1/2 * 100%). Fewer than two segments rejects the candidate.
                var parts = Js.Segment(_.Value.Fraction, '/');
                return parts.Count < 2 || !Js.IsPositiveInteger(parts[0]) || !Js.IsPositiveInteger(parts[1])
                    ? null
                    : L(D("flex", $"calc({_.Value.Fraction} * 100%)"));
            }
            // A named value must be a positive integer with no modifier. For example, flex-2 gives
            // flex: 2, while a theme-style name is rejected.
            return Js.IsPositiveInteger(_.Value.Value) && _.Modifier is null
                ? L(D("flex", _.Value.Value))
                : null;
        });

        // With no value, shrink and grow fall back to "1", so shrink alone gives flex-shrink: 1.
        // Bare values are handled by BareInteger.
        Functional("shrink", new FunctionalOptions
        {
            HasDefaultValue = true,
            DefaultValue = "1",
            HandleBareValue = BareInteger,
            Handle = (v, _) => L(D("flex-shrink", v)),
        });

        Functional("grow", new FunctionalOptions
        {
            HasDefaultValue = true,
            DefaultValue = "1",
            HandleBareValue = BareInteger,
            Handle = (v, _) => L(D("flex-grow", v)),
        });

        S("basis-auto", ("flex-basis", "auto"));
        S("basis-full", ("flex-basis", "100%"));
        // basis searches --flex-basis first in its list, then --spacing and --container, and
        // accepts fractions like the width utilities.
        Spacing("basis", K("--flex-basis", "--spacing", "--container"), v => L(D("flex-basis", v)), supportsFractions: true);

        // ================================================================
        //  Tables
        // ================================================================

        S("table-auto", ("table-layout", "auto"));
        S("table-fixed", ("table-layout", "fixed"));
        S("caption-top", ("caption-side", "top"));
        S("caption-bottom", ("caption-side", "bottom"));
        S("border-collapse", ("border-collapse", "collapse"));
        S("border-separate", ("border-collapse", "separate"));

        // The Props result is invoked at the start of each border-spacing handler. Each output
        // therefore begins with entries for both the x and y custom properties, given "0" and
        // "<length>".
        var borderSpacingProps = Props(
            P("--tw-border-spacing-x", "0", "<length>"),
            P("--tw-border-spacing-y", "0", "<length>"));

        Spacing("border-spacing", K("--border-spacing", "--spacing"), v => L(
            borderSpacingProps(),
            D("--tw-border-spacing-x", v),
            D("--tw-border-spacing-y", v),
            D("border-spacing", "var(--tw-border-spacing-x) var(--tw-border-spacing-y)")), false, false, null);

        // The x form writes only the x variable but re-emits the combined border-spacing. An x
        // utility and a y utility on the same element therefore both reach the final shorthand.
        Spacing("border-spacing-x", K("--border-spacing", "--spacing"), v => L(
            borderSpacingProps(),
            D("--tw-border-spacing-x", v),
            D("border-spacing", "var(--tw-border-spacing-x) var(--tw-border-spacing-y)")), false, false, null);

        Spacing("border-spacing-y", K("--border-spacing", "--spacing"), v => L(
            borderSpacingProps(),
            D("--tw-border-spacing-y", v),
            D("border-spacing", "var(--tw-border-spacing-x) var(--tw-border-spacing-y)")), false, false, null);

        // ================================================================
        //  Transforms
        // ================================================================

        // origin-<value>, perspective-origin-<value>
        foreach (var (key, prop) in new[] { ("origin", "transform-origin"), ("perspective-origin", "perspective-origin") })
        {
            var p = prop;
            // ThemeKeys is chosen per key: origin searches --transform-origin and
            // perspective-origin searches --perspective-origin. Both share the same keyword table.
            Functional(key, new FunctionalOptions
            {
                ThemeKeys = K(key == "origin" ? "--transform-origin" : "--perspective-origin"),
                Handle = (v, _) => L(D(p, v)),
                StaticValues = Statics(
                    ("center", L(D(p, "center"))),
                    ("top", L(D(p, "top"))),
                    ("top-right", L(D(p, "100% 0"))),
                    ("right", L(D(p, "100%"))),
                    ("bottom-right", L(D(p, "100% 100%"))),
                    ("bottom", L(D(p, "bottom"))),
                    ("bottom-left", L(D(p, "0 100%"))),
                    ("left", L(D(p, "0"))),
                    ("top-left", L(D(p, "0 0")))),
            });
        }

        // perspective-<value>
        Functional("perspective", new FunctionalOptions
        {
            ThemeKeys = K("--perspective"),
            Handle = (v, _) => L(D("perspective", v)),
            StaticValues = Statics(("none", L(D("perspective", "none")))),
        });
    }

    // ========================================================================
    //  Legacy
    // ========================================================================

    private void RegisterLegacy()
    {
        // bg-gradient-to-<direction>
        foreach (var (key, value) in new[]
        {
            ("t", "top"), ("tr", "top right"), ("r", "right"), ("br", "bottom right"),
            ("b", "bottom"), ("bl", "bottom left"), ("l", "left"), ("tl", "top left"),
        })
        {
            // Each short direction maps to a to-clause fixed to oklab interpolation. For example,
            // tr gives --tw-gradient-position: to top right in oklab.
            S($"bg-gradient-to-{key}",
                ("--tw-gradient-position", $"to {value} in oklab"),
                ("background-image", "linear-gradient(var(--tw-gradient-stops))"));
        }

        S("bg-left-top", ("background-position", "left top"));
        S("bg-right-top", ("background-position", "right top"));
        S("bg-left-bottom", ("background-position", "left bottom"));
        S("bg-right-bottom", ("background-position", "right bottom"));

        S("object-left-top", ("object-position", "left top"));
        S("object-right-top", ("object-position", "right top"));
        S("object-left-bottom", ("object-position", "left bottom"));
        S("object-right-bottom", ("object-position", "right bottom"));

        // max-w-screen-*
        Fn("max-w-screen", _ =>
        {
            // Arbitrary values are rejected. A named value is looked up only in --breakpoint, so
            // max-w-screen-md takes the md breakpoint's value, and the candidate is rejected when
            // the lookup returns null.
            if (_.Value is null || _.Value.IsArbitrary) return null;
            var bp = _theme.Resolve(_.Value.Value, K("--breakpoint"), ThemeOptions.None);
            return bp is null ? null : L(D("max-width", bp));
        });

        // overflow-ellipsis
        S("overflow-ellipsis", ("text-overflow", "ellipsis"));

        // decoration-slice/clone
        S("decoration-slice", ("-webkit-box-decoration-break", "slice"), ("box-decoration-break", "slice"));
        // Each decoration name sets the -webkit- prefixed property alongside the standard one.
        S("decoration-clone", ("-webkit-box-decoration-break", "clone"), ("box-decoration-break", "clone"));

        // flex-shrink-*/flex-grow-* (deprecated versions)
        foreach (var prop in new[] { "flex-shrink", "flex-grow" })
        {
            var p = prop;
            // Any modifier rejects the candidate. With no value the result is "1". Arbitrary
            // values are passed through verbatim, and named values must be positive integers.
            Fn(p, _ =>
            {
                if (_.Modifier is not null) return null;
                if (_.Value is null) return L(D(p, "1"));
                if (_.Value.IsArbitrary) return L(D(p, _.Value.Value));
                return Js.IsPositiveInteger(_.Value.Value) ? L(D(p, _.Value.Value)) : null;
            });
        }

        // order-none
        S("order-none", ("order", "0"));

        // break-words
        S("break-words", ("overflow-wrap", "break-word"));

        // start-*/end-* inset utilities:
        // start-auto, start-full, -start-full, start-px, -start-px, start-<value>, -start-<value>
        foreach (var (prefix, prop) in new[] { ("start", "inset-inline-start"), ("end", "inset-inline-end") })
        {
            // Fixed names cover auto, full and px, including negated full and px. Every other
            // value goes to MakeOrientationHandler, with the dash-prefixed name registered as the
            // negative form.
            var p = prop;
            S($"{prefix}-auto", (p, "auto"));
            S($"{prefix}-full", (p, "100%"));
            S($"-{prefix}-full", (p, "-100%"));
            S($"{prefix}-px", (p, "1px"));
            S($"-{prefix}-px", (p, "-1px"));
            Fn($"-{prefix}", MakeOrientationHandler(p, negative: true));
            Fn(prefix, MakeOrientationHandler(p, negative: false));
        }
    }
}
