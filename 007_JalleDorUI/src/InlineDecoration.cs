using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI;

/* ------------------------------------------------------------------ *
 * CSS inline boxes
 *
 * CSS 2.1 §9.4.2: "the content area is formed by the EM boxes of the
 * elements in the line box, and therefore unaffected by the
 * width/height/line-height"; §8.1: the padding, border and margins of
 * such a box "will not cause the height of the line box to increase".
 * So a span contributes no line height: it is an EM box gathered from
 * the text around it, the way an ordinary word in that run would
 * measure._<br/>
 * What it can contribute is horizontal width: element by element, the
 * left padding, border and margin begin its first fragment and the
 * right edge closes its last, while the intervening line box stays a
 * block-level one of fixed height. The background, borders and outline
 * are then painted on strips of that height rather than on the
 * element's own ascent/descent box, which is why the rectangle around
 * text set at 150% is capped at the line and never touches the
 * neighbouring lines. Every look policy on the result — paint order
 * against the selection and its carets, input hit-tests, the caret
 * walk, pagination — reads that geometry from one place, so none of
 * them can disagree with what has been measured._<br/>
 *
 * The second consequence is the case the original implementation could
 * not express at all: an adjacent sibling of the element is whitespace
 * except at a BiDi boundary, so the element and its character boxes
 * must be one run — the reversal of a mixed-script paragraph depends
 * on that — and nothing about the element may leak into that
 * adjacency. A decoration around a break opportunity, around the
 * spaces of a justified line, or around a boundary the reversal made
 * ambiguous is produced here by ordinary layout.
 * ------------------------------------------------------------------ */

/// <summary>
/// The resolved edge metrics of one border box at one paragraph context.<br/>
/// <see cref="Left"/> is the gap behind the box's first glyph and
/// <see cref="Right"/> the gap anticipated after its last: each is the
/// box's margin on that side plus its border and padding there.
/// </summary>
internal readonly struct InlineBoxMetrics : IEquatable<InlineBoxMetrics> {
    /// <summary>
    /// Only horizontal margins are kept. Left and Right add each one to the border and padding on
    /// the same side.
    /// </summary>
    public readonly float MarginLeft, MarginRight;
    public readonly float BorderTop, BorderRight, BorderBottom, BorderLeft;
    public readonly float PaddingTop, PaddingRight, PaddingBottom, PaddingLeft;

    public InlineBoxMetrics(float marginLeft, float marginRight,
            in BoxPainter.BorderWidths border,
            float paddingTop, float paddingRight, float paddingBottom, float paddingLeft) {
        MarginLeft = marginLeft; MarginRight = marginRight;
        BorderTop = border.Top; BorderRight = border.Right;
        BorderBottom = border.Bottom; BorderLeft = border.Left;
        PaddingTop = paddingTop; PaddingRight = paddingRight;
        PaddingBottom = paddingBottom; PaddingLeft = paddingLeft;
    }

    /// <summary>Gap behind the box's first glyph.</summary>
    public float Left => MarginLeft + BorderLeft + PaddingLeft;

    /// <summary>Gap anticipated after its last glyph.</summary>
    public float Right => MarginRight + BorderRight + PaddingRight;

    /// <summary>
    /// Whether the box has any geometric metrics at all.<br/>
    /// A decoration with none renders nothing and keeps an anchor's frame
    /// flags clear; any metric puts its boundary around every fragment the
    /// element shares a run with.
    /// </summary>
    public bool HasGeometry =>
            MarginLeft != 0 || MarginRight != 0
            || BorderTop != 0 || BorderRight != 0 || BorderBottom != 0 || BorderLeft != 0
            || PaddingTop != 0 || PaddingRight != 0 || PaddingBottom != 0 || PaddingLeft != 0;

    // Value equality across the boxes of an interior (the paragraph pipes
    // through the same cached array), so its enactment is reused.

    public bool Equals(InlineBoxMetrics o) =>
            MarginLeft.Equals(o.MarginLeft) && MarginRight.Equals(o.MarginRight)
            && BorderTop.Equals(o.BorderTop) && BorderRight.Equals(o.BorderRight)
            && BorderBottom.Equals(o.BorderBottom) && BorderLeft.Equals(o.BorderLeft)
            && PaddingTop.Equals(o.PaddingTop) && PaddingRight.Equals(o.PaddingRight)
            && PaddingBottom.Equals(o.PaddingBottom) && PaddingLeft.Equals(o.PaddingLeft);

    public override bool Equals(object? obj) =>
            obj is InlineBoxMetrics o && Equals(o);

    /// <summary>
    /// Hashes four of the fields Equals compares, so equal metrics always hash alike. Values that
    /// differ only in the other fields simply collide.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(
            MarginLeft.GetHashCode(), MarginRight.GetHashCode(),
            PaddingTop.GetHashCode(), BorderTop.GetHashCode());
}

