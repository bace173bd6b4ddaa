using System;
using System.Globalization;
using System.Collections.Generic;
using JalleDor.Diagnostics;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Imaging;

namespace JalleDor.UI;

/// <inheritdoc cref="RenderInspector"/>
/// <remarks>
/// Serves the layer / display-list / screenshot domains from the live frame pipeline. There is a single root
/// layer and no debug-option mutation. Commands are reconstructed from the <see cref="DisplayList"/>
/// opcode/operand layout; the bounds-bearing ones are summarised as the command name + (x,y w×h).
/// </remarks>
internal sealed class ElementRenderInspector : RenderInspector, IDisposable
{
    /// <summary>Bounded degradation log (R-OD-7-7): the oldest entry is discarded when full.</summary>
    private const int MaxDegradations = 64;

    private readonly ElementInspectableTree _tree;
    private readonly RenderPipeline _pipeline;
    private readonly RenderBackend _backend;
    private readonly List<string> _degradations = new();
    private bool _disposed;

    public ElementRenderInspector(ElementInspectableTree tree, RenderPipeline pipeline, RenderBackend backend)
    {
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
        _pipeline = pipeline ?? throw new ArgumentNullException(nameof(pipeline));
        _backend = backend ?? throw new ArgumentNullException(nameof(backend));
        // The backend's event holds a reference to this inspector until Dispose unsubscribes it.
        _backend.Degraded += OnDegraded;
    }

    /// <summary>Records one bounded-log degradation message.</summary>
    private void OnDegraded(string message)
    {
        // This shares the lock with GetStats, so a snapshot never sees the list mid-update.
        lock (_degradations)
        {
            // A null message is stored as empty, so the log never holds null.
            _degradations.Add(message ?? string.Empty);
            // The log keeps the most recent 64 entries; the 65th add drops the oldest.
            if (_degradations.Count > MaxDegradations)
                _degradations.RemoveAt(0);
        }
    }

    /// <summary>
    /// A single-root layer tree of the current frame (the frame is composited, not retained as a per-element
    /// tree — return the root layer alone), or <see langword="null"/> before any frame has been produced.
    /// </summary>
    public override RenderLayerInfo? GetLayerTree()
    {
        if (_pipeline.FrameVersion == 0)
            return null;
        DisplayList frame = _pipeline.Frame;
        return new RenderLayerInfo("root", "root")
        {
            Bounds = frame.Bounds,
            MemoryBytes = null,
            RepaintedFrame = _pipeline.FrameVersion,
            Note = "The frame pipeline composites a single DisplayList; it does not maintain a layer tree.",
        };
    }

    /// <summary>
    /// A snapshot of the current frame's commands, all folded into the root layer. A non-zero
    /// <paramref name="nodeId"/> restricts the text output to the commands owned by that element.
    /// </summary>
    public override RenderDisplayListInfo GetDisplayList(long nodeId, string? layerId, DisplayListFormat format)
    {
        DisplayList frame = _pipeline.Frame;
        var result = new RenderDisplayListInfo
        {
            Bounds = frame.Bounds,
            CommandCount = frame.CommandCount,
        };
        switch (format)
        {
            case DisplayListFormat.Commands:
                result.Commands = EnumerateCommands(frame, nodeId);
                break;
            case DisplayListFormat.Binary:
                // CommandBytes is the raw opcode/operand byte buffer; copy it so the caller gets stable bytes rather
                // than a view over the (possibly superseded) frame buffer.
                result.Binary = frame.CommandBytes.ToArray();
                break;
        }
        return result;
    }

