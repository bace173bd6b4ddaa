using System;
using System.Collections.Generic;
using JalleDor.Graphics.Interop;

namespace JalleDor.Headless;

/// <summary>
/// Deterministic in-memory GPU interop feature for headless tests.
/// It validates descriptors, tracks imported textures and created surfaces,
/// and can simulate context loss.
/// </summary>
public sealed class HeadlessGpuInteropFeature : GpuInteropFeature
{
    /// <summary>
    /// Every instance that takes the defaults shares this array. It is only ever read.
    /// </summary>
    private static readonly ExternalGpuHandleKind[] DefaultHandleKinds =
    [
        ExternalGpuHandleKind.Win32KmtHandle,
        ExternalGpuHandleKind.Win32Handle,
        ExternalGpuHandleKind.OpaqueFd,
        ExternalGpuHandleKind.IoSurfaceMachPort,
        ExternalGpuHandleKind.WpfHint
    ];

    private static readonly ExternalGpuSyncKind[] DefaultSyncKinds =
    [
        ExternalGpuSyncKind.None,
        ExternalGpuSyncKind.TimelineSemaphore,
        ExternalGpuSyncKind.D3d12Fence,
        ExternalGpuSyncKind.EglSyncFd,
        ExternalGpuSyncKind.MetalSharedEvent
    ];

    private readonly string _backendApi;
    private readonly IReadOnlyList<ExternalGpuHandleKind> _supportedHandleKinds;
    private readonly IReadOnlyList<ExternalGpuSyncKind> _supportedSyncKinds;
    private readonly byte[] _adapterLuid;
    private readonly byte[] _deviceUuid;
    private readonly nint _nativeDeviceHandle;
    /// <summary>
    /// _gate guards both lists and orders changes to _available against imports. _available and
    /// _contextLostCount are also read without the lock through Volatile.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<HeadlessImportedGpuTexture> _importedTextures = new();
    private readonly List<GpuSurface> _createdSurfaces = new();
    private bool _available = true;
    private int _contextLostCount;

    /// <summary>Creates a new <see cref="HeadlessGpuInteropFeature"/>.</summary>
    /// <param name="backendApi">Headless backend api. Default is "Headless".</param>
    /// <param name="supportedHandleKinds">Supported handle kinds. Default includes Win32Kmt, Win32, OpaqueFd, IoSurfaceMachPort, WpfHint.</param>
    /// <param name="supportedSyncKinds">Supported sync kinds. Default includes None and all timeline kinds.</param>
    /// <param name="adapterLuid">Optional 8-byte adapter LUID. Default is a synthetic value.</param>
    /// <param name="deviceUuid">Optional 16-byte device UUID. Default is a synthetic value.</param>
    /// <param name="nativeDeviceHandle">Optional native device handle. Default is a sentinel value.</param>
    public HeadlessGpuInteropFeature(
        string backendApi = "Headless",
        IReadOnlyList<ExternalGpuHandleKind>? supportedHandleKinds = null,
        IReadOnlyList<ExternalGpuSyncKind>? supportedSyncKinds = null,
        byte[]? adapterLuid = null,
        byte[]? deviceUuid = null,
        nint nativeDeviceHandle = 0x4845_4144)
    {
        if (string.IsNullOrWhiteSpace(backendApi))
        {
            throw new ArgumentException("Backend API name cannot be null or whitespace.", nameof(backendApi));
        }

        _backendApi = backendApi;
        // Caller lists are stored as given, not copied, so later changes to them change what this
        // feature reports.
        _supportedHandleKinds = supportedHandleKinds ?? DefaultHandleKinds;
        _supportedSyncKinds = supportedSyncKinds ?? DefaultSyncKinds;
        // Caller arrays are stored as given, without length checks. AdapterLuid and DeviceUuid
        // wrap these same arrays.
        _adapterLuid = adapterLuid ?? [0x41, 0x77, 0x41, 0x00, 0x00, 0x00, 0x00, 0x01];
        _deviceUuid = deviceUuid ?? [0x41, 0x77, 0x41, 0x55, 0x49, 0x48, 0x65, 0x61, 0x64, 0x6C, 0x65, 0x73, 0x73, 0x47, 0x50, 0x55];
        _nativeDeviceHandle = nativeDeviceHandle;
    }

    /// <inheritdoc />
    public override string BackendApi => _backendApi;

    /// <inheritdoc />
    public override bool IsAvailable => System.Threading.Volatile.Read(ref _available);

    /// <inheritdoc />
    public override IReadOnlyList<ExternalGpuHandleKind> SupportedHandleKinds => _supportedHandleKinds;

    /// <inheritdoc />
    public override IReadOnlyList<ExternalGpuSyncKind> SupportedSyncKinds => _supportedSyncKinds;

    /// <inheritdoc />
    public override ReadOnlyMemory<byte> AdapterLuid => _adapterLuid;

    /// <inheritdoc />
    public override ReadOnlyMemory<byte> DeviceUuid => _deviceUuid;

    /// <inheritdoc />
    public override nint NativeDeviceHandle => _nativeDeviceHandle;

    /// <summary>Gets or sets the maximum allowed texture dimension.</summary>
    public int MaxTextureDimension { get; set; } = 16384;

