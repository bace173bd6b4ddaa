using System;

namespace JalleDor.Platform
{
    public static class WheelDeltas
    {
        /// Pixels scrolled per wheel line.
        public const float PixelsPerLine = 33.333333f;
        /// <summary>
        /// With the defaults, one notch scrolls 3 × 33.333333 ≈ 100 pixels.
        /// </summary>
        public const int DefaultLinesPerNotch = 3;

        /// Clamp value for any single wheel delta.
        public const float MaxDelta = 10000000.0f;

        /// Sanitizes a wheel-delta value against platform garbage.
        /// Returns zero for NaN or infinity (unsigned-to-float decode
        /// artifacts in some Win32 paths), clamps to ±MaxDelta.
        public static float Sanitize(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v))
                return 0.0f;
            // Finite values outside the range are clamped. For example, 2e7 becomes 1e7 and -2e7
            // becomes -1e7.
            return (float)Math.Max(-MaxDelta, Math.Min(MaxDelta, v));
        }

        /// Converts discrete wheel notches to pixel deltas. Non-positive line
        /// counts fall back to the default; counts above 100 are capped at 100.
        public static float NotchesToPixels(float notches, int linesPerNotch)
        {
            var lines = linesPerNotch;
            if (lines <= 0) lines = DefaultLinesPerNotch;
            if (lines > 100) lines = 100;
            // For example, 2 notches with 0 lines falls back to 3 lines and gives about 200 px.
            // With 500 lines it is capped to 100 and gives about 6666.67 px. The product is
            // sanitized again.
            return Sanitize(notches * lines * PixelsPerLine);
        }
    }
}
