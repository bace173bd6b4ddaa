using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Svg;

namespace JalleDor.UI;

internal static partial class BoxPainter
{
    // Hard cap on how many tiles one layer may emit. Real tilings stay far below
    // it; it exists so a pathological request — a zero / NaN / denormal
    // background-size (reachable from a 'style=' attribute, which mutates the
    // computed properties directly and bypasses the CSS value-range checks) —
    // can neither spin the paint loop nor record an unbounded number of ops.
    internal const int MaxTilesPerLayer = 16_384;

    // Tile blocking (`PaintBitmapLayer`) coarsens contiguous tilings whose device
    // tile falls below <see cref="MinBlockDevicePixels"/>, merging k-blocks of
    // tiles into one draw of the bitmap replicated k times along each axis. The
    // replication is limited by <see cref="MaxMosaicSide"/> per axis and by 1 Mpx
    // overall. A replicated bitmap is cached once per source.
    private const float MinBlockDevicePixels = 64;
    private const int MaxMosaicSide = 1024;
    // Replicated strips cut from a source bitmap, cached per source: at most
    // <see cref="MaxStripsPerBitmap"/> entries of at most
    // <see cref="MaxStripBytes"/> each, <see cref="MaxStripSide"/> pixels long.
    private const int MaxStripSide = 2048;
    private const int MaxStripsPerBitmap = 8;
    private const long MaxStripBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Keyed by instance: an entry lives only as long as its key object, so these caches need no
    /// eviction.
    /// </summary>
    private static readonly ConditionalWeakTable<Bitmap, MosaicCache> s_mosaics = new();
    private static readonly ConditionalWeakTable<Bitmap, StripCache> s_strips = new();
    private static readonly ConditionalWeakTable<ComputedStyle, MaskGeometry> s_maskGeometry = new();
    private static readonly ConditionalWeakTable<Bitmap, LuminanceMaskCache> s_luminanceMasks = new();

    // Maps the 0-1 channel range onto 0-255.99998 so a truncating cast reaches 255
    // only for a full channel.
    private const float ChannelScale = 255.99998f;

    // Gradients with at most this many stops resolve their stops on the stack.
    private const int StackGradientStopLimit = 16;

    // Per-thread painter scratch.
    [ThreadStatic]
    private static PathBuilder? t_scratch;

    // ---------------------------------------------------------------- background

    private static void PaintBackground(DrawingContext dc, ComputedStyle s,
        in RoundRect outer, in BorderWidths widths, float scale,
        bool skipBackgroundColor, in BackgroundContext ctx)
    {
        var images = s.BackgroundImage;
        var clips = s.BackgroundClip;
        int layerCount = Math.Max(1, images.Layers.Count);
        bool hasTextMask = ctx.TextMask is not null;

        // 'background-blend-mode' layers blend only with the element's own
        // background (CSS Compositing), so the whole chain is isolated in a group
        // opened before the background colour.
        bool chain = HasBackgroundBlendMode(s);

        bool textGroup = false;
        if (chain)
        {
            var isolation = ctx.HasCanvas ? ctx.Canvas : outer.Rect;
            dc.PushLayer(new LayerOptions(1, BlendMode.SourceOver, isolation));
        }

        if (!skipBackgroundColor)
        {
            var color = s.ResolveColor(s.BackgroundColor);
            if (!color.IsTransparent)
            {
                // On the canvas the colour covers the whole canvas, whatever the clip.
                if (ctx.HasCanvas)
                    dc.FillRect(ctx.Canvas, color);
                else
                {
                    // The colour takes the clip of the bottom layer, the last one listed. With no
                    // images layerCount is 1, so entry 0 is used.
                    var clip = clips.GetRepeated(layerCount - 1);
                    if (clip == CssBackgroundClip.BorderBox)
                        dc.FillRoundRect(outer, color);
                    else if (clip == CssBackgroundClip.Text)
                    {
                        if (hasTextMask)
                        {
                            // The colour joins the shared text group, which EndTextClip later
                            // masks by the glyphs.
                            BeginTextClip(dc, outer, ref textGroup);
                            dc.FillRoundRect(outer, color);
                        }
                    }
                    else if (ClipShape(clip, outer, widths, ctx) is { } shape)
                        dc.FillRoundRect(shape, color);
                }
            }
        }

        // Groups close in reverse order: the text group, then the chain around it.
        if (images.IsNone)
        {
            EndTextClip(dc, outer, ctx, ref textGroup);
            if (chain)
                dc.PopLayer();
            return;
        }

        // Layers paint bottom-up: the last listed layer first.
        var attachments = s.BackgroundAttachment;
        var modes = s.BackgroundBlendMode;
        for (int i = images.Layers.Count - 1; i >= 0; i--)
        {
            var image = images.Layers[i];
            if (image is null) continue;

            // An empty attachment list means 'scroll' for every layer. Without the chain every
            // layer is source-over.
            var attachment = attachments.Count > 0 ? attachments.GetRepeated(i) : CssBackgroundAttachment.Scroll;
            var mode = chain && modes.Count > 0 ? RenderPipeline.ToBlendMode(modes.GetRepeated(i)) : BlendMode.SourceOver;
            var clip = clips.GetRepeated(i);

            // A 'local' background on a scroll container stays inside its padding box.
            if (attachment == CssBackgroundAttachment.Local && ctx.IsScrollContainer && clip == CssBackgroundClip.BorderBox)
                clip = CssBackgroundClip.PaddingBox;

            RoundRect clipShape;
            // A text-clipped layer with its own blend mode is masked by the text
            // separately; the shared text group is closed first.
            bool mask = false;
            if (clip == CssBackgroundClip.Text)
            {
                // Without recorded glyphs, a text-clipped layer is skipped entirely.
                if (!hasTextMask) continue;

                if (mode != BlendMode.SourceOver)
                {
                    // Masking this layer on its own needs the shared group closed, so the
                    // text-clipped layers before it are masked first.
                    EndTextClip(dc, outer, ctx, ref textGroup);
                    mask = true;
                }
                else
                    BeginTextClip(dc, outer, ref textGroup);
                // A text-clipped layer paints over the whole box, or the canvas; the glyph mask
                // does the clipping.
                clipShape = ctx.HasCanvas ? new RoundRect(ctx.Canvas) : outer;
            }
            else
            {
                // A non-text layer closes the shared text group, so the text-clipped layers below
                // are masked before this one paints over them.
                EndTextClip(dc, outer, ctx, ref textGroup);
                if (ctx.HasCanvas)
                    clipShape = new RoundRect(ctx.Canvas);
                else if (ClipShape(clip, outer, widths, ctx) is { } shape)
                    clipShape = shape;
                else
                    continue;
            }

            // Positioning area, before culling.
            Rect area;
            if (attachment == CssBackgroundAttachment.Fixed)
                // The viewport, wherever the element's own box sits; without one,
                // the canvas or the border box.
                area = ctx.HasViewport ? ctx.Viewport : ctx.HasCanvas ? ctx.Canvas : outer.Rect;
            else
            {
                area = BoxRect((CssBackgroundClip)s.BackgroundOrigin.GetRepeated(i), outer, widths, ctx);
                // A 'local' background scrolls with the scroller's content.
                if (attachment == CssBackgroundAttachment.Local && (ctx.ScrollOffset.X != 0f || ctx.ScrollOffset.Y != 0f))
                    area = area.Offset(-ctx.ScrollOffset.X, -ctx.ScrollOffset.Y);
            }

            if (mode != BlendMode.SourceOver)
            {
                var isolation = mask ? outer.Rect : clipShape.Rect;
                dc.PushLayer(new LayerOptions(1, mode, isolation));
                PaintLayer(dc, s, image, i, clipShape, area, scale, ctx);
                // Inside the blend group the layer is painted, then cut to the glyphs. Only the
                // result blends with the layers beneath.
                if (mask)
                {
                    // Keep the layer only where the text covers it.
                    dc.PushLayer(new LayerOptions(1, BlendMode.DestinationIn, outer.Rect));
                    ctx.TextMask!.PaintTextMask(dc, ctx.TextMaskBox, ctx.TextMaskDx, ctx.TextMaskDy);
                    dc.PopLayer();
                }
                dc.PopLayer();
            }
            else
                PaintLayer(dc, s, image, i, clipShape, area, scale, ctx);
        }

        EndTextClip(dc, outer, ctx, ref textGroup);
        if (chain)
            dc.PopLayer();
    }

    /// <summary>
    /// Whether any background layer has a non-'normal' <c>background-blend-mode</c>
    /// — the gate for opening the isolation chain.
    /// </summary>
    internal static bool HasBackgroundBlendMode(ComputedStyle s)
    {
        var images = s.BackgroundImage;
        if (images.IsNone) return false;

        var modes = s.BackgroundBlendMode;
        if (modes.Count == 0) return false;

        var layers = images.Layers;
        for (int i = 0; i < layers.Count; i++)
            if (layers[i] is not null && RenderPipeline.ToBlendMode(modes.GetRepeated(i)) != BlendMode.SourceOver)
                return true;

        return false;
    }

    /// <summary>
    /// Whether any background layer uses 'background-attachment: fixed' — the
    /// gate for signalling a viewport canvas on the top-level descent.
    /// </summary>
    internal static bool HasFixedAttachment(ComputedStyle s)
    {
        var images = s.BackgroundImage;
        if (images.IsNone) return false;

        var attachments = s.BackgroundAttachment;
        if (attachments.Count == 0) return false;

        var layers = images.Layers;
        for (int i = 0; i < layers.Count; i++)
            if (layers[i] is not null && attachments.GetRepeated(i) == CssBackgroundAttachment.Fixed)
                return true;

        return false;
    }

    /// <summary>
    /// Whether any background layer uses 'background-attachment: local' — the gate
    /// for signalling a scroller's painted box (its scroll offset) on the descent.
    /// </summary>
    internal static bool HasLocalAttachment(ComputedStyle s)
    {
        var images = s.BackgroundImage;
        if (images.IsNone) return false;

        var attachments = s.BackgroundAttachment;
        if (attachments.Count == 0) return false;

        var layers = images.Layers;
        for (int i = 0; i < layers.Count; i++)
            if (layers[i] is not null && attachments.GetRepeated(i) == CssBackgroundAttachment.Local)
                return true;

        return false;
    }

    /// <summary>
    /// Whether any background layer clips painting to the text — the style-level
    /// gate for recording the glyphs and replaying them into each such element.
    /// </summary>
    internal static bool HasTextClip(ComputedStyle s)
    {
        var clips = s.BackgroundClip;
        for (int i = 0; i < clips.Count; i++)
            if (clips[i] == CssBackgroundClip.Text)
                return true;

        return false;
    }

    // Opens the painted box's isolation group once; the groups of consecutive
    // text-clipped layers share it, and it closes before the first non-text
    // layer (or at the end of the backgrounds).
    private static void BeginTextClip(DrawingContext dc, in RoundRect outer, ref bool group)
    {
        // If the group is already open, consecutive text-clipped layers share it.
        if (group) return;

        dc.PushLayer(new LayerOptions(1, BlendMode.SourceOver, outer.Rect));
        group = true;
    }

    private static void EndTextClip(DrawingContext dc, in RoundRect outer, in BackgroundContext ctx, ref bool group)
    {
        if (!group) return;
        // Cleared first, so a second call does not close the group again.
        group = false;

        // Destination-in keeps the group's content only where the replayed glyphs cover it. The
        // mask layer pops first, then the group.
        dc.PushLayer(new LayerOptions(1, BlendMode.DestinationIn, outer.Rect));
        ctx.TextMask!.PaintTextMask(dc, ctx.TextMaskBox, ctx.TextMaskDx, ctx.TextMaskDy);
        dc.PopLayer();
        dc.PopLayer();
    }

    // --- background positioning box -------------------------------------------
    // The origin box supplies the tile walk's start rectangle: the border box,
    // the padding box, or the content box.

    private static Rect BoxRect(CssBackgroundClip box, in RoundRect outer,
        in BorderWidths widths, in BackgroundContext ctx) =>
        box switch
        {
            CssBackgroundClip.BorderBox => outer.Rect,
            CssBackgroundClip.PaddingBox => InnerShape(outer, widths).Rect,
            CssBackgroundClip.ContentBox => ContentRect(outer, widths, ctx),
            _ => outer.Rect,
        };

    // Content edge: the snapshot's content rect, clamped into the padding box.
    private static Rect ContentRect(in RoundRect outer, in BorderWidths widths, in BackgroundContext ctx)
    {
        var border = InnerShape(outer, widths).Rect;
        // Without a content snapshot, the content box falls back to the padding box.
        if (!ctx.HasContent)
            return border;

        var gutter = ctx.Content;

        // Clamp like InnerShape, so an over-large gutter cannot invert the box.
        var left = Math.Max(border.Left, Math.Min(border.Right, gutter.Left));
        var top = Math.Max(border.Top, Math.Min(border.Bottom, gutter.Top));
        var right = Math.Max(left, Math.Min(border.Right, gutter.Right));
        var bottom = Math.Max(top, Math.Min(border.Bottom, gutter.Bottom));
        return Rect.FromLTRB(left, top, right, bottom);
    }

    // border-box → full shape; padding-box → border-box inset by the border
    // widths; content-box → the content rect with the radii reduced alike.
    // Degenerate (empty) clips return null.
    private static RoundRect? ClipShape(CssBackgroundClip clip, in RoundRect outer, in BorderWidths widths,
        in BackgroundContext ctx)
    {
        // Nonnegative inset of a corner radius by box extents.
        static Size Shrink(Size s, float w, float h) =>
            new(Math.Max(0, s.Width - w), Math.Max(0, s.Height - h));

        RoundRect shape;
        switch (clip)
        {
            case CssBackgroundClip.PaddingBox:
                shape = InnerShape(outer, widths);
                break;
            case CssBackgroundClip.ContentBox:
                var c = ContentRect(outer, widths, ctx);
                if (outer.IsRect)
                    shape = new RoundRect(c);
                else
                {
                    var o = outer.Rect;
                    // Distances from each outer edge to the content edge; each radius shrinks by
                    // the two that meet at its corner. A 20-px radius with 12 px of border and
                    // padding on both sides leaves 8.
                    var dl = c.Left - o.Left;
                    var dt = c.Top - o.Top;
                    var dr = o.Right - c.Right;
                    var db = o.Bottom - c.Bottom;
                    shape = new RoundRect(c,
                        Shrink(outer.TopLeft, dl, dt), Shrink(outer.TopRight, dr, dt),
                        Shrink(outer.BottomRight, dr, db), Shrink(outer.BottomLeft, dl, db));
                }
                break;
            default:
                shape = outer;
                break;
        }

        // NaN extents also fail this test, so they count as empty.
        if (!(shape.Rect.Width > 0 && shape.Rect.Height > 0))
            return null;

        return shape;
    }

    private static void PaintLayer(DrawingContext dc, ComputedStyle s, CssImage image, int index,
        in RoundRect clip, Rect area, float scale, in BackgroundContext ctx)
    {
        // Image-set select (CSS Images-4): the selected serving supplies the
        // source and the resolution that defines its CSS size.
        double imageScale = 1;
        if (image is ImageSet { Selected: { } chosen } set)
        {
            // A nested image-set selection is not unwrapped further, so the layer paints nothing.
            if (chosen is ImageSet)
                return;

            image = chosen;
            // The pattern rejects zero, negative, NaN and +∞ resolutions, which keep scale 1. A 2x
            // serving of a 200-px image is then 100 CSS px wide.
            if (set.SelectedResolution is > 0 and var res and not double.PositiveInfinity)
                imageScale = res;
        }

        ImageContent? raster = null;
        Gradient? gradient = (image as Gradient);
        float nw = 0, nh = 0;
        if (image is UrlImage url)
        {
            raster = ctx.Images?.GetContent(url.Url);
            // A url image must resolve to a vector or a live bitmap; otherwise the layer is
            // skipped.
            if (raster is null or { Vector: null, Bitmap: null or { IsDisposed: true } })
                return;
            var size = raster.NaturalSize;
            nw = (float)(size.Width / imageScale);
            nh = (float)(size.Height / imageScale);
            if (!(nw > 0 && nh > 0) || float.IsInfinity(nw) || float.IsInfinity(nh))
                return;
        }
        else if (gradient is null)
            return; // image-set / unsupported

        var repeat = s.BackgroundRepeat.GetRepeated(index);
        if (!TileSize(s.BackgroundSize.GetRepeated(index), repeat, area,
                nw, nh, out float tw, out float th))
            return;

        var ax = Axis(repeat.X, s.BackgroundPositionX.GetRepeated(index), area.X, area.Width, tw);
        var ay = Axis(repeat.Y, s.BackgroundPositionY.GetRepeated(index), area.Y, area.Height, th);

        var shape = clip.Rect;
        // Culled to the visible rectangle before tiling, so off-screen tiles are never enumerated.
        var visible = ctx.HasCull ? shape.Intersect(ctx.Cull) : shape;
        if (!(visible.Width > 0 && visible.Height > 0))
            return;

        // When content has both, the vector wins, since the bitmap path requires Vector to be
        // null. With no content at all, the layer is a gradient, because a url without either has
        // already returned.
        if (raster?.Bitmap is { } bitmap && raster.Vector is null)
            PaintBitmapLayer(dc, s, bitmap, clip, visible, ax, ay, tw, th, scale);
        else if (raster?.Vector is { } vector)
        {
            // One display-list draw per visible tile, translated to the tile's
            // snapped position.
            ax.Range(visible.Left, visible.Right, out long tx0, out long tx1);
            ay.Range(visible.Top, visible.Bottom, out long ty0, out long ty1);
            if (tx0 > tx1 || ty0 > ty1)
                return;

            var list = ctx.Images!.GetSvgList(vector, tw, th);
            if (list.IsEmpty)
                return;

            dc.Save();
            if (clip.IsRect)
                dc.ClipRect(shape, antiAlias: true);
            else
                dc.ClipRoundRect(clip, antiAlias: true);

            // Only each vector tile's origin is snapped. The display list is requested at tw × th,
            // so the tiles are not stretched to snapped spans.
            int tiles = 0;
            for (long ky = ty0; ky <= ty1 && tiles < MaxTilesPerLayer; ky++)
            {
                float y = SnapPos(ay.Origin + ky * ay.Step, scale);
                for (long kx = tx0; kx <= tx1 && tiles < MaxTilesPerLayer; kx++, tiles++)
                {
                    float x = SnapPos(ax.Origin + kx * ax.Step, scale);
                    dc.Save();
                    dc.Translate(x, y);
                    dc.DrawDisplayList(list);
                    dc.Restore();
                }
            }
            dc.Restore();
        }
        else
            PaintGradientLayer(dc, s, gradient!, clip, visible, ax, ay, scale);
    }

    // Resolves the tile draw size. Returns false when the image cannot be drawn
    // (zero image, zero area). The magnitude check runs on the final per-axis
    // size: with a 'round' axis the size is stretched to an integer tile count.
    internal static bool TileSize(CssBackgroundSize size, CssBackgroundRepeat repeat, Rect area,
        float nw, float nh, out float w, out float h)
    {
        float aw = Math.Max(0, area.Width), ah = Math.Max(0, area.Height);
        bool hasNatural = nw > 0 && nh > 0;

        if (size.Kind is CssBackgroundSizeKind.Cover or CssBackgroundSizeKind.Contain)
        {
            if (hasNatural)
            {
                // Cover takes the larger scale and contain the smaller. Natural 100×50 in a
                // 300×300 area scales by 6 or 3, giving 600×300 or 300×150.
                float sx = aw / nw, sy = ah / nh;
                float f = size.Kind == CssBackgroundSizeKind.Cover ? Math.Max(sx, sy) : Math.Min(sx, sy);
                w = nw * f;
                h = nh * f;
            }
            else
            {
                w = aw;
                h = ah;
            }
        }
        else
        {
            // A negative resolved size becomes 0, which fails the final check.
            float? cw = size.WidthIsAuto ? null : Math.Max(0, size.Width.Resolve(aw));
            float? ch = size.HeightIsAuto ? null : Math.Max(0, size.Height.Resolve(ah));

            if (cw is { } known && ch is { } known2)
            {
                w = known;
                h = known2;
            }
            else if (cw is { } known3)
            {
                w = known3;
                h = hasNatural ? known3 * nh / nw : ah; // auto ratio; no natural ratio → area height
            }
            else if (ch is { } known4)
            {
                h = known4;
                w = hasNatural ? known4 * nw / nh : aw;
            }
            else if (hasNatural)
            {
                w = nw;
                h = nh;
            }
            else
            {
                w = aw;
                h = ah;
            }
        }

        // 'round' stretches the tile so a whole number of tiles fills the area
        // (CSS Backgrounds-3): the tile count is the nearest integer, ties away
        // from zero.
        bool roundX = repeat.X == CssBackgroundRepeatStyle.Round;
        bool roundY = repeat.Y == CssBackgroundRepeatStyle.Round;
        if (roundX || roundY)
        {
            // With one rounded axis and the other size 'auto', the other axis
            // keeps the requested ratio.
            float requestedW = w, requestedH = h;
            // The nearest whole tile count, at least one. An area of 100 with tile 30 gives 3
            // tiles of 33.33; tile 40 gives 2.5, rounded away from zero to 3.
            if (roundX && w > 0)
                w = aw / (float)Math.Max(1, Math.Round(aw / w, MidpointRounding.AwayFromZero));
            if (roundY && h > 0)
                h = ah / (float)Math.Max(1, Math.Round(ah / h, MidpointRounding.AwayFromZero));

            if (size.Kind == CssBackgroundSizeKind.Explicit && requestedW > 0 && requestedH > 0)
            {
                // A 40×20 request with 'auto' height, rounded to width 33.33, keeps height 20 ·
                // 33.33 / 40 = 16.67.
                if (roundX && !roundY && size.HeightIsAuto)
                    h = requestedH * w / requestedW;
                else if (roundY && !roundX && size.WidthIsAuto)
                    w = requestedW * h / requestedH;
            }
        }

        // NaN fails every comparison here, so a NaN size is refused like a zero one. Sizes of 1e7
        // or more are refused too.
        return w > 0 && h > 0 && w < 1e7f && h < 1e7f;
    }

