using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

// Turns specified values into computed values, one element at a
// time. Handlers read the current element's values from
// `FontSize`/`RootFontSize` and the parent's computed values from
// the `Parent` snapshot. Every handler whose result depends on the
// viewport, the environment or font metrics records that in
// `Flags`, so the computed style is not shared across such a
// change.
internal sealed class StyleComputer
{
    private double _rootFontSizeForFontSize;
    private readonly MetricsSource _metrics;
    private FontFamilyList? _family;
    private FontFamilyList? _rootFamily;
    private float _weight;
    private float _rootWeight;
    private CssFontStyle _style;
    private CssFontStyle _rootStyle;

    // One font-metrics cache shared by every element computed by
    // this instance.
    public FontMetricsCache MetricsCache { get; } = new();

    // This element's and the root's resolved line heights in px
    // (NaN when unknown), fed to the length context.
    public double LineHeight { get; set; } = double.NaN;
    public double RootLineHeight { get; set; } = double.NaN;

    public StyleComputer(CssEnvironment environment)
    {
        Environment = environment;
        _scheme = new SchemeSource(this);
        _metrics = new MetricsSource(this);
    }

    public CssEnvironment Environment { get; }

    // The enclosing element's computed style (null on the
    // root element).
    public ComputedStyle? Parent { get; private set; }

    // This element's font-size and the document root's
    // font-size, seeded from the parent by Begin.
    public double FontSize { get; set; }
    public double RootFontSize { get; set; }

    // Per-element dependency flags.
    public ComputedStyleFlags Flags { get; set; }

    // The element whose content values are computed;
    // UsedElement records that computing content read it.
    public StyleElement? Element { get; set; }
    public bool UsedElement { get; set; }

    // Container-relative lengths resolve against these
    // containers.
    public ContainerLengthSource? Containers { get; set; }

    // Seeds the per-element state from the parent's computed
    // style.
    public void Begin(ComputedStyle? parent, bool isRoot)
    {
        Parent = parent;
        UsedElement = false;
        UsedRootFontMetrics = false;
        double parentFontSize = parent?.FontSize ?? Environment.DefaultFontSize;
        FontSize = parentFontSize;
        // On the root, or with no parent, root-relative units inside font-size resolve against the
        // environment's default font size, because the root's own font-size is not yet known.
        // Elsewhere they use the parent's root font size.
        _rootFontSizeForFontSize = isRoot || parent is null
            ? Environment.DefaultFontSize
            : parent.RootFontSize;
        RootFontSize = _rootFontSizeForFontSize;
        LineHeight = parent is null
            ? double.NaN
            : parent.LineHeight.Resolve(parent.FontSize, 1.2f);
        // The root and a parentless element start with no root line height (NaN).
        RootLineHeight = parent is null || isRoot
            ? double.NaN
            : parent.RootLineHeight;
        Flags = ComputedStyleFlags.None;

        // color-scheme is an inherited property (root: normal).
        ColorScheme = parent?.ColorScheme ?? CssColorScheme.Normal;

        if (parent is null)
        {
            _family = null;
            // With no parent, the weight starts at 400 with a normal style and no family.
            _weight = 400f;
            _style = CssFontStyle.Normal;
        }
        else
        {
            _family = parent.FontFamily;
            _weight = parent.FontWeight;
            _style = parent.FontStyle;
        }

        // The root font tuple is reset for every element. SetRootFont must be called after Begin,
        // or root-relative font units measure with the initial family at weight 400 and normal
        // style.
        _rootFamily = null;
        _rootWeight = 400f;
        _rootStyle = CssFontStyle.Normal;
    }

    /// <summary>
    /// A new context is built on every access and captures FontSize and the line heights at that
    /// moment. Handlers that store `Context` in a local do not see later changes.
    /// </summary>
    private LengthContext Context => new(
        FontSize,
        RootFontSize,
        Environment,
        Containers,
        LineHeight,
        RootLineHeight,
        _scheme,
        _metrics);

    // Set by the font-metrics source when a root-relative font
    // unit is measured.
    public bool UsedRootFontMetrics { get; set; }

    // The current element's own font family/weight/style, used
    // by the font-metrics source for font-relative units.
    public void SetFont(FontFamilyList family, float weight, CssFontStyle style)
    {
        _family = family;
        _weight = weight;
        _style = style;
    }

    // The document root element's font tuple, used for
    // root-relative font units.
    public void SetRootFont(FontFamilyList family, float weight, CssFontStyle style)
    {
        _rootFamily = family;
        _rootWeight = weight;
        _rootStyle = style;
    }

