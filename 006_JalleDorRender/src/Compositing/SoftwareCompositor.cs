/*
 * Composites a tree of scene layers into a caller-supplied bitmap on the CPU. Composite first asks
 * NeedsFallback whether the whole tree must be flattened into one display list and rendered
 * directly. Otherwise RenderGroup walks the tree depth first: it draws each node's own list from a
 * cached full bitmap or from viewport-driven tiles, blits child group bitmaps over it with their
 * opacity, and multiplies in rounded clips and masks. Per-layer caches persist in _cache, are
 * stamped with _frameSerial when used, and are evicted after a frame that leaves them unused.
 * Paint extents are memoized in _paintRects for one frame, and _tilesRemaining caps how many tiles
 * one frame may rasterize.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Scene;

namespace JalleDor.Render.Compositing
{
    /// <summary>
    /// CPU compositor: layers are rasterized into bounded group bitmaps, cached across frames, and
    /// blitted into the target with offset, opacity, clip, and mask composition. Whether a cached bitmap
    /// still matches the live content is decided by its content/bounds/scale/format/tiling key. Large
    /// content is tiled around the visible region, and scenes the group pass cannot express are
    /// rendered through a flattened fallback.
    /// </summary>
    public sealed class SoftwareCompositor : IDisposable
    {
        /// <summary>
        /// Multiplying a channel byte by this maps 0..255 onto 0..1; for example 128 * InverseByte
        /// ≈ 0.502.
        /// </summary>
        private const float InverseByte = 1f / 255f;

        /// <summary>
        /// Set once in the constructor; the tiling gates, the pre-render margin, the pixel caps and
        /// the tile budget all read from it.
        /// </summary>
        private readonly CompositorOptions _options;
        /// <summary>
        /// Creates every offscreen render target used here: full layer bitmaps, tiles,
        /// placeholders, mask coverage and the flattened fallback. It is disposed with the
        /// compositor.
        /// </summary>
        private readonly SoftwareRenderBackend _backend = new SoftwareRenderBackend();
        /// <summary>
        /// Per-layer rasterized content kept across frames. An entry is replaced when its key no
        /// longer matches, and removed when a frame does not use it.
        /// </summary>
        private readonly Dictionary<LayerId, LayerCache> _cache = new Dictionary<LayerId, LayerCache>();
        /// <summary>
        /// Scroll offset each layer had when its own content was last drawn. The difference from
        /// the current offset gives the scroll direction that widens pre-rendering.
        /// </summary>
        private readonly Dictionary<LayerId, Point> _lastScroll = new Dictionary<LayerId, Point>();
        /// <summary>
        /// Per-frame memo of ComputePaintRect, keyed by node reference. NeedsFallback and
        /// RenderGroup fill it, and ResetFrameCounters clears it.
        /// </summary>
        private readonly Dictionary<LayerNode, Rect> _paintRects = new Dictionary<LayerNode, Rect>();

        /// <summary>
        /// Incremented once per composited frame and stamped onto each cache used in it, so
        /// EvictUnusedLayers can tell which caches went unused. Frames that end early on an empty
        /// target or empty damage leave it unchanged. The fallback path increments it but returns
        /// before eviction.
        /// </summary>
        private long _frameSerial;
        /// <summary>
        /// Format of the current target. Group bitmaps are allocated in it, and a cache built for
        /// another format is discarded.
        /// </summary>
        private PixelFormat _targetFormat;
        /// <summary>
        /// Viewport area in pixels; ShouldTile builds its tiling budget from it.
        /// </summary>
        private long _viewportPixels;

        /// <summary>
        /// Counters for the current frame, zeroed in ResetFrameCounters and reported by
        /// CreateStats.
        /// </summary>
        private int _layersComposited;
        private int _layersRasterized;
        private int _cacheHits;
        private int _tilesRasterized;
        private int _tilesMissing;
        /// <summary>
        /// Tiles this frame may still rasterize. Composite sets it (ResetFrameCounters does not),
        /// and GetOrRasterizeTile decrements it.
        /// </summary>
        private int _tilesRemaining;
        private bool _usedFallback;

        public SoftwareCompositor(CompositorOptions? options = null)
        {
            // A null argument gives default options.
            _options = options ?? new CompositorOptions();
        }

        public CompositorOptions Options => _options;

        /// <summary>Number of layer caches retained from recent frames.</summary>
        public int CachedLayerCount => _cache.Count;

        /// <summary>Approximate memory held by cached bitmaps, in bytes.</summary>
        public long CachedBytes
        {
            get
            {
                // Counts four bytes per pixel for the full bitmap, each tile and the placeholder;
                // a 256x256 tile adds 262,144 bytes.
                long bytes = 0;
                foreach (LayerCache cache in _cache.Values)
                {
                    if (cache.Full != null)
                    {
                        bytes += (long)cache.Full.Bitmap.Width * cache.Full.Bitmap.Height * 4L;
                    }

                    if (cache.Tiles != null)
                    {
                        foreach (TileRender tile in cache.Tiles.Values)
                        {
                            bytes += (long)tile.Target.Bitmap.Width * tile.Target.Bitmap.Height * 4L;
                        }
                    }

                    if (cache.Placeholder != null)
                    {
                        bytes += (long)cache.Placeholder.Bitmap.Width * cache.Placeholder.Bitmap.Height * 4L;
                    }
                }

                return bytes;
            }
        }

        /// <summary>Composites the scene graph into the target bitmap.</summary>
        public CompositorFrameStats Composite(SceneFrame frame, Bitmap target, Color? clearColor = null)
        {
            // A null clear color becomes transparent, and the RenderOptions overload does the
            // work.
            return Composite(frame, target, new RenderOptions(clearColor ?? Color.Transparent));
        }

        /// <summary>
        /// Composites the frame using the shared render options: clear color and damage clip (intersected
        /// with the target). Layers are rasterized into cached group bitmaps and blitted top-down with
        /// offset/opacity/clip/mask composition.
        /// </summary>
        public CompositorFrameStats Composite(SceneFrame frame, Bitmap target, in RenderOptions options)
        {
            if (frame is null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (target is null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            // Counters are reset before any early return, so an empty target or empty damage
            // yields all-zero stats.
            ResetFrameCounters();

            if (target.Size.IsEmpty)
            {
                return CreateStats();
            }

            // With no damage, clip stays null and the whole target is redrawn; otherwise clip is
            // the damage cut to the target.
            PixelRect? clip = null;
            PixelRect? damage = options.Damage;
            if (damage.HasValue)
            {
                PixelRect intersection = damage.Value.Intersect(new PixelRect(0, 0, target.Width, target.Height));
                // Damage entirely outside the target draws nothing. Because this returns before
                // the serial advances, it also evicts nothing.
                if (intersection.IsEmpty)
                {
                    return CreateStats();
                }

                clip = intersection;
            }

            // Advanced before any cache is used, so GetOrCreateCache stamps caches with this
            // frame's serial.
            _frameSerial++;
            _targetFormat = target.Format;
            _viewportPixels = (long)frame.ViewportSize.Width * frame.ViewportSize.Height;
            // A negative option counts as zero. That stops all tile rasterization and leaves
            // visible tiles to the placeholder.
            _tilesRemaining = Math.Max(0, _options.MaxTilesPerFrame);

            Color clearColor = options.ClearColor;
            // Checks the whole tree starting from an accumulated scale of 1.0, and fills
            // _paintRects on the way for RenderGroup to reuse. The fallback branch returns before
            // EvictUnusedLayers, so caches survive fallback frames.
            if (NeedsFallback(frame.Root, 1.0, frame.Scale))
            {
                _usedFallback = true;
                RenderFlattened(frame, target, clearColor, clip);
                return CreateStats();
            }

            // With damage, only the damaged rectangle is cleared, so pixels outside it keep the
            // previous frame's content.
            if (clip.HasValue)
            {
                ClearRect(target, clip.Value, clearColor);
            }
            else
            {
                target.Clear(clearColor);
            }

            // The root's device scale is the frame scale times M11. NeedsFallback has already
            // required M11 to be positive and equal to M22, so M11 is the uniform scale.
            RenderedLayer? layer = RenderGroup(
                frame.Root,
                frame.Scale * frame.Root.Props.Transform.M11,
                0);
            if (layer is not null)
            {
                // The extent's top-left is mapped through the root transform and then multiplied
                // by the frame scale. Example: extent at (10, 20), transform scale 2 with
                // translation (5, 0) and frame scale 1.5 give origin (25, 40), then pixel position
                // (38, 60) after Math.Round.
                Rect extent = layer.Extent;
                Point origin = extent.TopLeft.Transform(frame.Root.Props.Transform);
                int x = (int)Math.Round(origin.X * frame.Scale);
                int y = (int)Math.Round(origin.Y * frame.Scale);
                Blit(target, layer.Bitmap, x, y, ClampOpacity(frame.Root.Props.Opacity), clip);
                // Group bitmaps last one frame; only the render targets held in _cache persist.
                layer.Bitmap.Dispose();
            }

            // Drops caches for layers not drawn in this frame.
            EvictUnusedLayers();
            return CreateStats();
        }

        /// <summary>Drops every cached bitmap for a layer; its next render rasterizes from scratch.</summary>
        public void Invalidate(LayerId layer)
        {
            // Disposing before removal releases the bitmaps. The scroll history goes too, so the
            // next draw starts with no scroll direction.
            if (_cache.TryGetValue(layer, out LayerCache? cache))
            {
                DisposeCache(cache);
                _cache.Remove(layer);
                _lastScroll.Remove(layer);
            }
        }

        /// <summary>Drops all cached bitmaps (for example on surface or scale changes).</summary>
        public void ClearCache()
        {
            foreach (LayerCache cache in _cache.Values)
            {
                DisposeCache(cache);
            }

            _cache.Clear();
            _lastScroll.Clear();
        }

        public void Dispose()
        {
            // Caches are released before the backend that created their targets.
            ClearCache();
            _backend.Dispose();
        }

        // ------------------------------------------------------------------ core passes

        private RenderedLayer? RenderGroup(LayerNode node, double deviceScale, int depth)
        {
            // Bounds the recursion; ComputePaintRect enforces the same limit.
            if (depth > 512)
            {
                throw new InvalidOperationException("Layer tree is nested deeper than 512 levels.");
            }

            // Counted for every visited node, including nodes that return null below.
            _layersComposited++;

            // Served from the memo that NeedsFallback filled; the depth argument only feeds the
            // recursion guard there.
            Rect extent = ComputePaintRect(node, 0);
            // The negated comparison also rejects a NaN scale.
            if (extent.IsEmpty || !(deviceScale > 0.0))
            {
                return null;
            }

            // PixelLength rounds up, so an extent 100.2 units wide at scale 1 needs 101 pixels.
            int pixelWidth = PixelLength(extent.Width * deviceScale);
            int pixelHeight = PixelLength(extent.Height * deviceScale);
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return null;
            }

            // NeedsFallback tests the same extent against this cap beforehand and sends oversized
            // trees to the flattened path.
            if ((long)pixelWidth * pixelHeight > _options.MaxGroupPixels)
            {
                throw new InvalidOperationException(
                    $"Layer {node.Id} needs a {pixelWidth}x{pixelHeight} group bitmap; lower the viewport, enable tiling, or raise MaxGroupPixels.");
            }

            // Allocated per node per frame in the target format; whoever receives the
            // RenderedLayer disposes it after blitting.
            var group = new Bitmap(new PixelSize(pixelWidth, pixelHeight), _targetFormat);

            // The node's own content is drawn first, so children end up on top of it.
            DisplayList? own = GetOwnContent(node);
            if (own is not null && !own.IsEmpty)
            {
                DrawOwnContent(node, own, group, extent, deviceScale);
            }

            // Children are placed relative to this node's scroll offset, matching the -scroll
            // shift ComputePaintRect applied to their extents.
            Point scroll = node.Props.ScrollOffset;
            // Children are blitted in list order, so later children cover earlier ones.
            for (int i = 0; i < node.Children.Count; i++)
            {
                LayerNode child = node.Children[i];
                double childScale = child.Props.Transform.M11;
                // Multiplying in the child's own M11 keeps the scale accumulated down the tree.
                RenderedLayer? childLayer = RenderGroup(child, deviceScale * childScale, depth + 1);
                if (childLayer is null)
                {
                    continue;
                }

                Rect childExtent = childLayer.Extent;
                // The child's extent origin is mapped into this node's space, shifted by scroll
                // and by this group's extent origin, then scaled to pixels. Example: child origin
                // x 50, no scroll, extent.X 10 and scale 2 give localX 80.
                Point childOrigin = childExtent.TopLeft.Transform(child.Props.Transform);
                float localX = (float)((childOrigin.X - scroll.X - extent.X) * deviceScale);
                float localY = (float)((childOrigin.Y - scroll.Y - extent.Y) * deviceScale);
                // No clip is passed because Blit already limits writes to the group bitmap's
                // bounds.
                Blit(
                    group,
                    childLayer.Bitmap,
                    (int)Math.Round(localX),
                    (int)Math.Round(localY),
                    ClampOpacity(child.Props.Opacity),
                    null);
                childLayer.Bitmap.Dispose();
            }

            // Masks run after the children are composited, so they clip the children as well as
            // the own content.
            ApplyMasks(node, group, extent, deviceScale);

            return new RenderedLayer(group, extent);
        }

        /// <summary>
        /// Returns the node's paint extent: the own content bounds plus each child's mapped extent,
        /// all shifted by the node's scroll offset. For a clipped node, the result is then cut to
        /// the clip rectangle.
        /// </summary>
        private Rect ComputePaintRect(LayerNode node, int depth)
        {
            if (depth > 512)
            {
                throw new InvalidOperationException("Layer tree is nested deeper than 512 levels.");
            }

            // Memoized per frame by node reference, so NeedsFallback, RenderGroup and this
            // recursion share one traversal.
            if (_paintRects.TryGetValue(node, out Rect cached))
            {
                return cached;
            }

            Point scroll = node.Props.ScrollOffset;

            // Content bounds are a superset of the authored layer bounds (arcs and outsets included),
            // still expressed in the layer's parent space.
            Rect result = Rect.Empty;
            DisplayList? own = GetOwnContent(node);
            if (own is not null && !own.IsEmpty)
            {
                Rect ownBounds = GetOwnContentRect(node, own);
                if (!ownBounds.IsEmpty)
                {
                    // Example: own bounds (0, 0, 100, 100) with scroll (0, 30) become (0, -30,
                    // 100, 100).
                    result = ownBounds.Offset(-scroll.X, -scroll.Y);
                }
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                LayerNode child = node.Children[i];
                Rect childExtent = ComputePaintRect(child, depth + 1);
                if (childExtent.IsEmpty)
                {
                    continue;
                }

                // TransformBounds maps the child's extent into this node's space before the scroll
                // shift is applied.
                Rect mapped = childExtent.TransformBounds(child.Props.Transform);
                result = result.Union(mapped.Offset(-scroll.X, -scroll.Y));
            }

            // The clip rectangle is applied only to a non-empty result; an empty result stays
            // empty.
            if (node.Clip is RoundRect clip && !result.IsEmpty)
            {
                result = result.Intersect(clip.Rect);
            }

            // Empty results are memoized too.
            _paintRects[node] = result;
            return result;
        }

        /// <summary>
        /// Combines the authored node bounds with the list's bounds. Empty or non-finite list
        /// bounds fall back to the node bounds alone.
        /// </summary>
        private static Rect GetOwnContentRect(LayerNode node, DisplayList content)
        {
            Rect bounds = content.Bounds;
            if (bounds.IsEmpty || !bounds.IsFinite)
            {
                return node.Bounds;
            }

            return node.Bounds.Union(bounds);
        }

        /// <summary>
        /// A content layer contributes its list and a surface layer its fallback list; other layers
        /// draw nothing of their own. A surface layer with a live Surface sends the frame to the
        /// flattened path instead.
        /// </summary>
        private static DisplayList? GetOwnContent(LayerNode node) => node switch
        {
            ContentLayer content => content.Content,
            SurfaceLayer surface => surface.Fallback,
            _ => null,
        };

        /// <summary>
        /// Packs x into the high 32 bits and y into the low 32 bits; the uint cast keeps a negative
        /// y from sign-extending over x. Example: (3, 5) gives 0x0000000300000005.
        /// </summary>
        private static long TileKey(int x, int y) => ((long)x << 32) | (uint)y;

        /// <summary>
        /// Draws the node's own list into its group bitmap, either from a cached full rasterization
        /// or through tiles. It then records the scroll offset for the next frame's direction.
        /// </summary>
        private void DrawOwnContent(LayerNode node, DisplayList content, Bitmap group, Rect extent, double deviceScale)
        {
            Rect contentRect = GetOwnContentRect(node, content);
            if (contentRect.IsEmpty)
            {
                return;
            }

            // At least one pixel each way, so a very thin but non-empty rect still gets a bitmap.
            int pixelWidth = Math.Max(1, PixelLength(contentRect.Width * deviceScale));
            int pixelHeight = Math.Max(1, PixelLength(contentRect.Height * deviceScale));

            bool tiled = ShouldTile(pixelWidth, pixelHeight);
            // May discard the previous cache if the list, bounds, scale, format or tiling choice
            // changed.
            LayerCache cache = GetOrCreateCache(node.Id, content, contentRect, deviceScale, tiled);
            Point scroll = node.Props.ScrollOffset;

            if (tiled)
            {
                DrawTiled(cache, node, content, group, extent, deviceScale, pixelWidth, pixelHeight, contentRect);
            }
            else
            {
                // A null Full means the cache is new or was just reset, so the content is
                // rasterized; otherwise the earlier bitmap is reused.
                if (cache.Full == null)
                {
                    RasterizeFull(cache, content, contentRect, deviceScale, pixelWidth, pixelHeight);
                    _layersRasterized++;
                }
                else
                {
                    _cacheHits++;
                }

                // Content coordinates are shifted by scroll and by the group's extent origin, then
                // scaled to group pixels.
                float localX = (float)((contentRect.X - scroll.X - extent.X) * deviceScale);
                float localY = (float)((contentRect.Y - scroll.Y - extent.Y) * deviceScale);
                // The branch above guarantees Full is set, hence the null-forgiving operator.
                Blit(group, cache.Full!.Bitmap, (int)Math.Round(localX), (int)Math.Round(localY), 1f, null);
            }

            // Stored after drawing, so the next frame's GetScrollDirection compares against this
            // offset.
            _lastScroll[node.Id] = scroll;
        }

        /// <summary>
        /// Cache validity is all-or-nothing. The display list must be the same instance
        /// (ReferenceEquals), and bounds, scale, format and tiling flag must match exactly. An
        /// equal but rebuilt list therefore still forces re-rasterization.
        /// </summary>
        private LayerCache GetOrCreateCache(
            LayerId id,
            DisplayList content,
            Rect contentRect,
            double scale,
            bool tiled)
        {
            if (_cache.TryGetValue(id, out LayerCache? existing))
            {
                bool matches = ReferenceEquals(existing.Content, content)
                    && existing.Bounds == contentRect
                    && existing.Scale == scale
                    && existing.Format == _targetFormat
                    && existing.Tiled == tiled;
                if (!matches)
                {
                    DisposeCache(existing);
                    existing = new LayerCache();
                    _cache[id] = existing;
                }
            }
            else
            {
                existing = new LayerCache();
                _cache[id] = existing;
            }

            // The key fields are rewritten even on a match, and LastUsedFrame marks the cache as
            // used in this frame.
            existing.Content = content;
            existing.Bounds = contentRect;
            existing.Scale = scale;
            existing.Format = _targetFormat;
            existing.Tiled = tiled;
            existing.LastUsedFrame = _frameSerial;
            return existing;
        }

        /// <summary>
        /// Renders the whole content into one offscreen target sized to its pixel extent.
        /// </summary>
        private void RasterizeFull(
            LayerCache cache,
            DisplayList content,
            Rect contentRect,
            double scale,
            int pixelWidth,
            int pixelHeight)
        {
            // Reached when tiling is disabled or ShouldTile declines; oversized untiled content
            // throws here instead of allocating.
            if ((long)pixelWidth * pixelHeight > _options.MaxGroupPixels)
            {
                throw new InvalidOperationException(
                    $"Layer content needs a {pixelWidth}x{pixelHeight} bitmap; enable tiling or raise MaxGroupPixels.");
            }

            var size = new PixelSize(pixelWidth, pixelHeight);
            // An existing target of the same size is reused; otherwise the old one is disposed
            // before a new one replaces it.
            if (cache.Full == null || cache.Full.Bitmap.Size != size)
            {
                cache.Full?.Dispose();
                cache.Full = (BitmapRenderTarget)_backend.CreateOffscreenTarget(size, scale);
            }

            // Shifts the list so the content rect's top-left lands on the target's origin.
            DisplayList translated = BuildTranslatedList(content, -contentRect.X, -contentRect.Y);
            cache.Full.Render(translated, new RenderOptions(Color.Transparent));
        }

        /// <summary>
        /// Tiling is chosen only when it is enabled, the content reaches TilingThresholdPixels, the
        /// content is wider or taller than two tiles, and it exceeds the viewport area times
        /// TilingViewportFactor.
        /// </summary>
        private bool ShouldTile(int pixelWidth, int pixelHeight)
        {
            if (!_options.EnableTiling)
            {
                return false;
            }

            long pixels = (long)pixelWidth * pixelHeight;
            if (pixels < _options.TilingThresholdPixels)
            {
                return false;
            }

            // Tile sizes under 16 pixels are raised to 16.
            int tile = Math.Max(16, _options.TileSize);
            if (pixelWidth <= tile * 2 && pixelHeight <= tile * 2)
            {
                return false;
            }

            // Example: a 1920x1080 viewport with factor 2 gives a budget of 4,147,200 pixels, so
            // 2000x3000 content (6,000,000 pixels) is tiled if it passed the earlier checks. An
            // empty viewport counts as one pixel.
            long budget = Math.Max(1L, _viewportPixels) * Math.Max(1, _options.TilingViewportFactor);
            return pixels > budget;
        }

        /// <summary>
        /// Draws only the tiles that touch the visible part of the content. Missing tiles are
        /// rasterized within the frame budget, and a margin around the visible part is
        /// pre-rendered.
        /// </summary>
        private void DrawTiled(
            LayerCache cache,
            LayerNode node,
            DisplayList content,
            Bitmap group,
            Rect extent,
            double deviceScale,
            int pixelWidth,
            int pixelHeight,
            Rect contentRect)
        {
            // Created on first tiled use; it lives until the cache is disposed.
            cache.Tiles ??= new Dictionary<long, TileRender>();

            int tileSize = Math.Max(16, _options.TileSize);
            Point scroll = node.Props.ScrollOffset;
            // Adding the scroll back undoes the -scroll shift in the extent. This gives the
            // visible region in content coordinates, limited to the content rect.
            Rect intersection = new Rect(
                    extent.X + scroll.X,
                    extent.Y + scroll.Y,
                    extent.Width,
                    extent.Height)
                .Intersect(contentRect);
            if (intersection.IsEmpty)
            {
                return;
            }

            // Zero on the first draw; otherwise the change in scroll since the last draw.
            Point direction = GetScrollDirection(node.Id, scroll);
            Rect keep = ExpandForPreRender(intersection, contentRect, deviceScale, tileSize, direction);

            // Eviction runs before rasterizing, so tiles that scrolled far away are released
            // before new ones are allocated.
            EvictTiles(cache, contentRect, deviceScale, keep, tileSize);

            // Ceiling division: 1000 pixels at tile size 256 give 4 columns, the last one 232
            // pixels wide.
            int cols = (int)((pixelWidth + tileSize - 1L) / tileSize);
            int rows = (int)((pixelHeight + tileSize - 1L) / tileSize);
            // Tile indices come from the keep region in pixel units. Example: keep starting 300
            // units into the content at scale 2 is 600 pixels, which is tile index 2 at size 256.
            // The range is clamped to tiles that exist.
            int firstX = Math.Max(0, (int)Math.Floor((keep.X - contentRect.X) * deviceScale / tileSize));
            int lastX = Math.Min(cols - 1, (int)Math.Floor((keep.Right - contentRect.X) * deviceScale / tileSize));
            int firstY = Math.Max(0, (int)Math.Floor((keep.Y - contentRect.Y) * deviceScale / tileSize));
            int lastY = Math.Min(rows - 1, (int)Math.Floor((keep.Bottom - contentRect.Y) * deviceScale / tileSize));

            for (int ty = firstY; ty <= lastY; ty++)
            {
                for (int tx = firstX; tx <= lastX; tx++)
                {
                    // Tiles in the keep margin but outside the visible region are rasterized here
                    // as pre-render, but not blitted below.
                    TileRender? tile = GetOrRasterizeTile(
                        cache, content, contentRect, deviceScale, pixelWidth, pixelHeight, tileSize, tx, ty);

                    Rect tileRect = TileLogicalRect(contentRect, deviceScale, tileSize, tx, ty, pixelWidth, pixelHeight);
                    // A null tile means the frame's budget ran out or the tile has no pixels. Only
                    // visible ones count as missing and get filled from the low-resolution
                    // placeholder.
                    if (tile is null)
                    {
                        if (tileRect.Intersects(intersection))
                        {
                            _tilesMissing++;
                            DrawPlaceholder(
                                cache,
                                content,
                                group,
                                extent,
                                contentRect,
                                intersection,
                                tileRect,
                                scroll,
                                deviceScale,
                                pixelWidth,
                                pixelHeight,
                                tileSize);
                        }

                        continue;
                    }

                    if (tileRect.Intersects(intersection))
                    {
                        // Tiles are positioned from their stored logical origin, with the same
                        // mapping DrawOwnContent uses for a full bitmap.
                        float localX = (float)((tile.OriginX - scroll.X - extent.X) * deviceScale);
                        float localY = (float)((tile.OriginY - scroll.Y - extent.Y) * deviceScale);
                        Blit(
                            group,
                            tile.Target.Bitmap,
                            (int)Math.Round(localX),
                            (int)Math.Round(localY),
                            1f,
                            null);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a cached tile as a cache hit. Otherwise it rasterizes the tile while
        /// _tilesRemaining is positive, and returns null once the budget is spent.
        /// </summary>
        private TileRender? GetOrRasterizeTile(
            LayerCache cache,
            DisplayList content,
            Rect contentRect,
            double scale,
            int pixelWidth,
            int pixelHeight,
            int tileSize,
            int tx,
            int ty)
        {
            long key = TileKey(tx, ty);
            if (cache.Tiles!.TryGetValue(key, out TileRender? existing))
            {
                _cacheHits++;
                return existing;
            }

            if (_tilesRemaining <= 0)
            {
                return null;
            }

            // Edge tiles are trimmed to the remaining pixels; an index past the content gives a
            // non-positive size and no tile.
            int tileWidth = Math.Min(tileSize, pixelWidth - tx * tileSize);
            int tileHeight = Math.Min(tileSize, pixelHeight - ty * tileSize);
            if (tileWidth <= 0 || tileHeight <= 0)
            {
                return null;
            }

            // The tile's logical origin is its pixel offset divided by scale. Example: tx 2, tile
            // size 256 and scale 2 give contentRect.X + 256.
            float originX = contentRect.X + (float)(tx * tileSize / scale);
            float originY = contentRect.Y + (float)(ty * tileSize / scale);

            var target = (BitmapRenderTarget)_backend.CreateOffscreenTarget(
                new PixelSize(tileWidth, tileHeight),
                scale);
            // Shifting by the tile origin puts that part of the content at the tile target's
            // origin.
            DisplayList translated = BuildTranslatedList(content, -originX, -originY);
            target.Render(translated, new RenderOptions(Color.Transparent));

            var rendered = new TileRender(target, originX, originY, tx, ty);
            cache.Tiles[key] = rendered;
            // Only newly rasterized tiles use up the budget; cache hits are free.
            _tilesRemaining--;
            _tilesRasterized++;
            return rendered;
        }

        /// <summary>
        /// Renders the whole content once at low resolution and keeps the result on the cache until
        /// the cache is disposed. It does not draw from the tile budget.
        /// </summary>
        private BitmapRenderTarget EnsurePlaceholder(
            LayerCache cache,
            DisplayList content,
            Rect contentRect,
            double scale,
            int pixelWidth,
            int pixelHeight,
            int tileSize)
        {
            if (cache.Placeholder != null)
            {
                return cache.Placeholder;
            }

            // The proxy factor is at most 0.25, and small enough that the longest side comes to
            // about one tile. Example: tile 256 and 8000x4000 content give 256 / 8000 = 0.032,
            // about 256x128 proxy pixels. For 1000-pixel content the factor is capped at 0.25.
            double proxy = Math.Min(0.25, (double)tileSize / Math.Max(pixelWidth, pixelHeight));
            double proxyScale = scale * proxy;
            int proxyWidth = Math.Max(1, PixelLength(contentRect.Width * proxyScale));
            int proxyHeight = Math.Max(1, PixelLength(contentRect.Height * proxyScale));
            var target = (BitmapRenderTarget)_backend.CreateOffscreenTarget(
                new PixelSize(proxyWidth, proxyHeight),
                proxyScale);
            DisplayList translated = BuildTranslatedList(content, -contentRect.X, -contentRect.Y);
            target.Render(translated, new RenderOptions(Color.Transparent));
            cache.Placeholder = target;
            return target;
        }

        /// <summary>
        /// Covers the visible part of a missing tile with a stretched nearest-neighbour copy of the
        /// placeholder.
        /// </summary>
        private void DrawPlaceholder(
            LayerCache cache,
            DisplayList content,
            Bitmap group,
            Rect extent,
            Rect contentRect,
            Rect contentVisible,
            Rect tileRect,
            Point scroll,
            double scale,
            int pixelWidth,
            int pixelHeight,
            int tileSize)
        {
            Rect region = tileRect.Intersect(contentVisible);
            if (region.IsEmpty)
            {
                return;
            }

            BitmapRenderTarget proxy = EnsurePlaceholder(
                cache, content, contentRect, scale, pixelWidth, pixelHeight, tileSize);

            // Each destination edge is rounded on its own, so neighbouring regions share edge
            // values. A region that rounds to zero width or height is skipped.
            int destX = (int)Math.Round((region.X - scroll.X - extent.X) * scale);
            int destY = (int)Math.Round((region.Y - scroll.Y - extent.Y) * scale);
            int destRight = (int)Math.Round((region.Right - scroll.X - extent.X) * scale);
            int destBottom = (int)Math.Round((region.Bottom - scroll.Y - extent.Y) * scale);
            if (destRight <= destX || destBottom <= destY)
            {
                return;
            }

            // Nearest-neighbour sampling of the low-resolution proxy, starting at the centre of the first
            // destination pixel.
            double proxyScale = proxy.Scale;
            double sampleX = (scroll.X + extent.X + ((destX + 0.5) / scale) - contentRect.X) * proxyScale;
            double sampleY = (scroll.Y + extent.Y + ((destY + 0.5) / scale) - contentRect.Y) * proxyScale;
            // Each destination pixel advances proxyScale / scale proxy pixels. For scale 2 and
            // proxy scale 0.064 that is 0.032, so one proxy pixel spans about 31 group pixels.
            BlitScaledNearest(
                group,
                proxy.Bitmap,
                destX,
                destY,
                destRight - destX,
                destBottom - destY,
                sampleX,
                sampleY,
                proxyScale / scale,
                proxyScale / scale,
                1f,
                null);
        }

        /// <summary>
        /// Uses the same origin and trimmed-size math as GetOrRasterizeTile, but in logical units.
        /// This lets visibility and placeholder tests work for tiles that were never rasterized.
        /// </summary>
        private static Rect TileLogicalRect(
            Rect contentRect,
            double scale,
            int tileSize,
            int tx,
            int ty,
            int pixelWidth,
            int pixelHeight)
        {
            float originX = contentRect.X + (float)(tx * tileSize / scale);
            float originY = contentRect.Y + (float)(ty * tileSize / scale);
            int tileWidth = Math.Min(tileSize, pixelWidth - tx * tileSize);
            int tileHeight = Math.Min(tileSize, pixelHeight - ty * tileSize);
            return new Rect(
                originX,
                originY,
                (float)(tileWidth / scale),
                (float)(tileHeight / scale));
        }

        private Rect ExpandForPreRender(
            Rect contentVisible,
            Rect contentRect,
            double scale,
            int tileSize,
            Point direction)
        {
            // The margin is PreRenderTiles tiles converted to logical units. Example: one
            // 256-pixel tile at scale 2 is 128 units on each side, and 256 on the scrolling side.
            float margin = (float)(Math.Max(0, _options.PreRenderTiles) * tileSize / scale);
            float left = contentVisible.Left - margin;
            float top = contentVisible.Top - margin;
            float right = contentVisible.Right + margin;
            float bottom = contentVisible.Bottom + margin;

            // The edge the content scrolls towards gets a second margin.
            if (direction.X > 0f)
            {
                right += margin;
            }
            else if (direction.X < 0f)
            {
                left -= margin;
            }

            if (direction.Y > 0f)
            {
                bottom += margin;
            }
            else if (direction.Y < 0f)
            {
                top -= margin;
            }

            // Clamped to the content rect, so the margin never reaches beyond the content.
            return Rect.FromLTRB(left, top, right, bottom).Intersect(contentRect);
        }

        /// <summary>
        /// Positive components mean the scroll offset grew since this layer was last drawn.
        /// </summary>
        private Point GetScrollDirection(LayerId id, Point scroll)
        {
            if (!_lastScroll.TryGetValue(id, out Point last))
            {
                return Point.Zero;
            }

            return new Point(scroll.X - last.X, scroll.Y - last.Y);
        }

        /// <summary>
        /// Disposes and removes each tile whose index lies outside the keep region. It uses the
        /// same floor-based index range as DrawTiled.
        /// </summary>
        private static void EvictTiles(LayerCache cache, Rect contentRect, double scale, Rect keep, int tileSize)
        {
            if (cache.Tiles == null || cache.Tiles.Count == 0)
            {
                return;
            }

            int minX = Math.Max(0, (int)Math.Floor((keep.X - contentRect.X) * scale / tileSize));
            // Upper bounds are not clamped to the tile count, because indices past the content
            // never exist in the dictionary.
            int maxX = (int)Math.Floor((keep.Right - contentRect.X) * scale / tileSize);
            int minY = Math.Max(0, (int)Math.Floor((keep.Y - contentRect.Y) * scale / tileSize));
            int maxY = (int)Math.Floor((keep.Bottom - contentRect.Y) * scale / tileSize);

            // Keys are gathered first and removed afterwards, so the dictionary is not modified
            // while it is being enumerated.
            List<long>? evict = null;
            foreach (KeyValuePair<long, TileRender> pair in cache.Tiles)
            {
                TileRender tile = pair.Value;
                if (tile.IndexX < minX || tile.IndexX > maxX || tile.IndexY < minY || tile.IndexY > maxY)
                {
                    (evict ??= new List<long>()).Add(pair.Key);
                }
            }

            if (evict == null)
            {
                return;
            }

            for (int i = 0; i < evict.Count; i++)
            {
                long key = evict[i];
                if (cache.Tiles.TryGetValue(key, out TileRender? tile))
                {
                    tile.Target.Dispose();
                    cache.Tiles.Remove(key);
                }
            }
        }

        /// <summary>
        /// A zero offset returns the input list itself and skips building a wrapper.
        /// </summary>
        private static DisplayList BuildTranslatedList(DisplayList content, float dx, float dy)
        {
            if (dx == 0f && dy == 0f)
            {
                return content;
            }

            using var builder = new DrawingContext(256);
            builder.Translate(dx, dy);
            builder.DrawDisplayList(content);
            return builder.Finish();
        }

        /// <summary>
        /// Fields are nulled after disposal, so nothing disposed can still be reached through this
        /// cache.
        /// </summary>
        private void DisposeCache(LayerCache cache)
        {
            cache.Full?.Dispose();
            cache.Full = null;
            cache.Placeholder?.Dispose();
            cache.Placeholder = null;
            if (cache.Tiles != null)
            {
                foreach (TileRender tile in cache.Tiles.Values)
                {
                    tile.Target.Dispose();
                }

                cache.Tiles.Clear();
                cache.Tiles = null;
            }
        }

        // ------------------------------------------------------------------ masks

        private void ApplyMasks(LayerNode node, Bitmap group, Rect extent, double deviceScale)
        {
            // A rectangular clip needs no mask, because ComputePaintRect already cut the extent,
            // and with it the group bitmap, to that rectangle. Only rounded clips are masked here.
            if (node.Clip is RoundRect clip && !clip.IsRect)
            {
                ApplyRoundMask(group, clip, extent, deviceScale);
            }

            // An effect layer's mask is applied even when it is rectangular. When a rounded clip
            // is present as well, the two coverages multiply.
            if (node is EffectLayer effect && effect.Mask is RoundRect mask)
            {
                ApplyRoundMask(group, mask, extent, deviceScale);
            }
        }

        /// <summary>
        /// Maps the round rect into group-pixel coordinates and renders it as white coverage into a
        /// scratch target of the same size. Every group pixel is then multiplied by that coverage.
        /// </summary>
        private void ApplyRoundMask(Bitmap group, RoundRect mask, Rect extent, double scale)
        {
            // Example: a mask at x 30 with extent.X 10 and scale 2 starts at group pixel x 40.
            var local = new Rect(
                (mask.Rect.X - extent.X) * (float)scale,
                (mask.Rect.Y - extent.Y) * (float)scale,
                mask.Rect.Width * (float)scale,
                mask.Rect.Height * (float)scale);
            // A mask with no area hides the whole group.
            if (local.IsEmpty)
            {
                group.Clear(Color.Transparent);
                return;
            }

            var localMask = new RoundRect(
                local,
                ScaleSize(mask.TopLeft, scale),
                ScaleSize(mask.TopRight, scale),
                ScaleSize(mask.BottomRight, scale),
                ScaleSize(mask.BottomLeft, scale));

            DisplayList coverage;
            using (var builder = new DrawingContext(256))
            {
                var paint = new Paint(Color.White);
                builder.FillRoundRect(localMask, paint);
                coverage = builder.Finish();
            }

            // Scale is 1.0 because the mask geometry is already in group pixels. The scratch
            // target is disposed when the method ends.
            using var coverageTarget = (BitmapRenderTarget)_backend.CreateOffscreenTarget(group.Size, 1.0);
            coverageTarget.Render(coverage, new RenderOptions(Color.Transparent));
            Bitmap coverageBitmap = coverageTarget.Bitmap;
            for (int row = 0; row < group.Height; row++)
            {
                Span<byte> destination = group.GetRow(row);
                ReadOnlySpan<byte> source = coverageBitmap.GetRow(row);
                for (int x = 0; x < group.Width; x++)
                {
                    int offset = x * 4;
                    // Only the coverage alpha is read, and fully covered pixels are left
                    // unchanged.
                    int coverageAlpha = source[offset + 3];
                    if (coverageAlpha == 255)
                    {
                        continue;
                    }

                    // All four channels are scaled alike, which keeps premultiplied color
                    // consistent, and +127 rounds to nearest. Example: 200 with coverage 128 gives
                    // (25600 + 127) / 255 = 100.
                    destination[offset + 0] = (byte)((destination[offset + 0] * coverageAlpha + 127) / 255);
                    destination[offset + 1] = (byte)((destination[offset + 1] * coverageAlpha + 127) / 255);
                    destination[offset + 2] = (byte)((destination[offset + 2] * coverageAlpha + 127) / 255);
                    destination[offset + 3] = (byte)((destination[offset + 3] * coverageAlpha + 127) / 255);
                }
            }

            // Called after direct row writes, as the other pixel helpers do.
            group.Invalidate();
        }

        private static Size ScaleSize(Size size, double scale)
        {
            return new Size((float)(size.Width * scale), (float)(size.Height * scale));
        }

        // ------------------------------------------------------------------ fallback

        private bool NeedsFallback(LayerNode node, double accumulatedScale, double frameScale)
        {
            // Returns true as soon as any node in the subtree has a transform other than scale and
            // translation, a non-finite value, or a non-positive or non-uniform scale. The same
            // holds for a backdrop layer, a surface layer with a live Surface, an effect with a
            // filter or a blend mode other than SourceOver, and a group bitmap over
            // MaxGroupPixels.
            Matrix3x2 t = node.Props.Transform;
            if (!t.IsScaleTranslate())
            {
                return true;
            }

            float sx = t.M11;
            float sy = t.M22;
            if (!IsFinite(sx) || !IsFinite(sy) || !IsFinite(t.M31) || !IsFinite(t.M32))
            {
                return true;
            }

            // The negated comparison also catches a NaN scale. Requiring a uniform scale lets
            // RenderGroup use M11 alone.
            if (!(sx > 0f) || sx != sy)
            {
                return true;
            }

            // Product of M11 along the path from the root, the same factor RenderGroup multiplies
            // into the frame scale.
            double totalScale = accumulatedScale * sx;

            if (node is BackdropLayer)
            {
                return true;
            }

            if (node is SurfaceLayer { Surface: not null })
            {
                return true;
            }

            if (node is EffectLayer effect)
            {
                if (effect.Filter is not null || effect.BlendMode != BlendMode.SourceOver)
                {
                    return true;
                }
            }

            // Group bitmaps are pixel-capped (huge scenes flatten through the direct backend instead);
            // computing the extent here reuses the same memoized traversal the pass itself needs.
            Rect paintExtent = ComputePaintRect(node, 0);
            if (!paintExtent.IsEmpty)
            {
                // Computed in doubles with Math.Ceiling, so huge extents cannot overflow int
                // before the comparison.
                double pixelWidth = Math.Ceiling(paintExtent.Width * frameScale * totalScale);
                double pixelHeight = Math.Ceiling(paintExtent.Height * frameScale * totalScale);
                if (pixelWidth * pixelHeight > _options.MaxGroupPixels)
                {
                    return true;
                }
            }

            for (int i = 0; i < node.Children.Count; i++)
            {
                if (NeedsFallback(node.Children[i], totalScale, frameScale))
                {
                    return true;
                }
            }

            return false;
        }

        private void RenderFlattened(SceneFrame frame, Bitmap target, Color clearColor, PixelRect? clip)
        {
            if (target.Size.IsEmpty)
            {
                return;
            }

            // The whole tree becomes one display list, rendered at frame scale into an offscreen
            // target filled with the clear color first.
            DisplayList list = SceneFlattener.Flatten(frame.Root);
            var fallback = (BitmapRenderTarget)_backend.CreateOffscreenTarget(target.Size, frame.Scale);
            try
            {
                fallback.Render(list, new RenderOptions(clearColor));
                Bitmap source = fallback.Bitmap;
                // Without damage, the whole rendered result replaces the target.
                if (!clip.HasValue)
                {
                    fallback.Bitmap.CopyTo(target);
                    return;
                }

                // Only the damaged rows and columns are copied, so pixels outside the damage keep
                // their previous content.
                PixelRect region = clip.Value.Intersect(new PixelRect(0, 0, target.Width, target.Height));
                if (region.IsEmpty)
                {
                    return;
                }

                // Index of the red byte: 2 in Bgra8888, 0 otherwise. Matching layouts copy row
                // spans directly; different layouts swap red and blue per pixel. Example: a BGRA
                // source into an RGBA target gives destination[0] = source[2] and destination[2] =
                // source[0].
                int sourceRed = source.Format == PixelFormat.Bgra8888 ? 2 : 0;
                int destinationRed = target.Format == PixelFormat.Bgra8888 ? 2 : 0;
                for (int y = region.Y; y < region.Bottom; y++)
                {
                    ReadOnlySpan<byte> sourceRow = source.GetRow(y);
                    ReadOnlySpan<byte> source4 = sourceRow.Slice(region.X * 4, region.Width * 4);
                    Span<byte> destination = target.GetRow(y).Slice(region.X * 4, region.Width * 4);
                    if (sourceRed == destinationRed)
                    {
                        source4.CopyTo(destination);
                        continue;
                    }

                    for (int i = 0; i < source4.Length; i += 4)
                    {
                        destination[i + destinationRed] = source4[i + sourceRed];
                        destination[i + 1] = source4[i + 1];
                        destination[i + 2 - destinationRed] = source4[i + 2 - sourceRed];
                        destination[i + 3] = source4[i + 3];
                    }
                }

                target.Invalidate();
            }
            finally
            {
                // The offscreen target is disposed even when rendering or copying throws.
                fallback?.Dispose();
            }
        }

        // ------------------------------------------------------------------ pixel helpers

        private static void ClearRect(Bitmap target, PixelRect rect, Color color)
        {
            // The fill is written premultiplied: with components in 0..1, color (1, 0, 0, 0.5)
            // becomes red 128 and alpha 128. Bgra8888 targets take blue first.
            PixelRect region = rect.Intersect(new PixelRect(0, 0, target.Width, target.Height));
            if (region.IsEmpty)
            {
                return;
            }

            byte a = ToByte(color.A);
            byte premultipliedR = ToByte(color.R * color.A);
            byte premultipliedG = ToByte(color.G * color.A);
            byte premultipliedB = ToByte(color.B * color.A);
            bool bgra = target.Format == PixelFormat.Bgra8888;
            byte firstChannel = bgra ? premultipliedB : premultipliedR;
            byte lastChannel = bgra ? premultipliedR : premultipliedB;

            for (int y = region.Y; y < region.Bottom; y++)
            {
                Span<byte> row = target.GetRow(y).Slice(region.X * 4, region.Width * 4);
                for (int i = 0; i < row.Length; i += 4)
                {
                    row[i] = firstChannel;
                    row[i + 1] = premultipliedG;
                    row[i + 2] = lastChannel;
                    row[i + 3] = a;
                }
            }

            target.Invalidate();
        }

        private static void BlitScaledNearest(
            Bitmap destination,
            Bitmap source,
            int destX,
            int destY,
            int destWidth,
            int destHeight,
            double sourceX,
            double sourceY,
            double stepX,
            double stepY,
            float opacity,
            PixelRect? clip)
        {
            // Samples the source at sourceX/sourceY, advancing stepX/stepY per destination pixel,
            // and clamps sample coordinates to the source edges. Each row is then blended with
            // BlendRow.
            if (opacity <= 0f || destWidth <= 0 || destHeight <= 0 || source.Width <= 0 || source.Height <= 0)
            {
                return;
            }

            // Opacity above 1 is treated as 1.
            if (opacity > 1f)
            {
                opacity = 1f;
            }

            PixelRect region = new PixelRect(destX, destY, destWidth, destHeight)
                .Intersect(new PixelRect(0, 0, destination.Width, destination.Height));
            if (clip.HasValue)
            {
                region = region.Intersect(clip.Value);
            }

            if (region.IsEmpty)
            {
                return;
            }

            int sourceRed = source.Format == PixelFormat.Bgra8888 ? 2 : 0;
            int destinationRed = destination.Format == PixelFormat.Bgra8888 ? 2 : 0;
            int width = region.Width;
            // One scratch row per call. Samples keep the source's channel order, and BlendRow
            // reconciles the two layouts.
            var sampled = new byte[width * 4];

            for (int y = region.Y; y < region.Bottom; y++)
            {
                double localY = sourceY + ((y - destY) * stepY);
                int sY = localY <= 0.0 ? 0 : localY >= source.Height ? source.Height - 1 : (int)Math.Floor(localY);
                ReadOnlySpan<byte> sourceRow = source.GetRow(sY);
                for (int x = 0; x < width; x++)
                {
                    // Sampling starts from the clipped region's left edge, so clipping does not
                    // shift the image.
                    double localX = sourceX + ((region.X - destX + x) * stepX);
                    // Coordinates at or below 0 take the first pixel and those at or past the
                    // width take the last, so sampling stays inside the source.
                    int sX = localX <= 0.0 ? 0 : localX >= source.Width ? source.Width - 1 : (int)Math.Floor(localX);
                    int sourceOffset = sX * 4;
                    int offset = x * 4;
                    sampled[offset] = sourceRow[sourceOffset];
                    sampled[offset + 1] = sourceRow[sourceOffset + 1];
                    sampled[offset + 2] = sourceRow[sourceOffset + 2];
                    sampled[offset + 3] = sourceRow[sourceOffset + 3];
                }

                Span<byte> destinationRow = destination.GetRow(y).Slice(region.X * 4, width * 4);
                BlendRow(destinationRow, sampled, opacity, sourceRed, destinationRed);
            }

            destination.Invalidate();
        }

        private static void Blit(Bitmap destination, Bitmap source, int destX, int destY, float opacity, PixelRect? clip)
        {
            // Copies source into destination at an integer offset with source-over blending. It
            // writes only where the source, the destination bounds and the optional clip overlap.
            if (opacity <= 0f || source.Width <= 0 || source.Height <= 0)
            {
                return;
            }

            if (opacity > 1f)
            {
                opacity = 1f;
            }

            var bounds = new PixelRect(destX, destY, source.Width, source.Height);
            PixelRect region = bounds.Intersect(new PixelRect(0, 0, destination.Width, destination.Height));
            if (clip.HasValue)
            {
                region = region.Intersect(clip.Value);
            }

            if (region.IsEmpty)
            {
                return;
            }

            int sourceRed = source.Format == PixelFormat.Bgra8888 ? 2 : 0;
            int destinationRed = destination.Format == PixelFormat.Bgra8888 ? 2 : 0;
            // Where the destination cuts off the left edge, reading starts that many pixels into
            // each source row; for example destX -3 starts at source column 3.
            int sourceOffsetX = region.X - destX;
            int width = region.Width;

            for (int y = region.Y; y < region.Bottom; y++)
            {
                int sourceY = y - destY;
                ReadOnlySpan<byte> sourceRow = source.GetRow(sourceY).Slice(sourceOffsetX * 4, width * 4);
                Span<byte> destinationRow = destination.GetRow(y).Slice(region.X * 4, width * 4);
                BlendRow(destinationRow, sourceRow, opacity, sourceRed, destinationRed);
            }

            destination.Invalidate();
        }

        /// <summary>Source-over blend of one row; channel offsets allow writing into RGBA or BGRA destinations.</summary>
        private static void BlendRow(Span<byte> destination, ReadOnlySpan<byte> source, float opacity, int sourceRed, int destinationRed)
        {
            // sourceRawRed and destinationRawRed hold the index of the channel at the other end
            // from red. When the layouts differ, red and blue trade places through these indices.
            int sourceRawRed = 2 - sourceRed;
            int destinationRawRed = 2 - destinationRed;

            for (int i = 0; i < source.Length; i += 4)
            {
                float sourceAlpha = source[i + 3] * InverseByte;
                // An opaque source at full opacity is copied outright.
                if (opacity >= 1f && sourceAlpha >= 1f)
                {
                    destination[i + destinationRed] = source[i + sourceRed];
                    destination[i + 1] = source[i + 1];
                    destination[i + destinationRawRed] = source[i + sourceRawRed];
                    destination[i + 3] = 255;
                    continue;
                }

                float opacity01 = opacity;
                if (opacity01 <= 0f)
                {
                    continue;
                }

                // Premultiplied source-over: each channel becomes source times opacity plus
                // destination times (1 - alpha * opacity). Example: source red 100 with alpha 128
                // at opacity 0.5 over destination 200 gives 0.196 + 0.784 * 0.749 ≈ 0.783, written
                // as 200.
                float sourceRedValue = source[i + sourceRed] * InverseByte * opacity01;
                float sourceGreen = source[i + 1] * InverseByte * opacity01;
                float sourceBlue = source[i + sourceRawRed] * InverseByte * opacity01;
                float alpha = sourceAlpha * opacity01;
                float inverse = 1f - alpha;

                destination[i + destinationRed] = ToByte(sourceRedValue + (destination[i + destinationRed] * InverseByte * inverse));
                destination[i + 1] = ToByte(sourceGreen + (destination[i + 1] * InverseByte * inverse));
                destination[i + destinationRawRed] = ToByte(sourceBlue + (destination[i + destinationRawRed] * InverseByte * inverse));
                destination[i + 3] = ToByte(alpha + (destination[i + 3] * InverseByte * inverse));
            }
        }

        /// <summary>
        /// Clamps to 0..1, scales to 0..255, and rounds half up by adding 0.5 and truncating: 0.5
        /// gives 128.
        /// </summary>
        private static byte ToByte(float value) => (byte)(Math.Max(0f, Math.Min(1f, value)) * 255f + 0.5f);

        /// <summary>
        /// NaN opacity is treated as fully opaque; other values are clamped to 0..1.
        /// </summary>
        private static float ClampOpacity(float value)
        {
            if (float.IsNaN(value))
            {
                return 1f;
            }

            return value <= 0f ? 0f : value >= 1f ? 1f : value;
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>
        /// NaN, zero and negative lengths give 0, values at or above int.MaxValue saturate, and the
        /// rest round up: 100.2 gives 101.
        /// </summary>
        private static int PixelLength(double value) => !(value > 0.0) ? 0 : value >= int.MaxValue ? int.MaxValue : (int)Math.Ceiling(value);

        private void ResetFrameCounters()
        {
            _layersComposited = 0;
            _layersRasterized = 0;
            _cacheHits = 0;
            _tilesRasterized = 0;
            _tilesMissing = 0;
            _usedFallback = false;
            // The paint-rect memo is keyed by node reference, so it is emptied each frame to
            // recompute extents from the current node properties.
            _paintRects.Clear();
        }

        private void EvictUnusedLayers()
        {
            // When both dictionaries are empty, there is nothing to evict.
            if (_cache.Count == 0 && _lastScroll.Count == 0)
            {
                return;
            }

            List<LayerId>? dead = null;
            foreach (KeyValuePair<LayerId, LayerCache> pair in _cache)
            {
                // A cache not stamped with the current serial was not drawn this frame. Invalidate
                // disposes it along with its scroll history.
                if (pair.Value.LastUsedFrame != _frameSerial)
                {
                    (dead ??= new List<LayerId>()).Add(pair.Key);
                }
            }

            if (dead != null)
            {
                for (int i = 0; i < dead.Count; i++)
                {
                    Invalidate(dead[i]);
                }
            }

            // Scroll history without a cache is dropped as well, so no entry outlives its layer's
            // cache.
            List<LayerId>? staleScrolls = null;
            foreach (LayerId id in _lastScroll.Keys)
            {
                if (!_cache.ContainsKey(id))
                {
                    (staleScrolls ??= new List<LayerId>()).Add(id);
                }
            }

            if (staleScrolls != null)
            {
                for (int i = 0; i < staleScrolls.Count; i++)
                {
                    _lastScroll.Remove(staleScrolls[i]);
                }
            }
        }

        private CompositorFrameStats CreateStats()
        {
            return new CompositorFrameStats(
                _layersComposited,
                _layersRasterized,
                _cacheHits,
                _tilesRasterized,
                _tilesMissing,
                _usedFallback);
        }

        /// <summary>
        /// Per-layer cache. Content, Bounds, Scale, Format and Tiled form the key GetOrCreateCache
        /// compares. Full is used when the content is untiled, Tiles (keyed by TileKey) and
        /// Placeholder when it is tiled, and LastUsedFrame drives eviction.
        /// </summary>
        private sealed class LayerCache
        {
            public DisplayList Content = DisplayList.Empty;
            public Rect Bounds;
            public double Scale;
            public PixelFormat Format;
            public bool Tiled;
            public BitmapRenderTarget? Full;
            public Dictionary<long, TileRender>? Tiles;
            public BitmapRenderTarget? Placeholder;
            public long LastUsedFrame;
        }

        /// <summary>
        /// One rasterized tile: its render target, its logical top-left in content coordinates
        /// (used for blitting), and its column and row indices (used by EvictTiles).
        /// </summary>
        private sealed class TileRender
        {
            public TileRender(BitmapRenderTarget target, float originX, float originY, int indexX, int indexY)
            {
                Target = target;
                OriginX = originX;
                OriginY = originY;
                IndexX = indexX;
                IndexY = indexY;
            }

            public BitmapRenderTarget Target { get; }

            public float OriginX { get; }

            public float OriginY { get; }

            public int IndexX { get; }

            public int IndexY { get; }
        }

        /// <summary>
        /// A group bitmap together with the extent it covers; whoever receives it disposes the
        /// bitmap after blitting.
        /// </summary>
        private sealed class RenderedLayer
        {
            public RenderedLayer(Bitmap bitmap, Rect extent)
            {
                Bitmap = bitmap;
                Extent = extent;
            }

            public Bitmap Bitmap { get; }

            public Rect Extent { get; }
        }
    }
}
