using System;
using System.Collections.Generic;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Layout;
using JalleDor.Text;

namespace JalleDor.UI;

internal sealed class TextParagraph : InlineContentMeasure
{
    // Headroom added to the wrap width so that a layout re-laid at its own measured width
    // does not rewrap because of float rounding.
    internal const float WidthSlack = 0.01f;

    private TextLayout _layout;

    // Unstyled layout: the product before first-line styling is applied. The live layout
    // is derived from this one, and the intrinsic probes measure it.
    private TextLayout _plain;

    // Cold state, allocated only once a rarely used feature opts in.
    private TextParagraphRare _rare;

    internal ComputedStyle LastBuiltStyle;

    // Upper bound for the cached layout variants per paragraph.
    private const int MaxVariants = 4;

    public TextParagraph(TextLayout layout, bool isEmpty)
    {
        _layout = _plain = layout;
        IsEmpty = isEmpty;
    }

    private TextParagraphRare Rare => _rare ??= new TextParagraphRare();

    // True once any of the rarely used state has been allocated.
    internal bool HasRareState => _rare != null;

    public TextLayout Layout
    {
        get => _layout;
        // Setting replaces the live and the unstyled product together.
        set => _layout = _plain = value;
    }
    // The unstyled product the live layout was derived from.
    public TextLayout PlainLayout => _plain;

    // ::first-line styling applied on top of the unstyled product. Null on paragraphs
    // without a styled first line.
    public FirstLineStyler FirstLine
    {
        get => _rare?.FirstLine;
        // A null value is stored only into existing rare state, so clearing a feature never
        // allocates it.
        set { if (_rare != null || value != null) Rare.FirstLine = value; }
    }

    private TextLayout Styled(TextLayout plain, float width)
    {
        var fl = _rare?.FirstLine;
        return fl == null ? plain : fl.Apply(plain, width);
    }

    // Re-derives the live layout from the unstyled product at the given width. Returns
    // whether the live layout changed.
    public bool ApplyFirstLine(float width)
    {
        TextLayout styled = Styled(_plain, width);
        // Styled returns plain itself when there is no styler. "Changed" therefore means a
        // different layout object, not different content.
        if (ReferenceEquals(styled, _layout)) return false;
        _layout = styled;
        return true;
    }
    public bool IsEmpty { get; set; }

    // Largest font size in this run.
    public float MaxFontSize { get; set; }

    // Measures with zero width, laid out without wrapping.
    public bool FixedInlineSize { get; set; }

    public override Size Measure(LayoutNode node, in MeasureConstraints constraints)
    {
        if (IsEmpty) return default;
        TextLayout t = Layout;
        if (FixedInlineSize)
        {
            // Lays out on a single unwrapped line. Only the height is reported; the width is
            // always 0.
            t.Layout(float.PositiveInfinity);
            return new Size(0f, t.Height);
        }
        AvailableSpace width = constraints.Width;
        switch (width.Kind)
        {
            case AvailableSpaceKind.Definite:
                t = Styled(At(width.Value), width.Value);
                // Lays out with the slack but clamps the reported width, so the slack never widens
                // the box. For example, width 200 lays out at 200.01 and reports at most 200.
                t.Layout(width.Value + WidthSlack);
                return new Size(Math.Min(t.Width, width.Value), t.Height);
            case AvailableSpaceKind.MinContent:
            {
                // Percentage edges resolve against 0 for intrinsic sizing. The min-content width
                // is taken from the styled layout, which is then laid at that width to get the
                // height. For example, a min of 42 lays out at 42.01.
                TextLayout basis = At(0f);
                float min = Styled(basis, 0f).MinIntrinsicWidth;
                t = Styled(basis, min);
                t.Layout(min + WidthSlack);
                return new Size(min, t.Height);
            }
            default:
                // Max-content also resolves percentage edges against 0 but lays out without
                // wrapping.
                t = Styled(At(0f), float.PositiveInfinity);
                t.Layout(float.PositiveInfinity);
                return new Size(t.MaxIntrinsicWidth, t.Height);
        }
    }

    public override float GetBaseline(LayoutNode node, Size contentSize)
    {
        // NaN reports "no baseline" for an empty paragraph.
        if (IsEmpty) return float.NaN;
        TextLayout t = Styled(At(contentSize.Width), contentSize.Width);
        t.Layout(contentSize.Width + WidthSlack);
        return t.FirstBaseline;
    }

