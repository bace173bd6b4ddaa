/*
 * Holds a block of 4-byte-per-pixel image memory, either allocated and zeroed by the public
 * constructor or borrowed from a caller through Wrap, and exposes it row by row through GetRow.
 * Pixels are stored premultiplied by alpha, in RGBA or BGRA channel order as chosen by Format.
 * Clear and FromRgbaUnpremultiplied premultiply on the way in, while GetPixel and
 * ToRgbaUnpremultiplied divide alpha back out and swap channels as needed. Whole-image writers
 * bump Version through Invalidate so observers can detect changes. Only owned memory is freed, by
 * Dispose or the finalizer, after which Address throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using JalleDor.Foundation;

namespace JalleDor.Graphics;

/// <summary>
/// A Bitmap operation manager.
/// </summary>
public sealed class Bitmap : IDisposable {
    /// <summary>
    /// Zero means disposed; IsDisposed and Address both test it.
    /// </summary>
    private nint _address;
    /// <summary>
    /// True only for memory allocated here; wrapped memory belongs to the caller and is never freed
    /// by this object.
    /// </summary>
    private readonly bool _owns;
    /// <summary>
    /// Read and bumped through Interlocked so a 64-bit value is never seen half-written from
    /// another thread.
    /// </summary>
    private long _version;

    /// <summary>A number that increases each time the pixels are marked as modified.</summary>
    public long Version => Interlocked.Read(ref _version);

    /// <summary>Marks the bitmap as modified.</summary>
    public void Invalidate() => Interlocked.Increment(ref _version);

    /// <summary>Indicates if this bitmap is disposed.</summary>
    public bool IsDisposed => _address == 0;

    /// <summary>Allocates and clears a bitmap.</summary>
    public unsafe Bitmap(PixelSize size, PixelFormat format = PixelFormat.Rgba8888) {
        // Zero or negative dimensions are rejected before anything is allocated.
        if (size.Width <= 0 || size.Height <= 0) {
            throw new ArgumentOutOfRangeException(nameof(size));
        }
        Size = size;
        Format = format;
        // Rows are packed with no padding, at 4 bytes per pixel for either format.
        RowBytes = size.Width * 4;
        // The product is computed in long so it cannot overflow int, but the checked cast below
        // still throws OverflowException for buffers over int.MaxValue bytes, e.g. 30000 x 30000
        // pixels.
        long byteCount = (long)RowBytes * size.Height;
        _address = Marshal.AllocHGlobal(new IntPtr(byteCount));
        // AllocHGlobal returns uninitialised memory, so the buffer is zeroed to start fully
        // transparent.
        new Span<byte>((void*)_address, checked((int)byteCount)).Clear();
        _owns = true;
    }

    /// <summary>Wraps externally owned, readable pixels.</summary>
    private Bitmap(nint address, PixelSize size, int rowBytes, PixelFormat format) {
        // No validation or copy is done; the caller must keep the memory alive while this object
        // uses it, and rowBytes may exceed Width * 4 to skip row padding.
        _address = address;
        Size = size;
        RowBytes = rowBytes;
        Format = format;
        _owns = false;
    }

    /// <summary>Wraps the given pixels without copying.</summary>
    public static Bitmap Wrap(nint address, PixelSize size, int rowBytes, PixelFormat format)
        => new(address, size, rowBytes, format);

    /// <summary>The size.</summary>
    public PixelSize Size { get; }
    /// <summary>The width.</summary>
    public int Width => Size.Width;
    /// <summary>The height.</summary>
    public int Height => Size.Height;
    /// <summary>The number of bytes in a row.</summary>
    public int RowBytes { get; }
    /// <summary>The internal format type.</summary>
    public PixelFormat Format { get; }

    /// <summary>
    /// Retrieves the address.
    /// </summary>
    /// <exception cref="ObjectDisposedException">
    /// Occurs when the bitmap is disposed.
    /// </exception>
    public nint Address {
        get {
            if (_address == 0) {
                throw new ObjectDisposedException(nameof(Bitmap));
            }
            return _address;
        }
    }

    /// <summary>Retrieves the row.</summary>
    public unsafe Span<byte> GetRow(int y) {
        // The unsigned cast folds a negative y into the same range check as y >= Height.
        if ((uint)y >= (uint)Height) {
            throw new ArgumentOutOfRangeException(nameof(y));
        }
        // The row start uses RowBytes so padded rows are honoured, but the span covers only Width
        // * 4 bytes; going through Address makes a disposed bitmap throw here.
        return new Span<byte>((void*)(Address + (nint)((long)y * RowBytes)), Width * 4);
    }

    /// <summary>Clears the bitmap; the color is non-premultiplied.</summary>
    public void Clear(Color color) {
        // Color channels are multiplied by alpha before conversion to give premultiplied bytes;
        // for (1, 0, 0, 0.5) red becomes ToByte(0.5) = 128, and alpha is also 128.
        byte r = ToByte(color.R * color.A), g = ToByte(color.G * color.A);
        byte b = ToByte(color.B * color.A), a = ToByte(color.A);
        // Bgra8888 stores B, G, R, A, so red and blue trade places.
        if (Format == PixelFormat.Bgra8888) { (r, b) = (b, r); }
        for (int y = 0; y < Height; y++) {
            var row = GetRow(y);
            for (int i = 0; i < row.Length; i += 4) {
                row[i] = r; row[i + 1] = g; row[i + 2] = b; row[i + 3] = a;
            }
        }
        Invalidate();
    }

    /// <summary>
    /// Retrieves the pixel at the specified coordinates.
    /// </summary>
    public Color GetPixel(int x, int y) {
        var row = GetRow(y);
        int i = x * 4;
        float c0 = row[i], c1 = row[i + 1], c2 = row[i + 2], a = row[i + 3];
        if (Format == PixelFormat.Bgra8888) { (c0, c2) = (c2, c0); }
        // A fully transparent pixel returns Color.Transparent directly, which also avoids dividing
        // by zero.
        if (a == 0) { return Color.Transparent; }
        // Dividing a premultiplied byte by the alpha byte recovers the straight channel in 0..1;
        // channel 64 with alpha 128 gives 0.5.
        return new Color(c0 / a, c1 / a, c2 / a, a / 255f);
    }

    /// <summary>Returns the non-premultiplied RGBA pixels.</summary>
    public byte[] ToRgbaUnpremultiplied() {
        var result = new byte[Width * Height * 4];
        int w = 0;
        for (int y = 0; y < Height; y++) {
            var row = GetRow(y);
            for (int i = 0; i < row.Length; i += 4) {
                int c0 = row[i], c1 = row[i + 1], c2 = row[i + 2], a = row[i + 3];
                if (Format == PixelFormat.Bgra8888) { (c0, c2) = (c2, c0); }
                // Alpha 0 and 255 skip the division: 0 would divide by zero, and 255 leaves the
                // value unchanged.
                if (a is > 0 and < 255) {
                    // Rounded division by alpha, capped at 255; channel 64 with alpha 128 gives
                    // (16320 + 64) / 128 = 128.
                    c0 = Math.Min(255, (c0 * 255 + a / 2) / a);
                    c1 = Math.Min(255, (c1 * 255 + a / 2) / a);
                    c2 = Math.Min(255, (c2 * 255 + a / 2) / a);
                }
                result[w++] = (byte)c0; result[w++] = (byte)c1; result[w++] = (byte)c2; result[w++] = (byte)a;
            }
        }
        return result;
    }

    /// <summary>Creates a bitmap from non-premultiplied RGBA pixels.</summary>
    public static Bitmap FromRgbaUnpremultiplied(ReadOnlySpan<byte> rgba, PixelSize size,
            PixelFormat format = PixelFormat.Rgba8888) {
        var bitmap = new Bitmap(size, format);
        int r = 0;
        for (int y = 0; y < size.Height; y++) {
            var row = bitmap.GetRow(y);
            // r walks the packed input, which must hold at least Width * Height * 4 bytes or
            // indexing throws.
            for (int i = 0; i < row.Length; i += 4, r += 4) {
                int c0 = rgba[r], c1 = rgba[r + 1], c2 = rgba[r + 2], a = rgba[r + 3];
                // Premultiplies with rounding; channel 200 with alpha 128 gives (25600 + 127) /
                // 255 = 100. Opaque pixels are copied as they are.
                if (a != 255) {
                    c0 = (c0 * a + 127) / 255; c1 = (c1 * a + 127) / 255; c2 = (c2 * a + 127) / 255;
                }
                // The swap runs after premultiplying, so it only changes the byte order.
                if (format == PixelFormat.Bgra8888) { (c0, c2) = (c2, c0); }
                row[i] = (byte)c0; row[i + 1] = (byte)c1; row[i + 2] = (byte)c2; row[i + 3] = (byte)a;
            }
        }
        return bitmap;
    }

    /// <summary>Copies the pixels element-wise.</summary>
    public void CopyTo(Bitmap destination) {
        if (destination.Size != Size) {
            throw new ArgumentException("Size mismatch.", nameof(destination));
        }
        for (int y = 0; y < Height; y++) {
            var sourceRow = GetRow(y);
            var destinationRow = destination.GetRow(y);
            // With equal formats each row is a straight byte copy.
            if (destination.Format == Format) {
                sourceRow.CopyTo(destinationRow);
                continue;
            }
            // Differing formats swap bytes 0 and 2 of each pixel, converting between RGBA and BGRA
            // order.
            for (int i = 0; i < sourceRow.Length; i += 4) {
                destinationRow[i] = sourceRow[i + 2];
                destinationRow[i + 1] = sourceRow[i + 1];
                destinationRow[i + 2] = sourceRow[i];
                destinationRow[i + 3] = sourceRow[i + 3];
            }
        }
        destination.Invalidate();
    }

    /// <summary>
    /// Clamps to 0..1, scales to 255 and adds 0.5 so the truncating cast rounds; 0.5 becomes 128.
    /// </summary>
    private static byte ToByte(float v) => (byte)(Math.Max(0, Math.Min(1, v)) * 255 + 0.5f);

    /// <summary>Releases the resources.</summary>
    public void Dispose() {
        // Wrapped memory is left to its owner; zeroing _address afterwards makes a second Dispose
        // a no-op and marks the object as disposed.
        if (_owns && _address != 0) {
            Marshal.FreeHGlobal(_address);
        }
        _address = 0;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs only when Dispose was not called, since Dispose suppresses finalization.
    /// </summary>
    ~Bitmap() {
        if (_owns && _address != 0) {
            Marshal.FreeHGlobal(_address);
        }
        _address = 0;
    }
}
