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

#if DUPLICATE_DECLARATION // Left out: ImageFormat is built from ImageDecoder.cs.
/// <summary>
/// Container formats.
/// </summary>
public enum ImageFormat
{
    /// <summary>
    /// Unknown is zero, so it is the value of default(ImageFormat).
    /// </summary>
    Unknown,
    Png,
    Jpeg,
    Gif,
    WebP,
    Bmp,
    Ico,
}
#endif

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
