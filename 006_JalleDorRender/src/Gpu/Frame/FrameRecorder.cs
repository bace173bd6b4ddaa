/*
 * Replays a display list's draw commands into a frame graph of GPU quad instances and draw ops,
 * while keeping a current transform and clip with a save stack. Shapes the quad shaders can
 * evaluate directly become single instances: axis-aligned rects, round rects, rings, shadows,
 * images and analytic clip shapes. Other geometry is flattened, rasterized on the CPU into atlas
 * masks and drawn as mask quads. Every instance goes through Emit, which uploads a clip mask when
 * one is needed, picks a pipeline, and either merges the instance into a recent compatible draw op
 * or groups advanced-blend draws behind one destination copy. Ordinary, filter and perspective
 * layers and backdrop filters redirect recording into offscreen targets that are composited back
 * when popped. Record drives one frame: it resets the per-frame budgets and pools, replays the
 * list, closes open layers and releases buffers.
 */
using System.Buffers;
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Interop;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;
using JalleDor.Render.Gpu.Atlas;
using JalleDor.Render.Raster;
using JalleDor.Render.Rhi;
using ImagePlan = JalleDor.Render.Raster.ImagePlan;

namespace JalleDor.Render.Gpu.Frame;

/// <summary>
/// Replays a DisplayList into the FrameGraph. Geometry the quad shaders cannot express
/// is flattened through the active device-space matrix and rasterized into atlas masks;
/// unsupported operations are reported and skipped.
/// </summary>
internal sealed partial class FrameRecorder
{
    /// <summary>
    /// Nesting depth of recorded DisplayLists (main content plus child tiles).
    /// </summary>
    public const int MaxNestingDepth = 256;

    /// <summary>
    /// Draw commands applied in one frame, nested display lists included.
    /// </summary>
    public const long MaxCommandsPerFrame = 4194304;

    /// <summary>
    /// Offscreen layers that may be open at the same time.
    /// </summary>
    public const int MaxLayerDepth = 32;

    /// <summary>
    /// Rasterizer work allowed per frame, in rasterized pixel operations.
    /// </summary>
    public const long MaxWorkPerFrame = 1L << 30;

    /// <summary>
    /// Source pixels times samples accumulated by the instances of one frame.
    /// </summary>
    public const long MaxInstancePixelsPerFrame = 1L << 34;

    /// <summary>
    /// Draw instances per frame across the graph's main and perspective batches.
    /// </summary>
    public const int MaxInstancesPerFrame = 1_048_576;

    // Draws sharing one destination copy.
    private const int MaxDstGroup = 64;

    // Ops searched backwards for a batch to merge into.
    private const int LookbackWindow = 16;

    /// <summary>
    /// Largest clip mask, counted in floats, that comes from s_clipMaskPool; RentClipMaskBuffer
    /// allocates larger requests exactly. The pool is also created with this as its maximum array
    /// length.
    /// </summary>
    private const int MaxPooledClipMaskFloats = 4194304;
    /// <summary>
    /// Capacity of _nestedRoundClips; when it is full, TryClipNestedRoundRect removes the entry
    /// with the smallest LastUsed before adding a new one.
    /// </summary>
    private const int MaxCachedNestedClips = 16;
    /// <summary>
    /// Frames a nested clip entry may stay unused before Record drops it. For example, an entry
    /// last used in frame 10 survives the start of frame 18 (18 - 10 = 8) and is removed at the
    /// start of frame 19 (9 &gt; 8).
    /// </summary>
    private const int NestedClipEvictFrames = 8;

    /// <summary>
    /// Receives every coverage mask rasterized on the CPU: path, clip, nested clip, glyph and
    /// shadow masks all go through this atlas.
    /// </summary>
    private readonly MaskAtlas _atlas;
    /// <summary>
    /// Gives each gradient a lookup row on an atlas page; SetPaint falls back to a flat colour when
    /// no row is available.
    /// </summary>
    private readonly GradientLuts _luts;
    private readonly GlyphCache _glyphCache;
    /// <summary>
    /// Maps a path, stroke, fractional transform, local area and AA flag to an atlas slot, so
    /// PathMask can skip rasterizing a repeated path.
    /// </summary>
    private readonly PathMaskCache _pathCache;
    // Once-per-frame deduplication wrapper over _degradedSink, which stays the raw handler.
    private readonly Action<string>? _degraded;
    /// <summary>
    /// Raw handler given to the constructor. Only ReportOnce calls it, so every report passes
    /// through the per-frame deduplication.
    /// </summary>
    private readonly Action<string>? _degradedSink;
    /// <summary>
    /// Both rasterizers are built on the same _rasterizer instance, whose Work counter OverBudget
    /// compares with the frame budget.
    /// </summary>
    private readonly GlyphRasterizer _glyphRasterizer;
    private readonly ShadowRasterizer _shadows;

    /// <summary>
    /// One-entry cache of the colour tables of the last face DrawGlyphRun saw, compared by
    /// reference. Record clears it at frame end.
    /// </summary>
    private FontFace? _lastColorFace;
    private ColorGlyphTables? _lastColorTables;
    /// <summary>
    /// Key and result of the last glyph bucket lookup. DrawGlyphRun reuses _lastGlyphBucket only
    /// while the face, variation, size bucket, style and bold bucket all match.
    /// </summary>
    private FontFace? _lastGlyphFace;
    private FontVariation _lastGlyphVariation;
    private int _lastGlyphSizeBucket;
    private GlyphStyle _lastGlyphStyle;
    private int _lastGlyphBoldBucket;
    private GlyphCache.FaceFastBucket? _lastGlyphBucket;

    // Per-frame pool of clip records, reset at frame start.
    private readonly List<ClipInfo> _clipPool = new();
    /// <summary>
    /// Number of _clipPool entries handed out this frame. Entries at or above this index are free
    /// for RentClip to reset and reuse.
    /// </summary>
    private int _clipPoolUsed;

    // Scratch buffer for the outer clip coverage of nested round clips, reused across
    // frames while it is large enough and released at frame end.
    private float[]? _outerClipScratch;
    /// <summary>
    /// True when _outerClipScratch came from s_clipMaskPool and has to be returned there; false for
    /// an exact allocation above the pool limit.
    /// </summary>
    private bool _outerClipScratchPooled;

    // The filtered backdrop, reused while neither the device scale nor anything beneath
    // it changes: the filter is compared by value, and the input region must still
    // contain this frame's. Invalidated at frame start; draws onto the main target mark
    // the region dirty.
    private Filter? _cachedBackdropFilter;
    /// <summary>
    /// Device scale at which the cached backdrop was filtered. DrawBackdrop compares it exactly
    /// with ctm.M11 and ctm.M22.
    /// </summary>
    private float _cachedBackdropSx;
    private float _cachedBackdropSy;
    /// <summary>
    /// Region of the current target that was copied and filtered for the cached backdrop. A later
    /// backdrop reuses the cache only if its input lies inside this region.
    /// </summary>
    private PixelRect _cachedBackdropInput;
    /// <summary>
    /// Target holding the filtered backdrop. While it is non-null, Emit tracks draws onto the main
    /// target in _dirtySinceBackdrop, and DrawGlyphRun stops chaining glyph draws.
    /// </summary>
    private FrameTarget? _cachedBackdropTarget;
    private FusedLayerTail _cachedBackdropTail;
    /// <summary>
    /// Union of the bounds drawn on the main target since the backdrop was cached. Reuse needs this
    /// to be empty or disjoint from the new input region.
    /// </summary>
    private PixelRect _dirtySinceBackdrop;

    internal const float MaxCachedGlyphSize = 128f;

    internal const int MaxGlyphMaskPixels = 65536;

    /// <summary>
    /// Set at the start of Record and reset to null at its end; no method may touch it between
    /// frames.
    /// </summary>
    private FrameGraph _graph = null!;
    /// <summary>
    /// Target now being recorded into. It starts as the graph's main target, switches to a layer
    /// target on an offscreen push, and returns to the parent on pop.
    /// </summary>
    private FrameTarget _target = null!;
    /// <summary>
    /// Device rect of the surface being drawn. It starts as the main target rect and is replaced by
    /// the plane rect inside a perspective layer until the pop restores it.
    /// </summary>
    private PixelRect _window;
    /// <summary>
    /// Current transform and clip. Save, PushLayer and PushPerspectiveLayer push it onto _stack;
    /// Restore and PopLayer pop it.
    /// </summary>
    private State _state;
    private readonly Stack<State> _stack = [];

    // Open layers with the draw-group state at their push.
    private readonly Stack<LayerFrame> _layers = [];
    /// <summary>
    /// Free list of LayerFrame objects. PopLayer returns frames here after Reset, and
    /// RentLayerFrame takes from it before allocating.
    /// </summary>
    private readonly Stack<LayerFrame> _freeLayerFrames = [];
    /// <summary>
    /// Frame number passed to Record. It stamps atlas slot touches, clip slot uploads and the
    /// LastUsed ages of cached entries.
    /// </summary>
    private long _frame;

    /// <summary>
    /// Current Replay recursion depth through DrawDisplayList, checked against MaxNestingDepth.
    /// </summary>
    private int _depth;

    // Live offscreen layer count against MaxLayerDepth.
    private int _layerDepth;
    /// <summary>
    /// Commands left this frame. Replay decrements it once per command, so nested lists draw from
    /// the same budget.
    /// </summary>
    private long _commandBudget;
    /// <summary>
    /// Rasterizer work limit for this frame: RasterContext.WorkBudgetOverride when set, else
    /// MaxWorkPerFrame.
    /// </summary>
    private long _workBudget;
    /// <summary>
    /// Sum over the frame of instance bound areas. Filter passes count their area times the samples
    /// each pixel reads.
    /// </summary>
    private long _instancePixels;
    private bool _budgetReported;
    /// <summary>
    /// True when the main target was fully opaque when the frame started. DrawBackdrop needs this
    /// to composite an opaque filtered result with plain SrcOver.
    /// </summary>
    private bool _targetStartedOpaque;
    /// <summary>
    /// Union of main-target regions that may have lost full opacity, either through advanced blends
    /// or through backdrop edges whose input was cut short.
    /// </summary>
    private PixelRect _nonOpaqueBounds;
    /// <summary>
    /// Open destination-copy group for advanced blends. It is reset to null whenever the target
    /// changes or a copy-to-layer op is recorded, so later draws never join a group across those
    /// ops.
    /// </summary>
    private DrawFrameOp? _dstOp;
    private readonly bool _supportsFramebufferFetch;

    // Set from the backend capabilities.
    private readonly bool _supportsFusedFilterLayer;
    private readonly bool _supportsSpecializedPipelines;

    private readonly bool _supportsPerspectiveQuad;

    // Device texture limit for layer, filter, and backdrop targets.
    private readonly int _maxTextureSize;
    /// <summary>
    /// Upper bound on layer, filter and backdrop target sizes, whatever the device reports. It is
    /// also the value _maxTextureSize takes when no positive device limit is given.
    /// </summary>
    private const int MaxFilterTextureSize = 8192;

    private ImageTextures? _images;
    private GpuRenderBackend? _backend;

    // Distinct messages already reported this frame.
    private readonly HashSet<string> _reportedThisFrame = [];

    /// <summary>
    /// The one rasterizer shared by path, clip, glyph and shadow rasterization; its Work counter is
    /// reset in Record.
    /// </summary>
    private readonly Rasterizer _rasterizer = new();
    /// <summary>
    /// Polygon list for the path being rasterized now. It is cleared and refilled per call and
    /// never outlives one.
    /// </summary>
    private readonly PolyList _poly = new();
    /// <summary>
    /// Polygon list for the outer shape while TryClipNestedRoundRect builds a nested clip, so it
    /// does not collide with _poly.
    /// </summary>
    private readonly PolyList _scratch = new();
    /// <summary>
    /// Sink that writes coverage bytes straight into an atlas page's shadow buffer. PathMask resets
    /// it for each mask.
    /// </summary>
    private readonly ByteMaskSink _byteSink = new();

    /// <summary>
    /// With capabilities null, every feature flag is false and the texture limit falls back to
    /// MaxFilterTextureSize.
    /// </summary>
    public FrameRecorder(MaskAtlas atlas, GradientLuts luts, GlyphCache glyphCache,
        PathMaskCache pathCache, Action<string>? degraded, GpuCapabilities? capabilities = null)
    {
        _atlas = atlas;
        _luts = luts;
        _glyphCache = glyphCache;
        _pathCache = pathCache;
        _degradedSink = degraded;
        // Every Degrade call goes through ReportOnce when a sink exists, so a message is reported
        // at most once per frame.
        _degraded = degraded is null ? null : ReportOnce;
        _glyphRasterizer = new GlyphRasterizer(_rasterizer);
        _shadows = new ShadowRasterizer(_rasterizer, new ShadowRasterizer.MaskCache(1_048_576));
        _supportsFramebufferFetch = capabilities?.SupportsFramebufferFetch == true;
        _supportsFusedFilterLayer = capabilities?.SupportsFusedFilterLayer == true;
        _supportsSpecializedPipelines = capabilities?.SupportsSpecializedPipelines == true;
        _supportsPerspectiveQuad = capabilities?.SupportsPerspectiveQuad == true;
        // A null limit, or a limit of zero or less, becomes 8192.
        _maxTextureSize = capabilities?.MaxTextureSize is int m and > 0 ? m : MaxFilterTextureSize;
    }

    /// <summary>Path masks rasterized this frame (cache misses).</summary>
    public int PathMasksRasterized { get; private set; }

    /// <summary>Glyph masks rasterized this frame (cache misses).</summary>
    public int GlyphsRasterized { get; private set; }

    /// <summary>
    /// A clip region. A null Mask is a plain rectangle clip whose bounds are already rounded
    /// to a device rect; a non-null Mask is coverage in [0,1] over MaskRect. A valid Slot is
    /// that coverage already uploaded to the atlas. ShapeIndex, when non-negative, names the
    /// analytic clip shape in the graph, and ShapeRoundRect/ShapeCtm are the shape that
    /// produced it, which a nested clip needs to intersect with its own shape.
    /// </summary>
    private sealed class ClipInfo
    {
        /// <summary>
        /// Shared clip with default, empty bounds. It is never added to _clipPool, and RentClip
        /// returns it for every empty request, so it never owns a mask buffer.
        /// </summary>
        public static readonly ClipInfo Empty = new(default);

        public ClipInfo(PixelRect bounds, float[]? mask = null, PixelRect maskRect = default)
        {
            Bounds = bounds;
            Mask = mask;
            MaskRect = maskRect;
        }

        public PixelRect Bounds { get; private set; }
        public float[]? Mask { get; private set; }
        /// <summary>
        /// When true, Mask was rented from s_clipMaskPool, and ReturnMask gives it back on Reset or
        /// ClearReferences. Clips derived by ClipWithBounds share the buffer without owning it, so
        /// it is returned only once.
        /// </summary>
        public bool MaskOwned { get; set; }
        public PixelRect MaskRect { get; private set; }
        public AtlasSlot Slot;
        /// <summary>
        /// Frame in which Slot was uploaded or assigned; -1 means no slot. ClipSlot reuses Slot
        /// only when this equals the current frame.
        /// </summary>
        public long SlotFrame = -1;
        public int ShapeIndex = -1;
        public RoundRect ShapeRoundRect;
        public Matrix3x2 ShapeCtm;
        public bool ShapeAntiAlias;

        public bool IsEmpty => Bounds.IsEmpty;
        /// <summary>
        /// A clip has a mask either as a CPU buffer or as an atlas slot set this frame without a
        /// buffer. Clips from the nested round clip cache take the second form.
        /// </summary>
        public bool HasMask => Mask is not null || SlotFrame >= 0 && Slot.IsValid;

        /// <summary>Reinitialize a pooled instance for a new frame.</summary>
        public void Reset(PixelRect bounds, float[]? mask = null, PixelRect maskRect = default,
            bool maskOwned = false)
        {
            // Returns an owned buffer from the previous use first, so a pooled instance never
            // leaks an array when it is rebound.
            ReturnMask();
            Bounds = bounds;
            Mask = mask;
            MaskOwned = maskOwned;
            MaskRect = maskRect;
            Slot = default;
            SlotFrame = -1;
            ShapeIndex = -1;
            ShapeRoundRect = default;
            ShapeCtm = default;
            ShapeAntiAlias = false;
        }

        /// <summary>Called at frame end to drop any buffer reference the pooled instance
        /// still holds.</summary>
        public void ClearReferences()
        {
            ReturnMask();
            Slot = default;
            SlotFrame = -1;
        }

        /// <summary>
        /// Clears Mask in every case, but returns it to the pool only when this instance owns it.
        /// </summary>
        private void ReturnMask()
        {
            if (MaskOwned && Mask is not null)
                s_clipMaskPool.Return(Mask);
            Mask = null;
            MaskOwned = false;
        }
    }

    /// <summary>
    /// Draw-group state at a layer's push. <c>Parent</c> restores the target on pop.
    /// </summary>
    private sealed class LayerFrame
    {
        /// <summary>
        /// Target to restore on pop. It is recorded even for layers drawn in place, where it equals
        /// the current target.
        /// </summary>
        public FrameTarget? Parent;

        // The target the layer records into; null for a layer drawn in place.
        public FrameTarget? Layer;

        public float Opacity;
        public BlendMode BlendMode;

        /// <summary>
        /// True only when the push counted against _layerDepth; PopLayer decrements the depth only
        /// in that case.
        /// </summary>
        public bool Offscreen;

        /// <summary>
        /// Set only by PushFilterLayer: the filter, the transform it was pushed under, and the
        /// window-plus-outset limit it may read from.
        /// </summary>
        public Filter? Filter;
        public Matrix3x2 Ctm;
        public PixelRect FilterLimit;

        // Perspective layer state (3D transforms).
        public bool IsPerspective;
        public Matrix4x4 PerspectiveTransform;
        public Matrix3x2 PerspectiveOuterCtm;
        public Rect PerspectiveLocalRect;
        public float PerspectiveScale;
        public bool PerspectiveBackfaceHidden;
        public bool PerspectiveAntiAlias;

        // Window held on entering a 3D layer; restored on exit.
        public PixelRect SavedWindow;
        /// <summary>
        /// Holds up to six clipped vertices. Reset leaves the array in place, so later perspective
        /// pushes on this recycled frame reuse it.
        /// </summary>
        public PerspectiveQuadRasterizer.ClipVertex[]? PerspectiveClippedVerts;
        public int PerspectiveVertCount;
        public PixelRect PerspectiveScreenBounds;

        /// <summary>
        /// Clears everything but PerspectiveClippedVerts before the frame returns to the free list.
        /// </summary>
        public void Reset()
        {
            Parent = null;
            Layer = null;
            Opacity = 0;
            BlendMode = BlendMode.SrcOver;
            Offscreen = false;
            Filter = null;
            Ctm = default;
            FilterLimit = default;
            IsPerspective = false;
            PerspectiveTransform = default;
            PerspectiveOuterCtm = default;
            PerspectiveLocalRect = default;
            PerspectiveScale = 0;
            PerspectiveBackfaceHidden = false;
            PerspectiveAntiAlias = false;
            SavedWindow = default;
            PerspectiveVertCount = 0;
            PerspectiveScreenBounds = default;
        }
    }

    /// <summary>
    /// Immutable pair of transform and clip. With returns a new value, so states already pushed on
    /// _stack are never changed by later transforms or clips.
    /// </summary>
    private readonly struct State
    {
        public State(Matrix3x2 ctm, ClipInfo clip)
        {
            Ctm = ctm;
            Clip = clip;
        }

        public Matrix3x2 Ctm { get; }
        public ClipInfo Clip { get; }

        public State With(Matrix3x2 ctm) => new(ctm, Clip);
        public State With(ClipInfo clip) => new(Ctm, clip);
    }

    /// <summary>
    /// Bounds of the draws sharing the current destination copy; OverlapsGroup checks new draws
    /// against them.
    /// </summary>
    private readonly List<PixelRect> _dstRects = [];

    // Filter chain scratch (image DAG, resolved passes, pass targets), reused across frames.
    private readonly List<FilterImage> _filterImages = [];
    private readonly List<FilterPass> _filterPasses = [];
    private readonly List<FrameTarget?> _filterTargets = [];

