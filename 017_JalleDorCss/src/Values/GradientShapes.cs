namespace JalleDor.Css.Values
{
    /// <summary>CSS gradient corners, ordered clockwise from top-left.</summary>
    public enum GradientCorner : byte
    {
        /// <summary>
        /// None takes zero, so a default-initialized corner means no corner. The four corners are 1
        /// through 4.
        /// </summary>
        None,
        TopLeft,
        TopRight,
        BottomRight,
        BottomLeft,
    }

    /// <summary>
    /// Contains radial shapes supported by the CSS radial-gradient shape keyword.
    /// </summary>
    public enum RadialShape : byte
    {
        Ellipse,
        Circle,
    }

    /// <summary>
    /// Contains radial size keywords supported by CSS radial-gradient sizing.
    /// </summary>
    public enum RadialSizeKeyword : byte
    {
        FarthestCorner,
        ClosestSide,
        ClosestCorner,
        FarthestSide,
        Explicit,
    }
}
