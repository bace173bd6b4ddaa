/*
 * Defines GPU render targets that record display lists or scene frames into command lists, submit
 * them through the backend, and read pixels back. The abstract base keeps the latest submission
 * and its frame statistics together. It also hands out one cached scene feature that routes scene
 * frames back to the concrete target's RenderScene. The offscreen target owns a texture and
 * renders only the damaged region. The surface target acquires a swap-chain texture each frame,
 * records a present before submitting, and remembers the last content and clear color so
 * ReadPixels can redraw it offscreen.
 */
using System;
using JalleDor.Graphics;
using JalleDor.Render.Rhi;
using JalleDor.Scene;

namespace JalleDor.Render.Gpu;

/// <summary>
/// Aggregate counters of a GPU backend's reusable resources.
/// </summary>
public readonly struct GpuBackendStatistics
{
    private readonly int _atlasPages;
    private readonly long _atlasEvictions;
    private readonly int _glyphs;
    private readonly int _pathMasks;
    private readonly int _lutPages;
    private readonly int _pooledTextures;

    public GpuBackendStatistics(int atlasPages, long atlasEvictions, int glyphs, int pathMasks, int lutPages, int pooledTextures)
    {
        _atlasPages = atlasPages;
        _atlasEvictions = atlasEvictions;
        _glyphs = glyphs;
        _pathMasks = pathMasks;
        _lutPages = lutPages;
        _pooledTextures = pooledTextures;
    }

    public int AtlasPages => _atlasPages;
    public long AtlasEvictions => _atlasEvictions;
    public int CachedGlyphs => _glyphs;
    public int CachedPathMasks => _pathMasks;
    public int GradientLutPages => _lutPages;
    public int PooledTextures => _pooledTextures;

    /// <summary>
    /// These init-only image and retained-layer counters are set through an object initializer,
    /// separately from the positional constructor values; any left unset read as zero.
    /// </summary>
    public int ImageTextures { get; init; }
    public long ImageTextureBytes { get; init; }
    public long ImageTexturesCreated { get; init; }
    public int RetainedLayers { get; init; }
    public long RetainedLayerBytes { get; init; }
    public long RetainedLayerHits { get; init; }
    public long RetainedLayerMisses { get; init; }
}

/// <summary>
/// A GPU render target: the base of both offscreen textures and swap-chain surfaces.
/// </summary>
public abstract class GpuRenderTarget : RenderTarget
{
    /// <summary>
    /// Created on the first GetFeature request for SceneRenderTarget, then reused, so every later
    /// request returns the same instance.
    /// </summary>
    private GpuRenderTarget.SceneTargetFeature? _sceneTarget;

    protected GpuRenderTarget(GpuRenderBackend backend)
    {
        Backend = backend;
    }

    internal GpuRenderBackend Backend { get; }

    // Statistics of the most recent rendered frame (null until the first frame).
    public GpuFrameStats? LastFrameStats { get; private protected set; }

    // Scene contract of a GPU target; the feature object is created once and cached.
    public override T? GetFeature<T>() where T : class =>
        typeof(T) == typeof(SceneRenderTarget)
            ? (_sceneTarget ??= new SceneTargetFeature(this)) as T
            : base.GetFeature<T>();

    /// <summary>The most recently submitted work (null until the first frame).</summary>
    private protected GpuSubmission? LastSubmission;

    // The display-tree entry point, reached through the scene feature.
    internal abstract void RenderScene(SceneFrame frame, in RenderOptions options);

    /// <summary>
    /// Blocks until the GPU finished all submitted work and attaches its device time to
    /// <see cref="LastFrameStats"/>. A no-op before the first frame.
    /// </summary>
    public void WaitForGpu()
    {
        // Nothing has been submitted yet, so there is nothing to wait on and no stats to update.
        if (LastSubmission == null)
            return;
        LastSubmission.Wait();
        // GpuTime is copied after Wait returns, onto the stats that Submit stored alongside this
        // same submission.
        if (LastFrameStats != null)
            LastFrameStats.GpuTime = LastSubmission.GpuTime;
    }

    /// <summary>
    /// Callers record the whole frame first and hand over the list. Submission and stats are
    /// assigned only after commands.Submit returns, so a failing submit leaves the previous frame's
    /// values in place.
    /// </summary>
    private protected void Submit(GpuCommandList commands, GpuFrameStats stats)
    {
        // A failed submit clears the backend's pending consumed frames before the
        // original failure surfaces; a successful one notifies them.
        try
        {
            LastSubmission = commands.Submit();
            LastFrameStats = stats;
        }
        catch
        {
            Backend.ClearPendingConsumedFrames();
            throw;
        }

        // The notification runs outside the try, so an exception it throws does not take the clear
        // path.
        Backend.NotifyPendingConsumedFrames();
    }