    public bool UsedSystemColors { get; private set; }

    // The element's color-scheme; changing it drops the cached
    // dark decision.
    public CssColorScheme ColorScheme
    {
        get => _colorScheme;
        set
        {
            _colorScheme = value;
            _dark = -1;
        }
    }

    private CssColorScheme _colorScheme;

    // Cached dark decision (-1: not yet decided); only when both
    // or neither scheme is allowed does it consult the
    // environment.
    private int _dark = -1;
    private readonly SchemeSource _scheme;
    public bool UsesDarkColorScheme
    {
        get
        {
            // Only one of light or dark allowed decides directly, with no environment dependence.
            // With both allowed, or neither (as with normal), the environment's media color scheme
            // decides and the style is flagged as depending on the environment.
            if (_dark < 0)
            {
                bool allowsLight = (_colorScheme & CssColorScheme.Light) != 0;
                bool allowsDark = (_colorScheme & CssColorScheme.Dark) != 0;
                bool dark;
                if (allowsLight != allowsDark)
                    dark = allowsDark;
                else
                {
                    Flags |= ComputedStyleFlags.DependsOnEnvironment;
                    dark = Environment.Media.ColorScheme == MediaColorScheme.Dark;
                }
                _dark = dark ? 1 : 0;
            }
            return _dark == 1;
        }
    }

    // Resolves a color against the element's color scheme;
    // scheme-independent colors are returned as is.
    public CssColor ResolveColorScheme(CssColor color)
    {
        if (!color.DependsOnColorScheme)
            return color;
        // System colors depend on the environment even when the scheme is fixed.
        if (color.UsesSystemColor)
        {
            Flags |= ComputedStyleFlags.DependsOnEnvironment;
            UsedSystemColors = true;
        }
        // Reading UsesDarkColorScheme may itself add DependsOnEnvironment.
        var context = new ColorSchemeContext(UsesDarkColorScheme, Environment);
        return color.ResolveColorScheme(context);
    }

    internal LengthContext CurrentContext => Context;

    // Evaluates a parsed math node with the current context,
    // tracking viewport dependence.
    private CalcResult Eval(CalcNode node, in LengthContext context)
    {
        if (node.UsesViewport)
            Flags |= ComputedStyleFlags.DependsOnViewport;
        return node.Compute(in context);
    }

    private LengthPercentage LengthPercentage(CalcNode node, bool nonNegative)
    {
        var result = Eval(node, Context);
        var value = result.ToLengthPercentage();
        // Negative fixed lengths clamp to zero for non-negative
        // properties.
        if (nonNegative && value.IsFixed && value.Length < 0)
            return Values.LengthPercentage.Zero;
        return value;
    }

    // --- computers (a mixture of non-negative and signed) ----

    public int Keyword(CssValue v) => ((KeywordValue)v).Value;

    public SizeValue ComputeSize(CssValue v)
    {
        var size = (SizeSpecifiedValue)v;
        if (size.Kind == SizeKind.CalcSize)
        {
            var calcSize = size.CalcSize;
            if (calcSize.UsesViewport)
                Flags |= ComputedStyleFlags.DependsOnViewport;
            return SizeValue.FromCalcSize(calcSize.Compute(Context));
        }
        if (size.Kind is not SizeKind.LengthPercentage)
            return new SizeValue(size.Kind, default);
        return SizeValue.From(LengthPercentage(size.Node, size.NonNegative));
    }

    public LengthPercentage ComputeLengthPercentage(CssValue v, bool nonNegative)
        => LengthPercentage(((NumericValue)v).Node, nonNegative);

    // Non-negative length in px.
    public float ComputeLength(CssValue v)
    {
        var result = Eval(((NumericValue)v).Node, Context);
        return Math.Max(0f, CalcMath.Finite(result.Px));
    }

    public CssColor ComputeColor(CssValue v) => ResolveColorScheme(((ColorValue)v).Color);

    public float ComputeNumber(CssValue v, bool nonNegative)
    {
        float value = CalcMath.Finite(Eval(((NumericValue)v).Node, Context).Number);
        return nonNegative && value < 0 ? 0 : value;
    }

    /// <summary>
    /// The result is clamped to [0, 1]: 1.5 gives 1 and -0.2 gives 0.
    /// </summary>
    public float ComputeAlpha(CssValue v) => (float)CalcMath.Clamp(ComputeNumber(v, false), 0, 1);