    /// <summary>
    /// Walks <paramref name="list"/> via its <see cref="DisplayListReader"/> and projects each command into a
    /// <see cref="RenderDisplayListCommand"/>. Marker commands (<see cref="DrawOp.NodeAnnotation"/>) are consumed
    /// to track the owning element; bounds-bearing commands report their rect; the rest are named only. A
    /// non-zero <paramref name="filterNode"/> restricts the output to commands owned by that element id.
    /// </summary>
    private static List<RenderDisplayListCommand> EnumerateCommands(DisplayList list, long filterNode)
    {
        // CommandCount also counts markers, so this capacity is an upper bound.
        var output = new List<RenderDisplayListCommand>(list.CommandCount);
        DisplayListReader reader = list.GetReader();
        // Commands before the first annotation are attributed to node 0. Because 0 also means "no
        // filter", they are excluded whenever a non-zero filter is set.
        long currentNode = 0;
        while (reader.MoveNext())
        {
            DrawOp op = reader.Op;
            // Markers are handled before the node filter so ownership keeps tracking through
            // commands that are filtered out. The markers themselves never reach the output.
            if (op == DrawOp.NodeAnnotation)
            {
                currentNode = reader.Read<AnnotationCmd>().ElementId;
                continue;
            }
            // Bounds are read for every non-marker command, before the filter decides whether to
            // keep it.
            Rect? bounds = TryBounds(ref reader);
            if (filterNode != 0 && currentNode != filterNode)
                continue;

            // The index comes from the reader, not from the output count. In filtered output it
            // keeps the command's position in the full list, so the indexes can have gaps.
            output.Add(new RenderDisplayListCommand(reader.Index, op.ToString(), Summary(op, bounds))
            {
                Bounds = bounds,
                NodeId = currentNode,
            });
        }
        return output;
    }

    /// <summary>
    /// Human-friendly summary for a bounds-bearing command — <c>Name (x,y wxh)</c> with at most two invariant
    /// decimals (R-OD-9-3-5: no locale / thousands separators in the affected surface). Bounds-less ops keep the
    /// <see cref="DrawOp.ToString"/> readable identifier.
    /// </summary>
    private static string Summary(DrawOp op, Rect? bounds)
    {
        if (bounds is not Rect r)
            return op.ToString();
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The "0.##" format rounds to two decimals and drops trailing zeros. Example: FillRect at
        // 10, 20.5, 100, 33.333 reads "FillRect (10,20.5 100x33.33)".
        return string.Format(inv, "{0} ({1:0.##},{2:0.##} {3:0.##}x{4:0.##})", op, r.X, r.Y, r.Width, r.Height);
    }

