using System;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace JalleDor.Render.Raster;

// The constant fills of each SIMD tier. A fill stores one packed pixel word, so every tier writes
// the same bytes as ScalarKernels.FillPixels; only whole pixels are written.

internal static partial class VectorKernels
{
    public static void FillPixels(Span<byte> row, uint packed) =>
        // Span.Fill stores the word with the widest vectors the machine has.
        MemoryMarshal.Cast<byte, uint>(row).Fill(packed);
}

internal static partial class Vector128Kernels
{
    public static void FillPixels(Span<byte> row, uint packed) =>
        // Span.Fill stores the word with the widest vectors the machine has.
        MemoryMarshal.Cast<byte, uint>(row).Fill(packed);
}

internal static partial class Vector256Kernels
{
    public static void FillPixels(Span<byte> row, uint packed) =>
        // Span.Fill stores the word with the widest vectors the machine has.
        MemoryMarshal.Cast<byte, uint>(row).Fill(packed);

    /// <summary>
    /// Constant-solid src-over eight pixels at a time, in the operation order of ScalarKernels so
    /// the bytes match it; the remainder goes to the Vector128 kernel, which matches it too.
    /// </summary>
    public static unsafe void SrcOverSolidConst(Span<byte> dst, bool bgra, Vector4 color, float coverage)
    {
        if (coverage <= 0f) return;
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var opacity = color.W;
        if (coverage >= 1f && opacity >= 1f)
        {
            FillPixels(dst, ScalarKernels.Pack(ScalarKernels.ToByte(r), ScalarKernels.ToByte(g), ScalarKernels.ToByte(b), 255));
            return;
        }
        int pixels = dst.Length / 4;
        var alpha = opacity * coverage;
        var vr = Vector256.Create(r * coverage);
        var vg = Vector256.Create(g * coverage);
        var vb = Vector256.Create(b * coverage);
        var va = Vector256.Create(alpha);
        var vi = Vector256.Create(1f - alpha);
        var c1 = Vector256.Create(ToFloat);
        int index = 0;
        fixed (byte* start = &dst.GetPinnableReference())
        {
            var data = (uint*)start;
            for (; index <= pixels - 8; index += 8)
            {
                var a = Vector256.Load(data + index);
                Vector256.Store(Pack(
                    ToByte(vr + Channel(a, 0) * c1 * vi),
                    ToByte(vg + Channel(a, 8) * c1 * vi),
                    ToByte(vb + Channel(a, 16) * c1 * vi),
                    ToByte(va + Channel(a, 24) * c1 * vi)), data + index);
            }
        }
        if (index < pixels) { Vector128Kernels.SrcOverSolidConst(dst.Slice(index * 4, (pixels - index) * 4), bgra, color, coverage); }
    }
}
