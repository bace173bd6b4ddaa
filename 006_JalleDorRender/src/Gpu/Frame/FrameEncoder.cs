/*
 * Records one frame graph into a GPU command list. Encode uploads the frame's atlas, gradient
 * LUTs, images, instance and clip data, acquires external surfaces, and then calls EncodeTarget on
 * the main target. EncodeTarget walks each target's ops in order and renders the layers that the
 * target samples into pooled textures, recursing before the draws that read them. Draws, copies
 * and passes share the command list, the buffer ranges, the main texture and the frame number,
 * which Encode sets and then clears in its finally block. The other members are meaningful only
 * during an Encode call. Scratch destination-copy textures and the placeholder persist across
 * frames until Dispose.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Interop;
using JalleDor.Render.Gpu.Atlas;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Frame;

internal sealed partial class FrameEncoder : IDisposable
{
    private readonly GpuDevice _device;
    private readonly TexturePool _pool;
    private readonly Action<string>? _degraded;
    private GpuTexture? _placeholder;
    /// <summary>
    /// Scratch textures that receive copies of the target for draws with a CopyOp. There is one per
    /// format, they only grow, and each is dropped after more than 120 frames without use.
    /// </summary>
    private GpuTexture? _dstRgba;
    private GpuTexture? _dstBgra;
    private long _dstRgbaLastUsed;
    private long _dstBgraLastUsed;
    /// <summary>
    /// Set only while Encode runs, together with the buffer ranges below.
    /// </summary>
    private GpuCommandList? _commands;
    private GpuBufferRange _instances;
    private GpuBufferRange _perspectiveInstances;
    private GpuBufferRange _clipShapes;
    private long _frame;
    private GpuTexture? _mainTexture;
    /// <summary>
    /// Filled only when encoding finishes without throwing.
    /// </summary>
    private readonly List<GpuSurfaceFrame> _consumedFrames = [];

    public FrameEncoder(GpuDevice device, TexturePool pool, Action<string>? degraded = null)
    {
        _device = device;
        _pool = pool;
        _degraded = degraded;
    }

    public int DrawCalls { get; private set; }
    public int RenderPasses { get; private set; }
    public int DstCopies { get; private set; }
    public long UploadBytes { get; private set; }
    public IReadOnlyList<GpuSurfaceFrame> ConsumedFrames => _consumedFrames;

    public void Encode(GpuCommandList commands, FrameGraph graph, GpuTexture mainTexture, GpuLoadAction mainLoad, Color clear,
        MaskAtlas atlas, GradientLuts luts, long frame, ImageTextures? images = null)
    {
        // The counters describe the most recent Encode only.
        RenderPasses = DrawCalls = DstCopies = 0;
        _consumedFrames.Clear(); _commands = commands;
        _mainTexture = mainTexture; _frame = frame;
        // The placeholder must exist before any pass, because empty binding slots fall back to it.
        long upload = 0; Placeholder();
        // Order matters here: op order is finalized before the ops are scanned, and the main
        // texture is assigned before EncodeTarget reads target.Texture.
        graph.FinalizeOrder();
        graph.Main.Texture = mainTexture; PrepareDstTextures(graph, mainTexture.Format);
        // Use counts must be set before encoding, because Release decrements them draw by draw.
        CountUses(graph);
        atlas.Upload(commands, ref upload);
        luts.Upload(commands, ref upload);
        images?.Upload(commands, ref upload);
        var instanceBytes = MemoryMarshal.AsBytes(graph.Instances);
        // An empty span yields a default range with a null Buffer, which BeginPass checks before
        // binding.
        _instances = instanceBytes.Length > 0 ? commands.Upload(instanceBytes, 256) : default;
        upload += instanceBytes.Length;
        var perspectiveBytes = MemoryMarshal.AsBytes(graph.PerspectiveInstances);
        _perspectiveInstances = perspectiveBytes.Length > 0 ? commands.Upload(perspectiveBytes, 256) : default;
        upload += perspectiveBytes.Length;
        var clipBytes = MemoryMarshal.AsBytes(graph.ClipShapes);
        // With no clip shapes, slot 2 reuses an instance range that is already uploaded. If
        // neither exists, the range stays default and BeginPass skips the binding.
        var fallback = _instances.Buffer is not null ? _instances : _perspectiveInstances;
        _clipShapes = clipBytes.Length > 0 ? commands.Upload(clipBytes, 256) : fallback;
        upload += clipBytes.Length;
        // This sums the unpadded byte lengths plus whatever the atlas, LUT and image uploads
        // added.
        UploadBytes = upload;
        var external = graph.ExternalSurfaces;
        for (int i = 0; i < external.Count; i++)
        {
            var item = external[i];
            // A failed acquire marks the surface so that draws using it as a LUT are skipped
            // rather than aborting the frame.
            item.Acquired = commands.AcquireExternalSync(item.Texture, in item.Sync);
            if (!item.Acquired) _degraded?.Invoke("External GPU surface sync acquisition timed out or failed; surface skipped.");
        }
        var completed = false;
        try
        {
            EncodeTarget(graph.Main, mainLoad, clear);
            completed = true;
        }
        finally
        {
            // Only surfaces that were acquired are released, even when encoding threw, so acquire
            // and release stay paired.
            for (int i = 0; i < external.Count; i++)
            {
                var item = external[i];
                if (!item.Acquired) continue;
                commands.ReleaseExternalSync(item.Texture, in item.Sync);
                if (completed) _consumedFrames.Add(item.Frame);
            }
            if (completed)
                for (int i = 0; i < graph.FallbackConsumedFrames.Count; i++)
                    _consumedFrames.Add(graph.FallbackConsumedFrames[i]);
            // Clearing the per-frame state keeps stale ranges and command lists from leaking into
            // a later call.
            _commands = null; _instances = _perspectiveInstances = _clipShapes = default;
        }
    }

    /// <summary>
    /// Uses counts the draws that sample each target as coverage or LUT. A draw that uses the same
    /// target for both counts once, mirroring the single Release in EncodeTarget. For example, a
    /// layer that is coverage for two draws gets Uses 2, and its texture is returned after the
    /// second draw.
    /// </summary>
    private static void CountUses(FrameGraph graph)
    {
        void Count(FrameTarget t)
        {
            foreach (var op in t.Ops)
            {
                if (op is not DrawFrameOp d) continue;
                if (d.Coverage.Value is FrameTarget c) c.Uses++;
                if (d.Lut.Value is FrameTarget l && (d.Coverage.Value is not FrameTarget cv || cv != l)) l.Uses++;
            }
        }
        // Main is marked rendered so that hoisting never renders it as a layer.
        graph.Main.Uses = 0; graph.Main.Rendered = true;
        foreach (var layer in graph.Layers) { layer.Uses = 0; layer.Rendered = false; }
        Count(graph.Main);
        foreach (var layer in graph.Layers) Count(layer);
    }

    private void Release(FrameTarget t)
    {
        // Retained targets and the main texture are never returned. For retained targets the
        // short-circuit also skips the decrement.
        if (!t.Retained && --t.Uses <= 0 && t.Texture is not null && t.Texture != _mainTexture)
        { _pool.Return(t.Texture); t.Texture = null; }
    }

    /// <summary>
    /// Takes the widest and tallest copy separately per format. For example, copies of 100x20 and
    /// 30x80 yield 100x80.
    /// </summary>
    private void PrepareDstTextures(FrameGraph graph, GpuTextureFormat mainFormat)
    {
        int rw = 0, rh = 0, bw = 0, bh = 0;
        void Scan(FrameTarget t, GpuTextureFormat f)
        {
            foreach (var op in t.Ops)
                if (op is DstCopyFrameOp c)
                {
                    if (f == GpuTextureFormat.Bgra8Unorm) { bw = Math.Max(bw, c.CopyRect.Width); bh = Math.Max(bh, c.CopyRect.Height); }
                    else { rw = Math.Max(rw, c.CopyRect.Width); rh = Math.Max(rh, c.CopyRect.Height); }
                }
        }
        Scan(graph.Main, mainFormat);
        // Layers are scanned as Rgba8Unorm regardless of the main format.
        foreach (var layer in graph.Layers) Scan(layer, GpuTextureFormat.Rgba8Unorm);
        if (rw > 0 && rh > 0) { _dstRgba = Ensure(_dstRgba, rw, rh, GpuTextureFormat.Rgba8Unorm); _dstRgbaLastUsed = _frame; }
        else if (_dstRgba is not null && _frame - _dstRgbaLastUsed > 120) { _dstRgba.Dispose(); _dstRgba = null; }
        if (bw > 0 && bh > 0) { _dstBgra = Ensure(_dstBgra, bw, bh, GpuTextureFormat.Bgra8Unorm); _dstBgraLastUsed = _frame; }
        else if (_dstBgra is not null && _frame - _dstBgraLastUsed > 120) { _dstBgra.Dispose(); _dstBgra = null; }
    }

    private GpuTexture Ensure(GpuTexture? current, int w, int h, GpuTextureFormat format)
    {
        // A zero size leaves the current texture unchanged, which may be null. The callers pass
        // only positive sizes.
        if (w == 0 || h == 0) return current!;
        if (current is not null && current.Width >= w && current.Height >= h) return current;
        // This grows each dimension to the larger of the request and the current size. For
        // example, a current 200x50 with a request of 100x80 becomes 200x80.
        int nw = Math.Max(w, current?.Width ?? 0), nh = Math.Max(h, current?.Height ?? 0);
        current?.Dispose();
        return _device.CreateTexture(new GpuTextureDesc(nw, nh, format, GpuTextureUsage.Sampled | GpuTextureUsage.RenderTarget, "JalleDor dst copy"));
    }

    private void EncodeTarget(FrameTarget target, GpuLoadAction load, Color clear)
    {
        // Renders not-yet-rendered layers referenced by upcoming ops ahead of the draws that
        // sample them. A batch is capped at 16 layers or a 16 MiB estimate, but the first layer is
        // always taken. Layers with no uses are only marked rendered.
        void HoistIndependentLayers(int startIndex)
        {
            const long Budget = 16L * 1024 * 1024;
            long bytes = 0; int count = 0;
            var ops = target.Ops;
            for (int j = startIndex; j < ops.Count; j++)
            {
                var op = ops[j];
                // A prior copy or dependency boundary keeps painter order exact.
                if (op is CopyToLayerFrameOp or DstCopyFrameOp) break;
                if (op is not RenderLayerFrameOp ro) continue;
                var layer = ro.Layer;
                if (layer.Rendered) continue;
                if (layer.Uses <= 0) { layer.Rendered = true; continue; }
                // At 4 bytes per pixel, a 1024x1024 layer estimates 4 MiB.
                long estimate = (long)Math.Max(1, layer.Rect.Width) * Math.Max(1, layer.Rect.Height) * 4;
                if (count > 0 && (count >= 16 || bytes + estimate > Budget)) break;
                layer.Rendered = true;
                layer.Texture = _pool.Rent(layer.Rect.Width, layer.Rect.Height, GpuTextureFormat.Rgba8Unorm, _frame);
                // A layer that fully covers itself needs no clear, so its old contents are left
                // undefined.
                EncodeTarget(layer, layer.FullCoverReplace ? GpuLoadAction.DontCare : GpuLoadAction.Clear, default);
                // The running total uses the rented size, which may exceed the estimate.
                bytes += (long)layer.Texture.Width * layer.Texture.Height * 4;
                count++;
            }
        }
        var mainTexture = target.Texture;
        // Picks the scratch texture whose format matches the target, as sized in
        // PrepareDstTextures.
        var dst = mainTexture.Format == GpuTextureFormat.Bgra8Unorm ? _dstBgra : _dstRgba;
        var placeholder = _placeholder!;
        // Holds the target origin and 2/size, the pixel-to-clip scale. For example, a width of 800
        // gives 0.0025.
        var uniforms = new GpuQuadUniforms { Target = new Vector4(target.Rect.X, target.Rect.Y, 2f / mainTexture.Width, 2f / mainTexture.Height) };
        // Each target, including nested layers, keeps its own pass and binding cache.
        var st = new TargetState { NextLoad = load, Clear = clear };
        HoistIndependentLayers(0);
        var ops = target.Ops;
        for (int i = 0; i < ops.Count; i++)
        {
            switch (ops[i])
            {
                case RenderLayerFrameOp ro:
                    // The open pass is ended before hoisting, because hoisting records passes on
                    // other textures.
                    if (!ro.Layer.Rendered) { EndPass(ref st); HoistIndependentLayers(i); }
                    continue;
                case CopyToLayerFrameOp copy:
                    // A pending clear with no draws yet gets an empty pass, so the copy reads
                    // cleared pixels.
                    if (st.Pass is null && st.NextLoad == GpuLoadAction.Clear) st.Pass = BeginPass(mainTexture, ref st);
                    EndPass(ref st);
                    var layer = copy.Layer;
                    layer.Rendered = true;
                    var r = copy.CopyRect;
                    layer.Texture = _pool.Rent(r.Width, r.Height, mainTexture.Format, _frame);
                    // Graph coordinates become target-local coordinates by subtracting the target
                    // origin.
                    _commands!.CopyTexture(mainTexture, new PixelRect(r.X - target.Rect.X, r.Y - target.Rect.Y, r.Width, r.Height), layer.Texture, 0, 0);
                    // A copied layer that nothing samples goes straight back to the pool.
                    if (layer.Uses <= 0) { _pool.Return(layer.Texture); layer.Texture = null; }
                    continue;
                case DstCopyFrameOp copy:
                    if (st.Pass is null && st.NextLoad == GpuLoadAction.Clear) st.Pass = BeginPass(mainTexture, ref st);
                    EndPass(ref st);
                    var copyDst = new PixelRect(copy.CopyRect.X - target.Rect.X, copy.CopyRect.Y - target.Rect.Y, copy.CopyRect.Width, copy.CopyRect.Height);
                    // The copy lands at 0,0 of the scratch texture, and draws receive the source
                    // origin through the Dst uniform.
                    _commands!.CopyTexture(mainTexture, copyDst, dst!, 0, 0);
                    DstCopies++;
                    continue;
                case DrawFrameOp draw:
                {
                    // A skipped draw still releases its coverage so that use counts stay balanced.
                    if (draw.Lut.Value is ExternalSurfaceRef unavailableSurface && !unavailableSurface.Acquired)
                    {
                        if (draw.Coverage.Value is FrameTarget skippedCov) { Release(skippedCov); if (skippedCov.Texture is null) st.Coverage = null; }
                        continue;
                    }
                    ref var pass = ref st.Pass;
                    // Passes open lazily, on the first draw that needs one.
                    pass ??= BeginPass(mainTexture, ref st);
                    // Kind 1 selects the regular instance buffer and kind 2 the perspective one.
                    // Slot 0 is rebound only when the kind changes.
                    int instanceKind = draw.Pipeline == GpuPipelineKind.PerspectiveQuad ? 2 : 1;
                    if (st.BoundInstanceKind != instanceKind)
                    {
                        var buffer = instanceKind == 2 ? _perspectiveInstances : _instances;
                        if (buffer.Buffer is not null) pass.SetBuffer(0, buffer);
                        st.BoundInstanceKind = instanceKind;
                    }
                    if (st.Pipeline != draw.Pipeline || st.Blend != draw.Blend || !st.HasPipeline)
                    { pass.SetPipeline(draw.Pipeline, draw.Blend); st.Pipeline = draw.Pipeline; st.Blend = draw.Blend; st.HasPipeline = true; }
                    Bind(pass, 0, draw.Coverage.Texture ?? placeholder, ref st.Coverage);
                    // Perspective quads do not bind the LUT slot.
                    if (draw.Pipeline != GpuPipelineKind.PerspectiveQuad) Bind(pass, 1, draw.Lut.Texture ?? placeholder, ref st.Lut);
                    Bind(pass, 2, draw.Clip?.Texture ?? placeholder, ref st.Clip);
                    Bind(pass, 3, draw.CopyOp is not null ? dst! : placeholder, ref st.Dst);
                    var origin = draw.CopyOp is null ? default : new Vector4(draw.CopyOp.CopyRect.X, draw.CopyOp.CopyRect.Y, 0, 0);
                    // Uniforms are resent only for a new pass or a changed copy origin.
                    if (!st.HasUniforms || st.DstOrigin != origin)
                    {
                        uniforms.Dst = origin;
                        SetUniforms(pass, uniforms); st.DstOrigin = origin; st.HasUniforms = true;
                    }
                    // Each instance draws a 4-vertex quad, with Count instances starting at First.
                    pass.DrawInstanced(4, draw.Count, draw.First); DrawCalls++;
                    // The cached binding is cleared after a texture returns to the pool, so a
                    // later rental of the same object is rebound.
                    if (draw.Coverage.Value is FrameTarget covT) { Release(covT); if (covT.Texture is null) st.Coverage = null; }
                    if (draw.Lut.Value is FrameTarget lutT && (draw.Coverage.Value is not FrameTarget cv || cv != lutT))
                    { Release(lutT); if (lutT.Texture is null) st.Lut = null; }
                    continue;
                }
            }
        }
        // A clear with no draws still has to reach the texture.
        if (st.Pass is null && st.NextLoad == GpuLoadAction.Clear) st.Pass = BeginPass(mainTexture, ref st);
        EndPass(ref st);
    }

    private struct TargetState
    {
        public GpuRenderPass? Pass;
        public GpuLoadAction NextLoad;
        public Color Clear;
        public bool HasPipeline, HasUniforms;
        public GpuPipelineKind Pipeline;
        public GpuBlendState Blend;
        public int BoundInstanceKind;
        public GpuTexture? Coverage, Lut, Clip, Dst;
        public Vector4 DstOrigin;
    }

    /// <summary>
    /// Consumes NextLoad, so later passes on this target load the earlier content. It resets the
    /// binding cache because a new pass starts with nothing bound.
    /// </summary>
    private GpuRenderPass BeginPass(GpuTexture texture, ref TargetState st)
    {
        var pass = _commands!.BeginRenderPass(new GpuRenderPassDesc(texture, st.NextLoad, st.Clear));
        RenderPasses++;
        if (_instances.Buffer is not null) { pass.SetBuffer(0, _instances); st.BoundInstanceKind = 1; }
        else if (_perspectiveInstances.Buffer is not null) { pass.SetBuffer(0, _perspectiveInstances); st.BoundInstanceKind = 2; }
        else st.BoundInstanceKind = 0;
        if (_clipShapes.Buffer is not null) pass.SetBuffer(2, _clipShapes);
        st.NextLoad = GpuLoadAction.Load;
        st.HasPipeline = st.HasUniforms = false; st.Coverage = st.Lut = st.Clip = st.Dst = null;
        return pass;
    }

    private static void EndPass(ref TargetState st)
    {
        if (st.Pass is null) return;
        st.Pass.End(); st.Pass = null;
    }

    /// <summary>
    /// Passes the struct's raw bytes to uniform slot 1.
    /// </summary>
    private static unsafe void SetUniforms(GpuRenderPass pass, GpuQuadUniforms uniforms) =>
        pass.SetUniforms(1, new ReadOnlySpan<byte>(&uniforms, sizeof(GpuQuadUniforms)));

    private static void Bind(GpuRenderPass pass, int slot, GpuTexture texture, ref GpuTexture? current)
    {
        // The cache compares by reference, skipping redundant binds within a pass.
        if (ReferenceEquals(current, texture)) return;
        pass.SetTexture(slot, texture, GpuSamplerFilter.Nearest); current = texture;
    }

    /// <summary>Creates, once, the 1x1 texture bound to the slots a draw leaves empty.</summary>
    private void Placeholder() =>
        _placeholder ??= _device.CreateTexture(new GpuTextureDesc(1, 1, GpuTextureFormat.Rgba8Unorm, GpuTextureUsage.Sampled, "JalleDor placeholder"));

    /// <summary>
    /// Only textures this encoder created are disposed; layer textures belong to the pool.
    /// </summary>
    public void Dispose() { _placeholder?.Dispose(); _dstRgba?.Dispose(); _dstBgra?.Dispose(); _dstBgra = _dstRgba = _placeholder = null; }
}
