/*
 * Builds the registry of core utility class names. A private constructor captures the theme, and
 * Create runs the registration groups in sequence against one UtilityRegistry, attaches theme-key
 * metadata, and returns that registry. Static utilities map a name to a builder that returns fixed
 * declaration nodes. Functional utilities take a parsed candidate and return a node list, or null
 * when the candidate does not apply. Build turns FunctionalOptions into such a compile function by
 * trying arbitrary, theme, fraction, bare, static and default values in a fixed order before
 * passing the result to the option's Handle.
 */
using System;
using System.Collections.Generic;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

/// <summary>Core Tailwind utilities keyed by class name.</summary>
internal sealed partial class CoreUtilities
{
    /// <summary>
    /// Every S, Fn, Functional and Color call writes into this registry, and Create hands it back
    /// once all registrations have run.
    /// </summary>
    private readonly UtilityRegistry _u = new();
    /// <summary>
    /// Used in two ways: read directly during registration, as in RegisterBorders, and captured by
    /// closures such as Build and Color that resolve values later, when candidates are compiled.
    /// </summary>
    private readonly Theme _theme;

    /// <summary>
    /// Each variable has an empty fallback after the comma, so an unset variable contributes
    /// nothing and the combined list stays valid.
    /// </summary>
    private const string FilterValue = "var(--tw-blur, ) var(--tw-brightness, ) var(--tw-contrast, ) var(--tw-grayscale, ) var(--tw-hue-rotate, ) var(--tw-invert, ) var(--tw-saturate, ) var(--tw-sepia, ) var(--tw-drop-shadow, )";
    private const string BackdropValue = "var(--tw-backdrop-blur, ) var(--tw-backdrop-brightness, ) var(--tw-backdrop-contrast, ) var(--tw-backdrop-grayscale, ) var(--tw-backdrop-hue-rotate, ) var(--tw-backdrop-invert, ) var(--tw-backdrop-opacity, ) var(--tw-backdrop-saturate, ) var(--tw-backdrop-sepia, )";
    private const string BoxShadowValue = "var(--tw-inset-shadow), var(--tw-inset-ring-shadow), var(--tw-ring-offset-shadow), var(--tw-ring-shadow), var(--tw-shadow)";
    private const string MaskImage = "var(--tw-mask-linear), var(--tw-mask-radial), var(--tw-mask-conic)";
    private const string TranslateXY = "var(--tw-translate-x) var(--tw-translate-y)";
    private const string TranslateXYZ = "var(--tw-translate-x) var(--tw-translate-y) var(--tw-translate-z)";
    /// <summary>
    /// As with the filter lists, the empty fallbacks let any rotate or skew variable be unset
    /// without breaking the composed value.
    /// </summary>
    private const string TransformValue = "var(--tw-rotate-x, ) var(--tw-rotate-y, ) var(--tw-rotate-z, ) var(--tw-skew-x, ) var(--tw-skew-y, )";

    /// <summary>
    /// Private, so instances exist only inside Create and are discarded once it returns the
    /// registry.
    /// </summary>
    private CoreUtilities(Theme theme)
    {
        _theme = theme;
    }

    public static UtilityRegistry Create(Theme theme)
    {
        var u = new CoreUtilities(theme);
        u.RegisterLayout();
        u.RegisterSizing();
        u.RegisterTransforms();
        u.RegisterInteractivity();
        u.RegisterFlexGrid();
        u.RegisterBorders();
        u.RegisterBackgrounds();
        u.RegisterMasks();
        u.RegisterSvgAndTypography();
        u.RegisterFilters();
        u.RegisterTransitions();
        u.RegisterEffects();
        u.RegisterLegacy();
        // Runs after every registration call, so the theme keys it records follow the metadata
        // that Color and Functional set during registration.
        u.AttachColorMetadata();
        return u._u;
    }

