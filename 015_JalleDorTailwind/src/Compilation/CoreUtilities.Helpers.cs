/*
 * Registration helpers shared by CoreUtilities' utility tables. Static Func<AstNode> fields built
 * by Props describe @property groups. Each family's builder puts its group node first in the list
 * it returns, ahead of the declarations that use those custom properties. Colour, border, divide
 * and gradient helpers create short-lived BorderState or GradientState objects that point back at
 * this instance and delegate to them. Transform and mask builders set custom properties and then a
 * composing declaration (translate, scale, transform, mask-image) that reads them, so one utility
 * can change a single variable while the composed value still reads the rest. Mask stop utilities
 * send each candidate to a colour or a position builder according to its data type.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// The registration helpers the utility tables call: border sides, divides, gradients, colours,
/// transforms and masks, and the @property groups each family registers.
/// </summary>
internal sealed partial class CoreUtilities
{
    // ------------------------------------------------------------ @property groups
    private static readonly Func<AstNode> s_durationProps = Props(P("--tw-duration"));
    /// <summary>
    /// Each group is a function and not a node, so every builder gets its group by invoking it at
    /// use time.
    /// </summary>
    private static readonly Func<AstNode> s_easeProps = Props(P("--tw-ease"));
    private static readonly Func<AstNode> s_contentProps = Props(P("--tw-content", "\"\""));
    private static readonly Func<AstNode> s_containProps = Props(P("--tw-contain-size"), P("--tw-contain-layout"), P("--tw-contain-paint"), P("--tw-contain-style"));
    private static readonly Func<AstNode> s_leadingProps = Props(P("--tw-leading"));
    private static readonly Func<AstNode> s_trackingProps = Props(P("--tw-tracking"));
    /// <summary>
    /// The outline group gives --tw-outline-style "solid".
    /// </summary>
    private static readonly Func<AstNode> s_outlineProps = Props(P("--tw-outline-style", "solid"));
    private static readonly Func<AstNode> s_numericProps = Props(P("--tw-ordinal"), P("--tw-slashed-zero"), P("--tw-numeric-figure"), P("--tw-numeric-spacing"), P("--tw-numeric-fraction"));
    /// <summary>
    /// Text-shadow colour and alpha are grouped so text-shadow utilities register both together.
    /// </summary>
    private static readonly Func<AstNode> s_textShadowProps = Props(P("--tw-text-shadow-color"), P("--tw-text-shadow-alpha", "100%", "<percentage>"));
    /// <summary>
    /// One group covers shadow, inset shadow, ring, inset ring and ring offset variables, so any of
    /// those families registers all of them.
    /// </summary>
    private static readonly Func<AstNode> s_shadowProps = Props(
        P("--tw-shadow", "0 0 #0000"), P("--tw-shadow-color"), P("--tw-shadow-alpha", "100%", "<percentage>"),
        P("--tw-inset-shadow", "0 0 #0000"), P("--tw-inset-shadow-color"), P("--tw-inset-shadow-alpha", "100%", "<percentage>"),
        P("--tw-ring-color"), P("--tw-ring-shadow", "0 0 #0000"), P("--tw-inset-ring-color"), P("--tw-inset-ring-shadow", "0 0 #0000"),
        P("--tw-ring-inset"), P("--tw-ring-offset-width", "0px", "<length>"), P("--tw-ring-offset-color", "#fff"),
        P("--tw-ring-offset-shadow", "0 0 #0000"));
    private static readonly Func<AstNode> s_borderProps = Props(P("--tw-border-style", "solid"));
    /// <summary>
    /// Translate variables start at "0", so an axis that no utility sets adds no offset in the
    /// composed translate.
    /// </summary>
    private static readonly Func<AstNode> s_translateProps = Props(P("--tw-translate-x", "0"), P("--tw-translate-y", "0"), P("--tw-translate-z", "0"));
    /// <summary>
    /// Scale variables start at "1", so an axis that is never set leaves that axis unscaled.
    /// </summary>
    private static readonly Func<AstNode> s_scaleProps = Props(P("--tw-scale-x", "1"), P("--tw-scale-y", "1"), P("--tw-scale-z", "1"));
    private static readonly Func<AstNode> s_transformProps = Props(P("--tw-rotate-x"), P("--tw-rotate-y"), P("--tw-rotate-z"), P("--tw-skew-x"), P("--tw-skew-y"));
    /// <summary>
    /// A solid, fully opaque gradient used as the initial value of mask layers. Under
    /// mask-composite intersect, a layer that no utility sets therefore hides nothing.
    /// </summary>
    private const string MaskWhite = "linear-gradient(#fff, #fff)";
    private static readonly Func<AstNode> s_maskProps = Props(P("--tw-mask-linear", MaskWhite), P("--tw-mask-radial", MaskWhite), P("--tw-mask-conic", MaskWhite));
    /// <summary>
    /// Initial values for the four per-edge layers that mask() composes into --tw-mask-linear.
    /// </summary>
    private static readonly Func<AstNode> s_edgeProps = Props(P("--tw-mask-left", MaskWhite), P("--tw-mask-right", MaskWhite), P("--tw-mask-bottom", MaskWhite), P("--tw-mask-top", MaskWhite));

    /// <summary>
    /// Instance wrappers that return the static groups for the utility tables.
    /// </summary>
    private AstNode StaticDurationProps() => s_durationProps();
    private AstNode StaticEaseProps() => s_easeProps();
    private AstNode StaticContentProps() => s_contentProps();
    private AstNode StaticContainProps() => s_containProps();
    private AstNode StaticLeadingProps() => s_leadingProps();
    private AstNode StaticTrackingProps() => s_trackingProps();
    private AstNode StaticOutlineProps() => s_outlineProps();
    private AstNode StaticNumericProps() => s_numericProps();
    private AstNode StaticTextShadowPropsProps() => s_textShadowProps();
    private AstNode StaticShadowPropsProps() => s_shadowProps();

    /// <summary>The ring colour when a ring utility names none.</summary>
    private string DefaultRingColor => _theme.Get("--default-ring-color") ?? "currentcolor";

    // ------------------------------------------------------------ colours
    /// <summary>
    /// A colour declaration for <paramref name="property"/>: the value's theme colour (under the
    /// property's own colour namespace, then <c>--color</c>) or, failing that, the value itself
    /// when it is a colour; the modifier sets the alpha.
    /// </summary>
    private AstNode? ThemeColor(string value, CandidateModifier? modifier, string property)
    {
        // Derives the property's own colour namespace by replacing a leading "--tw-" with "--".
        // "--tw-ring-color" becomes "--ring-color", and "background-color" becomes
        // "--background-color".
        string ns = property.StartsWith("--tw-", StringComparison.Ordinal) ? "--" + property.Substring(5) : "--" + property;
        // Three keywords map straight to CSS. Any other value is looked up in the theme under the
        // derived namespace and then "--color". If both miss, the raw value is kept only when
        // DataTypes treats it as a colour.
        string? color = value switch
        {
            "inherit" => "inherit",
            "transparent" => "transparent",
            "current" => "currentcolor",
            _ => _theme.Resolve(value, K(ns, "--color")) ?? (DataTypes.IsColor(value) ? value : null),
        };
        // No colour found, so null tells the caller to reject the candidate.
        if (color is null)
            return null;
        // AsColor applies the modifier as alpha. A null result rejects the candidate as well.
        color = Colors.AsColor(color, modifier, _theme);
        return color is null ? null : D(property, color);
    }

    // ------------------------------------------------------------ borders and divides
    private BorderState Borders(Func<AstNode> divide) => new() { borderProps = s_borderProps, owner = this, divideX = divide, divideY = divide };

    /// <summary>
    /// This BorderState has no divide functions; it only registers the side utility with its width,
    /// style and colour properties.
    /// </summary>
    private void BorderSide(Func<AstNode> borderProps, string name, string widthProp, string styleProp, string colorProp)
        => new BorderState { borderProps = borderProps, owner = this }.RegisterBorderSide(name, widthProp, styleProp, colorProp);

    /// <summary>
    /// Axis "x" selects the X divide, and any other axis string selects Y.
    /// </summary>
    private List<AstNode> DivideWidth(Func<AstNode> props, string axis, string v)
        => axis == "x" ? Borders(props).DivideXWidth(v, null!) : Borders(props).DivideYWidth(v, null!);

    /// <summary>
    /// Same axis rule as DivideWidth: "x" reverses X, and anything else reverses Y.
    /// </summary>
    private List<AstNode> DivideReverse(Func<AstNode> props, string axis)
        => axis == "x" ? Borders(props).DivideXReverse() : Borders(props).DivideYReverse();

    // ------------------------------------------------------------ gradients
    private GradientState Gradients(Func<AstNode>? props = null, Dictionary<string, string>? directions = null)
        => new() { owner = this, gradientProps = props!, directions = directions! };

    /// <summary>
    /// Always registers s_gradientProps, whatever group the caller uses elsewhere. The directions
    /// map and the negative flag go to GradientState.
    /// </summary>
    private UtilityCompileFn LinearGradient(Dictionary<string, string> directions, bool negative)
        => Gradients(s_gradientProps, directions).LinearGradient(negative);

    /// <summary>
    /// Uses a GradientState built without a props group or a directions map.
    /// </summary>
    private List<AstNode>? Background(Candidate c) => Gradients().Background(c);

    /// <summary>
    /// Registers a from/via/to stop utility, with separate builders for colour and position values.
    /// </summary>
    private void GradientStop(Func<AstNode> props, string name, Func<string, List<AstNode>> color, Func<string, List<AstNode>> position)
        => Gradients(props).RegisterGradientStop(name, color, position);

    /// <summary>
    /// Each stop builder wraps one value for the given group and returns GradientState's
    /// declarations for that stop.
    /// </summary>
    private List<AstNode> FromColor(Func<AstNode> props, string v) => Gradients(props).FromColor(v);
    private List<AstNode> FromPosition(Func<AstNode> props, string v) => Gradients(props).FromPosition(v);
    private List<AstNode> ViaColor(Func<AstNode> props, string v) => Gradients(props).ViaColor(v);
    private List<AstNode> ViaPosition(Func<AstNode> props, string v) => Gradients(props).ViaPosition(v);
    private List<AstNode> ToColor(Func<AstNode> props, string v) => Gradients(props).ToColor(v);
    private List<AstNode> ToPosition(Func<AstNode> props, string v) => Gradients(props).ToPosition(v);

    /// <summary>
    /// Stop colours start as "#0000". Stop positions default to 0%, 50% and 100% for from, via and
    /// to.
    /// </summary>
    private static readonly Func<AstNode> s_gradientProps = Props(
        P("--tw-gradient-position"), P("--tw-gradient-from", "#0000", "<color>"), P("--tw-gradient-via", "#0000", "<color>"),
        P("--tw-gradient-to", "#0000", "<color>"), P("--tw-gradient-stops"), P("--tw-gradient-via-stops"),
        P("--tw-gradient-from-position", "0%", "<length-percentage>"), P("--tw-gradient-via-position", "50%", "<length-percentage>"),
        P("--tw-gradient-to-position", "100%", "<length-percentage>"));

    // ------------------------------------------------------------ inset-inline start/end
    /// <summary><c>start-*</c>/<c>end-*</c>: inset and spacing theme values, bare spacing multiples and fractions.</summary>
    private UtilityCompileFn MakeOrientationHandler(string property, bool negative) => Build(new FunctionalOptions
    {
        ThemeKeys = K("--inset", "--spacing"),
        SupportsFractions = true,
        SupportsNegative = true,
        HandleBareValue = v => _theme.Resolve(null, s_spacing) is not null && Js.IsMultipleOfQuarter(v.Value) ? $"--spacing({v.Value})" : null,
        HandleNegativeBareValue = v => _theme.Resolve(null, s_spacing) is not null && Js.IsMultipleOfQuarter(v.Value) ? $"--spacing(-{v.Value})" : null,
        Handle = (v, _) => L(D(property, v)),
    }, negative);

    // ------------------------------------------------------------ transforms
    private List<AstNode> TranslateDecls(string x, string y) => L(s_translateProps(), D("--tw-translate-x", x), D("--tw-translate-y", y), D("translate", TranslateXY));
    /// <summary>
    /// The "full" forms move both axes by a whole element size, negative or positive.
    /// </summary>
    private List<AstNode> NegativeTranslateFull() => TranslateDecls("-100%", "-100%");
    private List<AstNode> TranslateFull() => TranslateDecls("100%", "100%");
    /// <summary>
    /// A single value sets both axes alike, e.g. v "1rem" gives x and y "1rem".
    /// </summary>
    private List<AstNode> Translate(string v) => TranslateDecls(v, v);
    private List<AstNode> NegativeTranslateAxisFull(string axis) => TranslateAxis(axis, "-100%");
    private List<AstNode> TranslateAxisFull(string axis) => TranslateAxis(axis, "100%");
    /// <summary>
    /// Only the named axis variable is set. The other axis keeps its registered "0", and translate
    /// re-reads both through TranslateXY.
    /// </summary>
    private List<AstNode> TranslateAxis(string axis, string v) => L(s_translateProps(), D("--tw-translate-" + axis, v), D("translate", TranslateXY));
    /// <summary>
    /// A z offset needs the three-value composition, TranslateXYZ, instead of TranslateXY.
    /// </summary>
    private List<AstNode> TranslateZ(string v) => L(s_translateProps(), D("--tw-translate-z", v), D("translate", TranslateXYZ));
    private List<AstNode> Translate3d() => L(s_translateProps(), D("translate", TranslateXYZ));

    /// <summary><c>scale-*</c>: theme <c>--scale</c>, bare percentages, arbitrary values as given.</summary>
    private UtilityCompileFn ScaleFn(bool negative) => Build(new FunctionalOptions
    {
        ThemeKeys = K("--scale"),
        HandleBareValue = BareSuffix("%"),
        Handle = (v, _) => L(s_scaleProps(), D("--tw-scale-x", v), D("--tw-scale-y", v), D("--tw-scale-z", v), D("scale", "var(--tw-scale-x) var(--tw-scale-y)")),
    }, negative);

    /// <summary>
    /// Axis "z" makes scale read all three variables, while "x" and "y" read only x and y. For
    /// example, axis "z" with v "150%" sets --tw-scale-z: 150% and scale: var(--tw-scale-x)
    /// var(--tw-scale-y) var(--tw-scale-z).
    /// </summary>
    private List<AstNode> ScaleAxis(string axis, string v, string? dataType)
        => L(s_scaleProps(), D("--tw-scale-" + axis, v), D("scale", axis == "z" ? "var(--tw-scale-x) var(--tw-scale-y) var(--tw-scale-z)" : "var(--tw-scale-x) var(--tw-scale-y)"));

    private List<AstNode> Scale3d() => L(s_scaleProps(), D("scale", "var(--tw-scale-x) var(--tw-scale-y) var(--tw-scale-z)"));

    /// <summary><c>rotate-*</c>: theme <c>--rotate</c>, bare degrees, arbitrary angles or axis vectors.</summary>
    private UtilityCompileFn RotateFn(bool negative) => Build(new FunctionalOptions
    {
        ThemeKeys = K("--rotate"),
        HandleBareValue = BareSuffix("deg"),
        Handle = (v, dataType) => (dataType ?? DataTypes.Infer(v, "angle", "vector")) == "vector"
            ? L(D("rotate", v + " var(--tw-rotate)"))
            : L(D("rotate", v)),
    }, negative);

    /// <summary>
    /// The axis is upper-cased into the function name. Axis "x" with v "45deg" sets --tw-rotate-x:
    /// rotateX(45deg), then transform recomposes from TransformValue.
    /// </summary>
    private List<AstNode> RotateAxis(string axis, string v, string? dataType)
        => L(s_transformProps(), D("--tw-rotate-" + axis, "rotate" + axis.ToUpperInvariant() + "(" + v + ")"), D("transform", TransformValue));

    /// <summary>
    /// Skew sets both axis variables from one value. SkewX and SkewY below each set one of them.
    /// </summary>
    private List<AstNode> Skew(string v, string? dataType)
        => L(s_transformProps(), D("--tw-skew-x", "skewX(" + v + ")"), D("--tw-skew-y", "skewY(" + v + ")"), D("transform", TransformValue));

    private List<AstNode> SkewX(string v, string? dataType) => L(s_transformProps(), D("--tw-skew-x", "skewX(" + v + ")"), D("transform", TransformValue));

    private List<AstNode> SkewY(string v, string? dataType) => L(s_transformProps(), D("--tw-skew-y", "skewY(" + v + ")"), D("transform", TransformValue));

    /// <summary><c>transform</c> composes the rotate/skew variables; <c>transform-[v]</c> sets v.</summary>
    private List<AstNode>? Transform(Candidate c)
    {
        // A modifier is never valid on transform.
        if (c.Modifier is not null)
            return null;
        // A bare `transform` only registers the group and composes the rotate and skew variables.
        if (c.Value is null)
            return L(s_transformProps(), D("transform", TransformValue));
        // An arbitrary value is written verbatim. Named values are rejected.
        return c.Value.IsArbitrary ? L(D("transform", c.Value.Value)) : null;
    }

    // ------------------------------------------------------------ masks
    private const string MaskLayers = "var(--tw-mask-linear), var(--tw-mask-radial), var(--tw-mask-conic)";

    /// <summary>
    /// Every mask builder begins with the three-layer group and the family's own group, then
    /// mask-image over the linear, radial and conic layers intersected. The caller's declarations
    /// follow, so they come after the shared ones.
    /// </summary>
    private static List<AstNode> MaskBase(Func<AstNode> props, params AstNode[] rest)
    {
        var list = L(s_maskProps(), props(), D("mask-image", MaskLayers), D("mask-composite", "intersect"));
        list.AddRange(rest);
        return list;
    }

    /// <summary>
    /// <c>mask-{x,y,t,r,b,l}-{from,to}</c>: a linear gradient per masked edge, composed into
    /// <c>--tw-mask-linear</c>; the four flags choose the edges (top, right, bottom, left).
    /// </summary>
    private void mask(string name, string stop, bool top, bool right, bool bottom, bool left)
    {
        // Sides are always collected in top, right, bottom, left order. Flags for top and bottom
        // give ["top", "bottom"].
        var sides = new List<string>();
        if (top) sides.Add("top");
        if (right) sides.Add("right");
        if (bottom) sides.Add("bottom");
        if (left) sides.Add("left");

        // Builds the declarations for one stop value on every chosen side. kind is "position" or
        // "color".
        List<AstNode> Edge(string kind, string value)
        {
            // --tw-mask-linear combines all four edge layers. An edge that is not chosen keeps its
            // opaque initial value and so masks nothing.
            var list = MaskBase(s_edgeProps, D("--tw-mask-linear", "var(--tw-mask-left), var(--tw-mask-right), var(--tw-mask-bottom), var(--tw-mask-top)"));
            foreach (string side in sides)
                list.Add(D("--tw-mask-" + side, $"linear-gradient(to {side}, var(--tw-mask-{side}-from-color) var(--tw-mask-{side}-from-position), var(--tw-mask-{side}-to-color) var(--tw-mask-{side}-to-position))"));
            // Sets this stop's variable per side. With stop "from", kind "color" and side "top",
            // this is --tw-mask-top-from-color.
            foreach (string side in sides)
                list.Add(D($"--tw-mask-{side}-{stop}-{kind}", value));
            return list;
        }

        // MaskStop takes position first and colour second, so each Edge call must match that
        // order.
        MaskStop(name, v => Edge("position", v), v => Edge("color", v));
    }

    /// <summary>
    /// A gradient stop utility: colours (arbitrary, theme) go to <paramref name="color"/>; lengths,
    /// percentages and bare spacing multiples go to <paramref name="position"/>.
    /// </summary>
    private void MaskStop(string name, Func<string, List<AstNode>> position, Func<string, List<AstNode>> color)
    {
        Fn(name, c =>
        {
            // A bare name with no value is rejected.
            if (c.Value is null)
                return null;
            if (c.Value.IsArbitrary)
            {
                string value = c.Value.Value;
                // An explicit data type wins. Otherwise the value is inferred as a length,
                // percentage or colour.
                switch (c.Value.DataType ?? DataTypes.Infer(value, "length", "percentage", "color"))
                {
                    case "color":
                        // The modifier becomes the alpha. A colour that cannot be produced rejects
                        // the candidate.
                        string? col = Colors.AsColor(value, c.Modifier, _theme);
                        return col is null ? null : color(col);
                    case "percentage":
                        // The text before "%" must pass Js.IsPositiveInteger: "40%" checks "40". A
                        // modifier rejects any position.
                        return c.Modifier is null && Js.IsPositiveInteger(value.Substring(0, value.Length - 1)) ? position(value) : null;
                    default:
                        // Lengths and any other non-colour type are used as positions, but only
                        // without a modifier.
                        return c.Modifier is null ? position(value) : null;
                }
            }

            // For named values, a theme colour under "--background-color" then "--color" is tried
            // first, so a colour name wins over a numeric reading.
            string? themeColor = Colors.ResolveThemeColor(c, _theme, K("--background-color", "--color"));
            if (themeColor is not null)
                return color(themeColor);
            // Once the value is not a colour, a modifier has nothing to apply to and is rejected.
            if (c.Modifier is not null)
                return null;
            switch (DataTypes.Infer(c.Value.Value, "number", "percentage"))
            {
                case "number":
                    string? multiplier = _theme.Resolve(null, s_spacing);
                    // A bare number scales the spacing theme value. With multiplier "0.25rem" and
                    // value "4", the position is calc(0.25rem * 4). Without a spacing value, or
                    // when Js.IsMultipleOfQuarter rejects the number, the candidate fails.
                    return multiplier is not null && Js.IsMultipleOfQuarter(c.Value.Value) ? position($"calc({multiplier} * {c.Value.Value})") : null;
                case "percentage":
                    // Bare percentages follow the same positive-integer check as arbitrary ones,
                    // e.g. "50%" checks "50".
                    return Js.IsPositiveInteger(c.Value.Value.Substring(0, c.Value.Value.Length - 1)) ? position(c.Value.Value) : null;
                default:
                    return null;
            }
        });
    }

    /// <summary>
    /// The linear mask starts at angle 0deg and runs from black at 0% to transparent at 100%. The
    /// radial and conic groups follow the same from/to pattern.
    /// </summary>
    private static readonly Func<AstNode> s_linearProps = Props(P("--tw-mask-linear-position", "0deg"), P("--tw-mask-linear-from-position", "0%"), P("--tw-mask-linear-to-position", "100%"), P("--tw-mask-linear-from-color", "black"), P("--tw-mask-linear-to-color", "transparent"));
    private static readonly Func<AstNode> s_radialProps = Props(P("--tw-mask-radial-from-position", "0%"), P("--tw-mask-radial-to-position", "100%"), P("--tw-mask-radial-from-color", "black"), P("--tw-mask-radial-to-color", "transparent"), P("--tw-mask-radial-shape", "ellipse"), P("--tw-mask-radial-size", "farthest-corner"), P("--tw-mask-radial-position", "center"));
    private static readonly Func<AstNode> s_conicProps = Props(P("--tw-mask-conic-position", "0deg"), P("--tw-mask-conic-from-position", "0%"), P("--tw-mask-conic-to-position", "100%"), P("--tw-mask-conic-from-color", "black"), P("--tw-mask-conic-to-color", "transparent"));

    /// <summary>
    /// --tw-mask-linear reads --tw-mask-linear-stops and falls back to the position alone. Until a
    /// stop utility sets the stops, v, the angle, is the whole gradient argument.
    /// </summary>
    private List<AstNode> MaskLinear(string v, string? dataType) => MaskBase(s_linearProps,
        D("--tw-mask-linear", "linear-gradient(var(--tw-mask-linear-stops, var(--tw-mask-linear-position)))"), D("--tw-mask-linear-position", v));

    /// <summary>
    /// Same pattern, with v setting the radial size as the fallback gradient argument.
    /// </summary>
    private List<AstNode> MaskRadial(string v, string? dataType) => MaskBase(s_radialProps,
        D("--tw-mask-radial", "radial-gradient(var(--tw-mask-radial-stops, var(--tw-mask-radial-size)))"), D("--tw-mask-radial-size", v));

    /// <summary>
    /// Same pattern, with v setting the conic start angle.
    /// </summary>
    private List<AstNode> MaskConic(string v, string? dataType) => MaskBase(s_conicProps,
        D("--tw-mask-conic", "conic-gradient(var(--tw-mask-conic-stops, var(--tw-mask-conic-position)))"), D("--tw-mask-conic-position", v));

    /// <summary>
    /// Sets the kind's stops list, points the kind's gradient at that list, and then sets the one
    /// stop property named by the caller.
    /// </summary>
    private static List<AstNode> MaskGradientStop(Func<AstNode> props, string kind, string stops, string gradient, string property, string value)
        => MaskBase(props, D($"--tw-mask-{kind}-stops", stops), D($"--tw-mask-{kind}", gradient + "(var(--tw-mask-" + kind + "-stops))"), D(property, value));

    /// <summary>
    /// Each stops list reads every from/to colour and position variable, so a single stop utility
    /// changes one variable and keeps the registered initials for the rest.
    /// </summary>
    private const string LinearStops = "var(--tw-mask-linear-position), var(--tw-mask-linear-from-color) var(--tw-mask-linear-from-position), var(--tw-mask-linear-to-color) var(--tw-mask-linear-to-position)";
    private const string RadialStops = "var(--tw-mask-radial-shape) var(--tw-mask-radial-size) at var(--tw-mask-radial-position), var(--tw-mask-radial-from-color) var(--tw-mask-radial-from-position), var(--tw-mask-radial-to-color) var(--tw-mask-radial-to-position)";
    private const string ConicStops = "from var(--tw-mask-conic-position), var(--tw-mask-conic-from-color) var(--tw-mask-conic-from-position), var(--tw-mask-conic-to-color) var(--tw-mask-conic-to-position)";

    /// <summary>
    /// stop is "from" or "to" and is spliced into the property name: "from" gives
    /// --tw-mask-linear-from-position.
    /// </summary>
    private static List<AstNode> LinearStopPosition(string stop, string v) => MaskGradientStop(s_linearProps, "linear", LinearStops, "linear-gradient", $"--tw-mask-linear-{stop}-position", v);
    private static List<AstNode> LinearStopColor(string stop, string v) => MaskGradientStop(s_linearProps, "linear", LinearStops, "linear-gradient", $"--tw-mask-linear-{stop}-color", v);
    private static List<AstNode> RadialStopPosition(string stop, string v) => MaskGradientStop(s_radialProps, "radial", RadialStops, "radial-gradient", $"--tw-mask-radial-{stop}-position", v);
    private static List<AstNode> RadialStopColor(string stop, string v) => MaskGradientStop(s_radialProps, "radial", RadialStops, "radial-gradient", $"--tw-mask-radial-{stop}-color", v);
    private static List<AstNode> ConicStopPosition(string stop, string v) => MaskGradientStop(s_conicProps, "conic", ConicStops, "conic-gradient", $"--tw-mask-conic-{stop}-position", v);
    private static List<AstNode> ConicStopColor(string stop, string v) => MaskGradientStop(s_conicProps, "conic", ConicStops, "conic-gradient", $"--tw-mask-conic-{stop}-color", v);
}
