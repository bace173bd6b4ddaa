using System;

namespace JalleDor.Platform
{
    /// <summary>
    /// Policy emitted by <see cref="WindowOptions.SizeToContent"/>. Backends that honour
    /// the policy (currently <c>JalleDor.Win32</c>) pre-measure the widget tree at install
    /// time and re-fit the window once measurement completes.
    /// </summary>
    public enum SizeToContent
    {
        /// Legacy: <see cref="WindowOptions.Size"/> is the authoritative client size and
        /// backends must not resize the window after construction.
        Manual = 0,

        /// Re-size the window's width to fit the widget tree's measured width once measurement
        /// completes. The height remains driven by <see cref="WindowOptions.Size"/>.
        Width = 1,

        /// Re-size the window's height to fit the widget tree's measured height once measurement
        /// completes. The width remains driven by <see cref="WindowOptions.Size"/>.
        Height = 2,

        /// Re-size both axes to fit. Highest-signal expression of "a freshly opened dialog/panel
        /// window should just open at the right size" without forcing design-time pixel math.
        WidthAndHeight = 3,
    }

    public static class SizeToContentResolver
    {
        /// <summary>
        /// Per axis, takes the measured size when the mode uses content, else the current size. It
        /// falls back to the current size when that value is unusable, then clamps. For example,
        /// Width mode with measured 1200×300, current 800×600 and maxWidth 1000 gives 1000×600.
        /// </summary>
        public static Size Resolve(
            SizeToContent mode,
            Size measuredSize,
            Size currentSize,
            double? minWidth = null,
            double? minHeight = null,
            double? maxWidth = null,
            double? maxHeight = null)
        {
            double width = UsesContentWidth(mode) ? measuredSize.Width : currentSize.Width;
            double height = UsesContentHeight(mode) ? measuredSize.Height : currentSize.Height;

            // Unusable means NaN, infinite or negative. If the current size is also unusable, the
            // axis becomes 0.
            if (!IsUsable(width)) width = SanitizeCurrent(currentSize.Width);
            if (!IsUsable(height)) height = SanitizeCurrent(currentSize.Height);

            // The result is narrowed to float for Size, so very large doubles lose precision here.
            return new Size(
                (float)Clamp(width, minWidth, maxWidth),
                (float)Clamp(height, minHeight, maxHeight));
        }

        /// <summary>
        /// Manual matches neither helper, so Resolve keeps the current size on both axes apart from
        /// clamping.
        /// </summary>
        public static bool UsesContentWidth(SizeToContent mode) =>
            mode == SizeToContent.Width || mode == SizeToContent.WidthAndHeight;

        public static bool UsesContentHeight(SizeToContent mode) =>
            mode == SizeToContent.Height || mode == SizeToContent.WidthAndHeight;

        public static double Clamp(double value, double? min, double? max)
        {
            // A NaN, infinite or negative value is treated as 0 before the bounds apply.
            if (!IsUsable(value)) value = 0;

            // Non-finite bounds are ignored, and negative ones become 0. The minimum wins when it
            // exceeds the maximum. For example, value 400 with min 500 and max 300 gives 500.
            var minimum = IsFinite(min) ? Math.Max(0, min!.Value) : 0;
            var maximum = IsFinite(max) ? Math.Max(0, max!.Value) : double.PositiveInfinity;
            return Math.Max(minimum, Math.Min(value, maximum));
        }

        private static bool IsUsable(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;

        private static bool IsFinite(double? value) =>
            value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value);

        private static double SanitizeCurrent(double value) => IsUsable(value) ? value : 0;
    }
}