    /// <summary>
    /// Annotate each utility family with the theme keys the suggestions use.
    /// </summary>
    private void AttachColorMetadata()
    {
        ColorKeys("bg", "--background-color", "--color");
        ColorKeys("from", "--background-color", "--color");
        ColorKeys("via", "--background-color", "--color");
        ColorKeys("to", "--background-color", "--color");
        // Text colors also search the --text namespace, a third key the other color families do
        // not use.
        ColorKeys("text", "--text-color", "--color", "--text");
        ColorKeys("fill", "--fill", "--color");
        ColorKeys("stroke", "--stroke", "--color");
        ColorKeys("border", "--border-color", "--color");
        ColorKeys("border-x", "--border-color", "--color");
        ColorKeys("border-y", "--border-color", "--color");
        ColorKeys("border-s", "--border-color", "--color");
        ColorKeys("border-e", "--border-color", "--color");
        ColorKeys("border-t", "--border-color", "--color");
        ColorKeys("border-r", "--border-color", "--color");
        ColorKeys("border-b", "--border-color", "--color");
        ColorKeys("border-l", "--border-color", "--color");
        ColorKeys("divide", "--divide-color", "--color");
        ColorKeys("outline", "--outline-color", "--color");
        ColorKeys("ring", "--ring-color", "--color");
        ColorKeys("inset-ring", "--inset-ring-color", "--color");
        ColorKeys("ring-offset", "--ring-offset-color", "--color");
        ColorKeys("shadow", "--shadow-color", "--color");
        ColorKeys("inset-shadow", "--inset-shadow-color", "--color");
        ColorKeys("text-shadow", "--text-shadow-color", "--color");
        ColorKeys("decoration", "--text-decoration-color", "--color");
        ColorKeys("accent", "--accent-color", "--color");
        ColorKeys("caret", "--caret-color", "--color");
        ColorKeys("placeholder", "--placeholder-color", "--color");

        // Non-color families get theme keys the same way, with one namespace or several.
        Keys("font", "--font", "--font-weight");
        Keys("leading", "--leading");
        Keys("tracking", "--tracking");
        Keys("rounded", "--radius");
        // The shadow and inset-shadow families are annotated twice, once as colors above and once
        // here with their size and color keys together.
        Keys("shadow", "--shadow", "--shadow-color", "--color");
        Keys("inset-shadow", "--inset-shadow", "--inset-shadow-color", "--color");
        Keys("blur", "--blur");
        Keys("brightness", "--brightness");
        Keys("contrast", "--contrast");
        Keys("grayscale", "--grayscale");
        Keys("hue-rotate", "--hue-rotate");
        Keys("invert", "--invert");
        Keys("saturate", "--saturate");
        Keys("sepia", "--sepia");
        Keys("drop-shadow", "--drop-shadow");
        // The backdrop blur family reuses the plain --blur namespace rather than a separate one.
        Keys("backdrop-blur", "--blur");
        Keys("transitions", "--default-transition-duration", "--default-transition-timing-function");
        Keys("duration", "--transition-duration");
        Keys("ease", "--ease");
        Keys("will-change", "--will-change");
    }