    // Tiling of one axis: 'repeat' and 'round' repeat from the positioned tile,
    // 'space' spreads whole tiles evenly (or positions a single one), and
    // 'no-repeat' paints the positioned tile once.
    private static AxisTiling Axis(CssBackgroundRepeatStyle style, LengthPercentage position,
        float start, float length, float tile)
    {
        // Positions resolve against the free space, length − tile, so 50% centres the tile. An
        // area of 100 with tile 30 gives offset 35.
        double offset = Finite(position.Resolve(length - tile));
        switch (style)
        {
            case CssBackgroundRepeatStyle.Repeat:
            case CssBackgroundRepeatStyle.Round:
                // A 'round' tile arrives already stretched by TileSize, so it tiles like 'repeat'.
                return new AxisTiling(start + offset, tile, tile, true);
            case CssBackgroundRepeatStyle.Space:
                // The 1e-6 lets an area that holds the tiles exactly, apart from rounding, count
                // them all. An area of 100 with tile 30 fits 3 tiles with gaps of 5, stepping 35
                // from the area's start. The position is ignored.
                double count = Math.Floor((double)length / tile + 1e-6);
                if (count >= 2)
                {
                    double gap = Math.Max(0, (length - count * tile) / (count - 1));
                    return new AxisTiling(start, tile + gap, tile, true);
                }
                // With fewer than two whole tiles, one tile is placed by the position, as with
                // 'no-repeat'.
                return new AxisTiling(start + offset, tile, tile, false);
            default:
                return new AxisTiling(start + offset, tile, tile, false);
        }
    }

    // NaN → 0, everything else clamped to ±1e7.
    private static double Finite(float v) =>
        float.IsNaN(v) ? 0 : Math.Max(-1e7, Math.Min(1e7, (double)v));

    // Rounds a position to the nearest device pixel.
    private static float SnapPos(double v, float scale)
    {
        // A zero, negative, NaN or infinite scale leaves the position unsnapped.
        if (!(scale > 0) || float.IsInfinity(scale))
            return (float)v;

        // Rounds half up: 10.3 at scale 2 becomes floor(21.1) / 2 = 10.5. Exact halves round up
        // even below zero, so −0.5 becomes 0.
        return (float)(Math.Floor(v * scale + 0.5) / scale);
    }

    // The snapped extent of tile k. Contiguous tiles end where the next one
    // starts, so neighbours share their edge; a tile that snaps to nothing keeps
    // its exact extent.
    private static void TileSpan(in AxisTiling a, long k, float scale, out float lo, out float hi)
    {
        double start = a.Origin + k * a.Step;
        // Contiguous tiles end at the next tile's start, not at start + Size. Both sides of a
        // shared edge then snap to the same pixel.
        double end = a.Contiguous ? a.Origin + (k + 1) * a.Step : start + a.Size;
        lo = SnapPos(start, scale);
        hi = SnapPos(end, scale);
        // A tile under about half a device pixel snaps to zero width; at scale 1, 10.2 and 10.4
        // both snap to 10. Such a tile keeps its exact extent so it still draws.
        if (!(hi > lo))
        {
            lo = (float)start;
            hi = (float)end;
        }
    }

    // Tiling along one axis: the first tile's start, the distance between tile
    // starts and the tile size. Painters enumerate only the tile indices that
    // overlap the visible range.
    private readonly struct AxisTiling
    {
        public AxisTiling(double origin, double step, double size, bool repeats)
        {
            Origin = origin;
            Step = step;
            Size = size;
            Repeats = repeats;
        }

        public double Origin { get; }
        public double Step { get; }
        public double Size { get; }
        public bool Repeats { get; }

        // Contiguous tiling: tiles abut with no gap.
        public bool Contiguous => Repeats && Step == Size;

        /// <summary>
        /// Indices of the tiles overlapping [start, end) along this axis; an empty
        /// range (first &gt; last) when none touch it.
        /// </summary>
        public void Range(double start, double end, out long first, out long last)
        {
            // A non-repeating axis has only tile 0. It is reported only if [Origin, Origin + Size)
            // overlaps [start, end).
            if (!Repeats)
            {
                bool hit = Origin < end && Origin + Size > start;
                first = 0;
                last = hit ? 0 : -1;
                return;
            }

            // Index of the first tile whose far edge passes `start`. Tile k covers [Origin +
            // k·Step, Origin + k·Step + Size), so k must exceed (start − Size − Origin) / Step.
            // With Origin 0, Step 10, Size 10 and start 25 this gives floor(1.5) + 1 = 2, the tile
            // over [20, 30).
            double rawFirst = Math.Floor((start - Size - Origin) / Step) + 1;
            // Index of the last tile that starts before `end`. The range is half-open, so with end
            // 40 and Step 10 the result is ceil(4) − 1 = 3, and tile 4, which starts exactly at
            // 40, is left out.
            double rawLast = Math.Ceiling((end - Origin) / Step) - 1;
            // A zero or NaN Step makes the quotients NaN or infinite. NaN and an inverted pair
            // become the empty range (0, −1), so the callers' loops do not run. An infinite bound
            // passes this test and is clamped below.
            if (double.IsNaN(rawFirst) || double.IsNaN(rawLast) || rawFirst > rawLast)
            {
                first = 0;
                last = -1;
                return;
            }

            // Clamped well inside the range of long.
            first = (long)Math.Max(-1e12, rawFirst);
            last = (long)Math.Min(1e12, rawLast);
        }

        // Merges k tiles into one: step and size scale by k, so every block
        // boundary still lies on a tile boundary.
        public AxisTiling Blocks(int k)
            => k <= 1 ? this : new AxisTiling(Origin, Step * k, Size * k, Repeats);
    }

    // Per-source replicated bitmap for tile blocking, keyed on the source's
    // version stamp and the replication factors.
    private sealed class MosaicCache
    {
        public int Kx;
        public int Ky;
        public Bitmap? Bitmap;
        /// <summary>
        /// −1 marks an entry that holds no mosaic yet.
        /// </summary>
        public long Version = -1;
    }

    // Cut strips, keyed on the source's version stamp; the list is a handful of
    // entries, scanned linearly.
    private sealed class StripCache
    {
        public readonly List<(long Version, Rect Rect, int K, bool Horizontal, Bitmap Bitmap)> Items = new();
    }

    // Tiles a decoded bitmap over the visible part of the clip. A contiguous
    // tiling whose device tile is smaller than MinBlockDevicePixels is coarsened
    // into blocks of the bitmap replicated kx × ky times (capped at 1 Mpx), so
    // far fewer draws are recorded.
    private static void PaintBitmapLayer(DrawingContext dc, ComputedStyle s, Bitmap bitmap,
        in RoundRect clip, Rect visible, AxisTiling ax, AxisTiling ay, float tw, float th, float scale)
    {
        int kx = MosaicFactor(ax, tw, scale, bitmap.Width),
            ky = MosaicFactor(ay, th, scale, bitmap.Height);
        // The larger factor is halved, rounding up, until the mosaic holds at most 1,048,576
        // pixels. With 1024 pixels per axis this only happens when one side of the source exceeds
        // 1024. A 2000×4 bitmap with ky = 256 holds 2,048,000 pixels and drops to ky = 128. A
        // single source already above the limit is drawn unmerged.
        while ((long)kx * bitmap.Width * ky * bitmap.Height > 1048576)
        {
            if (kx >= ky && kx > 1) kx = (kx + 1) / 2;
            else if (ky > 1) ky = (ky + 1) / 2;
            else break;
        }
        var q = kx > 1 || ky > 1 ? Mosaic(bitmap, kx, ky) : bitmap;
        // From here on a blocked tiling steps k tiles at a time. Range and TileSpan then work in
        // blocks, and MaxTilesPerLayer counts blocks.
        ax = ax.Blocks(kx);
        ay = ay.Blocks(ky);

        ax.Range(visible.Left, visible.Right, out long x0, out long x1);
        ay.Range(visible.Top, visible.Bottom, out long y0, out long y1);
        if (x0 > x1 || y0 > y1)
            return;

        var box = clip.Rect;
        bool rounded = !clip.IsRect;
        // A rounded clip needs a clip region. A square one relies on each draw being cropped to
        // `box`.
        if (rounded)
        {
            dc.Save();
            dc.ClipRoundRect(clip, antiAlias: true);
        }

        int tiles = 0;
        for (long row = y0; row <= y1 && tiles < MaxTilesPerLayer; row++)
        {
            TileSpan(ay, row, scale, out float ty0, out float ty1);
            for (long col = x0; col <= x1 && tiles < MaxTilesPerLayer; col++, tiles++)
            {
                TileSpan(ax, col, scale, out float tx0, out float tx1);

                // The tile cropped to the painted box.
                if (!ObjectFitting.Crop(Rect.FromLTRB(tx0, ty0, tx1, ty1), box, q.Width, q.Height,
                        out var destination, out var source))
                    continue;

                ImagePainter.DrawBitmap(dc, q, destination, source, s.ImageRendering);
            }
        }

        if (rounded)
            dc.Restore();
    }

    // The number of source tiles (along a contiguous tiling) whose replicated
    // bitmap reaches MinBlockDevicePixels, limited by MaxMosaicSide.
    private static int MosaicFactor(in AxisTiling a, float tile, float scale, int pixels)
    {
        if (!a.Contiguous || pixels <= 0)
            return 1;

        // Scale is floored at 0.001, so a zero or negative scale still gives a finite device size.
        float device = tile * Math.Max(scale, 0.001f);
        if (!(device > 0) || device >= MinBlockDevicePixels)
            return 1;

        // This is the copy count for a merged tile of at least 64 device px; a 4-px tile at scale
        // 1 needs 16. MaxMosaicSide / pixels then limits it, so a source wider than 1024 px gets
        // 1.
        int k = (int)Math.Ceiling(MinBlockDevicePixels / device);
        return Math.Max(1, Math.Min(k, MaxMosaicSide / pixels));
    }

    // kx × ky copies of the bitmap in one replicated bitmap, built row by row and
    // cached per source on its version stamp.
    private static Bitmap Mosaic(Bitmap bitmap, int kx, int ky)
    {
        // Only one mosaic is kept per source. A request with other factors replaces it, so
        // alternating factors rebuild each time.
        var cache = s_mosaics.GetOrCreateValue(bitmap);
        lock (cache)
        {
            long version = bitmap.Version;
            // The source's version stamp rejects a mosaic built from older pixels.
            if (cache.Bitmap is { } existing && cache.Version == version && cache.Kx == kx && cache.Ky == ky)
                return existing;

            int width = bitmap.Width, height = bitmap.Height;
            var mosaic = new Bitmap(new PixelSize(width * kx, height * ky), bitmap.Format);
            for (int y = 0; y < height; y++)
            {
                var source = bitmap.GetRow(y);
                for (int j = 0; j < ky; j++)
                {
                    // Mosaic row (j·height + y) holds the source row in its kx
                    // tile slots.
                    var row = mosaic.GetRow(j * height + y);
                    for (int i = 0; i < kx; i++)
                        source.CopyTo(row.Slice(i * source.Length));
                }
            }
            mosaic.Invalidate();
            GC.KeepAlive(bitmap); // rows of the mosaic were copied from it
            cache.Bitmap = mosaic;
            cache.Version = version;
            cache.Kx = kx;
            cache.Ky = ky;
            return mosaic;
        }
    }

    private static void PaintGradientLayer(DrawingContext dc, ComputedStyle s, Gradient g,
        in RoundRect clip, Rect visible, AxisTiling ax, AxisTiling ay, float scale,
        bool luminanceMask = false)
    {
        // Tile rectangles come from <see cref="TileSpan"/>, one per axis, so
        // adjacent tiles agree on their shared edges.
        ax.Range(visible.Left, visible.Right, out long x0, out long x1);
        ay.Range(visible.Top, visible.Bottom, out long y0, out long y1);
        if (x0 > x1 || y0 > y1)
            return;

        var box = clip.Rect;

        // A single visible tile: fill with a brush laid out on that tile; a tile
        // covering the whole box fills the (possibly rounded) box itself.
        if (x0 == x1 && y0 == y1)
        {
            TileSpan(ax, x0, scale, out var ox0, out var ox1);
            TileSpan(ay, y0, scale, out var oy0, out var oy1);
            var tileRect = Rect.FromLTRB(ox0, oy0, ox1, oy1);

            var brush = CreateGradientBrush(s, g, tileRect);
            // A null brush is not a GradientBrush, so it passes through LuminanceBrush unchanged
            // and is caught below.
            if (luminanceMask)
                brush = LuminanceBrush(brush);
            if (brush is null)
                return;

            var paint = new Paint(brush);
            if (tileRect.Left <= box.Left && tileRect.Top <= box.Top
                && tileRect.Right >= box.Right && tileRect.Bottom >= box.Bottom)
            {
                dc.FillRoundRect(clip, paint);
                return;
            }

            var fill = tileRect.Intersect(box);
            if (!(fill.Width > 0 && fill.Height > 0))
                return;

            if (clip.IsRect)
                dc.FillRect(fill, paint);
            else
            {
                dc.Save();
                dc.ClipRoundRect(clip, antiAlias: true);
                dc.FillRect(fill, paint);
                dc.Restore();
            }
            return;
        }

        bool rounded = !clip.IsRect;
        if (rounded)
        {
            dc.Save();
            dc.ClipRoundRect(clip, antiAlias: true);
        }

        // Several tiles: brushes are built at the origin once per distinct tile
        // size (up to four) and each draw is translated to its tile.
        var sizes = new (float Width, float Height)[4];
        var brushes = new Brush?[4];
        var made = new bool[4];
        int distinct = 0, tiles = 0;
        // The cap counts tiles visited, including those skipped as empty.
        for (long ky = y0; ky <= y1 && tiles < MaxTilesPerLayer; ky++)
        {
            TileSpan(ay, ky, scale, out float ty0, out float ty1);
            for (long kx = x0; kx <= x1 && tiles < MaxTilesPerLayer; kx++, tiles++)
            {
                TileSpan(ax, kx, scale, out float tx0, out float tx1);
                var full = Rect.FromLTRB(tx0, ty0, tx1, ty1);
                var fill = full.Intersect(box);
                if (!(fill.Width > 0 && fill.Height > 0))
                    continue;

                Brush? bg = null;
                int found = -1;
                for (int i = 0; i < distinct; i++)
                    if (sizes[i] == (full.Width, full.Height)) { found = i; break; }
                if (found < 0)
                {
                    // Slots match on the exact snapped tile size. A fifth size reuses slot 3,
                    // whose brush is rebuilt whenever the size stored there changes.
                    int idx = distinct < 4 ? distinct++ : 3;
                    found = idx;
                    sizes[found] = (full.Width, full.Height);
                    made[found] = false;
                }
                if (!made[found])
                {
                    // The brush is laid out on a tile at the origin and each draw is translated,
                    // so all tiles of one size share one brush.
                    brushes[found] = CreateGradientBrush(s, g, new Rect(0, 0, full.Width, full.Height));
                    if (luminanceMask)
                        brushes[found] = LuminanceBrush(brushes[found]!);
                    made[found] = true;
                }
                bg = brushes[found];
                if (bg is null)
                    continue;

                dc.Save();
                dc.Translate(full.X, full.Y);
                // The fill is moved into tile space to match the translation. It is still the part
                // of the tile inside the box.
                dc.FillRect(fill.Offset(-full.X, -full.Y), new Paint(bg));
                dc.Restore();
            }
        }

        if (rounded)
            dc.Restore();
    }

    // ---------------------------------------------------------------- border image
    //
    // border-image replaces the border with a frame cut from the source image
    // in nine pieces: the four corners keep their size, the four sides stretch
    // or repeat along one axis and the middle piece (with `fill`) along both.

    /// <summary>
    /// Whether the style gives the box a usable <c>border-image-source</c>.
    /// </summary>
    internal static bool HasBorderImage(ComputedStyle s)
    {
        var source = s.BorderImageSource;
        // ImageList.None is compared by reference. An empty list or a null first layer also counts
        // as no border image.
        return !ReferenceEquals(source, ImageList.None) && source.Layers.Count > 0
            && source.Layers[0] is not null;
    }

    /// <summary>
    /// How far the painted frame extends past the border box — the largest of
    /// the four outset sides, in CSS pixels, capped at 1e6.
    /// </summary>
    internal static float BorderImageReach(ComputedStyle s, float scale)
    {
        if (!HasBorderImage(s))
            return 0;

        var outset = s.BorderImageOutset;
        if (outset.IsZero)
            return 0;

        // Uses the same snapped widths as painting.
        var widths = GetBorderWidths(s, scale);
        float reach = 0;
        for (int side = 0; side < 4; side++)
            reach = Math.Max(reach, outset[side].Resolve(0, SideWidth(widths, side), 0));

        // Any result outside 0..1e6, NaN included, reports the cap.
        return reach is >= 0 and <= 1e6f ? reach : 1e6f;
    }

    // Paints the border image; false when there is nothing usable to paint and
    // the ordinary border should be drawn instead.
    private static bool PaintBorderImage(DrawingContext dc, ComputedStyle s, in RoundRect outer,
        in BorderWidths widths, float scale, in BackgroundContext ctx)
    {
        // Destination-per-source scale of a slice, or the fallback when undefined.
        static float Factor(float dst, float srcLen, float fallback)
        {
            // A zero, negative, NaN or infinite ratio takes the fallback.
            float f = srcLen > 0 ? dst / srcLen : 0;
            return f > 0 && !float.IsInfinity(f) ? f : fallback;
        }

        var image = s.BorderImageSource.Layers[0];
        double imageScale = 1;
        if (image is ImageSet set)
        {
            var chosen = set.Selected;
            if (chosen is null or ImageSet)
                return false;

            image = chosen;
            if (set.SelectedResolution > 0 && !double.IsInfinity(set.SelectedResolution))
                imageScale = set.SelectedResolution;
        }

        // The frame area: the border box grown by the snapped outsets.
        var box = outer.Rect;
        var outset = s.BorderImageOutset;
        var area = box;
        if (!outset.IsZero)
        {
            // Outsets are snapped to device pixels. Non-positive and infinite ones become 0.
            float outTop = SnapLength(outset.Top.Resolve(0, widths.Top, 0), scale);
            float outRight = SnapLength(outset.Right.Resolve(0, widths.Right, 0), scale);
            float outBottom = SnapLength(outset.Bottom.Resolve(0, widths.Bottom, 0), scale);
            float outLeft = SnapLength(outset.Left.Resolve(0, widths.Left, 0), scale);
            area = Rect.FromLTRB(box.Left - outLeft, box.Top - outTop, box.Right + outRight, box.Bottom + outBottom);
        }

        // Empty frames, NaN extents and extents over 1e7 are refused, and the ordinary border
        // paints instead.
        if (!(area.Width > 0 && area.Height > 0) || area.Width > 1e7f || area.Height > 1e7f)
            return false;

        BorderImageSource source;
        if (image is UrlImage url)
        {
            var content = ctx.Images?.GetContent(url.Url);
            if (content is null)
                return false;

            var natural = content.NaturalSize;
            // The natural size in CSS px, so a 2x serving halves it.
            float nw = (float)(natural.Width / imageScale);
            float nh = (float)(natural.Height / imageScale);
            if (!(nw > 0 && nh > 0) || float.IsInfinity(nw) || float.IsInfinity(nh))
                return false;

            if (content.Vector is { } vector)
            {
                var list = ctx.Images!.GetSvgList(vector, nw, nh);
                if (list.IsEmpty)
                    return false;
                // Vector slice units are CSS px, so the slice units and the natural size coincide.
                source = new BorderImageSource(null, list, null, nw, nh, nw, nh);
            }
            else if (content.Bitmap is { IsDisposed: false } bitmap)
                source = new BorderImageSource(bitmap, null, null, bitmap.Width, bitmap.Height, nw, nh);
            else
                return false;
        }
        else if (image is Gradient gradient)
        {
            var brush = CreateGradientBrush(s, gradient, new Rect(0, 0, area.Width, area.Height));
            if (brush is null)
                return false;
            // A gradient is laid out on the whole frame area, so its slice units are frame pixels.
            source = new BorderImageSource(null, null, brush, area.Width, area.Height, area.Width, area.Height);
        }
        else
            return false;

        // Slices, in source units.
        var slice = s.BorderImageSlice;
        float sw = source.Width, sh = source.Height;
        float sliceTop = slice.Resolve(0, sw, sh);
        float sliceRight = slice.Resolve(1, sw, sh);
        float sliceBottom = slice.Resolve(2, sw, sh);
        float sliceLeft = slice.Resolve(3, sw, sh);
        // CSS px per slice unit. A 200-px bitmap served at 2x has perX 0.5, so a 30-px slice has
        // an 'auto' width of 15.
        float perX = source.NaturalWidth / sw;
        float perY = source.NaturalHeight / sh;

        // Frame widths; 'auto' takes the slice's natural size.
        var frame = s.BorderImageWidth;
        // 'auto' widths take the slice's natural size. A gradient has none, so its 'auto' width
        // falls back to the border width.
        float wt = frame.Top.Resolve(area.Height, widths.Top, source.HasNaturalSize ? sliceTop * perY : widths.Top);
        float wr = frame.Right.Resolve(area.Width, widths.Right, source.HasNaturalSize ? sliceRight * perX : widths.Right);
        float wb = frame.Bottom.Resolve(area.Height, widths.Bottom, source.HasNaturalSize ? sliceBottom * perY : widths.Bottom);
        float wl = frame.Left.Resolve(area.Width, widths.Left, source.HasNaturalSize ? sliceLeft * perX : widths.Left);

        // Overlapping widths shrink proportionally.
        float fit = 1;
        // When opposite widths exceed the frame, all four shrink by one factor. Widths 60 and 60
        // in a 100-px frame give fit 0.833, so 50 each.
        if (wl + wr > area.Width)
            fit = Math.Min(fit, area.Width / (wl + wr));
        if (wt + wb > area.Height)
            fit = Math.Min(fit, area.Height / (wt + wb));
        if (fit < 1)
        {
            wt *= fit;
            wr *= fit;
            wb *= fit;
            wl *= fit;
        }

        float x0 = area.Left, x3 = area.Right, y0 = area.Top, y3 = area.Bottom;
        // The inner frame lines are snapped to device pixels. x1 never passes x3, and x2 never
        // precedes x1.
        float x1 = Math.Min(x3, SnapPos(x0 + wl, scale));
        float x2 = Math.Max(x1, SnapPos(x3 - wr, scale));
        float y1 = Math.Min(y3, SnapPos(y0 + wt, scale));
        float y2 = Math.Max(y1, SnapPos(y3 - wb, scale));
        // The source extent between the side slices. When it is zero or negative, the edge and
        // middle pieces on that axis are skipped.
        float middleWidth = sw - sliceLeft - sliceRight;
        float middleHeight = sh - sliceTop - sliceBottom;

        var visible = ctx.HasCull ? area.Intersect(ctx.Cull) : area;
        // Even when the frame is culled away entirely, the result is still true, because the frame
        // replaces the border whether or not any of it is visible.
        if (!(visible.Width > 0 && visible.Height > 0))
            return true;

        var repeat = s.BorderImageRepeat;
        var painter = new PiecePainter(dc, source, s.ImageRendering, visible, scale);

        // Corners.
        painter.Piece(new Rect(0, 0, sliceLeft, sliceTop), Rect.FromLTRB(x0, y0, x1, y1));
        painter.Piece(new Rect(sw - sliceRight, 0, sliceRight, sliceTop), Rect.FromLTRB(x2, y0, x3, y1));
        painter.Piece(new Rect(sw - sliceRight, sh - sliceBottom, sliceRight, sliceBottom), Rect.FromLTRB(x2, y2, x3, y3));
        painter.Piece(new Rect(0, sh - sliceBottom, sliceLeft, sliceBottom), Rect.FromLTRB(x0, y2, x1, y3));

        // Top and bottom edges.
        if (middleWidth > 0)
        {
            if (sliceTop > 0)
                painter.Edge(new Rect(sliceLeft, 0, middleWidth, sliceTop), Rect.FromLTRB(x1, y0, x2, y1),
                    middleWidth * (y1 - y0) / sliceTop, repeat.Horizontal, true);
            if (sliceBottom > 0)
                painter.Edge(new Rect(sliceLeft, sh - sliceBottom, middleWidth, sliceBottom), Rect.FromLTRB(x1, y2, x2, y3),
                    middleWidth * (y3 - y2) / sliceBottom, repeat.Horizontal, true);
        }

        // Right and left edges.
        if (middleHeight > 0)
        {
            if (sliceRight > 0)
                painter.Edge(new Rect(sw - sliceRight, sliceTop, sliceRight, middleHeight), Rect.FromLTRB(x2, y1, x3, y2),
                    middleHeight * (x3 - x2) / sliceRight, repeat.Vertical, false);
            if (sliceLeft > 0)
                painter.Edge(new Rect(0, sliceTop, sliceLeft, middleHeight), Rect.FromLTRB(x0, y1, x1, y2),
                    middleHeight * (x1 - x0) / sliceLeft, repeat.Vertical, false);
        }

        // Middle, with 'fill'.
        if (slice.Fill && middleWidth > 0 && middleHeight > 0)
        {
            // The middle's horizontal scale follows the top piece, then the bottom one, then the
            // natural scale. Its vertical scale follows the left piece, then the right one.
            float fx = Factor(y1 - y0, sliceTop, Factor(y3 - y2, sliceBottom, perX));
            float fy = Factor(x1 - x0, sliceLeft, Factor(x3 - x2, sliceRight, perY));
            painter.Middle(new Rect(sliceLeft, sliceTop, middleWidth, middleHeight), Rect.FromLTRB(x1, y1, x2, y2),
                middleWidth * fx, middleHeight * fy, repeat);
        }

        return true;
    }

