/*
 * Parses and holds the border-image longhands, apart from the image source itself, plus the calc()
 * node types they compute through. Slice and repeat are turned straight into precomputed structs.
 * Width and outset are kept as a SidesValue of calc nodes, and ComputeSides later resolves that
 * against an element's LengthContext into CssBorderImageSides. The Resolve methods then turn slice
 * and length sides into clamped used pixels. Serialization of four-sided values goes through
 * WriteSides, which drops trailing values that the shorthand duplication rules would restore.
 */
using System.Text;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>Resolved <c>border-image-slice</c>: four insets (CSS px) into the source image, each either an absolute
/// pixel inset or a percentage of the image's natural width/height.</summary>
public readonly struct CssBorderImageSlice : IEquatable<CssBorderImageSlice>
{
    /// <summary>
    /// The mask is cut to its low four bits so that stray high bits cannot make two equal slices
    /// compare or hash differently.
    /// </summary>
    public CssBorderImageSlice(float top, float right, float bottom, float left, byte percentMask, bool fill)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
        PercentMask = (byte)(percentMask & 0x0F);
        Fill = fill;
    }

    public float Top { get; }
    public float Right { get; }
    public float Bottom { get; }
    public float Left { get; }

    /// <summary>Bit per side (top = bit 0, right = 1, bottom = 2, left = 3) whose value is a percentage of the image
    /// size; otherwise the value is an absolute pixel count.</summary>
    public byte PercentMask { get; }

    public bool Fill { get; }

    /// <summary>
    /// Any index other than 0, 1 or 2 returns Left, including negative and out-of-range indexes.
    /// </summary>
    public float this[int side] => side switch { 0 => Top, 1 => Right, 2 => Bottom, _ => Left };

    /// <summary>
    /// Side 2 (bottom), for example, tests mask bit value 4.
    /// </summary>
    public bool IsPercent(int side) => (PercentMask & (1 << side)) != 0;

    /// <summary>Resolves one side to source-image pixels: percentages are taken of the image's natural size (width for
    /// left/right, height for top/bottom), and the inset is clamped to that size.</summary>
    public float Resolve(int side, float imageWidth, float imageHeight)
    {
        // Top and bottom measure against the image height, left and right against the width. For
        // example, top 25% of a 200px-high image gives 50, and an absolute left inset of 300 on a
        // 120px-wide image is clamped to 120.
        float max = (side is 0 or 2) ? imageHeight : imageWidth;
        float v = IsPercent(side) ? this[side] * max / 100f : this[side];
        // The negated comparison also sends NaN to 0, along with zero and negative values.
        return !(v > 0) ? 0f : (v > max ? max : v);
    }

    /// <summary>
    /// float.Equals treats NaN as equal to NaN, which keeps equality consistent with GetHashCode.
    /// </summary>
    public bool Equals(CssBorderImageSlice o) =>
        Top.Equals(o.Top) && Right.Equals(o.Right) && Bottom.Equals(o.Bottom) && Left.Equals(o.Left) &&
        PercentMask == o.PercentMask && Fill == o.Fill;

    public override bool Equals(object obj) => obj is CssBorderImageSlice o && Equals(o);

    public override int GetHashCode() => HashCodeCompat.Combine(
        HashCodeCompat.Combine(Top.GetHashCode(), Right.GetHashCode(), Bottom.GetHashCode(), Left.GetHashCode()),
        PercentMask, Fill ? 1 : 0);

    public override string ToString()
    {
        var sb = new StringBuilder();
        // Each side is formatted in its own unit before collapsing, so a 10% side and a plain 10
        // side never merge into one value.
        BorderImageParsers.WriteSides(sb, N(0), N(1), N(2), N(3));
        if (Fill) sb.Append(" fill");
        return sb.ToString();
    }

    private string N(int i) => IsPercent(i) ? ValueText.Percent(this[i]) : ValueText.Number(this[i]);
}

