using JalleDor.Graphics;
using JalleDor.Platform;

namespace JalleDor.UI
{
    // scroll does not bubble; wheel bubbles.
    public sealed class ScrollEvent : Event
    {
        public ScrollEvent() : base("scroll", bubbles: false) { }
        /// <summary>Scroller offset after the change, in logical pixels (x = left, y = top).</summary>
        public Point Offset { get; internal set; }
        /// <summary>Offset change caused by the attempt, in logical pixels.</summary>
        public Point Delta { get; internal set; }
        /// <summary>
        /// This is declared non-null but starts as null. It holds a controller only once internal
        /// code assigns it.
        /// </summary>
        public ScrollController Controller { get; internal set; } = null!;
    }
    /// <summary>Bubbling wheel input.</summary>
    public sealed class WheelEvent : Event
    {
        public WheelEvent() : base("wheel", bubbles: true) { }
        public Point Position { get; internal set; }
        public float DeltaX { get; internal set; }
        public float DeltaY { get; internal set; }
        public WheelDeltaMode DeltaMode { get; internal set; }
        public bool IsPrecise { get; internal set; }
        public ScrollPhase ScrollPhase { get; internal set; }
        public ScrollPhase MomentumPhase { get; internal set; }
        public KeyModifiers Modifiers { get; internal set; }
    }
}
