/*
 * Routes row operations (pixel fills, source-over compositing of solid colours, bitmaps and shaded
 * spans, coverage accumulation, gradient ramps and float arithmetic) to one of four kernel
 * families chosen on every call. The choice comes from DispatchTier: when no tier is forced it
 * picks Vector256 or Vector128 whenever the host accelerates that width on a little-endian
 * machine, and otherwise the stored active tier. Setting ForcedTier writes both the forced value
 * and the active tier; the static constructor seeds the active tier with Best. Most wrappers check
 * span lengths before dispatching, so the tier kernels can rely on those sizes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Row kernels dispatched to the widest SIMD tier the host accelerates, or to a forced tier when
/// forcing is allowed by <see cref="AllowForcedSimdTier"/>.
/// </summary>
internal static class Kernels
{
    /// <summary>Name of the runtime switch that allows <see cref="ForcedTier"/>; allowed unless the switch is set to false.</summary>
    public const string AllowForcedSwitchName = "JalleDor.Render.AllowForcedSimdTier";
    /// <summary>
    /// The attribute lets trimming tools treat this property as the switch's value; a missing
    /// switch reads as allowed, and only an explicit false disables forcing.
    /// </summary>
    [FeatureSwitchDefinition(AllowForcedSwitchName)]
    internal static bool AllowForcedSimdTier { get; } =
        !AppContext.TryGetSwitch(AllowForcedSwitchName, out bool v) || v;

    /// <summary>Widest hardware-accelerated path on this machine, without forcing.</summary>
    public static SimdTier Best => BitConverter.IsLittleEndian
        ? (Vector256.IsHardwareAccelerated ? SimdTier.Vector256
            : Vector128.IsHardwareAccelerated ? SimdTier.Vector128
            : Vector.IsHardwareAccelerated && Vector<float>.Count >= 4 ? SimdTier.Vector : SimdTier.Scalar)
        : SimdTier.Scalar;

    /// <summary>
    /// Null means no tier is forced; read by the ForcedTier getter and by UseHardwareDefault.
    /// </summary>
    private static SimdTier? s_forced;
    /// <summary>
    /// Tier used when the hardware default does not apply or neither vector width is accelerated;
    /// holds Best unless ForcedTier has been set.
    /// </summary>
    private static SimdTier s_active;

    /// <summary>Clamps a tier to what this host can run: Scalar on big-endian hosts.</summary>
    private static SimdTier Clamp(SimdTier tier) => BitConverter.IsLittleEndian ? tier : SimdTier.Scalar;

    /// <summary>
    /// Forces the kernel tier, or <c>null</c> to restore the best available. The tier that runs is
    /// clamped to what this host supports.
    /// </summary>
    public static SimdTier? ForcedTier
    {
        get => s_forced;
        set
        {
            s_forced = value;
            // Assigning null restores Best; a forced tier is passed through Clamp, which looks
            // only at endianness, so a big-endian host runs Scalar whatever is requested.
            s_active = value is { } t ? Clamp(t) : Best;
        }
    }

    /// <summary>The tier the kernels use when no hardware default applies.</summary>
    public static SimdTier Active => AllowForcedSimdTier ? s_active : Best;

    /// <summary>
    /// Runs before the first member access, so s_active already holds Best when the first kernel
    /// call dispatches.
    /// </summary>
    static Kernels() => s_active = Best;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool UseHardwareDefault() => !AllowForcedSimdTier || s_forced is null;

    /// <summary>Tier a call dispatches to: the widest hardware vector width by default, otherwise the active tier.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static SimdTier DispatchTier()
    {
        // Vector256 is tried before Vector128, so the widest accelerated width wins; the Vector
        // tier is never chosen on this path.
        if (UseHardwareDefault() && BitConverter.IsLittleEndian)
        {
            if (Vector256.IsHardwareAccelerated) return SimdTier.Vector256;
            if (Vector128.IsHardwareAccelerated) return SimdTier.Vector128;
        }
        // Reached when a tier is forced and forcing is allowed, on big-endian hosts, or when
        // neither width is accelerated; for example, forcing Vector on a host with Vector256
        // acceleration dispatches to VectorKernels.
        return s_active;
    }

    public static void FillPixels(Span<byte> row, byte c0, byte c1, byte c2, byte c3)
    {
        // Packed once for the vector tiers; the scalar fill takes the four bytes separately
        // instead.
        var packed = ScalarKernels.Pack(c0, c1, c2, c3);
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.FillPixels(row, packed); break;
            case SimdTier.Vector128: Vector128Kernels.FillPixels(row, packed); break;
            case SimdTier.Vector: VectorKernels.FillPixels(row, packed); break;
            default: ScalarKernels.FillPixels(row, c0, c1, c2, c3); break;
        }
    }

    public static void SrcOverBitmapRow(Span<byte> destination, ReadOnlySpan<byte> source, float opacity)
    {
        // The source must hold whole 4-byte pixels and fit inside the destination.
        if (source.Length % 4 != 0 || destination.Length < source.Length)
            throw new ArgumentException("Malformed pixel row.");
        switch (DispatchTier())
        {
            // There is no Vector case here, so the Vector tier falls through to the scalar kernel.
            case SimdTier.Vector256: Vector256Kernels.SrcOverBitmapRow(destination, source, opacity); break;
            case SimdTier.Vector128: Vector128Kernels.SrcOverBitmapRow(destination, source, opacity); break;
            default: ScalarKernels.SrcOverBitmapRow(destination, source, opacity); break;
        }
    }

    /// <summary>
    /// Coverage holds one float per pixel, so the destination needs four bytes for each coverage
    /// entry.
    /// </summary>
    public static void SrcOverSolid(Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<float> coverage)
    {
        if (dst.Length < coverage.Length * 4)
            throw new ArgumentException("Destination too short.", nameof(dst));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.SrcOverSolid(dst, bgra, color, coverage); break;
            case SimdTier.Vector128: Vector128Kernels.SrcOverSolid(dst, bgra, color, coverage); break;
            case SimdTier.Vector: VectorKernels.SrcOverSolid(dst, bgra, color, coverage); break;
            default: ScalarKernels.SrcOverSolid(dst, bgra, color, coverage); break;
        }
    }

    /// <summary>
    /// A single coverage value applies to every pixel, so only whole 4-byte pixels are required.
    /// </summary>
    public static void SrcOverSolidConst(Span<byte> dst, bool bgra, Vector4 color, float coverage)
    {
        if (dst.Length % 4 != 0)
            throw new ArgumentException("Malformed pixel row.", nameof(dst));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.SrcOverSolidConst(dst, bgra, color, coverage); break;
            case SimdTier.Vector128: Vector128Kernels.SrcOverSolidConst(dst, bgra, color, coverage); break;
            case SimdTier.Vector: VectorKernels.SrcOverSolidConst(dst, bgra, color, coverage); break;
            default: ScalarKernels.SrcOverSolidConst(dst, bgra, color, coverage); break;
        }
    }

    /// <summary>
    /// Coverage holds one byte per pixel; the destination needs four bytes for each, and lut is
    /// passed through unchanged.
    /// </summary>
    public static void SrcOverSolidA8(Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<byte> coverage, float[] lut)
    {
        if (dst.Length < coverage.Length * 4)
            throw new ArgumentException("Destination too short.", nameof(dst));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.SrcOverSolidA8(dst, bgra, color, coverage, lut); break;
            case SimdTier.Vector128: Vector128Kernels.SrcOverSolidA8(dst, bgra, color, coverage, lut); break;
            case SimdTier.Vector: VectorKernels.SrcOverSolidA8(dst, bgra, color, coverage, lut); break;
            default: ScalarKernels.SrcOverSolidA8(dst, bgra, color, coverage, lut); break;
        }
    }

    /// <summary>Composites <paramref name="src"/> over <paramref name="dst"/>; false when only the scalar tier is available.</summary>
    public static bool TrySrcOver(Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src, ReadOnlySpan<float> coverage)
    {
        // The coverage length sets the pixel count, so both src and dst must hold at least that
        // many pixels.
        if (dst.Length < coverage.Length * 4)
            throw new ArgumentException("Destination too short.", nameof(dst));
        if (src.Length < coverage.Length)
            throw new ArgumentException("Source too short.", nameof(src));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.SrcOver(dst, bgra, src, coverage); return true;
            case SimdTier.Vector128: Vector128Kernels.SrcOver(dst, bgra, src, coverage); return true;
            case SimdTier.Vector: VectorKernels.SrcOver(dst, bgra, src, coverage); return true;
            // On the scalar tier nothing is written and false is returned, leaving compositing to
            // the caller.
            default: return false;
        }
    }

    /// <summary>
    /// Unlike TrySrcOver, the scalar tier also has a kernel here, so the result comes from
    /// whichever tier runs.
    /// </summary>
    public static bool TryPackOpaque(Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src)
    {
        if (dst.Length < src.Length * 4)
            throw new ArgumentException("Destination too short.", nameof(dst));
        return DispatchTier() switch
        {
            SimdTier.Vector256 => Vector256Kernels.TryPackOpaque(dst, bgra, src),
            SimdTier.Vector128 => Vector128Kernels.TryPackOpaque(dst, bgra, src),
            SimdTier.Vector => VectorKernels.TryPackOpaque(dst, bgra, src),
            _ => ScalarKernels.TryPackOpaque(dst, bgra, src),
        };
    }

    /// <summary>
    /// cells must cover every row entry; acc and both flags go to the tier kernel as given, and its
    /// result is returned.
    /// </summary>
    public static bool AccumulateCoverage(ReadOnlySpan<float> cells, float acc, Span<float> row, bool nonZero, bool antiAlias)
    {
        if (cells.Length < row.Length)
            throw new ArgumentException("Cells too short.", nameof(cells));
        return DispatchTier() switch
        {
            SimdTier.Vector256 => Vector256Kernels.AccumulateCoverage(cells, acc, row, nonZero, antiAlias),
            SimdTier.Vector128 => Vector128Kernels.AccumulateCoverage(cells, acc, row, nonZero, antiAlias),
            SimdTier.Vector => VectorKernels.AccumulateCoverage(cells, acc, row, nonZero, antiAlias),
            _ => ScalarKernels.AccumulateCoverage(cells, acc, row, nonZero, antiAlias),
        };
    }

    /// <summary>
    /// No length check is made; destination and first go to the tier kernel unchanged.
    /// </summary>
    public static void Ramp(Span<float> destination, float t0, float dt, bool clamp, int first = 0)
    {
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.Ramp(destination, t0, dt, clamp, first); break;
            case SimdTier.Vector128: Vector128Kernels.Ramp(destination, t0, dt, clamp, first); break;
            case SimdTier.Vector: VectorKernels.Ramp(destination, t0, dt, clamp, first); break;
            default: ScalarKernels.Ramp(destination, t0, dt, clamp, first); break;
        }
    }

    /// <summary>
    /// As with Ramp, nothing is checked here; all arguments go to the tier kernel unchanged.
    /// </summary>
    public static void RadialDistance(Span<float> destination, float dx0, float dy0, float sx, float sy, float invRadius, bool clamp, int first = 0)
    {
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.RadialDistance(destination, dx0, dy0, sx, sy, invRadius, clamp, first); break;
            case SimdTier.Vector128: Vector128Kernels.RadialDistance(destination, dx0, dy0, sx, sy, invRadius, clamp, first); break;
            case SimdTier.Vector: VectorKernels.RadialDistance(destination, dx0, dy0, sx, sy, invRadius, clamp, first); break;
            default: ScalarKernels.RadialDistance(destination, dx0, dy0, sx, sy, invRadius, clamp, first); break;
        }
    }

    /// <summary>
    /// The destination must hold at least as many floats as the source.
    /// </summary>
    public static void Scale(ReadOnlySpan<float> source, float factor, Span<float> destination)
    {
        if (destination.Length < source.Length)
            throw new ArgumentException("Destination too short.", nameof(destination));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.Scale(source, factor, destination); break;
            case SimdTier.Vector128: Vector128Kernels.Scale(source, factor, destination); break;
            case SimdTier.Vector: VectorKernels.Scale(source, factor, destination); break;
            default: ScalarKernels.Scale(source, factor, destination); break;
        }
    }

    /// <summary>
    /// factors must supply an entry for every value being multiplied.
    /// </summary>
    public static void Multiply(Span<float> values, ReadOnlySpan<float> factors)
    {
        if (factors.Length < values.Length)
            throw new ArgumentException("Factors too short.", nameof(factors));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.Multiply(values, factors); break;
            case SimdTier.Vector128: Vector128Kernels.Multiply(values, factors); break;
            case SimdTier.Vector: VectorKernels.Multiply(values, factors); break;
            default: ScalarKernels.Multiply(values, factors); break;
        }
    }

    /// <summary>
    /// Uses the same length rule as Multiply: factors must cover every value.
    /// </summary>
    public static void MultiplyByComplement(Span<float> values, ReadOnlySpan<float> factors)
    {
        if (factors.Length < values.Length)
            throw new ArgumentException("Factors too short.", nameof(factors));
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.MultiplyByComplement(values, factors); break;
            case SimdTier.Vector128: Vector128Kernels.MultiplyByComplement(values, factors); break;
            case SimdTier.Vector: VectorKernels.MultiplyByComplement(values, factors); break;
            default: ScalarKernels.MultiplyByComplement(values, factors); break;
        }
    }

    /// <summary>
    /// The destination length sets the element count, so both inputs must be at least that long.
    /// </summary>
    public static void Lerp(ReadOnlySpan<float> a, ReadOnlySpan<float> b, float t, Span<float> destination)
    {
        if (a.Length < destination.Length || b.Length < destination.Length)
            throw new ArgumentException("Inputs too short.");
        switch (DispatchTier())
        {
            case SimdTier.Vector256: Vector256Kernels.Lerp(a, b, t, destination); break;
            case SimdTier.Vector128: Vector128Kernels.Lerp(a, b, t, destination); break;
            case SimdTier.Vector: VectorKernels.Lerp(a, b, t, destination); break;
            default: ScalarKernels.Lerp(a, b, t, destination); break;
        }
    }
}