    public override float GetLastBaseline(LayoutNode node, Size contentSize)
    {
        if (IsEmpty) return float.NaN;
        TextLayout t = Styled(At(contentSize.Width), contentSize.Width);
        t.Layout(contentSize.Width + WidthSlack);
        return t.LastBaseline;
    }

    // Basis the percentage edges were laid at; NaN when there are none.
    public float PercentBasis
    {
        get => _rare?.PercentBasis ?? float.NaN;
        // NaN is stored only into existing rare state.
        private set { if (_rare != null || !float.IsNaN(value)) Rare.PercentBasis = value; }
    }

    public bool HasPercentEdges => _rare is { } r && !float.IsNaN(r.PercentBasis);

    // Unstyled product at a percentage basis: the plain layout unless the paragraph has
    // percentage edges and no atomics.
    private TextLayout At(float basis)
        => !HasPercentEdges || Atomics != null ? _plain : EdgesAt(basis).layout;

    // Retained scene: reflow sink and owning render box.
    public List<RenderBox> ReflowSink
    {
        get => _rare?.ReflowSink;
        set { if (_rare != null || value != null) Rare.ReflowSink = value; }
    }
    public RenderBox Box
    {
        get => _rare?.Box;
        set { if (_rare != null || value != null) Rare.Box = value; }
    }

    public RenderBox[] Atomics => _rare?.Atomics;

    // Store a fresh TextLayout and its atomic inline boxes together. The base sizes are
    // kept as the layout's own placeholder sizes; cached variants are dropped.
    public void SetLayout(TextLayout layout, RenderBox[] atomics, PlaceholderSize[] sizes)
    {
        Layout = layout;
        if (atomics == null || atomics.Length == 0)
        {
            // The rare object is kept but its atomic state is reset. HasAtomics then turns false,
            // and the variant cache cannot return layouts from the old text.
            var rare = _rare;
            if (rare != null)
            {
                rare.Variants?.Clear();
                rare.Atomics = null;
                rare.Base = null;
                rare.BaseSizes = Array.Empty<PlaceholderSize>();
                rare.Leading = 0;
            }
            return;
        }
        var r = Rare;
        r.Variants?.Clear();
        r.Atomics = atomics;
        r.Base = layout;
        r.BaseSizes = sizes ?? new PlaceholderSize[atomics.Length];
        // Slots before the atomics are leading slots. For example, 6 sizes and 4 atomics give
        // Leading 2, and atomic i uses slot 2 + i. With null sizes, Leading is 0.
        r.Leading = r.BaseSizes.Length - atomics.Length;
        // The scratch array is dropped when the slot count changes, so SizesAt allocates one of
        // the new length.
        if (r.SizesScratch != null && r.SizesScratch.Length != r.Leading + atomics.Length)
            r.SizesScratch = null;
    }

    /// <summary>
    /// Base must be set as well, and empty paragraphs never take the atomic path.
    /// </summary>
    private bool HasAtomics => _rare is { Atomics: not null, Base: not null } && !IsEmpty;

    // Where an atomic inline's baseline comes from: its first line box, its last line
    // box, or its bottom margin edge.
    private enum BaselineSource : byte { MarginBottom, First, Last }

    private static BaselineSource SourceOf(RenderBox b)
    {
        // Replaced and unstyled boxes always use the bottom margin edge.
        if (b.Kind == BoxKind.Replaced || b.Style is not { } s) return BaselineSource.MarginBottom;
        switch (s.Display)
        {
            case CssDisplay.InlineTable:
            case CssDisplay.InlineFlex:
            case CssDisplay.InlineGrid:
                return BaselineSource.First;
        }
        // Form controls take their baseline from their value text.
        if (b.Element is InputElement)
            return BaselineSource.First;
        // Boxes with non-visible overflow use the margin bottom instead of their last line box.
        if (s.OverflowX != CssOverflow.Visible || s.OverflowY != CssOverflow.Visible)
            return BaselineSource.MarginBottom;
        return BaselineSource.Last;
    }

    // Layout at a definite width using the atomics' current sizes, with first-line
    // styling applied.
    private TextLayout LayoutAt(InlineLayoutContext ctx, float width)
    {
        var styled = Styled(Variant(SizesAt(ctx, AvailableSpace.Definite(width), false), width), width);
        styled.Layout(width + WidthSlack);
        return styled;
    }

