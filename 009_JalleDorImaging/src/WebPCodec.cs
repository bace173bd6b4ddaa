using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using JalleDor.Graphics;
using SkiaSharp;

namespace JalleDor.Imaging;

/// <summary>
/// Decoder for the WebP container: lossy (VP8), lossless (VP8L), alpha and animation. This type
/// reads the RIFF structure and composites animations itself; the VP8 and VP8L bitstreams of
/// each image are decoded by SkiaSharp.
/// </summary>
/// <remarks>
/// No encoder.
/// </remarks>
public static class WebPCodec
{
    /// <summary>Whether <paramref name="header"/> (the start of a file) is a WebP file: "RIFF", a size, "WEBP".</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header) =>
        header.Length >= 12 && header.Slice(0, 4).SequenceEqual("RIFF"u8) && header.Slice(8, 4).SequenceEqual("WEBP"u8);

    /// <summary>Decodes a WebP file; an animation decodes to its first frame.</summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported WebP file.</exception>
    public static Bitmap Decode(byte[] data)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (IsAnimated(ReadChunks(data), data))
        {
            return DecodeAnimation(data).RenderFrame(0);
        }

        try
        {
            return DecodeStill(data);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            throw DecodeGuard.Wrap("WebP", e);
        }
    }

    /// <summary>
    /// Decodes every frame of a WebP file. A still decodes to a one-frame animation with a zero
    /// duration.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported WebP file.</exception>
    public static AnimatedImage DecodeAnimation(byte[] data)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        try
        {
            List<(string Id, int Offset, int Length)> chunks = ReadChunks(data);
            if (!IsAnimated(chunks, data))
            {
                using Bitmap still = DecodeStill(data);
                return AnimatedImage.FromStill(still);
            }
            return ParseAnimation(chunks, data);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            throw DecodeGuard.Wrap("WebP", e);
        }
    }

    /// <summary>Reads and decodes a WebP file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>Lists the top-level chunks as (FourCC, data offset, data length).</summary>
    private static List<(string Id, int Offset, int Length)> ReadChunks(byte[] data)
    {
        if (!CanDecode(data))
        {
            throw new InvalidDataException("Not a WebP file.");
        }
        return ReadChunks(data, 12, data.Length);
    }

    private static List<(string Id, int Offset, int Length)> ReadChunks(byte[] data, int pos, int end)
    {
        var chunks = new List<(string, int, int)>();
        while (pos + 8 <= end)
        {
            uint length = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(pos + 4));
            if (length > (uint)(end - pos - 8))
            {
                throw new InvalidDataException("WebP chunk is truncated.");
            }
            chunks.Add((System.Text.Encoding.ASCII.GetString(data, pos, 4), pos + 8, (int)length));
            // Chunks are padded to an even length.
            pos += 8 + (int)length + ((int)length & 1);
        }
        return chunks;
    }

    /// <summary>Whether the VP8X header sets the animation flag.</summary>
    private static bool IsAnimated(List<(string Id, int Offset, int Length)> chunks, byte[] data) =>
        chunks.Count > 0 && chunks[0].Id == "VP8X" && chunks[0].Length >= 10 && (data[chunks[0].Offset] & 0x02) != 0;

    /// <summary>Decodes a still WebP file straight into a premultiplied bitmap.</summary>
    private static Bitmap DecodeStill(byte[] data)
    {
        using SKData encoded = SKData.CreateCopy(data);
        using SKCodec codec = SKCodec.Create(encoded) ?? throw new InvalidDataException("WebP data is corrupt.");
        SKSizeI size = codec.Info.Size;
        DecodeLimits.CheckDimensions(size.Width, size.Height, "WebP");
        DecodeLimits.CheckBudget((long)size.Width * size.Height, data.Length, "WebP");
        var bitmap = new Bitmap(new PixelSize(size.Width, size.Height), PixelFormat.Rgba8888);
        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        SKCodecResult result = codec.GetPixels(info, bitmap.Address);
        if (result != SKCodecResult.Success)
        {
            bitmap.Dispose();
            throw new InvalidDataException($"WebP data is corrupt ({result}).");
        }
        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>Reads the ANIM and ANMF chunks; each frame is decoded when it is composited.</summary>
    private static AnimatedImage ParseAnimation(List<(string Id, int Offset, int Length)> chunks, byte[] data)
    {
        // VP8X holds the canvas size minus one, in 24 bits each.
        int header = chunks[0].Offset;
        int width = U24(data, header + 4) + 1;
        int height = U24(data, header + 7) + 1;
        DecodeLimits.CheckDimensions(width, height, "WebP");

        int loopCount = 0;
        Color? background = null;
        var frames = new List<AnimationFrame>();
        var bitstreams = new List<(int Offset, int Length)>();
        long work = (long)width * height;
        foreach ((string id, int offset, int length) in chunks)
        {
            if (id == "ANIM" && length >= 6)
            {
                // The background color is stored blue, green, red, alpha.
                background = Color.FromRgba(data[offset + 2], data[offset + 1], data[offset], data[offset + 3]);
                loopCount = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(offset + 4));
            }
            else if (id == "ANMF" && length >= 16)
            {
                // Offsets are stored halved; sizes minus one; the duration in milliseconds.
                var bounds = new PixelRect(U24(data, offset) * 2, U24(data, offset + 3) * 2,
                                           U24(data, offset + 6) + 1, U24(data, offset + 9) + 1);
                int flags = data[offset + 15];
                frames.Add(new AnimationFrame(frames.Count, bounds, TimeSpan.FromMilliseconds(U24(data, offset + 12)),
                                              (flags & 1) != 0 ? FrameDisposal.Background : FrameDisposal.None,
                                              (flags & 2) != 0 ? FrameBlending.Source : FrameBlending.Over));
                bitstreams.Add((offset + 16, length - 16));
                work += (long)bounds.Width * bounds.Height;
            }
        }
        if (frames.Count == 0)
        {
            throw new InvalidDataException("WebP animation has no frame.");
        }
        DecodeLimits.CheckBudget(work, data.Length, "WebP");

        var size = new PixelSize(width, height);
        AnimationFrame[] list = frames.ToArray();
        return new AnimatedImage(size, loopCount, list,
            new FrameCompositor(size, list, i => DecodeFrame(data, bitstreams[i], list[i].Bounds)), background);
    }

    /// <summary>
    /// Decodes one ANMF frame to unpremultiplied RGBA by wrapping its ALPH and VP8/VP8L chunks as a
    /// still WebP file.
    /// </summary>
    private static byte[] DecodeFrame(byte[] data, (int Offset, int Length) frame, PixelRect bounds)
    {
        var image = new MemoryStream();
        image.Write("RIFF\0\0\0\0WEBP"u8);
        int alpha = -1, bitstream = -1;
        List<(string Id, int Offset, int Length)> parts = ReadChunks(data, frame.Offset, frame.Offset + frame.Length);
        for (int i = 0; i < parts.Count; i++)
        {
            if (parts[i].Id == "ALPH")
            {
                alpha = i;
            }
            else if (parts[i].Id is "VP8 " or "VP8L")
            {
                bitstream = i;
                break;
            }
        }
        if (bitstream < 0)
        {
            throw new InvalidDataException("WebP frame has no image data.");
        }
        if (alpha >= 0 && parts[bitstream].Id == "VP8 ")
        {
            // A lossy image with a separate alpha plane needs a VP8X header flagging alpha.
            Span<byte> vp8x = stackalloc byte[18];
            "VP8X"u8.CopyTo(vp8x);
            vp8x[4] = 10;
            vp8x[8] = 0x10;
            WriteU24(vp8x.Slice(12), bounds.Width - 1);
            WriteU24(vp8x.Slice(15), bounds.Height - 1);
            image.Write(vp8x);
            WriteChunk(image, data, parts[alpha]);
        }
        WriteChunk(image, data, parts[bitstream]);
        byte[] file = image.ToArray();
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(4), file.Length - 8);

        using SKData encoded = SKData.CreateCopy(file);
        using SKCodec codec = SKCodec.Create(encoded) ?? throw new InvalidDataException("WebP frame is corrupt.");
        if (codec.Info.Width != bounds.Width || codec.Info.Height != bounds.Height)
        {
            throw new InvalidDataException("WebP frame size does not match its image data.");
        }
        var rgba = new byte[bounds.Width * bounds.Height * 4];
        var info = new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        SKCodecResult result = codec.GetPixels(info, rgba);
        if (result != SKCodecResult.Success)
        {
            throw new InvalidDataException($"WebP frame is corrupt ({result}).");
        }
        return rgba;
    }

    /// <summary>Copies a chunk with its header and padding.</summary>
    private static void WriteChunk(Stream output, byte[] data, (string Id, int Offset, int Length) chunk)
    {
        output.Write(data, chunk.Offset - 8, chunk.Length + 8);
        if ((chunk.Length & 1) != 0)
        {
            output.WriteByte(0);
        }
    }

    private static int U24(byte[] data, int pos) => data[pos] | data[pos + 1] << 8 | data[pos + 2] << 16;

    private static void WriteU24(Span<byte> span, int value)
    {
        span[0] = (byte)value;
        span[1] = (byte)(value >> 8);
        span[2] = (byte)(value >> 16);
    }
}