    /// <summary>Gets all textures imported through this feature, including invalidated ones.</summary>
    public IReadOnlyList<HeadlessImportedGpuTexture> ImportedTextures
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while other threads import.
                return _importedTextures.ToArray();
            }
        }
    }

    /// <summary>Gets only the currently valid imported textures.</summary>
    public IReadOnlyList<HeadlessImportedGpuTexture> ActiveTextures
    {
        get
        {
            lock (_gate)
            {
                // Filtered under the lock, so the result is one consistent view of validity at the
                // time of the read.
                List<HeadlessImportedGpuTexture> result = new(_importedTextures.Count);
                for (int i = 0; i < _importedTextures.Count; i++)
                {
                    if (_importedTextures[i].IsValid)
                    {
                        result.Add(_importedTextures[i]);
                    }
                }
                return result;
            }
        }
    }

    /// <summary>Gets all surfaces created by this feature.</summary>
    public IReadOnlyList<GpuSurface> CreatedSurfaces
    {
        get
        {
            lock (_gate)
            {
                return _createdSurfaces.ToArray();
            }
        }
    }

    /// <summary>Gets the number of imported textures.</summary>
    public int ImportCount
    {
        get
        {
            lock (_gate)
            {
                return _importedTextures.Count;
            }
        }
    }

    /// <summary>Gets the number of times a context loss has been simulated.</summary>
    public int ContextLostCount => System.Threading.Volatile.Read(ref _contextLostCount);

    /// <inheritdoc />
    public override ImportedGpuTexture ImportTexture(in ExternalGpuTextureDesc desc)
    {
        // This fast unlocked check only fails early. The locked check below decides whether the
        // import succeeds.
        if (!IsAvailable)
        {
            throw new GpuInteropException(BackendApi + ": GPU interop context is unavailable (context lost).");
        }

        if (desc.HandleKind == ExternalGpuHandleKind.None)
        {
            throw new GpuInteropException(BackendApi + ": External GPU handle kind must not be None.");
        }

        if (!IsHandleKindSupported(desc.HandleKind))
        {
            throw new GpuInteropException($"{BackendApi}: External GPU handle kind '{desc.HandleKind}' is not supported.");
        }

        // Zero is rejected for every kind. Negative values are rejected only for the
        // file-descriptor kinds and pass for all others.
        if (desc.Handle == 0 || (IsFdHandle(desc.HandleKind) && desc.Handle < 0))
        {
            throw new GpuInteropException(BackendApi + ": External GPU handle must be non-zero (and positive for file descriptors).");
        }

        // Clamped to at least 1. For example, MaxTextureDimension = 0 gives maxDim = 1, so 1x1
        // textures are still accepted.
        int maxDim = Math.Max(1, MaxTextureDimension);
        if (desc.Width <= 0 || desc.Height <= 0)
        {
            throw new GpuInteropException($"{BackendApi}: External GPU texture size must be positive (got {desc.Width}x{desc.Height}).");
        }

        if (desc.Width > maxDim || desc.Height > maxDim)
        {
            throw new GpuInteropException($"{BackendApi}: External GPU texture size {desc.Width}x{desc.Height} exceeds limit {maxDim}.");
        }

        // Zero passes for all three values.
        if (desc.MemoryOffset < 0 || desc.MemorySize < 0 || desc.RowPitch < 0)
        {
            throw new GpuInteropException(BackendApi + ": MemoryOffset, MemorySize, and RowPitch must be non-negative.");
        }

        // The texture is built outside the lock. If a context loss lands first, the texture is
        // invalidated and not added. Every added texture is therefore in the snapshot that
        // SimulateContextLost invalidates.
        HeadlessImportedGpuTexture texture = new(desc);
        lock (_gate)
        {
            if (!_available)
            {
                texture.Invalidate();
                throw new GpuInteropException(BackendApi + ": GPU interop context became unavailable during import.");
            }

            _importedTextures.Add(texture);
        }

        return texture;
    }

    /// <inheritdoc />
    public override GpuSurface CreateSurface()
    {
        // Surfaces are created even while the context is lost. Only imports check availability.
        GpuSurface surface = new();
        lock (_gate)
        {
            _createdSurfaces.Add(surface);
        }

        return surface;
    }

    /// <summary>Simulates loss of the GPU context. Marks the feature unavailable and invalidates all imported textures.</summary>
    public void SimulateContextLost()
    {
        HeadlessImportedGpuTexture[] snapshot;
        lock (_gate)
        {
            // Availability is cleared and the list copied under one lock, so no import can slip in
            // between the two.
            System.Threading.Volatile.Write(ref _available, false);
            System.Threading.Interlocked.Increment(ref _contextLostCount);
            snapshot = _importedTextures.ToArray();
        }

        // Every texture in the snapshot is invalid before OnContextLost runs, so listeners never
        // see a stale valid texture.
        for (int i = 0; i < snapshot.Length; i++)
        {
            snapshot[i].Invalidate();
        }

        OnContextLost();
    }

    /// <summary>Simulates restoration of the GPU context. Marks the feature available again; imported textures from a prior loss remain invalidated.</summary>
    public void SimulateContextRestored()
    {
        // Only availability returns. Textures from earlier losses stay invalid, and each further
        // loss raises ContextLostCount again.
        lock (_gate)
        {
            System.Threading.Volatile.Write(ref _available, true);
        }
    }

    private bool IsHandleKindSupported(ExternalGpuHandleKind kind)
    {
        for (int i = 0; i < _supportedHandleKinds.Count; i++)
        {
            if (_supportedHandleKinds[i] == kind)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// DmaBufFd is not in the default list. It only reaches the import checks when the caller
    /// supplies it.
    /// </summary>
    private static bool IsFdHandle(ExternalGpuHandleKind kind) =>
        kind == ExternalGpuHandleKind.OpaqueFd || kind == ExternalGpuHandleKind.DmaBufFd;
}