/// <summary>Resolved <c>border-image-width</c> / <c>border-image-outset</c>: each side is <c>auto</c>, a
/// length-percentage, or a unitless number multiplying the border width used.</summary>
public readonly struct CssBorderImageLength : IEquatable<CssBorderImageLength>
{
    public CssBorderImageLength(CssBorderImageLengthKind kind, LengthPercentage length, float number)
    {
        Kind = kind;
        Length = length;
        Number = number;
    }

    public CssBorderImageLengthKind Kind { get; }
    public LengthPercentage Length { get; }
    public float Number { get; }

    /// <summary>Resolves to a used area length: non-positive and infinite results clamp to 0.</summary>
    public float Resolve(float percentBasis, float borderWidth, float auto)
    {
        // Auto is the fallback arm, so it takes the caller's auto value. A Number of 2 with a 3px
        // border width gives 6.
        float v = Kind switch
        {
            CssBorderImageLengthKind.Length => Length.Resolve(percentBasis),
            CssBorderImageLengthKind.Number => Number * borderWidth,
            _ => auto,
        };
        // Zero, negative, NaN and both infinities all resolve to 0.
        return !(v > 0) || float.IsInfinity(v) ? 0f : v;
    }

    public bool Equals(CssBorderImageLength o) => Kind == o.Kind && Length.Equals(o.Length) && Number.Equals(o.Number);
    public override bool Equals(object obj) => obj is CssBorderImageLength o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((byte)Kind, Length.GetHashCode(), Number.GetHashCode());
    public override string ToString() => Kind == CssBorderImageLengthKind.Length ? Length.ToString()
        : Kind == CssBorderImageLengthKind.Number ? ValueText.Number(Number) : "auto";
}