    // Uploaded shadow coverage, keyed by the mask array it was made from.
    private struct ShadowSlotEntry
    {
        /// <summary>
        /// Compared with ReferenceEquals, so only the identical coverage array returned by the
        /// shadow rasterizer maps back to this slot.
        /// </summary>
        public float[] Mask;
        public AtlasSlot Slot;
        public long LastUsed;
    }

    // An uploaded nested round clip, keyed by its device rect and both shapes.
    private struct NestedRoundClipEntry
    {
        public NestedRoundClipKey Key;
        public AtlasSlot Slot;
        public long LastUsed;
    }

    /// <summary>
    /// Key for a nested round clip: the intersected device rect, the outer clip shape in
    /// device coordinates with its AA flag, and the inner shape with its transform and AA flag.
    /// </summary>
    private readonly record struct NestedRoundClipKey(
        PixelRect Rect,
        Vector4 OuterRect, Vector4 OuterRadiiX, Vector4 OuterRadiiY, float OuterAaFlag,
        RoundRect InnerShape, Matrix3x2 InnerCtm, bool InnerAa);

    private readonly List<ShadowSlotEntry> _shadowSlots = [];
    private readonly List<NestedRoundClipEntry> _nestedRoundClips = [];

    /// <summary>
    /// What the composite quad must do in place of the filter's last passes, so they need no target
    /// of their own.
    /// </summary>
    private struct FusedLayerTail
    {
        public PixelRect OutputRect;
        public uint Mode; // Bit0 upsample, bit1 ColorMatrix
        public int UpsampleScale;
        /// <summary>
        /// Colour matrix of 20 floats in the layout ApplyFusedTail unpacks; null when bit 1 of Mode
        /// is clear.
        /// </summary>
        public float[]? Matrix;
    }

    /// <summary>
    /// Adds d to a positive v and gives 0 otherwise: (2, 1) gives 3 and (0, 1) gives 0.
    /// </summary>
    internal static float ClipPadding(float v, float d) => v > 0 ? v + d : 0;

    /// <summary>
    /// Hands out a pooled ClipInfo for this frame. For empty bounds it returns ClipInfo.Empty and
    /// gives an owned mask back to the pool at once, so a caller's buffer is never stranded.
    /// </summary>
    private ClipInfo RentClip(PixelRect bounds, float[]? mask = null, PixelRect maskRect = default,
        bool maskOwned = false)
    {
        if (bounds.IsEmpty)
        {
            if (maskOwned && mask is not null)
                s_clipMaskPool.Return(mask);
            return ClipInfo.Empty;
        }

        ClipInfo clip;
        // Reuses the next free pooled instance; instances created below are added to the pool, so
        // later frames reuse them too.
        if (_clipPoolUsed < _clipPool.Count)
        {
            clip = _clipPool[_clipPoolUsed++];
            clip.Reset(bounds, mask, maskRect, maskOwned);
        }
        else
        {
            clip = new ClipInfo(bounds, mask, maskRect) { MaskOwned = maskOwned };
            _clipPool.Add(clip);
            _clipPoolUsed++;
        }

        return clip;
    }

    /// <summary>
    /// Rent a clip buffer from the shared pool and zero it; requests above the pool's
    /// largest size fall through to exact allocation.
    /// </summary>
    private static float[] RentClipMaskBuffer(int needed, out bool pooled)
    {
        if (needed <= MaxPooledClipMaskFloats)
        {
            var buf = s_clipMaskPool.Rent(needed);
            Array.Clear(buf, 0, needed);
            pooled = true;
            return buf;
        }

        pooled = false;
        return new float[needed];
    }

    /// <summary>
    /// Rent the outer-clip buffer used while building nested clip coverage, reused while
    /// it is large enough.
    /// </summary>
    private float[] RentOuterScratch(int needed)
    {
        if (_outerClipScratch is not null && _outerClipScratch.Length >= needed)
        {
            Array.Clear(_outerClipScratch, 0, needed);
            return _outerClipScratch;
        }

        ReleaseOuterScratch();
        _outerClipScratch = RentClipMaskBuffer(needed, out _outerClipScratchPooled);
        return _outerClipScratch;
    }

    /// <summary>
    /// Returns the scratch to the pool only if it came from there; an exact allocation above the
    /// pool limit is simply dropped.
    /// </summary>
    private void ReleaseOuterScratch()
    {
        if (_outerClipScratch is not null)
        {
            if (_outerClipScratchPooled)
                s_clipMaskPool.Return(_outerClipScratch);
            _outerClipScratch = null;
            _outerClipScratchPooled = false;
        }
    }

    /// <summary>
    /// Returns the same clip when the bounds already contain it, Empty when they miss it, and
    /// otherwise a child with the smaller bounds. For example, clip bounds (0,0)-(100,100) with
    /// bounds (50,50)-(200,200) give a child (50,50)-(100,100) that keeps MaskRect (0,0)-(100,100).
    /// Emit offsets texels by MaskRect, so the shared mask still lines up.
    /// </summary>
    private ClipInfo ClipWithBounds(ClipInfo clip, PixelRect bounds)
    {
        var intersection = clip.Bounds.Intersect(bounds);
        if (intersection.IsEmpty)
            return ClipInfo.Empty;

        if (intersection.Equals(clip.Bounds))
            return clip;

        // Share the mask buffer: the rect is whole pixels, so the cropped mask is unchanged.
        var child = RentClip(intersection, clip.Mask, clip.MaskRect);
        // The child copies the upload and the analytic shape, so it reuses this frame's slot and
        // shader clip instead of uploading again.
        child.Slot = clip.Slot;
        child.SlotFrame = clip.SlotFrame;
        child.ShapeIndex = clip.ShapeIndex;
        child.ShapeRoundRect = clip.ShapeRoundRect;
        child.ShapeCtm = clip.ShapeCtm;
        child.ShapeAntiAlias = clip.ShapeAntiAlias;
        return child;
    }

    /// <summary>
    /// Takes a recycled frame when one is free. Only Parent, Opacity and BlendMode are set here;
    /// callers fill the rest.
    /// </summary>
    private LayerFrame RentLayerFrame(FrameTarget? parent, float opacity, BlendMode blendMode)
    {
        var frame = _freeLayerFrames.Count > 0 ? _freeLayerFrames.Pop() : new LayerFrame();
        frame.Parent = parent;
        frame.Opacity = opacity;
        frame.BlendMode = blendMode;
        return frame;
    }

    private void ReturnLayerFrame(LayerFrame f)
    {
        f.Reset();
        _freeLayerFrames.Push(f);
    }

    /// <summary>
    /// Records one frame. target is the main target's device rect, area is the region to draw and
    /// the initial clip, scale is the initial uniform transform, and clear is an optional colour
    /// written over area before replay.
    /// </summary>
    public void Record(DisplayList list, FrameGraph graph, PixelRect target,
        PixelRect area, double scale, long frame, Color? clear, bool targetOpaque = false)
    {
        _graph = graph;
        _frame = frame;
        _window = target;
        graph.Reset(target);
        _target = graph.Main;
        // The target counts as opaque when the caller says so, or when an opaque clear covers the
        // whole target: with clear alpha 1 and area equal to target, every pixel starts opaque.
        _targetStartedOpaque = targetOpaque
            || (clear is { A: >= 1f } && area.Equals(target));
        _nonOpaqueBounds = default;
        // The backdrop cache is cleared at each frame start, so reuse spans only backdrop draws
        // within one frame.
        _cachedBackdropFilter = null;
        _cachedBackdropTarget = null;
        _cachedBackdropTail = default;
        _dirtySinceBackdrop = default;
        _stack.Clear();
        _layers.Clear();
        _depth = 0;
        _layerDepth = 0;
        _commandBudget = MaxCommandsPerFrame;
        _workBudget = RasterContext.WorkBudgetOverride ?? MaxWorkPerFrame;
        // Work is counted per frame, so the shared rasterizer's counter starts at zero here.
        _rasterizer.Work = 0;
        _instancePixels = 0;
        _budgetReported = false;
        _reportedThisFrame.Clear();
        _dstOp = null;
        PathMasksRasterized = 0;
        GlyphsRasterized = 0;
        // Drop nested clip slots that were evicted from the atlas or went unused.
        for (int i = _nestedRoundClips.Count - 1; i >= 0; i--)
        {
            var entry = _nestedRoundClips[i];
            if (!entry.Slot.IsValid || frame - entry.LastUsed > NestedClipEvictFrames)
                _nestedRoundClips.RemoveAt(i);
        }
        // Clears any references left in the pool before _clipPoolUsed is reset; after a completed
        // Record the count is already zero and this does nothing.
        for (int i = 0; i < _clipPoolUsed; i++)
            _clipPool[i].ClearReferences();
        _clipPoolUsed = 0;
        // The initial clip is area as a plain rectangle, under a uniform device scale.
        _state = new State(Matrix3x2.CreateScale((float)scale), RentClip(area));
        // The clear is drawn with Replace blending, so even a transparent clear colour overwrites
        // whatever the target held under area.
        if (clear is { } backdrop && !area.IsEmpty)
        {
            var instance = new GpuQuadInstance
            {
                Bounds = Box(area),
                Shape = Box(area),
                Color = GradientLuts.Premultiply(backdrop),
                Kinds = new QuadKinds { Shape = QuadShape.Rect }
            };
            var index = graph.Add(in instance);
            _target.Ops.Add(graph.RentDrawOp(index, 1, default, default, null,
                GpuBlendState.Replace, null, GpuPipelineKind.Quad, area));
        }
        // An empty area skips the whole replay, because every draw would be clipped away.
        if (!area.IsEmpty)
            Replay(list);
        // Closes layers the list left open, so their content is still composited into its parent.
        while (_layers.Count > 0)
            PopLayer();
        _graph.FinalizeOrder();
        // Return all per-clip buffers in one shot; clear references so pooled
        // ClipInfo instances point to no stale arrays.
        for (int i = 0; i < _clipPoolUsed; i++)
            _clipPool[i].ClearReferences();
        _clipPoolUsed = 0;
        ReleaseOuterScratch();
        _lastColorFace = null;
        _lastColorTables = null;
        _lastGlyphFace = null;
        _lastGlyphBucket = null;
        // Drops the per-frame graph and target, so the recorder keeps no reference to them between
        // frames.
        _graph = null!;
        _target = null!;
    }

    /// <summary>
    /// Packs a rect as (left, top, right, bottom), the layout every instance rect field uses here.
    /// </summary>
    private static Vector4 Box(PixelRect r) => new(r.X, r.Y, r.Right, r.Bottom);
    private static Vector4 Box(Rect r) => new(r.Left, r.Top, r.Right, r.Bottom);

    /// <summary>
    /// Does nothing when no sink was given.
    /// </summary>
    private void Degrade(string message) => _degraded?.Invoke(message);

    /// <summary>
    /// Deduplication wrapper over the raw sink: each distinct message is passed on once per
    /// frame, up to 1024 distinct messages.
    /// </summary>
    private void ReportOnce(string message)
    {
        // HashSet.Add returns false for a message already seen, so repeats are dropped. After 1024
        // distinct messages every further message is dropped for the rest of the frame, which
        // bounds the set's size.
        if (_reportedThisFrame.Count < 1024 && _reportedThisFrame.Add(message))
            _degradedSink!(message);
    }

    /// <summary>
    /// Rasterizer's running work count this frame.
    /// </summary>
    internal long FrameWork => _rasterizer.Work;

    /// <summary>
    /// Source pixels times samples accumulated this frame.
    /// </summary>
    internal long InstancePixels => _instancePixels;

    /// <summary>
    /// Checks three limits in order: rasterizer work, then instance pixels, then instance count.
    /// The pixel limit is 16 times the work override when one is set; for example, an override of
    /// 1,000,000 allows 16,000,000 instance pixels. An empty reason means the frame is within
    /// budget.
    /// </summary>
    private bool OverBudget(out string reason)
    {
        reason = _rasterizer.Work > _workBudget
            ? $"Frame exceeded the work limit of {_workBudget} rasterized pixel operations"
            : (_instancePixels > (RasterContext.WorkBudgetOverride.HasValue
                ? RasterContext.WorkBudgetOverride.Value << 4
                : MaxInstancePixelsPerFrame)
                ? "Frame exceeded the work limit for GPU fill"
                : (_graph.InstanceCount + _graph.PerspectiveInstanceCount >= MaxInstancesPerFrame
                    ? $"Frame exceeded the work limit of {MaxInstancesPerFrame} instances"
                    : ""));
        return reason.Length > 0;
    }

    /// <summary>
    /// Reads commands one by one and dispatches them. Each command first spends from the shared
    /// command budget and passes the budget checks. The layer isolation analysis runs lazily, at
    /// most once per list, and only when a plain layer needs it.
    /// </summary>
    private void Replay(DisplayList list)
    {
        var ops = list.GetReader();
        LayerIsolation.Summary? isolation = null;

        // Ordinal of PushLayer commands replayed from this list, which indexes into the analysis.
        var layerOrdinal = 0;

        while (ops.MoveNext())
        {
            // Once the budget is spent, the rest of this list is skipped. Callers up the nesting
            // see the same negative budget on their next command and stop too.
            if (--_commandBudget < 0)
            {
                if (!_budgetReported)
                    Degrade($"More than {MaxCommandsPerFrame} draw commands in one frame"
                        + " (including nested display lists); the rest were skipped.");
                _budgetReported = true;
                return;
            }

            if (OverBudget(out var cause))
            {
                if (!_budgetReported)
                    Degrade(cause + "; the rest of the frame was skipped.");
                _budgetReported = true;
                // Zeroing the command budget makes the next decrement in any enclosing Replay go
                // negative, so all levels stop without checking OverBudget again.
                _commandBudget = 0;
                return;
            }

            // The anti-alias flag belongs to each command, not to the state, so it is read anew
            // per command.
            var aa = (ops.Flags & DrawFlags.AntiAlias) != 0;
            switch (ops.Op)
            {
                case DrawOp.Save:
                    _stack.Push(_state);
                    break;
                case DrawOp.Restore:
                    // A Restore without a matching Save is ignored rather than emptying the state.
                    if (_stack.Count > 0) _state = _stack.Pop();
                    break;
                case DrawOp.Translate:
                {
                    var c = ops.Read<TranslateCmd>();
                    var ctm = _state.Ctm;
                    // The translation is applied in local space, before the existing transform.
                    _state = _state.With(ctm.PreTranslate(c.Dx, c.Dy));
                    break;
                }
                case DrawOp.Transform:
                {
                    var c = ops.Read<TransformCmd>();
                    // Under System.Numerics' row-vector order, c.Matrix * Ctm applies the
                    // command's matrix first and then the current transform, so it acts in local
                    // space like Translate.
                    _state = _state.With(c.Matrix * _state.Ctm);
                    break;
                }
                case DrawOp.ClipRect:
                {
                    var c = ops.Read<ClipRectCmd>();
                    ClipRect(c.Rect, aa);
                    break;
                }
                case DrawOp.ClipRoundRect:
                {
                    var c = ops.Read<ClipRoundRectCmd>();
                    // A round rect with no corner radii clips as a rect. Otherwise three
                    // strategies are tried in order: an analytic shader shape, a cached nested
                    // mask against the parent shape, and a general path mask.
                    if (c.Shape.IsRect) ClipRect(c.Shape.Rect, aa);
                    else if (!TryClipShape(c.Shape, aa)
                        && !TryClipNestedRoundRect(c.Shape, aa))
                        ClipPath(VectorPath.FromRoundRect(c.Shape), aa);
                    break;
                }
                case DrawOp.ClipPath:
                {
                    var c = ops.Read<ClipPathCmd>();
                    ClipPath(ops.GetResource<VectorPath>(c.PathRef), aa);
                    break;
                }
                case DrawOp.FillRect:
                {
                    var c = ops.Read<FillRectCmd>();
                    FillRect(c.Rect, c.Paint, ops.GetBrush(c.Paint), aa);
                    break;
                }
                case DrawOp.FillRoundRect:
                {
                    var c = ops.Read<FillRoundRectCmd>();
                    FillRoundRect(c.Shape, c.Paint, ops.GetBrush(c.Paint), aa);
                    break;
                }
                case DrawOp.StrokeRect:
                {
                    var c = ops.Read<StrokeRectCmd>();
                    StrokeRect(c.Rect, c.Paint, ops.GetBrush(c.Paint),
                        ops.GetResource<Stroke>(c.StrokeRef), aa);
                    break;
                }
                case DrawOp.StrokeRoundRect:
                {
                    var c = ops.Read<StrokeRoundRectCmd>();
                    StrokeRoundRect(c.Shape, c.Paint, ops.GetBrush(c.Paint),
                        ops.GetResource<Stroke>(c.StrokeRef), aa);
                    break;
                }
                case DrawOp.DrawLine:
                {
                    var c = ops.Read<DrawLineCmd>();
                    // A line is stroked as a two-point open path, so it gets the path stroker's
                    // caps and dashes.
                    var path = new PathBuilder().MoveTo(c.P0).LineTo(c.P1).ToPath();
                    StrokePath(path, c.Paint, ops.GetBrush(c.Paint),
                        ops.GetResource<Stroke>(c.StrokeRef), aa);
                    break;
                }
                case DrawOp.FillPath:
                {
                    var c = ops.Read<FillPathCmd>();
                    FillPath(ops.GetResource<VectorPath>(c.PathRef), c.Paint, ops.GetBrush(c.Paint), aa);
                    break;
                }
                case DrawOp.StrokePath:
                {
                    var c = ops.Read<StrokePathCmd>();
                    StrokePath(ops.GetResource<VectorPath>(c.PathRef), c.Paint, ops.GetBrush(c.Paint),
                        ops.GetResource<Stroke>(c.StrokeRef), aa);
                    break;
                }
                case DrawOp.DrawGlyphRun:
                {
                    var c = ops.Read<DrawGlyphRunCmd>();
                    DrawGlyphRun(ops.GetGlyphRun(c), c.Origin, c.Paint, ops.GetBrush(c.Paint), aa);
                    break;
                }
                case DrawOp.BoxShadow:
                {
                    var c = ops.Read<BoxShadowCmd>();
                    BoxShadow(c);
                    break;
                }
                case DrawOp.DrawImage:
                {
                    var c = ops.Read<DrawImageCmd>();
                    DrawImage(c, ops.GetImage(c), aa);
                    break;
                }
                case DrawOp.DrawGpuSurface:
                {
                    var c = ops.Read<DrawGpuSurfaceCmd>();
                    DrawGpuSurface(c, ops.GetGpuSurface(c), aa);
                    break;
                }
                case DrawOp.PushLayer:
                {
                    var c = ops.Read<PushLayerCmd>();
                    // The ordinal advances for every PushLayer, including those decided without
                    // the analysis, so it keeps matching the analysis's indexing of this list.
                    var ordinal = layerOrdinal++;
                    var filter = (c.HasFilter != 0) ? ops.GetResource<Filter>(c.FilterRef) : null;

                    // A layer without filter, opacity or blend mode needs its own target
                    // only when the isolation analysis says so.
                    var needsIsolation = filter is not null
                        || c.Opacity < 1 || c.BlendMode != BlendMode.SrcOver
                        || (isolation ??= LayerIsolation.Analyze(list)).Needs(ordinal);
                    PushLayer(c, needsIsolation, filter);
                    break;
                }
                case DrawOp.PushPerspectiveLayer:
                {
                    var c = ops.Read<PushPerspectiveLayerCmd>();
                    PushPerspectiveLayer(c, aa);
                    break;
                }
                case DrawOp.PopLayer:
                    PopLayer();
                    break;
                case DrawOp.DrawBackdrop:
                {
                    var c = ops.Read<DrawBackdropCmd>();
                    DrawBackdrop(c, ops.GetResource<Filter>(c.FilterRef), aa);
                    break;
                }
                case DrawOp.DrawDisplayList:
                {
                    var c = ops.Read<DrawDisplayListCmd>();
                    var nested = ops.GetResource<DisplayList>(c.DisplayListRef);
                    // An empty list draws nothing under any clip or transform.
                    if (nested.IsEmpty)
                        break;
                    // A backdrop-free child whose content bounds miss the clip draws nothing either.
                    if (!nested.HasBackdrop && !IntersectsChildBounds(nested.Bounds))
                        break;
                    // Lists nested deeper than the limit are skipped with a report, which bounds
                    // Replay's recursion.
                    if (_depth >= MaxNestingDepth)
                    {
                        Degrade($"DisplayList nesting deeper than {MaxNestingDepth} ignored.");
                        break;
                    }

                    // Saves the state and the depths of both stacks, so the nested list's
                    // transforms, saves and layers can be unwound to exactly this point.
                    var saved = _state;
                    var stackDepth = _stack.Count;
                    var layerCount = _layers.Count;
                    _depth++;
                    Replay(nested);
                    _depth--;
                    // An unbalanced push/pop inside the nested list is contained here too,
                    // its effects must not leak into the caller.
                    while (_layers.Count > layerCount) PopLayer();
                    while (_stack.Count > stackDepth) _stack.Pop();
                    // Restores the caller's transform and clip even if the nested list left them
                    // changed.
                    _state = saved;
                    break;
                }
                default:
                    // Unknown ops are reported and skipped; the reader still advances to the next
                    // command.
                    Degrade($"Unsupported draw op {ops.Op} ignored.");
                    break;
            }
        }
    }

