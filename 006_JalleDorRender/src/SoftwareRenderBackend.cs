/*
 * CPU rendering backend whose render targets wrap either an offscreen premultiplied BGRA bitmap or
 * a surface's locked framebuffer, each rasterizing display lists through its own RasterContext.
 * Before every render the target copies the backend's effective thread count into the context, so
 * RasterThreads changes apply from the next frame. Scene frames go through a lazily created
 * SceneRenderTarget feature whose callback lazily creates a SoftwareCompositor. PixelCopy serves
 * ReadPixels for both targets, clipping the request and swapping red and blue when formats differ.
 */
using System.Runtime.InteropServices;
using JalleDor.Graphics;
using JalleDor.Render.Compositing;
using JalleDor.Render.Raster;
using JalleDor.Scene;

namespace JalleDor.Render;

public sealed class SoftwareRenderBackend : RenderBackend
{
    private int _rasterThreads;

    // Default cap for auto-sizing; an explicit RasterThreads value is used as given.
    internal const int MaxAutoRasterThreads = 4;

    // Under Browser WASM rendering always stays on one thread.
    private static readonly bool s_singleThreaded = RuntimeInformation.IsOSPlatform(
        OSPlatform.Create("BROWSER"));

    public override string Name => "Software";

    public override BackendCapabilities Capabilities => BackendCapabilities.Display;

    public override RenderTarget CreateRenderTarget(NativeSurface surface)
    {
        ArgumentNullException.ThrowIfNull(surface);
        // Only surfaces exposing IFramebufferSurface can be drawn to; any other surface fails here
        // rather than at render time.
        IFramebufferSurface? framebuffer = surface.GetFeature<IFramebufferSurface>()
            ?? throw new NotSupportedException("The software backend requires a surface with IFramebufferSurface.");
        return new FramebufferRenderTarget(this, surface, framebuffer);
    }

    public override RenderTarget CreateOffscreenTarget(PixelSize size, double scale) =>
        new BitmapRenderTarget(this, size, scale);

    /// <summary>
    /// Each target calls this once in its constructor and keeps the context for its lifetime,
    /// passing the backend's ReportDegradation as the context's callback.
    /// </summary>
    internal RasterContext CreateContext() => new(ReportDegradation);

    /// <summary>
    /// Threads used for rasterizing. Zero asks for an automatic value.
    /// </summary>
    public int RasterThreads
    {
        get => _rasterThreads;
        set
        {
            // Negative counts throw; zero is the automatic setting.
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _rasterThreads = value;
        }
    }

    internal int EffectiveRasterThreads
    {
        get
        {
            if (s_singleThreaded)
            {
                return 1;
            }

            // Example: with RasterThreads 0 an 8-core machine gets min(8, 4) = 4 and a 2-core one
            // gets 2, while an explicit 6 stays 6, above the automatic cap.
            return _rasterThreads > 0 ? _rasterThreads : Math.Min(Environment.ProcessorCount, MaxAutoRasterThreads);
        }
    }
}

public readonly struct SoftwareFrameStats(
    long rasterizedPixels,
    long rasterWork,
    long commandCount,
    int blitCalls,
    long blitPixels)
{
    public long RasterizedPixels { get; } = rasterizedPixels;

    /// <summary>
    /// Raster work the fills and strokes of the frame did.
    /// </summary>
    public long RasterWork { get; } = rasterWork;

    public long CommandCount { get; } = commandCount;

    /// <summary>Region blits the frame issued.</summary>
    public int BlitCalls { get; } = blitCalls;

    public long BlitPixels { get; } = blitPixels;
}

public sealed class BitmapRenderTarget : RenderTarget
{
    private readonly SoftwareRenderBackend _backend;
    private readonly RasterContext _context;
    private Bitmap _bitmap;
    private double _scale;
    private SoftwareCompositor? _compositor;
    private SoftwareSceneTarget? _sceneTarget;

    internal BitmapRenderTarget(SoftwareRenderBackend backend, PixelSize size, double scale)
    {
        _backend = backend;
        _context = backend.CreateContext();
        _bitmap = new Bitmap(size, PixelFormat.Bgra8Premultiplied);
        _scale = scale;
    }

    public Bitmap Bitmap => _bitmap;

    public override PixelSize PixelSize => _bitmap.Size;

    public override double Scale => _scale;

    /// <summary>
    /// Built from the context on each read, so it reflects the most recent Render call.
    /// </summary>
    public SoftwareFrameStats LastFrameStats => new(
        _context.LastFrameRasterizedPixels,
        _context.LastFrameWork,
        _context.LastFrameCommands,
        _context.LastFrameBlitCalls,
        _context.LastFrameBlitPixels);

    /// <summary>Raster bands used in the last frame.</summary>
    internal int LastFrameBands => _context.LastFrameBands;

    /// <summary>Statistics for the previous compositor frame, when this target has composited.</summary>
    public CompositorFrameStats LastCompositorStats { get; private set; }

    /// <summary>
    /// The scene target is created on first request and the same instance returned afterwards;
    /// every other feature type goes to the base class.
    /// </summary>
    public override T? GetFeature<T>() where T : class =>
        typeof(T) == typeof(SceneRenderTarget)
            ? (_sceneTarget ?? (_sceneTarget = new SoftwareSceneTarget(RenderScene))) as T
            : base.GetFeature<T>();

