namespace JalleDor.Render.Rhi;

/// <summary>
/// Filter operations the <see cref="GpuPipelineKind.QuadFilter"/> pipeline dispatches on.
/// This class only names the dispatch arms.
/// </summary>
public static class QuadFilterOp
{
    /// <summary>
    /// These are switch values, not an order: the split downsample passes use 6 and 7, numbered
    /// after DropShadow at 5.
    /// </summary>
    public const uint ColorMatrix = 0;

    public const uint Downsample = 1;

    /// <summary>Blur, horizontal pass.</summary>
    public const uint BlurX = 2;

    /// <summary>Blur, vertical pass.</summary>
    public const uint BlurY = 3;

    public const uint Upsample = 4;

    public const uint DropShadow = 5;

    /// <summary>Horizontal downsample pass.</summary>
    public const uint DownsampleX = 6;

    /// <summary>Vertical downsample pass.</summary>
    public const uint DownsampleY = 7;
}
