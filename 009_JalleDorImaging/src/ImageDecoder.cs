using System;
using System.IO;
using JalleDor.Graphics;

namespace JalleDor.Imaging;

/// <summary>
/// Image formats <see cref="ImageDecoder"/> can identify and decode.
/// </summary>
public enum ImageFormat
{
    /// <summary>The data did not match a recognised image format, or its format was disabled.</summary>
    Unknown,

    /// <summary>Portable Network Graphics.</summary>
    Png,

    /// <summary>JPEG/JFIF (including progressive JPEG).</summary>
    Jpeg,

    /// <summary>Graphics Interchange Format, including animations (the first frame is decoded).</summary>
    Gif,

    /// <summary>WebP.</summary>
    WebP,

    /// <summary>Windows bitmap.</summary>
    Bmp,

    /// <summary>Windows icon.</summary>
    Ico,
}

/// <summary>
/// One entry point for decoding any image format JalleDor understands from memory, dispatching on the
/// file signature. Each format also has its own type (<c>JpegCodec</c>,
/// <c>GifCodec</c> and so on) when the caller already knows the format.
/// </summary>
/// <remarks>
/// <para>No encoder.</para>
/// </remarks>
public static class ImageDecoder
{
    /// <summary>
    /// Identifies the format of <paramref name="header"/> (the start of a file) without decoding it.
    /// </summary>
    public static ImageFormat DetectFormat(ReadOnlySpan<byte> header)
    {
        // PNG has no feature switch and is always detected. All checks look at signatures only, so
        // a detected format can still fail to decode.
        if (PngCodec.CanDecode(header))
        {
            return ImageFormat.Png;
        }

        // A disabled format reports Unknown even when its signature matches.
        if (ImagingCodecFeatures.IsJpegEnabled && JpegCodec.CanDecode(header))
        {
            return ImageFormat.Jpeg;
        }

        if (ImagingCodecFeatures.IsGifEnabled && GifCodec.CanDecode(header))
        {
            return ImageFormat.Gif;
        }

        if (ImagingCodecFeatures.IsWebPEnabled && WebPCodec.CanDecode(header))
        {
            return ImageFormat.WebP;
        }

        // An icon's signature starts with zero bytes and a BMP's does not, so the order of these
        // two checks does not matter.
        if (ImagingCodecFeatures.IsBmpIcoEnabled && IcoCodec.CanDecode(header))
        {
            return ImageFormat.Ico;
        }

        if (ImagingCodecFeatures.IsBmpIcoEnabled && BmpCodec.CanDecode(header))
        {
            return ImageFormat.Bmp;
        }

        return ImageFormat.Unknown;
    }

    /// <summary>Whether <paramref name="header"/> is a format this class can decode.</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header) => DetectFormat(header) != ImageFormat.Unknown;

    /// <summary>
    /// Decodes an image from memory into a premultiplied <see cref="Bitmap"/>, choosing the codec
    /// from <paramref name="data"/>'s signature. A GIF decodes to its first frame, an ICO or CUR to
    /// its largest image; use the codec-specific types to reach the rest.
    /// </summary>
    /// <exception cref="InvalidDataException">The signature matched a format but <paramref name="data"/> is corrupt.</exception>
    /// <exception cref="NotSupportedException">The format did not match any decoder, or the image exceeds
    /// the resource limits.</exception>
    public static Bitmap Decode(byte[] data)
    {
        // Checked here, so the ArgumentNullException is not wrapped as corrupt data by a codec's
        // own catch.
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        return DecodeCore(data);
    }

    /// <summary>
    /// Decodes an image, refusing any that would produce more than <paramref name="maxPixels"/>
    /// pixels. Use a limit when the file comes from somewhere untrusted.
    /// </summary>
    /// <exception cref="InvalidDataException">The signature matched a format but <paramref name="data"/> is corrupt.</exception>
    /// <exception cref="NotSupportedException">The format did not match any decoder, or the image exceeds
    /// the resource limits.</exception>
    public static Bitmap Decode(byte[] data, long maxPixels)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Zero is refused because DecodeLimits treats zero as no caller limit at all.
        if (maxPixels <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxPixels));
        }

        // Restored in finally, so a failing or nested decode never leaves this limit set on the
        // thread.
        long previous = DecodeLimits.SetCallerMaxPixels(maxPixels);
        try
        {
            return DecodeCore(data);
        }
        finally
        {
            DecodeLimits.RestoreCallerMaxPixels(previous);
        }
    }

    private static Bitmap DecodeCore(byte[] data)
    {
        switch (DetectFormat(data))
        {
            case ImageFormat.Png:
                // PNG is wrapped here with the same exception set as
                // DecodeGuard.IsInternalFailure.
                try
                {
                    return PngCodec.Decode(data);
                }
                catch (Exception e) when (e is OverflowException or IndexOutOfRangeException
                                               or ArgumentException)
                {
                    throw new InvalidDataException("PNG data is corrupt.", e);
                }

            // The when guards repeat the switch checks so that each codec is reached only behind
            // its feature switch.
            case ImageFormat.Jpeg when ImagingCodecFeatures.IsJpegEnabled:
                return JpegCodec.Decode(data);

            case ImageFormat.Gif when ImagingCodecFeatures.IsGifEnabled:
                return GifCodec.Decode(data);

            case ImageFormat.WebP when ImagingCodecFeatures.IsWebPEnabled:
                return WebPCodec.Decode(data);

            case ImageFormat.Bmp when ImagingCodecFeatures.IsBmpIcoEnabled:
                return BmpCodec.Decode(data);

            case ImageFormat.Ico when ImagingCodecFeatures.IsBmpIcoEnabled:
                return IcoCodec.Decode(data);

            // Unknown is a NotSupportedException, not an InvalidDataException, because no decoder
            // claimed the data.
            default:
                throw new NotSupportedException("Unrecognized image format.");
        }
    }

    /// <summary>
    /// Decodes an image from memory choosing the codec from <paramref name="data"/>'s signature,
    /// keeping animations whole: GIF and WebP keep their frames, everything else decodes to a
    /// one-frame animation of a still. Use the codec's own type
    /// (<c>GifCodec.DecodeAnimation</c>) when the format is already known.
    /// </summary>
    /// <exception cref="InvalidDataException">The signature matched a format but <paramref name="data"/> is corrupt.</exception>
    /// <exception cref="NotSupportedException">The format did not match any decoder.</exception>
    public static AnimatedImage DecodeAnimation(byte[] data)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Only GIF and WebP keep their frames. Every other format falls through to the still path
        // below.
        switch (DetectFormat(data))
        {
            case ImageFormat.Gif when ImagingCodecFeatures.IsGifEnabled:
                return GifCodec.DecodeAnimation(data);

            case ImageFormat.WebP when ImagingCodecFeatures.IsWebPEnabled:
                return WebPCodec.DecodeAnimation(data);
        }

        using Bitmap still = Decode(data);
        // FromStill copies the pixels, so disposing the still when this method exits is harmless.
        return AnimatedImage.FromStill(still);
    }

    /// <summary>Reads and decodes an image file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>Reads and decodes an animated file (GIF or WebP) from disk, keeping the frames whole.</summary>
    public static AnimatedImage LoadAnimation(string path) => DecodeAnimation(File.ReadAllBytes(path));
}