    // ---------------------------------------------------------------- registrations
    private void RegisterBorders()
    {
        // Read once at registration and defaulting to 1px, so divide-x and divide-y keep the width
        // the theme had when Create ran.
        var borderDefault = _theme.Get("--default-border-width") ?? "1px";

        // rounded-* : theme radius, bare values and the none/full statics.
        var radii = new (string name, string[] props)[]
        {
            ("rounded", new[]{"border-radius"}),
            ("rounded-s", new[]{"border-start-start-radius","border-end-start-radius"}),
            ("rounded-e", new[]{"border-start-end-radius","border-end-end-radius"}),
            ("rounded-t", new[]{"border-top-left-radius","border-top-right-radius"}),
            ("rounded-r", new[]{"border-top-right-radius","border-bottom-right-radius"}),
            ("rounded-b", new[]{"border-bottom-right-radius","border-bottom-left-radius"}),
            ("rounded-l", new[]{"border-top-left-radius","border-bottom-left-radius"}),
            ("rounded-ss", new[]{"border-start-start-radius"}),
            ("rounded-se", new[]{"border-start-end-radius"}),
            ("rounded-ee", new[]{"border-end-end-radius"}),
            ("rounded-es", new[]{"border-end-start-radius"}),
            ("rounded-tl", new[]{"border-top-left-radius"}),
            ("rounded-tr", new[]{"border-top-right-radius"}),
            ("rounded-br", new[]{"border-bottom-right-radius"}),
            ("rounded-bl", new[]{"border-bottom-left-radius"}),
        };
        // Each entry becomes one functional utility that uses the --radius theme keys and writes
        // the same value to every property in its list.
        foreach (var (name, props) in radii)
        {
            // Decls emits one declaration per property, so for example rounded-t with value 4px
            // yields border-top-left-radius: 4px and border-top-right-radius: 4px.
            var localProps = props;
            List<AstNode> Decls(string value)
            {
                var list = new List<AstNode>(localProps.Length);
                foreach (var prop in localProps) list.Add(D(prop, value));
                return list;
            }
            // No bare-value handler is given, so a named value outside the theme reaches the none
            // or full statics or returns null. The static nodes are built once here, and Build
            // hands back AstNode.CloneList of them rather than the stored list.
            Functional(name, new FunctionalOptions
            {
                ThemeKeys = K("--radius"),
                Handle = (v, _) => Decls(v),
                StaticValues = Statics(("none", Decls("0")), ("full", Decls("calc(infinity * 1px)")))
            });
        }

        // border-style: border-solid, border-dashed, ...
        foreach (var style in new[]{"solid","dashed","dotted","double","hidden","none"})
        {
            // Each style writes both the --tw-border-style variable and the real border-style, so
            // the variable records the chosen style.
            S("border-" + style,
                ("--tw-border-style", style),
                ("border-style", style));
        }

        // A factory for the @property rule giving --tw-border-style an initial value of solid.
        // Every side registration below receives this same factory.
        var borderProps = Props(P("--tw-border-style", "solid"));

        // border-(x|y|s|e|bs|be|t|r|b|l) sides
        BorderSide(borderProps, "border", "border-width", "border-style", "border-color");
        BorderSide(borderProps, "border-x", "border-inline-width", "border-inline-style", "border-inline-color");
        BorderSide(borderProps, "border-y", "border-block-width", "border-block-style", "border-block-color");
        BorderSide(borderProps, "border-s", "border-inline-start-width", "border-inline-start-style", "border-inline-start-color");
        BorderSide(borderProps, "border-e", "border-inline-end-width", "border-inline-end-style", "border-inline-end-color");
        BorderSide(borderProps, "border-bs", "border-block-start-width", "border-block-start-style", "border-block-start-color");
        BorderSide(borderProps, "border-be", "border-block-end-width", "border-block-end-style", "border-block-end-color");
        BorderSide(borderProps, "border-t", "border-top-width", "border-top-style", "border-top-color");
        BorderSide(borderProps, "border-r", "border-right-width", "border-right-style", "border-right-color");
        BorderSide(borderProps, "border-b", "border-bottom-width", "border-bottom-style", "border-bottom-color");
        BorderSide(borderProps, "border-l", "border-left-width", "border-left-style", "border-left-color");

        // divide-x / divide-y
        var divideXProps = Props(P("--tw-divide-x-reverse", "0"));
        // The x and y reverse flags are separate variables, each with an initial value of 0.
        var divideYProps = Props(P("--tw-divide-y-reverse", "0"));
        // With no value, Build uses borderDefault, so plain divide-x gets 1px when the theme has
        // no default width. Adding a modifier to the bare form makes it return null. Bare numbers
        // go through BareSuffix("px").
        Functional("divide-x", new FunctionalOptions
        {
            HasDefaultValue = true,
            DefaultValue = borderDefault,
            ThemeKeys = K("--divide-width", "--border-width"),
            HandleBareValue = BareSuffix("px"),
            Handle = (v, _) => DivideWidth(divideXProps, "x", v),
        });
        // Mirrors divide-x, but uses the y reverse factory and axis.
        Functional("divide-y", new FunctionalOptions
        {
            HasDefaultValue = true,
            DefaultValue = borderDefault,
            ThemeKeys = K("--divide-width", "--border-width"),
            HandleBareValue = BareSuffix("px"),
            Handle = (v, _) => DivideWidth(divideYProps, "y", v),
        });
        // The reverse utilities share the same @property factories as the width utilities on their
        // axis.
        S("divide-x-reverse", () => DivideReverse(divideXProps, "x"));
        S("divide-y-reverse", () => DivideReverse(divideYProps, "y"));

        foreach (var style in new[]{"solid","dashed","dotted","double","none"})
        {
            // Copies the loop variable so the lambda captures this iteration's style.
            var st = style;
            // The :where selector has zero specificity and matches every child except the last
            // one. --tw-sort is emitted alongside the style declarations.
            S("divide-" + st, () => L(Rule(":where(& > :not(:last-child))",
                D("--tw-sort", "divide-style"),
                D("--tw-border-style", st),
                D("border-style", st))));
        }
    }