    private protected static void ReadBack(GpuDevice device, GpuTexture texture,
        PixelRect rect, Span<byte> destination, PixelFormat format)
    {
        // The requested rect is clipped to the texture: (-10,0,50,20) on a 32x32 texture becomes
        // (0,0,32,20). A rect fully outside leaves destination untouched.
        rect = rect.Intersect(new PixelRect(0, 0, texture.Width, texture.Height));
        if (rect.IsEmpty)
            return;

        // The readback is created inside the command-list block but disposed after it, because its
        // data is copied out once the list has been submitted.
        GpuReadback readback;
        using (var commands = device.BeginCommands())
        {
            readback = commands.ReadTexture(texture, rect);
            commands.Submit();
        }

        using (readback)
        {
            // Rows are packed tightly at 4 bytes per pixel. A 32-pixel-wide rect gives 128-byte
            // rows, so destination needs rowBytes times height bytes.
            int rowBytes = rect.Width * 4;
            readback.CopyTo(destination, rowBytes);
            // Red and blue are swapped only when exactly one side is BGRA. An Rgba8Unorm texture
            // read as Bgra8 is swapped; a Bgra8Unorm texture read as Bgra8 is not.
            if ((texture.Format == GpuTextureFormat.Bgra8Unorm) != (format == PixelFormat.Bgra8))
            {
                var pixels = destination.Slice(0, rowBytes * rect.Height);
                // The i + 3 guard stops at the last whole 4-byte pixel.
                for (int i = 0; i + 3 < pixels.Length; i += 4)
                {
                    (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                }
            }
        }
    }

    // The scene driver of a GPU target: forwards scene frames to its owner.
    private sealed class SceneTargetFeature : SceneRenderTarget
    {
        private readonly GpuRenderTarget _owner;

        public SceneTargetFeature(GpuRenderTarget owner) => _owner = owner;

        /// <summary>
        /// Scene frames go straight to the owning target, which picks the texture and submits.
        /// </summary>
        public override void RenderScene(SceneFrame frame, in RenderOptions options) =>
            _owner.RenderScene(frame, options);
    }
}

/// <summary>
/// A GPU render target backed by a private offscreen texture.
/// </summary>
public sealed class GpuOffscreenRenderTarget : GpuRenderTarget
{
    /// <summary>
    /// Replaced on resize; Dispose releases whichever texture is current.
    /// </summary>
    private GpuTexture _texture;
    private double _scale;

    internal GpuOffscreenRenderTarget(GpuRenderBackend backend, PixelSize size, double scale)
        : base(backend)
    {
        // An empty size is rejected before any texture is created.
        if (size.IsEmpty)
            throw new ArgumentOutOfRangeException(nameof(size));
        _texture = Create(size);
        _scale = scale;
    }

    private GpuTexture Create(PixelSize size)
    {
        // Sampled too, so frames can composite this target.
        var desc = new GpuTextureDesc(size.Width, size.Height, GpuTextureFormat.Rgba8Unorm,
            GpuTextureUsage.Sampled | GpuTextureUsage.RenderTarget,
            "JalleDor offscreen target");
        return Backend.Device.CreateTexture(desc);
    }

    /// <summary>The texture frames render into.</summary>
    public GpuTexture Texture => _texture;

    public override PixelSize PixelSize => _texture.Size;
    public override double Scale => _scale;

    public override void Resize(PixelSize size, double scale)
    {
        if (size.IsEmpty)
            throw new ArgumentOutOfRangeException(nameof(size));
        // Scale is updated even when the size is unchanged; the early return then keeps the
        // existing texture and its contents.
        _scale = scale;
        if (size == _texture.Size)
            return;
        // The old texture is released before the new one is made, so a resize never keeps earlier
        // pixels.
        _texture.Dispose();
        _texture = Create(size);
    }