    /// <summary>
    /// Conservative visibility test for a nested list. Non-finite bounds, before or after
    /// transforming, count as visible. The device bounds grow by one pixel before rounding, so
    /// anti-aliased edges just outside are not culled.
    /// </summary>
    private bool IntersectsChildBounds(Rect localBounds)
    {
        if (_state.Clip.IsEmpty)
            return false;

        if (!localBounds.IsFinite)
            return true;

        var ctm = _state.Ctm;
        var transformed = localBounds.TransformBounds(ctm);
        if (!transformed.IsFinite)
            return true;

        var deviceBounds = PixelRect.RoundOut(transformed.Inflate(1));
        deviceBounds = deviceBounds.Intersect(_state.Clip.Bounds);
        return !deviceBounds.IsEmpty;
    }

    /// <summary>
    /// Under a scale-translate transform the clip stays a plain pixel rect when it can. Otherwise
    /// it becomes an analytic shape with zero radii, and if that is declined, a path mask, as under
    /// rotation or skew.
    /// </summary>
    private void ClipRect(Rect rect, bool aa)
    {
        var ctm = _state.Ctm;
        if (ctm.IsScaleTranslate())
        {
            var transformed = rect.TransformBounds(ctm);
            // aa=false snaps the bounds, as does a rect that already lands on whole pixels.
            if (!aa || IsPixelAligned(transformed))
            {
                // Edges snap to the nearest pixel. For example, 10.4..20.6 becomes 10..21. The
                // result is then intersected with the current clip.
                var bounds = PixelRect.FromLTRB(
                    Round(transformed.Left), Round(transformed.Top),
                    Round(transformed.Right), Round(transformed.Bottom));
                _state = _state.With(ClipWithBounds(_state.Clip, bounds));
                return;
            }
        }

        var shape = new RoundRect(rect, 0);
        if (!TryClipShape(shape, aa))
            ClipPath(VectorPath.FromRect(rect), aa);
    }

    /// <summary>
    /// Clips to a round rect analytically: the shape is added to the graph's clip shapes and
    /// tested per pixel in the shader. Declines under a masked clip or a non-positive-scale
    /// transform, and when the shape is neither inside nor around the parent clip shape.
    /// </summary>
    private bool TryClipShape(RoundRect shape, bool aa)
    {
        var parentClip = _state.Clip;
        var ctm = _state.Ctm;
        if (parentClip.HasMask || !IsPositiveScaleTranslate(ctm))
            return false;

        // Returning true tells the caller the clip is handled, so it does not fall back; an
        // already empty clip stays empty.
        if (parentClip.IsEmpty)
            return true; // already empty; narrower is still empty

        // The fractional device rect becomes the shader shape, while the rounded-out rect, cut to
        // the parent clip, becomes the new clip's bounds.
        var bounds = shape.Rect.TransformBounds(ctm);
        var deviceBounds = PixelRect.RoundOut(bounds).Intersect(parentClip.Bounds);
        if (deviceBounds.IsEmpty)
        {
            _state = _state.With(ClipInfo.Empty);
            return true;
        }

        // A temporary instance only for SetRadii, which writes the scaled corner radii into RadiiX
        // and RadiiY.
        var radii = new GpuQuadInstance();
        SetRadii(ref radii, shape, ctm.M11, ctm.M22);
        var clipShape = new GpuClipShape
        {
            Rect = Box(bounds),
            RadiiX = radii.RadiiX,
            RadiiY = radii.RadiiY,
            Flags = new Vector4(aa ? 0 : 1, 0, 0, 0)
        };

        // An instance carries only one shape index in Clip.W. If the new shape lies inside the
        // parent shape, the parent cuts nothing more, and the new shape replaces it. If instead
        // the parent lies inside the new shape, the parent is kept with narrower bounds. In any
        // other case this method declines.
        if (parentClip.ShapeIndex >= 0)
        {
            var parent = _graph.ClipShapes[parentClip.ShapeIndex];
            if (!IsInsideClipShape(parent, bounds))
            {
                // The parent lies inside the new shape: the new shape changes nothing
                // beyond its bounds.
                var parentBounds = Rect.FromLTRB(parent.Rect.X, parent.Rect.Y, parent.Rect.Z, parent.Rect.W);
                if (IsInsideClipShape(clipShape, parentBounds))
                {
                    _state = _state.With(ClipWithBounds(parentClip, deviceBounds));
                    return true;
                }

                return false;
            }
        }

        // The shape, its transform and its AA flag are kept on the clip, so a later nested clip
        // can rasterize this shape again as its outer mask.
        var index = _graph.AddClipShape(clipShape);
        var clip = RentClip(deviceBounds);
        clip.ShapeIndex = index;
        clip.ShapeRoundRect = shape;
        clip.ShapeCtm = ctm;
        clip.ShapeAntiAlias = aa;
        _state = _state.With(clip);
        return true;
    }

    /// <summary>
    /// Whether the pixel-rounded device rect lies at least a pixel inside the outer shape,
    /// corners included.
    /// </summary>
    private static bool IsInsideClipShape(in GpuClipShape outer, Rect innerDev)
    {
        var left = MathF.Floor(innerDev.Left);
        var top = MathF.Floor(innerDev.Top);
        var right = MathF.Ceiling(innerDev.Right);
        var bottom = MathF.Ceiling(innerDev.Bottom);
        var outerLeft = outer.Rect.X;
        var outerTop = outer.Rect.Y;
        var outerRight = outer.Rect.Z;
        var outerBottom = outer.Rect.W;
        if (left < outerLeft + 1 || right > outerRight - 1 || top < outerTop + 1 || bottom > outerBottom - 1)
            return false;

        if (outer.RadiiX.X > 0 && outer.RadiiY.X > 0
            && left < outerLeft + outer.RadiiX.X + 1 && top < outerTop + outer.RadiiY.X + 1)
            return false;
        if (outer.RadiiX.Y > 0 && outer.RadiiY.Y > 0
            && right > outerRight - outer.RadiiX.Y - 1 && top < outerTop + outer.RadiiY.Y + 1)
            return false;
        if (outer.RadiiX.Z > 0 && outer.RadiiY.Z > 0
            && right > outerRight - outer.RadiiX.Z - 1 && bottom > outerBottom - outer.RadiiY.Z - 1)
            return false;
        if (outer.RadiiX.W > 0 && outer.RadiiY.W > 0
            && left < outerLeft + outer.RadiiX.W + 1 && bottom > outerBottom - outer.RadiiY.W - 1)
            return false;

        return true;
    }

    /// <summary>
    /// Clips a round rect nested in an analytic clip shape the shader cannot combine with it:
    /// rasterizes the outer shape and then the inner one through it into a mask, uploads the
    /// mask, and caches the slot by both shapes for later frames.
    /// </summary>
    private bool TryClipNestedRoundRect(RoundRect shape, bool aa)
    {
        var outer = _state.Clip;
        if (outer.IsEmpty || outer.HasMask || outer.ShapeIndex < 0)
            return false;

        var ctm = _state.Ctm;
        var deviceBounds = PixelRect.RoundOut(shape.Rect.TransformBounds(ctm)).Intersect(outer.Bounds);
        if (deviceBounds.IsEmpty)
        {
            _state = _state.With(ClipInfo.Empty);
            return true;
        }

        var outerShape = _graph.ClipShapes[outer.ShapeIndex];
        var key = new NestedRoundClipKey(deviceBounds, outerShape.Rect, outerShape.RadiiX,
            outerShape.RadiiY, outerShape.Flags.X, shape, ctm, aa);

        // Linear search over at most MaxCachedNestedClips entries. The key includes the exact
        // device rect and the inner transform, so moving the shape to another device position
        // gives a new entry.
        for (var i = 0; i < _nestedRoundClips.Count; i++)
        {
            var entry = _nestedRoundClips[i];
            if (entry.Key.Equals(key) && entry.Slot.IsValid)
            {
                // Touching the slot keeps the atlas from evicting it this frame, and LastUsed
                // protects the entry from the cache's own eviction.
                entry.Slot.Touch(_frame);
                entry.LastUsed = _frame;
                _nestedRoundClips[i] = entry;
                // A cached clip carries no CPU mask, only the slot stamped with this frame.
                // HasMask is therefore true, and ClipSlot returns the slot without uploading.
                var cached = RentClip(deviceBounds, null, deviceBounds);
                cached.Slot = entry.Slot;
                cached.SlotFrame = _frame;
                _state = _state.With(cached);
                return true;
            }
        }

        // One float per device pixel of the intersected rect; a 200x50 rect needs 10,000 floats.
        var needed = deviceBounds.Width * deviceBounds.Height;
        var outerMask = RentOuterScratch(needed);
        _scratch.Clear();
        var outerPath = outer.ShapeRoundRect.IsRect
            ? VectorPath.FromRect(outer.ShapeRoundRect.Rect)
            : VectorPath.FromRoundRect(outer.ShapeRoundRect);
        // The outer shape is flattened again with its own stored transform, at 0.05 device pixel
        // tolerance, culled to the device rect with a one-pixel margin.
        Flattener.FlattenToPolygons(outerPath, outer.ShapeCtm, 0.05f, _scratch,
            CullRect.FromPixels(deviceBounds, 1f));
        _rasterizer.Fill(_scratch, FillRule.NonZero, outer.ShapeAntiAlias, deviceBounds,
            new MaskSink(outerMask, deviceBounds, null));
        // The outer coverage becomes the clip state that the inner shape's fill is written
        // through.
        var outerState = new ClipState(deviceBounds, outerMask, deviceBounds);

        _poly.Clear();
        var path = VectorPath.FromRoundRect(shape);
        Flattener.FlattenToPolygons(path, ctm, 0.05f, _poly, CullRect.FromPixels(deviceBounds, 1f));
        // When flattening leaves no polygon inside the cull rect, the inner shape covers nothing
        // here, and the clip becomes empty.
        if (!_poly.TryGetBounds(out _, out _, out _, out _))
        {
            _state = _state.With(ClipInfo.Empty);
            return true;
        }

        var mask = RentClipMaskBuffer(needed, out var pooled);
        try
        {
            _rasterizer.Fill(_poly, path.FillRule, aa, deviceBounds,
                new MaskSink(mask, deviceBounds, outerState));

            AtlasSlot slot;
            // A rect larger than an atlas page in either dimension takes the large cached
            // allocation; anything else takes a regular slot.
            var allocated = deviceBounds.Width > _atlas.PageSize || deviceBounds.Height > _atlas.PageSize
                ? _atlas.TryAllocateCachedLarge(deviceBounds.Width, deviceBounds.Height, out slot)
                : _atlas.TryAllocate(deviceBounds.Width, deviceBounds.Height, out slot);
            if (!allocated)
            {
                Degrade($"Mask atlas budget exceeded; a {deviceBounds.Width}x{deviceBounds.Height} clip mask was dropped.");
                _state = _state.With(ClipInfo.Empty);
                return true;
            }

            // Coverage is converted to bytes row by row into the page's CPU copy, stepping by the
            // page width per row, before Commit is called on the slot.
            var shadow = slot.Page.Shadow;
            var stride = slot.Page.Width;
            for (var row = 0; row < deviceBounds.Height; row++)
            {
                var dst = slot.Offset + row * stride;
                var src = row * deviceBounds.Width;
                for (var col = 0; col < deviceBounds.Width; col++)
                    shadow[dst + col] = ScalarKernels.ToByte(mask[src + col]);
            }

            slot.Commit();

            // At capacity, the least recently used entry is removed before the new one is added.
            if (_nestedRoundClips.Count >= MaxCachedNestedClips)
            {
                var oldest = 0;
                for (var i = 1; i < _nestedRoundClips.Count; i++)
                {
                    if (_nestedRoundClips[i].LastUsed < _nestedRoundClips[oldest].LastUsed)
                        oldest = i;
                }

                _nestedRoundClips.RemoveAt(oldest);
            }

            _nestedRoundClips.Add(new NestedRoundClipEntry { Key = key, Slot = slot, LastUsed = _frame });
            var clip = RentClip(deviceBounds, null, deviceBounds);
            clip.Slot = slot;
            clip.SlotFrame = _frame;
            _state = _state.With(clip);
            return true;
        }
        finally
        {
            // The float mask is returned on every exit, including the atlas-failure path; by then
            // its bytes, if any, already live in the atlas.
            if (pooled)
                s_clipMaskPool.Return(mask);
        }
    }

    private static bool IsPixelAligned(Rect r) =>
        IsInt(r.Left) && IsInt(r.Top) && IsInt(r.Right) && IsInt(r.Bottom);

    /// <summary>
    /// A value counts as whole when it lies within 0.001 of the nearest integer: 10.0004 passes and
    /// 10.01 does not.
    /// </summary>
    private static bool IsInt(float v) => MathF.Abs(v - MathF.Round(v)) < 0.001f;

    /// <summary>
    /// MathF.Round rounds halves to even by default, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private static int Round(float v) => (int)MathF.Round(v);

    /// <summary>
    /// Regular page allocation that reports a dropped mask on failure. Unlike the nested clip path,
    /// it never tries the large-page allocation.
    /// </summary>
    private bool Allocate(int width, int height, out AtlasSlot slot)
    {
        if (_atlas.TryAllocate(width, height, out slot))
            return true;

        Degrade($"Mask atlas budget exceeded; a {width}x{height} mask was dropped.");
        return false;
    }

    /// <summary>
    /// Uploads a clip mask once per frame, into its cropped window.
    /// </summary>
    private bool ClipSlot(ClipInfo clip, out AtlasSlot slot)
    {
        if (clip.SlotFrame == _frame && clip.Slot.IsValid)
        {
            clip.Slot.Touch(_frame);
            slot = clip.Slot;
            return true;
        }

        var region = clip.MaskRect;
        if (!Allocate(region.Width, region.Height, out slot))
            return false;

        var shadow = slot.Page.Shadow;
        var mask = clip.Mask!;
        var stride = slot.Page.Width;
        for (var row = 0; row < region.Height; row++)
        {
            var dst = slot.Offset + row * stride;
            var src = row * region.Width;
            for (var col = 0; col < region.Width; col++)
                shadow[dst + col] = ScalarKernels.ToByte(mask[src + col]);
        }

        slot.Commit();
        clip.Slot = slot;
        clip.SlotFrame = _frame;
        return true;
    }

    /// <summary>
    /// Relies on the enum's order: every mode up to and including ColorDodge counts as supported.
    /// </summary>
    private static bool IsSupported(BlendMode mode) => mode <= BlendMode.ColorDodge;

    private BlendMode ResolveBlend(BlendMode mode)
    {
        if (IsSupported(mode))
            return mode;

        Degrade($"Blend mode {mode} is not supported by the GPU renderer; using SrcOver.");
        return BlendMode.SrcOver;
    }

    /// <summary>
    /// Resolves the paint for one instance. Returns false when the paint draws nothing.
    /// </summary>
    private bool SetPaint(ref GpuQuadInstance q, Graphics.Commands.PaintData paint,
        object brush, out LutSource lut, out BlendMode mode)
    {
        mode = ResolveBlend(paint.BlendMode);
        lut = default;
        Vector4 color;

        switch (brush)
        {
            case GradientBrush gradient:
            {
                // A degenerate gradient transform draws the last stop's colour.
                if (!Matrix3x2.Invert(gradient.Transform * _state.Ctm, out var inverse))
                {
                    // With no inverse, the whole fill takes the colour of the last stop.
                    color = GradientLuts.Premultiply(gradient.Stops[gradient.Stops.Count - 1].Color);
                    break;
                }

                if (!_luts.TryGet(gradient, out var page, out var row))
                {
                    Degrade("More than 16384 distinct gradients in one frame; "
                        + "drawing the rest with their average colour.");
                    // When no lookup row is free, the gradient is drawn flat with its colour
                    // sampled at the midpoint, 0.5.
                    color = GradientLuts.Sample(gradient.Stops, 0.5f);
                    break;
                }

                SetGradient(ref q, gradient, inverse, row);
                lut = new LutSource(page);
                return true;
            }
            case SolidColorBrush solid:
                color = GradientLuts.Premultiply(solid.Color);
                break;
            default:
                color = GradientLuts.Premultiply(paint.Color);
                break;
        }

        if (color.W <= 0 && mode == BlendMode.SrcOver)
            return false;

        q.Color = color;
        q.Kinds.Paint = QuadPaint.Solid;
        return true;
    }

    /// <summary>
    /// Encodes each gradient as coefficients linear in device x and y, with the lookup row in
    /// Paint0.W and the spread mode shifted into bits 4 and up of the paint kind.
    /// </summary>
    private static void SetGradient(ref GpuQuadInstance q, GradientBrush g, Matrix3x2 inv,
        int row)
    {
        var spread = (uint)g.Spread << 4;
        switch (g)
        {
            case LinearGradientBrush linear:
            {
                var dirX = linear.End.X - linear.Start.X;
                var dirY = linear.End.Y - linear.Start.Y;
                var len2 = dirX * dirX + dirY * dirY;
                // For a linear gradient, Paint0.xyz gives t = Paint0.x*px + Paint0.y*py +
                // Paint0.z, the projection of the local point onto Start..End divided by its
                // squared length. For example, start (0,0) and end (100,0) under identity give
                // (0.01, 0, 0), so t is 0.5 at x = 50. A zero-length gradient gives all zeros, so
                // t is 0 everywhere.
                var inv2 = len2 > 1e-12f ? 1 / len2 : 0;
                q.Paint0 = new Vector4(
                    (inv.M11 * dirX + inv.M12 * dirY) * inv2,
                    (inv.M21 * dirX + inv.M22 * dirY) * inv2,
                    ((inv.M31 - linear.Start.X) * dirX + (inv.M32 - linear.Start.Y) * dirY) * inv2,
                    row);
                q.Kinds.Paint = QuadPaint.Linear | spread;
                break;
            }
            case RadialGradientBrush radial when radial.HasFocus:
            {
                GradientShader.ConicalParameters(radial,
                    out var cx, out var cy, out var a, out var e0, out var e1, out var e2,
                    out var e3, out var p1);
                // The transform coefficients are divided by the parameter a from
                // ConicalParameters. The remaining conical parameters travel in Paint1.W and
                // Extra.
                var ri = (float)(1.0 / a);
                q.Paint0 = new Vector4(inv.M11 * ri, inv.M21 * ri,
                    (float)((inv.M31 - cx) / a), row);
                q.Paint1 = new Vector4(inv.M12 * ri, inv.M22 * ri,
                    (float)((inv.M32 - cy) / a), (float)p1);
                q.Extra = new Vector4((float)e0, (float)e1, (float)e2, (float)e3);
                q.Kinds.Paint = QuadPaint.TwoPointConical | spread;
                break;
            }
            case RadialGradientBrush radial:
            {
                var invRadius = radial.Radius > 1e-6f ? 1 / radial.Radius : 0;
                // With a radius of zero or below 1e-6, the offset is the constant (1, 0): one
                // radius from the centre at every pixel.
                if (invRadius == 0)
                {
                    q.Paint0 = new Vector4(0, 0, 1, row);
                    q.Paint1 = default;
                }
                else
                {
                    // Paint0 and Paint1 each give one component of the pixel's offset from the
                    // centre in radius units. For centre (50,50), radius 25 and identity, Paint0
                    // is (0.04, 0, -2), which yields 1 at x = 75.
                    q.Paint0 = new Vector4(inv.M11 * invRadius, inv.M21 * invRadius,
                        (inv.M31 - radial.Center.X) * invRadius, row);
                    q.Paint1 = new Vector4(inv.M12 * invRadius, inv.M22 * invRadius,
                        (inv.M32 - radial.Center.Y) * invRadius, 0);
                }

                q.Kinds.Paint = QuadPaint.Radial | spread;
                break;
            }
            case ConicGradientBrush conic:
            {
                conic.SweepParameters(out var sweep0, out var sweep1);
                // Paint0 and Paint1 give the local offset from the centre. Paint1.W carries the
                // start angle and Extra.xy the sweep parameters.
                q.Paint0 = new Vector4(inv.M11, inv.M21, inv.M31 - conic.Center.X, row);
                q.Paint1 = new Vector4(inv.M12, inv.M22, inv.M32 - conic.Center.Y, conic.StartAngle);
                q.Extra = new Vector4(sweep0, sweep1, 0, 0);
                q.Kinds.Paint = QuadPaint.Conic | spread;
                break;
            }
        }
    }

