/*
 * Collects one frame's GPU work. Quad instances go into a growable array and are grouped into draw
 * ops, which sit in the op lists of a main target and of rented layer targets; clip shapes,
 * perspective instances and external surfaces are kept alongside. The instances of one draw op are
 * chained through a parallel next-index array, so an op can take instances that are not adjacent.
 * When that happens, FinalizeOrder walks every target's draw ops in order and copies their
 * instances into a second buffer, so each op becomes one contiguous range. Targets, ops and
 * external references are rented from pools that Reset rewinds without freeing, and
 * ClearReferences drops the object references held by entries used in the previous frame.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Graphics.Interop;
using JalleDor.Render.Gpu.Atlas;
using static JalleDor.Render.Gpu.Atlas.GradientLuts;
using static JalleDor.Render.Gpu.Atlas.ImageTextures;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Frame;

/// <summary>
/// One frame's render data (see gpu.md).
/// Structured stream of quad instances grouped into ops per target
/// </summary>
internal sealed class FrameGraph
{
    /// <summary>
    /// Set by AppendToDrawOp when it links an index that does not directly follow the op's Last;
    /// cleared by Reset and by FinalizeOrder.
    /// </summary>
    bool _needsReorder;

    /// <summary>
    /// Each counter below is how many entries of the matching pool have been handed out since the
    /// last Reset; pooled entries past the counter wait to be reused.
    /// </summary>
    int _targetPoolUsed;
    int _drawOpUsed;
    int _dstCopyOpUsed;
    int _renderLayerOpUsed;
    int _copyToLayerOpUsed;
    int _externalRefPoolUsed;

    public FrameGraph()
    {
        // Main starts with a default rect and no texture; Reset supplies the real rect each frame.
        Main = new FrameTarget(default, null);
    }

    public FrameTarget Main { get; }
    public List<FrameTarget> Layers { get; } = new();

    // reusable pool of frameTarget objects to store targets/layers in Layers
    private readonly List<FrameTarget> _targetPool = new();

    public List<ExternalSurfaceRef> ExternalSurfaces { get; } = new();

    /// <summary>
    /// _instances and _nextInstance always have the same length, because Add grows both together; a
    /// next value of -1 ends an op's chain.
    /// </summary>
    private GpuQuadInstance[] _instances = new GpuQuadInstance[1024];
    // instances point to the next instance inside same op
    private int[] _nextInstance = new int[1024];
    /// <summary>
    /// Allocated the first time a reorder is needed and then swapped with _instances, so the two
    /// buffers alternate between frames instead of being reallocated.
    /// </summary>
    GpuQuadInstance[] _reorderedInstances = System.Array.Empty<GpuQuadInstance>();

    public int InstanceCount { get; private set; }
    /// <summary>
    /// After FinalizeOrder, each draw op's instances occupy First..Last in this span; before that,
    /// an op may be scattered and is only reachable through the chain.
    /// </summary>
    public ReadOnlySpan<GpuQuadInstance> Instances => _instances.AsSpan(0, InstanceCount);

    private GpuPerspectiveQuadInstance[] _perspectiveInstances = new GpuPerspectiveQuadInstance[64];
    public int PerspectiveInstanceCount { get; private set; }
    public ReadOnlySpan<GpuPerspectiveQuadInstance> PerspectiveInstances =>
        _perspectiveInstances.AsSpan(0, PerspectiveInstanceCount);

    public List<GpuSurfaceFrame> FallbackConsumedFrames { get; } = new();

    private GpuClipShape[] _clips = new GpuClipShape[16];
    public int ClipShapeCount { get; private set; }
    public ReadOnlySpan<GpuClipShape> ClipShapes => _clips.AsSpan(0, ClipShapeCount);

    private readonly List<DrawFrameOp> _drawOpPool = new();
    private readonly List<DstCopyFrameOp> _dstCopyOpPool = new();
    private readonly List<RenderLayerFrameOp> _renderLayerOpPool = new();
    private readonly List<CopyToLayerFrameOp> _copyToLayerOpPool = new();
    private readonly List<ExternalSurfaceRef> _externalRefPool = new();

    /// <summary>
    /// adds a clip shape to the clip shape buffer.
    /// </summary>
    public int AddClipShape(in GpuClipShape shape)
    {
        // The capacity doubles when full: adding a 17th shape to the initial 16 grows the array to
        // 32. The return value is the slot the shape was written to.
        if (ClipShapeCount == _clips.Length)
        {
            System.Array.Resize(ref _clips, _clips.Length * 2);
        }
        _clips[ClipShapeCount] = shape;
        return ClipShapeCount++;
    }

    /// <summary>
    /// adds a surface that will be processed by the perspective pipeline.
    /// </summary>
    public int AddPerspective(in GpuPerspectiveQuadInstance instance)
    {
        // Same doubling growth as clip shapes, starting from 64 slots.
        if (PerspectiveInstanceCount == _perspectiveInstances.Length)
        {
            System.Array.Resize(ref _perspectiveInstances, _perspectiveInstances.Length * 2);
        }
        var index = PerspectiveInstanceCount++;
        _perspectiveInstances[index] = instance;
        return index;
    }

    public ExternalSurfaceRef RegisterExternalSurface(
        JalleDor.Render.Rhi.GpuTexture texture,
        in ExternalGpuFrameSync sync,
        GpuSurfaceFrame frame)
    {
        // coalesce multi-op surface updates to a single op
        for (int i = 0; i < ExternalSurfaces.Count; i++)
        {
            var existing = ExternalSurfaces[i];
            // A match requires both the texture and the frame to be equal; on a match, the sync
            // passed by this later call is not stored.
            if (existing.Texture == texture && existing.Frame == frame)
            {
                return existing;
            }
        }

        ExternalSurfaceRef reference;
        // A pooled reference is reused when one is free; otherwise a new one is created and added
        // to the pool, so the pool only grows.
        if (_externalRefPoolUsed < _externalRefPool.Count)
        {
            reference = _externalRefPool[_externalRefPoolUsed++];
            reference.Reset(texture, sync, frame);
        }
        else
        {
            reference = new ExternalSurfaceRef();
            reference.Reset(texture, sync, frame);
            _externalRefPool.Add(reference);
            _externalRefPoolUsed++;
        }
        ExternalSurfaces.Add(reference);
        return reference;
    }

    /// <summary>
    /// resets the frame to the start
    /// </summary>
    public void Reset(PixelRect mainRect)
    {
        // Clearing the counts is enough to empty the buffers, since all readers slice by count;
        // the old contents stay in place and are overwritten by later adds.
        InstanceCount = 0;
        PerspectiveInstanceCount = 0;
        ClipShapeCount = 0;
        _needsReorder = false;
        Main.Reset(mainRect, null);
        Layers.Clear();
        ExternalSurfaces.Clear();
        FallbackConsumedFrames.Clear();
        // Only the entries handed out this frame can hold references, so only the first Used
        // entries are cleared. Destination copy ops carry no references, so their counter is
        // simply rewound.
        for (int i = 0; i < _targetPoolUsed; i++) _targetPool[i].ClearReferences();
        _targetPoolUsed = 0;
        for (int i = 0; i < _drawOpUsed; i++) _drawOpPool[i].ClearReferences();
        _drawOpUsed = 0;
        _dstCopyOpUsed = 0;
        for (int i = 0; i < _renderLayerOpUsed; i++) _renderLayerOpPool[i].ClearReferences();
        _renderLayerOpUsed = 0;
        for (int i = 0; i < _copyToLayerOpUsed; i++) _copyToLayerOpPool[i].ClearReferences();
        _copyToLayerOpUsed = 0;
        for (int i = 0; i < _externalRefPoolUsed; i++) _externalRefPool[i].ClearReferences();
        _externalRefPoolUsed = 0;
    }
    /// <summary>
    /// The rented target is not added to Layers or to any op list; the caller decides where it
    /// goes.
    /// </summary>
    public FrameTarget RentTarget(PixelRect rect, GpuTexture? texture = null)
    {
        FrameTarget target;
        if (_targetPoolUsed < _targetPool.Count)
        {
            target = _targetPool[_targetPoolUsed];
            _targetPoolUsed++;
            target.Reset(rect, texture);
        }
        else
        {
            target = new FrameTarget(rect, texture);
            _targetPool.Add(target);
            _targetPoolUsed++;
        }
        return target;
    }
    /// <summary>
    /// Last is derived as first + count - 1; for example, first 10 with count 1 gives Last 10. A
    /// pooled op has every field overwritten here, so nothing carries over from its previous use.
    /// The op is not added to any target.
    /// </summary>
    public DrawFrameOp RentDrawOp(int first, int count, CoverageSource coverage,
        LutSource lut, AtlasPage? clip, GpuBlendState blend,
        DstCopyFrameOp? copyOp = null,
        GpuPipelineKind pipeline = GpuPipelineKind.Quad, PixelRect bounds = default)
    {
        DrawFrameOp op;
        if (_drawOpUsed < _drawOpPool.Count)
        {
            op = _drawOpPool[_drawOpUsed];
            _drawOpUsed++;
        }
        else
        {
            op = new DrawFrameOp();
            _drawOpPool.Add(op);
            _drawOpUsed++;
        }

        op.First = first;
        op.Last = first + count - 1;
        op.Count = count;
        op.Bounds = bounds;
        op.Coverage = coverage;
        op.Lut = lut;
        op.Clip = clip;
        op.Blend = blend;
        op.CopyOp = copyOp;
        op.Pipeline = pipeline;
        return op;
    }
    public DstCopyFrameOp RentDstCopyOp(PixelRect copyRect)
    {
        DstCopyFrameOp op;
        if (_dstCopyOpUsed < _dstCopyOpPool.Count)
        {
            op = _dstCopyOpPool[_dstCopyOpUsed];
            _dstCopyOpUsed++;
        }
        else
        {
            op = new DstCopyFrameOp();
            _dstCopyOpPool.Add(op);
            _dstCopyOpUsed++;
        }

        // CopyRect is the only state of this op, so a reused entry needs nothing else set.
        op.CopyRect = copyRect;
        return op;
    }
    public RenderLayerFrameOp RentRenderLayerOp(FrameTarget layer)
    {
        RenderLayerFrameOp op;
        if (_renderLayerOpUsed < _renderLayerOpPool.Count)
        {
            op = _renderLayerOpPool[_renderLayerOpUsed];
            _renderLayerOpUsed++;
            op.Reset(layer);
        }
        else
        {
            op = new RenderLayerFrameOp(layer);
            _renderLayerOpPool.Add(op);
            _renderLayerOpUsed++;
        }
        return op;
    }
    public CopyToLayerFrameOp RentCopyToLayerOp(FrameTarget layer, PixelRect copyRect)
    {
        CopyToLayerFrameOp op;
        if (_copyToLayerOpUsed < _copyToLayerOpPool.Count)
        {
            op = _copyToLayerOpPool[_copyToLayerOpUsed];
            _copyToLayerOpUsed++;
            op.Reset(layer, copyRect);
        }
        else
        {
            op = new CopyToLayerFrameOp(layer, copyRect);
            _copyToLayerOpPool.Add(op);
            _copyToLayerOpUsed++;
        }
        return op;
    }
    /// <summary>
    /// Each new instance starts as the end of a chain (-1) until AppendToDrawOp links something
    /// after it. The returned index is valid for At until a reorder moves instances.
    /// </summary>
    public int Add(in GpuQuadInstance instance)
    {
        if (InstanceCount == _instances.Length)
        {
            var newLength = _instances.Length * 2;
            System.Array.Resize(ref _instances, newLength);
            System.Array.Resize(ref _nextInstance, newLength);
        }
        var index = InstanceCount++;
        _instances[index] = instance;
        _nextInstance[index] = -1;
        return index;
    }

    /// <summary>
    /// Links index after op.Last in the chain. For example, with Last 5 an index of 6 keeps the op
    /// contiguous, while an index of 9 flags a reorder. Coverage, lut and clip are only filled in
    /// when the op has none yet, so the first non-empty value seen wins.
    /// </summary>
    public void AppendToDrawOp(DrawFrameOp op, int index, PixelRect bounds,
        CoverageSource coverage, LutSource lut, AtlasPage? clip)
    {
        // op is no longer contiguous
        if (op.Last + 1 != index)
        {
            _needsReorder = true;
        }

        _nextInstance[op.Last] = index;
        op.Last = index;
        op.Count++;
        op.Bounds = op.Bounds.Union(bounds);

        if (op.Coverage.IsEmpty)
        {
            op.Coverage = coverage;
        }

        if (op.Lut.IsEmpty)
        {
            op.Lut = lut;
        }

        if (op.Clip is null)
        {
            op.Clip = clip;
        }
    }

    /// <summary>
    /// Links and counts like AppendToDrawOp, but does not check adjacency, set the reorder flag or
    /// touch the op's coverage, lut or clip.
    /// </summary>
    public void AppendContiguousToDrawOp(DrawFrameOp op, int index, PixelRect bounds)
    {
        _nextInstance[op.Last] = index;
        op.Last = index;
        op.Count++;
        op.Bounds = op.Bounds.Union(bounds);
    }

    public bool NeedsReorder => _needsReorder;

    /// <summary>
    /// Does nothing unless an append broke contiguity. Otherwise it rebuilds the instance buffer in
    /// target order and rewrites each draw op's First and Last.
    /// </summary>
    public void FinalizeOrder()
    {
        if (!_needsReorder) return;

        // The scratch buffer is resized to the instance buffer's full capacity, so the copy cannot
        // run past its end.
        if (_reorderedInstances.Length < _instances.Length)
        {
            _reorderedInstances = new GpuQuadInstance[_instances.Length];
        }

        // Main's ops are copied first, then each layer in list order. InstanceCount becomes the
        // number of instances copied, so instances reached by no draw op are dropped.
        int cursor = 0;
        ReorderTarget(Main, ref cursor);
        for (int i = 0; i < Layers.Count; i++)
        {
            ReorderTarget(Layers[i], ref cursor);
        }

        // swap the instance buffers
        (_instances, _reorderedInstances) = (_reorderedInstances, _instances);
        InstanceCount = cursor;
        _needsReorder = false;
    }

    private void ReorderTarget(FrameTarget target, ref int cursor)
    {
        var src = _instances;
        var dst = _reorderedInstances;
        var next = _nextInstance;
        var ops = target.Ops;
        for (int i = 0; i < ops.Count; i++)
        {
            // Non-draw ops and perspective-pipeline draw ops are skipped, so their fields keep
            // their old values.
            if (ops[i] is not DrawFrameOp op || op.Pipeline == GpuPipelineKind.PerspectiveQuad)
            {
                continue;
            }

            var first = cursor;
            int cur = op.First;
            int count = op.Count;
            // Follows exactly Count links starting at op.First, writing them in chain order to
            // consecutive slots starting at cursor.
            for (int j = 0; j < count; j++)
            {
                dst[cursor++] = src[cur];
                cur = next[cur];
            }
            op.First = first;
            op.Last = cursor - 1;
        }
    }

    /// <summary>
    /// Returns a reference for in-place edits to the current buffer; after a reorder, an index
    /// obtained earlier may refer to a different instance.
    /// </summary>
    public ref GpuQuadInstance At(int index) => ref _instances[index];
}

/// <summary>
/// sliced into <see cref="FrameOp"/>s to be rendered serially
/// </summary>
internal sealed class FrameTarget
{
    /// <summary>
    /// pixels that will be rendered to
    /// </summary>
    public PixelRect Rect { get; private set; }
    /// <summary>
    /// GPU texture to render to, otherwise the main render target
    /// </summary>
    public GpuTexture? Texture { get; set; }
    /// <summary>
    /// list of operations
    /// </summary>
    public List<FrameOp> Ops { get; } = new();

    /// <summary>
    /// Uses and the three flags below are zeroed by Reset but left as they are by ClearReferences;
    /// a target taken from the pool always goes through Reset first.
    /// </summary>
    internal int Uses;
    // set by pipeline
    internal bool Rendered;
    internal bool Retained;
    internal bool FullCoverReplace;
    
    public FrameTarget(PixelRect rect, GpuTexture? texture)
    {
        Rect = rect;
        Texture = texture;
    }

    internal void Reset(PixelRect rect, GpuTexture? texture)
    {
        Rect = rect;
        Texture = texture;
        Ops.Clear();
        Uses = 0;
        Rendered = false;
        Retained = false;
        FullCoverReplace = false;
    }

    /// <summary>
    /// Drops the texture and ops so pooled targets do not hold them; Rect and the flags stay until
    /// the next Reset.
    /// </summary>
    internal void ClearReferences()
    {
        Texture = null;
        Ops.Clear();
    }
}

/// <summary>
/// union of the different types of coverage sources
/// </summary>
[Union]
internal struct CoverageSource : IUnion
{
    /// <summary>
    /// Value holds an AtlasPage or a FrameTarget; a default struct has a null Value, which counts
    /// as empty.
    /// </summary>
    public CoverageSource(AtlasPage value)
    {
        Value = value;
    }

    public CoverageSource(FrameTarget value)
    {
        Value = value;
    }

    /// <summary>
    /// An empty source matches anything. Otherwise, both must hold the same object, compared by
    /// reference because Value is typed as object.
    /// </summary>
    public static bool Compatible(CoverageSource a, CoverageSource b)
        => a.Value is null || b.Value is null || a.Value == b.Value;

    public object? Value { get; }

    public bool IsEmpty => Value is null;

    /// <summary>
    /// Returns the texture of whichever page or target is held, and null when empty.
    /// </summary>
    public GpuTexture? Texture => this switch
    {
        (AtlasPage page) => page.Texture,
        (FrameTarget target) => target.Texture,
        null => null
    };
}

/// <summary>
/// Pooled per-frame record of an external texture, its sync data, its surface frame and whether it
/// has been acquired.
/// </summary>
internal sealed class ExternalSurfaceRef
{
    public GpuTexture? Texture;
    public ExternalGpuFrameSync Sync;
    public GpuSurfaceFrame? Frame;
    public bool Acquired;

    /// <summary>
    /// Every reuse starts with Acquired set back to false.
    /// </summary>
    public void Reset(GpuTexture? texture, in ExternalGpuFrameSync sync, GpuSurfaceFrame frame)
    {
        Texture = texture;
        Sync = sync;
        Frame = frame;
        Acquired = false;
    }

    public void ClearReferences()
    {
        Texture = null;
        Sync = default;
        Frame = null;
        Acquired = false;
    }
}

/// <summary>
/// union of the different types of texture luts
/// </summary>
[Union]
internal struct LutSource : IUnion
{
    public LutSource(LutPage value)
    {
        Value = value;
    }

    public LutSource(Entry value)
    {
        Value = value;
    }

    public LutSource(FrameTarget value)
    {
        Value = value;
    }

    public LutSource(ExternalSurfaceRef value)
    {
        Value = value;
    }

    /// <summary>
    /// Examples: an empty source and a lut page are compatible; an empty source and an external
    /// surface are not; two different external surfaces are not; the same external surface is.
    /// </summary>
    public static bool Compatible(LutSource a, LutSource b)
    {
        // external surfaces only batch with the same surface
        if (a.Value is ExternalSurfaceRef || b.Value is ExternalSurfaceRef)
        {
            return a.Value == b.Value;
        }

        return a.Value is null || b.Value is null || a.Value == b.Value;
    }

    public object? Value { get; }

    public bool IsEmpty => Value is null;

    /// <summary>
    /// Resolves the texture from whichever of the four source kinds is held, and null when empty.
    /// </summary>
    public GpuTexture? Texture => this switch
    {
        (LutPage lut) => lut.Texture,
        (Entry entry) => entry.Texture,
        (FrameTarget target) => target.Texture,
        (ExternalSurfaceRef reference) => reference.Texture,
        null => null
    };
}

/// <summary>
/// Common base for the op kinds stored in FrameTarget.Ops; ReorderTarget acts only on DrawFrameOp.
/// </summary>
internal closed class FrameOp { }

/// <summary>
/// First and Last are instance indices joined by the next-index chain, with Count links between
/// them; after FinalizeOrder they bound a contiguous range.
/// </summary>
internal sealed class DrawFrameOp : FrameOp
{
    public int First;
    public int Last;
    public int Count;
    public PixelRect Bounds;
    public CoverageSource Coverage;
    public LutSource Lut;
    public AtlasPage? Clip;
    public GpuBlendState Blend;
    public GpuPipelineKind Pipeline;

    public DstCopyFrameOp? CopyOp;

    /// <summary>
    /// Only the object fields are cleared; the numeric fields are overwritten by the next
    /// RentDrawOp.
    /// </summary>
    internal void ClearReferences()
    {
        Coverage = default;
        Lut = default;
        Clip = null;
        CopyOp = null;
    }
}

/// <summary>
/// Holds no object references, which is why FrameGraph.Reset only rewinds this pool's counter.
/// </summary>
internal sealed class DstCopyFrameOp : FrameOp
{
    /// <summary>
    /// rect of the dst target to be copied to the copy tex
    /// </summary>
    public PixelRect CopyRect;
}

internal sealed class RenderLayerFrameOp : FrameOp
{
    public RenderLayerFrameOp(FrameTarget layer)
    {
        Layer = layer;
    }

    public FrameTarget Layer { get; private set; }

    internal void Reset(FrameTarget layer) => Layer = layer;
    /// <summary>
    /// After this call Layer is null despite its non-nullable type, until Reset or the constructor
    /// sets it again on the next rent.
    /// </summary>
    internal void ClearReferences() => Layer = null!;
}

/// <summary>
/// Like RenderLayerFrameOp, but it also carries the rect to copy into the layer.
/// </summary>
internal sealed class CopyToLayerFrameOp : FrameOp
{
    public CopyToLayerFrameOp(FrameTarget layer, PixelRect copyRect)
    {
        Layer = layer;
        CopyRect = copyRect;
    }

    public FrameTarget Layer { get; private set; }

    public PixelRect CopyRect { get; private set; }

    internal void Reset(FrameTarget layer, PixelRect copyRect)
    {
        Layer = layer;
        CopyRect = copyRect;
    }

    /// <summary>
    /// Only Layer is cleared; CopyRect keeps its value until the next Reset.
    /// </summary>
    internal void ClearReferences() => Layer = null!;
}