    private void RegisterBackgrounds()
    {
        // Builds the conic compile function. negative only affects the sign of a named angle.
        UtilityCompileFn Conic(bool negative) => c =>
        {
            // An arbitrary value rejects any modifier and is used twice: as the gradient position,
            // and as the fallback inside the stops variable.
            if (c.Value is not null && c.Value.IsArbitrary)
            {
                if (c.Modifier is not null) return null;
                var value = c.Value.Value;
                return L(D("--tw-gradient-position", value),
                    D("background-image", "conic-gradient(var(--tw-gradient-stops," + value + "))"));
            }

            // The modifier feeds only the interpolation part. With no value, plain bg-conic emits
            // the interpolation alone as the position.
            var interpolation = GradientInterpolation(c.Modifier);
            if (c.Value is null)
                return L(D("--tw-gradient-position", interpolation),
                    D("background-image", "conic-gradient(var(--tw-gradient-stops))"));

            // The angle must pass Js.IsPositiveInteger. For example, bg-conic-45 gives "from
            // 45deg" followed by the interpolation, and -bg-conic-45 gives "from calc(45deg * -1)"
            // followed by the interpolation.
            var angle = c.Value.Value;
            if (!Js.IsPositiveInteger(angle)) return null;
            angle = negative ? "calc(" + angle + "deg * -1)" : angle + "deg";
            return L(D("--tw-gradient-position", "from " + angle + " " + interpolation),
                D("background-image", "conic-gradient(var(--tw-gradient-stops))"));
        };

        S("bg-auto", ("background-size", "auto"));
        S("bg-cover", ("background-size", "cover"));
        S("bg-contain", ("background-size", "contain"));
        // No ThemeKeys, bare-value handler or statics are set, so the value comes from an
        // arbitrary candidate or from whatever Resolve returns for null keys.
        Functional("bg-size", new FunctionalOptions { Handle = (v, _) => L(D("background-size", v)) });

        S("bg-fixed", ("background-attachment", "fixed"));
        S("bg-local", ("background-attachment", "local"));
        S("bg-scroll", ("background-attachment", "scroll"));

        // Each short name maps to a CSS position keyword list; for example top-left becomes "left
        // top".
        foreach (var (name, position) in new[]
                 {
                     ("top", "top"), ("top-left", "left top"), ("top-right", "right top"),
                     ("bottom", "bottom"), ("bottom-left", "left bottom"), ("bottom-right", "right bottom"),
                     ("left", "left"), ("right", "right"), ("center", "center"),
                 })
        {
            S("bg-" + name, ("background-position", position));
        }
        Functional("bg-position", new FunctionalOptions { Handle = (v, _) => L(D("background-position", v)) });

        // Most names pass through unchanged, but repeat-round and repeat-space map to the bare
        // keywords round and space.
        foreach (var (name, repeat) in new[]
                 {
                     ("repeat", "repeat"), ("no-repeat", "no-repeat"), ("repeat-x", "repeat-x"),
                     ("repeat-y", "repeat-y"), ("repeat-round", "round"), ("repeat-space", "space"),
                 })
        {
            S("bg-" + name, ("background-repeat", repeat));
        }

        S("bg-none", ("background-image", "none"));

        // Ordinal lookup of direction suffixes, shared by the negative and positive
        // linear-gradient compile functions.
        var directions = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["to-t"] = "to top",
            ["to-tr"] = "to top right",
            ["to-r"] = "to right",
            ["to-br"] = "to bottom right",
            ["to-b"] = "to bottom",
            ["to-bl"] = "to bottom left",
            ["to-l"] = "to left",
            ["to-tl"] = "to top left",
        };
        // Fn registers raw compile functions, so the negative form needs its own name here and no
        // metadata is attached.
        Fn("-bg-linear", LinearGradient(directions, negative: true));
        Fn("bg-linear", LinearGradient(directions, negative: false));
        Fn("-bg-conic", Conic(true));
        Fn("bg-conic", Conic(false));
        // Handles three cases. With no value, it emits the modifier's interpolation. An arbitrary
        // value without a modifier is used as position and stops fallback. Any named value returns
        // null.
        Fn("bg-radial", c =>
        {
            if (c.Value is null)
                return L(D("--tw-gradient-position", GradientInterpolation(c.Modifier)),
                    D("background-image", "radial-gradient(var(--tw-gradient-stops))"));

            if (c.Value.IsArbitrary)
            {
                if (c.Modifier is not null) return null;
                var value = c.Value.Value;
                return L(D("--tw-gradient-position", value),
                    D("background-image", "radial-gradient(var(--tw-gradient-stops," + value + "))"));
            }

            return null;
        });
        Fn("bg", Background);

