/*
 * Flags enum, so a texture can be both sampled and a render target.
 */
namespace JalleDor.Render.Rhi;

[System.Flags]
public enum GpuTextureUsage : byte
{
    None = 0,
    Sampled = 1 << 0,
    RenderTarget = 1 << 1,
}