/// <summary>
/// One open inline box covering a span of text: the element, the style its
/// decorations are resolved against, its measured edge metrics, and whether
/// either edge is closed — the element ends inside such a span, which is what
/// keeps a decoration from crossing an unbreakable position on one side only.<br/>
/// The border box is what the fill strip, the image and the outline are
/// stretched over, whichever line the span is taken across; the metrics are
/// where the inline-level EM box begins and ends in each fragment of it.
/// </summary>
internal readonly struct InlineDecoration {

    public readonly ComputedStyle Style;
    public readonly BoxPainter.BorderWidths Border;
    public readonly bool HasSpacing;
    public readonly Element Element;
    public readonly Element? Owner;
    public readonly int Box, Depth;
    public readonly InlineBoxMetrics Metrics;
    /// <summary>The direction the element's <c>direction</c> property declares.</summary>
    public readonly bool RightToLeft;
    /// <summary>
    /// An open edge contributes no gap, so StartEdge or EndEdge is 0 on that side whatever the
    /// metrics say.
    /// </summary>
    public readonly bool OpenStart, OpenEnd;

    public InlineDecoration(Element element, Element? owner, int box, int depth,
            ComputedStyle style, in BoxPainter.BorderWidths border,
            float basis, bool openStart, bool openEnd) {
        Element = element; Owner = owner; Box = box; Depth = depth;
        Style = style; Border = border;
        // Metrics depend on the basis, while HasSpacing and RightToLeft depend on style and border
        // alone. That is why the copy constructor can carry those two over unchanged when
        // WithBasis swaps the metrics.
        Metrics = Resolve(style, border, basis);
        HasSpacing = HasSpacingOf(style, border);
        RightToLeft = style.Direction == CssDirection.Rtl;
        OpenStart = openStart; OpenEnd = openEnd;
    }

    /// <summary>
    /// Copies every field except the metrics and the trailing openness, the only two things
    /// WithOpenEnd and WithBasis vary.
    /// </summary>
    private InlineDecoration(in InlineDecoration decoration, in InlineBoxMetrics metrics, bool openEnd) {
        Element = decoration.Element; Owner = decoration.Owner;
        Box = decoration.Box; Depth = decoration.Depth;
        Style = decoration.Style; Border = decoration.Border;
        Metrics = metrics; HasSpacing = decoration.HasSpacing;
        RightToLeft = decoration.RightToLeft;
        OpenStart = decoration.OpenStart; OpenEnd = openEnd;
    }

    /// <summary>Gap behind the first glyph or frame it wraps, in the run's own direction.</summary>
    public float StartEdge => OpenStart ? 0 : (RightToLeft ? Metrics.Right : Metrics.Left);

    /// <summary>Gap anticipated after the last glyph or frame it wraps, in the run's own direction.</summary>
    public float EndEdge => OpenEnd ? 0 : (RightToLeft ? Metrics.Left : Metrics.Right);

    /// <summary>This box with its trailing edge left open.</summary>
    public InlineDecoration WithOpenEnd() => new(this, Metrics, true);

    /// <summary>This box resolved against a paragraph width other than the column's own.</summary>
    public InlineDecoration WithBasis(float basis) => new(this, Resolve(Style, Border, basis), OpenEnd);

    /// <summary>The edges, for a <see cref="TextLayout.LineFragments"/> query.</summary>
    public InlineBoxEdges Edges => new(StartEdge, EndEdge);

    /// <summary>Same element, same edges.</summary>
    public bool Same(in InlineDecoration o) =>
            Element == o.Element && Owner == o.Owner
            && Box == o.Box && Depth == o.Depth
            && Metrics.Equals(o.Metrics)
            && RightToLeft == o.RightToLeft
            && OpenStart == o.OpenStart && OpenEnd == o.OpenEnd;

    /// <summary>
    /// Vertical margins are never resolved. Margins keep their sign, so a negative margin narrows
    /// the gap, but padding is floored at zero. Example: padding-left 10% against a basis of 300
    /// gives 30, and padding -4px gives 0.
    /// </summary>
    private static InlineBoxMetrics Resolve(ComputedStyle cs, in BoxPainter.BorderWidths border, float basis) {
        return new InlineBoxMetrics(
                marginLeft: Length(cs.MarginLeft, basis),
                marginRight: Length(cs.MarginRight, basis),
                border: border,
                paddingTop: Padding(cs.PaddingTop, basis),
                paddingRight: Padding(cs.PaddingRight, basis),
                paddingBottom: Padding(cs.PaddingBottom, basis),
                paddingLeft: Padding(cs.PaddingLeft, basis));
    }

    /// <summary>
    /// Whether a decoration with these styles and border widths has any
    /// geometric metric — the catch-all for a default configuration,
    /// which has none.
    /// </summary>
    public static bool HasSpacingOf(ComputedStyle style, in BoxPainter.BorderWidths border) =>
            !border.IsZero
            || NonZero(style.MarginLeft) || NonZero(style.MarginRight)
            || NonZero(style.PaddingTop) || NonZero(style.PaddingRight)
            || NonZero(style.PaddingBottom) || NonZero(style.PaddingLeft);

    /// <summary>
    /// A margin such as auto is neither a length nor a percentage, so it never counts as spacing.
    /// </summary>
    private static bool NonZero(SizeValue v) => v.IsLengthPercentage && NonZero(v.Value);

    /// <summary>
    /// Any calc expression counts as non-zero without being evaluated. HasSpacing can therefore be
    /// true while every resolved metric is 0.
    /// </summary>
    private static bool NonZero(LengthPercentage v) =>
            v.Calc != null || v.Length != 0 || (v.HasPercentage && v.Percentage != 0);

    /// <summary>
    /// An inline-box metric, resolved against the given basis; a margin that
    /// is not a length or percentage is no gap, and an expression that
    /// evaluated to <c>NaN</c> or infinity is no gap at all rather than one
    /// that poisons every measurement downstream of it.
    /// </summary>
    private static float Length(SizeValue v, float basis) =>
            !v.IsLengthPercentage ? 0 : Length(v.Value, basis);

    private static float Padding(LengthPercentage v, float basis) => Math.Max(0, Length(v, basis));

    /// <summary>
    /// A non-finite result becomes 0 and a finite one is clamped to plus or minus 1e6. For example,
    /// 2e7 resolves to 1e6.
    /// </summary>
    private static float Length(LengthPercentage v, float basis) {
        float resolved = v.Resolve(basis);
        return float.IsNaN(resolved) || float.IsInfinity(resolved)
                ? 0 : Math.Clamp(resolved, -1e6f, 1e6f);
    }

    /// <summary>
    /// Whether the box's metrics change with the paragraph width, so their
    /// contribution to the measurement must be recomputed when that width
    /// moves rather than captured by its shaping configuration once.
    /// </summary>
    public static bool HasPercentage(ComputedStyle cs) =>
            (cs.MarginLeft.IsLengthPercentage && !cs.MarginLeft.Value.IsFixed)
            || (cs.MarginRight.IsLengthPercentage && !cs.MarginRight.Value.IsFixed)
            || !cs.PaddingTop.IsFixed || !cs.PaddingRight.IsFixed
            || !cs.PaddingBottom.IsFixed || !cs.PaddingLeft.IsFixed;
}

