using System;
using System.Collections.Generic;
using System.IO;

namespace JalleDor.Imaging.Gif;

/// <summary>
/// Reads the GIF87a/GIF89a block structure into an <see cref="AnimatedImage"/>. Frames keep their
/// LZW data and are decoded when the animation composites them.
/// </summary>
internal static class GifParser
{
    /// <summary>One image block: where it goes and what it needs to be decoded.</summary>
    private sealed class GifFrame
    {
        public PixelRect Bounds;
        public bool Interlaced;
        public byte[] Palette = [];
        public int Transparent = -1;
        public int MinCodeSize;
        public byte[] Data = [];
    }

    /// <summary>Whether <paramref name="header"/> starts with "GIF87a" or "GIF89a".</summary>
    public static bool HasSignature(ReadOnlySpan<byte> header) =>
        header.Length >= 6 && header[0] == 'G' && header[1] == 'I' && header[2] == 'F' && header[3] == '8'
        && (header[4] == '7' || header[4] == '9') && header[5] == 'a';

    /// <summary>Parses every frame of a GIF file.</summary>
    /// <exception cref="InvalidDataException">The data is not a GIF file or holds no image.</exception>
    public static AnimatedImage Parse(byte[] data)
    {
        if (!HasSignature(data) || data.Length < 13)
        {
            throw new InvalidDataException("Not a GIF file.");
        }

        int width = U16(data, 6);
        int height = U16(data, 8);
        int flags = data[10];
        int pos = 13;
        byte[]? globalPalette = null;
        if ((flags & 0x80) != 0)
        {
            globalPalette = ReadPalette(data, ref pos, flags);
        }
        Color? background = globalPalette is not null && data[11] * 3 + 2 < globalPalette.Length
            ? Color.FromRgb(globalPalette[data[11] * 3], globalPalette[data[11] * 3 + 1], globalPalette[data[11] * 3 + 2])
            : null;

        var frames = new List<GifFrame>();
        var placements = new List<(int Delay, FrameDisposal Disposal)>();
        // No NETSCAPE2.0 block means the animation plays once.
        int loopCount = 1;
        int delay = 0, transparent = -1;
        var disposal = FrameDisposal.None;

        // A missing trailer, or an unknown block, ends the file where it stands, as browsers do.
        while (pos < data.Length && data[pos] != 0x3B)
        {
            int introducer = data[pos++];
            if (introducer == 0x21 && pos < data.Length)
            {
                int label = data[pos++];
                if (label == 0xF9 && pos + 5 <= data.Length && data[pos] >= 4)
                {
                    // Graphic control: disposal in bits 2-4, a transparent index flag in bit 0,
                    // then the delay in hundredths of a second.
                    int packed = data[pos + 1];
                    disposal = ((packed >> 2) & 7) switch
                    {
                        2 => FrameDisposal.Background,
                        3 => FrameDisposal.Previous,
                        _ => FrameDisposal.None,
                    };
                    delay = U16(data, pos + 2);
                    transparent = (packed & 1) != 0 ? data[pos + 4] : -1;
                }
                else if (label == 0xFF && pos + 12 <= data.Length && data[pos] == 11)
                {
                    string app = System.Text.Encoding.ASCII.GetString(data, pos + 1, 11);
                    int sub = pos + 12;
                    if (app is "NETSCAPE2.0" or "ANIMEXTS1.0" && sub + 4 <= data.Length
                        && data[sub] >= 3 && data[sub + 1] == 1)
                    {
                        // The stored count is the number of repeats after the first pass, and zero
                        // repeats forever. LoopCount counts passes, with zero still for forever.
                        int repeats = U16(data, sub + 2);
                        loopCount = repeats == 0 ? 0 : repeats + 1;
                    }
                }
                pos = SkipSubBlocks(data, pos);
            }
            else if (introducer == 0x2C && pos + 9 <= data.Length)
            {
                var frame = new GifFrame
                {
                    Bounds = new PixelRect(U16(data, pos), U16(data, pos + 2), U16(data, pos + 4), U16(data, pos + 6)),
                    Interlaced = (data[pos + 8] & 0x40) != 0,
                    Transparent = transparent,
                };
                int local = data[pos + 8];
                pos += 9;
                frame.Palette = (local & 0x80) != 0 ? ReadPalette(data, ref pos, local)
                    : globalPalette ?? throw new InvalidDataException("GIF frame has no color table.");
                if (pos >= data.Length)
                {
                    break;
                }
                frame.MinCodeSize = data[pos++];
                var lzw = new MemoryStream();
                int start = pos;
                pos = SkipSubBlocks(data, pos);
                for (int at = start; at < pos && at < data.Length && data[at] != 0; at += data[at] + 1)
                {
                    lzw.Write(data, at + 1, Math.Min(data[at], data.Length - at - 1));
                }
                frame.Data = lzw.ToArray();
                frames.Add(frame);
                placements.Add((delay, disposal));
                // A graphic control block applies to the one image that follows it.
                delay = 0;
                transparent = -1;
                disposal = FrameDisposal.None;
            }
            else
            {
                break;
            }
        }

        if (frames.Count == 0)
        {
            throw new InvalidDataException("GIF holds no image.");
        }

        // A zero logical screen takes the size the frames cover.
        if (width == 0 || height == 0)
        {
            foreach (GifFrame f in frames)
            {
                width = Math.Max(width, f.Bounds.Right);
                height = Math.Max(height, f.Bounds.Bottom);
            }
        }
        DecodeLimits.CheckDimensions(width, height, "GIF");
        long work = (long)width * height;
        foreach (GifFrame f in frames)
        {
            work += (long)f.Bounds.Width * f.Bounds.Height;
        }
        DecodeLimits.CheckBudget(work, data.Length, "GIF");

        var size = new PixelSize(width, height);
        var list = new AnimationFrame[frames.Count];
        for (int i = 0; i < list.Length; i++)
        {
            // A still shows no duration, whatever its control block says.
            TimeSpan duration = list.Length == 1 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(placements[i].Delay * 10);
            list[i] = new AnimationFrame(i, frames[i].Bounds, duration, placements[i].Disposal, FrameBlending.Over);
        }
        return new AnimatedImage(size, loopCount, list,
                                 new FrameCompositor(size, list, i => DecodeFrame(frames[i])), background);
    }