    // Base sizes with the atomic child slots overwritten by fresh measurements. Leading
    // slots keep their base sizes. The returned array is scratch until a variant clones it.
    private PlaceholderSize[] SizesAt(InlineLayoutContext ctx, AvailableSpace width, bool widthOnly)
    {
        var r = _rare;
        var atomics = r.Atomics;
        int lead = r.Leading;
        int n = lead + atomics.Length;
        // Reuses the scratch array when the slot count matches. Its contents are only valid until
        // the next SizesAt call.
        PlaceholderSize[] sizes = r.SizesScratch is { Length: var len } && len == n
            ? r.SizesScratch : r.SizesScratch = new PlaceholderSize[n];
        for (int k = 0; k < lead; k++)
            sizes[k] = r.BaseSizes[k];
        int meas = Math.Min(atomics.Length, ctx.ChildCount);
        for (int i = 0; i < meas; i++)
        {
            BaselineSource src = SourceOf(atomics[i]);
            // Width-only slots need just the outer width; height and baseline are left out.
            InlineChildMetrics m = ctx.MeasureChild(i, width, widthOnly, src == BaselineSource.Last);
            float w = Math.Max(0f, m.OuterWidth);
            if (widthOnly)
                sizes[lead + i] = new PlaceholderSize(w, 0f, float.NaN);
            else
            {
                float bl = src switch
                {
                    BaselineSource.First => m.Baseline,
                    BaselineSource.Last => m.LastBaseline,
                    _ => float.NaN,
                };
                // The baseline is moved by the top margin so it is measured from the margin edge.
                // For example, baseline 12 with margin top 4 gives 16. A missing baseline stays
                // NaN.
                sizes[lead + i] = new PlaceholderSize(w, Math.Max(0f, m.OuterHeight),
                    float.IsNaN(bl) ? float.NaN : bl + m.Margin.Top);
            }
        }
        return sizes;
    }

    private static bool Same(PlaceholderSize[] a, PlaceholderSize[] b)
    {
        if (a.Length != b.Length) return false;
        // float.Equals treats NaN as equal to NaN, so width-only slots and slots without a
        // baseline still match their cached keys.
        for (int i = 0; i < a.Length; i++)
            if (!a[i].Width.Equals(b[i].Width) || !a[i].Height.Equals(b[i].Height) ||
                !a[i].Baseline.Equals(b[i].Baseline)) return false;
        return true;
    }

    // Most-recently-used cache of layout variants keyed by placeholder sizes and percent
    // basis. The base sizes at the laid basis return the base layout directly.
    private TextLayout Variant(PlaceholderSize[] sizes, float basis)
    {
        var r = _rare;
        // Normalises the key. Without percentage edges, or at the laid basis, the basis plays no
        // part, so all such lookups share NaN-keyed entries.
        if (!HasPercentEdges || basis.Equals(r.PercentBasis)) basis = float.NaN;
        // The base layout is returned without taking a cache slot.
        if (float.IsNaN(basis) && Same(sizes, r.BaseSizes))
            return r.Base;
        var vars = r.Variants ??= new List<(PlaceholderSize[], float, TextLayout)>();
        for (int i = 0; i < vars.Count; i++)
        {
            if (vars[i].basis.Equals(basis) && Same(sizes, vars[i].sizes))
            {
                var hit = vars[i];
                if (i > 0) { vars.RemoveAt(i); vars.Insert(0, hit); }
                return hit.layout;
            }
        }
        // The cap keeps the cache from growing without bound when sizes keep changing.
        TextLayout basisL = float.IsNaN(basis) ? r.Base : EdgesAt(basis).layout;
        // Skips WithPlaceholderSizes when the sizes match the base sizes, reusing the basis layout
        // as is.
        var laid = Same(sizes, r.BaseSizes) ? basisL : basisL.WithPlaceholderSizes(sizes);
        // Evicts the tail entry, which is the least recently used one because hits and inserts go
        // to the front.
        if (vars.Count >= MaxVariants) vars.RemoveAt(vars.Count - 1);
        // Clone because sizes is usually the shared scratch array, which the next SizesAt call
        // overwrites in place; storing it directly would corrupt the cache key.
        vars.Insert(0, ((PlaceholderSize[])sizes.Clone(), basis, laid));
        return laid;
    }

