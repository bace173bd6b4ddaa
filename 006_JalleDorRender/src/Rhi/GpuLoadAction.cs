/*
 * Three choices for handling a render target's existing contents at pass start.
 */
namespace JalleDor.Render.Rhi;

public enum GpuLoadAction : byte
{
    Load,
    Clear,
    DontCare,
}
