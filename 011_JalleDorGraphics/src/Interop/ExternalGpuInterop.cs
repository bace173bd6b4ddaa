/*
 * Describes GPU textures shared from outside the library and how their frames reach a renderer. A
 * texture descriptor names a native handle kind, size, format and memory layout, and a sync
 * descriptor names the fence or mutex with a clamped wait time. A backend-specific
 * GpuInteropFeature imports descriptors as ImportedGpuTexture objects and creates GpuSurface
 * instances. GpuSurface keeps only the latest presented frame: writers swap it under a lock, while
 * readers take it with a volatile read and no lock. Every frame that is displaced releases its
 * consumer callback at most once, always outside the lock, and FramePresented is raised after the
 * swap.
 */
using System.Threading;
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics.Interop;

/// <summary>
/// The platform aliases share values with the base kinds, so a stored kind cannot tell which name
/// was used.
/// </summary>
public enum ExternalGpuHandleKind : byte
{
    None,
    DxgiNtHandle,
    DxgiGlobalHandle,
    IOSurface,
    DmaBufFd,
    VulkanOpaqueFd,
    HardwareBuffer,
    WebCanvasHandle,
    WpfHint,

    // The platform API names of the kinds above.
    Win32KmtHandle = DxgiGlobalHandle,
    Win32Handle = DxgiNtHandle,
    OpaqueFd = VulkanOpaqueFd,
    IoSurfaceMachPort = IOSurface,
}

public enum ExternalGpuSyncKind : byte
{
    None,
    DxgiKeyedMutex,
    MetalSharedEvent,
    ExternalSemaphore,
    ImplicitSameQueue,
    D3d12Fence,
    EglSyncFd,

    /// <summary>The Vulkan name of <see cref="ExternalSemaphore"/>.</summary>
    TimelineSemaphore = ExternalSemaphore,
}

public enum ExternalGpuPixelFormat : byte
{
    Rgba8Unorm,
    Bgra8Unorm,
    Rgba16Float
}

