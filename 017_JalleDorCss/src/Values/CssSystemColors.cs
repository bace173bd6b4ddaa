using JalleDor.Foundation;

namespace JalleDor.Css.Values;

/// <summary>
/// CSS Color 4 §6.2 system colors: keyword names and their light and dark defaults. An
/// environment may override a color per scheme (CssEnvironment.SetSystemColor) and set the
/// accent color.
/// </summary>
internal static class CssSystemColors
{
    // Indexed by CssSystemColor.
    private static readonly string[] s_names =
    {
        "canvas", "canvastext", "linktext", "visitedtext", "activetext", "buttonface", "buttontext",
        "buttonborder", "field", "fieldtext", "highlight", "highlighttext", "selecteditem",
        "selecteditemtext", "mark", "marktext", "graytext", "accentcolor", "accentcolortext",
    };

    private static readonly string[] s_displayNames =
    {
        "Canvas", "CanvasText", "LinkText", "VisitedText", "ActiveText", "ButtonFace", "ButtonText",
        "ButtonBorder", "Field", "FieldText", "Highlight", "HighlightText", "SelectedItem",
        "SelectedItemText", "Mark", "MarkText", "GrayText", "AccentColor", "AccentColorText",
    };

    // 0xRRGGBB defaults, indexed by CssSystemColor.
    private static readonly int[] s_light =
    {
        0xFFFFFF, 0x000000, 0x0000EE, 0x551A8B, 0xFF0000, 0xEFEFEF, 0x000000,
        0x767676, 0xFFFFFF, 0x000000, 0x3390FF, 0xFFFFFF, 0x3390FF,
        0xFFFFFF, 0xFFFF00, 0x000000, 0x808080, 0x0067C0, 0xFFFFFF,
    };

    private static readonly int[] s_dark =
    {
        0x121212, 0xFFFFFF, 0x9E9EFF, 0xD0ADF0, 0xFF6666, 0x6B6B6B, 0xFFFFFF,
        0x6B6B6B, 0x3B3B3B, 0xFFFFFF, 0x3390FF, 0xFFFFFF, 0x3390FF,
        0xFFFFFF, 0x664B00, 0xFFFFFF, 0x8C8C8C, 0x4CC2FF, 0x000000,
    };

    public static string NameOf(CssSystemColor color) => s_displayNames[(byte)color];

    public static bool TryParse(string lower, out CssSystemColor color)
    {
        int i = System.Array.IndexOf(s_names, lower);
        color = i < 0 ? default : (CssSystemColor)(byte)i;
        return i >= 0;
    }

    /// <summary>
    /// An environment override wins; else AccentColor (and a readable text color over it) for
    /// the accent pair; else the built-in default for the scheme.
    /// </summary>
    public static Color Resolve(CssSystemColor color, bool dark, CssEnvironment? environment)
    {
        if (environment is not null)
        {
            if (environment.TryGetSystemColorOverride(color, dark, out Color overridden))
                return overridden;

            if (environment.AccentColor is Color accent)
            {
                if (color == CssSystemColor.AccentColor)
                    return accent;
                if (color == CssSystemColor.AccentColorText)
                    return 0.2126f * accent.R + 0.7152f * accent.G + 0.0722f * accent.B > 0.5f ? Color.Black : Color.White;
            }
        }

        int packed = (dark ? s_dark : s_light)[(byte)color];
        return Color.FromRgb((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
    }
}