/// <summary>Four border-image length sides in top, right, bottom, left order.</summary>
public readonly struct CssBorderImageSides : IEquatable<CssBorderImageSides>
{
    public CssBorderImageSides(CssBorderImageLength top, CssBorderImageLength right, CssBorderImageLength bottom, CssBorderImageLength left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    public CssBorderImageLength Top { get; }
    public CssBorderImageLength Right { get; }
    public CssBorderImageLength Bottom { get; }
    public CssBorderImageLength Left { get; }

    public CssBorderImageLength this[int side] => side switch { 0 => Top, 1 => Right, 2 => Bottom, _ => Left };

    /// <summary>
    /// True only when every side is either a Number of 0 or a fixed Length of 0. Any auto,
    /// non-fixed length or non-zero value gives false.
    /// </summary>
    public bool IsZero
    {
        get
        {
            for (int i = 0; i < 4; i++)
            {
                var v = this[i];
                if (v.Kind == CssBorderImageLengthKind.Auto) return false;
                if (v.Kind == CssBorderImageLengthKind.Number ? v.Number != 0f : !v.Length.IsFixed || v.Length.Length != 0f) return false;
            }
            return true;
        }
    }

    public bool Equals(CssBorderImageSides o) => Top.Equals(o.Top) && Right.Equals(o.Right) && Bottom.Equals(o.Bottom) && Left.Equals(o.Left);
    public override bool Equals(object obj) => obj is CssBorderImageSides o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(Top.GetHashCode(), Right.GetHashCode(), Bottom.GetHashCode(), Left.GetHashCode());
    public override string ToString()
    {
        var sb = new StringBuilder();
        BorderImageParsers.WriteSides(sb, Top.ToString(), Right.ToString(), Bottom.ToString(), Left.ToString());
        return sb.ToString();
    }
}

/// <summary>Resolved <c>border-image-repeat</c>: the horizontal and vertical tiling style for the source image.</summary>
public readonly struct CssBorderImageRepeat : IEquatable<CssBorderImageRepeat>
{
    public CssBorderImageRepeat(CssBorderImageRepeatStyle horizontal, CssBorderImageRepeatStyle vertical)
    {
        Horizontal = horizontal;
        Vertical = vertical;
    }

    public CssBorderImageRepeatStyle Horizontal { get; }
    public CssBorderImageRepeatStyle Vertical { get; }

    public bool Equals(CssBorderImageRepeat o) => Horizontal == o.Horizontal && Vertical == o.Vertical;
    public override bool Equals(object obj) => obj is CssBorderImageRepeat o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine((byte)Horizontal, (byte)Vertical);
    /// <summary>
    /// When both axes match, a single keyword is written, e.g. "round" rather than "round round".
    /// </summary>
    public override string ToString() => Horizontal == Vertical ? Name(Horizontal) : Name(Horizontal) + " " + Name(Vertical);

    /// <summary>
    /// Any value outside the four named styles, including the 255 value used by TryRepeatStyle, is
    /// written as stretch.
    /// </summary>
    internal static string Name(CssBorderImageRepeatStyle s) => s switch
    {
        CssBorderImageRepeatStyle.Repeat => "repeat",
        CssBorderImageRepeatStyle.Round => "round",
        CssBorderImageRepeatStyle.Space => "space",
        _ => "stretch",
    };
}

internal static class BorderImageParsers
{
    /// <summary>Writes sides as 1/2/3/4-value (top right bottom left) shorthand.</summary>
    internal static void WriteSides(StringBuilder sb, string top, string right, string bottom, string left)
    {
        sb.Append(top);
        // The strings are compared from the end, following the shorthand duplication rules. For
        // top=1, right=2, bottom=1, left=2, left equals right and bottom equals top but right
        // differs from top, so the output is "1 2".
        if (left != right) sb.Append(' ').Append(right).Append(' ').Append(bottom).Append(' ').Append(left);
        else if (bottom != top) sb.Append(' ').Append(right).Append(' ').Append(bottom);
        else if (right != top) sb.Append(' ').Append(right);
    }

    /// <summary>Parses <c>none</c> or an <c>&lt;image&gt;</c> at the cursor; returns null (position restored) if neither
    /// follows.</summary>
    public static CssValue SingleImage(ref ValueReader r)
    {
        var start = r.Position;
        var first = r.Next();
        // none is represented as a one-element specified-image array left at its default, paired
        // with ImageList.None.
        if (first is CssToken t && t.IsIdent("none")) return new ImageListValue(new SpecifiedImage[1], ImageList.None);
        if (ValueParsers.Image(first) is not { } s) { r.Position = start; return null; }
        // Images that do not depend on an element's context are computed right away against a
        // fixed context built from 16 and the shared s_env. Context-dependent ones leave the
        // computed list null.
        var ctx = new LengthContext(16d, 16d, s_env);
        var value = s.IsContextDependent ? null : new ImageList(new[] { s.Compute(in ctx) });
        return new ImageListValue(new[] { s }, value);
    }

    /// <summary>Parses <c>&lt;number-or-percentage&gt;{1,4} [fill]?</c> (CSS source pixels) into all four sides (TRBL),
    /// duplicating as needed.</summary>
    public static CssValue Slice(ref ValueReader r)
    {
        var vals = new float[4];
        byte mask = 0;
        int count = 0;
        bool fill = false;
        var start = r.Position;
        while (!r.AtEnd)
        {
            // Only one fill is accepted. Before any number it is skipped and parsing continues;
            // after at least one number it ends the value.
            if (!fill && r.TryIdent("fill")) { fill = true; if (count > 0) break; continue; }
            // At most four numbers are read; a fifth token is left unconsumed.
            if (count == 4) break;
            var mark = r.Position;
            if (!TryNumberOrPercent(r.Next(), out var v, out var pct))
            {
                // A token that is not a number or percentage is put back so the caller can see it.
                r.Position = mark;
                break;
            }
            vals[count] = v;
            if (pct) mask |= (byte)(1 << count);
            count++;
        }
        // Rewinding to start also un-consumes a fill keyword that had no numbers with it.
        if (count == 0) { r.Position = start; return null; }
        // Missing sides are copied using the shorthand rules: bottom copies top, and left copies
        // right. For "10 20%", t=10, rt=20, b=10 and l=20.
        float t = vals[0],
              rt = count > 1 ? vals[1] : t,
              b = count > 2 ? vals[2] : t,
              l = count > 3 ? vals[3] : rt;
        // Percent bits follow the same copying rules so each copied value keeps its unit. For "10
        // 20%", pt=0, pr=1, pb=0 and pl=1, giving a mask of 0b1010.
        int pt = mask & 1,
            pr = count > 1 ? (mask >> 1) & 1 : pt,
            pb = count > 2 ? (mask >> 2) & 1 : pt,
            pl = count > 3 ? (mask >> 3) & 1 : pr;
        return new PrecomputedValue<CssBorderImageSlice>(new CssBorderImageSlice(t, rt, b, l, (byte)(pt | (pr << 1) | (pb << 2) | (pl << 3)), fill));
    }

    private static bool TryNumberOrPercent(CssComponentValue v, out float value, out bool percent)
    {
        value = 0;
        percent = false;
        if (v is CssToken t && t.Type == CssTokenType.Percentage)
        {
            // Negative percentages fail the parse, while negative numbers, including calc results,
            // are accepted below and clamped to 0 by Math.Max.
            if (t.Number < 0) return false;
            value = (float)t.Number;
            percent = true;
            return true;
        }
        if (ValueParsers.NumberNode(v, nonNegative: false) is not { } node) return false;
        var ctx = new LengthContext(16d, 16d, s_env);
        // The number is computed at parse time against the fixed context, so the slice never keeps
        // a calc node.
        value = (float)System.Math.Max(0, CalcMath.FiniteDouble(node.Compute(in ctx).Number));
        return true;
    }

    /// <summary>Parses <c>[auto | &lt;length&gt; | &lt;number&gt;]{1,4}</c> (border-image-width, TRBL, duplicating missing
    /// values) or <c>[&lt;length&gt; | &lt;number&gt;]{1,4}</c> (border-image-outset).</summary>
    public static CssValue Width(ref ValueReader r) => Sides(ref r, outset: false);

    public static CssValue Outset(ref ValueReader r) => Sides(ref r, outset: true);

    private static CssValue Sides(ref ValueReader r, bool outset)
    {
        // Auto entries leave their node slot null, which UsesViewport skips.
        var kinds = new CssBorderImageLengthKind[4];
        var nodes = new CalcNode[4];
        int count = 0;
        while (count < 4 && !r.AtEnd)
        {
            var mark = r.Position;
            var t = r.Next();
            // auto is accepted only for border-image-width, never for outset.
            if (!outset && t is CssToken id && id.IsIdent("auto"))
            {
                kinds[count++] = CssBorderImageLengthKind.Auto;
                continue;
            }
            // A number is tried before a length-percentage, so any token NumberNode accepts
            // becomes a border-width multiplier rather than a length. Non-negativity is required
            // only for width.
            if (ValueParsers.NumberNode(t, nonNegative: !outset) is { } n)
            {
                kinds[count] = CssBorderImageLengthKind.Number;
                nodes[count++] = n;
            }
            else if (ValueParsers.LengthPercentageNode(t, nonNegative: !outset) is { } lp)
            {
                kinds[count] = CssBorderImageLengthKind.Length;
                nodes[count++] = lp;
            }
            else { r.Position = mark; break; }
        }
        // Nothing matched, and any token read in the failing step has already been put back.
        if (count == 0) return null;
        // Index 3 copies from 1 and every other missing index copies from 0. Ascending order
        // matters: with one value, slot 1 is filled from 0 before slot 3 copies from it. With two
        // values, slots 2 and 3 copy from 0 and 1.
        for (int i = count; i < 4; i++) { int j = i == 3 ? 1 : 0; kinds[i] = kinds[j]; nodes[i] = nodes[j]; }
        return new SidesValue(kinds, nodes);
    }

    /// <summary>
    /// Holds the uncomputed kinds and nodes so that values depending on font, root or viewport can
    /// be resolved per element by ComputeSides.
    /// </summary>
    internal sealed class SidesValue : CssValue
    {
        public SidesValue(CssBorderImageLengthKind[] kinds, CalcNode[] nodes)
        {
            Kinds = kinds;
            Nodes = nodes;
        }
        public CssBorderImageLengthKind[] Kinds { get; }
        public CalcNode[] Nodes { get; }
        public bool UsesViewport
        {
            get { foreach (var n in Nodes) if (n != null && n.UsesViewport) return true; return false; }
        }
    }

    /// <summary>Resolves computed border-image length sides against an element's <see cref="LengthContext"/>.</summary>
    public static CssBorderImageSides ComputeSides(CssValue v, in LengthContext ctx)
    {
        // The cast throws if the value did not come from Sides.
        var v2 = (SidesValue)v;
        // The in parameter is copied to a local because a local function cannot capture an in
        // parameter.
        var context = ctx;
        CssBorderImageLength Side(int i)
        {
            var node = v2.Nodes[i];
            return v2.Kinds[i] switch
            {
                CssBorderImageLengthKind.Auto => new CssBorderImageLength(CssBorderImageLengthKind.Auto, default, 0),
                CssBorderImageLengthKind.Number => new CssBorderImageLength(CssBorderImageLengthKind.Number, default,
                    (float)System.Math.Max(0, CalcMath.FiniteDouble(node.Compute(in context).Number))),
                _ => new CssBorderImageLength(CssBorderImageLengthKind.Length, node.Compute(in context).ToLengthPercentage(), 0),
            };
        }
        return new CssBorderImageSides(Side(0), Side(1), Side(2), Side(3));
    }

    public static CssValue Repeat(ref ValueReader r)
    {
        // The first keyword is required. A second one is optional, and if the next token is not a
        // repeat keyword it stays unconsumed and the vertical style copies the horizontal.
        if (!TryRepeatStyle(ref r, out var h)) return null;
        var vertical = h;
        if (!r.AtEnd && TryRepeatStyle(ref r, out var v)) vertical = v;
        return new PrecomputedValue<CssBorderImageRepeat>(new CssBorderImageRepeat(h, vertical));
    }

    private static bool TryRepeatStyle(ref ValueReader r, out CssBorderImageRepeatStyle style)
    {
        // 255 marks no match. The reader is advanced only when a keyword matched.
        style = r.PeekIdentLower() switch
        {
            "stretch" => CssBorderImageRepeatStyle.Stretch,
            "repeat" => CssBorderImageRepeatStyle.Repeat,
            "round" => CssBorderImageRepeatStyle.Round,
            "space" => CssBorderImageRepeatStyle.Space,
            _ => (CssBorderImageRepeatStyle)255,
        };
        if (style == (CssBorderImageRepeatStyle)255) return false;
        r.Next();
        return true;
    }

    /// <summary>
    /// A shared default environment used by every parse-time computation in this class.
    /// </summary>
    private static readonly CssEnvironment s_env = new();
}

/// <summary>A node of a parsed <c>calc()</c>/<c>min()</c>/<c>max()</c>/<c>clamp()</c> expression.</summary>
internal abstract class CalcNode
{
    /// <summary>Value category describing the node's result.</summary>
    public CalcCategory Category { get; protected set; }

    /// <summary>Whether at least one leaf is a relative unit whose used value depends on an element's
    /// context (font-/root-size or viewport). Viewport leaves are a subset — see <see cref="UsesViewport"/>.</summary>
    public abstract bool IsContextDependent { get; }

    /// <summary>Whether the expression needs a viewport or container query unit.</summary>
    public abstract bool UsesViewport { get; }

    /// <summary>Whether the expression has a percentage leaf (and so needs a percentage basis).</summary>
    public abstract bool HasPercent { get; }

    /// <summary>Whether this is a leaf.</summary>
    public virtual bool IsLeaf => false;

    /// <summary>
    /// Folds the expression against an element's context into a CalcResult holding a number,
    /// px/percentage parts or a tree.
    /// </summary>
    public abstract CalcResult Compute(in LengthContext context);

    /// <summary>
    /// Builds the serialized text through the overridable Write.
    /// </summary>
    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        Write(sb);
        return sb.ToString();
    }

    public abstract void Write(System.Text.StringBuilder sb);
}