public readonly struct ExternalGpuTextureDesc
{
    public ExternalGpuHandleKind HandleKind { get; init; }

    public nint Handle { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public ExternalGpuPixelFormat Format { get; init; }

    public long MemoryOffset { get; init; }

    public long MemorySize { get; init; }

    public int RowPitch { get; init; }

    public ulong DrmFormatModifier { get; init; }

    public bool TopLeftOrigin { get; init; }

    public bool IsPremultiplied { get; init; }

    public bool OwnsHandle { get; init; }
}

/// <summary>
/// Describes how to wait for an external frame: AcquireKey and ReleaseKey apply to keyed sync
/// kinds, and TimeoutMs is read through EffectiveTimeoutMs.
/// </summary>
public readonly struct ExternalGpuFrameSync
{
    public const uint DefaultTimeoutMs = 16;
    public const uint MaxTimeoutMs = 100;

    public ExternalGpuSyncKind Kind { get; init; }

    public nint SyncHandle { get; init; }

    public ulong AcquireKey { get; init; }

    public ulong ReleaseKey { get; init; }

    public uint TimeoutMs { get; init; }

    /// <summary>
    /// A zero timeout means the 16 ms default, and anything else is capped at 100 ms; for example 0
    /// gives 16, 50 gives 50 and 500 gives 100.
    /// </summary>
    public uint EffectiveTimeoutMs =>
        TimeoutMs == 0 ? DefaultTimeoutMs : Math.Min(TimeoutMs, MaxTimeoutMs);
}

public sealed class GpuInteropException : Exception
{
    public GpuInteropException(string message) : base(message) { }

    public GpuInteropException(string message, Exception inner) : base(message, inner) { }
}

public abstract class ImportedGpuTexture : IDisposable
{
    public abstract PixelSize Size { get; }

    public abstract ExternalGpuPixelFormat Format { get; }

    public abstract bool TopLeftOrigin { get; }

    public abstract bool IsPremultiplied { get; }

    public abstract bool IsValid { get; }

    public abstract void Dispose();
}

/// <summary>
/// One implementation per backend API; callers check IsAvailable and the supported handle and sync
/// kinds before calling ImportTexture.
/// </summary>
public abstract class GpuInteropFeature
{
    public abstract string BackendApi { get; }

    public abstract bool IsAvailable { get; }

    public abstract IReadOnlyList<ExternalGpuHandleKind> SupportedHandleKinds { get; }

    public abstract IReadOnlyList<ExternalGpuSyncKind> SupportedSyncKinds { get; }

    public virtual ReadOnlyMemory<byte> AdapterLuid => default;

    public virtual ReadOnlyMemory<byte> DeviceUuid => default;

    public virtual nint NativeDeviceHandle => 0;

    /// <summary>
    /// Raised only by subclasses, through OnContextLost, so that holders of imported textures can
    /// react.
    /// </summary>
    public event Action? ContextLost;

    protected void OnContextLost() => ContextLost?.Invoke();

    public abstract ImportedGpuTexture ImportTexture(in ExternalGpuTextureDesc desc);

    /// <summary>
    /// The base implementation returns a plain GpuSurface; a subclass can return its own.
    /// </summary>
    public virtual GpuSurface CreateSurface() => new();
}

/// <summary>
/// An immutable snapshot of one presented frame, with either a texture, a fallback bitmap, or both;
/// _consumed is 0 until the release callback has run.
/// </summary>
public sealed class GpuSurfaceFrame
{
    private int _consumed;

    internal GpuSurfaceFrame(
        ImportedGpuTexture? texture,
        in ExternalGpuFrameSync sync,
        Bitmap? softwareFallback,
        Action? onConsumed,
        long serial)
    {
        Texture = texture;
        Sync = sync;
        SoftwareFallback = softwareFallback;
        OnConsumed = onConsumed;
        Serial = serial;
    }

    public ImportedGpuTexture? Texture { get; }

    public ExternalGpuFrameSync Sync { get; }

    public Bitmap? SoftwareFallback { get; }

    public Action? OnConsumed { get; }

    public long Serial { get; }

    public void NotifyConsumed()
    {
        // Exchange returns the old value, so only the first of any repeated or concurrent calls
        // sees 0 and runs OnConsumed.
        if (Interlocked.Exchange(ref _consumed, 1) == 0)
            OnConsumed?.Invoke();
    }
}

/// <summary>
/// _gate serialises every change to _current, _serial and _disposed; readers go through
/// Volatile.Read instead of taking the lock.
/// </summary>
public class GpuSurface : IDisposable
{
    private readonly object _gate = new();
    private GpuSurfaceFrame? _current;
    private long _serial;
    private bool _disposed;

    /// <summary>
    /// A texture's size wins over the fallback bitmap's, and default is returned when there is no
    /// frame or the frame holds neither.
    /// </summary>
    public PixelSize Size
    {
        get
        {
            var frame = Volatile.Read(ref _current);
            if (frame is null)
                return default;
            if (frame.Texture is { } texture)
                return texture.Size;
            if (frame.SoftwareFallback is { } bitmap)
                return new PixelSize(bitmap.Width, bitmap.Height);
            return default;
        }
    }

    /// <summary>
    /// Increases on every Present, PresentSoftwareFallback and Clear, but not on Dispose.
    /// </summary>
    public long FrameSerial => Volatile.Read(ref _serial);

    public bool IsDisposed => Volatile.Read(ref _disposed);

    public event Action? FramePresented;

    public virtual void Present(ImportedGpuTexture texture, in ExternalGpuFrameSync sync = default, Action? onConsumed = null)
    {
        if (texture is null)
            throw new ArgumentNullException(nameof(texture));

        GpuSurfaceFrame? replaced;
        lock (_gate)
        {
            if (_disposed)
            {
                // The renderer owns one in-flight reference until this presenter
                // consumes it; a late present after surface disposal must release
                // that reference rather than silently leaking it.
                onConsumed?.Invoke();
                return;
            }

            // The new frame keeps the previous fallback bitmap, so a texture present does not drop
            // a software image that is already on display.
            var serial = ++_serial;
            replaced = _current;
            _current = new GpuSurfaceFrame(texture, sync, replaced?.SoftwareFallback, onConsumed, serial);
        }

        // The displaced frame is released after the lock is left, so its callback and the event
        // handlers never run while _gate is held.
        replaced?.NotifyConsumed();
        FramePresented?.Invoke();
    }

    /// <summary>
    /// A call after disposal returns without storing the bitmap or raising the event.
    /// </summary>
    public virtual void PresentSoftwareFallback(Bitmap bitmap)
    {
        if (bitmap is null)
            throw new ArgumentNullException(nameof(bitmap));

        lock (_gate)
        {
            if (_disposed)
                return;

            var serial = ++_serial;
            var previous = _current;
            // The previous frame is not notified. Its texture, sync and release are carried into
            // the new frame and released, at most once, when that frame is replaced or cleared.
            _current = new GpuSurfaceFrame(
                previous?.Texture,
                previous?.Sync ?? default,
                bitmap,
                previous is null ? null : new Action(previous.NotifyConsumed),
                serial);
        }

        FramePresented?.Invoke();
    }

    public GpuSurfaceFrame? AcquireLatestFrame() => Volatile.Read(ref _current);

    /// <summary>
    /// Clear does not check _disposed; it bumps the serial and raises FramePresented even when no
    /// frame was held.
    /// </summary>
    public virtual void Clear()
    {
        GpuSurfaceFrame? previous;
        lock (_gate)
        {
            previous = _current;
            _current = null;
            _serial++;
        }

        previous?.NotifyConsumed();
        FramePresented?.Invoke();
    }

    /// <summary>
    /// Repeated calls do nothing. FramePresented is not raised, and any later Present calls its
    /// onConsumed at once.
    /// </summary>
    public virtual void Dispose()
    {
        GpuSurfaceFrame? previous;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            previous = _current;
            _current = null;
        }

        previous?.NotifyConsumed();
    }
}