    /// <summary>Reads a color table of 2^(n+1) RGB entries, n being the low 3 bits of <paramref name="flags"/>.</summary>
    private static byte[] ReadPalette(byte[] data, ref int pos, int flags)
    {
        int length = 3 * (2 << (flags & 7));
        if (pos + length > data.Length)
        {
            throw new InvalidDataException("GIF color table is truncated.");
        }
        byte[] palette = data.AsSpan(pos, length).ToArray();
        pos += length;
        return palette;
    }

    /// <summary>Returns the position after the sub-blocks at <paramref name="pos"/> and their terminator.</summary>
    private static int SkipSubBlocks(byte[] data, int pos)
    {
        while (pos < data.Length && data[pos] != 0)
        {
            pos += data[pos] + 1;
        }
        return pos + 1;
    }

    private static int U16(byte[] data, int pos) => data[pos] | data[pos + 1] << 8;

    /// <summary>
    /// LZW-decodes a frame to unpremultiplied RGBA. Pixels the data does not reach (a truncated
    /// frame) stay transparent; indices past the color table are opaque black.
    /// </summary>
    private static byte[] DecodeFrame(GifFrame frame)
    {
        int width = frame.Bounds.Width, height = frame.Bounds.Height;
        var indices = new byte[width * height];
        int count = Lzw(frame.Data, frame.MinCodeSize, indices);
        var rgba = new byte[indices.Length * 4];
        byte[] palette = frame.Palette;
        for (int i = 0; i < count; i++)
        {
            int row = i / width;
            int col = i - row * width;
            int index = indices[i];
            if (index == frame.Transparent)
            {
                continue;
            }
            int o = (InterlacedRow(row, height, frame.Interlaced) * width + col) * 4;
            if (index * 3 + 2 < palette.Length)
            {
                rgba[o] = palette[index * 3];
                rgba[o + 1] = palette[index * 3 + 1];
                rgba[o + 2] = palette[index * 3 + 2];
            }
            rgba[o + 3] = 255;
        }
        return rgba;
    }

    /// <summary>
    /// The image row of the <paramref name="n"/>th row stored. Interlaced images store every 8th row
    /// from 0, every 8th from 4, every 4th from 2 and then every 2nd from 1.
    /// </summary>
    private static int InterlacedRow(int n, int height, bool interlaced)
    {
        if (!interlaced)
        {
            return n;
        }
        int pass1 = (height + 7) / 8;
        if (n < pass1)
        {
            return n * 8;
        }
        n -= pass1;
        int pass2 = (height + 3) / 8;
        if (n < pass2)
        {
            return 4 + n * 8;
        }
        n -= pass2;
        int pass3 = (height + 1) / 4;
        return n < pass3 ? 2 + n * 4 : 1 + (n - pass3) * 2;
    }

    /// <summary>Decodes variable-width LZW codes into <paramref name="output"/>; returns the pixels written.</summary>
    private static int Lzw(byte[] data, int minCodeSize, byte[] output)
    {
        if (minCodeSize is < 1 or > 11)
        {
            throw new InvalidDataException("GIF LZW code size is invalid.");
        }
        int clear = 1 << minCodeSize;
        int end = clear + 1;
        var prefix = new short[4096];
        var suffix = new byte[4096];
        var first = new byte[4096];
        var stack = new byte[4097];
        for (int i = 0; i < clear; i++)
        {
            suffix[i] = first[i] = (byte)i;
        }

        int codeSize = minCodeSize + 1;
        int next = end + 1;
        int previous = -1;
        int written = 0;
        uint buffer = 0;
        int bits = 0;
        int pos = 0;
        while (written < output.Length)
        {
            // Codes are packed from the least significant bit.
            while (bits < codeSize && pos < data.Length)
            {
                buffer |= (uint)data[pos++] << bits;
                bits += 8;
            }
            if (bits < codeSize)
            {
                break;
            }
            int code = (int)(buffer & ((1u << codeSize) - 1));
            buffer >>= codeSize;
            bits -= codeSize;

            if (code == clear)
            {
                codeSize = minCodeSize + 1;
                next = end + 1;
                previous = -1;
                continue;
            }
            if (code == end || code > next || (previous < 0 && code >= clear))
            {
                // The end code, or a code the table does not hold yet: the frame stops here.
                break;
            }

            // The string is read backwards through the prefix chain. A code not yet in the table
            // (only the next one) is the previous string plus its own first byte.
            int top = 0;
            int c = code;
            if (code == next)
            {
                stack[top++] = first[previous];
                c = previous;
            }
            while (c > end)
            {
                stack[top++] = suffix[c];
                c = prefix[c];
            }
            stack[top++] = (byte)c;

            if (previous >= 0 && next < 4096)
            {
                prefix[next] = (short)previous;
                suffix[next] = (byte)c;
                first[next] = first[previous];
                next++;
                if (next == 1 << codeSize && codeSize < 12)
                {
                    codeSize++;
                }
            }
            previous = code;

            while (top > 0 && written < output.Length)
            {
                output[written++] = stack[--top];
            }
        }
        return written;
    }
}
