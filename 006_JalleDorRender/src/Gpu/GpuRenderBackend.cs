/*
 * Renders either a flat display list or a layer-tree scene frame into a GPU texture by recording
 * into one shared frame graph and encoding that graph into a command list. A scene frame is drawn
 * in two phases: each layer's own content is rendered into a cached texture, reused on a cache hit
 * and rendered afresh on a miss, and then those textures are composited as quads with clipping and
 * opacity. A scene that this compositing cannot express is flattened and sent down the
 * display-list path instead. Both paths share per-frame bookkeeping: a frame counter advances, the
 * atlas, LUT and image caches are told a frame begins, atlas evictions are reconciled, and
 * afterwards pooled textures are returned and aged entries trimmed. Device loss bumps a generation
 * counter and empties every device-bound cache. A failure mid-frame empties the caches that could
 * hold borrowed pooled textures and then rethrows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Threading;
using JalleDor.Graphics;
using JalleDor.Graphics.Interop;
using JalleDor.Render.Gpu.Atlas;
using JalleDor.Render.Gpu.Frame;
using JalleDor.Render.Raster;
using JalleDor.Render.Rhi;
using JalleDor.Scene;

namespace JalleDor.Render.Gpu;

/// <summary>Renders JalleDor display lists and scene frames through the GPU pipeline.</summary>
public sealed class GpuRenderBackend : RenderBackend
{
    private readonly GpuDevice _device;
    private readonly bool _ownsDevice;
    private readonly MaskAtlas _atlas;
    private readonly GradientLuts _luts;
    private readonly GlyphCache _glyphs;
    private readonly PathMaskCache _paths;
    private readonly TexturePool _pool;
    private readonly ImageTextures _images;
    private readonly GpuLayerCache _layerCache;
    private readonly Dictionary<LayerId, GpuLayerCache.Entry> _resolvedLayers;
    private readonly FrameGraph _graph;
    private readonly FrameRecorder _recorder;
    private readonly FrameEncoder _encoder;
    /// <summary>
    /// Surface frames the encoder reported as consumed during the current render, held until
    /// NotifyPendingConsumedFrames runs; emptied at the start of each render, on failure and on
    /// device loss, so notifications from an abandoned frame are never delivered.
    /// </summary>
    private readonly List<GpuSurfaceFrame> _pendingConsumedFrames;
    private BackendGpuInteropFeature? _interopFeature;
    /// <summary>
    /// Bumped by each InvalidateDeviceResources; holders of device resources keep the value they
    /// saw and check it with IsCurrentGeneration.
    /// </summary>
    private int _deviceGeneration;
    /// <summary>
    /// Frame number passed to the caches and the pool so they can age out entries, e.g. shadow
    /// slots and pooled textures idle for 120 frames.
    /// </summary>
    private long _frame;
    /// <summary>
    /// Atlas eviction count seen by the last SyncAtlasEvictions; a difference means atlas space was
    /// reclaimed since then.
    /// </summary>
    private long _lastAtlasEvictions;
    /// <summary>
    /// Lifetime hit and miss counters for retained layers, read by Statistics and never reset in
    /// this class.
    /// </summary>
    private long _retainedLayerHits;
    private long _retainedLayerMisses;
    private bool _disposed;

    /// <summary>
    /// Uses the default page size and allows at most 4 atlas pages.
    /// </summary>
    public GpuRenderBackend(GpuDevice device, bool ownsDevice = true)
        : this(device, ownsDevice, DefaultAtlasPageSize(device), 4) { }

    /// <summary>
    /// Picks 2048 when the device supports textures at least that large, else 1024; a null device
    /// also yields 1024, so the internal constructor can throw ArgumentNullException instead of
    /// failing here.
    /// </summary>
    private static int DefaultAtlasPageSize(GpuDevice device) =>
        device is null || device.Capabilities.MaxTextureSize < 2048 ? 1024 : 2048;

    internal GpuRenderBackend(GpuDevice device, bool ownsDevice,
        int atlasPageSize, int atlasMaxPages)
    {
        // 8L << 20 is 8,388,608 bytes (8 MiB); the 128L << 20 and 256L << 20 budgets below are 128
        // MiB and 256 MiB.
        _glyphs = new GlyphCache(8192, 8L << 20);
        _paths = new PathMaskCache(2048);
        _layerCache = new GpuLayerCache(128L << 20);
        _resolvedLayers = new Dictionary<LayerId, GpuLayerCache.Entry>();
        _graph = new FrameGraph();
        _pendingConsumedFrames = new List<GpuSurfaceFrame>();
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _ownsDevice = ownsDevice;
        _atlas = new MaskAtlas(device, atlasPageSize, atlasMaxPages, 256L << 20);
        _luts = new GradientLuts(device);
        _pool = new TexturePool(device);
        _images = new ImageTextures(device);
        // The recorder and the encoder report degraded rendering through the same
        // ReportDegradation callback.
        _recorder = new FrameRecorder(_atlas, _luts, _glyphs, _paths,
            ReportDegradation, device.Capabilities)
        { Images = _images, Backend = this };
        _encoder = new FrameEncoder(device, _pool, ReportDegradation);
        // Device loss drops all cached GPU state; Dispose unsubscribes before running the same
        // invalidation itself.
        device.DeviceLost += InvalidateDeviceResources;
    }

    internal bool IsDisposed => _disposed;

    internal int DeviceGeneration => Volatile.Read(ref _deviceGeneration);

    /// <summary>
    /// Returns false after disposal, so any resource tagged with any generation is treated as
    /// stale.
    /// </summary>
    internal bool IsCurrentGeneration(int generation)
    {
        if (_disposed)
            return false;
        return Volatile.Read(ref _deviceGeneration) == generation;
    }

    /// <summary>
    /// The interop feature is created at most once and then cached, even across device loss, where
    /// it is told the context was lost; if the device has no interop info, null is returned and
    /// nothing is cached, so the next call asks again.
    /// </summary>
    public override T? GetFeature<T>() where T : class
    {
        if (typeof(T) == typeof(GpuInteropFeature))
        {
            if (_disposed)
                return null;
            if (_interopFeature is not null)
                return _interopFeature as T;
            GpuDeviceInteropInfo? interopInfo = _device.GetInteropInfo();
            if (interopInfo is not null)
            {
                _interopFeature = new BackendGpuInteropFeature(this, interopInfo);
                return _interopFeature as T;
            }
            return null;
        }
        return base.GetFeature<T>();
    }

    public override string Name => $"GPU ({_device.Api})";

    public override BackendCapabilities Capabilities =>
        BackendCapabilities.HardwareAcceleration | BackendCapabilities.HighFrequencyRepaint |
        BackendCapabilities.LcdTextAndSubpixelLayoutAa | BackendCapabilities.MotionBlur |
        BackendCapabilities.IndependentAnimationEngine;

    public GpuDevice Device => _device;

    /// <summary>
    /// Each native surface gets its own swapchain, and the target keeps the surface's scale.
    /// </summary>
    public override RenderTarget CreateRenderTarget(NativeSurface surface)
    {
        if (surface is null)
            throw new ArgumentNullException(nameof(surface));
        ThrowIfDisposed();
        return new GpuSurfaceRenderTarget(this, _device.CreateSwapchain(surface), surface.Scale);
    }

    public GpuRenderTarget CreateRenderTarget(GpuSwapchain swapchain, double scale)
    {
        ThrowIfDisposed();
        return new GpuSurfaceRenderTarget(this, swapchain, scale);
    }

    public override RenderTarget CreateOffscreenTarget(PixelSize size, double scale)
    {
        ThrowIfDisposed();
        return new GpuOffscreenRenderTarget(this, size, scale);
    }

    /// <summary>
    /// The generation is bumped first so holders see staleness before anything is released; the
    /// pool and the encoder are disposed last, after every cache that could reference their
    /// textures has been emptied.
    /// </summary>
    public override void InvalidateDeviceResources()
    {
        Interlocked.Increment(ref _deviceGeneration);
        _interopFeature?.NotifyContextLost();
        _pendingConsumedFrames.Clear();
        _atlas.Clear();
        _luts.Clear();
        _paths.Clear();
        _glyphs.Clear();
        _recorder.ClearShadowSlots();
        _images.Clear();
        _layerCache.Clear();
        _resolvedLayers.Clear();
        // Records the count after clearing so the next SyncAtlasEvictions compares against the
        // post-clear value.
        _lastAtlasEvictions = _atlas.Evictions;
        _pool.Dispose();
        _encoder.Dispose();
    }

    /// <summary>
    /// Builds a fresh snapshot on every read; the values do not update afterwards.
    /// </summary>
    public GpuBackendStatistics Statistics => new(_atlas.Pages.Count, _atlas.Evictions,
        _glyphs.Count, _paths.Count, _luts.PageCount, _pool.Count)
    {
        ImageTextures = _images.Count,
        ImageTextureBytes = _images.Bytes,
        ImageTexturesCreated = _images.Builds,
        RetainedLayers = _layerCache.Count,
        RetainedLayerBytes = _layerCache.Bytes,
        RetainedLayerHits = _retainedLayerHits,
        RetainedLayerMisses = _retainedLayerMisses
    };

    /// <summary>
    /// Notifies each collected frame once and then empties the list, so a second call does nothing
    /// until the next render collects more.
    /// </summary>
    internal void NotifyPendingConsumedFrames()
    {
        if (_pendingConsumedFrames.Count == 0)
            return;
        for (int i = 0; i < _pendingConsumedFrames.Count; i++)
            _pendingConsumedFrames[i].NotifyConsumed();
        _pendingConsumedFrames.Clear();
    }

    internal void ClearPendingConsumedFrames() => _pendingConsumedFrames.Clear();

    /// <summary>
    /// Appends rather than replaces because a scene render encodes several times, once per
    /// retained-layer miss plus the final composite, and the consumed frames from every encode must
    /// be kept.
    /// </summary>
    private void CollectConsumedFrames()
    {
        var frames = _encoder.ConsumedFrames;
        for (int i = 0; i < frames.Count; i++)
            _pendingConsumedFrames.Add(frames[i]);
    }

    /// <summary>
    /// Does nothing unless the atlas evicted since the last call; then it prunes path masks and
    /// glyph slots that may point at reclaimed atlas space, and shadow slots idle for 120 frames.
    /// It runs both after BeginFrame and after EndFrame.
    /// </summary>
    private void SyncAtlasEvictions()
    {
        long evictions = _atlas.Evictions;
        if (evictions == _lastAtlasEvictions)
            return;
        _lastAtlasEvictions = evictions;
        _paths.PruneInvalid();
        _glyphs.ClearInvalidSlots();
        _recorder.PruneShadowSlots(_frame, 120);
    }

    /// <summary>
    /// Records the whole display list into the graph and encodes it into the texture; only the area
    /// part of the texture is redrawn.
    /// </summary>
    internal GpuFrameStats RenderFrame(GpuCommandList commands, DisplayList list,
        GpuTexture texture, double scale, PixelRect area, Color clear)
    {
        ThrowIfDisposed();
        if (list is null)
            throw new ArgumentNullException(nameof(list));
        // Pending notifications from an earlier render that were never delivered are dropped here.
        _pendingConsumedFrames.Clear();
        _frame++;
        long t0 = Stopwatch.GetTimestamp();
        _atlas.BeginFrame(_frame);
        SyncAtlasEvictions();
        _luts.BeginFrame(_frame);
        _images.BeginFrame(_frame);
        // The area is clipped to the texture. For example, with an 800x600 texture an area at
        // (700,500) sized 200x200 becomes (700,500) sized 100x100, which makes the frame partial.
        var full = new PixelRect(0, 0, texture.Width, texture.Height);
        area = area.Intersect(full);
        bool partial = area != full;
        TimeSpan record;
        try
        {
            // A partial frame hands the clear colour to the recorder and keeps the existing
            // texture contents; a full frame leaves the clearing to the load action. The last flag
            // is true only for a full frame whose clear colour is fully opaque.
            _recorder.Record(list, _graph, full, area, scale, _frame,
                partial ? clear : null, !partial && clear.A >= 1f);
            record = ElapsedSince(t0);
            _encoder.Encode(commands, _graph, texture,
                partial ? GpuLoadAction.Load : GpuLoadAction.Clear, clear, _atlas, _luts, _frame, _images);
            CollectConsumedFrames();
        }
        catch
        {
            // A partially recorded/encoded frame may reference pooled textures.
            // Drop that frame at the retained boundary instead of retaining the
            // borrowed textures in caches.
            _pendingConsumedFrames.Clear();
            _atlas.Clear();
            _luts.Clear();
            _paths.Clear();
            _glyphs.ClearInvalidSlots();
            _recorder.ClearShadowSlots();
            _images.Clear();
            _lastAtlasEvictions = _atlas.Evictions;
            // Pooled textures rented by the failed frame go back to the pool before the exception
            // propagates.
            _pool.ReturnAll();
            throw;
        }
        // EndFrame can evict, so evictions are synced again after it, before shadow slots are
        // pruned.
        _atlas.EndFrame();
        SyncAtlasEvictions();
        _recorder.PruneShadowSlots(_frame, 120);
        _pool.ReturnAll();
        _pool.Trim(_frame, maxAge: 120);
        // EncodeTime is total elapsed time minus RecordTime, so it includes the post-frame cache
        // upkeep above.
        var t2 = ElapsedSince(t0);
        return new GpuFrameStats
        {
            RecordTime = record,
            EncodeTime = t2 - record,
            Instances = _graph.InstanceCount + _graph.PerspectiveInstanceCount,
            Layers = _graph.Layers.Count,
            DrawCalls = _encoder.DrawCalls,
            RenderPasses = _encoder.RenderPasses,
            DstCopies = _encoder.DstCopies,
            UploadBytes = _encoder.UploadBytes,
            PathMasksRasterized = _recorder.PathMasksRasterized,
            GlyphsRasterized = _recorder.GlyphsRasterized
        };
    }

    /// <summary>
    /// Composites a layer tree from retained per-layer textures, or flattens the tree and draws it
    /// through RenderFrame when NeedsSceneFallback finds something the compositor cannot express.
    /// </summary>
    internal GpuFrameStats RenderSceneFrame(GpuCommandList commands, SceneFrame frame,
        GpuTexture texture, PixelRect area, Color clear)
    {
        ThrowIfDisposed();
        if (frame is null)
            throw new ArgumentNullException(nameof(frame));
        int maxSize = _device.Capabilities.MaxTextureSize;
        if (NeedsSceneFallback(frame.Root, accumulatedScale: 1, frame.Scale, maxSize, hasRoundClip: false))
            return RenderFrame(commands, frame.Flatten(), texture, frame.Scale, area, clear);
        _pendingConsumedFrames.Clear();
        _frame++;
        long t0 = Stopwatch.GetTimestamp();
        _atlas.BeginFrame(_frame);
        SyncAtlasEvictions();
        _luts.BeginFrame(_frame);
        _images.BeginFrame(_frame);
        var full = new PixelRect(0, 0, texture.Width, texture.Height);
        area = area.Intersect(full);
        bool partial = area != full;
        // Reuses a field dictionary to avoid allocating one per frame; it is cleared here and in
        // the finally block, so no entry outlives the call.
        var resolved = _resolvedLayers;
        resolved.Clear();
        int maskCount = 0, glyphCount = 0, drawCalls = 0, passes = 0, dstCopies = 0;
        long uploadBytes = 0;
        try
        {
            // Cache misses are rendered first, each into its own texture with its own encode,
            // using the shared graph; the graph is therefore reset for the main composite only
            // afterwards.
            PrepareRetainedLayers(commands, frame.Root, frame.Scale, resolved,
                ref maskCount, ref glyphCount, ref uploadBytes,
                ref drawCalls, ref passes, ref dstCopies);
            _graph.Reset(full);
            // A partial frame records an empty list, so that only the recorder's partial-area
            // clear goes into the freshly reset graph before the layer quads are added.
            if (partial)
            {
                using var empty = new DrawingContext(initialCapacity: 256);
                _recorder.Record(empty.Finish(), _graph, full, area, frame.Scale, _frame,
                    clear, false);
            }
            // Maps layer coordinates to device pixels; every node transform is applied on top of
            // this scale.
            var baseMatrix = Matrix3x2.CreateScale((float)frame.Scale);
            CompositeLayerNode(frame.Root, in baseMatrix, area, null, 1f, resolved);
            var record = ElapsedSince(t0);
            _encoder.Encode(commands, _graph, texture,
                partial ? GpuLoadAction.Load : GpuLoadAction.Clear, clear,
                _atlas, _luts, _frame, _images);
            CollectConsumedFrames();
            // Encoder counters cover only the latest encode, so the main pass is added to the
            // totals gathered from retained-layer encodes.
            drawCalls += _encoder.DrawCalls;
            passes += _encoder.RenderPasses;
            dstCopies += _encoder.DstCopies;
            uploadBytes += _encoder.UploadBytes;
            _atlas.EndFrame();
            SyncAtlasEvictions();
            _recorder.PruneShadowSlots(_frame, 120);
            // The layer cache ages its entries only on frames that completed successfully.
            _layerCache.EndFrame(_frame);
            _pool.ReturnAll();
            _pool.Trim(_frame, maxAge: 120);
            var total = ElapsedSince(t0);
            // Layers reports how many retained layers were used this frame, whereas RenderFrame
            // reports the graph's layer count.
            int retainedCount = resolved.Count;
            return new GpuFrameStats
            {
                RecordTime = record,
                EncodeTime = total - record,
                Instances = _graph.InstanceCount,
                Layers = retainedCount,
                DrawCalls = drawCalls,
                RenderPasses = passes,
                DstCopies = dstCopies,
                UploadBytes = uploadBytes,
                PathMasksRasterized = maskCount,
                GlyphsRasterized = glyphCount
            };
        }
        catch
        {
            // Do not retain textures referenced by a partial retained frame.
            _pendingConsumedFrames.Clear();
            _atlas.Clear();
            _luts.Clear();
            _paths.Clear();
            _glyphs.ClearInvalidSlots();
            _recorder.ClearShadowSlots();
            _images.Clear();
            // Unlike RenderFrame's failure path, retained layer textures are also dropped, since
            // some may have been rendered during this failed frame.
            _layerCache.Clear();
            _lastAtlasEvictions = _atlas.Evictions;
            _pool.ReturnAll();
            throw;
        }
        finally
        {
            resolved.Clear();
        }
    }

    /// <summary>
    /// Walks the tree depth-first and makes sure every layer with non-empty own content has a
    /// cached texture at its current scale. Multiplying by M11 alone is valid because the fallback
    /// check allows only uniform positive scale-translate transforms. Here accumulatedScale starts
    /// at frame.Scale.
    /// </summary>
    private void PrepareRetainedLayers(GpuCommandList commands, LayerNode node,
        double accumulatedScale, Dictionary<LayerId, GpuLayerCache.Entry> resolved,
        ref int pathMasks, ref int glyphs, ref long uploadBytes,
        ref int drawCalls, ref int renderPasses, ref int dstCopies)
    {
        double nodeScale = accumulatedScale * node.Props.Transform.M11;
        DisplayList? ownContent = GetOwnContent(node);
        if (ownContent is not null && !ownContent.IsEmpty)
        {
            var contentRect = GetOwnContentRect(node, ownContent);
            if (!contentRect.IsEmpty)
            {
                // Texture size is the scaled content size rounded up, at least 1; e.g. width 100.2
                // at scale 1.5 gives 150.3, then 151 pixels.
                int w = Math.Max(1, PixelLength(contentRect.Width * nodeScale));
                int h = Math.Max(1, PixelLength(contentRect.Height * nodeScale));
                // A hit requires the cached entry to match this node's id, content, content rect
                // and scale.
                if (_layerCache.TryGet(node.Id, ownContent, contentRect, nodeScale,
                    _frame, out var entry))
                {
                    _retainedLayerHits++;
                    resolved[node.Id] = entry;
                }
                else
                {
                    _retainedLayerMisses++;
                    var cache = _device.CreateTexture(new GpuTextureDesc(
                        w, h, GpuTextureFormat.Rgba8Unorm,
                        GpuTextureUsage.Sampled | GpuTextureUsage.RenderTarget,
                        "JalleDor retained layer"));
                    // Shifts content so the content rect's top-left lands at the texture origin.
                    var translated = BuildTranslatedList(ownContent, -contentRect.X, -contentRect.Y);
                    var local = new PixelRect(0, 0, w, h);
                    // Records into the shared graph with a local target rect and no clear colour;
                    // the encode below clears the texture to transparent.
                    _recorder.Record(translated, _graph, local, local, nodeScale, _frame, null);
                    _encoder.Encode(commands, _graph, cache, GpuLoadAction.Clear,
                        Color.Transparent, _atlas, _luts, _frame, _images);
                    CollectConsumedFrames();
                    pathMasks += _recorder.PathMasksRasterized;
                    glyphs += _recorder.GlyphsRasterized;
                    uploadBytes += _encoder.UploadBytes;
                    drawCalls += _encoder.DrawCalls;
                    renderPasses += _encoder.RenderPasses;
                    dstCopies += _encoder.DstCopies;
                    // The stored entry is what CompositeLayerNode later finds in resolved for this
                    // node.
                    resolved[node.Id] = _layerCache.Store(node.Id, cache, ownContent,
                        contentRect, nodeScale, _frame);
                }
            }
        }
        for (int i = 0; i < node.Children.Count; i++)
            PrepareRetainedLayers(commands, node.Children[i], nodeScale, resolved,
                ref pathMasks, ref glyphs, ref uploadBytes, ref drawCalls,
                ref renderPasses, ref dstCopies);
    }

    /// <summary>
    /// Adds one textured quad per retained layer to the main graph, then recurses into the children
    /// with the accumulated transform, clip and opacity.
    /// </summary>
    private void CompositeLayerNode(LayerNode node, in Matrix3x2 parentCtm,
        PixelRect clipBounds, GpuClipShape? roundClip, float parentOpacity,
        Dictionary<LayerId, GpuLayerCache.Entry> resolved)
    {
        var p = node.Props;
        // With System.Numerics row vectors, the node's transform applies before its parent's.
        var ctm = p.Transform.IsIdentity ? parentCtm : p.Transform * parentCtm;
        if (node.Clip is { } clip)
        {
            // The clip rect is mapped to device space and rounded out to whole pixels for the
            // bounds test; an empty result culls the whole subtree.
            var qspace = clip.Rect.TransformBounds(ref ctm);
            clipBounds = clipBounds.Intersect(PixelRect.RoundOut(qspace));
            if (clipBounds.IsEmpty)
                return;
            // A shape clip is needed for rounded corners or fractional edges; a rect on whole
            // pixels is fully handled by clipBounds. NeedsSceneFallback allows at most one
            // non-rect clip on any path from the root.
            if (!clip.IsRect || !IsIntegerRect(in qspace))
            {
                float sx = ctm.M11, sy = ctm.M22;
                roundClip = new GpuClipShape
                {
                    Rect = new Vector4(qspace.Left, qspace.Top, qspace.Right, qspace.Bottom),
                    RadiiX = new Vector4(clip.TopLeft.Width * sx, clip.TopRight.Width * sx,
                        clip.BottomRight.Width * sx, clip.BottomLeft.Width * sx),
                    RadiiY = new Vector4(clip.TopLeft.Height * sy, clip.TopRight.Height * sy,
                        clip.BottomRight.Height * sy, clip.BottomLeft.Height * sy),
                    Flags = System.Numerics.Vector4.Zero
                };
            }
        }
        // Opacity multiplies down the tree; once it reaches zero, the subtree is skipped.
        float opacity = parentOpacity * ClampOpacity(p.Opacity);
        if (opacity <= 0f)
            return;
        var scroll = p.ScrollOffset;
        // The scroll offset moves children and retained content but not this node's own clip,
        // which was computed from ctm.
        var childMatrix = scroll.X != 0 || scroll.Y != 0
            ? Matrix3x2.CreateTranslation(-scroll.X, -scroll.Y) * ctm
            : ctm;
        if (resolved.TryGetValue(node.Id, out var retained))
        {
            // The quad snaps to whole pixels and keeps the texture's size: a top-left of (10.4,
            // 20.6) lands at (10, 21).
            var dstTopLeft = retained.ContentRect.TopLeft.Transform(childMatrix);
            int dx = (int)Math.Round(dstTopLeft.X), dy = (int)Math.Round(dstTopLeft.Y);
            var dst = new PixelRect(dx, dy, retained.Texture.Width, retained.Texture.Height);
            var area = dst.Intersect(clipBounds);
            if (!area.IsEmpty)
            {
                // The clip index is stored one higher so that 0 means no shape clip.
                int clipIndex = roundClip is { } shape ? _graph.AddClipShape(shape) + 1 : 0;
                // Opacity travels in Color.X, and the -dst offset maps device pixels back to texel
                // coordinates in the retained texture.
                int qi = _graph.Add(new GpuQuadInstance
                {
                    Bounds = new Vector4(area.X, area.Y, area.Right, area.Bottom),
                    Color = new Vector4(opacity, 0, 0, 0),
                    Texture = new Vector4(-dst.X, -dst.Y, 0, 0),
                    Clip = new Vector4(0, 0, 0, clipIndex),
                    Kinds = new QuadKinds { Shape = 4 }
                });
                var target = _graph.RentTarget(dst, retained.Texture);
                target.Retained = true;
                _graph.Main.Ops.Add(_graph.RentDrawOp(qi, 1, new CoverageSource(target),
                    default, null, GpuBlendState.PremultipliedOver,
                    null, GpuPipelineKind.Quad, area));
            }
        }
        for (int i = 0; i < node.Children.Count; i++)
            CompositeLayerNode(node.Children[i], in childMatrix, clipBounds, roundClip, opacity, resolved);
    }

    /// <summary>
    /// Returns true for anything CompositeLayerNode cannot draw exactly: non scale-translate or
    /// non-finite transforms, non-uniform or non-positive scale, backdrops, live surfaces, effects,
    /// group opacity, nested non-rect clips, or content larger than the device's maximum texture
    /// size.
    /// </summary>
    private static bool NeedsSceneFallback(LayerNode node, double accumulatedScale,
        double frameScale, int maxTextureSize, bool hasRoundClip)
    {
        var transform = node.Props.Transform;
        if (!transform.IsScaleTranslate())
            return true;
        float sx = transform.M11, sy = transform.M22;
        if (float.IsNaN(sx) || float.IsInfinity(sx) || float.IsNaN(sy) || float.IsInfinity(sy)
            || float.IsNaN(transform.M31) || float.IsInfinity(transform.M31)
            || float.IsNaN(transform.M32) || float.IsInfinity(transform.M32))
            return true;
        // The composite path uses one scale for both axes, so sx and sy must be equal and
        // positive.
        if (sx <= 0f || sx != sy)
            return true;
        if (node is BackdropLayer)
            return true;
        if (node is SurfaceLayer { Surface: not null })
            return true;
        // The empty branch lets a plain effect layer through: no filter, SourceOver blending and
        // no mask; every other effect layer falls back.
        if (node is EffectLayer { Filter: null, BlendMode: BlendMode.SourceOver, Mask: null })
        {
        }
        else if (node is EffectLayer)
            return true;
        // Compositing multiplies opacity into each layer separately, which differs from group
        // opacity wherever children overlap, so a translucent node with children falls back.
        if (ClampOpacity(node.Props.Opacity) < 1f && node.Children.Count > 0)
            return true;
        // Only one clip shape reaches each quad, so a second non-rect clip on the same path falls
        // back; hasRoundClip is passed by value, so siblings do not affect each other.
        if (node.Clip is { } clip && !clip.IsRect)
        {
            if (hasRoundClip)
                return true;
            hasRoundClip = true;
        }
        double nodeScale = accumulatedScale * sx;
        DisplayList? ownContent = GetOwnContent(node);
        if (ownContent is not null && !ownContent.IsEmpty)
        {
            var rect = GetOwnContentRect(node, ownContent);
            if (!rect.IsEmpty)
            {
                // PixelLength saturates at int.MaxValue and turns NaN into 0, so huge sizes fail
                // this check while NaN sizes pass.
                int w = PixelLength(rect.Width * frameScale * nodeScale);
                int h = PixelLength(rect.Height * frameScale * nodeScale);
                if (w > maxTextureSize || h > maxTextureSize)
                    return true;
            }
        }
        for (int i = 0; i < node.Children.Count; i++)
        {
            if (NeedsSceneFallback(node.Children[i], nodeScale, frameScale, maxTextureSize, hasRoundClip))
                return true;
        }
        return false;
    }

    /// <summary>
    /// A surface layer contributes its fallback list; surface layers whose Surface is set have
    /// already been sent to the fallback path.
    /// </summary>
    private static DisplayList? GetOwnContent(LayerNode node) => node switch
    {
        ContentLayer content => content.Content,
        SurfaceLayer surface => surface.Fallback,
        _ => null
    };

    /// <summary>
    /// Node bounds are widened by the content bounds unless those are empty or non-finite, in which
    /// case the node bounds alone are used.
    /// </summary>
    private static Rect GetOwnContentRect(LayerNode node, DisplayList content)
    {
        var bounds = content.Bounds;
        return bounds.IsEmpty || !bounds.IsFinite ? node.Bounds : node.Bounds.Union(bounds);
    }

    /// <summary>
    /// A zero offset returns the same list without re-recording it.
    /// </summary>
    private static DisplayList BuildTranslatedList(DisplayList content, float dx, float dy)
    {
        if (dx == 0 && dy == 0)
            return content;
        using var context = new DrawingContext(initialCapacity: 256);
        context.Translate(dx, dy);
        context.DrawDisplayList(content);
        return context.Finish();
    }

    /// <summary>
    /// Rounds a positive length up: 3.2 gives 4, while zero, negative or NaN give 0, and values of
    /// int.MaxValue or more stay at int.MaxValue.
    /// </summary>
    private static int PixelLength(double value)
    {
        if (!(value > 0))
            return 0;
        if (value >= int.MaxValue)
            return int.MaxValue;
        return (int)Math.Ceiling(value);
    }

    /// <summary>
    /// NaN counts as fully opaque; other values are clamped to the range 0 to 1.
    /// </summary>
    private static float ClampOpacity(float value)
    {
        if (float.IsNaN(value))
            return 1f;
        if (value <= 0)
            return 0;
        return value >= 1 ? 1f : value;
    }

    /// <summary>
    /// True only when all four edges lie on whole numbers.
    /// </summary>
    private static bool IsIntegerRect(in Rect r) =>
        r.Left == Math.Floor(r.Left) && r.Top == Math.Floor(r.Top)
        && r.Right == Math.Floor(r.Right) && r.Bottom == Math.Floor(r.Bottom);

    /// <summary>
    /// Converts Stopwatch ticks to 100 ns TimeSpan ticks; with a 10 MHz Stopwatch the factor is 1.
    /// </summary>
    private static readonly double StopwatchTickToTimeSpanTick = 1e7 / Stopwatch.Frequency;

    private static TimeSpan ElapsedSince(long startTicks)
        => new((long)((Stopwatch.GetTimestamp() - startTicks) * StopwatchTickToTimeSpanTick));

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(GpuRenderBackend));
    }

    /// <summary>
    /// Unsubscribes before waiting, so device loss cannot re-enter during disposal; waits for the
    /// GPU to go idle before releasing textures it may still be using. The device is disposed only
    /// when the backend owns it.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _device.DeviceLost -= InvalidateDeviceResources;
        _device.WaitIdle();
        InvalidateDeviceResources();
        if (_ownsDevice)
            _device.Dispose();
    }
}

/// <summary>Timing and cache counters returned by each GpuRenderBackend frame.</summary>
public sealed class GpuFrameStats
{
    public TimeSpan RecordTime { get; internal set; }
    public TimeSpan EncodeTime { get; internal set; }
    public TimeSpan? GpuTime { get; internal set; }
    public int Instances { get; internal set; }
    public int DrawCalls { get; internal set; }
    public int RenderPasses { get; internal set; }
    public int Layers { get; internal set; }
    public int DstCopies { get; internal set; }
    public long UploadBytes { get; internal set; }
    public int PathMasksRasterized { get; internal set; }
    public int GlyphsRasterized { get; internal set; }

    /// <summary>
    /// KB is the integer quotient, so 1,536 uploaded bytes print as 1 KB; the GPU time prints as
    /// n/a when it is unset.
    /// </summary>
    public override string ToString() =>
        $"record {RecordTime.TotalMilliseconds:F2} ms, encode {EncodeTime.TotalMilliseconds:F2} ms, gpu " +
        $"{(GpuTime is { } g ? $"{g.TotalMilliseconds:F2} ms" : "n/a")}, {Instances} instances, " +
        $"{DrawCalls} draws, {RenderPasses} passes, {Layers} layers, {DstCopies} dst copies, " +
        $"{UploadBytes / 1024} KB uploaded, {PathMasksRasterized} path masks, " +
        $"{GlyphsRasterized} glyphs rasterized";
}
