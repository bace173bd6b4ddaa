using System;
using JalleDor.Graphics.Interop;

namespace JalleDor.Headless;

/// <summary>
/// In-memory imported GPU texture for headless tests.
/// </summary>
public sealed class HeadlessImportedGpuTexture : ImportedGpuTexture
{
    /// <summary>
    /// Both flags only go from 0 to 1 and are never cleared, so once IsValid is false it stays
    /// false.
    /// </summary>
    private int _disposed;
    private int _invalidated;

    internal HeadlessImportedGpuTexture(in ExternalGpuTextureDesc desc)
    {
        Desc = desc;
        // Size is fixed from the descriptor at construction.
        Size = new PixelSize(desc.Width, desc.Height);
    }

    /// <summary>Gets the original import descriptor.</summary>
    public ExternalGpuTextureDesc Desc { get; }

    /// <summary>Gets the external GPU handle kind.</summary>
    public ExternalGpuHandleKind HandleKind => Desc.HandleKind;

    /// <summary>Gets the raw handle value.</summary>
    public nint Handle => Desc.Handle;

    /// <summary>Gets whether this texture owns the handle lifetime.</summary>
    public bool OwnsHandle => Desc.OwnsHandle;

    /// <inheritdoc />
    public override PixelSize Size { get; }

    /// <inheritdoc />
    public override ExternalGpuPixelFormat Format => Desc.Format;

    /// <inheritdoc />
    public override bool TopLeftOrigin => Desc.TopLeftOrigin;

    /// <inheritdoc />
    public override bool IsPremultiplied => Desc.IsPremultiplied;

    /// <summary>Gets whether this texture has been disposed.</summary>
    public bool IsDisposed => System.Threading.Volatile.Read(ref _disposed) != 0;

    /// <summary>Gets whether this texture has been invalidated by a context loss.</summary>
    public bool IsInvalidated => System.Threading.Volatile.Read(ref _invalidated) != 0;

    /// <inheritdoc />
    public override bool IsValid => !IsDisposed && !IsInvalidated;

    internal void Invalidate()
    {
        System.Threading.Volatile.Write(ref _invalidated, 1);
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // This only sets the flag, whatever OwnsHandle says. Repeated calls have no further
        // effect.
        System.Threading.Interlocked.Exchange(ref _disposed, 1);
    }
}
