using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Svg;
using JalleDor.Layout;

namespace JalleDor.UI;

/// <summary>
/// Common machinery for replaced boxes (CSS2.1 §10.3.2): an element whose
/// children are not presented and whose natural size feeds intrinsic box
/// sizing.
/// </summary>
public closed class ReplacedElement : Element, IImageUser
{
    /// <summary>
    /// Width and height size hints from attributes; null when absent.
    /// </summary>
    internal float? HintWidth;
    internal float? HintHeight;
    // Cached hint text. _hintTextValid separates a cached null (no usable hints) from a value not
    // yet computed.
    private string _hintText;
    private bool _hintTextValid;

    /// <summary>Content that sources the natural size. Null: none — nothing renders.</summary>
    internal abstract ReplacedContent GetContent(RenderPipeline pipeline);

    // One measure per element, reused across updates so Update can report whether anything
    // changed.
    internal readonly ReplacedMeasure Measure = new();

    protected ReplacedElement(string tag) : base(tag)
    {
    }

    /// <summary>
    /// Size description shared by layout and the hit-test walk. Subclasses
    /// may return a different layout measure.
    /// </summary>
    internal virtual LayoutMeasure GetLayoutMeasure(RenderPipeline pipeline) => Measure;

    /// <summary>
    /// Whether the element's own used size participates in layout.
    /// </summary>
    internal virtual bool UseReplacedLayout => true;

    /// <summary>
    /// Whether a content-side effect must run on a paint-only pass.
    /// </summary>
    internal virtual bool NeedsSyncOnPaintOnly => false;

    // Only an SvgElement passes its hints into the measure; other subclasses measure from content
    // alone. A null style gives the default aspect-ratio value.
    internal virtual bool UpdateMeasure(RenderPipeline pipeline, ReplacedContent content, ComputedStyle style)
        => Measure.Update(content, this is SvgElement ? HintWidth : null, this is SvgElement ? HintHeight : null,
            style?.AspectRatio ?? default);

    /// <summary>Releases retained content. Does nothing by default.</summary>
    internal virtual void ReleaseContent()
    {
    }

    // With layout true the element is marked for layout and paint; with false only for paint.
    internal void OnContentChanged(bool layout)
    {
        // Intrinsic-size changes reach layout; other content changes only repaint.
        MarkDirty(layout ? ElementDirtyFlags.Layout | ElementDirtyFlags.Paint
                         : ElementDirtyFlags.Paint);
    }

    // Explicit interface implementation that forwards to the same dirtying.
    void IImageUser.OnContentChanged(bool layout) => OnContentChanged(layout);

    private protected void SetHints(float? width, float? height)
    {
        // Unchanged hints return early. Otherwise the cached hint text is invalidated and Style is
        // dirtied, because the hints feed the cascade.
        if (HintWidth == width && HintHeight == height) return;
        HintWidth = width;
        HintHeight = height;
        _hintTextValid = false;
        MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>The presentational-hint width/height declaration block for the
    /// stylesheet cascade (hints are overridable by author CSS). Null when no
    /// hint is set.</summary>
    internal string PresentationalHintText
    {
        get
        {
            // A null result is cached as well; the flag, not the value, decides whether to
            // recompute.
            if (_hintTextValid) return _hintText;
            _hintTextValid = true;
            // Negative, NaN and infinite hints are dropped; valid ones are clamped to 1e7.
            float? w = Valid(HintWidth), h = Valid(HintHeight);
            if (w is null && h is null) return _hintText = null;
            var sb = new System.Text.StringBuilder();
            // Example: hints 300 and 150 give "width:300px;height:150px;aspect-ratio:auto 300 /
            // 150;".
            if (w is { } ww) sb.Append("width:").Append(Format(ww)).Append("px;");
            if (h is { } hh) sb.Append("height:").Append(Format(hh)).Append("px;");
            // The ratio is emitted only when both sides are positive, so it is never zero or
            // infinite.
            if (w is { } rw && h is { } rh && rw > 0 && rh > 0)
                sb.Append("aspect-ratio:auto ").Append(Format(rw)).Append(" / ").Append(Format(rh)).Append(';');
            return _hintText = sb.ToString();
        }
    }

    // Hint sizes: non-negative finite values only, clamped to 1e7.
    private const float MaxSize = 1e7f;

    // NaN fails the pattern and infinity exceeds float.MaxValue, so both become null.
    private static float? Valid(float? v) => v is >= 0 and <= float.MaxValue ? System.Math.Min(v.Value, MaxSize) : null;
    // Invariant culture keeps '.' as the separator, with up to four decimals: 12.5 gives "12.5"
    // and 1/3 gives "0.3333".
    private static string Format(float v) => v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Replaced-element layout measure: natural size plus an optional intrinsic
/// aspect ratio (CSS 2.1 §10.3.2). Natural size, ratio and hints define the
/// default size; Measure applies min/max clamping per node when a ratio exists.
/// </summary>
internal sealed class ReplacedMeasure : LayoutMeasure
{
    /// <summary>
    /// _natural is the intrinsic size after hints; _default is that size after the CSS aspect-ratio
    /// is applied.
    /// </summary>
    private Size _natural, _default;

    /// <summary>
    /// Used ratio after CSS aspect-ratio; null: none.
    /// </summary>
    public float? AspectRatio { get; private set; }

    /// <summary>
    /// Ratio from the natural dimensions or hints, before CSS aspect-ratio.
    /// </summary>
    public float? NaturalRatio { get; private set; }

    /// <summary>
    /// Rebuilds from sizing inputs; returns true when the defining values
    /// changed. CSS aspect-ratio applies unless both hints are given;
    /// tiny/huge ratios collapse to none; degenerate hints (negative,
    /// non-finite) are ignored.
    /// </summary>
    public bool Update(ReplacedContent content, float? hintW, float? hintH, JalleDor.Css.Values.AspectRatioValue cssRatio = default)
    {
        // Degenerate hints: coerce invalid values to null.
        if (hintW is { } hws && !(hws >= 0f && hws <= float.MaxValue)) hintW = null;
        // NaN fails both comparisons, so it is treated as an absent hint.
        if (hintH is { } hhs && !(hhs >= 0f && hhs <= float.MaxValue)) hintH = null;

        Size natural = content?.NaturalSize ?? default;
        float w = Clean(natural.Width), h = Clean(natural.Height);
        // When the content's size defines the ratio, width over height is used; otherwise the
        // content's own ratio applies, which may be null.
        float? natRatio = (w > 0 && h > 0 && (content?.SizeDefinesRatio ?? false)) ? w / h : content?.NaturalRatio;
        float? ratio = natRatio;
        // Both hints replace the natural size, and their ratio wins when both are positive.
        if (hintW is { } ah && hintH is { } bh)
        {
            w = Clean(ah);
            h = Clean(bh);
            if (w > 0 && h > 0) ratio = w / h;
        }
        else if (hintW is { } hw)
        {
            w = Clean(hw);
            // Example: a width hint of 200 with ratio 2 gives height 100. Without a ratio, the
            // natural height is kept.
            h = ratio is > 0 ? w / ratio.Value : h;
        }
        else if (hintH is { } hv)
        {
            h = Clean(hv);
            // Example: a height hint of 50 with ratio 2 gives width 100.
            w = ratio is > 0 ? h * ratio.Value : w;
        }

        // Ratios that are non-positive, infinite, or outside [1e-6, 1e6] become none, so the
        // divisions below stay finite.
        ratio = Sane(ratio);
        var intrinsic = new Size(w, h);
        // When both hints are given, the CSS aspect-ratio is ignored.
        var ratioUsed = (hintW != null && hintH != null) ? ratio : Sane(cssRatio.Resolve(ratio));
        Size content2 = intrinsic;
        if (ratioUsed is { } r)
        {
            // A CSS ratio equal to the natural one keeps the intrinsic size. Otherwise width is
            // kept and height derived: width 100 with ratio 4 gives height 25. Height is used only
            // when width is zero.
            if (ratioUsed == ratio) content2 = intrinsic;
            else if (w > 0) content2 = new Size(w, Clean(w / r));
            else if (h > 0) content2 = new Size(Clean(h * r), h);
        }
        // A change in either size or either ratio reports true.
        bool changed = !intrinsic.Equals(_natural) || !content2.Equals(_default)
                       || ratio != NaturalRatio || ratioUsed != AspectRatio;
        _natural = intrinsic;
        _default = content2;
        NaturalRatio = ratio;
        AspectRatio = ratioUsed;
        return changed;
    }

    private static float? Sane(float? r) => r is { } v && v > 0 && !float.IsInfinity(v) && v <= 1e6f && v >= 1e-6f ? v : null;
    /// <summary>
    /// NaN and negative values become 0; large values are capped at 1e7.
    /// </summary>
    private static float Clean(float v) => float.IsNaN(v) || v < 0 ? 0 : System.Math.Min(v, 1e7f);

    public Size NaturalSize => _natural;
    public Size DefaultSize => _default;

    public override Size Measure(LayoutNode node, in MeasureConstraints constraints)
    {
        // Without a ratio the default size is returned unclamped; the constraints are not
        // consulted.
        if (AspectRatio is null) return _default;
        return Constrain(_default, node.Style);
    }

    /// <summary>
    /// Only absolute lengths and percentage-free calc resolve. Anything else gives NaN, which
    /// Content treats as no limit.
    /// </summary>
    private static float Absolute(Dimension d) => d.Kind switch
    {
        DimensionKind.Length => d.Value,
        DimensionKind.Calc when d.Calc is { HasPercentage: false } c => c.Resolve(0),
        _ => float.NaN,
    };

    /// <summary>
    /// Applies min/max size clamping while preserving the aspect ratio where
    /// possible. Degenerate limits (max under min) resolve to min.
    /// </summary>
    private static Size Constrain(Size size, LayoutStyle s)
    {
        // A NaN or infinite limit becomes the given no-limit value. Otherwise padding and border
        // are subtracted, with a floor of 0.
        float Content(float v, float adj, float none)
            => float.IsNaN(v) || float.IsInfinity(v) ? none : System.Math.Max(0, v - adj);
        float w = size.Width, h = size.Height;
        if (w <= 0 || h <= 0) return size; // nothing to preserve
        float pw = 0, ph = 0;
        if (s.BoxSizing == BoxSizing.BorderBox)
        {
            var p = s.Padding;
            // Under border-box, any non-length padding means the limits cannot be converted to
            // content size, so the size is returned unclamped.
            if (p.Left.Kind != DimensionKind.Length || p.Right.Kind != DimensionKind.Length ||
                p.Top.Kind != DimensionKind.Length || p.Bottom.Kind != DimensionKind.Length)
                return size;
            pw = System.Math.Max(0, p.Left.Value) + System.Math.Max(0, p.Right.Value)
               + System.Math.Max(0, s.Border.Left) + System.Math.Max(0, s.Border.Right);
            ph = System.Math.Max(0, p.Top.Value) + System.Math.Max(0, p.Bottom.Value)
               + System.Math.Max(0, s.Border.Top) + System.Math.Max(0, s.Border.Bottom);
        }
        float minW = Content(Absolute(s.MinWidth), pw, 0), maxW = Content(Absolute(s.MaxWidth), pw, float.PositiveInfinity);
        float minH = Content(Absolute(s.MinHeight), ph, 0), maxH = Content(Absolute(s.MaxHeight), ph, float.PositiveInfinity);
        // Max below min resolves to min.
        if (maxW < minW) maxW = minW;
        if (maxH < minH) maxH = minH;
        bool wBig = w > maxW, wSmall = w < minW, hBig = h > maxH, hSmall = h < minH;
        if (!(wBig || wSmall || hBig || hSmall)) return size;
        // Both sides too large: the smaller factor wins. Example: 400x200 with max 200x200 has
        // factors 0.5 and 1, giving 200x100.
        if (wBig && hBig)
            return maxW / w <= maxH / h ? new Size(maxW, System.Math.Max(minH, maxW * h / w)) : new Size(System.Math.Max(minW, maxH * w / h), maxH);
        // Both sides too small: the larger factor wins. Example: 50x100 with min 100x100 has
        // factors 2 and 1, giving 100x200, then capped by max height.
        if (wSmall && hSmall)
            return minW / w <= minH / h ? new Size(System.Math.Min(maxW, minH * w / h), minH) : new Size(minW, System.Math.Min(maxH, minW * h / w));
        // Limits pull in opposite directions, so the ratio cannot be kept and both limits apply.
        if (wSmall && hBig) return new Size(minW, maxH);
        if (wBig && hSmall) return new Size(maxW, minH);
        // Single-axis violation: the other axis is scaled proportionally, then clamped to its own
        // limit.
        if (wBig) return new Size(maxW, System.Math.Max(maxW * h / w, minH));
        if (wSmall) return new Size(minW, System.Math.Min(minW * h / w, maxH));
        if (hBig) return new Size(System.Math.Max(maxH * w / h, minW), maxH);
        return new Size(System.Math.Min(minH * w / h, maxW), minH);
    }

    /// <summary>
    /// Replaced content advertises no baseline.
    /// </summary>
    public override float GetBaseline(LayoutNode node, Size contentSize) => float.NaN;
}