    public override void Render(DisplayList content, in RenderOptions options)
    {
        var bounds = new PixelRect(0, 0, _texture.Width, _texture.Height);
        // A null Damage means the whole target; otherwise it is clipped. Damage (20,20,40,40) on a
        // 32x32 target gives (20,20,12,12). An empty result records nothing and leaves
        // LastFrameStats unchanged.
        var dirty = (options.Damage ?? bounds).Intersect(bounds);
        if (dirty.IsEmpty)
            return;

        // Disposed here only on failure; on success the list has been handed to Submit.
        var commands = Backend.Device.BeginCommands();
        try
        {
            var stats = Backend.RenderFrame(commands, content, _texture, _scale, dirty, options.ClearColor);
            Submit(commands, stats);
        }
        catch
        {
            commands.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Same flow as Render for scene frames; the backend's scene path takes no scale.
    /// </summary>
    internal override void RenderScene(SceneFrame frame, in RenderOptions options)
    {
        var bounds = new PixelRect(0, 0, _texture.Width, _texture.Height);
        var dirty = (options.Damage ?? bounds).Intersect(bounds);
        if (dirty.IsEmpty)
            return;

        var commands = Backend.Device.BeginCommands();
        try
        {
            var stats = Backend.RenderSceneFrame(commands, frame, _texture, dirty, options.ClearColor);
            Submit(commands, stats);
        }
        catch
        {
            commands.Dispose();
            throw;
        }
    }

    public override void ReadPixels(PixelRect rect, Span<byte> destination, PixelFormat format) =>
        ReadBack(Backend.Device, _texture, rect, destination, format);

    public override void Dispose() => _texture.Dispose();
}

/// <summary>
/// The frame of a swap-chain surface, retained so <see cref="GpuSurfaceRenderTarget.ReadPixels"/>
/// can reconstruct the last displayed content.
/// </summary>
[System.Runtime.CompilerServices.Union]
internal struct RenderedFrame : System.Runtime.CompilerServices.IUnion
{
    // A display list or a scene.
    public object? Value { get; }
    public RenderedFrame(DisplayList value) => Value = value;
    public RenderedFrame(SceneFrame value) => Value = value;
}

/// <summary>
/// A GPU render target bound to a swap-chain surface.
/// </summary>
internal sealed class GpuSurfaceRenderTarget : GpuRenderTarget
{
    private readonly GpuSwapchain _swapchain;
    private double _scale;
    /// <summary>
    /// Recorded before a texture is acquired, so even a frame that was not presented becomes the
    /// content ReadPixels redraws.
    /// </summary>
    private RenderedFrame _lastFrame;
    private Color _lastClear;
    /// <summary>
    /// Starts true, so LastFramePresented reports true before any frame is rendered.
    /// </summary>
    private bool _presented = true;

    public GpuSurfaceRenderTarget(GpuRenderBackend backend, GpuSwapchain swapchain, double scale)
        : base(backend)
    {
        _swapchain = swapchain;
        _scale = scale;
    }

    public override PixelSize PixelSize => _swapchain.Size;
    public override double Scale => _scale;

    public override void Resize(PixelSize size, double scale)
    {
        _scale = scale;
        // Unlike the offscreen target, no empty-size check is made here; the size goes straight to
        // the swap chain.
        _swapchain.Resize(size);
    }

    public override bool LastFramePresented => _presented;

    public override void Render(DisplayList content, in RenderOptions options)
    {
        _lastFrame = new RenderedFrame(content);
        _lastClear = options.ClearColor;

        var texture = _swapchain.AcquireNextTexture();
        // No texture is available, so the frame is skipped: no commands are recorded and
        // LastSubmission stays as it was.
        if (texture == null)
        {
            _presented = false;
            return;
        }

        var commands = Backend.Device.BeginCommands();
        try
        {
            // Swap-chain frames always cover the whole texture; options.Damage is not used here.
            var stats = Backend.RenderFrame(commands, content, texture, _scale,
                new PixelRect(0, 0, texture.Width, texture.Height), options.ClearColor);
            // The present is recorded before the submit.
            commands.Present(_swapchain);
            Submit(commands, stats);
            // Set only after Submit returns; if an exception is thrown, the earlier value stays.
            _presented = true;
        }
        catch
        {
            commands.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Scene counterpart of Render, with the same acquire, present, submit order.
    /// </summary>
    internal override void RenderScene(SceneFrame frame, in RenderOptions options)
    {
        _lastFrame = new RenderedFrame(frame);
        _lastClear = options.ClearColor;

        var texture = _swapchain.AcquireNextTexture();
        if (texture == null)
        {
            _presented = false;
            return;
        }

        var commands = Backend.Device.BeginCommands();
        try
        {
            var stats = Backend.RenderSceneFrame(commands, frame, texture,
                new PixelRect(0, 0, texture.Width, texture.Height), options.ClearColor);
            commands.Present(_swapchain);
            Submit(commands, stats);
            _presented = true;
        }
        catch
        {
            commands.Dispose();
            throw;
        }
    }

    public override void ReadPixels(PixelRect rect, Span<byte> destination, PixelFormat format)
    {
        // Reconstruct what the last frame displayed via a private offscreen target.
        var size = _swapchain.Size;
        // Nothing has been rendered yet, or the surface is empty, so destination is left
        // untouched.
        if (_lastFrame.Value == null || size.IsEmpty)
            return;
        // Each call builds a temporary offscreen target at the current swap-chain size and scale
        // and disposes it on return, so the redraw uses today's size even if the frame was shown
        // at another.
        using var offscreen = (GpuOffscreenRenderTarget)Backend.CreateOffscreenTarget(size, _scale);
        switch (_lastFrame.Value)
        {
            case SceneFrame frame:
                // These options carry only the clear color, so the offscreen target redraws its
                // full bounds.
                offscreen.RenderScene(frame, new RenderOptions(_lastClear));
                break;
            case DisplayList list:
                offscreen.Render(list, new RenderOptions(_lastClear));
                break;
        }
        offscreen.ReadPixels(rect, destination, format);
    }

    /// <summary>
    /// Only the swap chain is released here; ReadPixels' temporary targets are already disposed.
    /// </summary>
    public override void Dispose() => _swapchain.Dispose();
}
