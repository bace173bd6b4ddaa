/*
 * Imports platform-owned textures for one GpuRenderBackend. ImportTexture checks availability, the
 * handle and the size against the device limit, asks the device to import, and wraps the result in
 * a GpuImportedTexture stamped with the backend's device generation at that moment. The feature
 * becomes unavailable once the backend is disposed or NotifyContextLost has run, and every import
 * after that throws. An imported texture stays valid only while it and its GPU texture are
 * undisposed and the backend still reports that generation as current, so a device change
 * invalidates earlier imports without touching them.
 */
using System;
using System.Collections.Generic;
using JalleDor.Graphics.Interop;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu;

/// <summary>
/// GPU interop feature of a <see cref="GpuRenderBackend"/>: imports platform-owned
/// GPU textures and remains bound to the specific <see cref="GpuRenderBackend"/> instance.
/// </summary>
internal sealed class BackendGpuInteropFeature : GpuInteropFeature
{
    private readonly GpuRenderBackend _backend;
    private readonly GpuDeviceInteropInfo _info;
    /// <summary>
    /// One-way flag: NotifyContextLost sets it and this class never clears it, so a lost feature
    /// stays unavailable.
    /// </summary>
    private bool _contextLost;

    public BackendGpuInteropFeature(GpuRenderBackend backend, GpuDeviceInteropInfo info)
    {
        _backend = backend;
        _info = info;
    }

    public override string BackendApi => _backend.Device.Api;

    public override bool IsAvailable => !_contextLost && !_backend.IsDisposed;

    public override IReadOnlyList<ExternalGpuHandleKind> SupportedHandleKinds => _info.SupportedHandleKinds;
    public override IReadOnlyList<ExternalGpuSyncKind> SupportedSyncKinds => _info.SupportedSyncKinds;
    public override ReadOnlyMemory<byte> AdapterLuid => _info.AdapterLuid;
    public override ReadOnlyMemory<byte> DeviceUuid => _info.DeviceUuid;
    public override IntPtr NativeDeviceHandle => _info.NativeDeviceHandle;

    /// <summary>
    /// Checks run in order, availability first, and each failure throws GpuInteropException before
    /// the device is asked to import; only a non-null device texture is wrapped.
    /// </summary>
    public override ImportedGpuTexture ImportTexture(in ExternalGpuTextureDesc desc)
    {
        if (!IsAvailable)
            throw new GpuInteropException("GPU interop context is not available (device lost or disposed).");

        if (desc.HandleKind == ExternalGpuHandleKind.None)
            throw new GpuInteropException("External texture handle kind must not be None.");

        if (desc.Handle == 0)
            throw new GpuInteropException("External texture handle must be non-zero.");

        // Both sides must lie in [1, MaxTextureSize]. With a limit of 4096, a 4096x1 texture
        // passes, while 0x10 or 4097x1 throws.
        int maxTex = _backend.Device.Capabilities.MaxTextureSize;
        if (desc.Width < 1 || desc.Width > maxTex || desc.Height < 1 || desc.Height > maxTex)
        {
            throw new GpuInteropException(
                $"External texture dimensions {desc.Width}x{desc.Height} must be within [1, {maxTex}].");
        }

        var tex = _backend.Device.ImportExternalTexture(desc);
        if (tex == null)
        {
            throw new GpuInteropException(
                $"GPU device '{_backend.Device.Api}' returned null when importing external texture.");
        }

        // IsValid later compares against the generation read here, which ties the wrapper to the
        // device that created it.
        return new GpuImportedTexture(
            _backend,
            _backend.DeviceGeneration,
            tex,
            desc.Format,
            desc.TopLeftOrigin,
            desc.IsPremultiplied);
    }

    /// <summary>
    /// Repeat calls return early, so OnContextLost is raised at most once per feature.
    /// </summary>
    internal void NotifyContextLost()
    {
        if (_contextLost)
            return;

        _contextLost = true;
        OnContextLost();
    }
}

internal sealed class GpuImportedTexture : ImportedGpuTexture
{
    private readonly GpuRenderBackend _backend;
    private readonly int _generation;
    private readonly GpuTexture _texture;
    private readonly ExternalGpuPixelFormat _format;
    private readonly bool _topLeftOrigin;
    private readonly bool _isPremultiplied;
    private bool _disposed;

    public GpuImportedTexture(
        GpuRenderBackend backend,
        int generation,
        GpuTexture texture,
        ExternalGpuPixelFormat format,
        bool topLeftOrigin,
        bool isPremultiplied)
    {
        _backend = backend;
        _generation = generation;
        _texture = texture;
        _format = format;
        _topLeftOrigin = topLeftOrigin;
        _isPremultiplied = isPremultiplied;
    }

    internal GpuRenderBackend Backend => _backend;
    internal int Generation => _generation;
    internal GpuTexture Texture => _texture;

    public override PixelSize Size => _texture.Size;
    public override ExternalGpuPixelFormat Format => _format;
    public override bool TopLeftOrigin => _topLeftOrigin;
    public override bool IsPremultiplied => _isPremultiplied;

    /// <summary>
    /// All three must hold: the wrapper is not disposed, the underlying texture is not disposed,
    /// and the captured generation is still current on the backend.
    /// </summary>
    public override bool IsValid => !_disposed && !_texture.IsDisposed && _backend.IsCurrentGeneration(_generation);

    /// <summary>
    /// Disposes only the imported GPU texture, and only once; the backend is left alone.
    /// </summary>
    public override void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _texture.Dispose();
    }
}
