namespace JalleDor.Css.Values;

/// <summary>
/// Computed form of the <c>text-decoration-thickness</c> and
/// <c>text-underline-offset</c> properties
/// </summary>
public enum CssDecorationThicknessKind : byte {
    /// <summary>
    /// Auto is 0, so a default kind is Auto, not Length.
    /// </summary>
    Auto,
    FromFont,
    Length,
}