    public override void Resize(PixelSize size, double scale)
    {
        // Scale is updated even when the size is unchanged.
        _scale = scale;
        if (size == _bitmap.Size)
        {
            return;
        }

        // The old bitmap is disposed, so a Bitmap obtained before a size change must be fetched
        // again.
        _bitmap.Dispose();
        _bitmap = new Bitmap(size, PixelFormat.Bgra8Premultiplied);
    }

    public override void Render(DisplayList content, in RenderOptions options)
    {
        _context.MaxThreads = _backend.EffectiveRasterThreads;
        _context.Render(content, _bitmap, _scale, options);
    }

    private void RenderScene(SceneFrame frame, in RenderOptions options)
    {
        _compositor ??= new SoftwareCompositor();
        // Only this target keeps compositor statistics; the framebuffer target discards the
        // Composite result.
        LastCompositorStats = _compositor.Composite(frame, _bitmap, options);
    }

    public override void ReadPixels(PixelRect rect, Span<byte> destination, PixelFormat format) =>
        PixelCopy.Copy(_bitmap, rect, destination, format);

    public override void Dispose()
    {
        _compositor?.Dispose();
        _compositor = null;
        _bitmap.Dispose();
        _context.ReleasePooledResources();
    }
}

internal sealed class FramebufferRenderTarget : RenderTarget
{
    private readonly SoftwareRenderBackend _backend;
    private readonly RasterContext _context;
    private readonly NativeSurface _surface;
    private readonly IFramebufferSurface _framebuffer;
    private SoftwareCompositor? _compositor;
    private SoftwareSceneTarget? _sceneTarget;

    public FramebufferRenderTarget(SoftwareRenderBackend backend, NativeSurface surface, IFramebufferSurface framebuffer)
    {
        _backend = backend;
        _context = backend.CreateContext();
        _surface = surface;
        _framebuffer = framebuffer;
    }

    public override PixelSize PixelSize => _surface.Size;

    public override double Scale => _surface.Scale;

    public override T? GetFeature<T>() where T : class =>
        typeof(T) == typeof(SceneRenderTarget)
            ? (_sceneTarget ?? (_sceneTarget = new SoftwareSceneTarget(RenderScene))) as T
            : base.GetFeature<T>();

    public override void Resize(PixelSize size, double scale)
    {
        // The surface owns the framebuffer's size.
    }

    public override void Render(DisplayList content, in RenderOptions options)
    {
        using ILockedFramebuffer locked = _framebuffer.Lock();
        // The wrapped bitmap points into locked memory, so it is only used before the using scope
        // unlocks the framebuffer at the end of the method.
        Bitmap target = Bitmap.Wrap(locked.Address, locked.Size, locked.RowBytes, locked.Format);
        _context.MaxThreads = _backend.EffectiveRasterThreads;
        _context.Render(content, target, _surface.Scale, options);
    }

    private void RenderScene(SceneFrame frame, in RenderOptions options)
    {
        using ILockedFramebuffer locked = _framebuffer.Lock();
        Bitmap target = Bitmap.Wrap(locked.Address, locked.Size, locked.RowBytes, locked.Format);
        _compositor ??= new SoftwareCompositor();
        _compositor.Composite(frame, target, options);
    }

    public override void ReadPixels(PixelRect rect, Span<byte> destination, PixelFormat format)
    {
        using ILockedFramebuffer locked = _framebuffer.Lock();
        // Reads lock the framebuffer as well, taking and releasing the lock once per call.
        PixelCopy.Copy(Bitmap.Wrap(locked.Address, locked.Size, locked.RowBytes, locked.Format), rect, destination, format);
    }

    public override void Dispose()
    {
        _compositor?.Dispose();
        _compositor = null;
        _context.ReleasePooledResources();
    }
}

internal sealed class SoftwareSceneTarget(SceneRenderAction render) : SceneRenderTarget
{
    private readonly SceneRenderAction _render = render;

    /// <summary>
    /// Forwards to the owning target's private RenderScene callback.
    /// </summary>
    public override void RenderScene(SceneFrame frame, in RenderOptions options) => _render(frame, options);
}

internal static class PixelCopy
{
    public static void Copy(Bitmap source, PixelRect rect, Span<byte> destination, PixelFormat format)
    {
        // The request is first clipped to the source bounds, so an out-of-range rect copies only
        // its overlap.
        rect = rect.Intersect(new PixelRect(0, 0, source.Width, source.Height));
        int destinationOffset = 0;
        bool swizzle = format != source.Format;
        for (int y = rect.Y; y < rect.Bottom; y++)
        {
            // Source and destination are both taken as 4 bytes per pixel, and destination rows are
            // packed with no stride: a 10-pixel-wide rect writes 40 bytes per row, so destination
            // must hold 40 × height bytes.
            Span<byte> row = source.GetRow(y).Slice(rect.X * 4, rect.Width * 4);
            if (!swizzle)
            {
                row.CopyTo(destination.Slice(destinationOffset));
            }
            else
            {
                for (int index = 0; index < row.Length; index += 4)
                {
                    // Any format mismatch swaps bytes 0 and 2 of each pixel, so B, G, R, A becomes
                    // R, G, B, A while green and alpha keep their places.
                    destination[destinationOffset + index] = row[index + 2];
                    destination[destinationOffset + index + 1] = row[index + 1];
                    destination[destinationOffset + index + 2] = row[index];
                    destination[destinationOffset + index + 3] = row[index + 3];
                }
            }
            destinationOffset += row.Length;
        }
    }
}
