namespace JalleDor.Css.Values;

/// <summary>
/// A numeric value: a calc tree. Resolution is deferred to use time via
/// <see cref="LengthContext"/>.
/// </summary>
internal sealed class NumericValue : CssValue
{
    public NumericValue(CalcNode node) => Node = node;

    public CalcNode Node { get; }

    public override string ToString() => Node.ToString();
}

/// <summary>Specified value of <c>calc-size()</c>: a basis expression of
/// intrinsic sizing keywords / length-percentage / nested calc-size, and a
/// calc expression of the special value <c>size</c> plus numbers.</summary>
internal sealed class CalcSizeNode(
    CalcSizeBasisKind basisKind,
    CalcNode basisNode,
    CalcSizeNode? nestedBasis,
    CalcNode expression)
{
    public CalcSizeBasisKind BasisKind { get; } = basisKind;
    public CalcNode? BasisNode { get; } = basisNode;
    public CalcSizeNode? NestedBasis { get; } = nestedBasis;
    public CalcNode Expression { get; } = expression;
    /// <summary>
    /// True if the expression, the basis or any nested calc-size reads the viewport; the null
    /// checks cover the keyword and nested forms.
    /// </summary>
    public bool UsesViewport => Expression.UsesViewport || (BasisNode?.UsesViewport ?? false) || (NestedBasis?.UsesViewport ?? false);

    /// <summary>
    /// Computes the expression first, then flattens a nested calc-size into one level: the inner
    /// basis kind and length are kept.
    /// </summary>
    public CalcSizeValue Compute(in LengthContext context)
    {
        var expression = Expression.Compute(in context).ToExpression();
        if (NestedBasis is not null)
        {
            var basis = NestedBasis.Compute(in context);
            // The inner expression goes in as what size stands for in ours, so the result is never
            // nested.
            var substituted = CalcSizeValue.SubstituteSize(expression, basis.Expression);
            return new CalcSizeValue(basis.BasisKind, basis.BasisLength, substituted);
        }
        if (BasisKind == CalcSizeBasisKind.LengthPercentage)
        {
            // Only the length-percentage kind reads BasisNode; the parser must supply a node for
            // that kind.
            var basis = BasisNode!.Compute(in context).ToLengthPercentage();
            return new CalcSizeValue(CalcSizeBasisKind.LengthPercentage, basis, expression);
        }
        // A keyword basis keeps no length: default is stored, and only BasisKind tells which
        // keyword it was.
        return new CalcSizeValue(BasisKind, default, expression);
    }
}

/// <summary>The <c>&lsaquo;*-or-auto&rsaquo;</c> grammar shared by width, height, block-size,
/// inline-size, min-/max-width, min-/max-height, min-/max-block-size and min-/max-inline-size
/// (CSS Sizing 3): intrinsic size keywords plus <c>fit-content</c> and, where
/// permitted, <c>calc-size()</c>, for which no length resolves without layout.</summary>
internal sealed class SizeSpecifiedValue : CssValue
{
    /// <summary>
    /// Entries must follow the SizeKind ordinals, because Keyword indexes this array by (int)kind.
    /// </summary>
    private static readonly SizeSpecifiedValue[] s_keywords =
    [
        new(SizeKind.LengthPercentage, null, null),
        new(SizeKind.Auto, null, null),
        new(SizeKind.None, null, null),
        new(SizeKind.Normal, null, null),
        new(SizeKind.MinContent, null, null),
        new(SizeKind.MaxContent, null, null),
        new(SizeKind.FitContent, null, null),
        new(SizeKind.Content, null, null),
    ];

    private SizeSpecifiedValue(SizeKind kind, CalcNode? node, CalcSizeNode? calcSize, bool nonNegative = false)
    {
        Kind = kind;
        Node = node;
        CalcSize = calcSize;
        NonNegative = nonNegative;
    }

    /// <summary>Singleton for the keyword-only alternatives.</summary>
    public static SizeSpecifiedValue Keyword(SizeKind kind) => s_keywords[(int)kind];

    /// <summary>
    /// Each call builds a new instance; only the keyword forms are shared.
    /// </summary>
    public static SizeSpecifiedValue Length(CalcNode node, bool nonNegative = false) => new(SizeKind.LengthPercentage, node, null, nonNegative);

    /// <summary>A size carrying the unresolved <c>calc-size()</c> expression.</summary>
    public static SizeSpecifiedValue FromCalcSize(CalcSizeNode calcSize, bool nonNegative = false) => new(SizeKind.CalcSize, null, calcSize, nonNegative);

    /// <summary>Top-level keyword, <see cref="SizeKind.LengthPercentage"/> for the <see cref="Node"/>
    /// form, or <see cref="SizeKind.CalcSize"/> for the <see cref="CalcSize"/> form.</summary>
    public SizeKind Kind { get; }

