using System;
using System.IO;
using JalleDor.Graphics;
using JalleDor.Imaging.Jpeg;

namespace JalleDor.Imaging;

/// <summary>
/// What a JPEG file says about itself, as read from its header.
/// </summary>
public sealed class JpegInfo
{
    // Whether the header describes a coding process and layout the decoder supports.
    private readonly bool _headerSupported;

    /// <summary>
    /// headerSupported is independent of colorSpace, and IsDecodable needs both. A supported header
    /// with an Unknown color space is still not decodable.
    /// </summary>
    internal JpegInfo(int width, int height, int componentCount, int bitsPerSample,
                      bool isProgressive, bool isArithmeticCoded, bool isLossless,
                      JpegColorSpace colorSpace, int orientation, bool headerSupported)
    {
        _headerSupported = headerSupported;
        // Stored as declared, before the EXIF orientation. For orientations 5 to 8 the displayed
        // size is Height by Width.
        Width = width;
        Height = height;
        ComponentCount = componentCount;
        BitsPerSample = bitsPerSample;
        IsProgressive = isProgressive;
        IsArithmeticCoded = isArithmeticCoded;
        IsLossless = isLossless;
        ColorSpace = colorSpace;
        Orientation = orientation;
    }

    /// <summary>Width in pixels, before the EXIF orientation is applied.</summary>
    public int Width { get; }

    /// <summary>Height in pixels, before the EXIF orientation is applied.</summary>
    public int Height { get; }

    /// <summary>Number of image components: 1 is grayscale, 3 YCbCr (or RGB), 4 CMYK or YCCK.</summary>
    public int ComponentCount { get; }

    /// <summary>Bits per sample, normally 8.</summary>
    public int BitsPerSample { get; }

    /// <summary>Whether the image is stored as progressive scans (SOF2).</summary>
    public bool IsProgressive { get; }

    /// <summary>Whether the entropy coder is the binary arithmetic coder (SOF9-11) rather than Huffman.</summary>
    public bool IsArithmeticCoded { get; }

    /// <summary>Whether the image is lossless JPEG (SOF3 family), which the decoder does not implement.</summary>
    public bool IsLossless { get; }

    /// <summary>Color space named by the color and JFIF markers.</summary>
    public JpegColorSpace ColorSpace { get; }

    /// <summary>
    /// EXIF orientation, 1 (unrotated) to 8, from the APP1/EXIF marker; 1 when there is none.
    /// Orientations 5-8 swap <see cref="Width"/> and <see cref="Height"/> on display.
    /// </summary>
    public int Orientation { get; }

    /// <summary>
    /// Whether <see cref="Orientation"/> turns the image 90 or 270 degrees, so the displayed
    /// dimensions are <see cref="Height"/> by <see cref="Width"/>.
    /// </summary>
    public bool OrientationSwapsDimensions => Orientation >= 5;

    /// <summary>
    /// Whether this decoder accepts the file: a supported header with a known color space.
    /// Unsupported files still parse and report their header.
    /// </summary>
    public bool IsDecodable => _headerSupported && ColorSpace != JpegColorSpace.Unknown;
}

/// <summary>
/// Decoder for JPEG (JFIF) streams.
/// </summary>
/// <remarks>
/// <para>
/// No encoder.
/// </para>
/// <para>
/// Lossless JPEG is not supported, and reports that it isn't. <see cref="CanDecode"/> reports only
/// recognition: which files decode is <see cref="JpegInfo.IsDecodable"/>.
/// </para>
/// </remarks>
public static class JpegCodec
{
    /// <summary>Whether <paramref name="header"/> (the start of a file) is recognised as a JPEG stream.</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header)
        => header.Length >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF;

    /// <summary>Reads the parameters without decoding pixel data.</summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a JPEG stream.</exception>
    public static JpegInfo ReadInfo(byte[] data)
    {
        // Checked before a decoder is built, so null fails as an argument error.
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // Parses the header only, without decoding any pixel data.
        return new JpegDecoder(data).ReadInfo();
    }

    /// <summary>Reads and parses the parameters of a JPEG file without decoding pixel data.</summary>
    public static JpegInfo ReadInfo(string path) => ReadInfo(File.ReadAllBytes(path));

    /// <summary>
    /// Decodes a JPEG stream.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported JPEG (corrupt, lossless, or an unsupported color space).</exception>
    public static Bitmap Decode(byte[] data)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        return new JpegDecoder(data).Decode();
    }

    /// <summary>
    /// Decodes a JPEG stream and reports what the file declared about itself (see
    /// <see cref="JpegInfo"/>).
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported JPEG (corrupt, lossless, or an unsupported color space).</exception>
    public static Bitmap Decode(byte[] data, out JpegInfo info)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // A single decoder ensures the returned info describes the same parse that produced the
        // bitmap.
        var decoder = new JpegDecoder(data);
        Bitmap bitmap = decoder.Decode();
        // Read only after Decode returns. When Decode throws, nothing is returned through info.
        info = decoder.Info;
        return bitmap;
    }

    /// <summary>Reads and decodes a JPEG file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));
}
