using JalleDor.Graphics;

namespace JalleDor.UI;

/// <summary>
/// The <see cref="RenderBackend.Capabilities"/> bits the UI layer reads that
/// <see cref="BackendCapabilities"/> does not name: the next free bits of that enum, which a
/// backend sets to declare them.
/// </summary>
internal static class RenderBackendCapabilities
{
    /// <summary>The backend tracks damage itself, so the host leaves partial raster off.</summary>
    public const BackendCapabilities DamageTracking = (BackendCapabilities)(1 << 14);

    /// <summary>The backend may be used from several UI threads at once.</summary>
    public const BackendCapabilities SupportsMultipleThreads = (BackendCapabilities)(1 << 15);
}