    // Integers round to nearest, half away from zero.
    public IntegerOrAuto ComputeIntegerOrAuto(CssValue v)
    {
        var value = (IntegerOrAutoValue)v;
        if (value.Node is null)
            return IntegerOrAuto.Auto;
        double number = Eval(value.Node, Context).Number;
        // Midpoints round away from zero: 2.5 gives 3 and -2.5 gives -3. The value is clamped to
        // the int range before the cast, because casting an out-of-range double to int gives an
        // unspecified result.
        return new IntegerOrAuto((int)CalcMath.Clamp(
            Math.Round(CalcMath.FiniteDouble(number), MidpointRounding.AwayFromZero),
            int.MinValue, int.MaxValue));
    }

    public CornerRadius ComputeRadius(CssValue v)
    {
        var radius = (RadiusValue)v;
        var horizontal = LengthPercentage(radius.Horizontal, nonNegative: true);
        // When both axes are the same node, it is evaluated once.
        var vertical = ReferenceEquals(radius.Horizontal, radius.Vertical)
            ? horizontal
            : LengthPercentage(radius.Vertical, nonNegative: true);
        return new CornerRadius(horizontal, vertical);
    }

    public ImageList ComputeImageList(CssValue v)
    {
        var value = (ImageListValue)v;
        // A precomputed list is returned without recording any dependency flags.
        if (value.Computed is { } cached)
            return cached;
        var context = Context;
        var holder = new CssImage[value.Layers.Count];
        for (int i = 0; i < holder.Length; i++)
        {
            var image = value.Layers[i];
            // A null layer leaves its slot null.
            if (image is not null)
            {
                if (image.IsContextDependent)
                    Flags |= ComputedStyleFlags.DependsOnViewport;
                holder[i] = image.Compute(context);
            }
        }
        return new ImageList(holder);
    }

    public ShadowList ComputeShadowList(CssValue v)
    {
        var value = (ShadowListValue)v;
        if (value.Computed is { } shadows)
            return shadows;
        var context = Context;
        var computed = new Shadow[value.Shadows.Length];
        for (int i = 0; i < computed.Length; i++)
        {
            // The shadow is read by reference, without copying the array element.
            ref var shadow = ref value.Shadows[i];
            float x = CalcMath.Finite(Eval(shadow.X, context).Px);
            float y = CalcMath.Finite(Eval(shadow.Y, context).Px);
            // A missing blur or spread is 0. Blur is clamped to be non-negative; spread stays
            // signed.
            float blur = shadow.Blur is null
                ? 0f
                : Math.Max(0f, CalcMath.Finite(Eval(shadow.Blur, context).Px));
            float spread = shadow.Spread is null
                ? 0f
                : CalcMath.Finite(Eval(shadow.Spread, context).Px);
            computed[i] = new Shadow(x, y, blur, spread, ResolveColorScheme(shadow.Color), shadow.Inset);
        }
        return new ShadowList(computed);
    }

    public FontFamilyList ComputeFontFamily(CssValue v) => ((FontFamilyValue)v).List;

    public PositionValue ComputePosition(CssValue v)
    {
        var position = (PositionSpecifiedValue)v;
        var context = Context;
        return new PositionValue(
            Eval(position.X, context).ToLengthPercentage(),
            Eval(position.Y, context).ToLengthPercentage());
    }

    public CssList<LengthPercentage> ComputeBackgroundPositionList(CssValue v)
    {
        var source = (BackgroundPositionListValue)v;
        var cached = source.Computed;
        if (cached is not null)
            return cached;
        var context = Context;
        var computed = new LengthPercentage[source.Items.Length];
        for (int i = 0; i < computed.Length; i++)
            computed[i] = Eval(source.Items[i], context).ToLengthPercentage();
        return new CssList<LengthPercentage>(computed, ", ");
    }

    public CssList<CssBackgroundSize> ComputeBackgroundSizeList(CssValue v)
    {
        var source = (BackgroundSizeListValue)v;
        var cached = source.Computed;
        if (cached is not null)
            return cached;
        // The viewport flag is set here because the static Compute below does not go through Eval.
        foreach (var size in source.Items)
        {
            if (size.UsesViewport)
                Flags |= ComputedStyleFlags.DependsOnViewport;
        }
        return BackgroundSizeListValue.Compute(source.Items, Context);
    }