    // Kinds.Blend selects an advanced blend when above zero.
    private void Emit(ref GpuQuadInstance q, CoverageSource coverage, LutSource lut,
        BlendMode mode, ClipInfo clip)
    {
        AtlasPage? clipKey = null;
        if (clip.HasMask)
        {
            // If the clip mask cannot be uploaded, the whole draw is dropped rather than drawn
            // unclipped.
            if (!ClipSlot(clip, out var mask))
                return;
            // Clip.xy turns device coordinates into atlas texels. With MaskRect.X 40 and slot.X
            // 300 the offset is 260, so device x 45 reads texel 305. Clip.Z = 1 marks that a mask
            // is present.
            q.Clip = new Vector4(mask.X - clip.MaskRect.X, mask.Y - clip.MaskRect.Y, 1, 0);
            clipKey = mask.Page;
        }

        // Clip.W stores the shape index plus one, so 0 means no analytic shape.
        if (clip.ShapeIndex >= 0)
            q.Clip.W = clip.ShapeIndex + 1;

        var advanced = mode != BlendMode.SrcOver;
        // The blend field is 0 for plain premultiplied over and the mode's value plus one for an
        // advanced mode.
        q.Kinds.Blend = advanced ? (uint)mode + 1 : 0;

        var ops = _target.Ops;
        var index = _graph.Add(in q);
        // The last op is captured before anything is added, for the destination-copy grouping test
        // further down.
        var previous = ops.Count > 0 ? ops[^1] : null;
        // Integer bounds come from the instance's own bounds, truncated; these are used for
        // merging, dirty tracking and pixel accounting.
        var bounds = PixelRect.FromLTRB((int)q.Bounds.X, (int)q.Bounds.Y, (int)q.Bounds.Z, (int)q.Bounds.W);

        // An advanced blend can leave alpha below one, so its bounds on an opaque main target are
        // recorded as possibly not opaque.
        if (advanced && _target == _graph.Main && _targetStartedOpaque)
            MarkNonOpaque(bounds);
        // Main-target draws are tracked only while a cached backdrop exists, since only its reuse
        // test reads the region.
        if (_target == _graph.Main && _cachedBackdropTarget is not null)
            _dirtySinceBackdrop = _dirtySinceBackdrop.IsEmpty
                ? bounds : _dirtySinceBackdrop.Union(bounds);
        _instancePixels += (long)bounds.Width * bounds.Height;

        if (!advanced)
        {
            // Shadows with a blur take the general pipeline.
            var pipeline = _supportsSpecializedPipelines
                && (q.Kinds.Shape != QuadShape.OuterShadow && q.Kinds.Shape != QuadShape.InsetShadow
                    || q.Kinds.Shape == QuadShape.InsetShadow && q.Extra.X < 0.3f)
                ? GpuPipelineKind.QuadFast
                : GpuPipelineKind.Quad;
            // Plain over draws try merging into a recent compatible op before starting a new one.
            if (TryMergeLookback(ops, index, bounds, coverage, lut, clipKey,
                    GpuBlendState.PremultipliedOver, pipeline))
                return;

            ops.Add(_graph.RentDrawOp(index, 1, coverage, lut, clipKey,
                GpuBlendState.PremultipliedOver, null, pipeline, bounds));
            return;
        }

        // Advanced blend modes read the destination: through framebuffer fetch where the
        // device has it, otherwise from a copy shared by non-overlapping draws.
        if (_supportsFramebufferFetch)
        {
            if (TryMergeLookback(ops, index, bounds, coverage, lut, clipKey,
                    GpuBlendState.Replace, GpuPipelineKind.QuadFramebufferFetch))
                return;

            ops.Add(_graph.RentDrawOp(index, 1, coverage, lut, clipKey,
                GpuBlendState.Replace, null, GpuPipelineKind.QuadFramebufferFetch, bounds));
            return;
        }

        // Joins the open copy group only if the last op is the group's draw, the coverage, lookup
        // and clip sources are compatible, the group holds fewer than MaxDstGroup draws, and the
        // new bounds overlap no member. The copy is taken before any member draws, so overlapping
        // members would read stale pixels. The copied rect grows to include the new bounds.
        if (previous is DrawFrameOp draw && draw == _dstOp
            && CoverageSource.Compatible(draw.Coverage, coverage) && LutSource.Compatible(draw.Lut, lut)
            && Compatible(draw.Clip, clipKey) && _dstRects.Count < MaxDstGroup
            && !OverlapsGroup(bounds))
        {
            _graph.AppendToDrawOp(draw, index, bounds, coverage, lut, clipKey);
            draw.CopyOp!.CopyRect = draw.CopyOp.CopyRect.Union(bounds);
            _dstRects.Add(bounds);
            return;
        }

        // Otherwise a new copy of just these bounds is recorded, and a new group starts with this
        // draw.
        var copy = _graph.RentDstCopyOp(bounds);
        ops.Add(copy);
        _dstOp = _graph.RentDrawOp(index, 1, coverage, lut, clipKey, GpuBlendState.Replace,
            copy, GpuPipelineKind.Quad, bounds);
        ops.Add(_dstOp);
        _dstRects.Clear();
        _dstRects.Add(bounds);
    }

    /// <summary>
    /// Scans back at most LookbackWindow ops. It stops at the first op that is not a draw, because
    /// order across copies and layer renders matters. The instance merges into the first draw found
    /// that has no destination copy and matches pipeline, blend and sources. Passing a non-matching
    /// draw that overlaps the new bounds ends the search, since merging past it would reorder
    /// overlapping content. For example, with ops [A on page 1, B on page 2], a page-1 draw that
    /// misses B is appended to A.
    /// </summary>
    private bool TryMergeLookback(List<FrameOp> ops, int index, PixelRect bounds,
        CoverageSource coverage, LutSource lut, AtlasPage? clipKey, GpuBlendState blend,
        GpuPipelineKind pipeline)
    {
        var first = Math.Max(0, ops.Count - LookbackWindow);
        for (var p = ops.Count - 1; p >= first; p--)
        {
            if (ops[p] is not DrawFrameOp draw)
                break;

            if (draw.CopyOp is null && draw.Pipeline == pipeline && draw.Blend == blend
                && CoverageSource.Compatible(draw.Coverage, coverage) && LutSource.Compatible(draw.Lut, lut)
                && Compatible(draw.Clip, clipKey))
            {
                _graph.AppendToDrawOp(draw, index, bounds, coverage, lut, clipKey);
                return true;
            }

            if (Intersects(bounds, draw.Bounds))
                return false;
        }

        return false;
    }

    /// <summary>
    /// Uses half-open rects, so rects that only touch along an edge do not intersect, and an empty
    /// rect intersects nothing.
    /// </summary>
    private static bool Intersects(PixelRect a, PixelRect b) =>
        !a.IsEmpty && !b.IsEmpty && a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// A null page means the draw needs no texture in that slot, so it matches any page.
    /// </summary>
    private static bool Compatible(AtlasPage? a, AtlasPage? b) =>
        a is null || b is null || ReferenceEquals(a, b);

    /// <summary>
    /// Linear over the group's rects, which are at most MaxDstGroup.
    /// </summary>
    private bool OverlapsGroup(PixelRect r)
    {
        foreach (var t in _dstRects)
        {
            if (!t.Intersect(r).IsEmpty)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Emits one mask instance. <c>left</c>/<c>top</c> is the device position of the mask's
    /// origin, which differs from <paramref name="bounds"/> when the mask is cropped by the clip.
    /// </summary>
    private void EmitMask(ref GpuQuadInstance q, AtlasSlot slot, int left, int top,
        PixelRect bounds, LutSource lut, BlendMode mode)
    {
        slot.Touch(_frame);
        q.Bounds = Box(bounds);
        q.Kinds.Shape = QuadShape.Mask;
        q.Texture = new Vector4(slot.X - left, slot.Y - top, 0, 0);
        Emit(ref q, new CoverageSource(slot.Page), lut, mode, _state.Clip);
    }

    private void FillRect(Rect rect, Graphics.Commands.PaintData paint, object brush, bool aa)
    {
        var ctm = _state.Ctm;
        // Any transform with rotation or skew draws the rect as a path mask instead.
        if (!ctm.IsScaleTranslate())
        {
            FillPath(VectorPath.FromRect(rect), paint, brush, aa);
            return;
        }

        var clip = _state.Clip;
        if (clip.IsEmpty) return;

        // aa=false snaps the device bounds and the shape.
        var transformed = rect.TransformBounds(ctm);
        // Without AA, both the shape and the bounds snap; for example, 3.4..7.6 becomes 3..8.
        if (!aa)
            transformed = Rect.FromLTRB(
                MathF.Round(transformed.Left), MathF.Round(transformed.Top),
                MathF.Round(transformed.Right), MathF.Round(transformed.Bottom));

        // The bounds are rounded out to whole pixels and cut to the clip; the shape keeps its
        // fractional edges for anti-aliasing.
        var bounds = PixelRect.RoundOut(transformed).Intersect(clip.Bounds);
        if (bounds.IsEmpty) return;

        var instance = new GpuQuadInstance();
        if (!SetPaint(ref instance, paint, brush, out var lut, out var blend)) return;

        instance.Bounds = Box(bounds);
        instance.Shape = Box(transformed);
        instance.Kinds.Shape = QuadShape.Rect;
        Emit(ref instance, default, lut, blend, clip);
    }

    /// <summary>
    /// Excludes flips, zero scale, rotation and skew. Radii are scaled straight by M11 and M22,
    /// which holds only for positive axis scales.
    /// </summary>
    private static bool IsPositiveScaleTranslate(Matrix3x2 m) =>
        m.M12 == 0 && m.M21 == 0 && m.M11 > 0 && m.M22 > 0;

    private void FillRoundRect(RoundRect shape, Graphics.Commands.PaintData paint,
        object brush, bool aa)
    {
        var ctm = _state.Ctm;
        if (!IsPositiveScaleTranslate(ctm))
        {
            FillPath(VectorPath.FromRoundRect(shape), paint, brush, aa);
            return;
        }

        var clip = _state.Clip;
        if (clip.IsEmpty) return;

        var transformed = shape.Rect.TransformBounds(ctm);
        var bounds = PixelRect.RoundOut(transformed).Intersect(clip.Bounds);
        if (bounds.IsEmpty) return;

        var instance = new GpuQuadInstance();
        if (!SetPaint(ref instance, paint, brush, out var lut, out var blend)) return;

        instance.Bounds = Box(bounds);
        instance.Shape = Box(transformed);
        SetRadii(ref instance, shape, ctm.M11, ctm.M22);
        instance.Kinds.Shape = QuadShape.RoundRect;
        // The Aliased bit is added without clearing the paint kind SetPaint chose.
        if (!aa)
            instance.Kinds.Paint |= QuadPaint.Aliased;
        Emit(ref instance, default, lut, blend, clip);
    }

    /// <summary>
    /// Components are ordered top-left, top-right, bottom-right, bottom-left; widths are scaled by
    /// sx and heights by sy. A 4x4 corner at scale 2 becomes 8x8.
    /// </summary>
    private static void SetRadii(ref GpuQuadInstance q, RoundRect s, float sx, float sy)
    {
        q.RadiiX = new Vector4(s.TopLeft.Width, s.TopRight.Width, s.BottomRight.Width,
            s.BottomLeft.Width) * sx;
        q.RadiiY = new Vector4(s.TopLeft.Height, s.TopRight.Height, s.BottomRight.Height,
            s.BottomLeft.Height) * sy;
    }

    private void StrokeRect(Rect rect, Graphics.Commands.PaintData paint, object brush,
        Stroke stroke, bool aa)
    {
        var ctm = _state.Ctm;
        // A ring fits only undashed miter-joined strokes whose miter limit keeps the right-angle
        // corners square, since a 90° miter is about 1.414 widths long. The stroke must also be
        // narrower than the rect, so the hole is not empty. For rect (0,0)-(100,50) at width 4,
        // the outer rect is (-2,-2)-(102,52) and the inner (2,2)-(98,48).
        if (IsPositiveScaleTranslate(ctm) && stroke.Dashes is null
            && stroke.Join == StrokeJoin.Miter && stroke.MiterLimit >= 1.5f
            && stroke.Width > 0 && stroke.Width < rect.Width && stroke.Width < rect.Height)
        {
            var half = stroke.Width * 0.5f;
            EmitRing(rect.Inflate(half), rect.Inflate(-half), default, default, paint, brush, aa);
            return;
        }

        var path = VectorPath.FromRect(rect);
        // Next comes the strip path, which rasterizes only the band around a large interior; last,
        // the whole stroke is drawn as one path mask.
        if (IsPositiveScaleTranslate(ctm)
            && TryStrokeHollowStrips(path, rect, default, default, paint, brush, stroke, aa))
            return;

        StrokePath(path, paint, brush, stroke, aa);
    }

    private void StrokeRoundRect(RoundRect shape, Graphics.Commands.PaintData paint,
        object brush, Stroke stroke, bool aa)
    {
        // A corner's outer radius grows by half the stroke width; a sharp corner stays sharp.
        static float Grow(float v, float l) => v > 0 ? v + l : 0;

        var ctm = _state.Ctm;
        var rect = shape.Rect;
        // The ring needs a uniform scale and circular corners, so one radii vector serves both
        // axes. Sharp corners also need a square miter.
        if (IsPositiveScaleTranslate(ctm) && ctm.M11 == ctm.M22 && stroke.Dashes is null
            && stroke.Width > 0 && stroke.Width < rect.Width && stroke.Width < rect.Height
            && IsCircular(shape, out var hasSharpCorner)
            && (!hasSharpCorner || stroke.Join == StrokeJoin.Miter && stroke.MiterLimit >= 1.5f))
        {
            var half = stroke.Width * 0.5f;
            var radii = new Vector4(
                Grow(shape.TopLeft.Width, half), Grow(shape.TopRight.Width, half),
                Grow(shape.BottomRight.Width, half), Grow(shape.BottomLeft.Width, half));
            // Only the outer radii are given; EmitRing derives the hole's radii from the band
            // width.
            EmitRing(rect.Inflate(half), rect.Inflate(-half), radii, radii, paint, brush, aa);
            return;
        }

        var path = VectorPath.FromRoundRect(shape);
        if (IsPositiveScaleTranslate(ctm))
        {
            // The device radii give the strip path its corner clearance, so strips cover every
            // curved part.
            var radiiX = new Vector4(shape.TopLeft.Width, shape.TopRight.Width,
                shape.BottomRight.Width, shape.BottomLeft.Width) * ctm.M11;
            var radiiY = new Vector4(shape.TopLeft.Height, shape.TopRight.Height,
                shape.BottomRight.Height, shape.BottomLeft.Height) * ctm.M22;
            if (TryStrokeHollowStrips(path, rect, radiiX, radiiY, paint, brush, stroke, aa))
                return;
        }

        StrokePath(path, paint, brush, stroke, aa);
    }

    private static bool IsCircular(RoundRect s, out bool hasSharpCorner)
    {
        // Sharpness is judged by corner widths alone; circularity needs each corner's width to
        // equal its height.
        hasSharpCorner = s.TopLeft.Width == 0 || s.TopRight.Width == 0
            || s.BottomRight.Width == 0 || s.BottomLeft.Width == 0;
        return s.TopLeft.Width == s.TopLeft.Height && s.TopRight.Width == s.TopRight.Height
            && s.BottomRight.Width == s.BottomRight.Height
            && s.BottomLeft.Width == s.BottomLeft.Height;
    }

    /// <summary>
    /// Draws a fill with a hole cut in the middle. The outer rect and radii are given in
    /// local space and transformed here.
    /// </summary>
    private void EmitRing(Rect outer, Rect inner, Vector4 radiiX, Vector4 radiiY,
        Graphics.Commands.PaintData paint, object brush, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty) return;

        var ctm = _state.Ctm;
        var transformedOuter = outer.TransformBounds(ctm);
        var transformedInner = inner.TransformBounds(ctm);
        var bounds = PixelRect.RoundOut(transformedOuter).Intersect(clip.Bounds);
        if (bounds.IsEmpty) return;

        var instance = new GpuQuadInstance();
        if (!SetPaint(ref instance, paint, brush, out var lut, out var blend)) return;

        instance.Shape = Box(transformedOuter);
        instance.Texture = Box(transformedInner);
        instance.RadiiX = radiiX * ctm.M11;
        instance.RadiiY = radiiY * ctm.M22;
        instance.Kinds.Shape = QuadShape.Ring;
        if (!aa)
            instance.Kinds.Paint |= QuadPaint.Aliased;

        // The hole's corner radii are the outer radii minus the band width.
        if (blend == BlendMode.SrcOver)
        {
            // The band is measured at the left and top edges. For example, an outer radius of 10
            // and a band of 4 give a hole radius of 6, and a band of 12 gives 0.
            var bandX = transformedInner.Left - transformedOuter.Left;
            var bandY = transformedInner.Top - transformedOuter.Top;
            var coreRx = Vector4.Max(instance.RadiiX - new Vector4(bandX), Vector4.Zero);
            var coreRy = Vector4.Max(instance.RadiiY - new Vector4(bandY), Vector4.Zero);
            // Splitting into strips is tried only for SrcOver; other modes draw the ring as one
            // instance.
            if (TryEmitHollowStrips(ref instance, bounds, transformedInner, coreRx, coreRy, lut, blend, clip))
                return;
        }

        instance.Bounds = Box(bounds);
        Emit(ref instance, default, lut, blend, clip);
    }

    /// <summary>
    /// Skips the empty interior of a large hollow shape by emitting the same instance as four
    /// strips around the hole; each strip still runs the full per-pixel shape test.
    /// </summary>
    private bool TryEmitHollowStrips(ref GpuQuadInstance q, PixelRect area,
        Rect coreRect, Vector4 coreRx, Vector4 coreRy, LutSource lut, BlendMode mode, ClipInfo clip)
    {
        int left = (int)MathF.Ceiling(coreRect.Left + MathF.Max(coreRx.X, coreRx.W)) + 1;
        int right = (int)MathF.Floor(coreRect.Right - MathF.Max(coreRx.Y, coreRx.Z)) - 1;
        int top = (int)MathF.Ceiling(coreRect.Top + MathF.Max(coreRy.X, coreRy.Y)) + 1;
        int bottom = (int)MathF.Floor(coreRect.Bottom - MathF.Max(coreRy.Z, coreRy.W)) - 1;
        if (right <= left || bottom <= top)
            return false;

        var core = PixelRect.FromLTRB(left, top, right, bottom).Intersect(area);
        if (core.IsEmpty || (long)core.Width * core.Height < 4096)
            return false;

        if (core.Y > area.Y)
        {
            q.Bounds = Box(PixelRect.FromLTRB(area.X, area.Y, area.Right, core.Y));
            // The same instance is emitted each time, with only its bounds changed.
            Emit(ref q, default, lut, mode, clip);
        }

        if (area.Bottom > core.Bottom)
        {
            q.Bounds = Box(PixelRect.FromLTRB(area.X, core.Bottom, area.Right, area.Bottom));
            Emit(ref q, default, lut, mode, clip);
        }

        if (core.X > area.X)
        {
            q.Bounds = Box(PixelRect.FromLTRB(area.X, core.Y, core.X, core.Bottom));
            Emit(ref q, default, lut, mode, clip);
        }

        if (area.Right > core.Right)
        {
            q.Bounds = Box(PixelRect.FromLTRB(core.Right, core.Y, area.Right, core.Bottom));
            Emit(ref q, default, lut, mode, clip);
        }

        return true;
    }

    /// <summary>
    /// Paint is resolved before rasterizing, so a fully transparent fill costs no mask work. The
    /// mask covers exactly the clipped bounds, so its origin is the bounds' origin.
    /// </summary>
    private void FillPath(VectorPath path, Graphics.Commands.PaintData paint, object brush, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty || path.IsEmpty) return;

        var ctm = _state.Ctm;
        var bounds = PixelRect.RoundOut(path.Bounds.TransformBounds(ctm)).Intersect(clip.Bounds);
        if (bounds.IsEmpty)
            return;

        var q = new GpuQuadInstance();
        if (!SetPaint(ref q, paint, brush, out var lut, out var blend))
            return;

        if (!PathMask(path, stroke: null, ctm, bounds, aa, out var slot))
            return;

        EmitMask(ref q, slot, bounds.X, bounds.Y, bounds, lut, blend);
    }

