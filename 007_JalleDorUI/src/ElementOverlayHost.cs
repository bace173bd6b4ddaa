using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// Diagnostics-overlay contract implemented over <see cref="Element"/>: highlights, the inspect hover, rulers, hit targets, touches and layout grids.
/// </summary>
internal sealed class ElementOverlayHost : OverlayHost
{
    private readonly ElementInspectableTree _tree;
    private readonly RenderPipeline _pipeline;
    private readonly InputManager _input;
    private readonly Action _changed;
    private Element? _highlight;

    public ElementOverlayHost(ElementInspectableTree tree, RenderPipeline pipeline, InputManager input, Action changed)
    {
        _tree = tree;
        _pipeline = pipeline;
        _input = input;
        _changed = changed;
        // The handler stays subscribed until Dispose runs, which keeps this host reachable from
        // the input manager.
        _input.ActivePointersChanged += OnActivePointersChanged;
    }

    internal void Dispose() => _input.ActivePointersChanged -= OnActivePointersChanged;

    private void OnActivePointersChanged()
    {
        // Touches repaints only when shown — the permanent listener stays cheap the rest of the time.
        if (_showOptions.Touches)
        {
            Changed();
        }
    }

    private Element? _pickHover;
    private InspectMode _mode;
    private HighlightConfig _config = new();
    private OverlayShowOptions _showOptions = new();
    private JalleDor.Text.TextLayout? _label;
    private string? _labelText;
    private readonly List<Rect> _fragments = new();
    private readonly List<ActivePointerInfo> _activePointers = new();
    /// <summary>
    /// Ruler label layouts cached by their text with ordinal keys, so repeated tick numbers such as
    /// "100" reuse one layout.
    /// </summary>
    private readonly Dictionary<string, JalleDor.Text.TextLayout> _rulerLabels = new(StringComparer.Ordinal);
    private const float RulerThickness = 16f;
    private const float RulerStep = 50f;
    private const float TouchRadius = 12f;
    private static readonly Color s_rulerBackground = Color.FromRgba(32, 33, 36, 200);
    private static readonly Color s_rulerTick = Color.FromRgba(230, 232, 236, 220);
    private static readonly Color s_hitTarget = Color.FromRgba(255, 159, 10, 230);
    private static readonly Color s_gridFill = Color.FromRgba(111, 168, 220, 48);
    private static readonly Color s_gridStroke = Color.FromRgba(111, 168, 220, 200);
    private static readonly Color s_touchFill = Color.FromRgba(255, 87, 34, 72);
    private static readonly Color s_touchStroke = Color.FromRgba(255, 87, 34, 230);
    /// <summary>
    /// The inspect hover always shows the size label and ignores the config passed to Highlight.
    /// </summary>
    private static readonly HighlightConfig s_pickConfig = new() { ShowInfo = true };
    private static readonly string[] s_fonts = new[] { "system-ui", "sans-serif" };

    /// <summary>A counter that increments on any change, letting pollers skip unchanged queries.</summary>
    public int Version { get; private set; }

    /// <summary>The current inspect mode.</summary>
    public InspectMode Mode => _mode;

    /// <summary>The element currently marked by the highlight or the inspect hover, for diagnostics and tests.</summary>
    public Element? Highlighted => _mode == InspectMode.Pick && _pickHover != null ? _pickHover : _highlight;

    /// <summary>Whether anything is currently shown — the host keeps the frame loop alive while content remains.</summary>
    public bool HasContent => (Highlighted is { IsAttached: true }) || HasShowOptions;

    private bool HasShowOptions => _showOptions.Rulers || _showOptions.HitTargets || _showOptions.Touches || _showOptions.LayoutGrids.Count > 0;

    /// <summary>
    /// Version is bumped before the callback runs, so a handler that polls Version already sees the
    /// new value.
    /// </summary>
    private void Changed()
    {
        Version++;
        _changed();
    }

    /// <summary>Highlights the element with the given tree node id; returns false when the tree holds no such node.</summary>
    public override bool HighlightNode(long nodeId, HighlightConfig config)
    {
        var e = _tree.Find(nodeId);
        if (e == null)
        {
            return false;
        }
        Highlight(e, config);
        return true;
    }

    /// <summary>Highlights an element's box model; a null config uses the default one.</summary>
    public void Highlight(Element? e, HighlightConfig? config = null)
    {
        _highlight = e;
        // Each call without a config resets to a fresh default, so no earlier custom colors carry
        // over.
        _config = config ?? new();
        Changed();
    }

