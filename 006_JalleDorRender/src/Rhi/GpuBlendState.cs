/*
 * Two blend modes: overwrite the destination or premultiplied-alpha source-over.
 */
namespace JalleDor.Render.Rhi;

public enum GpuBlendState : byte
{
    Replace,
    PremultipliedOver,
}