/// <summary>A computed <c>calc()</c> result: a plain scalar, absolute length, percentage, or a length-percentage
/// expression tree.</summary>
internal readonly struct CalcResult
{
    /// <summary>
    /// A number-only result: Px and Pct stay 0, HasPct is false and Tree is null.
    /// </summary>
    public CalcResult(double number)
    {
        Number = number;
    }

    public CalcResult(double px, double pct, bool hasPct)
    {
        Px = px;
        Pct = pct;
        HasPct = hasPct;
    }

    /// <summary>
    /// HasPct is taken from the tree so callers can test for a percentage without walking it.
    /// </summary>
    public CalcResult(CalcExpression tree)
    {
        Tree = tree;
        HasPct = tree.HasPercentage;
    }

    public double Number { get; }
    public double Px { get; }
    public double Pct { get; }
    public bool HasPct { get; }

    /// <summary>The length-percentage expression tree when the result needs one; null otherwise.</summary>
    public CalcExpression Tree { get; }

    /// <summary>This node folded to a <see cref="CalcExpression"/> tree (a single leaf when there's no tree).</summary>
    public CalcExpression ToExpression() => Tree ?? new CalcExpression.Leaf(Px, Pct);

    /// <summary>This result as a length-percentage.</summary>
    public LengthPercentage ToLengthPercentage() => Tree != null
        ? LengthPercentage.FromCalc(Tree)
        : LengthPercentage.Linear(CalcMath.Finite(Px), CalcMath.Finite(Pct), HasPct);
}

