/*
 * Registers utilities for filters and backdrop filters, transitions and timing, will-change,
 * content, contain, line height, letter spacing, font smoothing, numeric variants, outlines,
 * opacity, underline offset, text, text shadows, box shadows, rings and container queries. Each
 * registration maps a utility root to a handler that turns the parsed candidate value, and
 * sometimes its modifier, into a list of nodes, or returns null to reject the candidate. Many
 * utilities write one --tw-* custom property and then a shorthand that reads several of them
 * through var(). That lets separate utilities on one element combine: filter reads FilterValue,
 * and box-shadow stacks five shadow variables. The property lists built near the top of each group
 * are called again inside every handler that needs them. Theme defaults such as easing, duration
 * and ring colour are read once, while the registration method runs.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// Port of the effects-related registrations from
/// <c>packages/tailwindcss/src/utilities.ts</c> — filters, transitions,
/// numeric/outline/text-* utilities, and ring/shadow effects.
/// </summary>
internal sealed partial class CoreUtilities
{
    /// <summary>Handler accepting a bare positive integer.</summary>
    private static Func<CandidateValue, string?> BareInteger => static v =>
        Js.IsPositiveInteger(v.Value) ? v.Value : null;

    /// <summary>Handler emitting a bare integer followed by a static suffix, e.g. <c>delay-150ms</c>.</summary>
    private static Func<CandidateValue, string?> BareSuffix(string suffix) => v =>
        Js.IsPositiveInteger(v.Value) ? v.Value + suffix : null;

    /// <summary>
    /// Port of <c>asShadowAlpha</c>: a modifier is only usable as a shadow
    /// alpha when it is arbitrary or a multiple of a quarter.
    /// </summary>
    private static string? ShadowAlpha(CandidateModifier? m) =>
        m is null
            ? null
            : m.IsArbitrary
                ? m.Value
                : Js.IsMultipleOfQuarter(m.Value)
                    ? m.Value + "%"
                    : null;

    /// <summary>
    /// Every filter utility writes one --tw-* variable and then rewrites filter from FilterValue.
    /// Every backdrop utility does the same with a --tw-backdrop-* variable and BackdropValue.
    /// </summary>
    private void RegisterFilters()
    {
        // Of the thirteen filter entries, only the drop-shadow alpha entry passes extra arguments,
        // "100%" and "<percentage>". The same three-argument form is used for the shadow alpha
        // variables in RegisterEffects.
        var filterProps = Props(
            P("--tw-blur"), P("--tw-brightness"), P("--tw-contrast"), P("--tw-grayscale"),
            P("--tw-hue-rotate"), P("--tw-invert"), P("--tw-opacity"), P("--tw-saturate"),
            P("--tw-sepia"), P("--tw-drop-shadow"), P("--tw-drop-shadow-color"),
            P("--tw-drop-shadow-alpha", "100%", "<percentage>"), P("--tw-drop-shadow-size"));

        var backdropProps = Props(
            P("--tw-backdrop-blur"), P("--tw-backdrop-brightness"), P("--tw-backdrop-contrast"), P("--tw-backdrop-grayscale"),
            P("--tw-backdrop-hue-rotate"), P("--tw-backdrop-invert"), P("--tw-backdrop-opacity"), P("--tw-backdrop-saturate"),
            P("--tw-backdrop-sepia"));

        // The bare filter utility sets --tw-blur to a single space instead of dropping it, so a
        // var() that reads it has nothing to insert.
        Fn("filter", _ =>
            L(filterProps(), D("--tw-blur", " "), D("filter", FilterValue)));

        // The -webkit- prefixed declaration comes before the standard one. Where a browser
        // understands both, the later standard declaration wins.
        Fn("backdrop-filter", _ =>
            L(backdropProps(), D("--tw-backdrop-blur", " "), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue)));

        // "none" is both a static value and a branch in Handle, so either route clears --tw-blur
        // to a space. Any other resolved value v is wrapped, so a theme value of 8px gives
        // blur(8px).
        Functional("blur", new FunctionalOptions
        {
            ThemeKeys = K("--blur"),
            Handle = (v, _) => v == "none"
                ? L(filterProps(), D("--tw-blur", " "), D("filter", FilterValue))
                : L(filterProps(), D("--tw-blur", $"blur({v})"), D("filter", FilterValue)),
            StaticValues = Statics(("none", L(filterProps(), D("--tw-blur", " "), D("filter", FilterValue)))),
        });

        // The key list puts --backdrop-blur before --blur. Apart from the variable name and the
        // prefixed plus standard backdrop-filter pair, the output has the same shape as blur.
        Functional("backdrop-blur", new FunctionalOptions
        {
            ThemeKeys = K("--backdrop-blur", "--blur"),
            Handle = (v, _) => v == "none"
                ? L(backdropProps(), D("--tw-backdrop-blur", " "), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue))
                : L(backdropProps(), D("--tw-backdrop-blur", $"blur({v})"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue)),
            StaticValues = Statics(("none", L(backdropProps(), D("--tw-backdrop-blur", " "), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue)))),
        });

        // name is used twice: as the utility suffix and as the CSS function name. Bare numbers get
        // the suffix appended, so backdrop-brightness-50 becomes "50%" and writes brightness(50%)
        // to --tw-backdrop-brightness. HasDefaultValue is true exactly when a default is passed.
        // The "none" static writes name(0), for example grayscale(0).
        void BackdropFilter(string name, string variable, string suffix, bool supportsNeg, string? defaultValue) =>
            Functional("backdrop-" + name, new FunctionalOptions
            {
                ThemeKeys = K("--backdrop-" + name),
                SupportsNegative = supportsNeg,
                HasDefaultValue = defaultValue is not null,
                DefaultValue = defaultValue,
                HandleBareValue = BareSuffix(suffix),
                Handle = (v, _) => L(backdropProps(), D("--tw-backdrop-" + variable, $"{name}({v})"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue)),
                StaticValues = Statics(("none", L(backdropProps(), D("--tw-backdrop-" + variable, $"{name}(0)"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue)))),
            });

        // In all seven calls the variable equals the name. Only hue-rotate takes negative values
        // and uses degrees, so backdrop-hue-rotate-90 becomes hue-rotate(90deg). Only grayscale,
        // invert and sepia have a default, which is 100%.
        BackdropFilter("brightness", "brightness", "%", false, null);
        BackdropFilter("contrast", "contrast", "%", false, null);
        BackdropFilter("grayscale", "grayscale", "%", false, "100%");
        BackdropFilter("hue-rotate", "hue-rotate", "deg", true, null);
        BackdropFilter("invert", "invert", "%", false, "100%");
        BackdropFilter("saturate", "saturate", "%", false, null);
        BackdropFilter("sepia", "sepia", "%", false, "100%");

        // The plain filters write the --tw-{name} variables that FilterValue composes; without
        // them nothing sets those variables, e.g. brightness-50 gives brightness(50%).
        void Filter(string name, string suffix, bool supportsNeg, string? defaultValue) =>
            Functional(name, new FunctionalOptions
            {
                ThemeKeys = K("--" + name),
                SupportsNegative = supportsNeg,
                HasDefaultValue = defaultValue is not null,
                DefaultValue = defaultValue,
                HandleBareValue = BareSuffix(suffix),
                Handle = (v, _) => L(filterProps(), D("--tw-" + name, $"{name}({v})"), D("filter", FilterValue)),
            });

        // These use the same seven names, suffixes, negative flags and defaults as the backdrop
        // set, so grayscale-50 and backdrop-grayscale-50 both get 50%. Unlike BackdropFilter,
        // Filter registers no "none" static value.
        Filter("brightness", "%", false, null);
        Filter("contrast", "%", false, null);
        Filter("grayscale", "%", false, "100%");
        Filter("hue-rotate", "deg", true, null);
        Filter("invert", "%", false, "100%");
        Filter("saturate", "%", false, null);
        Filter("sepia", "%", false, "100%");

        // This clears only --tw-drop-shadow, with the same single-space value used for blur. The
        // other filter variables keep whatever they hold.
        S("drop-shadow-none", () =>
            L(filterProps(), D("--tw-drop-shadow", " "), D("filter", FilterValue)));

        // A missing value is rejected. An arbitrary value is used as written; a named value must
        // resolve under --drop-shadow, or the candidate is rejected. The modifier is never read,
        // so the drop-shadow colour and alpha variables in filterProps are not set here.
        Fn("drop-shadow", c =>
        {
            if (c.Value is null)
                return null;

            var list = c.Value.IsArbitrary
                ? c.Value.Value
                : _theme.Resolve(c.Value.Value, K("--drop-shadow"), ThemeOptions.None);

            if (list is null)
                return null;

            return L(
                filterProps(),
                D("--tw-drop-shadow", DropShadows(list)),
                D("filter", FilterValue));
        });

        Functional("backdrop-opacity", new FunctionalOptions
        {
            ThemeKeys = K("--backdrop-opacity", "--opacity"),
            HandleBareValue = v => Js.IsMultipleOfQuarter(v.Value) ? v.Value + "%" : null,
            Handle = (v, _) => L(backdropProps(), D("--tw-backdrop-opacity", $"opacity({v})"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue)),
        });
    }

    /// <summary>
    /// Port of <c>dropShadows</c> from the top of <c>utilities.ts</c>:
    /// splits on commas and wraps each shadow as
    /// <c>"drop-shadow(…)"</c>.
    /// </summary>
    private static string DropShadows(string value)
    {
        // The value is split into top-level segments on commas, and each segment is replaced in
        // place in the returned list. For "a, b" this gives two drop-shadow(...) calls. Segments
        // are not trimmed here, unlike in the box-shadow helper.
        var lists = Js.Segment(value, ',');
        for (var i = 0; i < lists.Count; i++) lists[i] = "drop-shadow(" + lists[i] + ")";
        // The calls are joined with a space rather than a comma, because CSS filter functions form
        // a space-separated list.
        return string.Join(" ", lists);
    }

    /// <summary>
    /// Besides the transition utilities, this registers will-change, content, contain, forced
    /// colours, leading, tracking, font smoothing, numeric variants, outline, opacity, underline
    /// offset, text and text-shadow.
    /// </summary>
    private void RegisterTransitions()
    {
        // The ease and duration strings are built once. When the theme has no default keys, they
        // become "var(--tw-ease, ease)" and "var(--tw-duration, 0s)". The ease-* and duration-*
        // utilities fill in those variables, which lets them override the defaults.
        var ease = "var(--tw-ease, " + (_theme.Resolve(null, K("--default-transition-timing-function"), ThemeOptions.None) ?? "ease") + ")";
        var duration = "var(--tw-duration, " + (_theme.Resolve(null, K("--default-transition-duration"), ThemeOptions.None) ?? "0s") + ")";

        // Every transition variant except "none" writes the same three declarations; only the
        // property list changes. "none" writes transition-property alone.
        List<AstNode> t(string properties) => L(
            D("transition-property", properties),
            D("transition-timing-function", ease),
            D("transition-duration", duration));

        // transition-property utility and its values
        Functional("transition", new FunctionalOptions
        {
            HasDefaultValue = true,
            DefaultValue = "color, background-color, border-color, outline-color, text-decoration-color, fill, stroke, --tw-gradient-from, --tw-gradient-via, --tw-gradient-to, opacity, box-shadow, transform, translate, scale, rotate, filter, -webkit-backdrop-filter, backdrop-filter, display, content-visibility, overlay, pointer-events",
            ThemeKeys = K("--transition-property"),
            Handle = (v, _) => v == "none"
                ? L(D("transition-property", "none"))
                : t(v),
            StaticValues = Statics(
                ("none", L(D("transition-property", "none"))),
                ("all", t("all")),
                ("colors", t("color, background-color, border-color, outline-color, text-decoration-color, fill, stroke, --tw-gradient-from, --tw-gradient-via, --tw-gradient-to")),
                ("opacity", t("opacity")),
                ("shadow", t("box-shadow")),
                ("transform", t("transform, translate, scale, rotate"))),
        });

        // These two set only transition-behavior and leave the property, timing and duration as
        // they are.
        S("transition-discrete", ("transition-behavior", "allow-discrete"));
        S("transition-normal", ("transition-behavior", "normal"));

        // Bare numbers get "ms", so delay-150 becomes transition-delay: 150ms. No custom property
        // is involved, unlike duration and ease.
        Functional("delay", new FunctionalOptions
        {
            HandleBareValue = BareSuffix("ms"),
            ThemeKeys = K("--transition-delay"),
            Handle = (v, _) => L(D("transition-delay", v)),
        });

        var durationProps = Props(P("--tw-duration"));
        // This writes only the variable. A custom property set to initial makes var() use its
        // fallback, so the theme default duration built above applies again.
        S("duration-initial", () =>
            L(durationProps(), D("--tw-duration", "initial")));
        // Values are tried in order: arbitrary, then the --transition-duration theme entry, then a
        // bare number with "ms". A missing value, or a named value that none of these accept, is
        // rejected. Both the variable and transition-duration are written, so duration-300 sets
        // 300ms directly and also for the transition utilities that read --tw-duration.
        Fn("duration", c =>
        {
            if (c.Value is null)
                return null;

            // The theme is checked before the bare rule, so a theme entry named 300 wins over the
            // literal "300ms".
            var value = c.Value.IsArbitrary
                ? c.Value.Value
                : _theme.Resolve(c.Value.Value, K("--transition-duration"), ThemeOptions.None) ?? BareSuffix("ms")(c.Value);

            if (value is null)
                return null;

            return L(
                durationProps(),
                D("--tw-duration", value),
                D("transition-duration", value));
        });

        var easeProps = Props(P("--tw-ease"));
        // ease-initial sets only --tw-ease, so the default easing returns through the var()
        // fallback. ease-linear and theme values set both the variable and
        // transition-timing-function.
        Functional("ease", new FunctionalOptions
        {
            ThemeKeys = K("--ease"),
            Handle = (v, _) => L(easeProps(), D("--tw-ease", v), D("transition-timing-function", v)),
            StaticValues = Statics(
                ("initial", L(easeProps(), D("--tw-ease", "initial"))),
                ("linear", L(easeProps(), D("--tw-ease", "linear"), D("transition-timing-function", "linear")))),
        });

        // These four keywords are fixed values; "scroll" maps to scroll-position. Any other value
        // goes through the functional will-change registered just below.
        S("will-change-auto", ("will-change", "auto"));
        S("will-change-scroll", ("will-change", "scroll-position"));
        S("will-change-contents", ("will-change", "contents"));
        S("will-change-transform", ("will-change", "transform"));
        Functional("will-change", new FunctionalOptions
        {
            Handle = (v, _) => L(D("will-change", v)),
        });

        // content-none sets the variable as well as content, so anything that reads
        // var(--tw-content) also sees none.
        S("content-none", ("--tw-content", "none"), ("content", "none"));

        var contentProps = Props(P("--tw-content", "\"\""));
        // content always reads var(--tw-content) rather than the literal value. Anything that
        // changes that variable later changes the generated content too.
        Functional("content", new FunctionalOptions
        {
            ThemeKeys = K("--content"),
            Handle = (v, _) => L(contentProps(),
                D("--tw-content", v),
                D("content", "var(--tw-content)")),
        });

        var containProps = Props(
            P("--tw-contain-size"), P("--tw-contain-layout"), P("--tw-contain-paint"), P("--tw-contain-style"));

        // These three write contain directly and bypass the four --tw-contain-* variables, so they
        // do not combine with the single-keyword utilities below.
        S("contain-none", ("contain", "none"));
        S("contain-content", ("contain", "content"));
        S("contain-strict", ("contain", "strict"));
        // Each keyword fills one of four variables, and contain joins all four with empty
        // fallbacks. Variables that are not set add nothing, so contain-size plus contain-paint
        // gives size and paint together. contain-size and contain-inline-size write the same
        // variable, so only one of them can apply.
        S("contain-size", () => L(containProps(),
            D("--tw-contain-size", "size"), D("contain", "var(--tw-contain-size,) var(--tw-contain-layout,) var(--tw-contain-paint,) var(--tw-contain-style,)")));
        S("contain-inline-size", () => L(containProps(),
            D("--tw-contain-size", "inline-size"), D("contain", "var(--tw-contain-size,) var(--tw-contain-layout,) var(--tw-contain-paint,) var(--tw-contain-style,)")));
        S("contain-layout", () => L(containProps(),
            D("--tw-contain-layout", "layout"), D("contain", "var(--tw-contain-size,) var(--tw-contain-layout,) var(--tw-contain-paint,) var(--tw-contain-style,)")));
        S("contain-paint", () => L(containProps(),
            D("--tw-contain-paint", "paint"), D("contain", "var(--tw-contain-size,) var(--tw-contain-layout,) var(--tw-contain-paint,) var(--tw-contain-style,)")));
        S("contain-style", () => L(containProps(),
            D("--tw-contain-style", "style"), D("contain", "var(--tw-contain-size,) var(--tw-contain-layout,) var(--tw-contain-paint,) var(--tw-contain-style,)")));
        // The functional form passes its value straight to contain and does not touch the
        // variables.
        Functional("contain", new FunctionalOptions
        {
            Handle = (v, _) => L(D("contain", v)),
        });

        // These set the property directly, with no variable and no property list.
        S("forced-color-adjust-none", ("forced-color-adjust", "none"));
        S("forced-color-adjust-auto", ("forced-color-adjust", "auto"));

        var leadingProps = Props(P("--tw-leading"));
        // The key list puts --leading before --spacing. The "none" static gives a unitless 1 for
        // both --tw-leading and line-height.
        Spacing("leading", K("--leading", "--spacing"),
            v => L(leadingProps(), D("--tw-leading", v), D("line-height", v)),
            false, false,
            Statics(("none", L(leadingProps(), D("--tw-leading", "1"), D("line-height", "1")))));

        var trackingProps = Props(P("--tw-tracking"));
        // tracking accepts negative values and has no bare-number handler. Every accepted value is
        // copied to both --tw-tracking and letter-spacing.
        Functional("tracking", new FunctionalOptions
        {
            SupportsNegative = true,
            ThemeKeys = K("--tracking"),
            Handle = (v, _) => L(trackingProps(), D("--tw-tracking", v), D("letter-spacing", v)),
        });

        // Each utility sets a WebKit smoothing value and a Firefox-on-macOS value together.
        // antialiased pairs antialiased with grayscale.
        S("antialiased", ("-webkit-font-smoothing", "antialiased"), ("-moz-osx-font-smoothing", "grayscale"));
        S("subpixel-antialiased", ("-webkit-font-smoothing", "auto"), ("-moz-osx-font-smoothing", "auto"));

        var numericProps = Props(
            P("--tw-ordinal"), P("--tw-slashed-zero"), P("--tw-numeric-figure"),
            P("--tw-numeric-spacing"), P("--tw-numeric-fraction"));

        // normal-nums writes font-variant-numeric directly and does not clear the five numeric
        // variables.
        S("normal-nums", ("font-variant-numeric", "normal"));

        // Pairs that share a variable replace each other: lining and oldstyle, proportional and
        // tabular, diagonal and stacked fractions. The foreach variables are new on each pass, so
        // each lambda keeps its own name, variable and value.
        foreach (var (name, variable, value) in new[]
        {
            ("ordinal", "--tw-ordinal", "ordinal"),
            ("slashed-zero", "--tw-slashed-zero", "slashed-zero"),
            ("lining-nums", "--tw-numeric-figure", "lining-nums"),
            ("oldstyle-nums", "--tw-numeric-figure", "oldstyle-nums"),
            ("proportional-nums", "--tw-numeric-spacing", "proportional-nums"),
            ("tabular-nums", "--tw-numeric-spacing", "tabular-nums"),
            ("diagonal-fractions", "--tw-numeric-fraction", "diagonal-fractions"),
            ("stacked-fractions", "--tw-numeric-fraction", "stacked-fractions"),
        })
        {
            // font-variant-numeric joins all five variables with empty fallbacks. With ordinal and
            // tabular-nums both applied, it contains both keywords and empty slots for the rest.
            S(name, () => L(
                numericProps(),
                D(variable, value),
                D("font-variant-numeric", "var(--tw-ordinal,) var(--tw-slashed-zero,) var(--tw-numeric-figure,) var(--tw-numeric-spacing,) var(--tw-numeric-fraction,)")));
        }

        // Only --tw-outline-style is listed, with "solid" as its second argument. The width
        // utilities read this variable for outline-style.
        var outlineProps = Props(P("--tw-outline-style", "solid"));

        // This sets the style variable and outline-style to none. Inside a forced-colors media
        // query it also adds a 2px solid transparent outline and a 2px offset. This utility does
        // not call outlineProps.
        S("outline-hidden", () => L(
            D("--tw-outline-style", "none"),
            D("outline-style", "none"),
            AstNode.AtRule("@media", "(forced-colors: active)", L(D("outline", "2px solid transparent"), D("outline-offset", "2px")))));

        // Each style sets the variable as well as outline-style, so a later outline width that
        // reads var(--tw-outline-style) keeps the chosen style.
        foreach (var style in new[] { "none", "solid", "dashed", "dotted", "double" })
        {
            S("outline-" + style,
                ("--tw-outline-style", style), ("outline-style", style));
        }

        // A missing value is rejected. Arbitrary values are sorted by inferred type. Named values
        // try a width first and then a theme colour.
        Fn("outline", c =>
        {
            if (c.Value is null)
                return null;

            if (c.Value.IsArbitrary)
            {
                // Only a line-width or length result makes the value a width. Any other result
                // from Infer, including none, makes the value an outline-color.
                var type = DataTypes.Infer(c.Value.Value, "color", "line-width", "length");
                return type == "line-width" || type == "length"
                    ? L(outlineProps(), D("outline-style", "var(--tw-outline-style)"), D("outline-width", c.Value.Value))
                    : L(D("outline-color", c.Value.Value));
            }

            // The width theme keys are tried before the bare rule. outline-2 with no theme entry
            // becomes 2px and writes outline-style from the variable. Only when neither gives a
            // width is the value tried as a colour.
            var width = _theme.Resolve(c.Value.Value, K("--outline-width", "--width"), ThemeOptions.None) ?? BareSuffix("px")(c.Value);
            if (width != null)
                return L(outlineProps(), D("outline-style", "var(--tw-outline-style)"), D("outline-width", width));

            // The candidate's modifier is passed to ThemeColor along with the value. A null result
            // rejects the candidate.
            var color = ThemeColor(c.Value.Value, c.Modifier, "outline-color");
            return color is null ? null : L(color);
        });

        // outline-offset accepts negatives and appends px to bare numbers, so outline-offset-2
        // becomes 2px.
        Functional("outline-offset", new FunctionalOptions
        {
            SupportsNegative = true,
            ThemeKeys = K("--outline-offset"),
            HandleBareValue = BareSuffix("px"),
            Handle = (v, _) => L(D("outline-offset", v)),
        });

        // This uses the same bare rule as backdrop-opacity, so opacity-50 becomes 50%. It writes
        // opacity directly, with no variable.
        Functional("opacity", new FunctionalOptions
        {
            ThemeKeys = K("--opacity"),
            HandleBareValue = v => Js.IsMultipleOfQuarter(v.Value) ? v.Value + "%" : null,
            Handle = (v, _) => L(D("opacity", v)),
        });

        // underline-offset — the prefix stays "underline" even
        // though the theme key is --text-underline-offset.
        Functional("underline-offset", new FunctionalOptions
        {
            SupportsNegative = true,
            ThemeKeys = K("--text-underline-offset"),
            HandleBareValue = BareSuffix("px"),
            Handle = (v, _) => L(D("text-underline-offset", v)),
            StaticValues = Statics(("auto", L(D("text-underline-offset", "auto")))),
        });
        // The text root passes its candidate to TextUtility unchanged.
        Fn("text", c => TextUtility(c));

        var textShadowProps = Props(
            P("--tw-text-shadow-color"),
            P("--tw-text-shadow-alpha", "100%", "<percentage>"));
        // This sets only the colour variable to initial and leaves any text-shadow already applied
        // in place.
        S("text-shadow-initial", () =>
            L(textShadowProps(), D("--tw-text-shadow-color", "initial")));
        // There are three paths, taken in order. A named theme entry emits var(--text-shadow-NAME)
        // instead of the resolved value. An arbitrary value with no modifier that
        // LooksLikeNonColor accepts is copied to text-shadow as written. Everything else is
        // treated as a colour for --tw-text-shadow-color, and text-shadow is then set to
        // var(--tw-text-shadow).
        Fn("text-shadow", c =>
        {
            if (c.Value is null)
                return null;

            if (!c.Value.IsArbitrary && _theme.Resolve(c.Value.Value, K("--text-shadow"), ThemeOptions.None) != null)
                return L(textShadowProps(), D("text-shadow", $"var(--text-shadow-{c.Value.Value})"));

            if (c.Modifier == null && c.Value.IsArbitrary && Theme.LooksLikeNonColor(c.Value.Value))
                return L(D("text-shadow", c.Value.Value));

            // This also covers arbitrary values that have a modifier, even when they look like a
            // non-colour.
            var color = ThemeColor(c.Value.Value, c.Modifier, "--tw-text-shadow-color");
            if (color is null)
                return null;

            return L(color, textShadowProps(), D("text-shadow", "var(--tw-text-shadow)"));
        });
    }

    /// <summary>
    /// Shadow, inset-shadow, ring, inset-ring and ring-offset all share one property list. Each
    /// fills one slot in a single box-shadow stack, so they can be used together on the same
    /// element.
    /// </summary>
    private void RegisterEffects()
    {
        // The five shadow variables that box-shadow reads each come with "0 0 #0000", a fully
        // transparent shadow with zero offset. Ring offset width uses "0px" with a <length>
        // syntax, and ring offset colour uses "#fff".
        var shadowProps = Props(
            P("--tw-shadow", "0 0 #0000"),
            P("--tw-shadow-color"),
            P("--tw-shadow-alpha", "100%", "<percentage>"),
            P("--tw-inset-shadow", "0 0 #0000"),
            P("--tw-inset-shadow-color"),
            P("--tw-inset-shadow-alpha", "100%", "<percentage>"),
            P("--tw-ring-color"),
            P("--tw-ring-shadow", "0 0 #0000"),
            P("--tw-inset-ring-color"),
            P("--tw-inset-ring-shadow", "0 0 #0000"),
            P("--tw-ring-inset"),
            P("--tw-ring-offset-width", "0px", "<length>"),
            P("--tw-ring-offset-color", "#fff"),
            P("--tw-ring-offset-shadow", "0 0 #0000"));

        // shadow / inset-shadow
        void Shadow(string name, string variable, string colorVariable, string alphaVariable, string themeKey, bool inset) =>
            Functional(name, new FunctionalOptions
            {
                ThemeKeys = K(themeKey),
                HasDefaultValue = true,
                SupportsNegative = false,
                Handle = (v, _) =>
                {
                    // The theme value is split on top-level commas, and each entry is prefixed with the
                    // colour variable. "0 1px 3px 0, 0 1px 2px -1px" becomes
                    // "var(--tw-shadow-color, transparent) 0 1px 3px 0, var(--tw-shadow-color,
                    // transparent) 0 1px 2px -1px". Inset shadows add "inset " in front.
                    return L(
                        shadowProps(),
                        D(variable, string.Join(", ", Js.Segment(v, ',').Select(i =>
                        {
                            // Each segment is trimmed before the colour variable is put in front,
                            // so the spaces after commas in the theme value do not end up inside
                            // the var() prefix.
                            var trimmed = i.Trim();
                            return $"{(inset ? "inset " : "")}var({colorVariable}, transparent) {trimmed}";
                        }))),
                        D("box-shadow", "var(--tw-inset-shadow), var(--tw-inset-ring-shadow), var(--tw-ring-offset-shadow), var(--tw-ring-shadow), var(--tw-shadow)"));
                },
                StaticValues = Statics(
                    ("none", L(
                        D(variable, "0 0 #0000"),
                        D(colorVariable, "transparent")))),
            });

        // The "none" static sets a transparent zero shadow and a transparent colour, and does not
        // call shadowProps. Both calls set HasDefaultValue, and only inset-shadow adds the inset
        // keyword.
        Shadow("shadow", "--tw-shadow", "--tw-shadow-color", "--tw-shadow-alpha", "--shadow", inset: false);
        Shadow("inset-shadow", "--tw-inset-shadow", "--tw-inset-shadow-color", "--tw-inset-shadow-alpha", "--inset-shadow", inset: true);

        // The value "inset" is read through var(--tw-ring-inset,) in the ring and ring-offset
        // shadows. When the variable is not set, the empty fallback adds nothing there.
        S("ring-inset", () => L(shadowProps(), D("--tw-ring-inset", "inset")));

        // This is read once. If the theme has no --default-ring-color, the fallback is
        // currentcolor.
        string defaultRingColor = _theme.Get("--default-ring-color") ?? "currentcolor";

        // With no value, the width comes from --default-ring-width, falling back to 1px. Arbitrary
        // values are used as written. Named values try --ring-width and then a bare number with
        // px. ring-2 gives spread calc(2px + var(--tw-ring-offset-width)), so the ring lies just
        // outside the ring-offset shadow, whose spread is exactly the offset width.
        Fn("ring", c =>
        {
            string? ringValue;
            if (c.Value is null)
                ringValue = _theme.Resolve(null, K("--default-ring-width"), ThemeOptions.None) ?? "1px";
            else if (c.Value.IsArbitrary)
                ringValue = c.Value.Value;
            else
                ringValue = _theme.Resolve(c.Value.Value, K("--ring-width"), ThemeOptions.None) ?? BareSuffix("px")(c.Value);

            if (ringValue == null)
                return null;

            return L(shadowProps(),
                D("--tw-ring-shadow", $"var(--tw-ring-inset,) 0 0 0 calc({ringValue} + var(--tw-ring-offset-width)) var(--tw-ring-color, {defaultRingColor})"),
                D("box-shadow", $"var(--tw-inset-shadow), var(--tw-inset-ring-shadow), var(--tw-ring-offset-shadow), var(--tw-ring-shadow), var(--tw-shadow)"));
        });

        // Unlike ring, the no-value width is a fixed 1px with no theme lookup. The shadow is
        // always inset, ignores the offset width and the --tw-ring-inset flag, and uses the
        // default ring colour when --tw-inset-ring-color is not set.
        Fn("inset-ring", c =>
        {
            string? ringValue;
            if (c.Value is null)
                ringValue = "1px";
            else if (c.Value.IsArbitrary)
                ringValue = c.Value.Value;
            else
                ringValue = _theme.Resolve(c.Value.Value, K("--inset-ring-width"), ThemeOptions.None) ?? BareSuffix("px")(c.Value);

            if (ringValue == null)
                return null;

            return L(shadowProps(),
                D("--tw-inset-ring-shadow", $"inset 0 0 0 {ringValue} var(--tw-inset-ring-color, {defaultRingColor})"),
                D("box-shadow", $"var(--tw-inset-shadow), var(--tw-inset-ring-shadow), var(--tw-ring-offset-shadow), var(--tw-ring-shadow), var(--tw-shadow)"));
        });

        Fn("ring-offset", c =>
        {
            if (c.Value is null)
                return null;

            // An arbitrary colour sets only the offset colour and skips shadowProps. Any other
            // arbitrary value is treated as a width.
            if (c.Value.IsArbitrary && DataTypes.Infer(c.Value.Value, "color", "length") == "color")
                return L(D("--tw-ring-offset-color", c.Value.Value));

            // Named values try --ring-offset-width first and then a bare number with px, so
            // ring-offset-2 becomes 2px. The offset shadow spreads that width in the offset
            // colour.
            var resolved = c.Value.IsArbitrary
                ? c.Value.Value
                : _theme.Resolve(c.Value.Value, K("--ring-offset-width"), ThemeOptions.None) ?? BareSuffix("px")(c.Value);

            if (resolved != null)
            {
                return L(
                    shadowProps(),
                    D("--tw-ring-offset-width", resolved),
                    D("--tw-ring-offset-shadow", "var(--tw-ring-inset,) 0 0 0 var(--tw-ring-offset-width) var(--tw-ring-offset-color)"));
            }

            // Only named values that give no width reach this point. Arbitrary values always
            // return earlier.
            var color = ThemeColor(c.Value.Value, c.Modifier, "--tw-ring-offset-color");
            return color is null ? null : L(color);
        });

        // @container
        Fn("@container", c =>
        {
            // type stays null for any named value other than normal and size, and the candidate is
            // then rejected. A bare @container gives inline-size, and an arbitrary value is used
            // as written.
            string? type = null;
            if (c.Value == null)
                type = "inline-size";
            else if (c.Value.IsArbitrary)
                type = c.Value.Value;
            else if (c.Value.Value == "normal")
                type = "normal";
            else if (c.Value.Value == "size")
                type = "size";

            if (type == null)
                return null;

            // A modifier becomes the container name, so a modifier value of sidebar adds
            // container-name: sidebar next to container-type.
            if (c.Modifier == null)
            {
                return L(
                    D("container-type", type));
            }
            else
            {
                return L(
                    D("container-type", type),
                    D("container-name", c.Modifier.Value));
            }
        });
    }
}