    // With atomics: a definite width lays out at that width; intrinsic widths use
    // width-only slot sizes, and the height is skipped on width-only passes.
    public override Size MeasureInline(LayoutNode node, in MeasureConstraints constraints, InlineLayoutContext context)
    {
        if (!HasAtomics) return Measure(node, constraints);
        AvailableSpace left = constraints.Width;
        if (left.IsDefinite)
        {
            TextLayout t = LayoutAt(context, left.Value);
            return new Size(Math.Min(t.Width, left.Value), t.Height);
        }

        // Intrinsic widths use width-only slots at basis 0. The height pass re-measures full sizes
        // at the found width, and is skipped when the context only wants widths.
        PlaceholderSize[] sizes = SizesAt(context, left, widthOnly: true);
        TextLayout basis = Variant(sizes, 0f);
        float w = left.Kind == AvailableSpaceKind.MinContent
            ? Styled(basis, 0f).MinIntrinsicWidth
            : Styled(basis, float.PositiveInfinity).MaxIntrinsicWidth;
        return new Size(w, context.WidthOnly ? 0f : LayoutAt(context, w).Height);
    }

    // Re-lays at the content width so the line breaking matches the measure.
    public override float GetInlineBaseline(LayoutNode node, Size contentSize, InlineLayoutContext context, bool last)
    {
        if (!HasAtomics) return last ? GetLastBaseline(node, contentSize) : GetBaseline(node, contentSize);
        TextLayout t = LayoutAt(context, contentSize.Width);
        return last ? t.LastBaseline : t.FirstBaseline;
    }

    // Re-lays at the final width, assigns each atomic its measured size and places it at
    // its placeholder slot, then stores the layout; a changed layout queues the owning
    // box on the reflow sink.
    public override void ArrangeInline(LayoutNode node, Size contentSize, InlineLayoutContext context)
    {
        if (!HasAtomics) return;
        var r = _rare;
        PlaceholderSize[] sizes = SizesAt(context, AvailableSpace.Definite(contentSize.Width), widthOnly: false);
        TextLayout basis = Variant(sizes, contentSize.Width);
        TextLayout t = Styled(basis, contentSize.Width);
        t.Layout(contentSize.Width + WidthSlack);
        RenderBox[] atomics = r.Atomics;
        int lead = r.Leading;
        // Also bounded by the layout's placeholder count, so GetPlaceholderRect is only asked for
        // slots that exist.
        int meas = Math.Min(Math.Min(atomics.Length, context.ChildCount), t.PlaceholderCount - lead);
        for (int i = 0; i < meas; i++)
        {
            PlaceholderSize os = sizes[lead + i];
            atomics[i].AtomicSize = os;
            Rect rc = t.GetPlaceholderRect(lead + i);
            // Children with a slot are placed there; empty children are placed even
            // without one so their origin is not left stale.
            if (rc != default || (!(os.Width > 0f) && !(os.Height > 0f)))
                context.PlaceChild(i, rc.X, rc.Y);
        }
        // The arranged variant becomes the unstyled product, so later ApplyFirstLine calls derive
        // from it.
        _plain = basis;
        // The owning box is queued only when the live layout object changes, not on every arrange.
        if (!ReferenceEquals(_layout, t))
        {
            _layout = t;
            if (r.Box is { } box) r.ReflowSink?.Add(box);
        }
    }

    public InlineRange[] Ranges
    {
        get => _rare?.Ranges;
        set { if (_rare != null || value != null) Rare.Ranges = value; }
    }
    public InlineDecoration[] Decorations
    {
        get => _rare?.Decorations;
        set { if (_rare != null || value != null) Rare.Decorations = value; }
    }
    internal InlineDecorationGeometry DecorationGeometry
    {
        get => _rare?.DecorationGeometry;
        set { if (_rare != null || value != null) Rare.DecorationGeometry = value; }
    }
    public InlineEffects Effects
    {
        get => _rare?.Effects;
        set { if (_rare != null || value != null) Rare.Effects = value; }
    }

    // Applies the percentage edges at a basis width. Returns whether the decorations or
    // the layout changed.
    public bool ApplyPercentBasis(float width)
    {
        if (!HasPercentEdges) return false;
        (TextLayout layout, InlineDecoration[] decos) = EdgesAt(width);
        // Decorations count as changed only when EdgesAt returns a different array; the cached
        // pair at the same basis does not.
        bool changed = !ReferenceEquals(Decorations, decos);
        Decorations = decos;
        // Atomic paragraphs take their placed layout from the variant cache.
        if (Atomics == null && !ReferenceEquals(_plain, layout))
        {
            // The setter replaces both live and unstyled layouts, so first-line styling must be
            // reapplied afterwards.
            Layout = layout;
            ApplyFirstLine(width);
            changed = true;
        }
        return changed;
    }