    /// <summary>Ends the manual highlight.</summary>
    public override void HideHighlight()
    {
        // Hiding when nothing is highlighted leaves Version unchanged, so pollers see no change.
        if (_highlight == null)
        {
            return;
        }
        _highlight = null;
        Changed();
    }

    /// <summary>Sets the inspect mode — changing it clears any picked hover.</summary>
    public override void SetInspectMode(InspectMode mode)
    {
        if (_mode == mode)
        {
            return;
        }
        _mode = mode;
        // A hover picked under the old mode is dropped even when switching back to Pick.
        _pickHover = null;
        Changed();
    }

    /// <summary>The current diagnostic-visualization options.</summary>
    public OverlayShowOptions ShowOptions => _showOptions;

    /// <summary>Sets the diagnostic-visualization options; null is rejected, an all-default object hides all of them.</summary>
    public override void SetShowOptions(OverlayShowOptions options)
    {
        _showOptions = options ?? throw new ArgumentNullException(nameof(options));
        Changed();
    }

    /// <summary>Sets the inspect hover — exposed so tests and tooling can drive the overlay without pointer timing; pass null to clear.</summary>
    public void SetPickHover(Element? e)
    {
        // Setting the same element again is a no-op and does not bump Version.
        if (ReferenceEquals(_pickHover, e))
        {
            return;
        }
        _pickHover = e;
        Changed();
    }

    /// <summary>Paints the marked element's box over the frame, clipped to the viewport so a scrolled element cannot bleed outside it.</summary>
    public void Paint(DrawingContext dc)
    {
        var vp = _pipeline.Viewport;
        // Restore runs in finally, so the viewport clip never leaks into later drawing, even if a
        // painter throws.
        dc.Save();
        dc.ClipRect(new Rect(0, 0, vp.Width, vp.Height), true);
        try
        {
            // Below the element highlight: rulers, hit targets and touch rings are measurement context, not the element.
            PaintShowOptions(dc, vp);
            PaintHighlight(dc);
        }
        finally
        {
            dc.Restore();
        }
    }

    private void PaintHighlight(DrawingContext dc)
    {
        var e = Highlighted;
        if (e is not { IsAttached: true })
        {
            return;
        }
        // While a hover exists in Pick mode, it replaces the manual highlight and its config.
        var config = _mode == InspectMode.Pick && _pickHover != null ? s_pickConfig : _config;
        var box = ElementInspectableTree.BoxModelOf(e);
        Rect borderRect;
        if (box is null)
        {
            // No box model: paint the bounding rect, or each inline fragment when there are any.
            borderRect = e.BoundingRect;
            if (borderRect.Width <= 0 && borderRect.Height <= 0)
            {
                return;
            }
            // The list is reused across paints to avoid allocating one per frame. It is cleared
            // before it is filled and after use, so no stale fragments remain.
            var fragments = _fragments;
            fragments.Clear();
            _pipeline.GetInlineFragmentRects(e, fragments);
            if (fragments.Count == 0)
            {
                dc.FillRect(borderRect, config.ContentColor);
            }
            else
            {
                // A wrapped inline: one filled run per line fragment, in the element's color.
                foreach (var f in fragments)
                {
                    dc.FillRect(f, config.ContentColor);
                }
            }
            fragments.Clear();
        }
        else
        {
            // Each box-model quad is treated as axis-aligned (see ToRect).
            var marginRect = ToRect(box.Margin);
            borderRect = ToRect(box.Border);
            var padRect = ToRect(box.Padding);
            var contentRect = ToRect(box.Content);

            // Four rings, outermost first: the margin ring, the border-face ring, the padding ring, and the content fill.
            FillRing(dc, marginRect, borderRect, config.MarginColor);
            FillRing(dc, borderRect, padRect, config.BorderColor);
            FillRing(dc, padRect, contentRect, config.PaddingColor);
            dc.FillRect(contentRect, config.ContentColor);
        }

        // In the no-box path, borderRect is the bounding rect, so the lines follow that rect
        // instead.
        if (config.ShowExtensionLines)
        {
            // Edge rulers: the element's border-face edges extended across the viewport as dashes.
            var rule = new Paint(Color.FromRgba(111, 168, 220, 200));
            // Dashes are 3 px on and 3 px off.
            var strokeDash = new Stroke(1f, StrokeCap.Butt, StrokeJoin.Miter, 10f, new[] { 3f, 3f }, 0f);
            var vp = _pipeline.Viewport;
            dc.DrawLine(new Point(0, borderRect.Top), new Point(vp.Width, borderRect.Top), rule, strokeDash);
            dc.DrawLine(new Point(0, borderRect.Bottom), new Point(vp.Width, borderRect.Bottom), rule, strokeDash);
            dc.DrawLine(new Point(borderRect.Left, 0), new Point(borderRect.Left, vp.Height), rule, strokeDash);
            dc.DrawLine(new Point(borderRect.Right, 0), new Point(borderRect.Right, vp.Height), rule, strokeDash);
        }

        if (config.ShowInfo)
        {
            PaintInfo(dc, e, borderRect);
        }
    }