/// <summary>A numeric leaf of a calc expression. Length leaves keep their original unit (font/root/viewport
/// relative units resolve against the consuming element's context at use time)
/// and <c>IsSize</c> marks the <c>size</c> keyword; angle and time leaves keep their unit text.</summary>
internal sealed class CalcLeaf : CalcNode
{
    /// <summary>
    /// Instances are created only through the factories below and the Size field.
    /// </summary>
    private CalcLeaf(CalcCategory category, double value, CssLengthUnit unit, string unitText, bool isSize = false)
    {
        Category = category;
        Value = value;
        Unit = unit;
        UnitText = unitText;
        IsSize = isSize;
    }

    /// <summary>
    /// Numbers carry Px as their unit, which Compute and Write ignore for this category.
    /// </summary>
    public static CalcLeaf Number(double v) => new(CalcCategory.Number, v, CssLengthUnit.Px, null);

    public static CalcLeaf Percent(double v) => new(CalcCategory.Percent, v, CssLengthUnit.Percent, null);

    /// <summary>
    /// A percentage CssLength becomes a Percent leaf, so it counts toward HasPercent and not toward
    /// the context checks.
    /// </summary>
    public static CalcLeaf Length(CssLength l) => new(
        l.IsPercentage ? CalcCategory.Percent : CalcCategory.Length,
        l.Value, l.Unit, null);

