namespace JalleDor.Imaging;

/// <summary>
/// How an animation frame is combined with the canvas.
/// </summary>
public enum FrameBlending
{
    /// <summary>
    /// Over is zero, the default FrameBlending value.
    /// </summary>
    Over,
    Source,
}

/// <summary>
/// What happens to a frame's area before the next frame is drawn.
/// </summary>
public enum FrameDisposal
{
    None,
    Background,
    Previous,
}

/// <summary>
/// JPEG color spaces.
/// </summary>
public enum JpegColorSpace
{
    Unknown,
    Grayscale,
    YCbCr,
    Rgb,
    Cmyk,
    Ycck,
}
