/*
 * Byte-sized identifiers for the five GPU pipeline variants a draw can select.
 */
namespace JalleDor.Render.Rhi;

public enum GpuPipelineKind : byte
{
    Quad,
    QuadFast,
    QuadFilter,
    QuadFramebufferFetch,
    PerspectiveQuad,
}