        // Declares every gradient variable as an @property. Colors get <color> syntax, and
        // positions get <length-percentage> with 0%, 50% and 100% initial values. Position, stops
        // and via-stops have no initial value, so Prop omits it.
        var gradientProps = Props(
            P("--tw-gradient-position"),
            P("--tw-gradient-from", "#0000", "<color>"),
            P("--tw-gradient-via", "#0000", "<color>"),
            P("--tw-gradient-to", "#0000", "<color>"),
            P("--tw-gradient-stops"),
            P("--tw-gradient-via-stops"),
            P("--tw-gradient-from-position", "0%", "<length-percentage>"),
            P("--tw-gradient-via-position", "50%", "<length-percentage>"),
            P("--tw-gradient-to-position", "100%", "<length-percentage>"));
        // Each stop family gets a color handler and a position handler, both sharing the single
        // gradientProps factory.
        GradientStop(gradientProps, "from", v => FromColor(gradientProps, v), v => FromPosition(gradientProps, v));
        // via-none resets the via stops to initial and does not go through the via color handler.
        S("via-none", ("--tw-gradient-via-stops", "initial"));
        GradientStop(gradientProps, "via", v => ViaColor(gradientProps, v), v => ViaPosition(gradientProps, v));
        GradientStop(gradientProps, "to", v => ToColor(gradientProps, v), v => ToPosition(gradientProps, v));

        // Each value is emitted with and without the -webkit- prefix.
        S("box-decoration-slice", ("-webkit-box-decoration-break", "slice"), ("box-decoration-break", "slice"));
        S("box-decoration-clone", ("-webkit-box-decoration-break", "clone"), ("box-decoration-break", "clone"));

        S("bg-clip-text", ("background-clip", "text"));
        S("bg-clip-border", ("background-clip", "border-box"));
        S("bg-clip-padding", ("background-clip", "padding-box"));
        S("bg-clip-content", ("background-clip", "content-box"));