    /// <summary>Length/percentage body when <see cref="Kind"/> is <see cref="SizeKind.LengthPercentage"/>;
    /// null otherwise.</summary>
    public CalcNode? Node { get; }
    public CalcSizeNode? CalcSize { get; }

    /// <summary><c>&lt;length-percentage [0,∞]&gt;</c> — min-width et al., so a
    /// direction-preserving calc cannot leak through as a negative.</summary>
    public bool NonNegative { get; }
}

/// <summary>A specified &lt;color&gt; value.</summary>
internal sealed class ColorValue : CssValue
{
    public ColorValue(CssColor color) => Color = color;

    public CssColor Color { get; }

    public override string ToString() => Color.ToString();
}

/// <summary><c>&lsaquo;integer&rsaquo; | auto</c> — z-index, order, orphans,
/// widows, -moz-column-count.</summary>
internal sealed class IntegerOrAutoValue(CalcNode? node) : CssValue
{
    /// <summary>The integer expression, or null for <c>auto</c>.</summary>
    public CalcNode? Node { get; } = node;

    /// <summary>Shared instance for the keyword alternative.</summary>
    public static readonly IntegerOrAutoValue Auto = new(null);
}

/// <summary><c>&lsaquo;radius&rsaquo;{2}</c> for the four border-*-radius longhands: a
/// <c>&lsaquo;length-percentage [0,&infin;]&rsaquo;</c> each.</summary>
internal sealed class RadiusValue(CalcNode horizontal, CalcNode vertical) : CssValue
{
    public CalcNode Horizontal { get; } = horizontal;

    public CalcNode Vertical { get; } = vertical;
}

/// <summary><c>&lt;font-family#&gt;</c> for <c>font-family</c>; <see cref="List"/> carries
/// the family list.</summary>
internal sealed class FontFamilyValue(FontFamilyList list) : CssValue
{
    public FontFamilyList List { get; } = list;
}

/// <summary><c>&lt;font-size&gt;</c> — an absolute or relative size keyword,
/// a <c>&lt;length&gt;</c>, or a <c>&lt;percentage [0,&infin;]&gt;</c> of the
/// parent's font size. <see cref="Factor"/> is populated only for the absolute
/// keyword form.</summary>
internal sealed class FontSizeValue(
    FontSizeValue.SizeKind kind,
    double factor,
    CalcNode? node) : CssValue
{
    public enum SizeKind : byte
    {
        Absolute,
        Larger,
        Smaller,
        Length,
    }

    public SizeKind Kind { get; } = kind;

    /// <summary>The scale factor of the absolute keyword form.</summary>
    public double Factor { get; } = factor;

    /// <summary>The <c>&lt;length&gt;</c> or <c>&lt;percentage&gt;</c> body
    /// for that form, null otherwise.</summary>
    public CalcNode? Node { get; } = node;
}

/// <summary><c>&lt;font-weight&gt; = &lt;number [1,1000]&gt; | normal | bold |
/// &lt;font-weight-absolute&gt;</c>. A non-null <see cref="Node"/> is an absolute
/// weight; a null node with non-zero <see cref="Relative"/> is
/// <c>bolder</c>/<c>lighter</c>.</summary>
internal sealed class FontWeightValue : CssValue
{
    /// <summary>The singletons for the two relative-keyword alternatives.</summary>
    public static readonly FontWeightValue Bolder = new(null, 1);

    /// <summary>
    /// Relative holds the step's sign, -1 here and 1 for Bolder; both leave Node null.
    /// </summary>
    public static readonly FontWeightValue Lighter = new(null, -1);

    public FontWeightValue(CalcNode? node, int relative)
    {
        Node = node;
        Relative = relative;
    }

    public CalcNode? Node { get; }

    /// <summary><c>1</c> for <c>bolder</c>, <c>-1</c> for <c>lighter</c>.</summary>
    public int Relative { get; }
}

/// <summary><c>&lt;line-height&gt;</c>: <c>normal</c>, a non-negative
/// number, a <c>&lt;length&gt;</c>, or a non-negative
/// <c>&lt;percentage&gt;</c>.</summary>
internal sealed class LineHeightValue : CssValue
{
    /// <summary>
    /// Shared instance for normal, carrying no node as the Node contract requires.
    /// </summary>
    public static readonly LineHeightValue Normal = new(LineHeightKind.Normal, null);

    public LineHeightValue(LineHeightKind kind, CalcNode? node)
    {
        Kind = kind;
        Node = node;
    }

    public LineHeightKind Kind { get; }

    /// <summary>The number body for <see cref="LineHeightKind.Number"/>,
    /// or the length/percentage body for the other non-keyword forms; null for
    /// <see cref="LineHeightKind.Normal"/>.</summary>
    public CalcNode? Node { get; }
}
