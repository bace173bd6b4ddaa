namespace JalleDor.Render.Compositing;

/// <summary>
/// Tuning knobs for the compositor. Tiled rasterization caps per-allocation pixels and streams
/// subtree content into a small number of tile textures during a pre-render pass.
/// </summary>
public sealed class CompositorOptions
{
    /// <summary>
    /// Tile edge length, in device pixels. A group bigger than a tile is split into a grid of
    /// <c>ceil(W/tile) x ceil(H/tile)</c> textures whose sizes are each &lt;= TileSize. Default 256
    /// keeps each tile at 64K pixels (~256 KB RGBA).
    /// </summary>
    public int TileSize { get; set; } = 256;

    /// <summary>
    /// Visible-tile prefetch band per axis. Zero renders only overlapping tiles.
    /// </summary>
    public int PreRenderTiles { get; set; } = 1;

    /// <summary>
    /// Cap on tiles rasterized per frame. When the visible region needs more, only the first
    /// N (in tile-grid row-major order: top-left, ...) are rasterized; the rest count as misses
    /// and can be filled next frame on a still image.
    /// </summary>
    public int MaxTilesPerFrame { get; set; } = 64;

    /// <summary>
    /// Whether large groups are tiled.
    /// </summary>
    public bool EnableTiling { get; set; } = true;

    /// <summary>
    /// Pixel threshold of a group surface above which the group tiles rather than
    /// allocating one giant texture.
    /// </summary>
    public int TilingThresholdPixels { get; set; } = 262144;

    /// <summary>
    /// Tiling is profitable only when a group is noticeably larger than the viewport it
    /// composites from. When <c>group.Bounds &lt;= viewport * factor</c> the single-texture
    /// path wins. Factor of 4 corresponds to a group whose bounding area is &lt;= 4x the
    /// viewport area. The group only becomes tileable once the group dwarfs the viewport
    /// markedly.
    /// </summary>
    public int TilingViewportFactor { get; set; } = 4;

    /// <summary>
    /// Largest raster target, in pixels, one composite group may record.
    /// </summary>
    public long MaxGroupPixels { get; set; } = 8192L * 8192;
}

/// <summary>
/// One frame's worth of <c>Present</c> outcome, useful for diagnostics
/// and tests.
/// </summary>
public sealed class CompositorFrameStats
{
    /// <summary>
    /// An immutable snapshot of one Present call; every value is fixed at construction.
    /// </summary>
    public CompositorFrameStats(
        int layersComposited,
        int layersRasterized,
        int cacheHits,
        int tilesRasterized,
        int tilesMissing,
        bool usedFlattenFallback)
    {
        LayersComposited = layersComposited;
        LayersRasterized = layersRasterized;
        CacheHits = cacheHits;
        TilesRasterized = tilesRasterized;
        // Visible tiles past MaxTilesPerFrame are counted here rather than in TilesRasterized.
        TilesMissing = tilesMissing;
        UsedFlattenFallback = usedFlattenFallback;
    }

    public int LayersComposited { get; }
    public int LayersRasterized { get; }
    public int CacheHits { get; }
    public int TilesRasterized { get; }
    public int TilesMissing { get; }
    public bool UsedFlattenFallback { get; }
}
