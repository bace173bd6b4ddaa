/*
 * Texture sampling filter choice: nearest texel or linear interpolation, one byte.
 */
namespace JalleDor.Render.Rhi;

public enum GpuSamplerFilter : byte
{
    Nearest,
    Linear,
}
