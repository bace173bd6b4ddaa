/*
 * Declares the pixel formats and the interfaces through which platform windows hand native surface
 * handles to a backend. A framebuffer surface is read by locking it to get the address, size, row
 * stride and format, and the lock lasts until the returned object is disposed.
 */
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics;

/// <summary>
/// Every Bgra alias shares the single value of Bgra8888, so they all describe the same layout.
/// </summary>
public enum PixelFormat : byte
{
    Rgba8888,
    Bgra8888,

    /// <summary>Other names for <see cref="Bgra8888"/>.</summary>
    Bgra32 = Bgra8888, Bgra8 = Bgra8888, Bgra = Bgra8888, Bgra8Premultiplied = Bgra8888,
}

public interface IFramebufferSurface
{
    /// <summary>Lock the current frame buffer. Caller owns the lock until <see cref="ILockedFramebuffer.Dispose"/>.</summary>
    ILockedFramebuffer Lock();
}

/// <summary>
/// Row y of the locked buffer starts at Address + y * RowBytes.
/// </summary>
public interface ILockedFramebuffer : IDisposable
{
    nint Address { get; }
    PixelSize Size { get; }
    int RowBytes { get; }
    PixelFormat Format { get; }
}

public interface IWebCanvasSurface
{
    int CanvasHandle { get; }
}

public interface IWlEglSurface
{
    nint WlDisplay { get; }
    nint WlSurface { get; }
    nint WlEglWindow { get; }
}

public interface IX11WindowSurface
{
    nint Display { get; }
    nint Window { get; }
    nint VisualId { get; }
}

public interface IOhosWindowSurface
{
    nint OhNativeWindow { get; }
}

public interface IAndroidWindowSurface
{
    nint ANativeWindow { get; }
}

public interface IMetalLayerSurface
{
    nint MetalLayer { get; }
}