    public AspectRatioValue ComputeAspectRatio(CssValue v)
    {
        var ratio = (AspectRatioSpecifiedValue)v;
        if (ratio.Width is null)
            return AspectRatioValue.Auto;
        var context = Context;
        float width = Math.Max(0f, CalcMath.Finite(Eval(ratio.Width, context).Number));
        // A missing height defaults to 1, so a single number 2 gives a 2/1 ratio.
        float height = ratio.Height is null
            ? 1f
            : Math.Max(0f, CalcMath.Finite(Eval(ratio.Height, context).Number));
        return new AspectRatioValue(ratio.IsAuto, width, height);
    }

    // Integers round to nearest, half away from zero.
    public int ComputeInteger(CssValue v)
    {
        double number = Eval(((NumericValue)v).Node, Context).Number;
        return (int)CalcMath.Clamp(
            Math.Round(CalcMath.FiniteDouble(number), MidpointRounding.AwayFromZero),
            int.MinValue, int.MaxValue);
    }

    public CssGridTrackList ComputeGridTrackList(CssValue v)
    {
        var source = (GridTrackListValue)v;
        if (source.Computed is { } cached)
            return cached;
        if (source.UsesViewport)
            Flags |= ComputedStyleFlags.DependsOnViewport;
        return source.Compute(Context);
    }

    public CssGridLine ComputeGridLine(CssValue v) => ((GridLineSpecifiedValue)v).Value;

    // Returns a precomputed value, re-resolving the colors of
    // the three color-bearing types when they depend on the
    // color scheme.
    public T Pre<T>(CssValue v)
    {
        var pre = (PrecomputedValue<T>)v;
        var value = pre.Value;
        if (!pre.DependsOnColorScheme)
            return value;

        // Unsafe.As reinterprets the value without boxing. This is valid only because the typeof
        // check proves T is exactly this type.
        if (typeof(T) == typeof(CssAutoColor))
        {
            var autoColor = Unsafe.As<T, CssAutoColor>(ref value);
            var rebound = new CssAutoColor(ResolveColorScheme(autoColor.Color));
            return Unsafe.As<CssAutoColor, T>(ref rebound);
        }
        if (typeof(T) == typeof(CssSvgPaint))
        {
            var paint = Unsafe.As<T, CssSvgPaint>(ref value);
            var rebound = new CssSvgPaint(paint.Kind, ResolveColorScheme(paint.Color), paint.Url);
            return Unsafe.As<CssSvgPaint, T>(ref rebound);
        }
        if (typeof(T) == typeof(CssScrollbarColor))
        {
            var scrollbar = Unsafe.As<T, CssScrollbarColor>(ref value);
            var rebound = new CssScrollbarColor(
                ResolveColorScheme(scrollbar.Thumb),
                ResolveColorScheme(scrollbar.Track));
            return Unsafe.As<CssScrollbarColor, T>(ref rebound);
        }
        // Any other type is returned unchanged, even when it depends on the color scheme.
        return value;
    }

    // Marks the result as viewport-dependent and returns the
    // current context.
    private LengthContext DependentContext()
    {
        // This always marks viewport dependence, whether or not viewport units occur. Callers
        // reach it only when no precomputed value exists.
        Flags |= ComputedStyleFlags.DependsOnViewport;
        return Context;
    }

    public CssTransformList ComputeTransformList(CssValue v)
    {
        var value = (TransformParsers.TransformListValue)v;
        return value.Computed ?? TransformParsers.Compute(value.Functions, DependentContext());
    }

    public CssTranslate ComputeTranslate(CssValue v) => TransformParsers.ComputeTranslate(v, ContextFor(v));

    public CssTransformOrigin ComputeTransformOrigin(CssValue v) => TransformParsers.ComputeOrigin(v, ContextFor(v));

    // `none` computes to -1.
    public float ComputePerspective(CssValue v)
    {
        var node = ((NumericValue)v).Node;
        // `none` is stored as the number -1 (lengths are never plain numbers) and is returned as
        // -1. Other values are clamped to at least 0, so -1 stays unambiguous.
        if (node.Category == CalcCategory.Number)
            return -1f;
        var context = Context;
        return Math.Max(0f, CalcMath.Finite(Eval(node, context).Px));
    }

    public CssFilterList ComputeFilterList(CssValue v)
    {
        var value = (FilterParsers.FilterListValue)v;
        return value.Computed ?? FilterParsers.Compute(value.Filters, DependentContext());
    }