    public static CalcLeaf Angle(double degrees, string unitText) => new(CalcCategory.Angle, degrees, CssLengthUnit.Px, unitText);

    public static CalcLeaf Time(double ms, string unitText) => new(CalcCategory.Time, ms, CssLengthUnit.Px, unitText);

    /// <summary>The <c>size</c> keyword leaf; it computes to <see cref="CalcExpression.SizeKeyword"/>.</summary>
    public static readonly CalcLeaf Size = new(CalcCategory.LengthPercent, 0, CssLengthUnit.Px, null, isSize: true);

    public double Value { get; }
    public CssLengthUnit Unit { get; }
    public string UnitText { get; }
    public bool IsSize { get; }
    public override bool IsLeaf => true;
    /// <summary>
    /// Only Length leaves can depend on context, and only when their unit is not absolute; Percent
    /// leaves are resolved against a basis instead.
    /// </summary>
    public override bool IsContextDependent => Category == CalcCategory.Length && !new CssLength(Value, Unit).IsAbsolute;
    public override bool UsesViewport => Category == CalcCategory.Length
        && (new CssLength(Value, Unit).IsViewportRelative || new CssLength(Value, Unit).IsContainerRelative);
    public override bool HasPercent => Category == CalcCategory.Percent;

    public override CalcResult Compute(in LengthContext context)
    {
        // The size keyword is checked before the category switch because its LengthPercent
        // category would otherwise fall through to a plain number.
        if (IsSize) return new CalcResult(CalcExpression.SizeKeyword.Instance);
        switch (Category)
        {
            // Relative units are converted to pixels here, against the context passed in.
            case CalcCategory.Length: return new CalcResult(new CssLength(Value, Unit).ToPx(in context), 0, false);
            // A percentage is carried in the Pct part with HasPct set, leaving Px at 0 until a
            // basis is applied.
            case CalcCategory.Percent: return new CalcResult(0, Value, true);
            // Number, Angle and Time leaves return their raw value as a plain number.
            default: return new CalcResult(Value);
        }
    }

    public override void Write(System.Text.StringBuilder sb)
    {
        if (IsSize) { sb.Append("size"); return; }
        switch (Category)
        {
            case CalcCategory.Length:
            case CalcCategory.Percent:
                sb.Append(new CssLength(Value, Unit).ToString());
                break;
            // Angles are written with deg and times with ms, whatever text UnitText holds.
            case CalcCategory.Angle: sb.Append(JalleDor.Css.Syntax.CssSerializer.FormatNumber(Value)).Append("deg"); break;
            case CalcCategory.Time: sb.Append(JalleDor.Css.Syntax.CssSerializer.FormatNumber(Value)).Append("ms"); break;
            default: sb.Append(JalleDor.Css.Syntax.CssSerializer.FormatNumber(Value)); break;
        }
    }
}
