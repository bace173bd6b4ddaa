using JalleDor.Graphics;

namespace JalleDor.Platform
{
    /// <summary>
    /// Client-side decoration policy. <see cref="None"/> is the frameless kiosk case.
    /// </summary>
    public enum WindowDecorations
    {
        /// <summary>
        /// Border is the first member and therefore the default for WindowOptions.Decorations.
        /// </summary>
        Border,
        InAppMultiTab,
        None
    }

    /// <summary>
    /// Which edge or corner of a window an interactive resize drag starts from.
    /// </summary>
    public enum WindowResizeEdge
    {
        /// <summary>
        /// None is the default value and means no resize edge.
        /// </summary>
        None,
        North, South, East, West,
        NorthEast, NorthWest, SouthEast, SouthWest
    }
}