    public CssClipPath? ComputeClipPath(CssValue v)
    {
        var value = (ClipPathParsers.ClipPathValue)v;
        return value.Computed ?? ClipPathParsers.Compute(v, DependentContext());
    }

    // Content that is not precomputed reads the element, so
    // computing it records that.
    public CssContent ComputeContent(CssValue v)
    {
        var value = (ContentParsers.ContentValue)v;
        var computed = value.Computed;
        if (computed is not null)
            return computed;
        // This is set only when content is not precomputed, because only then is the element read.
        UsedElement = true;
        return ContentParsers.Compute(value.Items, value.Alt, Element, Context);
    }

    public CssVerticalAlign ComputeVerticalAlign(CssValue v) => TextParsers.ComputeVerticalAlign(v, ContextFor(v));

    public float ComputeSignedLength(CssValue v)
    {
        var node = ((NumericValue)v).Node;
        return CalcMath.Finite(Eval(node, Context).Px);
    }

    public CssTextIndent ComputeTextIndent(CssValue v) => TextParsers.ComputeTextIndent(v, ContextFor(v));

    public CssTabSize ComputeTabSize(CssValue v) => TextParsers.ComputeTabSize(v, ContextFor(v));

    public CssDecorationThickness ComputeDecorationThickness(CssValue v)
        => TextParsers.ComputeDecorationThickness(v, ContextFor(v));

    public CssBorderSpacing ComputeBorderSpacing(CssValue v) => TextParsers.ComputeBorderSpacing(v, ContextFor(v));

    public CssBorderImageSides ComputeBorderImageSides(CssValue v)
        => BorderImageParsers.ComputeSides(v, ContextFor(v));

    // Context for a parser-computed value, recording viewport
    // dependence.
    private LengthContext ContextFor(CssValue v)
    {
        if (UsesViewport(v))
            Flags |= ComputedStyleFlags.DependsOnViewport;
        return Context;
    }

    // Whether a value's nodes use viewport units.
    private static bool UsesViewport(CssValue v) => v switch
    {
        TransformParsers.TranslateValue t => t.X?.UsesViewport == true
            || t.Y?.UsesViewport == true
            || t.Z?.UsesViewport == true,
        TransformParsers.OriginValue o => o.X.UsesViewport || o.Y.UsesViewport || o.Z?.UsesViewport == true,
        TextParsers.LengthKeywordValue k => k.Node?.UsesViewport == true,
        TextParsers.PairValue p => p.A.UsesViewport || p.B.UsesViewport,
        BorderImageParsers.SidesValue s => s.UsesViewport,
        NumericValue n => n.Node.UsesViewport,

        // Values without length nodes.
        KeywordValue or PrecomputedValue or CssWideKeywordValue or ColorValue
            or IntegerOrAutoValue or FontFamilyValue or FontWeightValue
            or GridLineSpecifiedValue or GridAreasSpecifiedValue => false,

        // Values with their own computers, unparsed values and
        // pending substitutions are treated as dependent.
        SizeSpecifiedValue or RadiusValue or FontSizeValue or LineHeightValue
            or ImageListValue or ShadowListValue or PositionSpecifiedValue
            or AspectRatioSpecifiedValue or FilterParsers.FilterListValue
            or TransformParsers.TransformListValue or BackgroundPositionListValue
            or BackgroundSizeListValue or GridTrackListValue or ClipPathParsers.ClipPathValue
            or ContentParsers.ContentValue or UnparsedValue or PendingSubstitutionValue
            or CustomPropertyValue
            => true,

        _ => throw new SwitchExpressionException(v),
    };

    public CssGridTemplateAreas ComputeGridAreas(CssValue v) => ((GridAreasSpecifiedValue)v).Value;

    public float ComputeFontSize(CssValue v)
    {
        var value = (FontSizeValue)v;
        // font-size resolves against the parent's font size, not against FontSize, which a handler
        // may already have changed for this element.
        double parentFontSize = Parent?.FontSize ?? Environment.DefaultFontSize;
        double size = value.Kind switch
        {
            // Absolute-size keywords scale the default font
            // size.
            FontSizeValue.SizeKind.Absolute => value.Factor * Environment.DefaultFontSize,

            // larger/smaller scale the parent's font size.
            FontSizeValue.SizeKind.Larger or FontSizeValue.SizeKind.Smaller
                => parentFontSize * value.Factor,

            // Lengths resolve against the parent's font size
            // and the root font size.
            _ => Eval(value.Node!, new LengthContext(
                parentFontSize, _rootFontSizeForFontSize, Environment,
                null, double.NaN, double.NaN, null, _metrics))
                .ToLengthPercentage().Resolve((float)parentFontSize),
        };
        // The font size is clamped to be non-negative after the non-finite guard.
        size = Math.Max(0, CalcMath.Finite(size));
        return (float)size;
    }