    // Snaps a nonnegative length to device pixels; anything else is 0.
    private static float SnapLength(float v, float scale)
    {
        if (!(v > 0) || float.IsInfinity(v))
            return 0;

        return SnapPos(v, scale);
    }

    // Division rounding toward negative infinity.
    private static long FloorDiv(long a, int b)
    {
        // Rounds toward negative infinity, where / truncates toward zero: −7 / 2 gives −4, not −3.
        // The divisor must be positive.
        if (a < 0)
            return -((-a + b - 1) / b);

        return a / b;
    }

    /// <summary>
    /// Strict comparisons, so rectangles that only touch do not overlap. `a` must have a positive
    /// area.
    /// </summary>
    private static bool Overlaps(Rect a, Rect b) =>
        a.Width > 0 && a.Height > 0 && a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;

    // The brush with its transform followed by m.
    private static Brush WithTransform(Brush brush, in Matrix3x2 m) => brush switch
    {
        SolidColorBrush => brush,
        LinearGradientBrush linear => new LinearGradientBrush(linear.Start, linear.End, linear.Stops, linear.Spread,
            linear.Transform * m),
        RadialGradientBrush radial => new RadialGradientBrush(radial.Center, radial.Radius, radial.FocalPoint,
            radial.FocalRadius, radial.Stops, radial.Spread, radial.Transform * m),
        ConicGradientBrush conic => new ConicGradientBrush(conic.Center, conic.StartAngle, conic.Stops, conic.Spread,
            conic.SweepStart, conic.SweepEnd, conic.Transform * m),
    };

    // A bitmap holding k copies of the source's pixel rectangle side by side
    // (horizontal) or stacked; null when the rectangle is not whole pixels
    // inside the bitmap or the strip would be too large. Cached per source.
    private static Bitmap? Strip(Bitmap bitmap, Rect source, int k, bool horizontal)
    {
        int x = (int)source.X;
        int y = (int)source.Y;
        int w = (int)source.Width;
        int h = (int)source.Height;
        // The casts truncate. A rectangle reaching outside the bitmap is refused.
        if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > bitmap.Width || y + h > bitmap.Height)
            return null;
        // The size in bytes, at four bytes per pixel. A 64×16 piece with k = 32 needs 131,072
        // bytes, far under the 2 MiB limit.
        if ((long)w * h * k * 4 > MaxStripBytes)
            return null;

        var cache = s_strips.GetOrCreateValue(bitmap);
        lock (cache)
        {
            long version = bitmap.Version;
            var items = cache.Items;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // An entry matches on rectangle, factor and direction. A match with a stale
                // version is removed and rebuilt below, not kept beside the new one.
                if (item.K == k && item.Horizontal == horizontal && item.Rect == source)
                {
                    if (item.Version == version)
                        return item.Bitmap;

                    items.RemoveAt(i);
                    break;
                }
            }

            var strip = new Bitmap(horizontal ? new PixelSize(w * k, h) : new PixelSize(w, h * k), bitmap.Format);
            const int bytesPerPixel = 4;
            for (int row = 0; row < h; row++)
            {
                var src = bitmap.GetRow(y + row).Slice(x * bytesPerPixel, w * bytesPerPixel);
                if (horizontal)
                {
                    var dst = strip.GetRow(row);
                    for (int i = 0; i < k; i++)
                        src.CopyTo(dst.Slice(i * w * bytesPerPixel));
                }
                else
                {
                    for (int i = 0; i < k; i++)
                        src.CopyTo(strip.GetRow(i * h + row));
                }
            }
            strip.Invalidate();
            GC.KeepAlive(bitmap);

