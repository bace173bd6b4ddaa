/*
 * Checks the image codecs against known pixels and against SkiaSharp as a reference decoder. It
 * covers PNG round trips and Adam7 interlacing, baseline, progressive and table-less JPEG, EXIF
 * orientation, GIF and WebP animation compositing, 24-bit BMP, ICO and cursor entry selection, and
 * rejection of unknown, oversized and corrupt data. Inputs come from fixture files, SkiaSharp
 * encodes, or bytes built here and by TestFiles helpers. Pixels compares straight-alpha RGBA and
 * Premultiplied compares stored bytes, and lossy or reference comparisons go through MaxDifference
 * with a small tolerance.
 */
using JalleDor.Foundation;
using JalleDor.Graphics;
using SkiaSharp;
using static JalleDor.Imaging.Tests.TestFiles;

namespace JalleDor.Imaging.Tests;

public class ImagingTests
{
    /// <summary>
    /// Takes ownership of the bitmap, copies out straight RGBA and then disposes it.
    /// </summary>
    private static byte[] Pixels(Bitmap bitmap) { using (bitmap) return bitmap.ToRgbaUnpremultiplied(); }

    /// <summary>The stored premultiplied bytes: converting back to straight alpha would lose precision at low alpha.</summary>
    private static byte[] Premultiplied(Bitmap bitmap)
    {
        // Concatenates each row from GetRow, top to bottom, before the using statement disposes
        // the bitmap.
        using (bitmap) return Enumerable.Range(0, bitmap.Height).SelectMany(y => bitmap.GetRow(y).ToArray()).ToArray();
    }