    /// <summary>
    /// Returns true once the stroke is fully handled, including when nothing draws: an empty clip,
    /// zero scale, empty bounds or a transparent paint. Returns false to let the caller stroke the
    /// path whole. The core excludes the corner radii and the stroke outset on both sides and must
    /// reach 16x1024 pixels, such as 128x128.
    /// </summary>
    private bool TryStrokeHollowStrips(VectorPath path, Rect localRect, Vector4 radiiX,
        Vector4 radiiY, Graphics.Commands.PaintData paint, object brush, Stroke stroke, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty)
            return true;

        var ctm = _state.Ctm;
        if (ctm.MaxScale() <= 0)
            return true;

        var strokeBounds = localRect.Inflate(stroke.Outset).TransformBounds(ctm);
        var bounds = PixelRect.RoundOut(strokeBounds).Intersect(clip.Bounds);
        if (bounds.IsEmpty)
            return true;

        var rect = localRect.TransformBounds(ctm);
        // The outset is scaled separately per axis, because strokes here run under positive
        // scale-translate transforms.
        var wx = stroke.Outset * ctm.M11;
        var wy = stroke.Outset * ctm.M22;
        var left = (int)MathF.Ceiling(rect.Left + MathF.Max(radiiX.X, radiiX.W) + wx) + 1;
        var right = (int)MathF.Floor(rect.Right - MathF.Max(radiiX.Y, radiiX.Z) - wx) - 1;
        var top = (int)MathF.Ceiling(rect.Top + MathF.Max(radiiY.X, radiiY.Y) + wy) + 1;
        var bottom = (int)MathF.Floor(rect.Bottom - MathF.Max(radiiY.Z, radiiY.W) - wy) - 1;
        if (right <= left || bottom <= top)
            return false;

        var core = PixelRect.FromLTRB(left, top, right, bottom).Intersect(bounds);
        if (core.IsEmpty || (long)core.Width * core.Height < 16 * 1024)
            return false;

        var q = new GpuQuadInstance();
        if (!SetPaint(ref q, paint, brush, out var lut, out var blend))
            return true;

        if (core.Y > bounds.Y)
            EmitTiledPathMask(ref q, path, stroke, ctm,
                PixelRect.FromLTRB(bounds.X, bounds.Y, bounds.Right, core.Y), aa, lut, blend);
        if (bounds.Bottom > core.Bottom)
            EmitTiledPathMask(ref q, path, stroke, ctm,
                PixelRect.FromLTRB(bounds.X, core.Bottom, bounds.Right, bounds.Bottom), aa, lut, blend);
        if (core.X > bounds.X)
            EmitTiledPathMask(ref q, path, stroke, ctm,
                PixelRect.FromLTRB(bounds.X, core.Y, core.X, core.Bottom), aa, lut, blend);
        if (bounds.Right > core.Right)
            EmitTiledPathMask(ref q, path, stroke, ctm,
                PixelRect.FromLTRB(core.Right, core.Y, bounds.Right, core.Bottom), aa, lut, blend);

