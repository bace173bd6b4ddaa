using System;
using System.IO;
using JalleDor.Graphics;
using JalleDor.Imaging.Gif;

namespace JalleDor.Imaging;

/// <summary>
/// Decoder for the GIF container. A multi-frame GIF decodes to an <see cref="AnimatedImage"/>.
/// </summary>
/// <remarks>
/// No encoder.
/// </remarks>
public static class GifCodec
{
    /// <summary>Whether <paramref name="header"/> (the start of a file) is recognised as a GIF file.</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header) => GifParser.HasSignature(header);

    /// <summary>
    /// Decodes a GIF file to its first frame.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported GIF file.</exception>
    public static Bitmap Decode(byte[] data) => DecodeAnimation(data).RenderFrame(0);

    /// <summary>
    /// Decodes every frame of a GIF file. A still decodes to a one-frame animation with a zero
    /// duration.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported GIF file.</exception>
    public static AnimatedImage DecodeAnimation(byte[] data)
    {
        // Thrown outside the try on purpose. ArgumentNullException is an ArgumentException and
        // would otherwise be reported as corrupt GIF data.
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        try
        {
            // Decode renders frame 0 from this result, and failures during that render are wrapped
            // by AnimatedImage.Seek.
            return GifParser.Parse(data);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            throw DecodeGuard.Wrap("GIF", e);
        }
    }

    /// <summary>Reads and decodes a GIF file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));
}
