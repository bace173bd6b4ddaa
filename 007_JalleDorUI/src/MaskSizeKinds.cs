namespace JalleDor.UI;

internal static partial class BoxPainter
{
    // The keyword cases of the MaskSize union ('cover' and 'contain'); they carry no data.
    private readonly struct CoverMaskSize;

    private readonly struct ContainMaskSize;
}