        return true;
    }

    /// <summary>
    /// Splits a strip into tiles no larger than an atlas page, so each tile's mask fits one regular
    /// allocation. A strip 2500 wide with 1024-pixel pages gives tiles 1024, 1024 and 452 wide.
    /// </summary>
    private void EmitTiledPathMask(ref GpuQuadInstance q, VectorPath path, Stroke? stroke,
        Matrix3x2 ctm, PixelRect strip, bool aa, LutSource lut, BlendMode mode)
    {
        var tile = _atlas.PageSize;
        for (var y = strip.Y; y < strip.Bottom; y += tile)
        {
            var height = Math.Min(tile, strip.Bottom - y);
            for (var x = strip.X; x < strip.Right; x += tile)
            {
                var width = Math.Min(tile, strip.Right - x);
                var tileBounds = new PixelRect(x, y, width, height);
                // Each tile goes through PathMask on its own, so tiles are cached and can fail
                // independently.
                if (PathMask(path, stroke, ctm, tileBounds, aa, out var slot))
                    EmitMask(ref q, slot, tileBounds.X, tileBounds.Y, tileBounds, lut, mode);
            }
        }
    }

    private void StrokePath(VectorPath path, Graphics.Commands.PaintData paint, object brush, Stroke stroke, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty || path.IsEmpty) return;

        var ctm = _state.Ctm;
        // A transform with no scale collapses the stroke, so nothing is drawn.
        if (ctm.MaxScale() <= 0) return;

        // The bounds include the stroke's outset, so the widened outline lies within the mask.
        var outset = path.Bounds.Inflate(stroke.Outset);
        var bounds = PixelRect.RoundOut(outset.TransformBounds(ctm)).Intersect(clip.Bounds);
        if (bounds.IsEmpty)
            return;

        var q = new GpuQuadInstance();
        if (!SetPaint(ref q, paint, brush, out var lut, out var blend))
            return;

        if (!PathMask(path, stroke, ctm, bounds, aa, out var slot))
            return;

        EmitMask(ref q, slot, bounds.X, bounds.Y, bounds, lut, blend);
    }

    /// <summary>
    /// Returns a coverage slot for <paramref name="path"/> under <paramref name="ctm"/>,
    /// cropped to <paramref name="area"/>, rasterizing it on a cache miss.
    /// </summary>
    private bool PathMask(VectorPath path, Stroke? stroke, in Matrix3x2 ctm, PixelRect area, bool aa, out AtlasSlot slot)
    {
        // Peel the integer part of the translation into the mask rect, so the cached
        // coverage does not depend on the path's whole-pixel position.
        var translateX = 0;
        var translateY = 0;
        var localCtm = ctm;
        var localArea = area;
        // The integer part of the translation is peeled off only while it is well within float
        // range.
        if (MathF.Abs(ctm.M31) < 1e7f && MathF.Abs(ctm.M32) < 1e7f)
        {
            // For M31 = 105.3, translateX is 105, the local transform keeps 0.3, and the area
            // moves 105 pixels left. The same path drawn 1 pixel further right therefore gives the
            // same key.
            translateX = (int)MathF.Floor(ctm.M31);
            translateY = (int)MathF.Floor(ctm.M32);
            if (translateX != 0 || translateY != 0)
            {
                localCtm = new Matrix3x2(ctm.M11, ctm.M12, ctm.M21, ctm.M22,
                    ctm.M31 - translateX, ctm.M32 - translateY);
                localArea = new PixelRect(area.X - translateX, area.Y - translateY,
                    area.Width, area.Height);
            }
        }

        PathMaskKey key;
        var cacheable = PathMaskKey.IsCacheable(path);
        // Paths that cannot be cached get a default key and are always rasterized.
        key = cacheable ? new PathMaskKey(path, stroke, localCtm, localArea, aa) : default;
        if (cacheable && _pathCache.TryGet(key, _frame, out slot))
            return true;

        // The slot has the area's size; only the position moved with the translation.
        if (!Allocate(localArea.Width, localArea.Height, out slot))
            return false;

        _poly.Clear();
        if (stroke is null)
        {
            // Fills are flattened straight into device space at 0.05 pixel tolerance, culled to
            // the area plus a one-pixel margin.
            Flattener.FlattenToPolygons(path, localCtm, 0.05f, _poly,
                CullRect.FromPixels(localArea, 1f));
        }
        else
        {
            // Strokes are flattened and widened in local space, then transformed.
            var local = 0.05f / localCtm.MaxScale();

            // With dashes, the cull goes to the stroker instead of the flattener, so the polyline
            // keeps its full length for the dash pattern.
            var stage = RasterContext.LocalCull(localArea, localCtm, stroke);
            var widened = Stroker.Stroke(
                Flattener.FlattenToPolylines(path, local,
                    stroke.Dashes is null ? stage : null),
                stroke, local, _poly,
                stroke.Dashes is null ? null : stage,
                null);
            if (!widened)
                Degrade("Dash pattern produces more than 262144 visible"
                    + " dashes; stroked as a solid line.");
            // The widened polygons are moved from local space into device space before
            // rasterizing.
            _poly.Transform(localCtm);
        }

        // The slot is cleared before coverage is written. Stroked outlines are filled with
        // NonZero, because widened segments overlap each other.
        slot.Clear();
        _rasterizer.Fill(_poly, stroke is null ? path.FillRule : FillRule.NonZero, aa, localArea,
            _byteSink.Reset(slot.Page.Shadow, slot.Offset, slot.Page.Width, localArea));
        slot.Commit();
        PathMasksRasterized++;

        // Slots on transient pages do not outlive the frame, so they are not cached.
        if (cacheable && !slot.Page.IsTransient)
            _pathCache.Add(key, slot, _frame);
        return true;
    }

    /// <summary>
    /// Three sigma plus one pixel, rounded up and capped so the int cast is defined: sigma 2.5
    /// gives ceil(7.5) + 1 = 9.
    /// </summary>
    private static int ShadowMargin(float sigma) =>
        (int)Math.Min(MathF.Ceiling(sigma * 3f) + 1f, 16_777_216f);

    private void BoxShadow(Graphics.Commands.BoxShadowCmd c)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty) return;
        if (!ShadowRasterizer.HasFiniteParameters(c))
        {
            Degrade("Box shadow with non-finite parameters ignored.");
            return;
        }

        // This negated test also rejects a NaN alpha, not just zero.
        if (!(c.Color.A > 0)) return;
        var ctm = _state.Ctm;

        // Rotated, skewed or flipped shadows are computed entirely on the CPU.
        if (!IsPositiveScaleTranslate(ctm))
        {
            BoxShadowOnCpu(c);
            return;
        }

        var sigma = ShadowRasterizer.Sigma(c, ctm, out var sigmaClamped);
        if (sigmaClamped) Degrade(ShadowRasterizer.SigmaClampedMessage);

        // With fusion support, a blurred outer shadow first tries the cached nine-slice mask. That
        // path returns true even when the patch is empty, so nothing more is drawn.
        if (_supportsFusedFilterLayer && c.Inset == 0 && sigma >= 0.30f
            && TryEmitNineSliceShadow(c, ctm, clip))
            return;

        var margin = ShadowMargin(sigma);

        var outer = new RoundRect(
            c.Shape.Rect.Offset(c.OffsetX, c.OffsetY),
            c.Shape.TopLeft, c.Shape.TopRight, c.Shape.BottomRight, c.Shape.BottomLeft);
        var color = GradientLuts.Premultiply(c.Color);

        var instance = new GpuQuadInstance { Color = color };
        // The unshifted box rect and its device radii are stored: Paint0 holds the rect, Paint1
        // the x radii, Texture the y radii.
        instance.Paint0 = Box(c.Shape.Rect.TransformBounds(ctm));
        instance.Paint1 = new Vector4(
            c.Shape.TopLeft.Width, c.Shape.TopRight.Width,
            c.Shape.BottomRight.Width, c.Shape.BottomLeft.Width) * ctm.M11;
        instance.Texture = new Vector4(
            c.Shape.TopLeft.Height, c.Shape.TopRight.Height,
            c.Shape.BottomRight.Height, c.Shape.BottomLeft.Height) * ctm.M22;
        // Sigma goes in Extra.X, which Emit also reads when choosing a pipeline for inset shadows.
        instance.Extra = new Vector4(sigma, 0, 0, 0);

        PixelRect area;
        RoundRect shadowShape;
        if (c.Inset == 0)
        {
            shadowShape = c.Spread != 0 ? outer.Inflate(c.Spread) : outer;
            var bounds = PixelRect.RoundOut(shadowShape.Rect.TransformBounds(ctm));
            if (bounds.IsEmpty) return;
            // An outer shadow covers the spread shape grown by the blur margin, cut to the clip.
            area = Inflate(bounds, margin).Intersect(clip.Bounds);
            instance.Kinds.Shape = QuadShape.OuterShadow;
        }
        else
        {
            shadowShape = outer.Inflate(-c.Spread);
            // An inset shadow is confined to the box itself.
            area = PixelRect.RoundOut(c.Shape.Rect.TransformBounds(ctm)).Intersect(clip.Bounds);
            instance.Kinds.Shape = QuadShape.InsetShadow;
        }

        if (area.IsEmpty) return;

        var transformed = shadowShape.Rect.TransformBounds(ctm);
        instance.Shape = Box(transformed);
        SetRadii(ref instance, shadowShape, ctm.M11, ctm.M22);
        if (c.Inset == 0)
        {
            // An outer shadow is not drawn under its own box.
            if (TryEmitHollowStrips(ref instance, area, c.Shape.Rect.TransformBounds(ctm),
                instance.Paint1, instance.Texture, default, BlendMode.SrcOver, clip))
                return;
        }
        else
        {
            // A blurred inset shadow leaves flat only the part of the shape at least one margin
            // inside its edges. For a transformed shape 0..100 with margin 9, the hole is 9..91.
            var blurRect = sigma < 0.30f ? transformed
                : Rect.FromLTRB(transformed.Left + margin, transformed.Top + margin,
                    transformed.Right - margin, transformed.Bottom - margin);
            if (blurRect.Width > 0 && blurRect.Height > 0
                && TryEmitHollowStrips(ref instance, area, blurRect,
                    instance.RadiiX, instance.RadiiY, default, BlendMode.SrcOver, clip))
                return;
        }

        // Otherwise one instance covers the whole shadow area.
        instance.Bounds = Box(area);
        Emit(ref instance, default, default, BlendMode.SrcOver, clip);
    }

    private static PixelRect Inflate(PixelRect r, int d) =>
        new(r.X - d, r.Y - d, r.Width + 2 * d, r.Height + 2 * d);

    /// <summary>
    /// Returns true when the shadow is fully handled, including when ComputePatch finds nothing to
    /// draw; false sends the caller to the per-pixel shadow. Masks larger than a page minus 64 on a
    /// side, or over 360,000 pixels, are declined.
    /// </summary>
    private bool TryEmitNineSliceShadow(Graphics.Commands.BoxShadowCmd c, Matrix3x2 ctm,
        ClipInfo clip)
    {
        if (!_shadows.ComputePatch(c, ctm, clip.Bounds, _window, out var p, _degraded))
            return true;

        var mask = p.MaskRect;
        var maxMask = Math.Max(64, _atlas.PageSize - 64);
        if (mask.Width <= 0 || mask.Height <= 0 || mask.Width > maxMask
            || mask.Height > maxMask || (long)mask.Width * mask.Height > 90_000 * 4L)
            return false;

        if (!TryGetShadowSlot(p.Mask, mask.Width, mask.Height, out var slot))
            return false;
        slot.Touch(_frame);

        var color = GradientLuts.Premultiply(c.Color);
        var outRect = p.OutRect;
        var instance = new GpuQuadInstance { Color = color };
        instance.Kinds.Shape = QuadShape.Mask;
        instance.Kinds.Paint = QuadPaint.Solid;

        // A patch that needs no stretching is drawn as one mask quad.
        if (!p.IsNineSlice)
        {
            instance.Bounds = Box(outRect);
            instance.Texture = new Vector4(slot.X - mask.X, slot.Y - mask.Y, 0, 0);
            Emit(ref instance, new CoverageSource(slot.Page), default, BlendMode.SrcOver, clip);
            return true;
        }

        var x0 = outRect.X;
        // Each axis splits into three bands. The first reads the mask directly, up to StretchX0.
        // The middle repeats one mask column over ShrinkX pixels. The last reads the mask shifted
        // by ShrinkX. With ShrinkX zero, the middle and last bands collapse onto the right edge.
        var stretchX0 = p.ShrinkX > 0
            ? Math.Max(x0, Math.Min(outRect.Right, p.StretchX0))
            : outRect.Right;
        var stretchX1 = p.ShrinkX > 0
            ? Math.Max(stretchX0, Math.Min(outRect.Right, p.StretchX0 + p.ShrinkX))
            : outRect.Right;
        var x1 = outRect.Right;
        var y0 = outRect.Y;
        var stretchY0 = p.ShrinkY > 0
            ? Math.Max(y0, Math.Min(outRect.Bottom, p.StretchY0))
            : outRect.Bottom;
        var stretchY1 = p.ShrinkY > 0
            ? Math.Max(stretchY0, Math.Min(outRect.Bottom, p.StretchY0 + p.ShrinkY))
            : outRect.Bottom;
        var y1 = outRect.Bottom;
        var minX = slot.X;
        var maxX = slot.X + mask.Width - 1;
        var minY = slot.Y;
        var maxY = slot.Y + mask.Height - 1;
        // Atlas column and row the stretched bands repeat, kept inside the slot.
        var clampCol = Math.Max(minX, Math.Min(maxX, slot.X + (p.StretchX0 - mask.X)));
        var clampRow = Math.Max(minY, Math.Min(maxY, slot.Y + (p.StretchY0 - mask.Y)));

        // Texture.Z = 1 tells the shader to clamp texels to the rect in Shape. Collapsing an
        // axis's clamp range to one column or row repeats it across the stretched band.
        void EmitSlice(int left, int top, int right, int bottom, int offsetX, int offsetY,
            bool clampX, bool clampY)
        {
            if (right <= left || bottom <= top) return;
            instance.Bounds = new Vector4(left, top, right, bottom);
            if (clampX || clampY)
            {
                instance.Texture = new Vector4(offsetX, offsetY, 1, 0);
                instance.Shape = new Vector4(clampX ? clampCol : minX,
                    clampY ? clampRow : minY, clampX ? clampCol : maxX,
                    clampY ? clampRow : maxY);
            }
            else instance.Texture = new Vector4(offsetX, offsetY, 0, 0);
            Emit(ref instance, new CoverageSource(slot.Page), default, BlendMode.SrcOver, clip);
        }

        var offX = slot.X - mask.X;
        // Bands past the stretch read the mask ShrinkX columns earlier. For example, with mask.X
        // 0, StretchX0 20, ShrinkX 100 and a 40-pixel mask, device x 120 reads mask column 20 and
        // x 139 reads column 39.
        var offXStretch = slot.X - mask.X - p.ShrinkX;
        var offY = slot.Y - mask.Y;
        var offYStretch = slot.Y - mask.Y - p.ShrinkY;

        EmitSlice(x0, y0, stretchX0, stretchY0, offX, offY, false, false);
        EmitSlice(stretchX0, y0, stretchX1, stretchY0, offX, offY, true, false);
        EmitSlice(stretchX1, y0, x1, stretchY0, offXStretch, offY, false, false);
        EmitSlice(x0, stretchY0, stretchX0, stretchY1, offX, offY, false, true);
        if (stretchX1 > stretchX0 && stretchY1 > stretchY0)
        {
            // The centre band is drawn only when it has area and the mask texel it repeats is
            // non-zero; a zero texel would add nothing.
            var centerIndex = (p.StretchY0 - mask.Y) * mask.Width + (p.StretchX0 - mask.X);
            if ((uint)centerIndex < (uint)p.Mask.Length && p.Mask[centerIndex] > 0)
                EmitSlice(stretchX0, stretchY0, stretchX1, stretchY1, offX, offY, true, true);
        }
        EmitSlice(stretchX1, stretchY0, x1, stretchY1, offXStretch, offY, false, true);
        EmitSlice(x0, stretchY1, stretchX0, y1, offX, offYStretch, false, false);
        EmitSlice(stretchX0, stretchY1, stretchX1, y1, offX, offYStretch, true, false);
        EmitSlice(stretchX1, stretchY1, x1, y1, offXStretch, offYStretch, false, false);
        return true;
    }

    /// <summary>
    /// Entries are keyed by the identity of the mask array. An entry whose slot was evicted is
    /// removed and the mask is uploaded again. At most 64 entries are kept, evicting the least
    /// recently used.
    /// </summary>
    private bool TryGetShadowSlot(float[] mask, int w, int h, out AtlasSlot slot)
    {
        for (var i = 0; i < _shadowSlots.Count; i++)
        {
            var entry = _shadowSlots[i];
            if (ReferenceEquals(entry.Mask, mask))
            {
                if (entry.Slot.IsValid)
                {
                    entry.LastUsed = _frame;
                    _shadowSlots[i] = entry;
                    slot = entry.Slot;
                    return true;
                }

                _shadowSlots.RemoveAt(i);
                break;
            }
        }

        if (!_atlas.TryAllocate(w, h, out slot))
            return false;

        var shadow = slot.Page.Shadow;
        var stride = slot.Page.Width;
        for (var row = 0; row < h; row++)
        {
            var dst = slot.Offset + row * stride;
            var src = row * w;
            for (var col = 0; col < w; col++)
                shadow[dst + col] = ScalarKernels.ToByte(mask[src + col]);
        }

        slot.Commit();
        // A slot on a transient page does not outlive the frame, so it is not cached.
        if (!slot.Page.IsTransient)
        {
            if (_shadowSlots.Count >= 64)
            {
                var oldest = 0;
                for (var i = 1; i < _shadowSlots.Count; i++)
                {
                    if (_shadowSlots[i].LastUsed < _shadowSlots[oldest].LastUsed)
                        oldest = i;
                }

                _shadowSlots.RemoveAt(oldest);
            }

            _shadowSlots.Add(new ShadowSlotEntry { Mask = mask, Slot = slot, LastUsed = _frame });
        }

        return true;
    }

    /// <summary>
    /// Drops shadow slots that were evicted from the atlas or have been idle for more than
    /// <paramref name="maxIdleFrames"/> frames.
    /// </summary>
    internal void PruneShadowSlots(long currentFrame, long maxIdleFrames = 120)
    {
        for (var i = _shadowSlots.Count - 1; i >= 0; i--)
        {
            var entry = _shadowSlots[i];
            if (!entry.Slot.IsValid || currentFrame - entry.LastUsed > maxIdleFrames)
                _shadowSlots.RemoveAt(i);
        }
    }

    /// <summary>
    /// Clears the slot cache together with the rasterizer's mask cache, since the slots are keyed
    /// by the rasterizer's mask arrays.
    /// </summary>
    internal void ClearShadowSlots()
    {
        _shadowSlots.Clear();
        _shadows.ClearCache();
    }

    /// <summary>
    /// Compute returns coverage over maskWindow, but only writeRegion is uploaded. Each row's
    /// source index is relative to maskWindow: with maskWindow at (10,10), width 100, and
    /// writeRegion at (30,40), the first row starts at (40-10)*100 + 20.
    /// </summary>
    private void BoxShadowOnCpu(Graphics.Commands.BoxShadowCmd c)
    {
        if (!_shadows.Compute(c, _state.Ctm, _state.Clip.Bounds, _window,
            out var coverage, out var maskWindow, out var writeRegion, _degraded))
            return;
        if (!Allocate(writeRegion.Width, writeRegion.Height, out var slot))
            return;

        var shadow = slot.Page.Shadow;
        for (var row = 0; row < writeRegion.Height; row++)
        {
            var dst = slot.Offset + row * slot.Page.Width;
            var src = (writeRegion.Y - maskWindow.Y + row) * maskWindow.Width
                + (writeRegion.X - maskWindow.X);
            for (var col = 0; col < writeRegion.Width; col++)
                shadow[dst + col] = ScalarKernels.ToByte(coverage[src + col]);
        }

        slot.Commit();
        var instance = new GpuQuadInstance { Color = GradientLuts.Premultiply(c.Color) };
        EmitMask(ref instance, slot, writeRegion.X, writeRegion.Y, writeRegion, default,
            BlendMode.SrcOver);
    }

    /// <summary>
    /// The state is pushed first, so PopLayer can restore it on every path. A filter layer is tried
    /// first; if it declines, the layer continues without its filter as a plain offscreen group.
    /// Layer bounds narrow the clip even for a layer drawn in place.
    /// </summary>
    private void PushLayer(Graphics.Commands.PushLayerCmd c, bool isolate, Filter? filter)
    {
        _stack.Push(_state);
        var frame = RentLayerFrame(_target, c.Opacity, c.BlendMode);
        _layers.Push(frame);

        if (filter is not null && PushFilterLayer(c, frame, filter))
            return;

        var clip = _state.Clip;
        if (c.HasBounds != 0)
        {
            var ctm = _state.Ctm;
            clip = ClipWithBounds(clip, PixelRect.RoundOut(c.Bounds.TransformBounds(ctm)));
        }
        _state = _state.With(clip);

        // A layer that needs no isolation records straight into the parent; its frame has no
        // target, so the pop only restores state.
        if (!isolate) return;

        // A layer with an empty clip, or a fully transparent SrcOver layer, gets an empty clip, so
        // every draw inside is skipped.
        if (clip.IsEmpty || (c.Opacity <= 0 && c.BlendMode == BlendMode.SrcOver))
        {
            _state = _state.With(ClipInfo.Empty);
            return;
        }

        // Past the depth limit, content is drawn in place; the frame is not marked offscreen, so
        // the pop does not decrement the depth.
        if (_layerDepth >= MaxLayerDepth)
        {
            Degrade($"Layers nested deeper than {MaxLayerDepth} are drawn without an offscreen group"
                + " (opacity and blend mode ignored).");
            return;
        }

        _layerDepth++;
        frame.Offscreen = true;
        // The layer target has exactly the clip bounds, so nothing outside the clip is stored.
        var layer = _graph.RentTarget(clip.Bounds);
        _graph.Layers.Add(layer);
        frame.Layer = layer;
        _target = layer;
        _dstOp = null;
    }

    /// <summary>
    /// Records the layer's content onto an offscreen plane in local units, scaled to fit the
    /// texture limits. It projects the plane's corners through the 3D transform to find its screen
    /// area, and switches the window and state to the plane. The frame keeps what
    /// PopPerspectiveLayer needs to draw the plane back.
    /// </summary>
    private void PushPerspectiveLayer(Graphics.Commands.PushPerspectiveLayerCmd c, bool aa)
    {
        _stack.Push(_state);
        var frame = RentLayerFrame(_target, c.Opacity, c.BlendMode);
        frame.IsPerspective = true;
        frame.PerspectiveTransform = c.Transform;
        frame.PerspectiveOuterCtm = _state.Ctm;
        frame.PerspectiveBackfaceHidden = c.BackfaceHidden != 0;
        frame.PerspectiveAntiAlias = aa;
        frame.SavedWindow = _window;
        _layers.Push(frame);

        if (_state.Clip.IsEmpty || (c.Opacity <= 0 && c.BlendMode == BlendMode.SrcOver))
        {
            // An identity transform with an empty clip makes every draw inside the layer a no-op
            // until the pop restores the saved state.
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        if (!PerspectiveQuadRasterizer.IsFinite(c.Transform))
        {
            Degrade("Perspective layer with non-finite transform ignored.");
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        // Past the depth limit, content is drawn flat with the current transform; SavedWindow is
        // still restored on pop.
        if (_layerDepth >= MaxLayerDepth)
        {
            Degrade($"Layers nested deeper than {MaxLayerDepth} are drawn without an "
                + "offscreen group (perspective, opacity and blend mode ignored).");
            return;
        }

        Rect localBounds;
        if (c.HasBounds != 0)
        {
            localBounds = c.Bounds;
        }
        else if (Matrix3x2.Invert(_state.Ctm, out var inverseCtm))
        {
            var windowRect = new Rect(_window.X, _window.Y, _window.Width, _window.Height);
            localBounds = windowRect.TransformBounds(inverseCtm);
        }
        else
        {
            // A non-invertible transform falls back to the window's size at the local origin.
            localBounds = new Rect(0, 0, _window.Width, _window.Height);
        }

        if (!localBounds.IsFinite || localBounds.IsEmpty)
        {
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        var maxDimension = Math.Min(_maxTextureSize, MaxFilterTextureSize);

        var ctm = _state.Ctm;
        // The plane is drawn at least at one pixel per local unit, but no finer than needed to fit
        // maxDimension on each side.
        var planeScale = MathF.Max(ctm.MaxScale(), 1.0f);
        var fitScale = MathF.Min(
            maxDimension / MathF.Max(localBounds.Width, 0.001f),
            maxDimension / MathF.Max(localBounds.Height, 0.001f));
        if (planeScale > fitScale)
            planeScale = fitScale;

        // Cap the plane's pixel count.
        var localPixelArea = (double)localBounds.Width * localBounds.Height * planeScale * planeScale;
        // The plane is then capped at 16,777,216 pixels. For a 10000x10000 local rect at scale 1
        // with an 8192 limit, the fit scale 0.8192 gives 67,108,864 pixels, and the factor
        // sqrt(0.25) = 0.5 lowers the scale to 0.4096, giving 4096x4096.
        if (localPixelArea > 16777216.0)
        {
            var adjustment = Math.Sqrt(16777216.0 / localPixelArea);
            planeScale *= (float)adjustment;
        }

        if (planeScale <= 0 || !float.IsFinite(planeScale))
        {
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        var scaledRect = new Rect(
            localBounds.Left * planeScale,
            localBounds.Top * planeScale,
            localBounds.Width * planeScale,
            localBounds.Height * planeScale);

        var planePixels = PixelRect.RoundOut(scaledRect);
        if (planePixels.IsEmpty)
        {
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        // Rounding out can add a pixel, so each side is clamped again to maxDimension.
        if (planePixels.Width > maxDimension
            || planePixels.Height > maxDimension)
        {
            planePixels = new PixelRect(
                planePixels.X,
                planePixels.Y,
                Math.Min(planePixels.Width, maxDimension),
                Math.Min(planePixels.Height, maxDimension));
        }

        var clippedVerts = frame.PerspectiveClippedVerts
            ??= new PerspectiveQuadRasterizer.ClipVertex[6];
        var vertCount = PerspectiveQuadRasterizer.ProjectAndClip(
            localBounds,
            planePixels.X, planePixels.Y, planeScale,
            in c.Transform,
            in ctm,
            frame.PerspectiveBackfaceHidden,
            clippedVerts,
            out var screenBounds,
            out _);

        // Fewer than three vertices after projection and clipping leave no area to draw.
        if (vertCount < 3)
        {
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        var planeClipBounds = screenBounds.Intersect(_state.Clip.Bounds);
        if (planeClipBounds.IsEmpty)
        {
            _state = new State(Matrix3x2.Identity, ClipInfo.Empty);
            return;
        }

        _layerDepth++;
        frame.Offscreen = true;
        frame.PerspectiveLocalRect = localBounds;
        frame.PerspectiveScale = planeScale;
        frame.PerspectiveVertCount = vertCount;
        frame.PerspectiveScreenBounds = screenBounds;
        var layer = _graph.RentTarget(planePixels);
        _graph.Layers.Add(layer);
        frame.Layer = layer;
        _target = layer;
        _dstOp = null;
        // Inside the layer, the window becomes the plane and the transform becomes the plane scale
        // alone; the outer transform comes back at pop time.
        _window = planePixels;
        _state = new State(
            Matrix3x2.CreateScale(planeScale),
            RentClip(planePixels));
    }

    /// <summary>
    /// Restores the state saved at push, then composites the layer, if any, into its parent. The
    /// finally block recycles the frame on every return path.
    /// </summary>
    private void PopLayer()
    {
        if (_layers.Count == 0)
            return;

        var layer = _layers.Pop();
        try
        {
            var popping = _state; // its clip is the layer's screen region
            // With an empty save stack the current state is kept, so a stray pop cannot underflow.
            _state = _stack.Count > 0 ? _stack.Pop() : _state;

            if (layer.Offscreen)
                _layerDepth--;
            if (layer.Layer is null)
            {
                // A perspective layer drawn in place still changed nothing but the window, which
                // is restored here.
                if (layer.IsPerspective)
                {
                    _window = layer.SavedWindow;
                }
                return;
            }

            if (layer.IsPerspective)
            {
                PopPerspectiveLayer(layer);
                return;
            }

            if (layer.Filter is not null)
            {
                PopFilterLayer(layer);
                return;
            }

            _target = layer.Parent!;
            _dstOp = null;

            var child = layer.Layer!;
            var blend = ResolveBlend(layer.BlendMode);

            // Only the part of the layer inside the clip active within the layer is composited.
            var visible = child.Rect.Intersect(popping.Clip.Bounds);
            if (visible.IsEmpty)
                return;
            // The render-layer op comes before the quad that samples the layer, so the layer is
            // drawn first.
            _target.Ops.Add(_graph.RentRenderLayerOp(child));
            var instance = new GpuQuadInstance
            {
                Bounds = Box(visible),
                Color = new Vector4(layer.Opacity, 0, 0, 0),
                Texture = new Vector4(-child.Rect.X, -child.Rect.Y, 0, 0),
                Kinds = new QuadKinds { Shape = QuadShape.Layer }
            };

            // The composite uses a fresh rect clip of the layer's bounds, so any mask or shape
            // from the inner clip does not apply a second time.
            Emit(ref instance, new CoverageSource(child), default, blend, RentClip(popping.Clip.Bounds));
        }
        finally
        {
            ReturnLayerFrame(layer);
        }
    }

    /// <summary>
    /// Begins a filter layer: content records into a target sized to the layer bounds, or to
    /// the window grown by the filter's device outset, and the filter runs when it is popped.
    /// Returns false when the layer must be drawn without its filter.
    /// </summary>
    private bool PushFilterLayer(Graphics.Commands.PushLayerCmd c, LayerFrame frame, Filter filter)
    {
        var ctm = _state.Ctm;
        var clip = _state.Clip;
        FilterPlan.DeviceOutset(filter, ctm,
            out int leftOut, out int topOut, out int rightOut, out int bottomOut);
        var limit = PixelRect.FromLTRB(
            _window.X - Math.Min(leftOut, 256),
            _window.Y - Math.Min(topOut, 256),
            _window.Right + Math.Min(rightOut, 256),
            _window.Bottom + Math.Min(bottomOut, 256));

        PixelRect layerRect;
        if (c.HasBounds == 0)
            layerRect = limit;
        else
        {
            var transformed = PixelRect.RoundOut(c.Bounds.TransformBounds(ctm));
            layerRect = transformed.Intersect(limit);
        }

        PixelRect filtered;
        if (layerRect.IsEmpty || clip.IsEmpty || (c.Opacity <= 0 && c.BlendMode == BlendMode.SrcOver))
        {
            _state = _state.With(ClipInfo.Empty);
            return true;
        }

        // The filter's output reach uses the uncapped outsets; if even that misses the clip,
        // nothing of the layer can show.
        filtered = PixelRect.FromLTRB(
            layerRect.X - leftOut, layerRect.Y - topOut,
            layerRect.Right + rightOut, layerRect.Bottom + bottomOut);
        if (filtered.IsEmpty || clip.Bounds.Intersect(filtered).IsEmpty)
        {
            _state = _state.With(ClipInfo.Empty);
            return true;
        }

        if ((long)layerRect.Width * layerRect.Height > 16777216L
            || !FitsTexture(limit))
        {
            Degrade("Filter layer larger than 16777216 device pixels"
                + " drawn without its filter.");
            return false;
        }

        if (_layerDepth >= MaxLayerDepth)
        {
            Degrade($"Layers nested deeper than {MaxLayerDepth} are drawn without an"
                + " offscreen group (opacity, blend mode and filter ignored).");
            return false;
        }

        _layerDepth++;
        frame.Offscreen = true;
        frame.Filter = filter;
        frame.Ctm = ctm;
        frame.FilterLimit = limit;

        // The content clip becomes the layer rect alone, so content the filter may spread into the
        // visible area is recorded even where the outer clip would cut it. The outer clip applies
        // again at pop.
        var layer = _graph.RentTarget(layerRect);
        _graph.Layers.Add(layer);
        frame.Layer = layer;
        _target = layer;
        _dstOp = null;
        _state = _state.With(RentClip(layerRect));
        return true;
    }

    /// <summary>
    /// Both sides must fit the smaller of the device limit and MaxFilterTextureSize.
    /// </summary>
    private bool FitsTexture(PixelRect limit) =>
        limit.Width <= Math.Min(_maxTextureSize, MaxFilterTextureSize)
        && limit.Height <= Math.Min(_maxTextureSize, MaxFilterTextureSize);

    /// <summary>
    /// Applies a filter tail that was fused into the final composite: an upsample, a colour
    /// matrix, or both.
    /// </summary>
    private static void ApplyFusedTail(ref GpuQuadInstance q, FrameTarget source, in FusedLayerTail tail)
    {
        q.Texture = new Vector4(-source.Rect.X, -source.Rect.Y, tail.UpsampleScale, 0);
        q.Kinds.Reserved = tail.Mode;
        if ((tail.Mode & 1) != 0)
            q.RadiiY = new Vector4(0, 0, source.Rect.Width, source.Rect.Height);
        if ((tail.Mode & 2) != 0 && tail.Matrix is { } matrix)
        {
            q.Paint0 = new Vector4(matrix[0], matrix[1], matrix[2], matrix[3]);
            q.Paint1 = new Vector4(matrix[5], matrix[6], matrix[7], matrix[8]);
            q.Shape = new Vector4(matrix[10], matrix[11], matrix[12], matrix[13]);
            q.RadiiX = new Vector4(matrix[15], matrix[16], matrix[17], matrix[18]);
            q.Extra = new Vector4(matrix[4], matrix[9], matrix[14], matrix[19]);
        }
    }

    /// <summary>
    /// The filter runs with the transform and limit saved at push. The clip restored by PopLayer is
    /// passed as the output demand, so the plan may skip output nobody sees.
    /// </summary>
    private void PopFilterLayer(LayerFrame frame)
    {
        _target = frame.Parent!;
        _dstOp = null;
        var clip = _state.Clip;
        var result = RecordFilter(frame.Filter!, frame.Ctm, frame.Layer!, frame.FilterLimit,
            clip.Bounds, out var tail);
        if (result is null)
            return;

        var blend = ResolveBlend(frame.BlendMode);
        var visible = tail.OutputRect.Intersect(clip.Bounds);
        if (visible.IsEmpty)
            return;

        _target.Ops.Add(_graph.RentRenderLayerOp(result));
        var instance = new GpuQuadInstance
        {
            Bounds = Box(visible),
            Color = new Vector4(frame.Opacity, 0, 0, 0),
            Kinds = new QuadKinds { Shape = QuadShape.Layer }
        };
        ApplyFusedTail(ref instance, result, tail);
        Emit(ref instance, new CoverageSource(result), default, blend, clip);
    }

    /// <summary>
    /// Records the filter's passes, each into its own target, and returns the target holding
    /// the result. A trailing colour matrix and upsample are left to the caller's composite
    /// when fusion is supported.
    /// </summary>
    private FrameTarget? RecordFilter(Filter filter, Matrix3x2 ctm, FrameTarget source,
        PixelRect limit, PixelRect? outputDemand, out FusedLayerTail tail)
    {
        var finalImage = FilterPlan.Build(filter, ctm, source.Rect, limit,
            _filterImages, _filterPasses, _degraded, outputDemand);
        var images = _filterImages;
        var finalRect = images[finalImage].Rect;
        tail = new FusedLayerTail { OutputRect = finalRect };
        if (finalRect.IsEmpty)
            return null;

        // The final image's producing pass joins the parent's composite instead of
        // rendering to a target first.
        var unfusedPasses = _filterPasses.Count;
        var passesToEmit = finalImage;
        // With fusion, a trailing colour matrix, then a trailing upsample feeding it, are peeled
        // off. passesToEmit then names the image the composite quad samples.
        if (_supportsFusedFilterLayer && unfusedPasses > 0)
        {
            if (_filterPasses[unfusedPasses - 1].TryGetValue(out ColorMatrixPass tailColor)
                && tailColor.Output == passesToEmit)
            {
                tail.Mode |= 2;
                tail.Matrix = tailColor.Matrix;
                passesToEmit = tailColor.Input;
                unfusedPasses--;
            }

            if (unfusedPasses > 0 && _filterPasses[unfusedPasses - 1].TryGetValue(out UpsamplePass tailUp)
                && tailUp.Output == passesToEmit)
            {
                tail.Mode |= 1;
                tail.UpsampleScale = tailUp.Scale;
                passesToEmit = tailUp.Input;
                unfusedPasses--;
            }
        }

        var pipeline = _supportsSpecializedPipelines
            ? GpuPipelineKind.QuadFilter : GpuPipelineKind.Quad;
        var targets = _filterTargets;
        targets.Clear();
        // One target slot per image, null until the pass producing that image is recorded.
        while (targets.Count < images.Count)
            targets.Add(null);
        targets[0] = source;
        for (var p = 0; p < unfusedPasses; p++)
        {
            var pass = _filterPasses[p];
            var rect = images[pass.Output].Rect;
            var inputRect = images[pass.Input].Rect;
            // Any empty rect along the chain abandons the whole filter, so nothing is composited.
            if (rect.IsEmpty || inputRect.IsEmpty)
            {
                targets.Clear();
                return null;
            }

            var submit = targets[pass.Input]!;

            // A large downsample is split into a vertical band pass and a final pass.
            if (_supportsFusedFilterLayer && pass.TryGetValue(out DownsamplePass fuseNext))
            {
                var scale = fuseNext.Scale;
                // A downsample by 6 or more runs in two steps. The band target has the output's
                // width and the input rows that feed it. For scale 8 and output rows 10..20, those
                // are rows 80..160, clamped to the input. Each step counts its area times the
                // scale toward the instance pixel budget.
                if (scale >= 6)
                {
                    var bandTop = Math.Max(inputRect.Y, rect.Y * scale);
                    var bandBottom = Math.Min(inputRect.Bottom, rect.Bottom * scale);
                    if (bandBottom > bandTop)
                    {
                        var bandRect = PixelRect.FromLTRB(rect.X, bandTop, rect.Right, bandBottom);
                        var bandTarget = _graph.RentTarget(bandRect);
                        bandTarget.FullCoverReplace = true;
                        _graph.Layers.Add(bandTarget);
                        bandTarget.Ops.Add(_graph.RentRenderLayerOp(submit));

                        var bandInstance = new GpuQuadInstance
                        {
                            Bounds = Box(bandRect),
                            Texture = new Vector4(-inputRect.X, -inputRect.Y, 0, 0),
                            RadiiY = new Vector4(0, 0, inputRect.Width, inputRect.Height),
                            Extra = new Vector4(scale, 0, 0, 0),
                            Kinds = new QuadKinds { Shape = QuadShape.Filter, Reserved = 6 }
                        };
                        var bandIdx = _graph.Add(bandInstance);
                        _instancePixels += (long)bandRect.Width * bandRect.Height * scale;
                        bandTarget.Ops.Add(_graph.RentDrawOp(bandIdx, 1,
                            new CoverageSource(submit), default, null, GpuBlendState.Replace,
                            null, pipeline, bandRect));

                        var finalTarget = _graph.RentTarget(rect);
                        finalTarget.FullCoverReplace = true;
                        _graph.Layers.Add(finalTarget);
                        finalTarget.Ops.Add(_graph.RentRenderLayerOp(bandTarget));

                        var finalInstance = new GpuQuadInstance
                        {
                            Bounds = Box(rect),
                            Texture = new Vector4(-bandRect.X, -bandRect.Y, 0, 0),
                            RadiiY = new Vector4(0, 0, bandRect.Width, bandRect.Height),
                            Extra = new Vector4(scale, 0, 0, 0),
                            Kinds = new QuadKinds { Shape = QuadShape.Filter, Reserved = 7 }
                        };
                        var finalIdx = _graph.Add(finalInstance);
                        _instancePixels += (long)rect.Width * rect.Height * scale;
                        finalTarget.Ops.Add(_graph.RentDrawOp(finalIdx, 1,
                            new CoverageSource(bandTarget), default, null, GpuBlendState.Replace,
                            null, pipeline, rect));

                        targets[pass.Output] = finalTarget;
                        continue;
                    }
                }
            }

            var target = _graph.RentTarget(rect);
            target.FullCoverReplace = true; // every texel is replaced
            _graph.Layers.Add(target);
            // The render-layer op makes the input target draw before this pass samples it.
            target.Ops.Add(_graph.RentRenderLayerOp(targets[pass.Input]!));
            FrameTarget? sourceTarget = null;
            if (pass.TryGetValue(out DropShadowPass drop))
            {
                // The drop shadow's second input is bound as the lookup source and must already
                // have a target.
                sourceTarget = targets[drop.Input2];
                if (sourceTarget is null || images[drop.Input2].Rect.IsEmpty)
                {
                    targets.Clear();
                    return null;
                }

                // The drop shadow also samples its second input, relative to that image's origin.
                target.Ops.Add(_graph.RentRenderLayerOp(sourceTarget));
            }

            var instance = new GpuQuadInstance
            {
                Bounds = Box(rect),
                Texture = new Vector4(-inputRect.X, -inputRect.Y, 0, 0),
                RadiiY = new Vector4(0, 0, inputRect.Width, inputRect.Height),
                Kinds = new QuadKinds { Shape = QuadShape.Filter }
            };
            // Samples each pixel reads, for the budget: a downsample by s reads s squared, a blur
            // reads 2r+1 (13 for radius 6), an upsample 4 and a drop shadow 2.
            long perInstanceSamples = 1;
            switch (pass)
            {
                case ColorMatrixPass cm:
                    var m = cm.Matrix;
                    instance.Kinds.Reserved = 0;
                    instance.Paint0 = new Vector4(m[0], m[1], m[2], m[3]);
                    instance.Paint1 = new Vector4(m[5], m[6], m[7], m[8]);
                    instance.Shape = new Vector4(m[10], m[11], m[12], m[13]);
                    instance.RadiiX = new Vector4(m[15], m[16], m[17], m[18]);
                    instance.Extra = new Vector4(m[4], m[9], m[14], m[19]);
                    break;
                case DownsamplePass down:
                    instance.Kinds.Reserved = 1;
                    instance.Extra = new Vector4(down.Scale, 0, 0, 0);
                    perInstanceSamples = (long)down.Scale * down.Scale;
                    break;
                case BlurXPass blurX:
                    var weightSumX = FilterPlan.WeightSum(blurX.Sigma, blurX.Radius);
                    instance.Kinds.Reserved = 2;
                    // Extra holds 1/(2σ²), the radius and the reciprocal of the kernel's weight
                    // sum, which normalizes the kernel; σ = 2 gives 0.125.
                    instance.Extra = new Vector4(1.0f / (2.0f * blurX.Sigma * blurX.Sigma),
                        blurX.Radius, 1.0f / weightSumX, 0);
                    perInstanceSamples = 2L * blurX.Radius + 1;
                    break;
                case BlurYPass blurY:
                    var weightSumY = FilterPlan.WeightSum(blurY.Sigma, blurY.Radius);
                    instance.Kinds.Reserved = 3;
                    instance.Extra = new Vector4(1.0f / (2.0f * blurY.Sigma * blurY.Sigma),
                        blurY.Radius, 1.0f / weightSumY, 0);
                    perInstanceSamples = 2L * blurY.Radius + 1;
                    break;
                case UpsamplePass up:
                    instance.Kinds.Reserved = 4;
                    instance.Extra = new Vector4(up.Scale, 0, 0, 0);
                    perInstanceSamples = 4;
                    break;
                case DropShadowPass shadow:
                    var shadowRect = images[shadow.Input2].Rect;
                    instance.Kinds.Reserved = 5;
                    instance.Color = shadow.Color;
                    // Paint0 maps device coordinates into the second input, shifted by the shadow
                    // offset, relative to that image's origin.
                    instance.Paint0 = new Vector4(-(shadow.Dx + shadowRect.X),
                        -(shadow.Dy + shadowRect.Y), 0, 0);
                    instance.RadiiX = new Vector4(0, 0, shadowRect.Width, shadowRect.Height);
                    perInstanceSamples = 2;
                    break;
            }

            var idx = _graph.Add(instance);
            _instancePixels += (long)rect.Width * rect.Height * perInstanceSamples;
            target.Ops.Add(_graph.RentDrawOp(idx,
                1,
                new CoverageSource(submit),
                sourceTarget is null ? default : new LutSource(sourceTarget),
                null,
                GpuBlendState.Replace,
                null,
                pipeline,
                rect));

            targets[pass.Output] = target;
        }

        // The result is the target of the image the composite samples, which is the final image
        // when nothing was fused.
        var result = targets[passesToEmit];
        targets.Clear();
        return result is not null && !result.Rect.IsEmpty ? result : null;
    }

    /// <summary>
    /// Draws the frame rendered so far, filtered, inside the command's shape. The region
    /// behind the shape is copied to a layer, filtered, and composited back; the filtered
    /// result is reused in the next frame while nothing beneath it has changed.
    /// </summary>
    private void DrawBackdrop(Graphics.Commands.DrawBackdropCmd c, Filter filter, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty || filter.IsEmpty) return;

        var ctm = _state.Ctm;
        var transformed = PixelRect.RoundOut(c.Shape.Rect.TransformBounds(ctm));
        var sampleArea = transformed.Intersect(clip.Bounds);
        if (sampleArea.IsEmpty) return;

        // The filter reads beyond the shape by its device outset.
        FilterPlan.DeviceOutset(filter, ctm,
            out int leftOut, out int topOut, out int rightOut, out int bottomOut);
        var padded = PixelRect.FromLTRB(
            transformed.X - leftOut, transformed.Y - topOut,
            transformed.Right + rightOut, transformed.Bottom + bottomOut);
        var limit = padded.Intersect(_window);
        if ((long)limit.Width * limit.Height > 16777216L || !FitsTexture(_window))
        {
            Degrade("Backdrop filter larger than 16777216 device pixels"
                + " ignored.");
            return;
        }

        var inputRegion = limit.Intersect(_target.Rect);
        if (inputRegion.IsEmpty) return;

        FrameTarget? source = null;
        FusedLayerTail tail = default;

        // Reuse the cached result while the device scale is unchanged, the cached input and
        // output contain this frame's, and nothing drawn since then overlaps the input.
        if (_target == _graph.Main && _cachedBackdropTarget is not null
            && _cachedBackdropFilter is not null
            && _cachedBackdropSx == ctm.M11 && _cachedBackdropSy == ctm.M22
            && ContainsRect(_cachedBackdropInput, inputRegion)
            && ContainsRect(_cachedBackdropTail.OutputRect, sampleArea)
            && (_dirtySinceBackdrop.IsEmpty
                || inputRegion.Intersect(_dirtySinceBackdrop).IsEmpty)
            && _cachedBackdropFilter.Equals(filter))
        {
            source = _cachedBackdropTarget;
            tail = _cachedBackdropTail;
            tail.OutputRect = tail.OutputRect.Intersect(sampleArea);
        }
        else
        {
            // Copies the current target's pixels under the input region into a new layer, which
            // becomes the source image of the filter.
            var floor = _graph.RentTarget(inputRegion);
            _graph.Layers.Add(floor);
            _target.Ops.Add(_graph.RentCopyToLayerOp(floor, inputRegion));
            _dstOp = null;

            source = RecordFilter(filter, ctm, floor, _window, sampleArea, out tail);
            if (source == null) return;

            _target.Ops.Add(_graph.RentRenderLayerOp(source));

            // Only results on the main target are cached, since the dirty tracking in Emit covers
            // only the main target.
            if (_target == _graph.Main)
            {
                _cachedBackdropFilter = filter;
                _cachedBackdropSx = ctm.M11;
                _cachedBackdropSy = ctm.M22;
                _cachedBackdropInput = inputRegion;
                _cachedBackdropTarget = source;
                _cachedBackdropTail = tail;
                _dirtySinceBackdrop = default;
            }
        }

        if (source is null || tail.OutputRect.IsEmpty)
            return;

        // The filtered result is clipped to the command's own shape.
        var saved = _state;
        // The shape clip is computed and then discarded, so it applies only to this composite.
        if (c.Shape.IsRect) ClipRect(c.Shape.Rect, aa);
        else if (!TryClipShape(c.Shape, aa)) ClipPath(VectorPath.FromRoundRect(c.Shape), aa);
        var filteredClip = _state.Clip;
        _state = saved;

        var visible = sampleArea.Intersect(filteredClip.Bounds).Intersect(tail.OutputRect);
        if (visible.IsEmpty) return;

        var instance = new GpuQuadInstance
        {
            Bounds = Box(visible),
            Color = new Vector4(c.Opacity, 0, 0, 0),
            Kinds = new QuadKinds { Shape = QuadShape.Layer }
        };
        ApplyFusedTail(ref instance, source, tail);

        // When the main target started opaque, the whole padded input was available, none of it
        // had lost opacity, and the filter keeps alpha at one, the result is opaque and SrcOver
        // suffices.
        if (_target == _graph.Main && _targetStartedOpaque
            && inputRegion.Equals(padded)
            && (_nonOpaqueBounds.IsEmpty || inputRegion.Intersect(_nonOpaqueBounds).IsEmpty)
            && FilterPlan.PreservesOpaqueAlpha(filter))
        {
            Emit(ref instance, new CoverageSource(source), default, BlendMode.SrcOver, filteredClip);
        }
        else
        {
            var previousNonOpaque = _nonOpaqueBounds;
            Emit(ref instance, new CoverageSource(source), default, BlendMode.Plus, filteredClip);
            if (_target == _graph.Main && _targetStartedOpaque
                && FilterPlan.PreservesOpaqueAlpha(filter))
            {
                // Only the edges where the input was cut short can lose opacity.
                if (previousNonOpaque.IsEmpty || inputRegion.Intersect(previousNonOpaque).IsEmpty)
                {
                    // Emit marked the whole draw as non-opaque because Plus is an advanced mode;
                    // that mark is undone here and replaced by marks on only the cut edges. For
                    // example, with padded.X -20, inputRegion.X 0 and a left outset of 20, columns
                    // up to x = 20 are marked.
                    _nonOpaqueBounds = previousNonOpaque;
                    if (inputRegion.X > padded.X)
                        MarkNonOpaque(visible.Intersect(PixelRect.FromLTRB(
                            visible.X, visible.Y, inputRegion.X + leftOut, visible.Bottom)));
                    if (inputRegion.Right < padded.Right)
                        MarkNonOpaque(visible.Intersect(PixelRect.FromLTRB(
                            inputRegion.Right - rightOut, visible.Y, visible.Right, visible.Bottom)));
                    if (inputRegion.Y > padded.Y)
                        MarkNonOpaque(visible.Intersect(PixelRect.FromLTRB(
                            visible.X, visible.Y, visible.Right, inputRegion.Y + topOut)));
                    if (inputRegion.Bottom < padded.Bottom)
                        MarkNonOpaque(visible.Intersect(PixelRect.FromLTRB(
                            visible.X, inputRegion.Bottom - bottomOut, visible.Right, visible.Bottom)));
                }
            }
        }
    }

    /// <summary>
    /// Inclusive on all sides; an inner rect equal to the outer one is contained.
    /// </summary>
    private static bool ContainsRect(PixelRect outer, PixelRect inner) =>
        inner.X >= outer.X && inner.Y >= outer.Y
        && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

    /// <summary>
    /// The union is a bounding rect, so it may cover more than the marked regions.
    /// </summary>
    private void MarkNonOpaque(PixelRect r)
    {
        if (r.IsEmpty)
            return;
        _nonOpaqueBounds = _nonOpaqueBounds.IsEmpty
            ? r
            : _nonOpaqueBounds.Union(r);
    }

    /// <summary>
    /// Draws a glyph run from cached glyph masks. Plain fonts go through a per-face bucket
    /// that maps glyph and subpixel position straight to a mask, and consecutive glyphs on
    /// the same atlas page are appended to one draw. Colour fonts draw their layers or
    /// bitmaps; runs the rasterizer cannot plan are filled as outlines.
    /// </summary>
    private void DrawGlyphRun(GlyphRun run, Point origin, Graphics.Commands.PaintData paint, object brush, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty || run.IsEmpty)
            return;

        // A face with no positive units per em cannot scale outlines, so the run is skipped.
        if (run.Face.Metrics.UnitsPerEm <= 0)
            return;

        ColorGlyphTables colorTables;
        if (ReferenceEquals(_lastColorFace, run.Face))
        {
            colorTables = _lastColorTables!;
        }
        else
        {
            colorTables = ColorGlyphTables.Get(run.Face);
            _lastColorFace = run.Face;
            _lastColorTables = colorTables;
        }

        var ctm = _state.Ctm;
        if (!GlyphRasterizer.TryPlan(run, ctm, aa, out var plan, out var visible))
        {
            if (!colorTables.HasOpenTypeColorTables)
                DrawGlyphsAsPath(run, origin, 0, run.Count, paint, brush, aa);
            else
                DrawColorGlyphsAsPath(run, origin, paint, brush, aa, colorTables);
            return;
        }

        if (!visible)
            return;

        var deviceSize = run.Size * plan.Scale;
        var instance = new GpuQuadInstance();
        var paintSet = false;
        LutSource lut = default;
        var mode = BlendMode.SrcOver;
        var clipBounds = clip.Bounds;
        var glyphs = run.Glyphs;
        var count = run.Count;

        if (!colorTables.HasOpenTypeColorTables)
        {
            GlyphCache.FaceFastBucket bucket;
            if (ReferenceEquals(_lastGlyphFace, run.Face) && _lastGlyphSizeBucket == plan.SizeBucket
                && _lastGlyphStyle == plan.Style && _lastGlyphBoldBucket == plan.BoldBucket
                && _lastGlyphVariation.Equals(run.Variation) && _lastGlyphBucket is not null)
            {
                bucket = _lastGlyphBucket;
            }
            else
            {
                var variation = run.Variation;
                bucket = _glyphCache.GetOrCreateBucket(run.Face, variation, plan.SizeBucket,
                    plan.Style, plan.BoldBucket);
                _lastGlyphFace = run.Face;
                _lastGlyphVariation = run.Variation;
                _lastGlyphSizeBucket = plan.SizeBucket;
                _lastGlyphStyle = plan.Style;
                _lastGlyphBoldBucket = plan.BoldBucket;
                _lastGlyphBucket = bucket;
            }

            var masks = bucket.Masks;
            var positions = run.Positions;
            var scale = plan.Scale;
            var baseX = origin.X * scale + plan.TranslateX;
            var baseY = origin.Y * scale + plan.TranslateY;
            // Glyphs are appended to the previous draw only when nothing per-draw can differ.
            var canChain = !clip.HasMask && _cachedBackdropTarget is null;
            var shapeClip = clip.ShapeIndex >= 0 ? clip.ShapeIndex + 1 : 0;
            DrawFrameOp? chainOp = null;
            AtlasPage? chainPage = null;
            var ops = _target.Ops;

            for (var i = 0; i < count; i++)
            {
                var position = positions[i];
                var x = position.X * scale + baseX;
                var y = position.Y * scale + baseY;
                if (!(Math.Abs(x) < 1e7f && Math.Abs(y) < 1e7f))
                    continue;

                // x is quantized to quarter pixels, and a fraction that rounds to 4 moves to the
                // next pixel. For x = 10.3 the subpixel is 1 (0.3 * 4 + 0.5 = 1.7); for x = 10.9
                // it becomes pixel 11, subpixel 0. y rounds to the nearest pixel.
                var floorX = MathF.Floor(x);
                var pixelX = (int)floorX;
                var subpixel = (int)((x - floorX) * 4f + 0.5f);
                if (subpixel >= 4)
                {
                    pixelX++;
                    subpixel = 0;
                }

                var pixelY = (int)MathF.Floor(y + 0.5f);
                var glyphId = glyphs[i];
                // The bucket's direct table holds glyph ids below 512, four subpixel entries each,
                // at glyphId * 4 + subpixel; other glyphs go through the keyed cache.
                GlyphMask? mask = glyphId < 512 ? masks[glyphId << 2 | subpixel] : null;
                if (mask is not null)
                {
                    _glyphCache.RecordFastHit(mask);
                }
                else
                {
                    var key = new GlyphKey(run.Face, run.Variation, glyphId, plan.SizeBucket,
                        (byte)subpixel, plan.Style, plan.BoldBucket);
                    if (!_glyphCache.TryGet(key, out mask))
                    {
                        // Glyphs that the plan culls outside the clip are not rasterized at all.
                        if (GlyphRasterizer.IsCulled(plan, pixelX, pixelY, clipBounds))
                            continue;
                        mask = _glyphRasterizer.Rasterize(key);
                        _glyphCache.Add(mask);
                        GlyphsRasterized++;
                    }
                }

                // A mask that is too large breaks the chain, and the glyph is filled as an
                // outline.
                if (mask.TooLarge)
                {
                    chainOp = null;
                    chainPage = null;
                    DrawGlyphsAsPath(run, origin, i, 1, paint, brush, aa);
                    continue;
                }

                if (mask.IsEmpty)
                    continue;

                var left = pixelX + mask.Left;
                var top = pixelY + mask.Top;
                var bounds = new PixelRect(left, top, mask.Width, mask.Height).Intersect(clipBounds);
                if (bounds.IsEmpty)
                    continue;

                // Paint is resolved at the first visible glyph; a paint that draws nothing ends
                // the whole run.
                if (!paintSet)
                {
                    if (!SetPaint(ref instance, paint, brush, out lut, out mode))
                        return;
                    paintSet = true;
                    if (mode != BlendMode.SrcOver)
                    {
                        canChain = false;
                    }
                    else
                    {
                        // Chained glyphs are added without going through Emit, so the shape kind,
                        // blend and shape clip must already be set on the shared instance.
                        instance.Kinds.Shape = QuadShape.Mask;
                        instance.Kinds.Blend = 0;
                        if (shapeClip != 0)
                            instance.Clip.W = shapeClip;
                    }
                }

                if (!GlyphSlot(mask, out var slot))
                    continue;

                // A chained glyph is appended as the next contiguous instance of the open draw op,
                // skipping Emit's merging, dirty tracking and clip upload. That is why a mask clip
                // or a live backdrop cache turns chaining off.
                if (canChain && chainOp is not null && ReferenceEquals(slot.Page, chainPage))
                {
                    instance.Bounds = Box(bounds);
                    instance.Texture = new Vector4(slot.X - left, slot.Y - top, 0, 0);
                    var index = _graph.Add(in instance);
                    _graph.AppendContiguousToDrawOp(chainOp, index, bounds);
                    _instancePixels += (long)bounds.Width * bounds.Height;
                    continue;
                }

                EmitMask(ref instance, slot, left, top, bounds, lut, mode);
                // A chain starts only when the last op ends with the instance EmitMask just added
                // and samples the same atlas page.
                if (canChain && ops.Count > 0 && ops[^1] is DrawFrameOp last
                    && last.Last == _graph.InstanceCount - 1
                    && last.Coverage.Value is AtlasPage page && ReferenceEquals(page, slot.Page))
                {
                    chainOp = last;
                    chainPage = slot.Page;
                    continue;
                }

                chainOp = null;
                chainPage = null;
            }

            return;
        }

        // Colour faces are placed glyph by glyph without chaining.
        for (var i = 0; i < count; i++)
        {
            if (!GlyphRasterizer.TryPlace(plan, origin, i, out var key, out var x, out var y))
                continue;

            if (colorTables.TryGetColrLayers(glyphs[i], out var layers, 0))
            {
                // A culled glyph skips all its layers.
                if (GlyphRasterizer.IsCulled(plan, x, y, clipBounds))
                    continue;

                foreach (var layer in layers)
                {
                    ColorGlyphTables.ResolveLayerPaint(layer, paint, brush, out var layerPaint, out var layerBrush);
                    var layerKey = new GlyphKey(key.Face, key.Variation, layer.GlyphId, key.SizeBucket,
                        key.SubpixelX, key.Style, key.BoldBucket);
                    if (!_glyphCache.TryGet(layerKey, out var layerMask))
                    {
                        layerMask = _glyphRasterizer.Rasterize(layerKey);
                        _glyphCache.Add(layerMask);
                        GlyphsRasterized++;
                    }

                    if (layerMask.TooLarge)
                    {
                        DrawSingleGlyphAsPath(run, origin, i, layer.GlyphId, layerPaint, layerBrush, aa);
                    }
                    else if (!layerMask.IsEmpty)
                    {
                        var left = x + layerMask.Left;
                        var top = y + layerMask.Top;
                        var bounds = new PixelRect(left, top, layerMask.Width, layerMask.Height).Intersect(clipBounds);
                        if (bounds.IsEmpty)
                            continue;

                        var layerInstance = new GpuQuadInstance();
                        if (SetPaint(ref layerInstance, layerPaint, layerBrush, out var layerLut, out var layerMode)
                            && GlyphSlot(layerMask, out var layerSlot))
                            EmitMask(ref layerInstance, layerSlot, left, top, bounds, layerLut, layerMode);
                    }
                }
            }
            else if (colorTables.TryGetBitmapGlyph(run.Face, glyphs[i], run.Size, deviceSize,
                         out var bitmap, out var placement) && bitmap is not null)
            {
                DrawBitmapGlyph(run, origin, i, bitmap, placement, paint, aa);
            }
            else
            {
                if (!_glyphCache.TryGet(key, out var mask))
                {
                    if (GlyphRasterizer.IsCulled(plan, x, y, clipBounds))
                        continue;
                    mask = _glyphRasterizer.Rasterize(key);
                    _glyphCache.Add(mask);
                    GlyphsRasterized++;
                }

                if (mask.TooLarge)
                {
                    DrawGlyphsAsPath(run, origin, i, 1, paint, brush, aa);
                }
                else if (!mask.IsEmpty)
                {
                    var left = x + mask.Left;
                    var top = y + mask.Top;
                    var bounds = new PixelRect(left, top, mask.Width, mask.Height).Intersect(clipBounds);
                    if (bounds.IsEmpty)
                        continue;

                    if (!paintSet)
                    {
                        if (!SetPaint(ref instance, paint, brush, out lut, out mode))
                            return;
                        paintSet = true;
                    }

                    if (GlyphSlot(mask, out var slot))
                        EmitMask(ref instance, slot, left, top, bounds, lut, mode);
                }
            }
        }
    }

    /// <summary>
    /// Draws a colour bitmap glyph as an image, faded by the paint's alpha when the paint is solid.
    /// </summary>
    private void DrawBitmapGlyph(GlyphRun run, Point origin, int index, Bitmap bitmap, Rect placement,
        Graphics.Commands.PaintData paint, bool aa)
    {
        var opacity = paint.IsSolid ? paint.Color.A : 1f;
        if (!(opacity > 0))
            return;

        var position = run.Positions[index];
        var dst = new Rect(origin.X + position.X + placement.X, origin.Y + position.Y + placement.Y,
            placement.Width, placement.Height);
        var src = new Rect(0, 0, bitmap.Width, bitmap.Height);
        var cmd = new Graphics.Commands.DrawImageCmd(-1, src, dst, ImageSampling.Linear, opacity);
        DrawImage(cmd, bitmap, aa);
    }

    /// <summary>
    /// Returns the atlas slot of a glyph mask, uploading the mask when it has none.
    /// </summary>
    private bool GlyphSlot(GlyphMask mask, out AtlasSlot slot)
    {
        if (mask.Slot.IsValid)
        {
            mask.Slot.Touch(_frame);
            slot = mask.Slot;
            return true;
        }

        if (!Allocate(mask.Width, mask.Height, out slot))
            return false;

        var coverage = mask.Coverage;
        var shadow = slot.Page.Shadow;
        for (var row = 0; row < mask.Height; row++)
            Buffer.BlockCopy(coverage, row * mask.Width, shadow, slot.Offset + row * slot.Page.Width, mask.Width);

        slot.Commit();
        if (!slot.Page.IsTransient)
            mask.Slot = slot;
        return true;
    }

    /// <summary>
    /// Builds one path from the outlines of count glyphs starting at start and fills it with the
    /// run's paint; an empty path draws nothing.
    /// </summary>
    private void DrawGlyphsAsPath(GlyphRun run, Point origin, int start, int count,
        Graphics.Commands.PaintData paint, object brush, bool aa)
    {
        var builder = new PathBuilder();
        var ctm = _state.Ctm;
        GlyphRasterizer.AppendOutlines(run, origin, start, count, ctm, _state.Clip.Bounds, builder);
        var path = builder.ToPath();
        if (!path.IsEmpty)
            FillPath(path, paint, brush, aa);
    }

    private void DrawSingleGlyphAsPath(GlyphRun run, Point origin, int index, ushort glyphId,
        Graphics.Commands.PaintData paint, object brush, bool aa)
    {
        var builder = new PathBuilder();
        var ctm = _state.Ctm;
        GlyphRasterizer.AppendSingleOutline(run, origin, index, glyphId, ctm, _state.Clip.Bounds, builder);
        var path = builder.ToPath();
        if (!path.IsEmpty)
            FillPath(path, paint, brush, aa);
    }

    private void DrawColorGlyphsAsPath(GlyphRun run, Point origin, Graphics.Commands.PaintData paint,
        object brush, bool aa, ColorGlyphTables colorTables)
    {
        var ctm = _state.Ctm;
        // The device size uses the square root of the transform's absolute determinant; a uniform
        // scale of 2 gives a determinant of 4 and a factor of 2.
        var deviceSize = run.Size * MathF.Sqrt(MathF.Abs(ctm.M11 * ctm.M22 - ctm.M12 * ctm.M21));
        var glyphs = run.Glyphs;
        for (var i = 0; i < run.Count; i++)
        {
            if (colorTables.TryGetColrLayers(glyphs[i], out var layers, 0))
            {
                foreach (var layer in layers)
                {
                    ColorGlyphTables.ResolveLayerPaint(layer, paint, brush, out var layerPaint, out var layerBrush);
                    DrawSingleGlyphAsPath(run, origin, i, layer.GlyphId, layerPaint, layerBrush, aa);
                }
            }
            else if (colorTables.TryGetBitmapGlyph(run.Face, glyphs[i], run.Size, deviceSize,
                         out var bitmap, out var placement) && bitmap is not null)
            {
                DrawBitmapGlyph(run, origin, i, bitmap, placement, paint, aa);
            }
            else
            {
                DrawSingleGlyphAsPath(run, origin, i, glyphs[i], paint, brush, aa);
            }
        }
    }

    /// <summary>
    /// DrawImage needs this to be set; while it is null, image draws are reported and skipped.
    /// </summary>
    public ImageTextures? Images
    {
        get => _images;
        set => _images = value;
    }

    /// <summary>
    /// While null, an imported texture from any backend is sampled directly.
    /// </summary>
    public GpuRenderBackend? Backend
    {
        get => _backend;
        set => _backend = value;
    }

    /// <summary>
    /// Measures the plan's crop at the given level and checks it against the image texture limits.
    /// </summary>
    private bool LevelFits(PixelRect crop, int level)
    {
        ImagePlan.LevelSize(crop, level, out var width, out var height);
        return _images!.FitsSize(width, height);
    }

    /// <summary>
    /// Planned at level 0 first, with at most 15 levels. The source is the whole image if it fits,
    /// else the visible crop, else the first downscaled level from max(1, requested) whose crop
    /// fits. That level is then planned again. Upload work is added to the rasterizer's count, so
    /// it counts against the frame's work budget.
    /// </summary>
    private void DrawImage(Graphics.Commands.DrawImageCmd c, Bitmap image, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty)
            return;

        if (image.IsDisposed)
        {
            Degrade("DrawImage with a disposed bitmap ignored.");
            return;
        }

        if (_images is null)
        {
            Degrade("DrawImage is not supported by this GPU backend instance; ignored.");
            return;
        }

        var ctm = _state.Ctm;
        if (!ImagePlan.TryCreate(c, image.Width, image.Height, ctm, 0, out var plan, 15))
            return;

        // Upload the whole image when it fits, else the visible crop, else the first
        // downscaled level whose crop fits.
        var full = new PixelRect(0, 0, image.Width, image.Height);
        PixelRect source;
        if (plan.Level == 0 && _images.FitsSize(full.Width, full.Height))
        {
            source = full;
        }
        else if (plan.Level == 0 && _images.FitsSize(plan.Crop.Width, plan.Crop.Height))
        {
            source = plan.Crop;
        }
        else
        {
            var requested = plan.Level;
            var level = Math.Max(1, requested);
            while (level <= 15 && !LevelFits(plan.Crop, level))
                level++;

            // If no level up to 15 fits, or the replanned crop does not, the image is skipped with
            // a report.
            if (level > 15 || !ImagePlan.TryCreate(c, image.Width, image.Height, ctm, level, out plan, 15)
                || !LevelFits(plan.Crop, plan.Level))
            {
                Degrade("Image too large for a GPU texture; skipped.");
                return;
            }

            source = plan.Crop;
            if (plan.Level != requested)
                Degrade($"Image larger than the GPU texture limit ({_images.MaxTextureSize} px or 128 MB)"
                    + " drawn from a downscaled level.");
        }

        var axisAligned = ctm.IsScaleTranslate();
        Rect dst = default;
        VectorPath? path = null;
        PixelRect bounds;
        if (axisAligned)
        {
            dst = c.Dst.TransformBounds(ctm);
            if (!aa)
                dst = Rect.FromLTRB(MathF.Round(dst.Left), MathF.Round(dst.Top),
                    MathF.Round(dst.Right), MathF.Round(dst.Bottom));
            bounds = PixelRect.RoundOut(dst).Intersect(clip.Bounds);
        }
        else
        {
            path = VectorPath.FromRect(c.Dst);
            bounds = PixelRect.RoundOut(path.Bounds.TransformBounds(ctm)).Intersect(clip.Bounds);
        }

        if (bounds.IsEmpty)
            return;

        long work = 0;
        var entry = _images.Get(image, plan, source, ref work, out var error);
        _rasterizer.Work += work;
        if (entry is null)
        {
            Degrade(error);
            return;
        }

        var toTexel = plan.DeviceToTexel;
        var clamp = plan.ClampRect;
        // At level 0 the texture starts at the source's origin, so texel coordinates shift by it;
        // other levels use the plan's coordinates unchanged.
        float offsetX = plan.Level == 0 ? source.X : 0;
        float offsetY = plan.Level == 0 ? source.Y : 0;
        var instance = new GpuQuadInstance
        {
            Paint0 = new Vector4(toTexel.M11, toTexel.M21, toTexel.M31 - offsetX, 0),
            Paint1 = new Vector4(toTexel.M12, toTexel.M22, toTexel.M32 - offsetY, c.Opacity),
            Extra = new Vector4(clamp.X - offsetX, clamp.Y - offsetY,
                clamp.Right - 1 - offsetX, clamp.Bottom - 1 - offsetY)
        };
        // Paint kind 5 with bit 4 set for non-default sampling.
        instance.Kinds.Paint = 5u | (plan.Sampling != default ? 1u : 0u) << 4;

        if (axisAligned)
        {
            instance.Bounds = Box(bounds);
            instance.Shape = Box(dst);
            instance.Kinds.Shape = QuadShape.Rect;
            Emit(ref instance, default, new LutSource(entry), BlendMode.SrcOver, clip);
            return;
        }

        // Rotated or skewed images are drawn through a mask of the destination rect, with the
        // image bound as the lookup source.
        if (PathMask(path!, null, ctm, bounds, aa, out var slot))
            EmitMask(ref instance, slot, bounds.X, bounds.Y, bounds, new LutSource(entry), BlendMode.SrcOver);
    }

    /// <summary>
    /// A texture imported on this backend is sampled directly, through a device-to-texel matrix:
    /// the inverse transform followed by the destination-to-texel scale. For a destination (10,20)
    /// sized 100x50 and a 200x100 texture, the scale is 2 on both axes, so local x 10 maps to texel
    /// 0. For bottom-left-origin textures y flips: local y 20 maps to 100 and y 70 to 0. Other
    /// frames draw their software copy through DrawImage.
    /// </summary>
    private void DrawGpuSurface(Graphics.Commands.DrawGpuSurfaceCmd c, GpuSurface surface, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty)
            return;

        if (!c.Dst.IsFinite || c.Dst.IsEmpty || !(c.Opacity > 0))
            return;

        var surfaceFrame = surface.AcquireLatestFrame();
        if (surfaceFrame is null)
            return;

        // A texture imported on this backend is sampled directly; anything else uses the
        // frame's software copy.
        if (surfaceFrame.Texture is GpuImportedTexture imported && imported.IsValid
            && (_backend is null || ReferenceEquals(imported.Backend, _backend)))
        {
            var texture = imported.Texture;
            var width = texture.Width;
            var height = texture.Height;
            if (width <= 0 || height <= 0)
                return;

            var ctm = _state.Ctm;
            if (!Matrix3x2.Invert(ctm, out var inverse))
                return;

            var sx = width / c.Dst.Width;
            var sy = height / c.Dst.Height;
            var dstToTexel = imported.TopLeftOrigin
                ? new Matrix3x2(sx, 0, 0, sy, -c.Dst.X * sx, -c.Dst.Y * sy)
                : new Matrix3x2(sx, 0, 0, -sy, -c.Dst.X * sx, height + c.Dst.Y * sy);
            var toTexel = inverse * dstToTexel;
            // A non-finite coefficient, as from a zero-sized destination, skips the draw.
            if (!float.IsFinite(toTexel.M11) || !float.IsFinite(toTexel.M12)
                || !float.IsFinite(toTexel.M21) || !float.IsFinite(toTexel.M22)
                || !float.IsFinite(toTexel.M31) || !float.IsFinite(toTexel.M32))
                return;

            var axisAligned = ctm.IsScaleTranslate();
            Rect dst = default;
            VectorPath? path = null;
            PixelRect bounds;
            if (axisAligned)
            {
                dst = c.Dst.TransformBounds(ctm);
                if (!aa)
                    dst = Rect.FromLTRB(MathF.Round(dst.Left), MathF.Round(dst.Top),
                        MathF.Round(dst.Right), MathF.Round(dst.Bottom));
                bounds = PixelRect.RoundOut(dst).Intersect(clip.Bounds);
            }
            else
            {
                path = VectorPath.FromRect(c.Dst);
                bounds = PixelRect.RoundOut(path.Bounds.TransformBounds(ctm)).Intersect(clip.Bounds);
            }

            if (bounds.IsEmpty)
                return;

            // Registers the texture, its sync object and the frame with the graph for this frame.
            var external = _graph.RegisterExternalSurface(texture, surfaceFrame.Sync, surfaceFrame);
            var opacity = Math.Clamp(c.Opacity, 0f, 1f);
            var sampling = (c.Sampling != default ? 1u : 0u) << 4;
            // Bit 9 (512) marks a texture with straight, not premultiplied, alpha.
            var straightAlpha = imported.IsPremultiplied ? 0u : 512u;
            var instance = new GpuQuadInstance
            {
                Paint0 = new Vector4(toTexel.M11, toTexel.M21, toTexel.M31, 0),
                Paint1 = new Vector4(toTexel.M12, toTexel.M22, toTexel.M32, opacity),
                Extra = new Vector4(0, 0, width - 1, height - 1)
            };
            instance.Kinds.Paint = 5u | sampling | straightAlpha;

            if (axisAligned)
            {
                instance.Bounds = Box(bounds);
                instance.Shape = Box(dst);
                instance.Kinds.Shape = QuadShape.Rect;
                Emit(ref instance, default, new LutSource(external), BlendMode.SrcOver, clip);
                return;
            }

            if (PathMask(path!, null, ctm, bounds, aa, out var slot))
                EmitMask(ref instance, slot, bounds.X, bounds.Y, bounds, new LutSource(external), BlendMode.SrcOver);
            return;
        }

        var fallback = surfaceFrame.SoftwareFallback;
        if (fallback is not null && !fallback.IsDisposed && fallback.Width > 0 && fallback.Height > 0)
        {
            var cmd = new Graphics.Commands.DrawImageCmd(-1, new Rect(0, 0, fallback.Width, fallback.Height),
                c.Dst, c.Sampling, c.Opacity);
            DrawImage(cmd, fallback, aa);
            // The frame is recorded as consumed through its software copy, and only when that copy
            // was drawn.
            _graph.FallbackConsumedFrames.Add(surfaceFrame);
        }
    }

    /// <summary>
    /// Static, so every recorder shares it; it holds arrays up to MaxPooledClipMaskFloats long and
    /// keeps at most four per size bucket.
    /// </summary>
    private static readonly ArrayPool<float> s_clipMaskPool =
        ArrayPool<float>.Create(maxArrayLength: MaxPooledClipMaskFloats, maxArraysPerBucket: 4);
}