    private void PaintShowOptions(DrawingContext dc, Size vp)
    {
        if (_showOptions.Rulers)
        {
            PaintRulers(dc, vp);
        }
        if (_showOptions.HitTargets)
        {
            PaintHitTarget(dc);
        }
        if (_showOptions.Touches)
        {
            PaintTouches(dc);
        }
        if (_showOptions.LayoutGrids.Count > 0)
        {
            PaintLayoutGrids(dc);
        }
    }

    private void PaintTouches(DrawingContext dc)
    {
        _input.GetActivePointers(_activePointers);
        var ring = new Paint(s_touchStroke);
        var stroke = new Stroke(2f, StrokeCap.Butt, StrokeJoin.Miter, 4f, null, 0f);
        for (var i = 0; i < _activePointers.Count; i++)
        {
            var info = _activePointers[i];
            // Mouse hover is continuously tracked and would draw a permanent ring, so mouse pointers are skipped.
            if (info.Type == PointerType.Mouse)
            {
                continue;
            }
            var p = info.Position;
            // The ring and cross are 24 px across (radius 12).
            dc.FillCircle(p, TouchRadius, s_touchFill);
            dc.DrawLine(new Point(p.X - TouchRadius, p.Y), new Point(p.X + TouchRadius, p.Y), ring, stroke);
            dc.DrawLine(new Point(p.X, p.Y - TouchRadius), new Point(p.X, p.Y + TouchRadius), ring, stroke);
        }
    }

    private void PaintRulers(DrawingContext dc, Size vp)
    {
        // The negated comparison also rejects a NaN width or height.
        if (!(vp.Width > 0) || !(vp.Height > 0))
        {
            return;
        }
        // Top and left strips with scale ticks every 50 logical px (an 8px tick marks every 100, labelled).
        dc.FillRect(new Rect(0, 0, vp.Width, RulerThickness), s_rulerBackground);
        dc.FillRect(new Rect(0, 0, RulerThickness, vp.Height), s_rulerBackground);
        var tick = new Paint(s_rulerTick);
        var stroke = new Stroke(1f, StrokeCap.Butt, StrokeJoin.Miter, 4f, null, 0f);
        // Example: x=100 gives Round(2)%2==0, so it is major with an 8 px tick and the label
        // "100". x=50 is minor with a 4 px tick. The half-pixel offset puts a 1 px line on a
        // single pixel column at 1:1 scale.
        for (var x = 0f; x <= vp.Width; x += RulerStep)
        {
            var major = (int)Math.Round(x / RulerStep) % 2 == 0;
            dc.DrawLine(new Point(x + 0.5f, 0), new Point(x + 0.5f, major ? 8f : 4f), tick, stroke);
            if (major)
            {
                DrawRulerLabel(dc, ((int)Math.Round(x)).ToString(CultureInfo.InvariantCulture), new Point(x + 2f, 1f));
            }
        }
        // This starts at one step because the top strip already marks 0 at the shared corner.
        for (var y = RulerStep; y <= vp.Height; y += RulerStep)
        {
            var major = (int)Math.Round(y / RulerStep) % 2 == 0;
            dc.DrawLine(new Point(0, y + 0.5f), new Point(major ? 8f : 4f, y + 0.5f), tick, stroke);
            if (major)
            {
                DrawRulerLabel(dc, ((int)Math.Round(y)).ToString(CultureInfo.InvariantCulture), new Point(1f, y + 1f));
            }
        }
    }

