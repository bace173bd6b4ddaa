/*
 * Four texture pixel formats; three 8-bit normalized, one 16-bit float RGBA.
 */
namespace JalleDor.Render.Rhi;

public enum GpuTextureFormat : byte
{
    Rgba8Unorm,
    Bgra8Unorm,
    R8Unorm,
    Rgba16Float,
}
