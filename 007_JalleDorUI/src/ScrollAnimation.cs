/*
 * Immutable duration and easing for a programmatic scroll: Default is 300 ms ease-in-out, and
 * Instant keeps that easing with zero duration.
 */
using System;

namespace JalleDor.UI
{
    /// <summary>
    /// Duration and easing of a programmatic scroll.
    /// </summary>
    public sealed class ScrollAnimation
    {
        public TimeSpan Duration { get; init; } = TimeSpan.FromMilliseconds(300);
        public ScrollEasing Easing { get; init; } = ScrollEasing.EaseInOut;
        public static readonly ScrollAnimation Default = new ScrollAnimation();
        public static readonly ScrollAnimation Instant = new ScrollAnimation { Duration = TimeSpan.Zero };
    }
}