    /// <summary>
    /// Fixtures are read from a Files folder next to the test assembly.
    /// </summary>
    private static byte[] Fixture(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Files", name));

    [Fact]
    public void Png_EncodeThenDecodeGivesTheSamePixels()
    {
        var rgba = Pattern(9, 5);
        // Alpha values of 0, 1 and 128 in the first three pixels test the extremes of
        // premultiplying, yet the decoded rows must still match the stored rows byte for byte.
        rgba[3] = 0; rgba[7] = 1; rgba[11] = 128;
        using var bitmap = Bitmap.FromRgbaUnpremultiplied(rgba, new PixelSize(9, 5));
        byte[] png = PngCodec.Encode(bitmap);

        Assert.Equal(ImageFormat.Png, ImageDecoder.DetectFormat(png));
        using var decoded = ImageDecoder.Decode(png);
        for (int y = 0; y < 5; y++) Assert.True(bitmap.GetRow(y).SequenceEqual(decoded.GetRow(y)));
        // Besides matching the stored bytes, the straight RGBA output must equal SkiaSharp's
        // decode of the same PNG.
        Assert.Equal(SkiaDecode(png), decoded.ToRgbaUnpremultiplied());
    }

    [Fact]
    public void Png_Adam7InterlacedFileMatchesReference()
    {
        byte[] png = Fixture("interlaced.png");
        // Both sides are compared premultiplied, so transparent pixels whose colour is undefined
        // cannot cause mismatches.
        Assert.True(MaxDifference(SkiaDecode(png, SKAlphaType.Premul), Premultiplied(PngCodec.Decode(png))) <= 1);
    }

    [Fact]
    public void Jpeg_BaselineSubsampledMatchesReference()
    {
        // Neither 21 nor 13 is a multiple of 8, so the image has partial blocks at the right and
        // bottom edges.
        byte[] jpeg = SkiaEncode(Pattern(21, 13), 21, 13, p => p.Encode(new SKJpegEncoderOptions(90)));
        Assert.Equal(ImageFormat.Jpeg, ImageDecoder.DetectFormat(jpeg));
        Assert.True(MaxDifference(SkiaDecode(jpeg), Pixels(ImageDecoder.Decode(jpeg))) <= 2);
    }

    [Fact]
    public void Jpeg_ProgressiveFileMatchesReference()
    {
        byte[] jpeg = Fixture("progressive.jpg");
        Assert.True(JpegCodec.ReadInfo(jpeg).IsProgressive);
        Assert.True(MaxDifference(SkiaDecode(jpeg), Pixels(JpegCodec.Decode(jpeg))) <= 2);
    }

    [Fact]
    public void Jpeg_WithoutHuffmanTablesUsesTheStandardOnes()
    {
        // Drops the DHT segments, as Motion JPEG frames do; the file holds the standard tables.
        byte[] jpeg = Fixture("standard-tables.jpg");
        // Keeps the two-byte start-of-image marker, then copies each segment except DHT (0xC4),
        // using the big-endian length that follows each marker, until start of scan (0xDA);
        // everything from there on is copied unchanged.
        var stripped = new List<byte>(jpeg[..2]);
        int pos = 2;
        while (jpeg[pos + 1] != 0xDA)
        {
            int length = jpeg[pos + 2] << 8 | jpeg[pos + 3];
            if (jpeg[pos + 1] != 0xC4) stripped.AddRange(jpeg[pos..(pos + 2 + length)]);
            pos += 2 + length;
        }
        stripped.AddRange(jpeg[pos..]);
        // The shorter length proves that tables were removed, so equal pixels show that the
        // standard tables were used.
        Assert.NotEqual(jpeg.Length, stripped.Count);
        Assert.Equal(Pixels(JpegCodec.Decode(jpeg)), Pixels(JpegCodec.Decode(stripped.ToArray())));
    }

    [Fact]
    public void Jpeg_ReadInfoAndExifOrientation()
    {
        byte[] jpeg = SkiaEncode(Pattern(21, 13), 21, 13, p => p.Encode(new SKJpegEncoderOptions(95)));
        // APP1 "Exif" with a little-endian IFD0 holding only Orientation = 6 (turn 90 degrees clockwise).
        byte[] app1 = [0xFF, 0xE1, 0, 34, .."Exif\0\0"u8, .."II*\0"u8, 8, 0, 0, 0, 1, 0,
                       0x12, 0x01, 3, 0, 1, 0, 0, 0, 6, 0, 0, 0, 0, 0, 0, 0];
        // The APP1 segment is placed right after the start-of-image marker, ahead of the encoder's
        // own segments.
        byte[] rotated = [.. jpeg[..2], .. app1, .. jpeg[2..]];

        JpegInfo info = JpegCodec.ReadInfo(rotated);
        Assert.Equal((21, 13, 6, false, JpegColorSpace.YCbCr), (info.Width, info.Height, info.Orientation, info.IsProgressive, info.ColorSpace));
        byte[] upright = Pixels(JpegCodec.Decode(jpeg));
        using Bitmap turned = JpegCodec.Decode(rotated);
        // Decode applies the turn, so the stored 21x13 image comes out 13x21; in the next check,
        // offset 12 × 21 × 4 is the first pixel of the last of the 13 stored rows.
        Assert.Equal(new PixelSize(13, 21), turned.Size);
        // The displayed top-left pixel is the stored bottom-left one.
        Assert.Equal(upright.AsSpan(12 * 21 * 4, 4).ToArray(), turned.GetRow(0)[..4].ToArray());
    }

    /// <summary>
    /// Colour table passed to MakeGif; the frames' pixel data are indices into it.
    /// </summary>
    private static readonly byte[] Palette = [255, 0, 0, 0, 0, 255, 0, 255, 0, 0, 0, 0];

    [Fact]
    public void Gif_AnimationAppliesDisposalAndTiming()
    {
        // 0: red everywhere. 1: blue at (0,0), disposed to the previous canvas. 2: green at (1,0),
        // disposed to background. 3: a transparent pixel at (0,1), which leaves the canvas showing.
        byte[] gif = MakeGif(2, 2, Palette, 0,
            (0, 0, 2, 2, 10, 1, -1, [0, 0, 0, 0]),
            (0, 0, 1, 1, 20, 3, -1, [1]),
            (1, 0, 1, 1, 30, 2, -1, [2]),
            (0, 1, 1, 1, 40, 1, 3, [3]));
        AnimatedImage animation = ImageDecoder.DecodeAnimation(gif);

        // Delays of 10 + 20 + 30 + 40 hundredths of a second give the 1000 ms total.
        Assert.Equal((4, 0, TimeSpan.FromMilliseconds(1000)), (animation.FrameCount, animation.LoopCount, animation.TotalDuration));
        Assert.Equal(Pixels(GifCodec.Decode(gif)), animation.RenderFrameRgba(0));
        // In frame 1, only the first pixel turns blue, and the rest of the canvas stays red from
        // frame 0.
        Assert.Equal<byte>([0, 0, 255, 255, 255, 0, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255], animation.RenderFrameRgba(1));
        // Frame 1 was disposed to the previous canvas, so in frame 2 the first pixel is red again,
        // and green appears at (1,0).
        Assert.Equal<byte>([255, 0, 0, 255, 0, 255, 0, 255, 255, 0, 0, 255, 255, 0, 0, 255], animation.RenderFrameRgba(2));
        // Frame 2's background disposal clears (1,0) to fully transparent, and the transparent
        // index at (0,1) leaves the red underneath.
        Assert.Equal<byte>([255, 0, 0, 255, 0, 0, 0, 0, 255, 0, 0, 255, 255, 0, 0, 255], animation.RenderFrameRgba(3));
        // Rendering frame 0 after later frames still gives solid red, so a frame's result does not
        // depend on which frames were rendered before it.
        Assert.Equal(Solid(2, 2, 255, 0, 0, 255), animation.RenderFrameRgba(0));
    }

    [Fact]
    public void WebP_LosslessAndLossyStillsDecode()
    {
        var rgba = Pattern(7, 5);
        // A fully transparent pixel and a pixel with alpha 100 exercise the alpha path of both the
        // lossless and the lossy encodings.
        rgba[3] = 0; rgba[7] = 100;
        byte[] lossless = SkiaEncode(rgba, 7, 5, p => p.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 75)));
        byte[] lossy = SkiaEncode(rgba, 7, 5, p => p.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, 90)));

        Assert.Equal(ImageFormat.WebP, ImageDecoder.DetectFormat(lossless));
        Assert.True(MaxDifference(SkiaDecode(lossless, SKAlphaType.Premul), Premultiplied(ImageDecoder.Decode(lossless))) <= 1);
        Assert.True(MaxDifference(SkiaDecode(lossy, SKAlphaType.Premul), Premultiplied(WebPCodec.Decode(lossy))) <= 1);
    }

    [Fact]
    public void WebP_AnimationBlendsFramesOverTheCanvas()
    {
        // Frame 0: opaque red, lossless, 4x4. Frame 1: half-transparent blue, lossy with an ALPH
        // chunk, 2x2 at (2, 2), blended over it.
        byte[] red = SkiaEncode(Solid(4, 4, 255, 0, 0, 255), 4, 4, p => p.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossless, 75)));
        byte[] blue = SkiaEncode(Solid(2, 2, 0, 0, 255, 128), 2, 2, p => p.Encode(new SKWebpEncoderOptions(SKWebpEncoderCompression.Lossy, 100)));
        // Builds an ANMF chunk: x and y halved and width and height minus one as 3-byte
        // little-endian fields, then the duration from its low byte only (so under 256 ms), a zero
        // byte, and the frame's chunks; 16 + body.Length counts those 16 header bytes plus the
        // body.
        static byte[] Anmf(int x, int y, int w, int h, int ms, byte[] body) =>
            [.."ANMF"u8, .. BitConverter.GetBytes(16 + body.Length), (byte)(x / 2), 0, 0, (byte)(y / 2), 0, 0,
             (byte)(w - 1), 0, 0, (byte)(h - 1), 0, 0, (byte)ms, 0, 0, 0, .. body];
        // After the VP8X and ANIM headers come the two frames: the red one keeps only its VP8L
        // chunk, and the blue one keeps its ALPH and VP8 chunks so its alpha travels with the
        // lossy data.
        byte[] body = [.."WEBP"u8, .."VP8X"u8, 10, 0, 0, 0, 0x12, 0, 0, 0, 3, 0, 0, 3, 0, 0,
                       .."ANIM"u8, 6, 0, 0, 0, 0, 0, 0, 0, 3, 0,
                       .. Anmf(0, 0, 4, 4, 100, WebPChunks(red).Single(c => c.Id == "VP8L").Chunk),
                       .. Anmf(2, 2, 2, 2, 50, WebPChunks(blue).Where(c => c.Id is "ALPH" or "VP8 ").SelectMany(c => c.Chunk).ToArray())];
        // The RIFF size counts everything after the size field, starting with "WEBP".
        byte[] webp = [.."RIFF"u8, .. BitConverter.GetBytes(body.Length), .. body];

        AnimatedImage animation = WebPCodec.DecodeAnimation(webp);
        // Frame durations of 100 + 50 ms give the 150 ms total.
        Assert.Equal((2, 3, TimeSpan.FromMilliseconds(150)), (animation.FrameCount, animation.LoopCount, animation.TotalDuration));
        byte[] canvas = animation.RenderFrameRgba(1);
        // The first pixel lies outside the 2x2 blue frame placed at (2,2), so it stays red.
        Assert.Equal<byte>([255, 0, 0, 255], canvas[..4]);
        // Half blue over red: about (127, 0, 128), opaque.
        byte[] blended = canvas[^4..];
        // The ranges leave room for the lossy coding of both the blue colour and its alpha.
        Assert.InRange(blended[0], 124, 130);
        Assert.InRange(blended[2], 125, 131);
        Assert.Equal(255, blended[3]);
    }

    [Fact]
    public void Bmp_Decodes24BitBottomUp()
    {
        // The decoded straight RGBA must equal the input pattern exactly, so any error in row
        // order or channel order shows up.
        byte[] bmp = MakeBmp(Pattern(3, 2), 3, 2);
        Assert.Equal(ImageFormat.Bmp, ImageDecoder.DetectFormat(bmp));
        Assert.Equal(Pattern(3, 2), Pixels(BmpCodec.Decode(bmp)));
    }

    [Fact]
    public void Ico_ListsEntriesAndPicksBySize()
    {
        using var big = Bitmap.FromRgbaUnpremultiplied(Solid(32, 32, 0, 0, 255, 200), new PixelSize(32, 32));
        // The icon holds a 16-pixel DIB entry and a 32-pixel PNG entry; the first MakeIco argument
        // is the ICO type field, 1 for an icon and 2 for a cursor.
        byte[] ico = MakeIco(1, (16, IconDib(16, 0, 255, 0)), (32, PngCodec.Encode(big)));

        Assert.Equal(ImageFormat.Ico, ImageDecoder.DetectFormat(ico));
        Assert.False(IcoCodec.IsCursor(ico));
        Assert.Equal(new[] { false, true }, IcoCodec.ReadEntries(ico).Select(e => e.IsPng));
        Assert.Equal(Solid(16, 16, 0, 255, 0, 255), Pixels(IcoCodec.Decode(ico, 16)));
        // With no size requested, ImageDecoder returns the 32-pixel PNG entry with its alpha of
        // 200 intact.
        Assert.Equal(Solid(32, 32, 0, 0, 255, 200), Pixels(ImageDecoder.Decode(ico)));

        byte[] cursor = MakeIco(2, (16, IconDib(16, 0, 255, 0)));
        Assert.True(IcoCodec.IsCursor(cursor));
        Assert.Equal((3, 5), (IcoCodec.ReadEntries(cursor)[0].HotspotX, IcoCodec.ReadEntries(cursor)[0].HotspotY));
    }

    [Fact]
    public void Decode_RejectsUnknownCorruptAndOversizedData()
    {
        Assert.Throws<NotSupportedException>(() => ImageDecoder.Decode("not an image"u8.ToArray()));

        using var bitmap = new Bitmap(new PixelSize(4, 4));
        byte[] png = PngCodec.Encode(bitmap);
        // The 4x4 image has 16 pixels, one over the limit of 15, so decoding is refused as
        // unsupported.
        Assert.Throws<NotSupportedException>(() => ImageDecoder.Decode(png, maxPixels: 15));
        png[20] ^= 1; // inside IHDR, so its CRC no longer matches
        Assert.Throws<InvalidDataException>(() => ImageDecoder.Decode(png));

        byte[] jpeg = SkiaEncode(Pattern(8, 8), 8, 8, p => p.Encode(new SKJpegEncoderOptions(80)));
        // Half a JPEG ends in the middle of its data and must throw InvalidDataException rather
        // than return a partial image.
        Assert.Throws<InvalidDataException>(() => ImageDecoder.Decode(jpeg[..(jpeg.Length / 2)]));
    }
}