    private void DrawRulerLabel(DrawingContext dc, string text, Point at)
    {
        // The cache is bounded by emptying it wholesale once it holds more than 128 entries. This
        // is not LRU, so the next paints rebuild every label.
        if (_rulerLabels.Count > 128)
        {
            _rulerLabels.Clear();
        }
        if (!_rulerLabels.TryGetValue(text, out var label))
        {
            var style = new JalleDor.Text.TextStyle
            {
                FontFamilies = s_fonts,
                FontSize = 9f,
                Color = s_rulerTick,
            };
            var builder = _pipeline.TextEngine.CreateParagraphBuilder(new ParagraphStyle { TextStyle = style, MaxLines = 1 });
            builder.AddText(text);
            label = builder.Build();
            // Infinite width together with MaxLines 1 keeps a label on one line.
            label.Layout(float.PositiveInfinity);
            _rulerLabels[text] = label;
        }
        label.Paint(dc, at, null);
    }

    private void PaintHitTarget(DrawingContext dc)
    {
        var e = Highlighted;
        if (e is not { IsAttached: true })
        {
            return;
        }
        var bb = e.BoundingRect;
        // Negated comparisons also reject NaN sizes.
        if (!(bb.Width > 0) || !(bb.Height > 0))
        {
            return;
        }
        // The border-box hit slab (tight box): visualizes the tap-target region a touch hits.
        dc.StrokeRect(bb, new Paint(s_hitTarget), new Stroke(1f, StrokeCap.Butt, StrokeJoin.Miter, 4f, null, 0f));
    }

    private void PaintLayoutGrids(DrawingContext dc)
    {
        // Track bands over the content box of each listed element.
        var ids = _showOptions.LayoutGrids;
        for (var i = 0; i < ids.Count; i++)
        {
            // Ids that no longer resolve, text nodes, and elements without a box, layout node or
            // box model are skipped without notice.
            var e = _tree.Find(ids[i]);
            if (e == null || e.IsTextNode)
            {
                continue;
            }
            var render = e.Render;
            if (render == null || !render.HasBox)
            {
                continue;
            }
            var node = render.Layout;
            if (node == null)
            {
                continue;
            }
            var box = ElementInspectableTree.BoxModelOf(e);
            if (box == null)
            {
                continue;
            }
            var content = ToRect(box.Content);
            if (!(content.Width > 0) || !(content.Height > 0))
            {
                continue;
            }
            // X tracks give vertical bands across the content height. Y tracks give horizontal
            // bands across its width.
            PaintTrackBands(dc, content, node.UsedTracksX, node.UsedTrackPositionsX, horizontal: true);
            PaintTrackBands(dc, content, node.UsedTracksY, node.UsedTrackPositionsY, horizontal: false);
        }
    }

    private static void PaintTrackBands(DrawingContext dc, Rect content, IReadOnlyList<float>? sizes, IReadOnlyList<float>? positions, bool horizontal)
    {
        if (sizes == null || positions == null)
        {
            return;
        }
        // When the lists differ in length, the extra entries of the longer list are ignored.
        var n = Math.Min(sizes.Count, positions.Count);
        var fill = new Paint(s_gridFill);
        var band = new Stroke(1f, StrokeCap.Butt, StrokeJoin.Miter, 4f, null, 0f);
        var outline = new Paint(s_gridStroke);
        for (var k = 0; k < n; k++)
        {
            var size = sizes[k];
            var pos = positions[k];
            // Positions are offsets from the content-box origin. Non-positive or NaN sizes and
            // non-finite positions are skipped.
            if (!(size > 0) || float.IsNaN(pos) || float.IsInfinity(pos))
            {
                continue;
            }
            var band_rect = horizontal
                ? new Rect(content.X + pos, content.Y, size, content.Height)
                : new Rect(content.X, content.Y + pos, content.Width, size);
            dc.FillRect(band_rect, fill);
            dc.StrokeRect(band_rect, outline, band);
        }
    }

    /// <summary>
    /// P1 and P3 are used as opposite corners. Example: P1(10,20), P3(110,70) becomes
    /// Rect(10,20,100,50).
    /// </summary>
    private static Rect ToRect(Quad q) => new(q.P1.X, q.P1.Y, q.P3.X - q.P1.X, q.P3.Y - q.P1.Y);