    /// <summary>
    /// Bounds of the non-marker command under <paramref name="reader"/>, reading its operands. Shapes, clips,
    /// shadows, backdrops, images, lines, text, paths, nested display lists and layers with explicit bounds
    /// return a rect; every other command returns <see langword="null"/>.
    /// </summary>
    private static Rect? TryBounds(ref DisplayListReader reader)
    {
        switch (reader.Op)
        {
            case DrawOp.FillRect:
            {
                ref readonly FillRectCmd c = ref reader.Read<FillRectCmd>();
                return c.Rect;
            }
            case DrawOp.FillRound:
            {
                ref readonly FillRoundRectCmd c = ref reader.Read<FillRoundRectCmd>();
                return c.Shape.Rect;
            }
            case DrawOp.StrokeRect:
            {
                ref readonly StrokeRectCmd c = ref reader.Read<StrokeRectCmd>();
                return c.Rect;
            }
            case DrawOp.StrokeRound:
            {
                ref readonly StrokeRoundRectCmd c = ref reader.Read<StrokeRoundRectCmd>();
                return c.Shape.Rect;
            }
            case DrawOp.ClipRect:
            {
                ref readonly ClipRectCmd c = ref reader.Read<ClipRectCmd>();
                return c.Rect;
            }
            case DrawOp.ClipRound:
            {
                ref readonly ClipRoundRectCmd c = ref reader.Read<ClipRoundRectCmd>();
                return c.Shape.Rect;
            }
            case DrawOp.BoxShadow:
            {
                ref readonly BoxShadowCmd c = ref reader.Read<BoxShadowCmd>();
                return c.Shape.Rect;
            }
            case DrawOp.DrawBackdrop:
            {
                ref readonly DrawBackdropCmd c = ref reader.Read<DrawBackdropCmd>();
                return c.Shape.Rect;
            }
            case DrawOp.DrawImage:
            {
                ref readonly DrawImageCmd c = ref reader.Read<DrawImageCmd>();
                return c.Dst;
            }
            case DrawOp.DrawLine:
            {
                // A line has no area of its own — surface the endpoints' bounding box as its footprint.
                ref readonly DrawLineCmd c = ref reader.Read<DrawLineCmd>();
                // Example: P0 (10,40) and P1 (30,5) give LTRB (10,5,30,40). A horizontal or
                // vertical line yields a zero height or zero width.
                return Rect.FromLTRB(
                    MathF.Min(c.P0.X, c.P1.X), MathF.Min(c.P0.Y, c.P1.Y),
                    MathF.Max(c.P0.X, c.P1.X), MathF.Max(c.P0.Y, c.P1.Y));
            }
            case DrawOp.PushLayer:
            {
                ref readonly PushLayerCmd c = ref reader.Read<PushLayerCmd>();
                // A layer without explicit bounds carries no footprint of its own in this projection — the
                // surfaced rect is the layer's own bounds, not the (possibly larger) composited area.
                return c.HasBounds != 0 ? c.Bounds : null;
            }
            case DrawOp.DrawDisplayList:
            {
                ref readonly DrawDisplayListCmd c = ref reader.Read<DrawDisplayListCmd>();
                return reader.GetResource<DisplayList>(c.DisplayListRef).Bounds;
            }
            case DrawOp.DrawText:
            {
                // This is a copy rather than a ref readonly, because GetGlyphRun takes the command
                // by ref. The run's bounds are offset by the command origin. Example: run bounds
                // (0,-12 40x16) at origin (100,50) give (100,38 40x16).
                DrawGlyphRunCmd c = reader.Read<DrawGlyphRunCmd>();
                return reader.GetGlyphRun(ref c).Bounds.Offset(c.Origin.X, c.Origin.Y);
            }
            case DrawOp.FillPath:
            {
                ref readonly FillPathCmd c = ref reader.Read<FillPathCmd>();
                return reader.GetResource<VectorPath>(c.PathRef).Bounds;
            }
            case DrawOp.StrokePath:
            {
                ref readonly StrokePathCmd c = ref reader.Read<StrokePathCmd>();
                return reader.GetResource<VectorPath>(c.PathRef).Bounds;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Renders <paramref name="list"/> offscreen at <paramref name="scale"/> (non-positive falls back to 1,
    /// capped at 8), optionally cropped to <paramref name="crop"/>, and encodes the result as PNG bytes.
    /// Returns <see langword="null"/> for an empty viewport or an empty crop region.
    /// </summary>
    private byte[]? RenderPng(DisplayList list, float scale, Rect? crop)
    {
        // Render the full viewport on a white background into an offscreen target, then read back just the
        // requested region.
        Size viewport = _pipeline.Viewport;
        // The tests are negated so that a NaN width or height also returns null.
        if (!(viewport.Width > 0f) || !(viewport.Height > 0f))
            return null;

        double ds = scale;
        // The negated test sends NaN to the fallback of 1, as well as zero and negative values.
        if (!(ds > 0.0))
            ds = 1.0;
        if (ds > 8.0)
            ds = 8.0;

        PixelSize fullPixels = PixelSize.FromSize(viewport, ds);
        if (fullPixels.IsEmpty)
            return null;

        using RenderTarget target = _backend.CreateOffscreenTarget(fullPixels, ds);
        var options = new RenderOptions(Color.White);
        target.Render(list, ref options);

        PixelRect fullRect = new(0, 0, fullPixels.Width, fullPixels.Height);
        PixelRect readRect = fullRect;
        // A non-finite crop falls back to the whole viewport instead of reaching the int casts
        // below.
        if (crop is Rect c && c.IsFinite)
        {
            // Crop is in dp: scale by the device scale and widen outward to whole pixels.
            int x0 = (int)Math.Floor(c.X * ds);
            int y0 = (int)Math.Floor(c.Y * ds);
            int x1 = (int)Math.Ceiling(c.Right * ds);
            int y1 = (int)Math.Ceiling(c.Bottom * ds);
            // Intersecting with the target clamps the crop. A crop lying wholly outside the
            // viewport becomes empty and returns null.
            readRect = new PixelRect(x0, y0, x1 - x0, y1 - y0).Intersect(fullRect);
        }

        if (readRect.IsEmpty)
            return null;

        // Each pixel takes four RGBA bytes, so 800x600 needs 1,920,000 bytes. The checked multiply
        // throws OverflowException rather than allocating a wrapped size.
        byte[] pixels = new byte[checked(readRect.Width * readRect.Height * 4)];
        target.ReadPixels(readRect, pixels, PixelFormat.Rgba8888);
        using var cropped = Bitmap.FromRgbaUnpremultiplied(pixels, new PixelSize(readRect.Width, readRect.Height), PixelFormat.Rgba8888);
        return PngCodec.Encode(cropped);
    }
    /// <summary>
    /// No debug option is supported; every name is rejected.
    /// </summary>
    public override bool TrySetDebugOption(string name, bool value) => false;

    public override byte[]? Replay(string? layerId, int toCommand, float scale)
    {
        // Only the single "root" layer exists; any other id, including null, yields no image.
        if (layerId != "root")
            return null;

        DisplayList frame = _pipeline.Frame;
        if (frame.IsEmpty)
            return null;

        // Balanced prefix (structured ops closed back to depth 0) — a raw <c>toCommand</c> can land
        // mid-PushLayer and corrupt composite grouping on the host backend.
        DisplayList prefix = DisplayListSlicing.TruncateBalanced(frame, toCommand);
        if (prefix.IsEmpty)
            return null;

        // A replay always renders the whole viewport, with no crop.
        return RenderPng(prefix, scale, null);
    }

    public override byte[]? CaptureScreenshot(long nodeId, float scale)
    {
        DisplayList frame = _pipeline.Frame;
        if (frame.IsEmpty)
            return null;

        // The element's device-space border quad as the crop region; nodeId 0 captures the whole viewport.
        Rect? crop = null;
        if (nodeId != 0)
        {
            // An id the tree cannot resolve yields null rather than a full-viewport image.
            BoxModelInfo? boxModel = _tree.GetBoxModel(nodeId);
            if (boxModel is null)
                return null;
            crop = BoundsOf(boxModel.Border);
        }

        return RenderPng(frame, scale, crop);
    }

    /// <summary>
    /// The (conservative) axis-aligned bounding box of <paramref name="q"/>'s four corners — the element's
    /// device-space footprint for screenshot cropping (a non-axis-aligned transform yields a looser region).
    /// </summary>
    private static Rect BoundsOf(in Quad q) => Rect.FromLTRB(
        MathF.Min(MathF.Min(q.P1.X, q.P2.X), MathF.Min(q.P3.X, q.P4.X)),
        MathF.Min(MathF.Min(q.P1.Y, q.P2.Y), MathF.Min(q.P3.Y, q.P4.Y)),
        MathF.Max(MathF.Max(q.P1.X, q.P2.X), MathF.Max(q.P3.X, q.P4.X)),
        MathF.Max(MathF.Max(q.P1.Y, q.P2.Y), MathF.Max(q.P3.Y, q.P4.Y)));

    /// <summary>Frame-level counters of the current frame together with the degradation log.</summary>
    public override RenderStatsInfo GetStats()
    {
        string[] degradation;
        // The log is copied under the lock, so the returned array does not change with later
        // degradations.
        lock (_degradations)
            degradation = _degradations.ToArray();
        return new RenderStatsInfo
        {
            Layers = 1,
            TextureBytes = null,
            AtlasPages = null,
            DrawCalls = _pipeline.Frame.CommandCount,
            Batches = null,
            Degradations = degradation,
        };
    }

    /// <summary>Detaches from the backend's degradation signal; idempotent.</summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _backend.Degraded -= OnDegraded;
    }
}
