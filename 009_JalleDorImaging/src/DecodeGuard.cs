using System;
using System.IO;

namespace JalleDor.Imaging;

/// <summary>
/// Resource limits for decoding data that may be hostile. Every codec checks its declared
/// dimensions against these before allocating.
/// </summary>
/// <remarks>
/// <para>
/// Input length alone is not a memory bound: a small header can declare a huge pixel buffer.
/// Codecs enforce the pixel limits before allocation and reject data whose declared work exceeds
/// <see cref="PixelBudget"/>, a bound scaled to the input. Dimensions are compared in
/// <see cref="long"/>, since a 32-bit <c>width * height</c> can wrap.
/// </para>
/// <para>
/// Codecs surface structural faults as <see cref="InvalidDataException"/> while decoding. A failure
/// the explicit checks did not anticipate (an out-of-range index, a bad argument or an overflowing
/// count) escapes as a different exception type; each decode boundary turns those into an
/// <see cref="InvalidDataException"/>.
/// </para>
/// </remarks>
internal static class DecodeLimits
{
    /// <summary>
    /// Pixels the codecs may produce per byte of input, on top of <see cref="MinPixelBudget"/>.
    /// </summary>
    public const long PixelsPerInputByte = 4096;

    /// <summary>The fixed allowance behind <see cref="PixelBudget"/>.</summary>
    public const long MinPixelBudget = 4 * 1024 * 1024;

    /// <summary>
    /// Just under 2^29 pixels: a 2^29-pixel RGBA surface already occupies 2 GiB, at the edge of the
    /// runtime allocation limit.
    /// </summary>
    public const long MaxPixels = (1L << 29) - 1;

    /// <summary>
    /// Caller-supplied limit for the decode running on this thread, or zero for none. Tightens
    /// <see cref="MaxPixels"/> but never loosens it.
    /// </summary>
    [ThreadStatic]
    private static long t_callerMaxPixels;

    /// <summary>
    /// The work a decode may do: the fixed allowance plus
    /// <see cref="PixelsPerInputByte"/> pixels per input byte.
    /// </summary>
    public static long PixelBudget(int inputLength)
        => MinPixelBudget + (long)inputLength * PixelsPerInputByte;

    /// <summary>
    /// Applies a caller limit to decodes on this thread, returning what it replaced. Pair with
    /// <see cref="RestoreCallerMaxPixels"/>.
    /// </summary>
    public static long SetCallerMaxPixels(long maxPixels)
    {
        // Thread-static, so concurrent decodes on other threads keep their own limit. Returning
        // the old value lets nested calls restore it.
        long previous = t_callerMaxPixels;
        t_callerMaxPixels = maxPixels;
        return previous;
    }

    /// <summary>Restores the value returned by <see cref="SetCallerMaxPixels"/>.</summary>
    public static void RestoreCallerMaxPixels(long previous) => t_callerMaxPixels = previous;

    /// <summary>
    /// Validates declared dimensions. Call before allocating any pixel buffer.
    /// </summary>
    /// <exception cref="InvalidDataException">Non-positive dimensions: corrupt data.</exception>
    /// <exception cref="NotSupportedException">Valid but unreasonably large dimensions, or larger
    /// than the caller asked for: a supported format the caller declines to decode.</exception>
    public static void CheckDimensions(long width, long height, string format)
    {
        // Zero or negative sizes mean corrupt data (InvalidDataException), as distinct from sizes
        // that are valid but refused (NotSupportedException).
        if (width <= 0 || height <= 0)
        {
            throw new InvalidDataException($"{format} image has invalid dimensions {width}x{height}.");
        }

        // Compared as long, so 65535 x 65535 = 4,294,836,225 is compared without wrapping and is
        // rejected.
        if (width * height > MaxPixels)
        {
            throw new NotSupportedException($"{format} image of {width}x{height} pixels is too large.");
        }

        // Zero means no caller limit on this thread.
        long caller = t_callerMaxPixels;
        // Applied after MaxPixels, so a caller limit above MaxPixels has no effect. It can only
        // tighten.
        if (caller > 0 && width * height > caller)
        {
            throw new NotSupportedException($"{format} image of {width}x{height} pixels exceeds the " +
                                            $"limit of {caller} pixels.");
        }
    }

    /// <summary>
    /// Rejects <paramref name="pixels"/> of work that the <paramref name="inputLength"/>-byte input
    /// cannot justify.
    /// </summary>
    /// <exception cref="NotSupportedException">The work exceeds <see cref="PixelBudget"/>.</exception>
    public static void CheckBudget(long pixels, int inputLength, string format)
    {
        // For example, a 1000-byte input allows 4,194,304 + 1000 * 4096 = 8,290,304 pixels of
        // work. Empty input still gets the fixed allowance.
        if (pixels > PixelBudget(inputLength))
        {
            throw new NotSupportedException($"{format} image needs {pixels} pixels of work, more than " +
                                            $"allowed for {inputLength} bytes of input.");
        }
    }
}

/// <summary>
/// Which of a codec's failures are its own and which are bugs it did not anticipate. Only the latter
/// are wrapped; every other exception passes through unchanged.
/// </summary>
internal static class DecodeGuard
{
    /// <summary>Whether <paramref name="e"/> is a failure the codec did not anticipate.</summary>
    public static bool IsInternalFailure(Exception e)
        => e is IndexOutOfRangeException or ArgumentException or OverflowException;

    /// <summary>Wraps an unanticipated codec failure as corrupt data of the given format.</summary>
    public static InvalidDataException Wrap(string format, Exception e)
        => new(format + " data is corrupt.", e);
}
