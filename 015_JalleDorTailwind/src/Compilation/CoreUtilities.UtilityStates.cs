/*
 * Nested state classes hold what the border, divide, background, gradient, filter and transition
 * handlers on CoreUtilities need, and each handler turns a Candidate into a list of AstNodes, or
 * null when the candidate does not match. The Candidate handlers check in a fixed order: whether
 * there is a value, then whether it is arbitrary, then whether it names a theme entry. Arbitrary
 * values are read by an explicit data type or an inferred one, and named values are looked up
 * through owner._theme. Every field is public, starts as null! and is set after construction, so
 * callers must fill them all before registering or calling any handler. Many results begin with a
 * node from a shared Func<AstNode> such as borderProps, gradientProps or filterProps.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

internal sealed partial class CoreUtilities
{
    /// <summary>
    /// Shared by every border side and by the divide utilities. owner gives access to the theme and
    /// to registration, and borderProps, divideX and divideY are factories whose nodes lead the
    /// result lists.
    /// </summary>
    private sealed class BorderState
    {
        public Func<AstNode> borderProps = null!;
        public CoreUtilities owner = null!;
        public Func<AstNode> divideX = null!, divideY = null!;
        public BorderState()
        {
        }

        /// <summary>
        /// Makes a new BorderSideState for each call, so each registered handler keeps its own
        /// three property names while sharing this state's borderProps and theme. The handler is
        /// registered under name through owner.Fn.
        /// </summary>
        internal void RegisterBorderSide(string name, string widthProp, string styleProp, string colorProp)
        {
            BorderSideState side = new BorderSideState();
            side.border = this;
            side.styleProp = styleProp;
            side.widthProp = widthProp;
            side.colorProp = colorProp;
            owner.Fn(name, side.Compile);
        }

        /// <summary>
        /// The width applies only to children other than the last. With --tw-divide-x-reverse at 0
        /// and v = 2px, the start width is calc(2px * 0) and the end width is calc(2px * calc(1 -
        /// 0)), so the line sits on the end side. The modifier is ignored.
        /// </summary>
        internal List<AstNode> DivideXWidth(string v, string modifier)
        {
            return L(divideX(), Rule(":where(& > :not(:last-child))", D("--tw-sort", "divide-x-width"), borderProps(), D("--tw-divide-x-reverse", "0"), D("border-inline-style", "var(--tw-border-style)"), D("border-inline-start-width", "calc(" + (v) + " * var(--tw-divide-x-reverse))"), D("border-inline-end-width", "calc(" + (v) + " * calc(1 - var(--tw-divide-x-reverse)))")));
        }

        /// <summary>
        /// Sets both the top and bottom styles, so whichever side the reverse variable gives the
        /// non-zero width is drawn. With reverse at 0, only the bottom gets v.
        /// </summary>
        internal List<AstNode> DivideYWidth(string v, string modifier)
        {
            return L(divideY(), Rule(":where(& > :not(:last-child))", D("--tw-sort", "divide-y-width"), borderProps(), D("--tw-divide-y-reverse", "0"), D("border-bottom-style", "var(--tw-border-style)"), D("border-top-style", "var(--tw-border-style)"), D("border-top-width", "calc(" + (v) + " * var(--tw-divide-y-reverse))"), D("border-bottom-width", "calc(" + (v) + " * calc(1 - var(--tw-divide-y-reverse)))")));
        }

        /// <summary>
        /// Only sets the reverse variable to 1 on the same selector. This flips the calc widths
        /// that DivideXWidth wrote, so on its own it changes nothing visible.
        /// </summary>
        internal List<AstNode> DivideXReverse()
        {
            return L(divideX(), Rule(":where(& > :not(:last-child))", D("--tw-divide-x-reverse", "1")));
        }

        /// <summary>
        /// Vertical counterpart of DivideXReverse. At 1 the top width becomes calc(v * 1) and the
        /// bottom width becomes zero.
        /// </summary>
        internal List<AstNode> DivideYReverse()
        {
            return L(divideY(), Rule(":where(& > :not(:last-child))", D("--tw-divide-y-reverse", "1")));
        }
    }

    /// <summary>
    /// Writes one value to every property name in props, in array order. An empty props array gives
    /// an empty list.
    /// </summary>
    private sealed class PropertyListState
    {
        public string[] props = null!;
        public PropertyListState()
        {
        }

        internal List<AstNode> Apply(string v)
        {
            List<AstNode> r = new List<AstNode>(props.Length);
            foreach (string p in props) r.Add(D(p, v));
            return r;
        }

        /// <summary>
        /// Has a value-and-modifier shape but throws the modifier away and defers to Apply.
        /// </summary>
        internal List<AstNode> ApplyFunctional(string v, string modifier)
        {
            return Apply(v);
        }
    }

    /// <summary>
    /// Holds the three property names of one border side. border links back to the shared props
    /// factory and to the theme through border.owner.
    /// </summary>
    private sealed class BorderSideState
    {
        public string styleProp = null!, widthProp = null!, colorProp = null!;
        public BorderState border = null!;
        public BorderSideState()
        {
        }

        /// <summary>
        /// Sets the side's style to var(--tw-border-style) next to the width, so a width alone
        /// still yields a styled border.
        /// </summary>
        internal List<AstNode> WidthDeclarations(string v)
        {
            return L(border.borderProps(), D(styleProp, "var(--tw-border-style)"), D(widthProp, v));
        }

        /// <summary>
        /// Color results skip borderProps and set only the side's color property.
        /// </summary>
        internal List<AstNode> ColorDeclarations(string v)
        {
            return L(D(colorProp, v));
        }

        /// <summary>
        /// Resolution order: no value gives the default width. An arbitrary value becomes a width
        /// if it is line-width or length, and a color otherwise. A named value is tried as a theme
        /// color first, then as a --border-width key, then as a bare integer in px. Null means the
        /// candidate is rejected.
        /// </summary>
        internal List<AstNode>? Compile(Candidate c)
        {
            if (c.Value is null)
            {
                if (c.Modifier is not null)
                {
                    return null;
                }
                // Falls back to 1px when the theme has no --default-border-width entry. A modifier
                // on a bare candidate was already rejected above.
                string width = border.owner._theme.Get("--default-border-width") ?? "1px";
                return WidthDeclarations(width);
            }
            if (c.Value.IsArbitrary)
            {
                string raw = c.Value.Value;
                // An explicit data type on the value wins. Otherwise inference picks among color,
                // line-width and length.
                string? dataType = c.Value.DataType ?? DataTypes.Infer(raw, "color", "line-width", "length");
                if (dataType == "line-width" || dataType == "length")
                {
                    // Modifiers only make sense for colors, so width forms that carry one are
                    // rejected.
                    if (c.Modifier is not null)
                    {
                        return null;
                    }
                    return WidthDeclarations(raw);
                }
                // Anything not width-like is tried as a color, with the modifier passed to color
                // parsing. A null parse rejects the candidate.
                string? color = Colors.AsColor(raw, c.Modifier, border.owner._theme);
                return color is null ? null : ColorDeclarations(color);
            }
            // The color lookup runs before the width lookup, so a name present under both
            // --border-color/--color and --border-width resolves as a color.
            string? resolved = Colors.ResolveThemeColor(c, border.owner._theme, K(["--border-color", "--color"]));
            if (resolved is not null)
            {
                return ColorDeclarations(resolved);
            }
            if (c.Modifier is not null)
            {
                return null;
            }
            string? width2 = border.owner._theme.Resolve(c.Value.Value, K(["--border-width"]), ThemeOptions.None);
            if (width2 is not null)
            {
                return WidthDeclarations(width2);
            }
            // A bare positive integer becomes pixels: a value of "3" yields a width of 3px.
            if (Js.IsPositiveInteger(c.Value.Value))
            {
                return WidthDeclarations(c.Value.Value + "px");
            }
            return null;
        }
    }

    /// <summary>
    /// directions maps named linear-gradient keys to CSS directions. gradientProps leads every
    /// color-stop and position result, and owner gives theme access.
    /// </summary>
    private sealed class GradientState
    {
        public Dictionary<string, string> directions = null!;
        public CoreUtilities owner = null!;
        public Func<AstNode> gradientProps = null!;
        public GradientState()
        {
        }

        /// <summary>
        /// Returns a closure that captures negative, so the same logic can serve both the plain and
        /// the negated gradient utilities.
        /// </summary>
        internal UtilityCompileFn LinearGradient(bool negative)
        {
            return (Candidate c) =>
            {
                if (c.Value is null)
                {
                    return null;
                }
                if (c.Value.IsArbitrary)
                {
                    if (c.Modifier is not null)
                    {
                        return null;
                    }
                    string raw = c.Value.Value;

                    string? dataType = c.Value.DataType ?? DataTypes.Infer(raw, "angle");
                    if (dataType == "angle")
                    {
                        // Only angles can be negated: with negative set, 45deg becomes calc(45deg
                        // * -1).
                        raw = negative ? "calc(" + (raw) + " * -1)" : raw;
                        // Arbitrary forms place raw as the fallback inside
                        // var(--tw-gradient-stops, raw), unlike the named path, which uses no
                        // fallback.
                        return L(D("--tw-gradient-position", raw), D("background-image", "linear-gradient(var(--tw-gradient-stops," + (raw) + "))"));
                    }
                    // A non-angle arbitrary value, such as a direction keyword, cannot be negated
                    // and is rejected.
                    if (negative)
                    {
                        return null;
                    }
                    return L(D("--tw-gradient-position", raw), D("background-image", "linear-gradient(var(--tw-gradient-stops," + (raw) + "))"));
                }
                string key = c.Value.Value;
                // Named directions are used only when not negative. A negated key falls through to
                // the integer check and fails unless it is numeric.
                if (!negative && directions.TryGetValue(key, out string? mapped))
                {
                    key = mapped;
                }
                else if (Js.IsPositiveInteger(key))
                {
                    // A bare integer is read as degrees: "45" becomes 45deg, or calc(45deg * -1)
                    // when negative.
                    key = negative ? "calc(" + (key) + "deg * -1)" : key + "deg";
                }
                else
                {
                    return null;
                }
                string interp = GradientInterpolation(c.Modifier);
                // Sets the position twice: once plain, and again inside an @supports block that
                // tests "in lab" interpolation, with the interpolation from GradientInterpolation
                // appended. Browsers that pass the test use the interpolated form, and others keep
                // the plain one.
                return L(D("--tw-gradient-position", key), AstNode.RuleOrAtRule("@supports (background-image: linear-gradient(in lab, red, red))", L(D("--tw-gradient-position", key + " " + (interp)))), D("background-image", "linear-gradient(var(--tw-gradient-stops))"));
            };
        }

        /// <summary>
        /// Dispatches arbitrary values by data type to position, size, image or color. Only the
        /// color form accepts a modifier. Named values try a theme color first, then
        /// --background-image.
        /// </summary>
        internal List<AstNode>? Background(Candidate c)
        {
            if (c.Value is null)
            {
                return null;
            }
            if (c.Value.IsArbitrary)
            {
                string raw = c.Value.Value;
                string? dataType = c.Value.DataType ?? DataTypes.Infer(raw, "image", "color", "percentage", "position", "bg-size", "length", "url");
                switch (dataType)
                {
                    case "percentage":
                    case "position":
                        return c.Modifier is null ? L(D("background-position", raw)) : null;

                    case "bg-size":
                    case "length":
                    // "size" is not in the inference list, so this case is reached only through an
                    // explicit data type.
                    case "size":
                        return c.Modifier is null ? L(D("background-size", raw)) : null;

                    case "image":
                    case "url":
                        return c.Modifier is null ? L(D("background-image", raw)) : null;

                    // Covers "color" as well as any type that inference left unmatched. These
                    // values are handed to color parsing, which may reject them.
                    default:
                        {
                            string? color = Colors.AsColor(raw, c.Modifier, owner._theme);
                            return color is null ? null : L(D("background-color", color));
                        }
                }
            }
            string? resolved = Colors.ResolveThemeColor(c, owner._theme, K(["--background-color", "--color"]));
            if (resolved is not null)
            {
                return L(D("background-color", resolved));
            }
            // Past the color lookup, any modifier rejects the candidate, since image values take
            // none.
            if (c.Modifier is not null)
            {
                return null;
            }
            string? image = owner._theme.Resolve(c.Value.Value, K(["--background-image"]), ThemeOptions.None);
            if (image is null)
            {
                return null;
            }
            return L(D("background-image", image));
        }

        /// <summary>
        /// Registers a closure that follows the same order as GradientStopState.Compile: arbitrary
        /// length or percentage as a position, otherwise a color, then a theme color, a
        /// --gradient-color-stop-positions key, and finally a bare percentage. The caller chooses
        /// which color and position callbacks receive the value.
        /// </summary>
        internal void RegisterGradientStop(string name, Func<string, List<AstNode>> color, Func<string, List<AstNode>> position)
        {
            owner.Fn(name, (Candidate c) =>
            {
                if (c.Value is null)
                {
                    return null;
                }
                if (c.Value.IsArbitrary)
                {
                    string raw = c.Value.Value;
                    string? dataType = c.Value.DataType ?? DataTypes.Infer(raw, "color", "length", "percentage");
                    if (dataType == "length" || dataType == "percentage")
                    {
                        return c.Modifier is null ? position(raw) : null;
                    }
                    string? parsed = Colors.AsColor(raw, c.Modifier, owner._theme);
                    return parsed is null ? null : color(parsed);
                }
                string? resolved = Colors.ResolveThemeColor(c, owner._theme, K(["--background-color", "--color"]));
                if (resolved is not null)
                {
                    return color(resolved);
                }
                if (c.Modifier is not null)
                {
                    return null;
                }
                string? stop = owner._theme.Resolve(c.Value.Value, K(["--gradient-color-stop-positions"]), ThemeOptions.None);
                if (stop is not null)
                {
                    return position(stop);
                }
                string value = c.Value.Value;
                // Accepts only an integer followed by %: "50%" passes on as a position, while "50"
                // is rejected.
                if (value.Length > 0 && value[value.Length - 1] == '%' && Js.IsPositiveInteger(value.Substring(0, value.Length - 1)))
                {
                    return position(value);
                }
                return null;
            });
        }

        /// <summary>
        /// Points --tw-gradient-stops at the via-stops list when a via color has set it. Otherwise
        /// it builds position, from and to with their position variables.
        /// </summary>
        internal List<AstNode> FromColor(string v)
        {
            return L(gradientProps(), D("--tw-sort", "--tw-gradient-from"), D("--tw-gradient-from", v), D("--tw-gradient-stops", "var(--tw-gradient-via-stops, var(--tw-gradient-position), var(--tw-gradient-from) var(--tw-gradient-from-position), var(--tw-gradient-to) var(--tw-gradient-to-position))"));
        }

        /// <summary>
        /// Position setters change only their position variable, which the stops chains written by
        /// the color setters read.
        /// </summary>
        internal List<AstNode> FromPosition(string v)
        {
            return L(gradientProps(), D("--tw-gradient-from-position", v));
        }

        /// <summary>
        /// Builds a full three-stop --tw-gradient-via-stops and points --tw-gradient-stops at it.
        /// From and to results pick up the same list through their var(--tw-gradient-via-stops,
        /// ...) fallback chain.
        /// </summary>
        internal List<AstNode> ViaColor(string v)
        {
            return L(gradientProps(), D("--tw-sort", "--tw-gradient-via"), D("--tw-gradient-via", v), D("--tw-gradient-via-stops", "var(--tw-gradient-position), var(--tw-gradient-from) var(--tw-gradient-from-position), var(--tw-gradient-via) var(--tw-gradient-via-position), var(--tw-gradient-to) var(--tw-gradient-to-position)"), D("--tw-gradient-stops", "var(--tw-gradient-via-stops)"));
        }

        internal List<AstNode> ViaPosition(string v)
        {
            return L(gradientProps(), D("--tw-gradient-via-position", v));
        }

        internal List<AstNode> ToColor(string v)
        {
            return L(gradientProps(), D("--tw-sort", "--tw-gradient-to"), D("--tw-gradient-to", v), D("--tw-gradient-stops", "var(--tw-gradient-via-stops, var(--tw-gradient-position), var(--tw-gradient-from) var(--tw-gradient-from-position), var(--tw-gradient-to) var(--tw-gradient-to-position))"));
        }

        internal List<AstNode> ToPosition(string v)
        {
            return L(gradientProps(), D("--tw-gradient-to-position", v));
        }
    }

    /// <summary>
    /// Object form of the closure in RegisterGradientStop, with the same lookup order. position,
    /// color and gradient must be set before Compile runs.
    /// </summary>
    private sealed class GradientStopState
    {
        public Func<string, List<AstNode>> position = null!;
        public Func<string, List<AstNode>> color = null!;
        public GradientState gradient = null!;
        public GradientStopState()
        {
        }

        internal List<AstNode>? Compile(Candidate c)
        {
            if (c.Value is null)
            {
                return null;
            }
            if (c.Value.IsArbitrary)
            {
                string raw = c.Value.Value;
                string? dataType = c.Value.DataType ?? DataTypes.Infer(raw, "color", "length", "percentage");
                if (dataType == "length" || dataType == "percentage")
                {
                    return c.Modifier is null ? position(raw) : null;
                }
                string? parsed = Colors.AsColor(raw, c.Modifier, gradient.owner._theme);
                return parsed is null ? null : color(parsed);
            }
            string? resolved = Colors.ResolveThemeColor(c, gradient.owner._theme, K(["--background-color", "--color"]));
            if (resolved is not null)
            {
                return color(resolved);
            }
            if (c.Modifier is not null)
            {
                return null;
            }
            string? stop = gradient.owner._theme.Resolve(c.Value.Value, K(["--gradient-color-stop-positions"]), ThemeOptions.None);
            if (stop is not null)
            {
                return position(stop);
            }
            string value = c.Value.Value;
            if (value.Length > 0 && value[value.Length - 1] == '%' && Js.IsPositiveInteger(value.Substring(0, value.Length - 1)))
            {
                return position(value);
            }
            return null;
        }
    }

    /// <summary>
    /// filterProps and backdropProps lead the composite filter results. owner supplies the theme
    /// and functional registration.
    /// </summary>
    private sealed class FilterState
    {
        public Func<AstNode> filterProps = null!, backdropProps = null!;
        public CoreUtilities owner = null!;
        public FilterState()
        {
        }

        /// <summary>
        /// Any modifier rejects the candidate. A bare candidate reapplies the composite
        /// FilterValue. An arbitrary value replaces the whole filter without filterProps, and the
        /// literal "none" clears it.
        /// </summary>
        internal List<AstNode>? Filter(Candidate c)
        {
            if (c.Modifier is not null)
            {
                return null;
            }
            if (c.Value is null)
            {
                return L(filterProps(), D("filter", FilterValue));
            }
            if (c.Value.IsArbitrary)
            {
                return L(D("filter", c.Value.Value));
            }
            if (c.Value.Value == "none")
            {
                return L(D("filter", "none"));
            }
            return null;
        }

        /// <summary>
        /// Same cases as Filter. The -webkit- prefixed property is written before the standard one
        /// with the same value.
        /// </summary>
        internal List<AstNode>? BackdropFilter(Candidate c)
        {
            if (c.Modifier is not null)
            {
                return null;
            }
            if (c.Value is null)
            {
                return L(backdropProps(), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue));
            }
            if (c.Value.IsArbitrary)
            {
                return L(D("-webkit-backdrop-filter", c.Value.Value), D("backdrop-filter", c.Value.Value));
            }
            if (c.Value.Value == "none")
            {
                return L(D("-webkit-backdrop-filter", "none"), D("backdrop-filter", "none"));
            }
            return null;
        }

        /// <summary>
        /// Sets only the blur variable, then reasserts the composite filter so that it reads the
        /// new value.
        /// </summary>
        internal List<AstNode> Blur(string v, string modifier)
        {
            return L(filterProps(), D("--tw-blur", "blur(" + v + ")"), D("filter", FilterValue));
        }

        internal List<AstNode> BackdropBlur(string v, string modifier)
        {
            return L(backdropProps(), D("--tw-backdrop-blur", "blur(" + v + ")"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue));
        }

        /// <summary>
        /// Registers a pair of functional utilities, name and backdrop-name. The backdrop one
        /// checks --backdrop-name before --name in the theme. HasDefaultValue is true exactly when
        /// defaultValue is non-null. For name x and fn f, the variable --tw-x receives f(v).
        /// </summary>
        internal void RegisterFilterFunction(string name, string fn, string bareSuffix, bool supportsNegative, string? defaultValue)
        {
            owner.Functional(name, new FunctionalOptions
            {
                SupportsNegative = supportsNegative,
                ThemeKeys = ["--" + name],
                HandleBareValue = BareSuffix(bareSuffix),
                HasDefaultValue = defaultValue is not null,
                DefaultValue = defaultValue,
                Handle = (v, _) => L(filterProps(), D("--tw-" + name, fn + "(" + v + ")"), D("filter", FilterValue))
            });
            owner.Functional("backdrop-" + name, new FunctionalOptions
            {
                SupportsNegative = supportsNegative,
                ThemeKeys = ["--backdrop-" + name, "--" + name],
                HandleBareValue = BareSuffix(bareSuffix),
                HasDefaultValue = defaultValue is not null,
                DefaultValue = defaultValue,
                Handle = (v, _) => L(backdropProps(), D("--tw-backdrop-" + name, fn + "(" + v + ")"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue))
            });
        }

        /// <summary>
        /// Sets the drop-shadow variable to a single space and reapplies the composite filter.
        /// </summary>
        internal List<AstNode> DropShadowNone()
        {
            return L(filterProps(), D("--tw-drop-shadow", " "), D("filter", FilterValue));
        }

        /// <summary>
        /// Paths in order: a bare candidate uses the default --drop-shadow theme entry, an
        /// arbitrary value is a color or a shadow, a named value is a --drop-shadow-&lt;value&gt;
        /// size, and otherwise a theme color.
        /// </summary>
        internal List<AstNode>? DropShadow(Candidate c)
        {
            // Alpha is computed once from the modifier. In the shadow paths, a modifier that
            // yields no alpha rejects the candidate.
            string? alpha = ShadowAlpha(c.Modifier);
            if (c.Value is null)
            {
                string? value = owner._theme.Get((IEnumerable<string>)K(["--drop-shadow"]));
                // Both the raw theme value and the resolved one are needed. The raw value is
                // alpha-rewritten into --tw-drop-shadow-size, and the resolved one passes through
                // DropShadows into --tw-drop-shadow.
                string? shadow = owner._theme.Resolve(null, K(["--drop-shadow"]), ThemeOptions.None);
                if (value is null || shadow is null || (c.Modifier is not null && alpha is null))
                {
                    return null;
                }
                List<AstNode> replaced = L(filterProps(), D("--tw-drop-shadow-alpha", alpha));
                replaced.AddRange(ShadowColors.AlphaReplacedDropShadow("--tw-drop-shadow-size", value, alpha, x => "var(--tw-drop-shadow-color, " + x + ")", ""));
                replaced.Add(D("--tw-drop-shadow", DropShadows(shadow)));
                replaced.Add(D("filter", FilterValue));
                return replaced;
            }
            if (c.Value.IsArbitrary)
            {
                string raw = c.Value.Value;
                string? dataType = c.Value.DataType ?? DataTypes.Infer(raw, "color");
                if (dataType == "color")
                {
                    string? color = Colors.AsColor(raw, c.Modifier, owner._theme);
                    if (color is null)
                    {
                        return null;
                    }
                    // Sets only the shadow color, mixed with var(--tw-drop-shadow-alpha), and
                    // points --tw-drop-shadow at the size variable set by another shadow
                    // candidate.
                    return L(filterProps(), D("--tw-drop-shadow-color", Colors.WithAlpha(color, "var(--tw-drop-shadow-alpha)")), D("--tw-drop-shadow", "var(--tw-drop-shadow-size)"));
                }
                if (c.Modifier is not null && alpha is null)
                {
                    return null;
                }
                List<AstNode> replaced = L(filterProps(), D("--tw-drop-shadow-alpha", alpha));
                replaced.AddRange(ShadowColors.AlphaReplacedDropShadow("--tw-drop-shadow-size", raw, alpha, x => "var(--tw-drop-shadow-color, " + x + ")", ""));
                replaced.Add(D("--tw-drop-shadow", "var(--tw-drop-shadow-size)"));
                replaced.Add(D("filter", FilterValue));
                return replaced;
            }
            // The size comes from the direct key --drop-shadow-<value>, and both it and the
            // resolved value must exist for this path.
            string? size = owner._theme.Get("--drop-shadow-" + c.Value.Value);
            string? shadowValue = owner._theme.Resolve(c.Value.Value, K(["--drop-shadow"]), ThemeOptions.None);
            if (size is not null && shadowValue is not null)
            {
                if (c.Modifier is not null && alpha is null)
                {
                    return null;
                }
                List<AstNode> replaced = L(filterProps(), D("--tw-drop-shadow-alpha", alpha));

                replaced.AddRange(ShadowColors.AlphaReplacedDropShadow("--tw-drop-shadow-size", size, alpha, x => "var(--tw-drop-shadow-color, " + x + ")", ""));
                // Without alpha, the resolved shadows are used directly. With alpha, the result
                // points at the size variable, whose colors were rewritten with that alpha.
                replaced.Add(D("--tw-drop-shadow", alpha is null ? DropShadows(shadowValue) : "var(--tw-drop-shadow-size)"));
                replaced.Add(D("filter", FilterValue));
                return replaced;
            }
            string? themeColor = Colors.ResolveThemeColor(c, owner._theme, K(["--drop-shadow-color", "--color"]));
            if (themeColor is not null)
            {
                // "inherit" is passed through unmixed, and the other colors are combined with
                // var(--tw-drop-shadow-alpha).
                if (themeColor == "inherit")
                {
                    return L(filterProps(), D("--tw-drop-shadow-color", "inherit"), D("--tw-drop-shadow", "var(--tw-drop-shadow-size)"));
                }
                return L(filterProps(), D("--tw-drop-shadow-color", Colors.WithAlpha(themeColor, "var(--tw-drop-shadow-alpha)")), D("--tw-drop-shadow", "var(--tw-drop-shadow-size)"));
            }
            return null;
        }

        /// <summary>
        /// Wraps the value in opacity() in its own variable, then reasserts both backdrop-filter
        /// properties.
        /// </summary>
        internal List<AstNode> BackdropOpacity(string v, string modifier)
        {
            return L(backdropProps(), D("--tw-backdrop-opacity", "opacity(" + v + ")"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue));
        }
    }

    /// <summary>
    /// Method-group form of the two handlers that RegisterFilterFunction builds inline. name, fn
    /// and filters must be set before use.
    /// </summary>
    private sealed class FilterFunctionState
    {
        public string name = null!;
        public string fn = null!;
        public FilterState filters = null!;
        public FilterFunctionState()
        {
        }

        internal List<AstNode> Filter(string v, string modifier)
        {
            return L(filters.filterProps(), D("--tw-" + name, fn + "(" + v + ")"), D("filter", FilterValue));
        }

        internal List<AstNode> BackdropFilter(string v, string modifier)
        {
            return L(filters.backdropProps(), D("--tw-backdrop-" + name, fn + "(" + v + ")"), D("-webkit-backdrop-filter", BackdropValue), D("backdrop-filter", BackdropValue));
        }
    }

    private sealed partial class TransitionState
    {
        /// <summary>
        /// The easing and duration strings that Transition writes next to every transition
        /// property.
        /// </summary>
        public string ease = null!, duration = null!;
        public Func<AstNode> durationProps = null!;
        public CoreUtilities owner = null!;
        public Func<AstNode> easeProps = null!, contentProps = null!, containProps = null!, leadingProps = null!, trackingProps = null!, numericProps = null!, outlineProps = null!, textShadowProps = null!;
        public TransitionState()
        {
        }

        /// <summary>
        /// Emits the given property together with the stored default easing and duration.
        /// </summary>
        internal List<AstNode> Transition(string property)
        {
            return L(D("transition-property", property), D("transition-timing-function", ease), D("transition-duration", duration));
        }

        internal List<AstNode> TransitionProperty(string v, string modifier)
        {
            return Transition(v);
        }

        /// <summary>
        /// Resets the duration variable to initial, after the node from durationProps.
        /// </summary>
        internal List<AstNode> DurationInitial()
        {
            return L(durationProps(), D("--tw-duration", "initial"));
        }
    }
}