    // Records the basis the current decorations were laid at; NaN (or no decorations)
    // turns percentage edges off.
    public void SetPercentEdges(float basis)
    {
        // Turning percentage edges off never allocates the rare state.
        if (_rare == null && float.IsNaN(basis)) return;
        var r = Rare;
        // Cached edge variants were derived from the old base and decorations, so they are
        // dropped.
        r.EdgeVariants?.Clear();
        // Without decorations there is nothing to rebase, so percentage edges stay off whatever
        // the basis.
        r.PercentBasis = r.Decorations == null ? float.NaN : basis;
        bool over = !float.IsNaN(r.PercentBasis);
        // Atomic paragraphs rebase the atomic base layout; others rebase the unstyled one.
        r.EdgeBase = over ? (r.Atomics != null ? r.Base : _plain) : null;
        r.EdgeDecos = over ? r.Decorations : null;
    }

    // Effective (layout, decorations) pair at a basis, cached most-recently-used and
    // bounded like the layout variants.
    private (TextLayout layout, InlineDecoration[] decos) EdgesAt(float basis)
    {
        // The laid basis returns the stored pair unchanged.
        var r = _rare;
        if (basis.Equals(r.PercentBasis)) return (r.EdgeBase, r.EdgeDecos);
        var vars = r.EdgeVariants ??= new List<(float, TextLayout, InlineDecoration[])>();
        for (int i = 0; i < vars.Count; i++)
        {
            var v = vars[i];
            if (v.basis.Equals(basis))
            {
                if (i > 0) { vars.RemoveAt(i); vars.Insert(0, v); }
                return (v.layout, v.decos);
            }
        }
        InlineDecoration[] src = r.EdgeDecos;
        var d = new InlineDecoration[src.Length];
        // One entry per inline box. Boxes without a decoration keep default edges.
        var edges = new InlineBoxEdges[r.EdgeBase.InlineBoxCount];
        for (int i = 0; i < src.Length; i++)
        {
            d[i] = src[i].WithBasis(basis);
            // The unsigned compare also rejects negative box indices. When two decorations name
            // the same box, the later one wins.
            if ((uint)d[i].Box < (uint)edges.Length) edges[d[i].Box] = d[i].Edges;
        }
        TextLayout derived = r.EdgeBase.WithInlineBoxEdges(edges);
        // Same bound as MaxVariants.
        const int Cap = 4; // see Variant
        if (vars.Count >= Cap) vars.RemoveAt(vars.Count - 1);
        vars.Insert(0, (basis, derived, d));
        return (derived, d);
    }

    private sealed class TextParagraphRare
    {
        public FirstLineStyler FirstLine;
        public TextLayout EdgeBase;
        public InlineDecoration[] EdgeDecos;
        public List<(float basis, TextLayout layout, InlineDecoration[] decos)> EdgeVariants;
        public RenderBox[] Atomics;
        public TextLayout Base;
        public List<(PlaceholderSize[] sizes, float basis, TextLayout layout)> Variants;
        public List<RenderBox> ReflowSink;
        public RenderBox Box;
        public int Leading;
        public PlaceholderSize[] SizesScratch;
        public InlineRange[] Ranges;
        public InlineDecoration[] Decorations;
        public InlineDecorationGeometry DecorationGeometry;
        public InlineEffects Effects;
        public float PercentBasis = float.NaN;
        public PlaceholderSize[] BaseSizes = Array.Empty<PlaceholderSize>();
    }
}

readonly struct InlineRange
{
    public readonly Element Element;
    public readonly int Start;
    public readonly int End;
    public readonly int Depth;
    public readonly bool Split;
    public readonly int Deco;

    public InlineRange(Element element, int start, int end, int depth, bool split, int deco = -1)
    {
        Element = element;
        Start = start;
        End = end;
        Depth = depth;
        Split = split;
        Deco = deco;
    }

    public InlineRange WithEnd(int end, bool split) => new(Element, Start, end, Depth, split, Deco);
}