/// <summary>
/// One strip of a decoration, in content coordinates: <paramref name="border"/>
/// is the fragment's share of the element's border box — background and
/// outline — and <paramref name="strip"/> the part of it the background and
/// image cover.<br/>
/// With the element block-level the strip is the border box itself; decorated,
/// its vertical span is the line height.
/// </summary>
internal readonly struct InlineDecorationFragment {
    public readonly Rect Border, Strip;
    public readonly bool LeftClosed, RightClosed;
    /// <summary>The corner curve may continue into a drawn gap at this end.</summary>
    public readonly bool ExtendLeft, ExtendRight;

    public InlineDecorationFragment(Rect border, Rect strip,
            bool leftClosed, bool rightClosed, bool extendLeft, bool extendRight) {
        Border = border; Strip = strip;
        LeftClosed = leftClosed; RightClosed = rightClosed;
        ExtendLeft = extendLeft; ExtendRight = extendRight;
    }
}

/// <summary>
/// The geometry of one inline decoration's fragments and the layout it
/// was measured against.<br/>
/// Cached by the layout's identity rather than left null-or-empty in
/// the element's slot, so a full clear, which empties every chain,
/// stops counting as a fresh pass.
/// </summary>
internal sealed class InlineDecorationGeometry {
    /// <summary>
    /// These are null before the first measurement and again after Invalidate.
    /// </summary>
    public TextLayout Layout = null!;
    public InlineDecoration[] Decorations = null!;
    /// <summary>
    /// Width becomes NaN, which compares unequal to every width, so the next width comparison
    /// always misses and the geometry is measured again.
    /// </summary>
    public void Invalidate() {
        Layout = null!;
        Width = float.NaN;
        Decorations = null!;
        Fragments.Clear();
    }
    public float Width = float.NaN;
    public readonly List<InlineDecorationFragment> Fragments = [];
    /// <summary>
    /// Starts an empty array rather than null, so it can be read before any measurement.
    /// </summary>
    public int[] Starts = [];
}
