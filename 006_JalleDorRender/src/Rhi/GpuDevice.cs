/*
 * Abstract GPU device that creates textures, swapchains and command lists, and reports its
 * capabilities and optional interop support. Subclasses call OnDeviceLost to raise DeviceLost.
 * Devices that override nothing for interop report no interop info and throw on any external
 * texture import.
 */
using JalleDor.Graphics;
using JalleDor.Graphics.Interop;

namespace JalleDor.Render.Rhi;

public abstract class GpuDevice : IDisposable
{
    public abstract string Name { get; }
    public abstract string Api { get; }
    public abstract GpuCapabilities Capabilities { get; }
    public event Action? DeviceLost;

    /// <summary>
    /// The null-conditional invoke lets the event be raised when nobody has subscribed.
    /// </summary>
    protected void OnDeviceLost() => DeviceLost?.Invoke();

    public abstract GpuTexture CreateTexture(in GpuTextureDesc desc);

    public virtual GpuDeviceInteropInfo? GetInteropInfo() => null;

    /// <summary>
    /// The message names both the backend API and the requested handle kind, so this one default
    /// covers every handle kind.
    /// </summary>
    public virtual GpuTexture ImportExternalTexture(in ExternalGpuTextureDesc desc) =>
        throw new GpuInteropException($"GPU backend '{Api}' does not support importing external texture handle kind '{desc.HandleKind}'.");

    public abstract GpuSwapchain CreateSwapchain(NativeSurface surface);
    public abstract GpuCommandList BeginCommands();
    public abstract void WaitIdle();
    public abstract void Dispose();
}

public sealed class GpuDeviceInteropInfo(
    IReadOnlyList<ExternalGpuHandleKind> supportedHandleKinds,
    IReadOnlyList<ExternalGpuSyncKind> supportedSyncKinds,
    ReadOnlyMemory<byte> adapterLuid = default,
    ReadOnlyMemory<byte> deviceUuid = default,
    nint nativeDeviceHandle = 0)
{
    /// <summary>
    /// Null lists become empty arrays, so consumers can enumerate both properties without null
    /// checks.
    /// </summary>
    public IReadOnlyList<ExternalGpuHandleKind> SupportedHandleKinds { get; } = supportedHandleKinds ?? Array.Empty<ExternalGpuHandleKind>();
    public IReadOnlyList<ExternalGpuSyncKind> SupportedSyncKinds { get; } = supportedSyncKinds ?? Array.Empty<ExternalGpuSyncKind>();
    public ReadOnlyMemory<byte> AdapterLuid { get; } = adapterLuid;
    public ReadOnlyMemory<byte> DeviceUuid { get; } = deviceUuid;
    public nint NativeDeviceHandle { get; } = nativeDeviceHandle;
}

/// <summary>
/// Only the maximum texture size and timestamp support must be given; every optional feature
/// defaults to unsupported.
/// </summary>
public sealed class GpuCapabilities(
    int maxTextureSize,
    bool supportsGpuTimestamps,
    bool supportsFramebufferFetch = false,
    bool supportsFusedFilterLayer = false,
    bool supportsSpecializedPipelines = false,
    bool supportsPerspectiveQuad = false)
{
    public int MaxTextureSize { get; } = maxTextureSize;
    public bool SupportsGpuTimestamps { get; } = supportsGpuTimestamps;
    public bool SupportsFramebufferFetch { get; } = supportsFramebufferFetch;
    public bool SupportsFusedFilterLayer { get; } = supportsFusedFilterLayer;
    public bool SupportsSpecializedPipelines { get; } = supportsSpecializedPipelines;
    public bool SupportsPerspectiveQuad { get; } = supportsPerspectiveQuad;
}