// Resolved text decoration of a style: lines, style, color and thickness. Value-equatable
// and hashable so it can be compared and used as a key.
readonly struct DecorationInfo : IEquatable<DecorationInfo>
{
    public DecorationInfo(TextDecorationLine lines, TextDecorationStyle style, Color color, float thickness)
    {
        Lines = lines;
        Style = style;
        Color = color;
        Thickness = thickness;
    }

    public TextDecorationLine Lines { get; }
    public TextDecorationStyle Style { get; }
    public Color Color { get; }
    // NaN = auto; otherwise a resolved, non-negative length.
    public float Thickness { get; }
    public bool IsNone => Lines == TextDecorationLine.None;

    public static DecorationInfo Of(ComputedStyle s)
    {
        CssTextDecorationLine l = s.TextDecorationLine;
        TextDecorationLine lines = TextDecorationLine.None;
        if ((l & CssTextDecorationLine.Underline) != 0) lines |= TextDecorationLine.Underline;
        if ((l & CssTextDecorationLine.Overline) != 0) lines |= TextDecorationLine.Overline;
        if ((l & CssTextDecorationLine.LineThrough) != 0) lines |= TextDecorationLine.LineThrough;
        // No lines yields the default value; Equals and GetHashCode then ignore style, color and
        // thickness.
        if (lines == TextDecorationLine.None) return default;

        TextDecorationStyle style = s.TextDecorationStyle switch
        {
            CssTextDecorationStyle.Dashed => TextDecorationStyle.Dashed,
            CssTextDecorationStyle.Dotted => TextDecorationStyle.Dotted,
            CssTextDecorationStyle.Double => TextDecorationStyle.Double,
            CssTextDecorationStyle.Wavy => TextDecorationStyle.Wavy,
            _ => TextDecorationStyle.Solid,
        };
        // A length resolves against the current font size and is clamped at zero. Any
        // other kind is auto.
        CssDecorationThickness t = s.TextDecorationThickness;
        float thickness = t.Kind == CssDecorationThicknessKind.Length
            ? Math.Max(0f, t.Length.Resolve(s.FontSize))
            : float.NaN;
        return new DecorationInfo(lines, style, s.ResolveColor(s.TextDecorationColor), thickness);
    }

    // Lines are combined; style, color and thickness come from the inner decoration.
    public static DecorationInfo Combine(in DecorationInfo inner, in DecorationInfo outer)
    {
        if (outer.IsNone) return inner;
        if (inner.IsNone) return outer;
        return new DecorationInfo(inner.Lines | outer.Lines, inner.Style, inner.Color, inner.Thickness);
    }

    // Decorations propagated from ancestors: folds the parents' decorations up the
    // chain, stopping at out-of-flow or atomic inline elements. Bounded at 256 levels.
    public static DecorationInfo Propagated(Element start)
    {
        var combined = default(DecorationInfo);
        Element e = start;
        for (int depth = 0; e != null && depth < 256; depth++)
        {
            // Stops when the current element is unstyled, absolutely or fixed positioned, or an
            // atomic inline. Its parent's decoration is then not inherited. The start element's
            // own decoration is never included.
            if (e.Render?.Style is not { } gs
                || gs.Position is CssPosition.Absolute or CssPosition.Fixed
                || gs.Display is CssDisplay.InlineBlock or CssDisplay.InlineTable
                    or CssDisplay.InlineFlex or CssDisplay.InlineGrid)
                break;
            Element parent = e.Parent;
            // An unstyled parent ends the chain.
            if (parent?.Render?.Style is not { } ps) break;
            DecorationInfo d = Of(ps);
            // The accumulated value is passed as the inner decoration, so the nearest decorated
            // ancestor supplies style, color and thickness.
            if (!d.IsNone) combined = Combine(combined, d);
            e = parent;
        }
        return combined;
    }

    /// <summary>
    /// When there are no lines, only Lines is compared, matching the hash of 0.
    /// </summary>
    public bool Equals(DecorationInfo o)
        => Lines == o.Lines &&
           (Lines == TextDecorationLine.None ||
            (Style == o.Style && Color.Equals(o.Color) && Thickness.Equals(o.Thickness)));
    public override bool Equals(object obj) => obj is DecorationInfo o && Equals(o);
    public override int GetHashCode()
        => Lines == TextDecorationLine.None
            ? 0
            : HashCodeCompat.Combine((int)Lines, (int)Style, Color.GetHashCode(), Thickness.GetHashCode());
}