    public float ComputeFontWeight(CssValue v)
    {
        var value = (FontWeightValue)v;
        if (value.Relative == 0)
        {
            // Absolute weights clamp to [1, 1000].
            return (float)CalcMath.Clamp(Eval(value.Node!, Context).Number, 1, 1000);
        }

        double inherited = Parent?.FontWeight
            ?? 400f;
        // For bolder: a parent weight of 300 gives 400, 500 gives 700, 700 gives 900, and 950
        // stays 950.
        if (value.Relative > 0)
        {
            if (inherited < 350)
                return 400;
            if (inherited < 550)
                return 700;
            if (inherited < 900)
                return 900;
            return (float)inherited;
        }

        // For lighter: a parent weight of 50 stays 50, 300 gives 100, 600 gives 400, and 800 gives
        // 700.
        if (inherited < 100)
            return (float)inherited;
        else if (inherited < 550)
            return 100;
        else if (inherited < 750)
            return 400;
        else
            return 700;
    }

    // Non-negative percentage.
    public float ComputeFontStretch(CssValue v)
    {
        var result = Eval(((NumericValue)v).Node, Context);
        return Math.Max(0f, CalcMath.Finite(result.Pct));
    }

    // Numbers stay unitless; lengths resolve against this
    // element's font size; anything else is normal.
    public LineHeight ComputeLineHeight(CssValue v)
    {
        var value = (LineHeightValue)v;
        var context = Context;
        return value.Kind switch
        {
            LineHeightKind.Number => Values.LineHeight.FromNumber(
                Math.Max(0f, CalcMath.Finite(Eval(value.Node!, context).Number))),

            LineHeightKind.Length => Values.LineHeight.FromPx(Math.Max(
                0f, Eval(value.Node!, context).ToLengthPercentage().Resolve((float)FontSize))),

            _ => Values.LineHeight.Normal,
        };
    }

    // Records font-metric dependence and measures font-relative
    // units through the shared cache; root-relative units use
    // the root's font tuple and font size.
    private sealed class MetricsSource : FontMetricsSource
    {
        private readonly StyleComputer _owner;

        public MetricsSource(StyleComputer owner) => _owner = owner;

        public override double Measure(CssLengthUnit unit, in LengthContext context)
        {
            var owner = _owner;
            // The flag is set before the fallback check, so results that fall back still count as
            // font-metric dependent.
            owner.Flags |= ComputedStyleFlags.DependsOnFontMetrics;
            // This relies on the order of CssLengthUnit: every unit at or after Rex is
            // root-relative. A new unit must be placed on the correct side of Rex.
            bool rootAxis = unit >= CssLengthUnit.Rex;
            if (rootAxis)
                owner.UsedRootFontMetrics = true;
            double fontSize = rootAxis ? context.RootFontSize : context.FontSize;
            var metrics = owner.Environment.FontMetrics;
            // `!(fontSize > 0)` also catches NaN. Zero, negative, NaN or infinite sizes, or no
            // metrics provider, take the fallback path.
            if (metrics is null || !(fontSize > 0) || double.IsInfinity(fontSize))
                return Fallback(unit, fontSize);
            FontFamilyList? family = rootAxis ? owner._rootFamily : owner._family;
            // A font that has not been set yet measures with the initial font family.
            family ??= ComputedStyle.Initial.FontFamily;
            var computed = owner.MetricsCache.Get(
                metrics,
                family,
                rootAxis ? owner._rootWeight : owner._weight,
                rootAxis ? owner._rootStyle : owner._style,
                (float)fontSize);
            return Pick(unit, in computed, fontSize);
        }
    }

    // Resolves colors against the owner's per-element color
    // scheme.
    private sealed class SchemeSource : ColorSchemeSource
    {
        private readonly StyleComputer _owner;

        public SchemeSource(StyleComputer owner) => _owner = owner;

        /// <summary>
        /// Colors resolved inside length or math evaluation go through the owner, so their scheme
        /// and environment dependence is recorded on the owner's Flags.
        /// </summary>
        public override bool IsDark => _owner.UsesDarkColorScheme;

        public override CssColor Resolve(CssColor color) => _owner.ResolveColorScheme(color);
    }
}
