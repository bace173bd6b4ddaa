/*
 * Byte-backed enums for the system color keywords and the four hue interpolation directions. A
 * default-initialized value of either enum is its first member, Canvas or Shorter.
 */
namespace JalleDor.Css.Values
{
    /// <summary>CSS system color keywords.</summary>
    public enum CssSystemColor : byte
    {
        Canvas,
        CanvasText,
        LinkText,
        VisitedText,
        ActiveText,
        ButtonFace,
        ButtonText,
        ButtonBorder,
        Field,
        FieldText,
        Highlight,
        HighlightText,
        SelectedItem,
        SelectedItemText,
        Mark,
        MarkText,
        GrayText,
        AccentColor,
        AccentColorText,
    }

    /// <summary>Hue interpolation method for polar color spaces.</summary>
    public enum CssHueInterpolation : byte { Shorter, Longer, Increasing, Decreasing }
}