    /// <summary>Fills the band between an outer and an inner rect (axis-aligned, inner ⊆ outer), skipping empty bands and rings.</summary>
    private static void FillRing(DrawingContext dc, Rect outer, Rect inner, Color color)
    {
        // A fully transparent color draws nothing, so the fills are skipped.
        if (color.A == 0)
        {
            return;
        }
        // Clamping to 0 keeps an inner rect that pokes outside the outer rect from producing
        // negative bands.
        var top = Math.Max(0, inner.Top - outer.Top);
        var bottom = Math.Max(0, outer.Bottom - inner.Bottom);
        if (top > 0)
        {
            dc.FillRect(new Rect(outer.Left, outer.Top, outer.Width, top), color);
        }
        if (bottom > 0)
        {
            dc.FillRect(new Rect(outer.Left, outer.Bottom - bottom, outer.Width, bottom), color);
        }
        // The side bands span only the middle height, so corners are not filled twice. Example:
        // outer (0,0,100,60) and inner (10,5,80,50) give top 5, bottom 5, midY 5, midH 50, left 10
        // and right 10.
        var midY = outer.Top + top;
        var midH = outer.Height - top - bottom;
        if (midH <= 0)
        {
            return;
        }
        var left = Math.Max(0, inner.Left - outer.Left);
        var right = Math.Max(0, outer.Right - inner.Right);
        if (left > 0)
        {
            dc.FillRect(new Rect(outer.Left, midY, left, midH), color);
        }
        if (right > 0)
        {
            dc.FillRect(new Rect(outer.Right - right, midY, right, midH), color);
        }
    }

    private void PaintInfo(DrawingContext dc, Element e, Rect border)
    {
        // The label reads "tag#id.class…  W × H", with "#text" used in place of the tag for text
        // nodes.
        var sb = new StringBuilder(e.IsTextNode ? "#text" : e.Tag);
        var id = e.Id;
        if (id is { Length: > 0 })
        {
            sb.Append('#').Append(id);
        }
        foreach (var c in e.Classes)
        {
            // The length is checked before each append, so the class that crosses 60 characters is
            // still written in full.
            if (sb.Length > 60)
            {
                break;
            }
            sb.Append('.').Append(c);
        }
        sb.Append("  ").Append(Format(border.Width)).Append(" × ").Append(Format(border.Height));
        var text = sb.ToString();
        // The paragraph is rebuilt only when the text changes. Otherwise the cached layout is
        // reused across paints.
        if (!string.Equals(text, _labelText, StringComparison.Ordinal) || _label == null)
        {
            var style = new JalleDor.Text.TextStyle
            {
                FontFamilies = s_fonts,
                FontSize = 11f,
                Color = Color.FromRgba(32, 33, 36, 255),
            };
            var builder = _pipeline.TextEngine.CreateParagraphBuilder(new ParagraphStyle { TextStyle = style, MaxLines = 1 });
            builder.AddText(text);
            _label = builder.Build();
            _label.Layout(float.PositiveInfinity);
            _labelText = text;
        }
        var label = _label;

        const float padX = 6, padY = 3, gap = 4;
        var labelW = label.MaxIntrinsicWidth + padX * 2;
        var labelH = label.Height + padY * 2;

        var vp = _pipeline.Viewport;
        // The bubble is left-aligned to the box and pulled left to stay inside the right edge, but
        // never past 0. Example: viewport width 300, labelW 120, Left 250 gives 180. A label wider
        // than the viewport starts at 0 and overflows.
        var bubbleX = Math.Max(0f, Math.Min(border.Left, vp.Width - labelW));
        // Above the box when it fits, otherwise below it, kept inside the viewport.
        var bubbleY = border.Top - labelH - gap;
        if (bubbleY < 0)
        {
            // The below position is capped so the bubble stays inside the viewport bottom, which
            // can place it over a tall element.
            bubbleY = Math.Min(border.Bottom + gap, Math.Max(0f, vp.Height - labelH));
        }
        var bubble = new RoundRect(new Rect(bubbleX, bubbleY, labelW, labelH), 3f);
        dc.DrawBoxShadow(bubble, new BoxShadow(0, 1, 4, 0, Color.FromRgba(0, 0, 0, 60), false));
        dc.FillRoundRect(bubble, Color.FromRgba(255, 255, 255, 245));
        label.Paint(dc, new Point(bubbleX + padX, bubbleY + padY), null);
    }

    private static string Format(float v)
    {
        // This gives at most two decimals with trailing zeros trimmed, using a period in every
        // locale. Examples: 33.333 becomes "33.33", 120.50 becomes "120.5", and 100 becomes "100".
        return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
    }
}