            // Eviction is first-in, first-out: the oldest entry goes once eight are held.
            if (items.Count >= MaxStripsPerBitmap)
                items.RemoveAt(0);
            items.Add((version, source, k, horizontal, strip));
            return strip;
        }
    }

    private readonly struct BorderImageSource
    {
        public BorderImageSource(Bitmap? bitmap, DisplayList? vector, Brush? gradient,
            float width, float height, float naturalWidth, float naturalHeight)
        {
            Bitmap = bitmap;
            Vector = vector;
            Gradient = gradient;
            Width = width;
            Height = height;
            NaturalWidth = naturalWidth;
            NaturalHeight = naturalHeight;
        }

        public Bitmap? Bitmap { get; }
        public DisplayList? Vector { get; }
        public Brush? Gradient { get; }

        /// <summary>
        /// Source picture size in slice units: natural size for SVG, pixels for
        /// raster bitmaps, the frame area for gradients.
        /// </summary>
        public float Width { get; }
        public float Height { get; }

        /// <summary>Natural content size in CSS pixels (gradients have none).</summary>
        public float NaturalWidth { get; }
        public float NaturalHeight { get; }
        public bool HasNaturalSize => Gradient is null;
    }

    // Tiling of one border-image piece along one axis: tiles First..Last,
    // starting at Origin + index · Step.
    private readonly struct PieceAxis
    {
        public PieceAxis(double origin, double step, double size, long first, long last)
        {
            Origin = origin;
            Step = step;
            Size = size;
            First = first;
            Last = last;
        }

        public double Origin { get; }
        public double Step { get; }
        public double Size { get; }
        public long First { get; }
        public long Last { get; }

        public bool Contiguous => Step == Size;

        // 'stretch' is one piece over the whole span; 'round' fits a whole
        // number of tiles; 'space' spreads whole tiles with equal gaps; 'repeat'
        // centres the tiling on the span.
        public static PieceAxis For(CssBorderImageRepeatStyle style, double start, double end, double tile)
        {
            double span = end - start;
            // An empty or NaN span yields the empty tiling First 0, Last −1.
            if (!(span > 0))
                return new PieceAxis(start, 1, 0, 0, -1);

            // 'stretch' draws the piece once over the whole span. So does a tile size that is
            // zero, negative, NaN or infinite.
            if (style == CssBorderImageRepeatStyle.Stretch || !(tile > 0) || double.IsInfinity(tile))
                return new PieceAxis(start, span, span, 0, 0);

            switch (style)
            {
                case CssBorderImageRepeatStyle.Round:
                    // 'round' takes the nearest whole tile count, ties away from zero and at least
                    // 1, and stretches the tiles to fill the span exactly. A span of 100 with tile
                    // 30 gives 3 tiles of 33.33.
                    double count = Math.Max(1, Math.Round(span / tile, MidpointRounding.AwayFromZero));
                    double size = span / count;
                    return new PieceAxis(start, size, size, 0, (long)count - 1);
                case CssBorderImageRepeatStyle.Space:
                    // The 1e-6 lets a tile that fits exactly, apart from rounding, still count.
                    // Less than one whole tile paints nothing.
                    double fits = Math.Floor(span / tile + 1e-6);
                    if (fits < 1)
                        return new PieceAxis(start, 1, 0, 0, -1);
                    // Unlike background 'space', there is also a gap before the first tile and
                    // after the last, so there are fits + 1 gaps. A span of 100 with tile 30 gives
                    // 3 tiles with gaps of 2.5, starting at 2.5, 35 and 67.5.
                    double gap = Math.Max(0, (span - fits * tile) / (fits + 1));
                    return new PieceAxis(start + gap, tile + gap, tile, 0, (long)fits - 1);
                default:
                    // 'repeat' centres one tile on the span and extends the indices both ways, so
                    // First is usually negative. A span of 100 with tile 30 puts tile 0 at 35..65
                    // and gives First −2, Last 2.
                    double origin = start + (span - tile) / 2;
                    long first = (long)Math.Floor((start - origin) / tile);
                    long last = (long)Math.Ceiling((end - origin) / tile) - 1;
                    return new PieceAxis(origin, tile, tile, first, last);
            }
        }

        // The same tiling restricted to the tiles overlapping [lo, hi).
        public PieceAxis Cull(double lo, double hi)
        {
            // An empty tiling, or a Step that is not positive, is returned unchanged.
            if (First > Last || !(Step > 0))
                return this;

            // This is the same overlap test as AxisTiling.Range, clamped into the original
            // First..Last, so culling never adds tiles.
            long first = Math.Max(First, (long)Math.Floor((lo - Size - Origin) / Step) + 1);
            long last = Math.Min(Last, (long)Math.Ceiling((hi - Origin) / Step) - 1);
            return new PieceAxis(Origin, Step, Size, first, last);
        }

        public long Count => Last < First ? 0 : Last - First + 1;
    }

    // Draws the pieces of one border image, culled to the visible rectangle.
    private readonly partial struct PiecePainter
    {
        private readonly DrawingContext _dc;
        private readonly BorderImageSource _src;
        private readonly CssImageRendering _rendering;
        private readonly Rect _visible;
        private readonly float _scale;

        public PiecePainter(DrawingContext dc, in BorderImageSource src, CssImageRendering rendering,
            Rect visible, float scale)
        {
            _dc = dc;
            _src = src;
            _rendering = rendering;
            _visible = visible;
            _scale = scale;
        }

        // One piece stretched over its destination.
        public void Piece(Rect source, Rect dst)
        {
            if (!(source.Width > 0 && source.Height > 0) || !(dst.Width > 0 && dst.Height > 0))
                return;

            Draw(source, dst, dst);
        }

        // Extent of tiles from..to (exclusive) along an axis: fLo/fHi are the
        // full, snapped bounds, pLo/pHi the part inside [lo, hi].
        private void Bounds(in PieceAxis a, long from, long to, float lo, float hi,
            out float pLo, out float pHi, out float fLo, out float fHi)
        {
            double start = a.Origin + from * a.Step;
            // In a contiguous tiling the block ends where tile `to` starts, so adjacent blocks
            // share an edge exactly. Otherwise it ends at the last tile's far edge.
            double end = a.Contiguous ? a.Origin + to * a.Step : a.Origin + (to - 1) * a.Step + a.Size;
            // An edge within 1e-4 of the span bound takes the bound itself, so rounding opens no
            // sliver at the piece's ends. Interior edges snap to device pixels. An edge beyond the
            // bound keeps its exact value, because pLo/pHi clip it anyway.
            fLo = Math.Abs(start - lo) <= 1e-4 ? lo : start > lo ? SnapPos(start, _scale) : (float)start;
            fHi = Math.Abs(end - hi) <= 1e-4 ? hi : end < hi ? SnapPos(end, _scale) : (float)end;
            pLo = Math.Max(lo, fLo);
            pHi = Math.Min(hi, fHi);
        }

        // Draws the part of the source mapped onto `full` that falls in `part`.
        private void Draw(Rect source, Rect full, Rect part)
        {
            // Pieces outside the visible rectangle, and empty destinations, record nothing.
            if (!Overlaps(part, _visible) || !(full.Width > 0 && full.Height > 0))
                return;

            // A bitmap is cropped in source space instead of clipped, so no clip is recorded per
            // tile.
            if (_src.Bitmap is { } bitmap)
            {
                DrawBitmapPart(bitmap, source, full, part);
                return;
            }

            float sx = full.Width / source.Width;
            float sy = full.Height / source.Height;
            // This maps the slice onto `full`: x' = sx·x + full.X − source.X·sx, which puts the
            // slice's left edge at full.X. Only `part` is filled or clipped, so a cut tile shows
            // the matching part of the slice.
            var m = new Matrix3x2(sx, 0, 0, sy, full.X - source.X * sx, full.Y - source.Y * sy);

            if (_src.Gradient is { } gradient)
            {
                _dc.FillRect(part, new Paint(WithTransform(gradient, m)));
                return;
            }

            if (_src.Vector is { } vector)
            {
                _dc.Save();
                _dc.ClipRect(part, antiAlias: true);
                _dc.Transform(m);
                _dc.DrawDisplayList(vector);
                _dc.Restore();
            }
        }

        private void DrawBitmapPart(Bitmap bitmap, Rect source, Rect full, Rect part)
        {
            if (!Overlaps(part, _visible) || !(full.Width > 0 && full.Height > 0))
                return;

            // These are source units per destination unit, used to map `part` back into the slice.
            // A 10-unit slice drawn over 40 px, with `part` its right half, crops source 5..10.
            double sx = (double)source.Width / full.Width;
            double sy = (double)source.Height / full.Height;
            double left = source.X + ((double)part.Left - full.Left) * sx;
            double right = source.X + ((double)part.Right - full.Left) * sx;
            double top = source.Y + ((double)part.Top - full.Top) * sy;
            double bottom = source.Y + ((double)part.Bottom - full.Top) * sy;
            // Clamped to the slice, so rounding cannot sample pixels outside the piece's own
            // source rectangle.
            left = Math.Max(source.Left, left);
            right = Math.Min(source.Right, Math.Max(left, right));
            top = Math.Max(source.Top, top);
            bottom = Math.Min(source.Bottom, Math.Max(top, bottom));

            var crop = Rect.FromLTRB((float)left, (float)top, (float)right, (float)bottom);
            if (!(crop.Width > 0 && crop.Height > 0))
                return;

            ImagePainter.DrawBitmap(_dc, bitmap, crop, part, _rendering);
        }

        // How many copies of a whole-pixel bitmap piece one strip should hold so
        // a contiguous tiling draws at least MinBlockDevicePixels per tile.
        private int StripFactor(Rect source, in PieceAxis axis, bool horizontal)
        {
            static bool IsInteger(float v) => v == Math.Floor(v) && v >= 0;

            // Only bitmap sources tiled contiguously with at least two tiles gain from merging.
            if (_src.Bitmap is null || !axis.Contiguous || axis.Count < 2)
                return 1;
            // A strip copies whole pixels, so a slice with a fractional origin or size is drawn
            // tile by tile.
            if (!IsInteger(source.X) || !IsInteger(source.Y) || !IsInteger(source.Width) || !IsInteger(source.Height))
                return 1;

            double device = axis.Size * Math.Max(_scale, 0.001f);
            if (!(device > 0) || device >= MinBlockDevicePixels)
                return 1;

            int pixels = (int)(horizontal ? source.Width : source.Height);
            if (pixels <= 0)
                return 1;

            // Enough copies for one strip draw to reach 64 device pixels, limited so the strip
            // stays within MaxStripSide pixels. An 8-px piece drawn 4 device px wide gives k = 16
            // (the limit, 2048 / 8 = 256, does not bind).
            int k = (int)Math.Ceiling(MinBlockDevicePixels / device);
            return Math.Max(1, Math.Min(k, MaxStripSide / pixels));
        }
    }

    private readonly partial struct PiecePainter
    {
        // An edge piece tiled along its edge (horizontal for top and bottom): tiles
        // `tile` long, stretched across the edge. Contiguous bitmap tiles are drawn in
        // strips of several copies at a time.
        public void Edge(Rect source, Rect dst, double tile, CssBorderImageRepeatStyle style, bool horizontal)
        {
            if (!(source.Width > 0 && source.Height > 0) || !(dst.Width > 0 && dst.Height > 0))
                return;

            float lo = horizontal ? dst.Left : dst.Top, hi = horizontal ? dst.Right : dst.Bottom;
            var axis = PieceAxis.For(style, lo, hi, tile)
                .Cull(horizontal ? _visible.Left : _visible.Top, horizontal ? _visible.Right : _visible.Bottom);
            int k = StripFactor(source, axis, horizontal);
            var strip = k > 1 && _src.Bitmap is { } bitmap ? Strip(bitmap, source, k, horizontal) : null;
            if (strip is null)
                k = 1;

            for (long i = axis.First; i <= axis.Last; i += k)
            {
                long to = Math.Min(axis.Last + 1, i + k);
                Bounds(axis, i, to, lo, hi, out float pLo, out float pHi, out float fLo, out float fHi);
                if (!(pHi > pLo))
                    continue;
                var full = horizontal ? Rect.FromLTRB(fLo, dst.Top, fHi, dst.Bottom) : Rect.FromLTRB(dst.Left, fLo, dst.Right, fHi);
                var part = horizontal ? Rect.FromLTRB(pLo, dst.Top, pHi, dst.Bottom) : Rect.FromLTRB(dst.Left, pLo, dst.Right, pHi);
                if (strip is null)
                {
                    Draw(source, full, part);
                    continue;
                }
                // A block of n tiles takes the first n copies of the strip.
                int n = (int)(to - i);
                var block = horizontal ? new Rect(0, 0, source.Width * n, source.Height) : new Rect(0, 0, source.Width, source.Height * n);
                DrawBitmapPart(strip, block, full, part);
            }
        }

        // The middle piece tiled on both axes, tiles tileWidth × tileHeight.
        public void Middle(Rect source, Rect dst, float tileWidth, float tileHeight, CssBorderImageRepeat repeat)
        {
            if (!(source.Width > 0 && source.Height > 0) || !(dst.Width > 0 && dst.Height > 0))
                return;

            var ax = PieceAxis.For(repeat.Horizontal, dst.Left, dst.Right, tileWidth).Cull(_visible.Left, _visible.Right);
            var ay = PieceAxis.For(repeat.Vertical, dst.Top, dst.Bottom, tileHeight).Cull(_visible.Top, _visible.Bottom);
            for (long y = ay.First; y <= ay.Last; y++)
            {
                Bounds(ay, y, y + 1, dst.Top, dst.Bottom, out float pTop, out float pBottom, out float fTop, out float fBottom);
                if (!(pBottom > pTop))
                    continue;
                for (long x = ax.First; x <= ax.Last; x++)
                {
                    Bounds(ax, x, x + 1, dst.Left, dst.Right, out float pLeft, out float pRight, out float fLeft, out float fRight);
                    if (pRight > pLeft)
                        Draw(source, Rect.FromLTRB(fLeft, fTop, fRight, fBottom), Rect.FromLTRB(pLeft, pTop, pRight, pBottom));
                }
            }
        }
    }

    // ---------------------------------------------------------------- styled borders

    internal static bool IsBandedStyle(CssLineStyle s) =>
        s is CssLineStyle.Double or CssLineStyle.Groove or CssLineStyle.Ridge
            or CssLineStyle.Inset or CssLineStyle.Outset;

    // Whether any painted side needs bands or strokes rather than a solid fill.
    private static bool NeedsStyledPainter(in StyledSides sides)
    {
        bool stroked = false;
        for (int i = 0; i < 4; i++)
        {
            var side = sides[i];
            if (!(side.Width > 0))
                continue;

            // A banded side decides at once. A dotted or dashed one is noted in case no banded
            // side follows. Solid and the remaining styles return false and take the plain paths.
            if (IsBandedStyle(side.Style))
                return true;
            if (side.Style is CssLineStyle.Dotted or CssLineStyle.Dashed)
                stroked = true;
        }

        return stroked;
    }

    private static float SideWidth(in BorderWidths w, int side) => side switch
    {
        0 => w.Top,
        1 => w.Right,
        2 => w.Bottom,
        _ => w.Left,
    };

    /// <summary>
    /// The nearest whole device pixel. Midpoints round to even, so 2.5 counts as 2.
    /// </summary>
    private static int DeviceWidth(float width, float scale) =>
        width > 0 ? (int)Math.Round(width * scale) : 0;

    // Inset of a band's outer edge from the border edge: the whole-device-pixel
    // split of 'double' into thirds and of the shaded styles into halves.
    private static float BandStart(BandKind kind, float width, float scale)
    {
        int device = DeviceWidth(width, scale);
        // Integer division keeps every band edge on a device pixel. For a 'double' 5 device px
        // wide, the outer band ends at (5 + 1) / 3 = 2 and the inner starts at (2·5 + 1) / 3 = 3,
        // leaving a 1-px gap. Halves of 5 px split at 5 / 2 = 2.
        return kind switch
        {
            BandKind.DoubleInner => (2 * device + 1) / 3 / scale,
            BandKind.HalfInner => device / 2 / scale,
            _ => 0,
        };
    }

    // Inset of a band's inner edge from the border edge.
    private static float BandEnd(BandKind kind, float width, float scale)
    {
        int device = DeviceWidth(width, scale);
        // Outer bands end at a split. Every other kind runs to the full width, in CSS px.
        return kind switch
        {
            BandKind.DoubleOuter => (device + 1) / 3 / scale,
            BandKind.HalfOuter => device / 2 / scale,
            _ => Math.Max(0, width),
        };
    }

    // The bands (and stroke) one side paints. Top and left sides take the
    // darker shade for 'groove' and 'inset'; a 'double' border thinner than three
    // device pixels is solid.
    private static SideBands Decompose(in StyledSide side, bool topLeft, float scale)
    {
        if (!(side.Width > 0))
            return default;

        var color = side.Color;
        switch (side.Style)
        {
            case CssLineStyle.Double:
                // Under three device pixels there is no room for two lines and a gap.
                if (DeviceWidth(side.Width, scale) < 3)
                    return new SideBands(BandKind.Full, color);
                return new SideBands(BandKind.DoubleOuter, color, BandKind.DoubleInner, color);
            case CssLineStyle.Groove:
                // For groove, top and left get the dark shade outside and the light shade inside;
                // ridge reverses this. Inset darkens top and left, outset bottom and right.
                return Halves(ShadeBorderColor(color, topLeft), ShadeBorderColor(color, !topLeft));
            case CssLineStyle.Ridge:
                return Halves(ShadeBorderColor(color, !topLeft), ShadeBorderColor(color, topLeft));
            case CssLineStyle.Inset:
                return new SideBands(BandKind.Full, ShadeBorderColor(color, topLeft));
            case CssLineStyle.Outset:
                return new SideBands(BandKind.Full, ShadeBorderColor(color, !topLeft));
            case CssLineStyle.Dotted:
            case CssLineStyle.Dashed:
                // Dotted and dashed sides paint no band. Their colour rides in C0 for the stroke
                // pass.
                return new SideBands(BandKind.None, color, BandKind.None, default, side.Style);
            default:
                return new SideBands(BandKind.Full, color);
        }
    }

    // Two-tone sides: opaque colours paint the outer colour over the whole width
    // and the inner half on top; translucent ones paint disjoint halves.
    private static SideBands Halves(Color outer, Color inner)
    {
        // Overlapping translucent halves would blend twice where they meet, so they are kept
        // disjoint. Opaque halves may overlap: the inner half painted over the full-width band
        // leaves a single boundary.
        if (!outer.IsOpaque || !inner.IsOpaque)
            return new SideBands(BandKind.HalfOuter, outer, BandKind.HalfInner, inner);

        return new SideBands(BandKind.Full, outer, BandKind.HalfInner, inner);
    }

    // Paints styled borders band by band: each band kind is a ring between two
    // insets of the border box; a ring whose sides share one colour is filled
    // at once, otherwise each colour fills its sides' quads (or, with rounded
    // corners, the ring clipped to its sides' trapezoids). Dotted and dashed
    // sides are stroked afterwards.
    private static void PaintStyledBorder(DrawingContext dc, in RoundRect outer, in RoundRect inner,
        in BorderWidths w, in StyledSides sides, float scale)
    {
        bool rect = outer.IsRect && inner.IsRect;
        var bands = new FourBands(
            Decompose(sides[0], true, scale),
            Decompose(sides[1], false, scale),
            Decompose(sides[2], false, scale),
            Decompose(sides[3], true, scale));

        // Band kinds paint in enum order, so a Full band lies under a HalfInner band painted
        // later. The opaque two-tone case relies on this.
        for (var kind = BandKind.Full; kind <= BandKind.HalfInner; kind++)
        {
            bool any = false;
            bool paints = false;
            bool uniform = true;
            Color color = default;
            for (int side = 0; side < 4; side++)
            {
                float width = SideWidth(w, side);
                if (!(width > 0))
                    continue;

                if (!bands[side].TryGet(kind, out var bandColor))
                {
                    // A painted side that lacks this band kind keeps the ring from being filled
                    // whole.
                    uniform = false;
                    continue;
                }

                if (!any)
                    color = bandColor;
                else if (bandColor != color)
                    uniform = false;
                any = true;

                // Bands that come out empty after the device-pixel split do not count.
                if (BandEnd(kind, width, scale) > BandStart(kind, width, scale))
                    paints = true;
            }

            if (!any || !paints)
                continue;

            var bandOuter = BandShape(outer, inner, w, kind, true, scale);
            var bandInner = BandShape(outer, inner, w, kind, false, scale);
            if (uniform)
            {
                if (!color.IsTransparent)
                    dc.FillPath(Ring(bandOuter, bandInner), color);
                continue;
            }

            // The ring is built before Scratch is taken for the side paths. Building it afterwards
            // would clear that builder, since Ring uses Scratch too.
            var ring = rect ? null : Ring(bandOuter, bandInner);
            int done = 0;
            for (int side = 0; side < 4; side++)
            {
                // `done` marks sides already painted, so each colour's sides go into one path and
                // no side paints twice.
                if ((done & 1 << side) != 0 || !HasBand(bands, w, kind, side, scale, out var sideColor))
                    continue;

                // All sides of this colour go into one path.
                var pb = Scratch(FillRule.NonZero);
                for (int other = side; other < 4; other++)
                {
                    if ((done & 1 << other) != 0 || !HasBand(bands, w, kind, other, scale, out var otherColor)
                        || otherColor != sideColor)
                        continue;

                    done |= 1 << other;
                    float width = SideWidth(w, other);
                    // With square corners each side gets an exact quad between the band's insets.
                    // With rounded ones, the ring is clipped to each side's region.
                    if (ring is null)
                        AddBandQuad(pb, outer.Rect, inner.Rect, other, width,
                            BandStart(kind, width, scale), BandEnd(kind, width, scale));
                    else
                        AddSideTrapezoid(pb, outer, inner, other, scale);
                }

                // A transparent group has already set `done` for its sides; it just paints
                // nothing.
                if (sideColor.IsTransparent)
                    continue;

                var path = pb.ToPath();
                if (ring is null)
                    dc.FillPath(path, sideColor);
                else
                {
                    dc.Save();
                    dc.ClipPath(path, antiAlias: true);
                    dc.FillPath(ring, sideColor);
                    dc.Restore();
                }
            }
        }

        // Strokes are drawn after all bands.
        for (int side = 0; side < 4; side++)
        {
            var band = bands[side];
            if (band.Stroke == CssLineStyle.None || !(SideWidth(w, side) > 0) || band.C0.IsTransparent)
                continue;

            if (rect)
                StrokeSide(dc, outer.Rect, inner.Rect, w, side, band.Stroke, band.C0);
            else
                StrokeRoundedSide(dc, outer, inner, w, side, band.Stroke, band.C0, scale);
        }
    }

    // Dots or dashes along the centre line of one side of a rounded border,
    // spread evenly over its length.
    private static void StrokeRoundedSide(DrawingContext dc, in RoundRect outer, in RoundRect inner,
        in BorderWidths w, int side, CssLineStyle style, Color color, float scale)
    {
        float width = SideWidth(w, side);
        // The centre line lies halfway through the border: the box inset by half of each width.
        var mid = InnerShape(outer, new BorderWidths(w.Top / 2, w.Right / 2, w.Bottom / 2, w.Left / 2));
        var pb = Scratch(FillRule.NonZero);
        float length = AddSideCenterline(pb, outer, mid, w, side);
        // An empty or infinite centre line draws nothing.
        if (!(length > 0) || float.IsInfinity(length))
            return;

        Stroke stroke;
        if (style == CssLineStyle.Dotted)
        {
            // Whole dots spaced evenly, about two widths apart. Length 100 with width 3 gives 17
            // dots 5.88 apart. The zero-length dash with round caps draws each dot, and the
            // half-step offset puts the first and last dots half a step from the ends.
            int count = Math.Max(1, (int)Math.Round(length / (2 * width)));
            float step = length / count;
            stroke = new Stroke(width, StrokeCap.Round, StrokeJoin.Round, 4, new[] { 0f, step }, step / 2);
        }
        else
        {
            float dash = 3 * width;
            // Dash and gap fill the length in whole periods. Since the line starts half a dash in,
            // it also ends half a dash in. Length 100 with width 2 gives dashes of 6, 8 periods
            // and gaps of 6.5.
            int count = (int)Math.Round(length / (2 * dash));
            float gap = count >= 1 ? length / count - dash : 0;
            // If no whole period fits, or the gap vanishes, the side is a solid line.
            stroke = count >= 1 && gap > 0
                ? new Stroke(width, StrokeCap.Flat, StrokeJoin.Miter, 4, new[] { dash, gap }, dash / 2)
                : new Stroke(width, StrokeCap.Flat, StrokeJoin.Miter, 4);
        }

        dc.StrokePath(pb.ToPath(), color, stroke);
    }

    private static Size CornerRadius(in RoundRect r, int corner) => corner switch
    {
        0 => r.TopLeft,
        1 => r.TopRight,
        2 => r.BottomRight,
        _ => r.BottomLeft,
    };

    // Point at angle alpha on a corner's quarter ellipse (centre c, radii a, b),
    // measured from the corner's start, with its tangent d.
    private static Point ArcPoint(int corner, Point c, float a, float b, double alpha, out Vector2 d)
    {
        // alpha runs clockwise from the corner's first side. For the top-left corner, 0 is the
        // left end (c.X − a, c.Y) and π/2 the top end (c.X, c.Y − b). d is the derivative with
        // respect to alpha, not a unit vector.
        float cos = (float)Math.Cos(alpha);
        float sin = (float)Math.Sin(alpha);
        switch (corner)
        {
            case 0:
                d = new Vector2(a * sin, -b * cos);
                return new Point(c.X - a * cos, c.Y - b * sin);
            case 1:
                d = new Vector2(a * cos, b * sin);
                return new Point(c.X + a * sin, c.Y - b * cos);
            case 2:
                d = new Vector2(-a * sin, b * cos);
                return new Point(c.X + a * cos, c.Y + b * sin);
            default:
                d = new Vector2(-a * cos, -b * sin);
                return new Point(c.X - a * sin, c.Y + b * cos);
        }
    }

    // Angle at which a corner divides between its two sides, from the outer
    // radius' proportions.
    private static double SplitAngle(int corner, float a, float b, Size outerRadius) =>
        corner is 0 or 2
            ? Math.Atan2(a * outerRadius.Height, b * outerRadius.Width)
            : Math.Atan2(b * outerRadius.Width, a * outerRadius.Height);

    // Adds one side's centre line to the path: the second half of its starting
    // corner, the straight run, then the first half of its ending corner. Quarter
    // arcs are cubic Béziers, split into two spans when the sweep exceeds 45
    // degrees; a sharp corner contributes half the neighbouring width as a line.
    // Returns the line's length.
    private static float AddSideCenterline(PathBuilder pb, in RoundRect outerShape, in RoundRect midShape,
        in BorderWidths widths, int side)
    {
        // 'in' parameters cannot be captured by the local functions below.
        var outer = outerShape;
        var mid = midShape;
        var w = widths;

        int c0 = side;
        int c1 = (side + 1) % 4;

        var r = mid.Rect;
        double length = 0;
        bool started = false;
        Point current = default;

        void arc(int corner, bool tail)
        {
            var rad = CornerRadius(mid, corner);
            float a = rad.Width, b = rad.Height;
            Point vertex;
            switch (corner)
            {
                case 0: vertex = new Point(r.Left, r.Top); break;
                case 1: vertex = new Point(r.Right, r.Top); break;
                case 2: vertex = new Point(r.Right, r.Bottom); break;
                default: vertex = new Point(r.Left, r.Bottom); break;
            }

            // A zero or NaN radius on either axis is a sharp corner.
            if (!(a > 0) || !(b > 0))
            {
                // Sharp corner: a line along the side.
                float len = SideWidth(w, tail ? (side + 3) % 4 : (side + 1) % 4) / 2;
                var dir = side switch
                {
                    0 => new Vector2(1, 0),
                    1 => new Vector2(0, 1),
                    2 => new Vector2(-1, 0),
                    _ => new Vector2(0, -1),
                };
                var head = tail ? new Point(vertex.X - dir.X * len, vertex.Y - dir.Y * len)
                                : new Point(vertex.X + dir.X * len, vertex.Y + dir.Y * len);
                Line(tail ? head : vertex, tail ? vertex : head);
                return;
            }

            switch (corner)
            {
                case 0: vertex = new Point(r.Left + a, r.Top + b); break;
                case 1: vertex = new Point(r.Right - a, r.Top + b); break;
                case 2: vertex = new Point(r.Right - a, r.Bottom - b); break;
                default: vertex = new Point(r.Left + a, r.Bottom - b); break;
            }

            // When a / b matches the outer radius' width / height, the split falls at 45 degrees.
            double split = SplitAngle(corner, a, b, CornerRadius(outer, corner));
            // The tail covers split..π/2 of the starting corner and the head covers 0..split of
            // the ending one. The straight run is the LineTo that joins them.
            double from = tail ? split : 0;
            double to = tail ? Math.PI / 2 : split;
            // A sweep under 1e-6 adds only its end point, so the straight run still reaches it.
            if (!(to - from > 1e-6))
            {
                var t = ArcPoint(corner, vertex, a, b, tail ? to : from, out _);
                Line(t, t);
                return;
            }

            // A sweep over 45 degrees is split in two to keep each cubic close to the arc.
            int spans = to - from > Math.PI / 4 ? 2 : 1;
            double step = (to - from) / spans;
            for (int s = 0; s < spans; s++)
            {
                double a0 = from + s * step, a1 = a0 + step;
                var p0 = ArcPoint(corner, vertex, a, b, a0, out var d0);
                var p1 = ArcPoint(corner, vertex, a, b, a1, out var d1);

                // Cubic control offset for a circular arc of angular step:
                // 4/3 · tan(step/4).
                float k = (float)(4.0 / 3.0 * Math.Tan(step / 4));
                if (!started)
                {
                    pb.MoveTo(p0);
                    started = true;
                }
                else if (p0.X != current.X || p0.Y != current.Y)
                {
                    length += Distance(current, p0);
                    pb.LineTo(p0);
                }
                // The controls are offset along the parametric derivative, not a unit tangent.
                // This makes the curve the affine image of the circular approximation, so it fits
                // the ellipse as well.
                pb.CubicTo(new Point(p0.X + d0.X * k, p0.Y + d0.Y * k),
                           new Point(p1.X - d1.X * k, p1.Y - d1.Y * k), p1);
                current = p1;
                // The length adds the true arc length, not the Bézier's.
                length += ArcLength(corner, vertex, a, b, a0, a1);
            }
        }

        void Line(Point p0, Point p1)
        {
            if (!started)
            {
                pb.MoveTo(p0);
                started = true;
            }
            else if (p0.X != current.X || p0.Y != current.Y)
            {
                length += Distance(current, p0);
                pb.LineTo(p0);
            }

            if (p1.X != p0.X || p1.Y != p0.Y)
            {
                length += Distance(p0, p1);
                pb.LineTo(p1);
            }
            current = p1;
        }

        arc(c0, true);
        arc(c1, false);
        return (float)length;
    }

    private static double Distance(Point a, Point b) =>
        Math.Sqrt((b.X - a.X) * (double)(b.X - a.X) + (b.Y - a.Y) * (double)(b.Y - a.Y));

    // Composite Simpson over eight intervals of the elliptic arc's speed.
    private static double ArcLength(int corner, Point c, float a, float b, double a0, double a1)
    {
        const int n = 8;
        // The eight intervals are weighted 1, 4, 2, 4, …, 4, 1, summed and multiplied by h / 3. n
        // must stay even for Simpson's rule.
        double h = (a1 - a0) / n;
        double sum = 0;
        for (int i = 0; i <= n; i++)
        {
            ArcPoint(corner, c, a, b, a0 + i * h, out var d);
            double speed = Math.Sqrt(d.X * (double)d.X + d.Y * (double)d.Y);
            double w = i == 0 || i == n ? 1 : (i % 2 == 1 ? 4 : 2);
            sum += w * speed;
        }

        return sum * h / 3;
    }

    // One edge of a band ring: the border box inset by the band's start
    // (start = true) or end on every side.
    private static RoundRect BandShape(in RoundRect outer, in RoundRect inner, in BorderWidths w,
        BandKind kind, bool start, float scale)
    {
        float Inset(float width) => start ? BandStart(kind, width, scale) : BandEnd(kind, width, scale);

        float t = Inset(w.Top), rt = Inset(w.Right), b = Inset(w.Bottom), l = Inset(w.Left);

        // No inset is the outer shape and the full widths the inner one.
        if (t == 0 && rt == 0 && b == 0 && l == 0)
            return outer;
        if (t == Math.Max(0, w.Top) && rt == Math.Max(0, w.Right) && b == Math.Max(0, w.Bottom) && l == Math.Max(0, w.Left))
            return inner;

        return InnerShape(outer, new BorderWidths(t, rt, b, l));
    }

    // Top, right, bottom, left sides in clockwise order: the (start, end)
    // corners of each side on the outer and the inner edge.
    private static void SideCorners(Rect o, Rect i, int side, out Point oa, out Point ob, out Point ia, out Point ib)
    {
        switch (side)
        {
            case 0: oa = new Point(o.Left, o.Top); ob = new Point(o.Right, o.Top); ia = new Point(i.Left, i.Top); ib = new Point(i.Right, i.Top); return;
            case 1: oa = new Point(o.Right, o.Top); ob = new Point(o.Right, o.Bottom); ia = new Point(i.Right, i.Top); ib = new Point(i.Right, i.Bottom); return;
            case 2: oa = new Point(o.Right, o.Bottom); ob = new Point(o.Left, o.Bottom); ia = new Point(i.Right, i.Bottom); ib = new Point(i.Left, i.Bottom); return;
            default: oa = new Point(o.Left, o.Bottom); ob = new Point(o.Left, o.Top); ia = new Point(i.Left, i.Bottom); ib = new Point(i.Left, i.Top); return;
        }
    }

    // The point `depth` px inward along the corner diagonal from the outer vertex.
    private static Point OnDiagonal(Point o, Point i, int side, float depth, float width)
    {
        // A depth of zero or less is the outer vertex itself.
        if (depth <= 0)
            return o;

        // The point moves `depth` across the side, and the same fraction of the outer-to-inner
        // vertex offset along it, following the corner's slanted join. For a top side 10 wide
        // beside a 20-px left side: oa (0, 0), ia (20, 10), and depth 5 gives (10, 5).
        float f = depth / width;
        switch (side)
        {
            case 0: return new Point(o.X + (i.X - o.X) * f, o.Y + depth);
            case 1: return new Point(o.X - depth, o.Y + (i.Y - o.Y) * f);
            case 2: return new Point(o.X + (i.X - o.X) * f, o.Y - depth);
            default: return new Point(o.X + depth, o.Y + (i.Y - o.Y) * f);
        }
    }

    private static bool HasBand(in FourBands bands, in BorderWidths w, BandKind kind, int side, float scale, out Color color)
    {
        var width = SideWidth(w, side);
        if (!(width > 0) || !bands[side].TryGet(kind, out color))
        {
            color = default;
            return false;
        }

        // Only bands that actually paint something.
        return BandEnd(kind, width, scale) > BandStart(kind, width, scale);
    }

    // The quad of one side between insets s0 and s1, bounded by the corner
    // diagonals.
    private static void AddBandQuad(PathBuilder pb, Rect o, Rect i, int side, float width,
        float s0, float s1)
    {
        SideCorners(o, i, side, out var oa, out var ob, out var ia, out var ib);
        var s0a = OnDiagonal(oa, ia, side, s0, width);
        var s0b = OnDiagonal(ob, ib, side, s0, width);
        // A band reaching the full width uses the inner vertices directly instead of recomputing
        // them.
        var s1b = s1 >= width ? ib : OnDiagonal(ob, ib, side, s1, width);
        var s1a = s1 >= width ? ia : OnDiagonal(oa, ia, side, s1, width);
        pb.MoveTo(s0a).LineTo(s0b).LineTo(s1b).LineTo(s1a).Close();
    }

    // The region of one side of a rounded ring: from its outer edge to the
    // corner split points, widened by one device pixel along the side.
    private static void AddSideTrapezoid(PathBuilder pb, in RoundRect outer, in RoundRect inner, int side, float scale)
    {
        var o = outer.Rect;
        var i = inner.Rect;
        // One device pixel in CSS units. Each region reaches that far past its split points, so
        // neighbouring sides overlap instead of leaving an antialiased seam.
        var step = 1 / scale;
        var ol0 = CornerSplit(outer.TopLeft, o.Left, o.Top, i.Left, i.Top);
        var or0 = CornerSplit(outer.TopRight, o.Right, o.Top, i.Right, i.Top);
        var orb = CornerSplit(outer.BottomRight, o.Right, o.Bottom, i.Right, i.Bottom);
        var olb = CornerSplit(outer.BottomLeft, o.Left, o.Bottom, i.Left, i.Bottom);

        switch (side)
        {
            case 0: // top
                pb.MoveTo(new Point(o.Left, o.Top)).LineTo(new Point(o.Right, o.Top))
                  .LineTo(Shift(or0, step, 0))
                  .LineTo(Shift(ol0, -step, 0)).Close();
                break;
            case 1: // right
                pb.MoveTo(new Point(o.Right, o.Top)).LineTo(new Point(o.Right, o.Bottom))
                  .LineTo(Shift(orb, 0, step))
                  .LineTo(Shift(or0, 0, -step)).Close();
                break;
            case 2: // bottom
                pb.MoveTo(new Point(o.Right, o.Bottom)).LineTo(new Point(o.Left, o.Bottom))
                  .LineTo(Shift(olb, -step, 0))
                  .LineTo(Shift(orb, step, 0)).Close();
                break;
            default: // left
                pb.MoveTo(new Point(o.Left, o.Bottom)).LineTo(new Point(o.Left, o.Top))
                  .LineTo(Shift(ol0, 0, -step))
                  .LineTo(Shift(olb, 0, step)).Close();
                break;
        }
    }

    // Dots and dashes along one straight side. 'dashed' uses dashes three widths
    // long with gaps stretched so both ends land on a dash; 'dotted' uses round
    // dots spread evenly between points inset by half the neighbouring widths.
    // Each side is clipped to its own quad so it cannot overlap another side.
    private static void StrokeSide(DrawingContext dc, Rect o, Rect i, in BorderWidths w, int side,
        CssLineStyle style, Color color)
    {
        var width = SideWidth(w, side);
        var prevWidth = SideWidth(w, (side + 3) % 4);
        var nextWidth = SideWidth(w, (side + 1) % 4);
        SideCorners(o, i, side, out var oa, out var ob, out var ia, out var ib);

        bool horizontal = side == 0 || side == 2;
        float length = horizontal ? Math.Abs(ob.X - oa.X) : Math.Abs(ob.Y - oa.Y);
        if (!(length > 0))
            return;
        float sx = horizontal ? Math.Sign(ob.X - oa.X) : 0;
        float sy = horizontal ? 0 : Math.Sign(ob.Y - oa.Y);
        float nx = side == 1 ? -1 : side == 3 ? 1 : 0; // inward across the side
        float ny = side == 2 ? -1 : side == 0 ? 1 : 0;
        // The line runs along the side's centre; nx and ny point into the box.
        var start = new Point(oa.X + nx * width / 2, oa.Y + ny * width / 2);

        Point seg0, seg1;
        Stroke stroke;
        if (style == CssLineStyle.Dotted)
        {
            // Dots sit between points inset by half the neighbouring widths, or this side's width
            // where a neighbour is absent. Length 100, width 4 and neighbours 4 give a span of 96,
            // 12 steps of 8, and 13 dots from 2 to 98.
            float firstEnd = prevWidth > 0 ? prevWidth : width;
            float lastEnd = nextWidth > 0 ? nextWidth : width;
            float span = Math.Max(0, length - firstEnd / 2 - lastEnd / 2);
            int n = Math.Max(1, (int)Math.Round(span / (2 * width)));
            float step = span > 0 ? span / n : 2 * width;
            float half = step / 2;
            var c0 = new Point(start.X + sx * firstEnd / 2, start.Y + sy * firstEnd / 2);
            // The line reaches half a step past the first and last dots. With the pattern offset
            // by half a step, the dots fall exactly on c0, c0 + step, …, c0 + span.
            seg0 = new Point(c0.X - sx * half, c0.Y - sy * half);
            seg1 = new Point(c0.X + sx * (span + half), c0.Y + sy * (span + half));
            stroke = new Stroke(width, StrokeCap.Round, StrokeJoin.Round, 4,
                new[] { 0f, step }, dashOffset: half);
        }
        else
        {
            seg0 = start;
            seg1 = new Point(start.X + sx * length, start.Y + sy * length);
            const float gapScale = 3;
            float cells = length + gapScale * width;
            // n dashes three widths long with n − 1 equal gaps, so both ends are dashes. Length
            // 100 with width 2 gives 9 dashes of 6 and gaps of 5.75.
            int n = (int)Math.Round(cells / (2 * gapScale * width)); // dash count
            float gap = n >= 2 ? (length - n * gapScale * width) / (n - 1) : 0;
            // With fewer than two dashes, or no positive gap, the side is solid.
            stroke = n >= 2 && gap > 0
                ? new Stroke(width, StrokeCap.Flat, StrokeJoin.Miter, 4,
                    new[] { gapScale * width, gap })
                : new Stroke(width, StrokeCap.Flat, StrokeJoin.Miter, 4);
        }

        var clip = Scratch(FillRule.NonZero).MoveTo(oa).LineTo(ob).LineTo(ib).LineTo(ia).Close().ToPath();
        dc.Save();
        dc.ClipPath(clip, antiAlias: true);
        dc.DrawLine(seg0, seg1, color, stroke);
        dc.Restore();
    }

    // The shades of the inset/outset/groove/ridge styles, derived from the
    // side's one colour. Colours too close to black (darker variant) or to
    // white (lighter variant) are used unshaded.
    internal static Color ShadeBorderColor(Color c, bool darken)
    {
        int r = Channel(c.R), g = Channel(c.G), b = Channel(c.B);
        if (darken)
        {
            // The squared distance from black is at most 3 · 32² = 3072 here. (32, 32, 32) sits
            // exactly on the limit and stays unshaded.
            if (r * r + g * g + b * b <= 3 * 32 * 32)
                return c;

            return DarkVariant(r, g, b, c.A);
        }

        int dr = 255 - r, dg = 255 - g, db = 255 - b;
        // The squared distance from white is at most 1200 here. (235, 235, 235) sits exactly on
        // the limit.
        if (dr * dr + dg * dg + db * db <= 1200)
            return c;

        return LightVariant(r, g, b, c.A);
    }

    // Color stores floats; convert back to 8-bit channels for the shading.
    private static int Channel(float v) =>
        (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255);

    // Darkens by lowering the brightest channel by 0.33, scaling all channels
    // alike so the hue is kept.
    private static Color DarkVariant(int r, int g, int b, float alpha)
    {
        float max = Math.Max(r, Math.Max(g, b)) / 255f;
        // Pure red has max 1 and m = 0.67, giving red 171.
        float m = max == 0 ? 0 : Math.Max(0, (max - 0.33f) / max);
        return Scaled(r, g, b, m, alpha);
    }

    // Lightens by raising the brightest channel by 0.33 (at most to 1), scaling
    // all channels alike; black becomes a mid gray.
    private static Color LightVariant(int r, int g, int b, float alpha)
    {
        float max = Math.Max(r, Math.Max(g, b)) / 255f;
        // Black has no hue to scale, so it becomes gray 84.
        if (max == 0)
            return new Color(84 / 255f, 84 / 255f, 84 / 255f, alpha);

        // For (128, 0, 0), max 0.502 is raised to 0.832, so m ≈ 1.657 and red becomes 212.
        float m = Math.Min(1f, max + 0.33f) / max;
        return Scaled(r, g, b, m, alpha);
    }

    private static Color Scaled(int r, int g, int b, float m, float alpha)
    {
        // Truncated, then capped at 255.
        static int Ch(int c, float m) => Math.Min(255, (int)(m * (c / 255f) * ChannelScale));
        return new Color(Ch(r, m) / 255f, Ch(g, m) / 255f, Ch(b, m) / 255f, alpha);
    }

    /// <summary>
    /// Snaps a border width to whole device pixels: floored (with a small
    /// epsilon) and at least one device pixel.
    /// </summary>
    public static float SnapWidth(float w, float scale)
    {
        // Zero, negative, NaN and infinite widths snap to 0.
        if (!(w > 0) || float.IsInfinity(w))
            return 0;

        // Floors rather than rounds: 1.5 px at scale 1 is 1. The 0.001 absorbs float error, so
        // 2.9995 counts as 3. A positive width under a device pixel becomes one: 0.3 px at scale 2
        // is 0.5 px.
        float snapped = (float)Math.Floor(w * scale + 0.001f);
        return Math.Max(1, snapped) / scale;
    }

    private static bool Visible(CssLineStyle s) =>
        s != CssLineStyle.None && s != CssLineStyle.Hidden;

    /// <summary>Device-pixel snapped border widths (0 for hidden/none sides).</summary>
    public static BorderWidths GetBorderWidths(ComputedStyle s, float scale)
    {
        // 'none' and 'hidden' sides have zero width, whatever border-*-width says.
        return new BorderWidths(
            Visible(s.BorderTopStyle) ? SnapWidth(s.BorderTopWidth, scale) : 0,
            Visible(s.BorderRightStyle) ? SnapWidth(s.BorderRightWidth, scale) : 0,
            Visible(s.BorderBottomStyle) ? SnapWidth(s.BorderBottomWidth, scale) : 0,
            Visible(s.BorderLeftStyle) ? SnapWidth(s.BorderLeftWidth, scale) : 0);
    }

    private static Size Corner(CornerRadius r, Rect rect)
    {
        // Zero radius on either axis is sharp.
        float a = r.Horizontal.Resolve(rect.Width);
        float b = r.Vertical.Resolve(rect.Height);
        return a > 0 && b > 0 && !float.IsInfinity(a) && !float.IsInfinity(b) ? new Size(a, b) : default;
    }

    // ---------------------------------------------------------------- shapes

    /// <summary>The border-box shape: rrect(x,y,w,h,r) in CSS pixels.</summary>
    public static RoundRect OuterShape(ComputedStyle s, Rect r)
    {
        var tl = s.BorderTopLeftRadius;
        var tr = s.BorderTopRightRadius;
        var br = s.BorderBottomRightRadius;
        var bl = s.BorderBottomLeftRadius;
        if (tl.IsZero && tr.IsZero && br.IsZero && bl.IsZero)
            return new RoundRect(r);

        return new RoundRect(r, Corner(tl, r), Corner(tr, r), Corner(br, r), Corner(bl, r));
    }

    /// <summary>The padding-box shape: border-box inset by the four border widths.</summary>
    public static RoundRect InnerShape(in RoundRect outer, in BorderWidths b)
    {
        // Nonnegative inset of a corner radius by box extents.
        static Size Shrink(Size s, float w, float h) =>
            new(Math.Max(0, s.Width - w), Math.Max(0, s.Height - h));

        var o = outer.Rect;
        // Right and bottom are clamped to left and top. A 10-px box with 8-px borders on both
        // sides yields an empty inner box at x = 8 rather than an inverted one.
        var inner = Rect.FromLTRB(
            o.Left + b.Left, o.Top + b.Top,
            Math.Max(o.Left + b.Left, o.Right - b.Right),
            Math.Max(o.Top + b.Top, o.Bottom - b.Bottom));
        if (outer.IsRect)
            return new RoundRect(inner);

        // Each radius shrinks by the two border widths that meet at it, never below 0. A 10-px
        // radius with a 4-px border leaves 6.
        return new RoundRect(inner,
            Shrink(outer.TopLeft, b.Left, b.Top), Shrink(outer.TopRight, b.Right, b.Top),
            Shrink(outer.BottomRight, b.Right, b.Bottom), Shrink(outer.BottomLeft, b.Left, b.Bottom));
    }

    // ---------------------------------------------------------------- box

    /// <summary>
    /// Paints box-shadows, background and border for a border-box.
    /// <c>skipBackgroundColor</c> leaves the background colour to the caller.
    /// Unless the box sits at the origin or paints pixel-exactly, it is painted
    /// at the origin under a translation.
    /// </summary>
    public static void PaintBox(DrawingContext dc, ComputedStyle s, Rect border, float scale,
        bool skipBackgroundColor, in BackgroundContext background = default)
    {
        // Only a box empty on both axes is skipped. A box with zero width but some height may
        // still paint shadows or borders.
        if (border.Width <= 0 && border.Height <= 0)
            return;

        PaintBox(dc, s, border, OuterShape(s, border), scale, skipBackgroundColor, background);
    }

    /// <summary>
    /// Paints with a caller-supplied border-box shape.
    /// </summary>
    public static void PaintBox(DrawingContext dc, ComputedStyle s, Rect border,
        in RoundRect outer, float scale, bool skipBackgroundColor, in BackgroundContext background = default)
    {
        if (border.Width <= 0 && border.Height <= 0)
            return;

        var widths = GetBorderWidths(s, scale);
        // At the origin the translation would change nothing. Pixel-exact boxes also paint in
        // absolute coordinates, with the context's rectangles passed through At rather than
        // LocalTo.
        if ((border.X == 0 && border.Y == 0) || IsPixelExact(s, outer, widths, skipBackgroundColor, paintBorder: true))
        {
            PaintBoxCore(dc, s, outer, widths, scale, skipBackgroundColor, background.At(border.X, border.Y), paintBorder: true);
            return;
        }

        dc.Save();
        dc.Translate(border.X, border.Y);
        // The same radii on the box moved to the origin. LocalTo shifts the context to match.
        var local = outer.IsRect
            ? new RoundRect(new Rect(0, 0, border.Width, border.Height))
            : new RoundRect(new Rect(0, 0, border.Width, border.Height),
                outer.TopLeft, outer.TopRight, outer.BottomRight, outer.BottomLeft);
        PaintBoxCore(dc, s, local, widths, scale, skipBackgroundColor, background.LocalTo(border.X, border.Y), paintBorder: true);
        dc.Restore();
    }

    // Whether the box paints only axis-aligned opaque fills: no shadows, no
    // background images, no border image, square corners, an opaque (or no)
    // background colour clipped to the border or padding box, and solid borders
    // of one opaque colour. Such boxes may be painted in place without a
    // translation.
    private static bool IsPixelExact(ComputedStyle s, in RoundRect outer, in BorderWidths widths,
        bool skipBackgroundColor, bool paintBorder)
    {
        if (!s.BoxShadow.IsNone || !s.BackgroundImage.IsNone)
            return false;
        if (paintBorder && HasBorderImage(s))
            return false;

        if (!outer.IsRect)
            return false;

        static bool SolidOrEmpty(CssLineStyle style, float width)
            => width <= 0 || style == CssLineStyle.Solid;

        if (!skipBackgroundColor)
        {
            var background = s.ResolveColor(s.BackgroundColor);
            if (!background.IsTransparent)
            {
                if (!background.IsOpaque)
                    return false;
                // With no background image the colour is clipped by entry 0, the same entry
                // PaintBackground uses.
                if (s.BackgroundClip.GetRepeated(0) is not (CssBackgroundClip.BorderBox or CssBackgroundClip.PaddingBox))
                    return false;
            }
        }

        // Table parts (paintBorder false) ignore the borders here.
        if (!paintBorder || widths.IsZero)
            return true;

        if (!SolidOrEmpty(s.BorderTopStyle, widths.Top)
            || !SolidOrEmpty(s.BorderRightStyle, widths.Right)
            || !SolidOrEmpty(s.BorderBottomStyle, widths.Bottom)
            || !SolidOrEmpty(s.BorderLeftStyle, widths.Left))
            return false;

        Color? borderColor = null;
        if (widths.Top > 0)
            borderColor = s.ResolveColor(s.BorderTopColor);
        if (widths.Right > 0)
        {
            var c = s.ResolveColor(s.BorderRightColor);
            if (borderColor is null)
                borderColor = c;
            else if (borderColor != c)
                return false;
        }
        if (widths.Bottom > 0)
        {
            var c = s.ResolveColor(s.BorderBottomColor);
            if (borderColor is null)
                borderColor = c;
            else if (borderColor != c)
                return false;
        }
        if (widths.Left > 0)
        {
            var c = s.ResolveColor(s.BorderLeftColor);
            if (borderColor is null)
                borderColor = c;
            else if (borderColor != c)
                return false;
        }

        // A translucent border colour fails. A transparent one paints nothing, so it passes.
        return borderColor is not { } border || border.IsOpaque || border.IsTransparent;
    }

    private static void PaintBoxCore(DrawingContext dc, ComputedStyle s,
        in RoundRect outer, in BorderWidths widths, float scale,
        bool skipBackgroundColor, in BackgroundContext background, bool paintBorder)
    {
        var shadows = s.BoxShadow;

        // Outer shadows behind everything else.
        if (!shadows.IsNone)
        {
            // Walked back to front, so the first listed shadow paints on top.
            for (int i = shadows.Shadows.Count - 1; i >= 0; i--)
            {
                var sh = shadows.Shadows[i];
                if (sh.Inset)
                    continue;

                var box = ToBoxShadow(s, sh);
                if (!box.Color.IsTransparent)
                    dc.DrawBoxShadow(outer, box);
            }
        }

        // The background paints over outer shadows and under inset shadows and the border.
        PaintBackground(dc, s, outer, widths, scale, skipBackgroundColor, background);

        // Inset shadows are clipped to the padding box.
        if (!shadows.IsNone)
        {
            RoundRect? inner = null;
            for (int i = shadows.Shadows.Count - 1; i >= 0; i--)
            {
                var sh = shadows.Shadows[i];
                if (!sh.Inset)
                    continue;

                var box = ToBoxShadow(s, sh);
                if (!box.Color.IsTransparent)
                    dc.DrawBoxShadow(inner ??= InnerShape(outer, widths), box);
            }
        }

        if (paintBorder)
        {
            // A border image that paints replaces the ordinary border. One that cannot be used
            // returns false and the ordinary border paints.
            if (HasBorderImage(s) && PaintBorderImage(dc, s, outer, widths, scale, background))
                return;

            if (!widths.IsZero)
                PaintBorder(dc, s, outer, widths, scale);
        }
    }

    private static BoxShadow ToBoxShadow(ComputedStyle s, in Shadow sh)
        => new(sh.OffsetX, sh.OffsetY, sh.Blur, sh.Spread, s.ResolveColor(sh.Color), sh.Inset);

    private static void PaintBorder(DrawingContext dc, ComputedStyle s,
        in RoundRect outer, in BorderWidths w, float scale)
    {
        var inner = InnerShape(outer, w);

        var top = s.ResolveColor(s.BorderTopColor);
        var right = s.ResolveColor(s.BorderRightColor);
        var bottom = s.ResolveColor(s.BorderBottomColor);
        var left = s.ResolveColor(s.BorderLeftColor);

        var style = s.BorderTopStyle;
        bool sameStyle = style == s.BorderRightStyle && style == s.BorderBottomStyle && style == s.BorderLeftStyle;
        bool sameWidth = w.Top == w.Right && w.Top == w.Bottom && w.Top == w.Left;

        // The one colour of the painted sides, when they agree.
        Color? color = null;
        bool sameColor = true;
        if (w.Top > 0)
            color = top;
        if (w.Right > 0)
        {
            if (color is null)
                color = right;
            else if (color.Value != right)
                sameColor = false;
        }
        if (w.Bottom > 0)
        {
            if (color is null)
                color = bottom;
            else if (color.Value != bottom)
                sameColor = false;
        }
        if (w.Left > 0)
        {
            if (color is null)
                color = left;
            else if (color.Value != left)
                sameColor = false;
        }

        // `style is Dotted or Dashed` is one pattern on `style`, so all four conditions must hold.
        // A uniform dotted or dashed border skips the styled painter.
        if (sameStyle && sameColor && sameWidth && style is CssLineStyle.Dotted or CssLineStyle.Dashed)
        {
            // A uniform dotted or dashed ring is one stroke along the centre of
            // the border, with corner radii halfway between outer and inner.
            var t = w.Top;
            // Inflate(−t/2) gives the centre line. Its radii are the mean of the outer and inner
            // radii at each corner, and sharp where the outer corner is sharp.
            var dr = new RoundRect(outer.Rect.Inflate(-t / 2),
                Half(outer.TopLeft, inner.TopLeft), Half(outer.TopRight, inner.TopRight),
                Half(outer.BottomRight, inner.BottomRight), Half(outer.BottomLeft, inner.BottomLeft));
            // Dashes and gaps are both three widths long, with no fitting to the length. Dots are
            // two widths apart.
            var stroke = style == CssLineStyle.Dashed
                ? new Stroke(t, StrokeCap.Flat, StrokeJoin.Miter, 4, new[] { t * 3, t * 3 })
                : new Stroke(t, StrokeCap.Round, StrokeJoin.Round, 4, new[] { 0f, t * 2 });

            // All the colours agree here, so top's colour stands for them.
            if (dr.IsRect)
                dc.StrokeRect(dr.Rect, top, stroke);
            else
                dc.StrokeRoundRect(dr, top, stroke);
            return;
        }

        var sides = new StyledSides(
            new StyledSide(style, top, w.Top),
            new StyledSide(s.BorderRightStyle, right, w.Right),
            new StyledSide(s.BorderBottomStyle, bottom, w.Bottom),
            new StyledSide(s.BorderLeftStyle, left, w.Left));
        if (NeedsStyledPainter(sides))
        {
            PaintStyledBorder(dc, outer, inner, w, sides, scale);
            return;
        }

        // Solid border of one colour.
        if (sameColor)
        {
            // A transparent colour, or no painted side, draws nothing.
            if (color is not { IsTransparent: false } solid)
                return;

            if (outer.IsRect)
            {
                // Top and bottom bands run the full width, the side bands fill
                // between them.
                var o = outer.Rect;
                // The top band stops at the bottom edge, and the bottom band starts no higher than
                // the top band's end, so a box thinner than both borders is covered once. The side
                // bands fill only between them: a 10×10 box with 3-px borders gets top 0..3,
                // bottom 7..10 and sides over 3..7.
                var o2 = Math.Min(o.Bottom, o.Top + w.Top);
                var i2 = Math.Max(o2, o.Bottom - w.Bottom);
                if (o2 > o.Top)
                    dc.FillRect(Rect.FromLTRB(o.Left, o.Top, o.Right, o2), solid);
                if (o.Bottom > i2)
                    dc.FillRect(Rect.FromLTRB(o.Left, i2, o.Right, o.Bottom), solid);
                if (i2 > o2)
                {
                    float i1 = Math.Min(o.Right, o.Left + w.Left);
                    float j2 = Math.Max(i1, o.Right - w.Right);
                    if (i1 > o.Left)
                        dc.FillRect(Rect.FromLTRB(o.Left, o2, i1, i2), solid);
                    if (o.Right > j2)
                        dc.FillRect(Rect.FromLTRB(j2, o2, o.Right, i2), solid);
                }
                return;
            }

            // Cheaper paths come first: one straight side, then a uniform ring as one stroke, then
            // the even-odd ring.
            if (TryPaintSingleStraightSide(dc, outer, w, solid))
                return;
            if (sameWidth && TryPaintUniformRoundBorder(dc, outer, w.Top, solid))
                return;

            dc.FillPath(Ring(outer, inner), solid);
            return;
        }

        var or = outer.Rect;
        var ir = inner.Rect;
        // With square outer and inner shapes each side is an exact trapezoid. Otherwise each
        // trapezoid clips the shared ring.
        var ring = outer.IsRect && inner.IsRect ? null : Ring(outer, inner);

        // Corner split points: where each corner divides between its two sides.
        var ol0 = CornerSplit(outer.TopLeft, or.Left, or.Top, ir.Left, ir.Top);
        var or0 = CornerSplit(outer.TopRight, or.Right, or.Top, ir.Right, ir.Top);
        var orb = CornerSplit(outer.BottomRight, or.Right, or.Bottom, ir.Right, ir.Bottom);
        var olb = CornerSplit(outer.BottomLeft, or.Left, or.Bottom, ir.Left, ir.Bottom);

        // Under a rounded ring each side's region is widened by one device pixel
        // so neighbouring sides leave no seam.
        float step = ring is null ? 0 : 1 / scale;
        PaintSide(dc, ring, top, w.Top, new Point(or.Left, or.Top), new Point(or.Right, or.Top), Shift(or0, step, 0), Shift(ol0, -step, 0));
        PaintSide(dc, ring, right, w.Right, new Point(or.Right, or.Top), new Point(or.Right, or.Bottom), Shift(orb, 0, step), Shift(or0, 0, -step));
        PaintSide(dc, ring, bottom, w.Bottom, new Point(or.Right, or.Bottom), new Point(or.Left, or.Bottom), Shift(olb, -step, 0), Shift(orb, step, 0));
        PaintSide(dc, ring, left, w.Left, new Point(or.Left, or.Bottom), new Point(or.Left, or.Top), Shift(ol0, 0, -step), Shift(olb, 0, step));
    }

    // The point where a corner divides between its sides: the inner vertex for
    // a sharp corner, otherwise the outer vertex moved inward by the radius.
    private static Point CornerSplit(Size radius, float outerX, float outerY, float innerX, float innerY)
    {
        // A sharp corner splits at the inner vertex. A rounded one splits at the centre of the
        // outer corner ellipse: outer (0, 0) with radius 20×10 gives (20, 10).
        if (radius.IsEmpty)
            return new Point(innerX, innerY);

        return new Point(
            outerX + (outerX < innerX ? radius.Width : -radius.Width),
            outerY + (outerY < innerY ? radius.Height : -radius.Height));
    }

    private static Point Shift(Point p, float dx, float dy) => new(p.X + dx, p.Y + dy);

    private static Size Half(Size a, Size b) =>
        a.IsEmpty ? a : new Size((a.Width + b.Width) / 2, (a.Height + b.Height) / 2);

    // A border with only one painted side whose two corners are sharp is a
    // plain rectangle.
    private static bool TryPaintSingleStraightSide(DrawingContext dc, in RoundRect outer,
        in BorderWidths w, Color color)
    {
        var o = outer.Rect;
        int painted = (w.Top > 0 ? 1 : 0) + (w.Right > 0 ? 1 : 0)
            + (w.Bottom > 0 ? 1 : 0) + (w.Left > 0 ? 1 : 0);
        // With two or more painted sides, the corners need joins.
        if (painted != 1)
            return false;

        // The painted side's two corners on that side must be sharp.
        if (w.Top > 0 && outer.TopLeft.IsEmpty && outer.TopRight.IsEmpty)
            dc.FillRect(Rect.FromLTRB(o.Left, o.Top, o.Right, Math.Min(o.Bottom, o.Top + w.Top)), color);
        else if (w.Bottom > 0 && outer.BottomLeft.IsEmpty && outer.BottomRight.IsEmpty)
            dc.FillRect(Rect.FromLTRB(o.Left, Math.Max(o.Top, o.Bottom - w.Bottom), o.Right, o.Bottom), color);
        else if (w.Left > 0 && outer.TopLeft.IsEmpty && outer.BottomLeft.IsEmpty)
            dc.FillRect(Rect.FromLTRB(o.Left, o.Top, Math.Min(o.Right, o.Left + w.Left), o.Bottom), color);
        else if (w.Right > 0 && outer.TopRight.IsEmpty && outer.BottomRight.IsEmpty)
            dc.FillRect(Rect.FromLTRB(Math.Max(o.Left, o.Right - w.Right), o.Top, o.Right, o.Bottom), color);
        else
            return false;

        return true;
    }

    // A uniform ring whose corners are circular and either sharp or larger than
    // half the border width is one stroke of the border width along the border
    // box inset by half the width.
    private static bool TryPaintUniformRoundBorder(DrawingContext dc, in RoundRect outer,
        float width, Color color)
    {
        static Size Shrink(Size s, float d) => s.Width > 0 ? new Size(s.Width - d, s.Height - d) : default;

        var o = outer.Rect;
        // The stroke must leave a hole: twice the width has to stay below both box extents.
        if (!(width > 0 && width * 2 < o.Width && width * 2 < o.Height))
            return false;

        // Only circular corners qualify. The centre-line radius r − w/2 must stay positive.
        static bool IsStrokeableCorner(Size s, float halfWidth) =>
            s.Width == s.Height && (s.Width == 0 || s.Width > halfWidth);
        float half = width * 0.5f;
        if (!IsStrokeableCorner(outer.TopLeft, half) || !IsStrokeableCorner(outer.TopRight, half)
            || !IsStrokeableCorner(outer.BottomRight, half) || !IsStrokeableCorner(outer.BottomLeft, half))
            return false;

        // Radius 10 with width 4: the stroke follows radius 8 with its edges at 10 and 6, matching
        // InnerShape's 10 − 4.
        var ring = new RoundRect(o.Inflate(-half),
            Shrink(outer.TopLeft, half), Shrink(outer.TopRight, half),
            Shrink(outer.BottomRight, half), Shrink(outer.BottomLeft, half));
        dc.StrokeRoundRect(ring, color, new Stroke(width));
        return true;
    }

    private static void PaintSide(DrawingContext dc, VectorPath? ring, Color color, float width,
        Point a, Point b, Point c, Point d)
    {
        if (width <= 0 || color.IsTransparent)
            return;

        var tile = Scratch(FillRule.NonZero).MoveTo(a).LineTo(b).LineTo(c).LineTo(d).Close().ToPath();

        // Without rounded corners the side's trapezoid is the side itself.
        if (ring is null)
        {
            dc.FillPath(tile, color);
            return;
        }

        dc.Save();
        dc.ClipPath(tile, antiAlias: true);
        dc.FillPath(ring, color);
        dc.Restore();
    }

    /// <summary>
    /// Every call clears the thread's one shared builder. Take a path with ToPath before calling
    /// Scratch, or Ring, which uses it, again.
    /// </summary>
    private static PathBuilder Scratch(FillRule rule)
    {
        var pb = t_scratch ??= new PathBuilder();
        pb.Clear();
        pb.FillRule = rule;
        return pb;
    }

    // One even-odd two-contour ring per distinct (outer, inner) pair, cached per
    // thread and cleared when it grows past MaxCachedRings.
    [ThreadStatic]
    private static Dictionary<(RoundRect Outer, RoundRect Inner), VectorPath>? t_rings;
    private const int MaxCachedRings = 512;

    private static VectorPath Ring(in RoundRect outer, in RoundRect inner)
    {
        // Keyed on both shapes by value. The cache is per thread, so it needs no lock. Past 512
        // entries the whole cache is dropped at once.
        var rings = t_rings ??= new();
        var key = (outer, inner);
        if (rings.TryGetValue(key, out var ring))
            return ring;

        var pb = Scratch(FillRule.EvenOdd);
        pb.AddRoundRect(outer);
        // Even-odd makes the inner contour a hole. An empty inner box leaves the outer shape
        // filled whole.
        if (inner.Rect.Width > 0 && inner.Rect.Height > 0)
            pb.AddRoundRect(inner);

        var built = pb.ToPath();
        if (rings.Count >= MaxCachedRings)
            rings.Clear();

        rings[key] = built;
        return built;
    }

    // ---------------------------------------------------------------- outline

    /// <summary>
    /// Paints the outline: a ring of the snapped outline width outside the
    /// border box, moved out by <c>outline-offset</c>, with the border's corner
    /// radii grown alike. Nothing draws without a visible style, a visible
    /// colour and a positive width. The second overload squares the corners of
    /// the left and/or right side.
    /// </summary>
    public static void PaintOutline(DrawingContext dc, ComputedStyle s, Rect border, float scale)
        => PaintOutline(dc, s, border, scale, squareLeft: false, squareRight: false);

    public static void PaintOutline(DrawingContext dc, ComputedStyle s, Rect border, float scale,
        bool squareLeft, bool squareRight)
    {
        var style = s.OutlineStyle;
        if (!Visible(style))
            return;

        float w = SnapWidth(s.OutlineWidth, scale);
        if (w <= 0)
            return;

        Color color = s.ResolveColor(s.OutlineColor);
        if (color.IsTransparent)
            return;

        // outline-offset in px, rounded to device pixels.
        float off = s.OutlineOffset.Resolve(0);
        // A non-finite offset counts as 0.
        if (float.IsNaN(off) || float.IsInfinity(off))
            off = 0;
        // Rounded to whole device pixels: 1.3 px at scale 2 becomes 1.5.
        off = (float)Math.Round(off * scale) / scale;

        var box = Square(OuterShape(s, border), squareLeft, squareRight);
        // A square, solid, opaque outline paints in place. Other outlines, unless already at the
        // origin, paint box-relative under a translation.
        if (border.X == 0 && border.Y == 0
            || box.IsRect && style == CssLineStyle.Solid && color.IsOpaque)
        {
            PaintOutlineCore(dc, box, color, style, w, off, scale);
            return;
        }

        dc.Save();
        dc.Translate(border.X, border.Y);
        var local = Square(OuterShape(s, new Rect(0, 0, border.Width, border.Height)), squareLeft, squareRight);
        PaintOutlineCore(dc, local, color, style, w, off, scale);
        dc.Restore();
    }

    // Squares the corners on the left and/or right side.
    private static RoundRect Square(in RoundRect r, bool left, bool right)
    {
        if (!left && !right)
            return r;

        var rect = r.Rect;
        return new RoundRect(rect, left ? default : r.TopLeft, right ? default : r.TopRight,
            right ? default : r.BottomRight, left ? default : r.BottomLeft);
    }

    private static void PaintOutlineCore(DrawingContext dc, in RoundRect shape, Color color,
        CssLineStyle style, float width, float offset, float scale)
    {
        // The outline ring runs from `offset` to `offset + width` outside the border box; a
        // negative offset moves it inward.
        var inner = Grow(shape, offset);
        var outer = Grow(shape, offset + width);

        if (style == CssLineStyle.Dotted || style == CssLineStyle.Dashed)
        {
            // Stroked along the middle of the outline ring.
            var centre = Grow(shape, offset + width / 2);
            // The same patterns as a uniform dotted or dashed border.
            var stroke = style == CssLineStyle.Dashed
                ? new Stroke(width, StrokeCap.Flat, StrokeJoin.Miter, 4, new[] { width * 3, width * 3 })
                : new Stroke(width, StrokeCap.Round, StrokeJoin.Round, 4, new[] { 0f, width * 2 });
            dc.StrokeRoundRect(centre, color, stroke);
            return;
        }

        // 'double', 'groove', 'ridge', 'inset' and 'outset' paint like a uniform
        // border of that style.
        if (IsBandedStyle(style))
        {
            var side = new StyledSide(style, color, width);
            PaintStyledBorder(dc, outer, inner, new BorderWidths(width, width, width, width),
                new StyledSides(side, side, side, side), scale);
            return;
        }

        if (outer.IsRect)
        {
            // Top and bottom bands run the full width, the side bands fill
            // between them (as PaintBorder's solid bands).
            var o = outer.Rect;
            var o2 = Math.Min(o.Bottom, o.Top + width);
            var i2 = Math.Max(o2, o.Bottom - width);
            if (o2 > o.Top)
                dc.FillRect(Rect.FromLTRB(o.Left, o.Top, o.Right, o2), color);
            if (o.Bottom > i2)
                dc.FillRect(Rect.FromLTRB(o.Left, i2, o.Right, o.Bottom), color);
            if (i2 > o2)
            {
                float i1 = Math.Min(o.Right, o.Left + width);
                float j2 = Math.Max(i1, o.Right - width);
                if (i1 > o.Left)
                    dc.FillRect(Rect.FromLTRB(o.Left, o2, i1, i2), color);
                if (o.Right > j2)
                    dc.FillRect(Rect.FromLTRB(j2, o2, o.Right, i2), color);
            }
            return;
        }

        // As in PaintBorder: one stroke when the corners allow it, else the even-odd ring.
        if (TryPaintUniformRoundBorder(dc, outer, width, color))
            return;
        dc.FillPath(Ring(outer, inner), color);
    }

    private static RoundRect Grow(in RoundRect r, float d)
    {
        // Sharp corners stay sharp; rounded ones grow (or shrink) with the box.
        static Size G(Size s, float c) => s.IsEmpty ? s : new Size(Math.Max(0, s.Width + c), Math.Max(0, s.Height + c));
        // An inverted rectangle is clamped to zero size at its position, with square corners.
        var rect = r.Rect.Inflate(d);
        if (rect.Width <= 0 || rect.Height <= 0)
            return new RoundRect(new Rect(rect.X, rect.Y, Math.Max(0, rect.Width), Math.Max(0, rect.Height)));
        return new RoundRect(rect, G(r.TopLeft, d), G(r.TopRight, d), G(r.BottomRight, d), G(r.BottomLeft, d));
    }

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    // ---------------------------------------------------------------- gradients

    // The colour of the gradient's last real (non-hint) stop.
    private static Color? LastColor(ComputedStyle s, Gradient g)
    {
        for (int i = g.Stops.Count - 1; i >= 0; i--)
            if (!g.Stops[i].IsHint)
                return s.ResolveColor(g.Stops[i].Color);

        return null;
    }

    // Radii of a radial gradient centred at (cx, cy) in the area, by its size
    // keyword; circles use one radius for both axes.
    private static void RadialRadii(RadialGradient g, Rect area, float cx, float cy, out float rx, out float ry)
    {
        float left = Math.Abs(cx - area.Left);
        float right = Math.Abs(area.Right - cx);
        float top = Math.Abs(cy - area.Top);
        float bottom = Math.Abs(area.Bottom - cy);
        bool circle = g.Shape == RadialShape.Circle;

        switch (g.Size)
        {
            case RadialSizeKeyword.Explicit:
                rx = g.RadiusX.Resolve(area.Width);
                // A circle uses the horizontal radius for both axes.
                ry = circle ? rx : g.RadiusY.Resolve(area.Height);
                return;
            case RadialSizeKeyword.ClosestSide:
            {
                float x = Math.Min(left, right);
                float y = Math.Min(top, bottom);
                if (circle)
                    rx = ry = Math.Min(x, y);
                else
                {
                    rx = x;
                    ry = y;
                }
                return;
            }
            case RadialSizeKeyword.FarthestSide:
            {
                float x = Math.Max(left, right);
                float y = Math.Max(top, bottom);
                if (circle)
                    rx = ry = Math.Max(x, y);
                else
                {
                    rx = x;
                    ry = y;
                }
                return;
            }
            case RadialSizeKeyword.ClosestCorner:
            {
                float x = Math.Min(left, right);
                float y = Math.Min(top, bottom);
                // A circle reaches the corner itself: x 30 and y 40 give a radius of 50.
                if (circle)
                    rx = ry = (float)Math.Sqrt(x * x + y * y);
                else
                {
                    // The ellipse through the corner keeps the side ratio.
                    rx = x * 1.4142135f;
                    // x 30 and y 40 give 42.43 × 56.57, and (30 / 42.43)² + (40 / 56.57)² = 0.5 +
                    // 0.5 = 1, so the ellipse passes through the corner.
                    ry = y * 1.4142135f;
                }
                return;
            }
            default:
            {
                float x = Math.Max(left, right);
                float y = Math.Max(top, bottom);
                if (circle)
                    rx = ry = (float)Math.Sqrt(x * x + y * y);
                else
                {
                    rx = x * 1.4142135f;
                    ry = y * 1.4142135f;
                }
                return;
            }
        }
    }

    // Resolves the stops along a gradient line of the given length into
    // normalised brush stops over [lo, hi]: the stop range itself when
    // repeating, otherwise at least [0, length]. Null without stops.
    private static GradientStop[]? ResolveStops(ComputedStyle s, Gradient g, float length, out float lo, out float hi)
    {
        lo = hi = 0;
        int count = g.Stops.Count;
        if (count == 0)
            return null;

        // Up to 16 stops are resolved in stack memory; more take a heap array.
        Span<ResolvedStop> stops = count <= StackGradientStopLimit
            ? stackalloc ResolvedStop[count]
            : new ResolvedStop[count];
        int resolved = ResolveStopList(s, g, length, stops);
        if (resolved == 0)
            return null;
        // A single stop makes a one-stop brush, a solid colour.
        if (resolved == 1)
            return new[] { new GradientStop(0, stops[0].Color) };

        float first = stops[0].Pos;
        float last = stops[resolved - 1].Pos;
        if (g.Repeating)
        {
            // When repeating, the stop range is one period. Stops at 20 and 60 become 0 and 1,
            // repeating every 40 px.
            lo = first;
            hi = last;
        }
        else
        {
            // A non-repeating line spans at least 0..length, so the brush offsets stay within
            // 0..1. Stops at 50 and 150 on a 200-px line become 0.25 and 0.75.
            lo = Math.Min(0, first);
            hi = Math.Max(length, last);
        }

        // A range under 0.0001 cannot be normalised, so the last stop's colour is used alone.
        if (!(hi - lo > 0.0001f))
            return new[] { new GradientStop(0, stops[resolved - 1].Color) };

        var result = new GradientStop[resolved];
        float span = hi - lo;
        for (int i = 0; i < resolved; i++)
            result[i] = new GradientStop((stops[i].Pos - lo) / span, stops[i].Color);

        return result;
    }

    // The brush for a gradient laid out on the area: the line (or centre and
    // radii) from the gradient's geometry, the stops resolved along it. Null
    // when the gradient has no stops.
    private static Brush? CreateGradientBrush(ComputedStyle s, Gradient g, Rect area)
    {
        var spread = g.Repeating ? SpreadMode.Repeat : SpreadMode.Pad;
        switch (g)
        {
            case LinearGradient linear:
            {
                float w = area.Width, h = area.Height;
                // A corner keyword points the line so its 50% line runs through the other two
                // corners; the angle is clockwise from "to top".
                double diagonal = Math.Atan2(h, w) * 180 / Math.PI;
                double angle = linear.Corner switch
                {
                    GradientCorner.TopRight => diagonal,
                    GradientCorner.BottomRight => 180 - diagonal,
                    GradientCorner.BottomLeft => 180 + diagonal,
                    GradientCorner.TopLeft => 360 - diagonal,
                    _ => linear.AngleDegrees,
                };
                float rad = (float)(angle * Math.PI / 180);
                float dx = MathF.Sin(rad), dy = -MathF.Cos(rad);
                // The line spans the projections of the corners: |w sin| + |h cos|.
                float length = MathF.Abs(w * dx) + MathF.Abs(h * dy);
                var stops = ResolveStops(s, g, length, out float lo, out float hi);
                if (stops is null)
                    return null;
                float cx = area.X + w / 2, cy = area.Y + h / 2;
                float sx = cx - dx * length / 2, sy = cy - dy * length / 2;
                // A one-stop brush or a line too short to divide is a solid fill.
                if (stops.Length == 1 || !(hi - lo > 0.0001f))
                    return new SolidColorBrush(stops[stops.Length - 1].Color);
                return new LinearGradientBrush(new Point(sx + dx * lo, sy + dy * lo),
                    new Point(sx + dx * hi, sy + dy * hi), stops, spread);
            }
            case RadialGradient radial:
            {
                float cx = area.X + radial.CenterX.Resolve(area.Width);
                float cy = area.Y + radial.CenterY.Resolve(area.Height);
                RadialRadii(radial, area, cx, cy, out float rx, out float ry);
                // A degenerate ellipse paints as its last colour.
                if (!(rx > 0) || !(ry > 0))
                    return LastColor(s, g) is { } last ? new SolidColorBrush(last) : null;
                var stops = ResolveStops(s, g, rx, out float lo, out float hi);
                if (stops is null)
                    return null;
                if (stops.Length == 1 || !(hi - lo > 0.0001f))
                    return new SolidColorBrush(stops[stops.Length - 1].Color);
                var center = new Point(cx, cy);
                // An ellipse is the circle of radius rx scaled vertically about the centre.
                Matrix3x2? transform = rx == ry ? null : Matrix3x2.CreateScale(1, ry / rx, new Vector2(cx, cy));
                return new RadialGradientBrush(center, hi, center, lo, stops, spread, transform);
            }
            case ConicGradient conic:
            {
                float cx = area.X + conic.CenterX.Resolve(area.Width);
                float cy = area.Y + conic.CenterY.Resolve(area.Height);
                // Stop positions are degrees around the centre (percentages of a full turn).
                var stops = ResolveStops(s, g, 360, out float lo, out float hi);
                if (stops is null)
                    return null;
                if (stops.Length == 1 || !(hi - lo > 0.0001f))
                    return new SolidColorBrush(stops[stops.Length - 1].Color);
                // CSS starts at 12 o'clock; the brush angle is in radians from the +x axis.
                float start = (float)((conic.FromDegrees - 90) * Math.PI / 180);
                return new ConicGradientBrush(new Point(cx, cy), start, stops, spread, lo / 360, hi / 360);
            }
            default:
                return null;
        }
    }

    // Resolves the gradient's stops to positions along a line of the given
    // length (CSS Images 3, colour stop fixup): a missing first position is 0 and a
    // missing last one the length, no position precedes an earlier one, and runs
    // of missing positions are spread evenly between their neighbours. A hint
    // becomes the midpoint colour at its position. Returns the count written.
    private static int ResolveStopList(ComputedStyle s, Gradient g, float length, Span<ResolvedStop> stops)
    {
        var source = g.Stops;
        int n = 0;
        Span<bool> hint = source.Count <= StackGradientStopLimit ? stackalloc bool[source.Count] : new bool[source.Count];
        Span<float> pos = source.Count <= StackGradientStopLimit ? stackalloc float[source.Count] : new float[source.Count];
        for (int i = 0; i < source.Count; i++)
        {
            var stop = source[i];
            // A hint at either end has no colours to blend between, so it is dropped.
            if (stop.IsHint && (n == 0 || i == source.Count - 1))
                continue;
            float p = stop.Position is { } at ? at.Resolve(length) : float.NaN;
            if (!IsFinite(p) && !float.IsNaN(p))
                p = float.NaN;
            hint[n] = stop.IsHint;
            pos[n] = p;
            stops[n] = new ResolvedStop(p, stop.IsHint ? default : s.ResolveColor(stop.Color));
            n++;
        }
        if (n == 0)
            return 0;
        if (float.IsNaN(pos[0]))
            pos[0] = 0;
        if (float.IsNaN(pos[n - 1]))
            pos[n - 1] = Math.Max(length, pos[0]);
        // Positions never go back.
        float max = pos[0];
        for (int i = 1; i < n; i++)
            if (!float.IsNaN(pos[i]))
                max = pos[i] = Math.Max(pos[i], max);
        // Runs of missing positions share the gap between their known neighbours.
        for (int i = 1; i < n; i++)
        {
            if (!float.IsNaN(pos[i]))
                continue;
            int j = i;
            while (float.IsNaN(pos[j]))
                j++;
            float from = pos[i - 1], step = (pos[j] - from) / (j - i + 1);
            for (int k = i; k < j; k++)
                pos[k] = from + step * (k - i + 1);
            i = j;
        }
        for (int i = 0; i < n; i++)
        {
            Color color = stops[i].Color;
            if (hint[i])
            {
                Color a = stops[i - 1].Color, b = stops[i + 1].Color;
                color = new Color((a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2, (a.A + b.A) / 2);
            }
            stops[i] = new ResolvedStop(pos[i], color);
        }
        return n;
    }

    // ---------------------------------------------------------------- masks

    public static bool HasCssMask(ComputedStyle s) => !s.MaskImage.IsNone;

    /// <summary>
    /// Parsed once per style instance and kept while that instance lives.
    /// </summary>
    private static MaskGeometry GeometryFor(ComputedStyle s) =>
        s_maskGeometry.GetValue(s, static style => MaskGeometry.Parse(style));

    /// <summary>
    /// Applies the element's <c>mask-image</c> layers to what was painted within
    /// <paramref name="effectBounds"/>: the combined mask is drawn into a
    /// destination-in group.
    /// </summary>
    public static void PaintCssMask(DrawingContext dc, ComputedStyle s, in RoundRect outer,
        in BorderWidths widths, float scale, in BackgroundContext ctx, Rect effectBounds,
        in LengthContext lengthContext)
    {
        var layers = s.MaskImage.Layers;
        if (layers.Count == 0)
            return;

        var geometry = GeometryFor(s);
        // Destination-in keeps what was painted inside effectBounds in proportion to the combined
        // mask's alpha.
        dc.PushLayer(new LayerOptions(1, BlendMode.DestinationIn, effectBounds));
        PaintCombinedMask(dc, s, geometry, layers, 0, outer, widths, scale, ctx, effectBounds, lengthContext);
        dc.PopLayer();
    }

    // Composes layer `index` with the layers below it by its 'mask-composite'.
    private static void PaintCombinedMask(DrawingContext dc, ComputedStyle s, MaskGeometry geometry,
        IReadOnlyList<CssImage> layers, int index, in RoundRect outer, in BorderWidths widths, float scale,
        in BackgroundContext ctx, Rect effectBounds, in LengthContext lengthContext)
    {
        // The last layer is the bottom one. Each layer above composes onto the result of all the
        // layers below it.
        if (index == layers.Count - 1)
        {
            PaintMaskLayer(dc, s, geometry, layers[index], index, outer, widths, scale, ctx, effectBounds, lengthContext);
            return;
        }

        var composite = s.MaskComposite.GetRepeated(index);
        // Subtract paints this layer, then cuts the layers below out of it with destination-out.
        if (composite == CssMaskComposite.Subtract)
        {
            // This layer where the layers below are absent.
            PaintMaskLayer(dc, s, geometry, layers[index], index, outer, widths, scale, ctx, effectBounds, lengthContext);
            dc.PushLayer(new LayerOptions(1, BlendMode.DestinationOut, effectBounds));
            PaintCombinedMask(dc, s, geometry, layers, index + 1, outer, widths, scale, ctx, effectBounds, lengthContext);
            dc.PopLayer();
            return;
        }

        // Each 'exclude' paints the layers below twice, so the work doubles for every 'exclude'
        // above them.
        if (composite == CssMaskComposite.Exclude)
        {
            // This layer outside the rest, plus the rest outside this layer.
            PaintMaskLayer(dc, s, geometry, layers[index], index, outer, widths, scale, ctx, effectBounds, lengthContext);
            dc.PushLayer(new LayerOptions(1, BlendMode.DestinationOut, effectBounds));
            PaintCombinedMask(dc, s, geometry, layers, index + 1, outer, widths, scale, ctx, effectBounds, lengthContext);
            dc.PopLayer();

            // The second half paints the layers below in their own group, cuts this layer out of
            // them, and adds the result over the first half.
            dc.PushLayer(new LayerOptions(1, BlendMode.SourceOver, effectBounds));
            PaintCombinedMask(dc, s, geometry, layers, index + 1, outer, widths, scale, ctx, effectBounds, lengthContext);
            dc.PushLayer(new LayerOptions(1, BlendMode.DestinationOut, effectBounds));
            PaintMaskLayer(dc, s, geometry, layers[index], index, outer, widths, scale, ctx, effectBounds, lengthContext);
            dc.PopLayer();
            dc.PopLayer();
            return;
        }

        // Add: this layer over the rest; intersect: this layer within the rest.
        PaintCombinedMask(dc, s, geometry, layers, index + 1, outer, widths, scale, ctx, effectBounds, lengthContext);
        // Intersect keeps the layers below only where this layer covers them. Add paints this
        // layer over them.
        var mode = composite == CssMaskComposite.Intersect ? BlendMode.DestinationIn : BlendMode.SourceOver;
        dc.PushLayer(new LayerOptions(1, mode, effectBounds));
        PaintMaskLayer(dc, s, geometry, layers[index], index, outer, widths, scale, ctx, effectBounds, lengthContext);
        dc.PopLayer();
    }

    private static void PaintMaskLayer(DrawingContext dc, ComputedStyle s, MaskGeometry geometry,
        CssImage? image, int index, in RoundRect outer, in BorderWidths widths, float scale,
        in BackgroundContext ctx, Rect effectBounds, in LengthContext lengthContext)
    {
        if (image is null)
            return;

        double imageScale = 1;
        if (image is ImageSet set)
        {
            var chosen = set.Selected;
            if (chosen is null or ImageSet)
                return;

            image = chosen;
            if (set.SelectedResolution > 0 && !double.IsInfinity(set.SelectedResolution))
                imageScale = set.SelectedResolution;
        }

        ImageContent? content = null;
        var gradient = image as Gradient;
        float nw = 0, nh = 0;
        if (image is UrlImage url)
        {
            content = ctx.Images?.GetContent(url.Url);
            if (content is null or { Vector: null, Bitmap: null or { IsDisposed: true } })
                return;

            var natural = content.NaturalSize;
            nw = (float)(natural.Width / imageScale);
            nh = (float)(natural.Height / imageScale);
            if (!(nw > 0 && nh > 0) || float.IsInfinity(nw) || float.IsInfinity(nh))
                return;
        }
        else if (gradient is null)
            return;

        // Tiles are positioned in the origin box and drawn inside the clip box; the two may
        // differ.
        var origin = MaskOriginBox(s.MaskOrigin.GetRepeated(index), outer, widths, ctx);
        // 'no-clip' uses effectBounds unless they are empty on both axes.
        var clip = MaskClipBox(s.MaskClip.GetRepeated(index), outer, widths, ctx, effectBounds);
        var area = origin.Rect;
        var repeat = geometry.Repeat(index);
        // Sized as for backgrounds, but from the parsed mask-size list, with lengths resolved
        // through the LengthContext.
        if (!MaskTileSize(geometry.Size(index), repeat, area, nw, nh, lengthContext, out float tw, out float th))
            return;

        var position = geometry.Position(index);
        var ax = MaskAxis(repeat.X, position.X, area.X, area.Width, tw, lengthContext);
        var ay = MaskAxis(repeat.Y, position.Y, area.Y, area.Height, th, lengthContext);

        var shape = clip.Rect;
        var visible = ctx.HasCull ? shape.Intersect(ctx.Cull) : shape;
        if (!(visible.Width > 0 && visible.Height > 0))
            return;

        bool luminance = s.MaskMode.GetRepeated(index) == CssMaskMode.Luminance;
        // In luminance mode a bitmap is replaced by its cached luminance copy. In alpha mode it is
        // used as is.
        if (content?.Bitmap is { } bitmap && content.Vector is null)
        {
            if (luminance)
                bitmap = LuminanceMask(bitmap);
            PaintBitmapLayer(dc, s, bitmap, clip, visible, ax, ay, tw, th, scale);
            return;
        }

        if (content?.Vector is { } vector)
        {
            ax.Range(visible.Left, visible.Right, out long x0, out long x1);
            ay.Range(visible.Top, visible.Bottom, out long y0, out long y1);
            if (x0 > x1 || y0 > y1)
                return;

            var list = ctx.Images!.GetSvgList(vector, tw, th);
            if (list.IsEmpty)
                return;

            dc.Save();
            if (clip.IsRect)
                dc.ClipRect(shape, antiAlias: true);
            else
                dc.ClipRoundRect(clip, antiAlias: true);

            int tiles = 0;
            for (long row = y0; row <= y1 && tiles < MaxTilesPerLayer; row++)
            {
                float y = SnapPos(ay.Origin + row * ay.Step, scale);
                for (long col = x0; col <= x1 && tiles < MaxTilesPerLayer; col++, tiles++)
                {
                    dc.Save();
                    dc.Translate(SnapPos(ax.Origin + col * ax.Step, scale), y);
                    dc.DrawDisplayList(list);
                    dc.Restore();
                }
            }
            dc.Restore();
            return;
        }

        // A gradient in luminance mode converts its stops instead.
        PaintGradientLayer(dc, s, gradient!, clip, visible, ax, ay, scale, luminance);
    }

    private static RoundRect MaskOriginBox(CssMaskOrigin box, in RoundRect outer, in BorderWidths widths,
        in BackgroundContext ctx) => box switch
    {
        CssMaskOrigin.ContentBox or CssMaskOrigin.FillBox => ContentBox(outer, ctx),
        CssMaskOrigin.PaddingBox => InnerShape(outer, widths),
        _ => outer,
    };

    private static RoundRect MaskClipBox(CssMaskClip box, in RoundRect outer, in BorderWidths widths,
        in BackgroundContext ctx, Rect noClipBounds) => box switch
    {
        CssMaskClip.ContentBox or CssMaskClip.FillBox => ContentBox(outer, ctx),
        CssMaskClip.PaddingBox => InnerShape(outer, widths),
        CssMaskClip.NoClip => new RoundRect(noClipBounds.Width <= 0 && noClipBounds.Height <= 0 ? outer.Rect : noClipBounds),
        _ => outer,
    };

    private static RoundRect ContentBox(in RoundRect outer, in BackgroundContext ctx)
    {
        var o = outer.Rect;
        // The content offsets are added to the border box's top-left corner. The resulting shape
        // has square corners.
        return new RoundRect(Rect.FromLTRB(o.X + ctx.Content.Left, o.Y + ctx.Content.Top,
            o.X + ctx.Content.Right, o.Y + ctx.Content.Bottom));
    }

    // As TileSize, for the parsed 'mask-size'.
    private static bool MaskTileSize(MaskSize size, CssBackgroundRepeat repeat, Rect area, float nw, float nh,
        in LengthContext context, out float w, out float h)
    {
        static (float, float) Fit(float f, float nw, float nh) => (nw * f, nh * f);

        float aw = Math.Max(0, area.Width), ah = Math.Max(0, area.Height);
        bool natural = nw > 0 && nh > 0;

        (w, h) = size switch
        {
            CoverMaskSize => natural ? Fit(Math.Max(aw / nw, ah / nh), nw, nh) : (aw, ah),
            ContainMaskSize => natural ? Fit(Math.Min(aw / nw, ah / nh), nw, nh) : (aw, ah),
            ExplicitMaskSize explicitSize => ResolveExplicitMaskSize(explicitSize, aw, ah, nw, nh, natural, context),
        };

        bool roundX = repeat.X == CssBackgroundRepeatStyle.Round;
        bool roundY = repeat.Y == CssBackgroundRepeatStyle.Round;
        if (roundX || roundY)
        {
            float requestedW = w, requestedH = h;
            if (roundX && w > 0)
                w = aw / (float)Math.Max(1, Math.Round(aw / w, MidpointRounding.AwayFromZero));
            if (roundY && h > 0)
                h = ah / (float)Math.Max(1, Math.Round(ah / h, MidpointRounding.AwayFromZero));

            // As in TileSize, with a null component meaning 'auto'.
            if (size is ExplicitMaskSize requested && requestedW > 0 && requestedH > 0)
            {
                if (roundX && !roundY && requested.Height is null)
                    h = requestedH * w / requestedW;
                else if (roundY && !roundX && requested.Width is null)
                    w = requestedW * h / requestedH;
            }
        }

        return w > 0 && h > 0 && w < 1e7f && h < 1e7f;
    }

    private static (float, float) ResolveExplicitMaskSize(ExplicitMaskSize explicitSize, float aw, float ah,
        float nw, float nh, bool natural, in LengthContext context)
    {
        float? width = explicitSize.Width is null ? null : Math.Max(0, explicitSize.Width.Resolve(aw, context));
        float? height = explicitSize.Height is null ? null : Math.Max(0, explicitSize.Height.Resolve(ah, context));

        if (width is { } bothW && height is { } bothH)
            return (bothW, bothH);
        if (width is { } onlyW)
            return (onlyW, natural ? onlyW * nh / nw : ah);
        if (height is { } onlyH)
            return (natural ? onlyH * nw / nh : aw, onlyH);

        return natural ? (nw, nh) : (aw, ah);
    }

    // As Axis, for a parsed mask position.
    private static AxisTiling MaskAxis(CssBackgroundRepeatStyle style, LengthExpression position,
        float start, float length, float tile, in LengthContext context)
    {
        double offset = Finite(position.Resolve(length - tile, context));
        switch (style)
        {
            case CssBackgroundRepeatStyle.Repeat:
            case CssBackgroundRepeatStyle.Round:
                return new AxisTiling(start + offset, tile, tile, true);
            case CssBackgroundRepeatStyle.Space:
                double count = Math.Floor((double)length / tile + 1e-6);
                if (count >= 2)
                {
                    double gap = Math.Max(0, (length - count * tile) / (count - 1));
                    return new AxisTiling(start, tile + gap, tile, true);
                }
                return new AxisTiling(start + offset, tile, tile, false);
            default:
                return new AxisTiling(start + offset, tile, tile, false);
        }
    }

    // A premultiplied bitmap whose every channel holds the source's luminance
    // times its alpha, cached per source on its version stamp.
    private static Bitmap LuminanceMask(Bitmap source)
    {
        var cache = s_luminanceMasks.GetOrCreateValue(source);
        lock (cache)
        {
            // A disposed or outdated mask is rebuilt.
            if (cache.Bitmap is { IsDisposed: false } existing && cache.Version == source.Version)
                return existing;

            var mask = new Bitmap(source.Size, source.Format);
            for (int y = 0; y < source.Height; y++)
            {
                var src = source.GetRow(y);
                var dst = mask.GetRow(y);
                for (int i = 0; i < src.Length; i += 4)
                {
                    int r = src[i];
                    int g = src[i + 1];
                    int b = src[i + 2];
                    int a = src[i + 3];
                    // Luminance weights red and blue differently, so BGRA pixels are swapped into
                    // RGB order first.
                    if (source.Format == PixelFormat.Bgra32)
                        (r, b) = (b, r);

                    byte value = 0;
                    if (a != 0)
                    {
                        // Unpremultiply, then weigh the linear channels.
                        double rr = Math.Min(255, r * 255.0 / a);
                        double gg = Math.Min(255, g * 255.0 / a);
                        double bb = Math.Min(255, b * 255.0 / a);
                        // The weights of linear red, green and blue sum to 1, so opaque white
                        // gives 255 and opaque black 0. Opaque (128, 128, 128) is linear 0.216,
                        // giving 55.
                        double luminance = 0.2126 * Linear(rr / 255) + 0.7152 * Linear(gg / 255) + 0.0722 * Linear(bb / 255);
                        value = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(luminance * a)));
                    }

                    // Equal values in all four channels form a premultiplied gray whose alpha is
                    // luminance times alpha, the only part destination-in uses.
                    dst[i] = value;
                    dst[i + 1] = value;
                    dst[i + 2] = value;
                    dst[i + 3] = value;
                }
            }
            mask.Invalidate();
            GC.KeepAlive(source);
            cache.Bitmap = mask;
            cache.Version = source.Version;
            return mask;
        }
    }

    // sRGB to linear.
    private static float Linear(float c)
    {
        c = Math.Max(0f, Math.Min(1f, c));
        // The sRGB transfer curve, with the input clamped to 0..1.
        return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
    }

    private static double Linear(double c)
    {
        c = Math.Max(0, Math.Min(1, c));
        return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    /// <summary>
    /// A gradient brush whose stops are white with the luminance (times alpha)
    /// of the original stops as alpha; other brushes are returned unchanged.
    /// </summary>
    internal static Brush LuminanceBrush(Brush brush)
    {
        if (brush is not GradientBrush gradient)
            return brush;

        var stops = new GradientStop[gradient.Stops.Count];
        for (int i = 0; i < stops.Length; i++)
        {
            var c = gradient.Stops[i].Color;
            // Stop colours are used straight, not premultiplied: opaque red gives alpha 0.2126.
            float luminance = Math.Max(0, Math.Min(1,
                (0.2126f * Linear(c.R) + 0.7152f * Linear(c.G) + 0.0722f * Linear(c.B)) * c.A));
            stops[i] = new GradientStop(gradient.Stops[i].Offset, new Color(1, 1, 1, luminance));
        }

        return gradient switch
        {
            LinearGradientBrush linear => new LinearGradientBrush(linear.Start, linear.End, stops, linear.Spread,
                linear.Transform),
            RadialGradientBrush radial => new RadialGradientBrush(radial.Center, radial.Radius, radial.FocalPoint,
                radial.FocalRadius, stops, radial.Spread, radial.Transform),
            ConicGradientBrush conic => new ConicGradientBrush(conic.Center, conic.StartAngle, stops, conic.Spread,
                conic.SweepStart, conic.SweepEnd, conic.Transform),
        };
    }

    // ---------------------------------------------------------------- tables

    /// <summary>
    /// Paints the shadows and background of a table part (no border), with
    /// square corners when <paramref name="square"/> is set.
    /// </summary>
    public static void PaintTablePartBackground(DrawingContext dc, ComputedStyle s, Rect border,
        in BorderWidths widths, bool square, float scale, in BackgroundContext background)
    {
        if (border.Width <= 0 && border.Height <= 0)
            return;

        // `square` ignores the style's radii.
        var outer = square ? new RoundRect(border) : OuterShape(s, border);
        if ((border.X == 0 && border.Y == 0) || IsPixelExact(s, outer, widths, skipBackgroundColor: false, paintBorder: false))
        {
            PaintBoxCore(dc, s, outer, widths, scale, false, background.At(border.X, border.Y), paintBorder: false);
            return;
        }

        var local = new Rect(0, 0, border.Width, border.Height);
        dc.Save();
        dc.Translate(border.X, border.Y);
        PaintBoxCore(dc, s, square ? new RoundRect(local) : OuterShape(s, local), widths, scale, false,
            background.LocalTo(border.X, border.Y), paintBorder: false);
        dc.Restore();
    }

    /// <summary>
    /// Paints one collapsed-border segment: a rectangle forming the given side.
    /// In the collapsing model 'inset' paints as 'ridge' and 'outset' as
    /// 'groove'; solid (and other plain) segments are a fill.
    /// </summary>
    public static void PaintCollapsedBorderSegment(DrawingContext dc, Rect rect, int side, CssLineStyle style,
        Color color, float scale)
    {
        if (color.IsTransparent || rect.Width <= 0 || rect.Height <= 0)
            return;

        style = style switch
        {
            CssLineStyle.Inset => CssLineStyle.Ridge,
            CssLineStyle.Outset => CssLineStyle.Groove,
            _ => style,
        };

        // 'solid', and every style other than these five ('none' and 'hidden' included), fills the
        // rectangle.
        if (style is not (CssLineStyle.Dotted or CssLineStyle.Dashed or CssLineStyle.Double
            or CssLineStyle.Groove or CssLineStyle.Ridge))
        {
            dc.FillRect(rect, color);
            return;
        }

        // The segment's thickness is its extent across the side: height for top and bottom, width
        // for left and right.
        float width = side is 0 or 2 ? rect.Height : rect.Width;
        var widths = side switch
        {
            0 => new BorderWidths(width, 0, 0, 0),
            1 => new BorderWidths(0, width, 0, 0),
            2 => new BorderWidths(0, 0, width, 0),
            _ => new BorderWidths(0, 0, 0, width),
        };
        var painted = new StyledSide(style, color, width);
        var none = new StyledSide(CssLineStyle.None, color, 0);
        var sides = new StyledSides(side == 0 ? painted : none, side == 1 ? painted : none,
            side == 2 ? painted : none, side == 3 ? painted : none);
        var outer = new RoundRect(rect);
        // A one-sided styled border: the other three sides have zero width and paint nothing.
        PaintStyledBorder(dc, outer, InnerShape(outer, widths), widths, sides, scale);
    }

    // ---------------------------------------------------------------- types

    private readonly struct StyledSide
    {
        public StyledSide(CssLineStyle style, Color color, float width)
        {
            Style = style;
            Color = color;
            Width = width;
        }

        public CssLineStyle Style { get; }
        public Color Color { get; }
        public float Width { get; }
    }

    private readonly struct StyledSides
    {
        private readonly StyledSide _top;
        private readonly StyledSide _right;
        private readonly StyledSide _bottom;
        private readonly StyledSide _left;

        public StyledSides(StyledSide top, StyledSide right, StyledSide bottom, StyledSide left)
        {
            _top = top;
            _right = right;
            _bottom = bottom;
            _left = left;
        }

        public StyledSide this[int side] => side switch
        {
            0 => _top,
            1 => _right,
            2 => _bottom,
            _ => _left,
        };
    }

    // Up to two coloured bands of one side, plus a stroke style for dotted and
    // dashed sides.
    private readonly struct SideBands
    {
        public SideBands(BandKind k0, Color c0, BandKind k1 = BandKind.None, Color c1 = default,
            CssLineStyle stroke = CssLineStyle.None)
        {
            K0 = k0;
            C0 = c0;
            K1 = k1;
            C1 = c1;
            Stroke = stroke;
        }

        public BandKind K0 { get; }
        public Color C0 { get; }
        public BandKind K1 { get; }
        public Color C1 { get; }
        public CssLineStyle Stroke { get; }

        public bool TryGet(BandKind kind, out Color color)
        {
            // K0 is checked first.
            if (K0 == kind)
            {
                color = C0;
                return true;
            }

            if (K1 == kind)
            {
                color = C1;
                return true;
            }

            color = default;
            return false;
        }
    }

    private readonly struct FourBands
    {
        private readonly SideBands _top;
        private readonly SideBands _right;
        private readonly SideBands _bottom;
        private readonly SideBands _left;

        public FourBands(SideBands top, SideBands right, SideBands bottom, SideBands left)
        {
            _top = top;
            _right = right;
            _bottom = bottom;
            _left = left;
        }

        public SideBands this[int side] => side switch
        {
            0 => _top,
            1 => _right,
            2 => _bottom,
            _ => _left,
        };
    }

    public readonly struct BorderWidths
    {
        public BorderWidths(float top, float right, float bottom, float left)
        {
            Top = top;
            Right = right;
            Bottom = bottom;
            Left = left;
        }

        public float Top { get; }
        public float Right { get; }
        public float Bottom { get; }
        public float Left { get; }

        /// <summary>
        /// Negative widths count as zero.
        /// </summary>
        public bool IsZero => Top <= 0 && Right <= 0 && Bottom <= 0 && Left <= 0;
    }

    private readonly struct ResolvedStop
    {
        public readonly float Pos;
        public readonly Color Color;

        public ResolvedStop(float pos, Color color)
        {
            Pos = pos;
            Color = color;
        }
    }

    private sealed class LuminanceMaskCache
    {
        public Bitmap? Bitmap;
        public long Version = -1;
    }

    // The parsed mask-position / mask-repeat / mask-size lists of one style;
    // each list repeats cyclically over the mask layers.
    private sealed class MaskGeometry
    {
        public readonly MaskPosition[] Positions;
        public readonly CssBackgroundRepeat[] Repeats;
        public readonly MaskSize[] Sizes;

        private MaskGeometry(MaskPosition[] positions, CssBackgroundRepeat[] repeats, MaskSize[] sizes)
        {
            Positions = positions;
            Repeats = repeats;
            Sizes = sizes;
        }

        /// <summary>
        /// The lists repeat cyclically: with two sizes, layer 2 uses the first again.
        /// </summary>
        public MaskPosition Position(int i) => Positions[i % Positions.Length];

        public CssBackgroundRepeat Repeat(int i) => Repeats[i % Repeats.Length];

        public MaskSize Size(int i) => Sizes[i % Sizes.Length];

        public static readonly MaskGeometry Initial = new(
            new[] { MaskPosition.Initial }, new[] { CssBackgroundRepeat.Repeat }, new[] { MaskSize.Auto });

        public static MaskGeometry Parse(ComputedStyle style)
        {
            var positions = ParseList<MaskPosition>(style.MaskPosition, ParsePosition, MaskPosition.Initial);
            var repeats = ParseList<CssBackgroundRepeat>(style.MaskRepeat, ParseRepeat, CssBackgroundRepeat.Repeat);
            var sizes = ParseList<MaskSize>(style.MaskSize, ParseSize, MaskSize.Auto);
            return new MaskGeometry(positions, repeats, sizes);
        }

        // Parses a comma-separated list; invalid items take the initial value.
        private static T[] ParseList<T>(string? text, Func<IReadOnlyList<CssComponentValue>, T?> parse, T initial)
            where T : struct
        {
            var items = SplitItems(text);
            // An empty or whitespace-only list yields the initial value alone, never an empty
            // array, so the modulo above cannot divide by zero.
            if (items.Count == 0)
                return new[] { initial };

            var result = new T[items.Count];
            for (int i = 0; i < items.Count; i++)
                result[i] = parse(items[i]) ?? initial;

            return result;
        }

        private static List<List<CssComponentValue>> SplitItems(string? text)
        {
            // Null text parses as an empty list.
            var values = CssComponentValue.ParseList(text ?? string.Empty, null);
            var result = new List<List<CssComponentValue>>();
            var item = new List<CssComponentValue>();
            foreach (var value in values)
            {
                if (value is CssToken { Type: CssTokenType.Comma })
                    AddItem(result, item);
                else
                    item.Add(value);
            }

            AddItem(result, item);
            return result;
        }

        private static void AddItem(List<List<CssComponentValue>> result, List<CssComponentValue> item)
        {
            Trim(item);
            // Items empty after trimming, such as one between two commas, are dropped.
            if (item.Count > 0)
                result.Add(new List<CssComponentValue>(item));

            item.Clear();
        }

        // Drops leading and trailing whitespace.
        private static void Trim(List<CssComponentValue> item)
        {
            while (item.Count > 0 && item[0] is CssToken { Type: CssTokenType.Whitespace })
                item.RemoveAt(0);
            while (item.Count > 0 && item[item.Count - 1] is CssToken { Type: CssTokenType.Whitespace })
                item.RemoveAt(item.Count - 1);
        }

        // The values without whitespace.
        private static List<CssComponentValue> Terms(IReadOnlyList<CssComponentValue> values)
        {
            var result = new List<CssComponentValue>();
            foreach (var value in values)
                if (value is not CssToken { Type: CssTokenType.Whitespace })
                    result.Add(value);

            return result;
        }

        private static CssBackgroundRepeat? ParseRepeat(IReadOnlyList<CssComponentValue> values)
        {
            var terms = Terms(values);
            if (terms.Count is < 1 or > 2 || terms[0] is not CssToken { Type: CssTokenType.Ident } first)
                return null;

            string keyword = CssSerializer.ToAsciiLower(first.Value);
            // 'repeat-x' and 'repeat-y' stand alone. The other keywords take one value for both
            // axes or one per axis.
            if (keyword == "repeat-x" && terms.Count == 1)
                return new CssBackgroundRepeat(CssBackgroundRepeatStyle.Repeat, CssBackgroundRepeatStyle.NoRepeat);
            if (keyword == "repeat-y" && terms.Count == 1)
                return new CssBackgroundRepeat(CssBackgroundRepeatStyle.NoRepeat, CssBackgroundRepeatStyle.Repeat);

            if (RepeatStyle(keyword) is not { } x)
                return null;

            var y = x;
            if (terms.Count == 2)
            {
                if (terms[1] is not CssToken { Type: CssTokenType.Ident } second
                    || RepeatStyle(CssSerializer.ToAsciiLower(second.Value)) is not { } other)
                    return null;

                y = other;
            }

            return new CssBackgroundRepeat(x, y);
        }

        private static CssBackgroundRepeatStyle? RepeatStyle(string keyword) => keyword switch
        {
            "repeat" => CssBackgroundRepeatStyle.Repeat,
            "space" => CssBackgroundRepeatStyle.Space,
            "round" => CssBackgroundRepeatStyle.Round,
            "no-repeat" => CssBackgroundRepeatStyle.NoRepeat,
            _ => null,
        };

        private static MaskSize? ParseSize(IReadOnlyList<CssComponentValue> values)
        {
            var terms = Terms(values);
            if (terms.Count is < 1 or > 2)
                return null;

            // 'cover' and 'contain' stand alone. Otherwise there are one or two components, and a
            // missing second one is 'auto'.
            if (terms.Count == 1 && terms[0] is CssToken { Type: CssTokenType.Ident } ident)
            {
                if (ident.IsIdent("cover"))
                    return MaskSize.Cover;
                if (ident.IsIdent("contain"))
                    return MaskSize.Contain;
            }

            var width = SizeComponent(terms[0], out bool widthAuto);
            if (width is null && !widthAuto)
                return null;

            LengthExpression? height = null;
            bool heightAuto = true;
            if (terms.Count == 2)
            {
                height = SizeComponent(terms[1], out heightAuto);
                if (height is null && !heightAuto)
                    return null;
            }

            // Both components 'auto' still make an explicit size with null components, which the
            // sizing code reads as the natural size.
            return new MaskSize(new ExplicitMaskSize(width, height));
        }

        // A length/percentage component, or null for 'auto' (auto = true) or
        // anything invalid.
        private static LengthExpression? SizeComponent(CssComponentValue v, out bool auto)
        {
            auto = v is CssToken { Type: CssTokenType.Ident } token && token.IsIdent("auto");
            if (auto)
                return null;

            if (!IsLengthComponent(v))
                return null;

            return new LengthExpression(new[] { v }, false);
        }

        /// <summary>
        /// Bare numbers pass, so a unitless value reaches the evaluator as a plain number.
        /// </summary>
        private static bool IsLengthComponent(CssComponentValue v) =>
            v is CssToken { Type: CssTokenType.Number or CssTokenType.Percentage or CssTokenType.Dimension }
            || v is CssFunction function && IsMathFunction(function.Name)
            || v is CssSimpleBlock { Open: '(' };

        private static bool IsMathFunction(string name) =>
            CssSerializer.ToAsciiLower(name) is "calc" or "min" or "max" or "clamp";

        // One to four position terms: keywords and lengths, with optional edge
        // offsets ('right 10px bottom 20%').
        private static MaskPosition? ParsePosition(IReadOnlyList<CssComponentValue> values)
        {
            var terms = Terms(values);
            if (terms.Count is < 1 or > 4)
                return null;

            var items = new (string? Keyword, LengthExpression? Length)[4];
            int count = 0;
            foreach (var term in terms)
            {
                if (term is CssToken { Type: CssTokenType.Ident } ident)
                {
                    string keyword = CssSerializer.ToAsciiLower(ident.Value);
                    if (keyword is not ("left" or "right" or "top" or "bottom" or "center"))
                        return null;

                    items[count++] = (keyword, null);
                }
                else
                {
                    if (!IsLengthComponent(term))
                        return null;

                    items[count++] = (null, new LengthExpression(new[] { term }, false));
                }
            }

            LengthExpression x, y;
            switch (count)
            {
                case 1:
                {
                    // A single length or horizontal keyword sets x and centres y. 'top' or
                    // 'bottom' sets y and centres x. 'center' centres both.
                    var (keyword, length) = items[0];
                    if (length is not null)
                    {
                        x = length;
                        y = MaskPosition.Center;
                    }
                    else if (keyword is "top" or "bottom")
                    {
                        x = MaskPosition.Center;
                        y = EdgeOffset(keyword, null);
                    }
                    else
                    {
                        x = EdgeOffset(keyword, null);
                        y = MaskPosition.Center;
                    }
                    break;
                }
                case 2:
                {
                    var (k0, l0) = items[0];
                    var (k1, l1) = items[1];
                    // Two keywords in vertical-then-horizontal order are swapped; if either term
                    // is a length, that order is invalid. 'top center' becomes x center, y top,
                    // while 'top 10px' is refused.
                    if (k0 is "top" or "bottom" || k1 is "left" or "right")
                    {
                        if (l0 is not null || l1 is not null)
                            return null;
                        if (k0 is "left" or "right" || k1 is "top" or "bottom")
                            return null;

                        (k0, k1) = (k1, k0);
                    }

                    x = l0 ?? EdgeOffset(k0, null);
                    y = l1 ?? EdgeOffset(k1, null);
                    break;
                }
                case 3:
                {
                    string? first = items[0].Keyword;
                    var (k1, l1) = items[1];
                    var (k2, l2) = items[2];
                    if (first is null)
                        return null;

                    // Three values are a keyword plus either its offset and a second keyword, or a
                    // second keyword with its offset: 'right 10px top' or 'left bottom 20%'.
                    if (l1 is not null && k2 is not null)
                        return EdgePair(first, l1, k2, null);
                    if (k1 is not null && l2 is not null)
                        return EdgePair(first, null, k1, l2);

                    return null;
                }
                default:
                {
                    var (k0, l0) = items[0];
                    var (k1, l1) = items[1];
                    var (k2, l2) = items[2];
                    var (k3, l3) = items[3];
                    // Four values must alternate keyword, length, keyword, length.
                    if (k0 is null || l0 is not null || k1 is not null || l1 is null
                        || k2 is null || l2 is not null || k3 is not null || l3 is null)
                        return null;

                    return EdgePair(k0, l1, k2, l3);
                }
            }

            return new MaskPosition(x, y);
        }

        // Two edge keywords with optional offsets, in either order.
        private static MaskPosition? EdgePair(string a, LengthExpression? aOffset, string b, LengthExpression? bOffset)
        {
            // 'center' takes no offset.
            if (aOffset is not null && a == "center" || bOffset is not null && b == "center")
                return null;

            // A vertical keyword first, or a horizontal one second, is swapped together with its
            // offset, so 'bottom 20% right 10px' reads as x = right 10px, y = bottom 20%.
            if (a is "top" or "bottom" || b is "left" or "right")
            {
                (a, b) = (b, a);
                (aOffset, bOffset) = (bOffset, aOffset);
            }

            if (a is not ("left" or "right" or "center") || b is not ("top" or "bottom" or "center"))
                return null;

            return new MaskPosition(EdgeOffset(a, aOffset), EdgeOffset(b, bOffset));
        }

        // The position along one axis for an edge keyword and optional offset;
        // offsets from the right/bottom edge count back from the full size.
        private static LengthExpression EdgeOffset(string? keyword, LengthExpression? offset)
        {
            if (keyword is "right" or "bottom")
                return offset is not null ? new LengthExpression(offset.Values, true) : LengthExpression.Full;

            if (keyword == "center")
                return MaskPosition.Center;

            // 'left', 'top' and a missing keyword start from 0.
            return offset ?? LengthExpression.Zero;
        }
    }

    private readonly struct MaskPosition
    {
        public readonly LengthExpression X;
        public readonly LengthExpression Y;

        public MaskPosition(LengthExpression x, LengthExpression y)
        {
            X = x;
            Y = y;
        }

        public static readonly LengthExpression Zero = LengthExpression.Zero;
        public static readonly LengthExpression Center = LengthExpression.Percent(50);
        public static readonly MaskPosition Initial = new(LengthExpression.Zero, LengthExpression.Zero);
    }

    // A length evaluated against a basis: either fixed px + percentage, or CSS
    // component values (including calc/min/max/clamp); Invert measures from the
    // far edge (basis − value).
    private sealed class LengthExpression
    {
        public readonly IReadOnlyList<CssComponentValue>? Values;
        public readonly bool Invert;
        private readonly double _px;
        private readonly double _percent;

        public static LengthExpression Percent(double percent) => new(null, false, 0, percent);

        public LengthExpression(IReadOnlyList<CssComponentValue>? values, bool invert, double px = 0, double percent = 0)
        {
            Values = values;
            Invert = invert;
            _px = px;
            _percent = percent;
        }

        public float Resolve(float basis, in LengthContext context)
        {
            double value = Values is null
                ? _px + _percent / 100 * basis
                : Evaluator.Evaluate(Values, basis, context);
            // Invert measures from the far edge, after evaluation.
            if (Invert)
                value = basis - value;

            // NaN, the evaluator's mark for anything invalid, resolves to 0. Results are clamped
            // to ±1e7.
            if (double.IsNaN(value))
                return 0;
            if (value > 1e7)
                return 1e7f;
            if (value < -1e7)
                return -1e7f;

            return (float)value;
        }

        public static readonly LengthExpression Zero = new(null, false, 0, 0);
        public static readonly LengthExpression Full = new(null, false, 0, 100);

        // A small arithmetic evaluator over component values; NaN marks
        // anything invalid.
        private static class Evaluator
        {
            public static double Evaluate(IReadOnlyList<CssComponentValue> values, float basis, in LengthContext context)
                => EvaluateSlice(values, 0, values.Count, basis, context);

            private static double EvaluateSlice(IReadOnlyList<CssComponentValue> t, int start, int end, float basis,
                in LengthContext context)
            {
                int i = start;
                SkipWhitespace(t, ref i, end);
                double value = Expr(t, ref i, end, 0, basis, context);
                SkipWhitespace(t, ref i, end);
                // Leftover tokens make the whole expression invalid.
                return i != end ? double.NaN : value;
            }

            private static void SkipWhitespace(IReadOnlyList<CssComponentValue> t, ref int i, int end)
            {
                while (i < end && t[i] is CssToken { Type: CssTokenType.Whitespace })
                    i++;
            }

            // Precedence climbing: '+'/'-' bind weaker than '*'/'/'.
            private static double Expr(IReadOnlyList<CssComponentValue> t, ref int i, int end, int minPrec,
                float basis, in LengthContext context)
            {
                double left = Unary(t, ref i, end, basis, context);
                while (true)
                {
                    SkipWhitespace(t, ref i, end);
                    if (i >= end || t[i] is not CssToken { Type: CssTokenType.Delim } op)
                        break;

                    int prec = op.Delim switch
                    {
                        '+' or '-' => 1,
                        '*' or '/' => 2,
                        _ => 0,
                    };
                    // Any other delimiter ends the expression, and EvaluateSlice then rejects what
                    // is left.
                    if (prec < minPrec || prec == 0)
                        break;

                    i++;
                    SkipWhitespace(t, ref i, end);
                    // The right operand takes only tighter-binding operators, which makes equal
                    // operators left-associative: 10 − 2 − 3 is (10 − 2) − 3 = 5.
                    double right = Expr(t, ref i, end, prec + 1, basis, context);
                    // Division by zero gives NaN, not an infinity.
                    left = op.Delim switch
                    {
                        '+' => left + right,
                        '-' => left - right,
                        '*' => left * right,
                        _ => right == 0 ? double.NaN : left / right,
                    };
                }

                return left;
            }

            private static double Unary(IReadOnlyList<CssComponentValue> t, ref int i, int end, float basis,
                in LengthContext context)
            {
                SkipWhitespace(t, ref i, end);
                if (i < end && t[i] is CssToken { Type: CssTokenType.Delim } sign && sign.Delim is '+' or '-')
                {
                    char op = sign.Delim;
                    i++;
                    double value = Unary(t, ref i, end, basis, context);
                    return op == '-' ? -value : value;
                }

                if (i >= end)
                    return double.NaN;

                return Primary(t[i++], basis, context);
            }

            private static double Primary(CssComponentValue v, float basis, in LengthContext context)
            {
                switch (v)
                {
                    case CssToken { Type: CssTokenType.Number } number:
                        return number.Number;
                    case CssToken { Type: CssTokenType.Percentage } percent:
                        // Percentages resolve against the basis: 50% of 80 is 40.
                        return percent.Number / 100 * basis;
                    case CssToken { Type: CssTokenType.Dimension } dimension:
                        CssLengthUnit unit = default;
                        if (!CssLength.TryParseUnit(dimension.Unit, out unit))
                            return double.NaN;
                        // Dimensions convert through CssLength with the LengthContext. An unknown
                        // unit is invalid.
                        return new CssLength(dimension.Number, unit).ToPx(context);
                    case CssSimpleBlock { Open: '(' } block:
                        return EvaluateSlice(block.Values, 0, block.Values.Count, basis, context);
                    case CssFunction function:
                        return Function(function, basis, context);
                    default:
                        return double.NaN;
                }
            }

            private static double Function(CssFunction f, float basis, in LengthContext context)
            {
                var args = f.Arguments;
                int count = args.Count;

                if (string.Equals(f.Name, "calc", StringComparison.OrdinalIgnoreCase))
                {
                    // calc() takes one expression, so any comma makes it invalid.
                    for (int i = 0; i < count; i++)
                        if (args[i] is CssToken { Type: CssTokenType.Comma })
                            return double.NaN;

                    return EvaluateSlice(args, 0, count, basis, context);
                }

                bool min = string.Equals(f.Name, "min", StringComparison.OrdinalIgnoreCase);
                if (min || string.Equals(f.Name, "max", StringComparison.OrdinalIgnoreCase))
                {
                    int start = 0;
                    bool any = false;
                    double result = double.NaN;
                    // The loop runs one past the end so the last argument is evaluated at i ==
                    // count. An empty argument evaluates to NaN, which carries through Math.Min
                    // and Math.Max.
                    for (int i = 0; i <= count; i++)
                    {
                        if (i < count && args[i] is not CssToken { Type: CssTokenType.Comma })
                            continue;

                        double value = EvaluateSlice(args, start, i, basis, context);
                        result = !any ? value : min ? Math.Min(result, value) : Math.Max(result, value);
                        any = true;
                        start = i + 1;
                    }

                    return result;
                }

                if (string.Equals(f.Name, "clamp", StringComparison.OrdinalIgnoreCase))
                {
                    int first = -1;
                    int second = -1;
                    for (int i = 0; i < count; i++)
                    {
                        if (args[i] is not CssToken { Type: CssTokenType.Comma })
                            continue;

                        if (first < 0)
                            first = i;
                        else if (second < 0)
                            second = i;
                        else
                            return double.NaN;
                    }

                    // clamp() needs exactly three arguments.
                    if (first < 0 || second < 0)
                        return double.NaN;

                    double lower = EvaluateSlice(args, 0, first, basis, context);
                    double value = EvaluateSlice(args, first + 1, second, basis, context);
                    double upper = EvaluateSlice(args, second + 1, count, basis, context);
                    // max(lower, min(value, upper)), so when lower exceeds upper, lower wins.
                    return Math.Max(lower, Math.Min(value, upper));
                }

                return double.NaN;
            }
        }
    }

    // An explicit mask-size; a null component is 'auto'.
    private readonly record struct ExplicitMaskSize(LengthExpression? Width, LengthExpression? Height);

    // mask-size 'cover' and 'contain': keywords with no data of their own.
    private readonly struct CoverMaskSize;
    private readonly struct ContainMaskSize;

    // mask-size: explicit sizes, 'cover' or 'contain'. The default is
    // 'auto auto'.
    [Union]
    private readonly struct MaskSize
    {
        private const byte TagExplicit = 0;
        private const byte TagCover = 1;
        private const byte TagContain = 2;

        private readonly byte _tag;
        private readonly LengthExpression? _width;
        private readonly LengthExpression? _height;

        public MaskSize(ExplicitMaskSize e)
        {
            _tag = TagExplicit;
            _width = e.Width;
            _height = e.Height;
        }

        public MaskSize(CoverMaskSize cover)
        {
            _tag = TagCover;
            _width = null;
            _height = null;
        }

        public MaskSize(ContainMaskSize contain)
        {
            _tag = TagContain;
            _width = null;
            _height = null;
        }

        public bool HasValue => true;

        public object Value => _tag switch
        {
            TagCover => default(CoverMaskSize),
            TagContain => default(ContainMaskSize),
            _ => new ExplicitMaskSize(_width, _height),
        };

        public bool TryGetValue(out ExplicitMaskSize value)
        {
            if (_tag == TagExplicit)
            {
                value = new ExplicitMaskSize(_width, _height);
                return true;
            }

            value = default;
            return false;
        }

        public bool TryGetValue(out CoverMaskSize value)
        {
            value = default;
            return _tag == TagCover;
        }

        public bool TryGetValue(out ContainMaskSize value)
        {
            value = default;
            return _tag == TagContain;
        }

        /// <summary>
        /// default(MaskSize) has tag 0 and null components, so Auto is 'auto auto'.
        /// </summary>
        public static readonly MaskSize Auto = default;
        public static readonly MaskSize Cover = new(default(CoverMaskSize));
        public static readonly MaskSize Contain = new(default(ContainMaskSize));
    }

    // The bands a styled border side is split into.
    private enum BandKind : byte
    {
        None = 0,
        /// <summary>
        /// Paint order follows this declaration; Full must come before HalfInner.
        /// </summary>
        Full = 1,
        DoubleOuter = 2,
        DoubleInner = 3,
        HalfOuter = 4,
        HalfInner = 5,
    }
}
