/*
 * Paints, measures and hit-tests the boxes and outlines of inline elements laid out inside a text
 * paragraph, and manages nested effect groups for inline content with opacity, a non-url filter, a
 * blend mode or isolation. Fragment geometry comes from DecorationGeometry: the fragments of
 * decoration i are Fragments[Starts[i]] up to Starts[i + 1], and each method builds that geometry
 * only once something needs it. BeginInlineGroup and EndInlineGroup record groups into _segGroups
 * while segments are collected, and UpdateEffects turns them into an InlineEffects record of text
 * breaks plus segment, decoration and atomic labels. PaintInlineGroup then pushes one layer per
 * group and paints only what carries that group's label before recursing into child groups. Filter
 * chains of atomics are kept in _inlineFilterAtomics so their ink can be widened.
 */
using System;
using System.Collections.Generic;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Imaging;
using JalleDor.Scene;
using JalleDor.Svg;
using JalleDor.Text;
using System.Runtime.InteropServices;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Opt-in composited layer-scene export. When switched off, the retained
    /// layer tree, scene frame, scene diff and layer tree result are released.
    /// </summary>
    public bool BuildLayerTree
    {
        get => _buildLayerTree;
        set
        {
            // Assigning the current value returns here, so the retained scene state survives a
            // redundant set.
            if (_buildLayerTree == value) return;
            _buildLayerTree = value;
            // Only switching off releases anything; switching on just sets the flag and leaves the
            // four references null until a new tree is built.
            if (!value)
            {
                _layerTree = null;
                _sceneFrame = null;
                _lastSceneDiff = null;
                _lastLayerTreeResult = null;
            }
        }
    }

    /// <summary>
    /// The most recently described composited layer tree (null when
    /// <see cref="BuildLayerTree"/> is false or before a tree was described).
    /// </summary>
    public JalleDor.Scene.LayerDescription LayerDescriptionTree => _layerTree;

    /// <summary>
    /// True when the style paints something for the box itself: any box shadow or background image,
    /// a background colour that does not resolve to transparent, or at least one border side with
    /// positive width and a style other than none or hidden. Outlines are not counted here.
    /// </summary>
    private static bool PaintsInlineBox(ComputedStyle s)
    {
        static bool VisibleBorder(float width, CssLineStyle style) =>
            width > 0 && style != CssLineStyle.None && style != CssLineStyle.Hidden;

        if (!s.BoxShadow.IsNone || !s.BackgroundImage.IsNone) return true;
        if (!s.ResolveColor(s.BackgroundColor).IsTransparent) return true;
        var top = VisibleBorder(s.BorderTopWidth, s.BorderTopStyle);
        var right = VisibleBorder(s.BorderRightWidth, s.BorderRightStyle);
        var bottom = VisibleBorder(s.BorderBottomWidth, s.BorderBottomStyle);
        var left = VisibleBorder(s.BorderLeftWidth, s.BorderLeftStyle);
        return top || right || bottom || left;
    }

    /// <summary>
    /// An outline paints only when its style is neither none nor hidden and its width is positive.
    /// </summary>
    private static bool PaintsInlineOutline(ComputedStyle s) =>
        s.OutlineStyle is not (CssLineStyle.None or CssLineStyle.Hidden) &&
        s.OutlineWidth > 0;

    /// <summary>
    /// Conservative distance that outer box shadows can reach past the border box: for each
    /// non-inset shadow, |offsetX| + |offsetY| + blur + max(0, spread), keeping the largest. For
    /// example, offset (3, -4), blur 5 and spread -2 give 3 + 4 + 5 + 0 = 12. Inset shadows draw
    /// inside the box and are skipped.
    /// </summary>
    private static float ShadowReach(ComputedStyle s)
    {
        var reach = 0f;
        if (!s.BoxShadow.IsNone)
            foreach (var shadow in s.BoxShadow.Shadows)
                if (!shadow.Inset)
                    reach = MathF.Max(reach,
                        MathF.Abs(shadow.OffsetX) + MathF.Abs(shadow.OffsetY) +
                        shadow.Blur + MathF.Max(0, shadow.Spread));
        // NaN and infinity fail this pattern and become 1E6, so callers always get a finite,
        // non-negative margin.
        return reach is >= 0 and < float.PositiveInfinity ? reach : 1E6f;
    }

    private static float OutlineReach(ComputedStyle s)
    {
        if (!PaintsInlineOutline(s)) return 0f;
        // The offset is taken as an absolute value, so an inward offset widens the reach just like
        // an outward one; offset -3 with width 2 gives 5.
        var reach = MathF.Abs(s.OutlineOffset.Resolve(0)) + s.OutlineWidth;
        return reach is >= 0 and < float.PositiveInfinity ? reach : 1E6f;
    }
    /// <summary>
    /// Snaps every edge of the rectangle.
    /// </summary>
    private Rect SnapRect(Rect r) =>
        Rect.FromLTRB(Snap(r.Left), Snap(r.Top), Snap(r.Right), Snap(r.Bottom));

    /// <summary>
    /// Paints background, border and shadow for every fragment of each decorated inline element in
    /// the paragraph. When labels is given, only decorations whose label equals label are painted,
    /// which lets an effect group paint just its own boxes. The Save and Translate to origin happen
    /// lazily on the first fragment that paints, and the final Restore matches them.
    /// </summary>
    private void PaintInlineBoxes(
        RenderBox b, TextParagraph para, Point origin, int[] labels = null, int label = -1)
    {
        var decos = para.Decorations;
        // Without decorations or a drawing context there is nothing to paint.
        if (decos is not { Length: > 0 } || _dc is not { } dc) return;
        InlineDecorationGeometry geometry = null;
        var clipped = false;
        Rect localCull = default;
        for (var i = 0; i < decos.Length; i++)
        {
            if (labels != null && labels[i] != label) continue;
            ref readonly var deco = ref decos[i];
            var box = deco.Element.Render;
            if (box is not { Style: { } style } ||
                style.Visibility != CssVisibility.Visible ||
                !PaintsInlineBox(style)) continue;
            // Geometry is built on the first decoration that actually paints and is reused for the
            // rest.
            geometry ??= DecorationGeometry(para, b.ContentWidth);
            var first = geometry.Starts[i];
            var last = geometry.Starts[i + 1];
            // Equal start and end means the decoration produced no fragment on any line.
            if (first == last) continue;
            var images = BackgroundImagesFor(box, style);
            if (images != null && images.NotePainted()) _paintSideEffectSerial++;
            if (!clipped)
            {
                clipped = true;
                dc.Save();
                dc.Translate(origin.X, origin.Y);
                // The cull rectangle is moved into the same paragraph-local space as the
                // translated context.
                localCull = _cull.Offset(-origin.X, -origin.Y);
            }
            var borders = BoxPainter.GetBorderWidths(style, _scale);
            var metrics = deco.Metrics;
            // Clip margin around closed fragment sides: shadow reach plus one pixel, so outer
            // shadows are not cut off by the fragment clip below.
            var clip = ShadowReach(style) + 1f;
            var temporal = BoxPainter.HasTextClip(style);
            // For text-clipped backgrounds, the layout, box and text range are kept in fields so
            // this painter, passed through WithTextMask, can draw the glyph mask. The unsigned
            // compare also rejects a negative box index, and the range stays default when the
            // index is out of range.
            if (temporal)
            {
                _inlineMaskLayout = para.Layout;
                _inlineMaskBox = box;
                _inlineMaskRange = (uint)deco.Box < (uint)para.Layout.InlineBoxCount
                    ? para.Layout.GetInlineBoxRange(deco.Box)
                    : default;
            }
            for (var f = first; f < last; f++)
            {
                var fragment = geometry.Fragments[f];
                var border = SnapRect(fragment.Border);
                var strip = SnapRect(fragment.Strip);
                // A fragment broken across lines gets its strip stretched past the open edge by
                // the wider horizontal border plus the largest corner radius plus one, so that
                // side's border and rounded corners land outside the clip. For example, borders 2
                // and 4 with radius 6 stretch the strip by 4 + 6 + 1 = 11.
                if (fragment.ExtendLeft || fragment.ExtendRight)
                {
                    var largestBorder = MathF.Max(borders.Left, borders.Right);
                    var shape = BoxPainter.OuterShape(style, strip);
                    var extend = largestBorder + MaxRadius(shape) + 1f;
                    strip = Rect.FromLTRB(
                        fragment.ExtendLeft ? strip.Left - extend : strip.Left,
                        strip.Top,
                        fragment.ExtendRight ? strip.Right + extend : strip.Right,
                        strip.Bottom);
                }
                // The content rectangle is measured from 0,0 of the strip: borders plus padding
                // inset the left and top, and strip width and height minus right and bottom
                // borders and padding give the far edges.
                var content = Rect.FromLTRB(
                    borders.Left + metrics.PaddingLeft,
                    borders.Top + metrics.PaddingTop,
                    strip.Width - borders.Right - metrics.PaddingRight,
                    strip.Height - borders.Bottom - metrics.PaddingBottom);
                var viewport = new Rect(0, 0, _viewport.Width, _viewport.Height);
                // The viewport, shifted by the negative origin, becomes the background root in
                // paragraph-local space.
                var fragmentRoot = viewport.Offset(-origin.X, -origin.Y);
                var bg = new BackgroundContext(
                    content, images,
                    localCull, null, fragmentRoot,
                    default, false);
                if (BoxPainter.HasFixedAttachment(style))
                {
                    _fixedBackgroundSerial++;
                    _absoluteContentSerial++;
                }
                if (temporal) bg = bg.WithTextMask(this, box);
                // A clip is needed when either side is open or when snapping or stretching made
                // the strip differ from the border rectangle. Closed sides and top and bottom are
                // widened by the shadow margin. Open sides clip exactly at the border edge, which
                // cuts away the stretched part.
                var clipped2 = !fragment.LeftClosed || !fragment.RightClosed ||
                    strip != border;
                if (clipped2)
                {
                    dc.Save();
                    dc.ClipRect(Rect.FromLTRB(
                        fragment.LeftClosed ? border.Left - clip : border.Left,
                        border.Top - clip,
                        fragment.RightClosed ? border.Right + clip : border.Right,
                        border.Bottom + clip));
                }
                BoxPainter.PaintBox(
                    dc, style, strip, _scale, skipBackgroundColor: false, bg);
                if (clipped2) dc.Restore();
            }
            // The mask fields are cleared after each decoration, so a later text-mask paint cannot
            // pick up this decoration's layout or box.
            _inlineMaskLayout = null;
            _inlineMaskBox = null;
        }
        if (clipped) dc.Restore();
    }

    /// <summary>
    /// Largest horizontal corner radius of the four corners; used to push rounded ends out of the
    /// visible strip.
    /// </summary>
    private static float MaxRadius(in RoundRect r) =>
        MathF.Max(
            MathF.Max(r.TopLeft.Width, r.TopRight.Width),
            MathF.Max(r.BottomRight.Width, r.BottomLeft.Width));

    /// <summary>
    /// True as soon as any decoration's element style paints an outline; visibility is not checked
    /// here.
    /// </summary>
    private static bool HasInlineOutlines(TextParagraph para)
    {
        var decorations = para.Decorations;
        if (decorations is null) return false;
        foreach (var decoration in decorations)
            if (decoration.Element.Render?.Style is { } style &&
                PaintsInlineOutline(style))
                return true;
        return false;
    }

    /// <summary>
    /// Paints outlines for each fragment of decorated inline elements, optionally limited to one
    /// effect-group label as in PaintInlineBoxes. A non-zero _suppress, raised by zero-opacity
    /// groups, skips all drawing.
    /// </summary>
    private void PaintInlineOutlines(
        RenderBox b, int[] labels = null, int label = -1)
    {
        if (_suppress != 0 || _dc is not { } dc) return;
        if (b.Paragraph is not { IsEmpty: false } para) return;
        var decorations = para.Decorations;
        if (decorations is not { Length: > 0 }) return;
        // An anonymous text box has no style of its own, so visibility is taken from its parent
        // element.
        var style = b.Kind == BoxKind.AnonymousText
            ? (b.Element.Parent as Element)?.Render?.Style
            : b.Style;
        if (style is null || style.Visibility != CssVisibility.Visible) return;
        var origin = ContentOrigin(b);
        InlineDecorationGeometry geometry = null;
        var translated = false;
        for (var i = 0; i < decorations.Length; i++)
        {
            if (labels != null && labels[i] != label) continue;
            var inlineStyle = decorations[i].Element.Render?.Style;
            if (inlineStyle is not { Visibility: CssVisibility.Visible } ||
                !PaintsInlineOutline(inlineStyle)) continue;
            geometry ??= DecorationGeometry(para, b.ContentWidth);
            for (var f = geometry.Starts[i]; f < geometry.Starts[i + 1]; f++)
            {
                if (!translated)
                {
                    translated = true;
                    dc.Save();
                    dc.Translate(origin.X, origin.Y);
                }
                var fragment = geometry.Fragments[f];
                // A side left open by a line break is drawn square instead of rounded.
                BoxPainter.PaintOutline(
                    dc, inlineStyle, SnapRect(fragment.Border), _scale,
                    squareLeft: !fragment.LeftClosed,
                    squareRight: !fragment.RightClosed);
            }
        }
        if (translated) dc.Restore();
    }

    /// <summary>
    /// Footprint of every fragment of an inline element that paints a box or
    /// an outline, widened by its shadow and outline reach, expressed in
    /// parent-content coordinates.
    /// </summary>
    private Rect InlineDecorationInk(RenderBox b, TextParagraph para)
    {
        var decos = para.Decorations;
        if (decos is not { Length: > 0 }) return default;
        // Box shadows count only when PaintsInlineBox holds, while outline reach counts on its
        // own. Each snapped fragment is inflated by the larger reach plus one: a shadow reach of
        // 12 and an outline reach of 5 inflate by 13.
        var origin = ContentOrigin(b);
        InlineDecorationGeometry geometry = null;
        var result = default(Rect);
        for (var i = 0; i < decos.Length; i++)
        {
            var style = decos[i].Element.Render?.Style;
            if (style is null) continue;
            var shadow = PaintsInlineBox(style);
            var outline = PaintsInlineOutline(style);
            if (!shadow && !outline) continue;
            var reach = MathF.Max(
                shadow ? ShadowReach(style) : 0,
                OutlineReach(style)) + 1f;
            geometry ??= DecorationGeometry(para, b.ContentWidth);
            for (var f = geometry.Starts[i]; f < geometry.Starts[i + 1]; f++)
            {
                var parentBorder = SnapRect(geometry.Fragments[f].Border)
                    .Offset(origin.X, origin.Y);
                result = Union(result, parentBorder.Inflate(reach));
            }
        }
        return result;
    }

    /// <summary>
    /// For a range tied to a decoration with geometry, returns the union of that decoration's
    /// unsnapped fragment borders offset by ox and oy. Otherwise, including when it has no
    /// fragments, it falls back to the text bounds of the range's offsets.
    /// </summary>
    private Rect InlineRangeRect(
        RenderBox b, TextParagraph para, in InlineRange r, float ox, float oy)
    {
        if (r.Deco >= 0 && para.Decorations is { } decorations &&
            r.Deco < decorations.Length &&
            decorations[r.Deco].Metrics.HasGeometry)
        {
            var geometry = DecorationGeometry(para, b.ContentWidth);
            var first = geometry.Starts[r.Deco];
            var last = geometry.Starts[r.Deco + 1];
            if (first < last)
            {
                var rect = geometry.Fragments[first].Border;
                for (var f = first + 1; f < last; f++)
                    rect = Union(rect, geometry.Fragments[f].Border);
                return new Rect(
                    ox + rect.X, oy + rect.Y, rect.Width, rect.Height);
            }
        }
        return RangeBounds(para.Layout, r.Start, r.End, ox, oy);
    }

    /// <summary>
    /// Hit-tests decorated inline fragments against a paragraph-local point. Only decorations
    /// deeper than the incoming depth are considered, and a hit raises depth, so the deepest
    /// enclosing decoration wins; among equal depths the first hit is kept. Left and top edges are
    /// inclusive and right and bottom edges exclusive. The break leaves only the fragment loop, so
    /// later decorations are still tested.
    /// </summary>
    private Element InlineBoxAt(
        RenderBox pb, TextParagraph para, Point pt, ref int depth)
    {
        var decos = para.Decorations;
        if (decos is not { Length: > 0 }) return null;
        InlineDecorationGeometry geometry = null;
        Element found = null;
        for (var i = 0; i < decos.Length; i++)
        {
            ref readonly var deco = ref decos[i];
            if (deco.Depth <= depth || !deco.Metrics.HasGeometry) continue;
            geometry ??= DecorationGeometry(para, pb.ContentWidth);
            for (var f = geometry.Starts[i]; f < geometry.Starts[i + 1]; f++)
            {
                var border = geometry.Fragments[f].Border;
                if (pt.X >= border.Left && pt.X < border.Right &&
                    pt.Y >= border.Top && pt.Y < border.Bottom)
                {
                    found = deco.Owner;
                    depth = deco.Depth;
                    break;
                }
            }
        }
        return found;
    }
    /// <summary>
    /// A null paragraph or one without decorations has no inline box geometry.
    /// </summary>
    private static bool HasInlineBoxGeometry(TextParagraph para)
    {
        var decorations = para?.Decorations;
        if (decorations == null) return false;
        foreach (var decoration in decorations)
            if (decoration.Metrics.HasGeometry) return true;
        return false;
    }
    /// <summary>
    /// Appends, without clearing result, the parent-content rectangles of every fragment of an
    /// inline element. When the inline root has a flow, each anonymous box that has a box is
    /// searched; otherwise the root itself is searched.
    /// </summary>
    internal void GetInlineFragmentRects(Element inline, List<Rect> result)
    {
        var root = InlineRootOf(inline)?.Render;
        if (root is null || inline.Render is not { Kind: BoxKind.Inline }) return;
        if (root.Flow is { } flow)
        {
            foreach (var anonymous in flow.Anonymous)
                if (anonymous.Render is { } owner && owner.HasBox)
                    AddFragmentRects(owner, inline, result);
            return;
        }
        if (!root.HasBox) return;
        AddFragmentRects(root, inline, result);
    }
    /// <summary>
    /// Builds inspector box-model data for an inline element from its fragments. The border box is
    /// the union of all fragment borders. Padding and content boxes are deflated using the first
    /// matching decoration's metrics, and Deflate clamps each far edge, so the rectangle never
    /// inverts. For example, a border box from 10 to 20 with side borders 3 and 9 yields a padding
    /// box from 13 to max(13, 11) = 13.
    /// </summary>
    internal JalleDor.Diagnostics.Inspection.BoxModelInfo GetInlineBoxModel(Element inline)
    {
        static Rect Deflate(in Rect r, float left, float top, float right, float bottom) =>
            Rect.FromLTRB(
                r.Left + left,
                r.Top + top,
                MathF.Max(r.Left + left, r.Right - right),
                MathF.Max(r.Top + top, r.Bottom - bottom));

        var root = InlineRootOf(inline)?.Render;
        if (root is null || inline.Render is not { Kind: BoxKind.Inline } ||
            inline.IsTextNode) return null;
        var fragments = new List<JalleDor.Diagnostics.Inspection.InlineFragmentInfo>();
        InlineDecoration? first = null;
        if (root.Flow is { } flow)
        {
            foreach (var anonymous in flow.Anonymous)
                if (anonymous.Render is { } owner && owner.HasBox)
                    AddInlineBoxFragments(owner, inline, fragments, ref first);
        }
        else if (root.HasBox)
        {
            AddInlineBoxFragments(root, inline, fragments, ref first);
        }
        // Null when the element has no fragment in any searched paragraph.
        if (fragments.Count == 0) return null;
        var border = fragments[0].Border;
        for (var i = 1; i < fragments.Count; i++)
            border = Union(border, fragments[i].Border);
        var metrics = first?.Metrics ?? default;
        // Inline margins only widen the box along the inline axis.
        var margin = Rect.FromLTRB(
            border.Left - metrics.MarginLeft, border.Top,
            border.Right + metrics.MarginRight, border.Bottom);
        var paddingBox = Deflate(border, metrics.BorderLeft, metrics.BorderTop, metrics.BorderRight, metrics.BorderBottom);
        var content = Deflate(paddingBox, metrics.PaddingLeft, metrics.PaddingTop, metrics.PaddingRight, metrics.PaddingBottom);
        // In right-to-left text the start and end values are taken from the opposite sides.
        var rightToLeft = first?.RightToLeft ?? false;
        return new JalleDor.Diagnostics.Inspection.BoxModelInfo(margin, border, paddingBox, content)
        {
            InlineFragments = fragments,
            InlineStart = rightToLeft ? metrics.Right : metrics.Left,
            InlineEnd = rightToLeft ? metrics.Left : metrics.Right,
        };
    }
    /// <summary>
    /// Lays the paragraph out at the same content width plus 0.01 used by the painting paths, so
    /// the rectangles match the painted line breaks. Ranges tied to a decoration with geometry add
    /// their fragment borders; other ranges add one selection rectangle per line from the text
    /// layout.
    /// </summary>
    private void AddFragmentRects(RenderBox b, Element inline, List<Rect> result)
    {
        var para = b.Paragraph;
        if (para is not { IsEmpty: false } || para.Ranges is not { } ranges) return;
        var layout = para.Layout;
        layout.Layout(b.ContentWidth + 0.01f);
        var origin = ContentOrigin(b);
        float ox = origin.X, oy = origin.Y;
        foreach (var r in ranges)
        {
            if (r.Element != inline) continue;
            if (r.Deco >= 0 && para.Decorations is { } decorations &&
                r.Deco < decorations.Length &&
                decorations[r.Deco].Metrics.HasGeometry)
            {
                var geometry = DecorationGeometry(para, b.ContentWidth);
                for (var f = geometry.Starts[r.Deco];
                    f < geometry.Starts[r.Deco + 1]; f++)
                {
                    var rect = geometry.Fragments[f].Border;
                    result.Add(new Rect(ox + rect.X, oy + rect.Y, rect.Width,
                        rect.Height));
                }
                continue;
            }
            // _rangeRects is a shared scratch list, cleared before and after use; a range with no
            // characters adds nothing.
            var rects = _rangeRects;
            rects.Clear();
            if (r.End > r.Start)
                layout.GetSelectionRects(new TextRange(r.Start, r.End), rects);
            foreach (var q in rects)
                result.Add(new Rect(ox + q.X, oy + q.Y, q.Width, q.Height));
            rects.Clear();
        }
    }
    /// <summary>
    /// Inline content needs its own group when opacity is below one, a filter without a url is set,
    /// the blend mode is not normal, or isolation is requested. Url filters are excluded here and
    /// in BeginInlineGroup alike.
    /// </summary>
    private static bool IsInlineEffect(ComputedStyle cs) =>
        cs.Opacity < 1f ||
        !cs.Filter.IsNone && !cs.Filter.HasUrl ||
        cs.MixBlendMode != CssBlendMode.Normal ||
        cs.Isolation == CssIsolation.Isolate;

    /// <summary>
    /// Opens a group nested in the current one and makes it current; its end offset, decoration end
    /// and atomic end stay -1 until EndInlineGroup or UpdateEffects fills them. Without a
    /// decoration index, the group starts at the next decoration to be collected. Opacity is
    /// clamped to the range 0 to 1. The returned index must be passed to EndInlineGroup.
    /// </summary>
    private int BeginInlineGroup(
        Element element, ComputedStyle cs, int start, int deco)
    {
        var filter = !cs.Filter.IsNone && !cs.Filter.HasUrl
            ? ToFilter(cs, cs.Filter)
            : null;
        var index = _segGroups.Count;
        _segGroups.Add(new InlineEffectGroup(
            element, _segGroup, start, end: -1,
            decoStart: deco >= 0 ? deco : _segDecos.Count,
            decoEnd: -1, atomicStart: _segAtomics.Count, atomicEnd: -1,
            opacity: float.Clamp(cs.Opacity, 0f, 1f),
            blend: ToBlendMode(cs.MixBlendMode), filter: filter));
        _segGroup = index;
        return index;
    }

    /// <summary>
    /// Closes the group at the text offset end, recording the current decoration and atomic counts
    /// as exclusive ends, and restores its parent as the current group. The struct is rebuilt
    /// because it is stored by value in the list.
    /// </summary>
    private void EndInlineGroup(int index, int end)
    {
        var group = _segGroups[index];
        _segGroups[index] = new InlineEffectGroup(
            group.Element, group.Parent, group.Start, end, group.DecoStart,
            decoEnd: _segDecos.Count, group.AtomicStart,
            atomicEnd: _segAtomics.Count, group.Opacity, group.Blend,
            group.Filter);
        _segGroup = group.Parent;
    }

    /// <summary>
    /// Turns the collected groups into the paragraph's InlineEffects. With no groups, existing
    /// effects are removed and listeners are told only if there were any. Groups left open are
    /// closed at the text length and at the current decoration and atomic counts.
    /// </summary>
    private void UpdateEffects(RenderBox b)
    {
        var para = b.Paragraph;
        var old = para.Effects;
        var groups = _segGroups;
        if (groups.Count == 0)
        {
            _segGroup = -1;
            if (old is null) return;
            para.Effects = null;
            OnEffectsChanged(para, old, null);
            return;
        }
        var spans = groups.ToArray();
        groups.Clear();
        _segGroup = -1;
        int textLength = para.Layout.Text.Length;
        var innerDecos = _segDecos.Count;
        var innerAtomics = _segAtomics.Count;
        for (var i = 0; i < spans.Length; i++)
        {
            ref var g = ref spans[i];
            if (g.End < 0)
                spans[i] = new InlineEffectGroup(
                    g.Element, g.Parent, g.Start, textLength, g.DecoStart,
                    innerDecos, g.AtomicStart, innerAtomics, g.Opacity,
                    g.Blend, g.Filter);
        }
        // Every group start and end strictly inside the text becomes a cut point, and the cuts are
        // sorted and deduplicated in place. For example, groups [0,10) and [4,10) in 20 characters
        // give cuts 10, 4, 10, which become 4, 10 and the segments [0,4), [4,10) and [10,20).
        var cuts = _effectCuts;
        cuts.Clear();
        var filtered = false;
        foreach (ref readonly var g in spans.AsSpan())
        {
            if (g.Start > 0 && g.Start < textLength) cuts.Add(g.Start);
            if (g.End > 0 && g.End < textLength) cuts.Add(g.End);
            if (g.Filter != null) filtered = true;
        }
        cuts.Sort();
        var unique = 0;
        for (var i = 0; i < cuts.Count; i++)
            if (unique == 0 || cuts[i] != cuts[unique - 1])
                cuts[unique++] = cuts[i];
        var breaks = new int[unique];
        for (var i = 0; i < unique; i++) breaks[i] = cuts[i];
        cuts.Clear();
        // Each segment is labelled with the last group containing its start offset. Parents
        // precede their children, so the innermost group wins. Continuing the example, the
        // segments get labels 0, 1 and -1.
        var labels = new int[unique + 1];
        labels.AsSpan().Fill(-1);
        var decorations = para.Decorations?.Length ?? 0;
        var decoLabels = decorations > 0 ? new int[decorations] : null;
        decoLabels?.AsSpan().Fill(-1);
        var atomics = para.Atomics?.Length ?? 0;
        var atomicLabels = atomics > 0 ? new int[atomics] : null;
        atomicLabels?.AsSpan().Fill(-1);
        for (var gi = 0; gi < spans.Length; gi++)
        {
            ref var g = ref spans[gi];
            for (var s = 0; s <= unique; s++)
            {
                var px = s == 0 ? 0 : breaks[s - 1];
                if (px >= g.Start && px < g.End) labels[s] = gi;
            }
            // Decoration and atomic labels follow the same rule: later inner groups overwrite, and
            // ranges are clamped to the array lengths.
            if (decoLabels != null)
            {
                for (var d = System.Math.Max(0, g.DecoStart);
                    d < System.Math.Min(decorations, g.DecoEnd);
                    d++)
                {
                    decoLabels[d] = gi;
                }
            }
            if (atomicLabels != null)
            {
                for (var a = System.Math.Max(0, g.AtomicStart);
                    a < System.Math.Min(atomics, g.AtomicEnd);
                    a++)
                {
                    atomicLabels[a] = gi;
                }
            }
        }
        var fx = new InlineEffects(
            spans, breaks, labels, decoLabels, atomicLabels, filtered);
        para.Effects = fx;
        // Listeners run only when the new effects differ from the old ones.
        if (!fx.Same(old)) OnEffectsChanged(para, old, fx);
    }

    /// <summary>
    /// Refreshes filter chains for atomics that had a chain or carry a label in the old or new
    /// effects, then marks each such element paint-dirty. The stale chain is removed first. A new
    /// chain is stored only when the atomic's group or an ancestor has a filter, ordered from the
    /// innermost group outward.
    /// </summary>
    private void OnEffectsChanged(
        TextParagraph para, InlineEffects old, InlineEffects now)
    {
        var atomics = para.Atomics;
        if (atomics is null) return;
        for (var a = 0; a < atomics.Length; a++)
        {
            var element = atomics[a];
            var changed = _inlineFilterAtomics.Remove(element) ||
                (now is { } n &&
                    a < (n.AtomicLabels?.Length ?? 0) &&
                    n.AtomicLabels![a] >= 0 ||
                    old is { } o &&
                    a < (o.AtomicLabels?.Length ?? 0) &&
                    o.AtomicLabels![a] >= 0);
            if (!changed) continue;
            if (now is { } fx && a < (fx.AtomicLabels?.Length ?? 0) &&
                fx.AtomicLabels![a] >= 0 && fx.HasFilter)
            {
                var count = 0;
                for (var group = fx.AtomicLabels[a];
                    group >= 0; group = fx.Groups[group].Parent)
                {
                    if (fx.Groups[group].Filter is not null) count++;
                }
                if (count > 0)
                {
                    var chain = new JalleDor.Graphics.Filter[count];
                    var write = 0;
                    for (var group = fx.AtomicLabels[a];
                        group >= 0; group = fx.Groups[group].Parent)
                    {
                        if (fx.Groups[group].Filter is { } filter) chain[write++] = filter;
                    }
                    _inlineFilterAtomics[element] = chain;
                }
            }
            element.Element.MarkDirtyQuiet(ElementDirtyFlags.Paint);
        }
    }

    /// <summary>
    /// Drops the filter chains of this paragraph's atomics; this applies only when its effects
    /// contain a filter and the map is not empty.
    /// </summary>
    private void ReleaseInlineEffects(TextParagraph para)
    {
        var effects = para?.Effects;
        if (effects is not { HasFilter: true } ||
            para.Atomics is not { } atomics ||
            _inlineFilterAtomics.Count == 0) return;
        foreach (var atomic in atomics) _inlineFilterAtomics.Remove(atomic);
    }

    /// <summary>
    /// Widens an atomic's ink by each filter in its chain, innermost first. Ink whose width and
    /// height are both zero or less is returned unchanged.
    /// </summary>
    private Rect InflateForInlineGroups(RenderBox b, Rect ink)
    {
        if (!_inlineFilterAtomics.TryGetValue(b, out var chain) ||
            ink.Width <= 0 && ink.Height <= 0) return ink;
        foreach (var filter in chain) ink = InflateForFilter(filter, ink);
        return ink;
    }

    /// <summary>
    /// Finds an atomic's label by searching from cursor and wrapping around, then moves the cursor
    /// past the match, so lookups made in paragraph order find each atomic on the first try. With 5
    /// atomics and cursor 4, step k = 1 gives slot 5, wrapped to 0. Returns -1 when the atomic is
    /// missing or has no label.
    /// </summary>
    private static int AtomicLabelOf(
        TextParagraph para, RenderBox atomic, ref int cursor)
    {
        var labels = para.Effects?.AtomicLabels;
        if (labels is null || para.Atomics is not { } atomics) return -1;
        var count = atomics.Length;
        for (var k = 0; k < count; k++)
        {
            var slot = cursor + k;
            if (slot >= count) slot -= count;
            if (atomics[slot] != atomic) continue;
            cursor = slot + 1;
            return slot >= labels.Length ? -1 : labels[slot];
        }
        return -1;
    }

    private void PaintInlineGroups(
        RenderBox b, TextParagraph para, InlineEffects fx, int parent)
    {
        var groups = fx.Groups;
        // A parent's index precedes its children's, so one forward pass
        // visits each child of this parent once, in source order.
        for (var i = parent + 1; i < groups.Length; i++)
            if (groups[i].Parent == parent) PaintInlineGroup(b, para, fx, i);
    }

    /// <summary>
    /// Paints one group inside its own layer. The order is its decorated boxes, its text segments,
    /// its atomics, its outlines, then its child groups, so children draw above it inside the same
    /// layer. A zero-opacity group raises _suppress for the whole subtree, so nothing draws while
    /// traversal still runs; the finally block lowers it again and pops the layer.
    /// </summary>
    private void PaintInlineGroup(
        RenderBox b, TextParagraph para, InlineEffects fx, int index)
    {
        if (!StackGuard.HasSufficientStack()) return;
        ref readonly var g = ref fx.Groups[index];
        var cs = b.Kind == BoxKind.AnonymousText
            ? (b.Element.Parent as Element)?.Render?.Style
            : b.Style;
        var visible = cs is not null &&
            cs.Visibility == CssVisibility.Visible && !para.IsEmpty;
        if (g.Opacity <= 0f) _suppress++;
        var pushed = false;
        try
        {
            if (_suppress == 0 && _dc is { } dc && visible)
            {
                // Only filtered groups get a layer bound, the group's ink, so the filter has a
                // finite area to work in.
                var clip = g.Filter is null ? (Rect?)null : InlineGroupInk(b, para, fx, index);
                var options = new LayerOptions(g.Opacity, g.Blend, clip, g.Filter);
                dc.PushLayer(ref options);
                if (clip.HasValue) _absoluteContentSerial++;
                pushed = true;
                var o = ContentOrigin(b);
                var layout = para.Layout;
                layout.Layout(b.ContentWidth + 0.01f);
                if (para.Decorations is not null)
                    PaintInlineBoxes(b, para, o, fx.DecoLabels, index);
                // Paints only the text segments whose label is this group's index.
                layout.Paint(dc, o, fx.Breaks, fx.SegmentLabels.AsSpan(), index);
            }
            var atomics = para.Atomics;
            if (atomics is not null && fx.AtomicLabels is { } atomicLabels)
            {
                var start = System.Math.Max(0, g.AtomicStart);
                var end = System.Math.Min(atomics.Length, g.AtomicEnd);
                for (var a = start; a < end; a++)
                {
                    // An atomic inside the group's range but labelled by an inner group is left to
                    // that group.
                    if (atomicLabels[a] != index) continue;
                    var atomic = atomics[a];
                    // In-flow atomics only; layered atomics are painted elsewhere.
                    if (!atomic.HasBox || atomic.Style is null ||
                        IsLayered(atomic) || !atomic.Element.IsAttached) continue;
                    PaintElement(atomic);
                }
            }
            if (visible) PaintInlineOutlines(b, fx.DecoLabels, index);
            PaintInlineGroups(b, para, fx, index);
        }
        finally
        {
            if (pushed) _dc?.PopLayer();
            if (g.Opacity <= 0f) _suppress--;
        }
    }

    /// <summary>
    /// Parent-content footprint of one group's ink: the glyph selection
    /// bounds inflated by the glyph overhang and extent bounds, the
    /// decorated inline fragments widened by their shadow and outline reach,
    /// and the ink of the group's atomics.
    /// </summary>
    private Rect InlineGroupInk(RenderBox b, TextParagraph para, InlineEffects fx, int index)
    {
        ref readonly var g = ref fx.Groups[index];
        var layout = para.Layout;
        layout.Layout(b.ContentWidth + 0.01f);
        var origin = ContentOrigin(b);
        var ink = default(Rect);
        if (g.End > g.Start)
        {
            var o = RangeBounds(
                layout, g.Start, g.End, origin.X, origin.Y);
            var em = para.MaxFontSize;
            // Letterforms may be taller than the selection rectangle.
            float ix = GlyphOverhangEm * em + 1f, iy = MathF.Max(0, GlyphExtentEm * em - o.Height) / 2 + 1f;
            ink = new Rect(o.X - ix, o.Y - iy, o.Width + 2 * ix, o.Height + 2 * iy);
        }
        // Inline-block and replaced atomics and decorated inline fragments can
        // place ink outside a text range's inflated box. The group covers all
        // of them.
        var decorations = para.Decorations;
        if (decorations is { Length: > 0 })
        {
            InlineDecorationGeometry geometry = null;
            for (var d = System.Math.Max(0, g.DecoStart);
                d < System.Math.Min(decorations.Length, g.DecoEnd);
                d++)
            {
                var style = decorations[d].Element.Render?.Style;
                if (style is null) continue;
                var shadow = PaintsInlineBox(style);
                var outline = PaintsInlineOutline(style);
                if (!shadow && !outline) continue;
                var reach = MathF.Max(
                    shadow ? ShadowReach(style) : 0,
                    OutlineReach(style)) + 1f;
                geometry ??= DecorationGeometry(para, b.ContentWidth);
                for (var f = geometry.Starts[d]; f < geometry.Starts[d + 1]; f++)
                {
                    var rect = SnapRect(geometry.Fragments[f].Border)
                        .Offset(origin.X, origin.Y);
                    ink = Union(ink, rect.Inflate(reach));
                }
            }
        }
        var atomics = para.Atomics;
        if (atomics is not null)
        {
            // All atomics in the group's range are included, including those labelled by inner
            // groups, because those groups draw inside this layer too.
            var start = System.Math.Max(0, g.AtomicStart);
            var end = System.Math.Min(atomics.Length, g.AtomicEnd);
            for (var a = start; a < end; a++)
            {
                if (atomics[a] is { HasBox: true } atomic)
                    ink = Union(ink, atomic.Ink);
            }
        }
        return ink;
    }

    /// <summary>
    /// Parent-content footprint of every filtered inline-effect group's
    /// content-plus-filter ink.
    /// </summary>
    private Rect InlineEffectsInk(RenderBox b, TextParagraph para)
    {
        var fx = para.Effects;
        if (fx is not { HasFilter: true }) return default;
        var u = default(Rect);
        for (var i = 0; i < fx.Groups.Length; i++)
        {
            if (fx.Groups[i].Filter is null) continue;
            var ink = InlineGroupInk(b, para, fx, i);
            // The group's own filter and every ancestor's filter widen it.
            for (var p = i; p >= 0; p = fx.Groups[p].Parent)
            {
                if (fx.Groups[p].Filter is { } pf)
                    ink = InflateForFilter(pf, ink);
            }
            u = Union(u, ink);
        }
        return u;
    }
}