        S("bg-origin-border", ("background-origin", "border-box"));
        S("bg-origin-padding", ("background-origin", "padding-box"));
        S("bg-origin-content", ("background-origin", "content-box"));

        // Each mode registers two utilities, one for background-blend-mode and one for
        // mix-blend-mode.
        foreach (var mode in new[]
                 {
                     "normal", "multiply", "screen", "overlay", "darken", "lighten", "color-dodge", "color-burn",
                     "hard-light", "soft-light", "difference", "exclusion", "hue", "saturation", "color", "luminosity",
                 })
        {
            S("bg-blend-" + mode, ("background-blend-mode", mode));
            S("mix-blend-" + mode, ("mix-blend-mode", mode));
        }
        // These two modes exist only for mix-blend-mode.
        S("mix-blend-plus-darker", ("mix-blend-mode", "plus-darker"));
        S("mix-blend-plus-lighter", ("mix-blend-mode", "plus-lighter"));
    }

    // ---------------------------------------------------------------- AST helpers
    private static UtilityMetadata MetaFrom(FunctionalOptions o) => new()
    {
        ThemeKeys = o.ThemeKeys,
        SupportsNegative = o.SupportsNegative,
        SupportsFractions = o.SupportsFractions,
        HasBareValue = o.HandleBareValue is not null || o.HandleNegativeBareValue is not null,
        StaticValueNames = o.StaticValues is null ? null : new List<string>(o.StaticValues.Keys),
    };

    /// <summary>A CSS declaration node.</summary>
    private static AstNode D(string property, string value) => AstNode.Decl(property, value, false);

    /// <summary>Terse list-builder for <c>L(…)</c>-style nested utility bodies.</summary>
    private static List<AstNode> L(params AstNode[] nodes) => new(nodes);

    /// <summary>Terse <c>rule(…)</c> for nested-`&-selector` bodies.</summary>
    private static AstNode Rule(string selector, params AstNode[] nodes) =>
        AstNode.Rule(selector, new List<AstNode>(nodes));

    /// <summary>Terse <c>atRoot([…])</c> wrapper around an inline list of nested nodes.</summary>
    private static AstNode AtRoot(params AstNode[] nodes) => AstNode.AtRoot(new List<AstNode>(nodes));

    /// <summary>An <c>@property</c> rule with an optional initial value and syntax.</summary>
    private static AstNode Prop(string name, string? initial = null, string? syntax = null)
    {
        // Without a syntax, the rule uses the quoted universal "*". inherits is fixed to false for
        // every generated property.
        var body = new List<AstNode>
        {
            D("syntax", syntax is null ? "\"*\"" : $"\"{syntax}\""),
            D("inherits", "false"),
        };
        // initial-value is emitted only when an initial value was supplied.
        if (initial is not null) body.Add(D("initial-value", initial));
        return AstNode.AtRule("@property", name, body);
    }

    /// <summary>Builds the <c>@property</c> rules for the given properties, wrapped in an at-root node.</summary>
    private static Func<AstNode> Props(params (string name, string initial, string? syntax)[] props) =>
        () =>
        {
            // Runs on each call of the returned factory, so every call builds new @property nodes,
            // wrapped in one at-root node.
            var nodes = new AstNode[props.Length];
            for (var i = 0; i < props.Length; i++)
                nodes[i] = Prop(props[i].name, props[i].initial, props[i].syntax);
            return AtRoot(nodes);
        };

    /// <summary>
    /// The null-forgiving operator lets a missing initial flow through as null. For example,
    /// P("--tw-gradient-position") stores null, and Prop then omits initial-value.
    /// </summary>
    private static (string name, string initial, string? syntax) P(string name, string? initial = null, string? syntax = null) =>
        (name, initial!, syntax);

    // ---------------------------------------------------------------- registration helpers
    /// <summary>Plain named declarations (<c>staticUtility(name, props)</c> with a fixed property/value set).</summary>
    private void S(string name, params (string prop, string value)[] decls)
    {
        // The builder recreates the declaration nodes from decls each time it is invoked, so no
        // node instance is shared between calls.
        _u.Static(name, () =>
        {
            var list = new List<AstNode>(decls.Length);
            foreach (var (prop, value) in decls) list.Add(D(prop, value));
            return list;
        });
    }

    /// <summary>A static utility whose body is produced by a builder.</summary>
    private void S(string name, Func<List<AstNode>> build)
    {
        // The supplied builder is registered unchanged.
        _u.Static(name, build);
    }

    /// <summary>
    /// Registers a compile function as is, with no negative form and no metadata.
    /// </summary>
    private void Fn(string name, UtilityCompileFn fn) => _u.Functional(name, fn);

    /// <summary>Registers a functional utility (and its negative form when supported) with its metadata.</summary>
    private void Functional(string name, FunctionalOptions o)
    {
        // The negative form is registered under a leading dash and receives the same metadata
        // object as the positive form.
        var meta = MetaFrom(o);
        if (o.SupportsNegative)
        {
            _u.Functional("-" + name, Build(o, negative: true));
            _u.SetMetadata("-" + name, meta);
        }
        _u.Functional(name, Build(o, negative: false));
        _u.SetMetadata(name, meta);
    }

    /// <summary>
    /// Tries the value sources in a fixed order, arbitrary, theme, fraction, negative bare, bare,
    /// statics and default, and stops at the first that yields a value or a rejection.
    /// </summary>
    private UtilityCompileFn Build(FunctionalOptions o, bool negative) => candidate =>
    {
        string? value = null;
        string? dataType = null;

        if (candidate.Value is not null)
        {
            var cv = candidate.Value;
            if (cv.IsArbitrary)
            {
                // An arbitrary value combined with a modifier is rejected, and the arbitrary
                // value's data type is passed on to Handle.
                if (candidate.Modifier is not null) return null;
                value = cv.Value;
                dataType = cv.DataType;
            }
            else
            {
                // A fraction, when present, is looked up in place of the plain value. A theme hit
                // with a modifier but no fraction is rejected on the next line.
                value = _theme.Resolve(cv.Fraction ?? cv.Value, o.ThemeKeys, ThemeOptions.None);
                if (value is not null && candidate.Modifier is not null && cv.Fraction is null) return null;

                // Fraction fallback applies only when enabled and both parts pass
                // Js.IsPositiveInteger. For example, "1/2" becomes calc(1 / 2 * 100%), while "1/x"
                // returns null.
                if (value is null && o.SupportsFractions && cv.Fraction is not null)
                {
                    var parts = Js.Segment(cv.Fraction, '/');
                    if (parts.Count < 2 || !Js.IsPositiveInteger(parts[0]) || !Js.IsPositiveInteger(parts[1]))
                        return null;
                    value = $"calc({parts[0]} / {parts[1]} * 100%)";
                }

                // A negative bare value is passed straight to Handle without the calc(... * -1)
                // wrapper, since the handler encodes the sign itself. A modifier is allowed only
                // when the result contains a slash.
                if (value is null && negative && o.HandleNegativeBareValue is not null)
                {
                    value = o.HandleNegativeBareValue(cv);
                    if ((value is null || value.IndexOf('/') < 0) && candidate.Modifier is not null) return null;
                    if (value is not null) return o.Handle(value, null);
                }

                // The same modifier rule applies here. When the utility is negative but has no
                // negative bare handler, this value is wrapped in calc(... * -1) at the end.
                if (value is null && o.HandleBareValue is not null)
                {
                    value = o.HandleBareValue(cv);
                    if ((value is null || value.IndexOf('/') < 0) && candidate.Modifier is not null) return null;
                }

                // Statics apply only to the positive form, without a modifier, and only after
                // every other lookup failed. A cloned list is returned.
                if (value is null && !negative && o.StaticValues is not null && candidate.Modifier is null
                    && o.StaticValues.TryGetValue(cv.Value, out var statics))
                    return AstNode.CloneList(statics);
            }
        }
        else
        {
            // With no value, a modifier is rejected. HasDefaultValue with a null DefaultValue, as
            // Spacing sets it, makes the bare name return null instead of falling back to theme
            // resolution.
            if (candidate.Modifier is not null) return null;
            value = o.HasDefaultValue ? o.DefaultValue : _theme.Resolve(null, o.ThemeKeys, ThemeOptions.None);
        }

        if (value is null) return null;
        // The negative form wraps the value and then spaces its operators. For example, 4px
        // becomes calc(4px * -1) before DataTypes.AddWhitespaceAroundMathOperators runs.
        return o.Handle(negative ? DataTypes.AddWhitespaceAroundMathOperators($"calc({value} * -1)") : value, dataType);
    };

    // ---------------------------------------------------------------- Options declarations
    /// <summary>
    /// A color utility: arbitrary values are parsed as colors, named values resolve against the
    /// given theme color keys.
    /// </summary>
    private void Color(string name, string[] themeKeys, Func<string, List<AstNode>> handle)
    {
        // Does not go through Build, so modifier handling is left to Colors.AsColor and
        // Colors.ResolveThemeColor, and a bare name with no value always returns null.
        _u.Functional(name, candidate =>
        {
            if (candidate.Value is null)
                return null;

            string? value;
            if (candidate.Value.IsArbitrary)
                value = Colors.AsColor(candidate.Value.Value, candidate.Modifier, _theme);
            else
                value = Colors.ResolveThemeColor(candidate, _theme, themeKeys);

            return value is null ? null : handle(value);
        });
        // Opacity support is recorded alongside the theme keys for the plain name.
        _u.SetMetadata(name, new UtilityMetadata { ThemeKeys = themeKeys, SupportsOpacity = true });
    }

    /// <summary>A spacing utility with the extra `-px`/`px` statics (the negative one only when
    /// negatives are supported) and bare multiples of 0.25 resolved through `--spacing`.</summary>
    private void Spacing(string name, string[] themeKeys, Func<string, List<AstNode>> handle,
        bool supportsNegative = false, bool supportsFractions = false, Dictionary<string, List<AstNode>>? staticValues = null)
    {
        // The negative -px static exists only with negatives; the positive px static is always
        // registered.
        if (supportsNegative)
        {
            _u.Static($"-{name}-px", () => handle("-1px"));
        }

        _u.Static($"{name}-px", () => handle("1px"));

        // Bare values become --spacing(n) only when the s_spacing keys resolve in the theme and
        // Js.IsMultipleOfQuarter accepts the value. For example, a bare 4 gives --spacing(4), and
        // its negative form gives --spacing(-4).
        Functional(name, new FunctionalOptions
        {
            ThemeKeys = themeKeys,
            SupportsFractions = supportsFractions,
            SupportsNegative = supportsNegative,
            HasDefaultValue = true, // `defaultValue: null` — explicit no-default-value
            DefaultValue = null,
            HandleBareValue = v => _theme.Resolve(null, s_spacing, ThemeOptions.None) is { } && Js.IsMultipleOfQuarter(v.Value) ? $"--spacing({v.Value})" : null,
            HandleNegativeBareValue = v => _theme.Resolve(null, s_spacing, ThemeOptions.None) is { } && Js.IsMultipleOfQuarter(v.Value) ? $"--spacing(-{v.Value})" : null,
            Handle = (v, _) => handle(v),
            StaticValues = staticValues,
        });
    }

    /// <summary>Equivalent of the TS spread-keys literal (`const spacing = [...theme.keysFor(…)]` positions).</summary>
    private static string[] K(params string[] keys) => keys;

    private static Dictionary<string, List<AstNode>> Statics(params (string k, List<AstNode> v)[] entries)
    {
        // Ordinal keys. A repeated key keeps the last entry's nodes.
        var d = new Dictionary<string, List<AstNode>>(StringComparer.Ordinal);
        foreach (var (k, v) in entries) d[k] = v;
        return d;
    }
}
