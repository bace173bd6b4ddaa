/*
 * Holds the settable device and user-preference values that media features are read from. Its
 * defaults describe a 1024 by 768 screen at resolution 1 with a font size of 16, hover and fine
 * pointers, and scripting enabled.
 */
namespace JalleDor.Css.Media;

public sealed class MediaEnvironment
{
    public string MediaType { get; set; } = "screen";

    public double Width { get; set; } = 1024;

    public double Height { get; set; } = 768;

    public double Resolution { get; set; } = 1;

    public double FontSize { get; set; } = 16;

    /// <summary>
    /// Starts at its enum's default value, as PrefersContrast and ColorGamut do; the bool
    /// preferences below all start false.
    /// </summary>
    public MediaColorScheme ColorScheme { get; set; }

    public MediaHoverCapability Hover { get; set; } = MediaHoverCapability.Hover;

    public MediaHoverCapability AnyHover { get; set; } = MediaHoverCapability.Hover;

    public MediaPointerCapability Pointer { get; set; } = MediaPointerCapability.Fine;

    public MediaPointerCapability AnyPointer { get; set; } = MediaPointerCapability.Fine;

    public bool PrefersReducedMotion { get; set; }

    public bool ForcedColors { get; set; }

    public MediaContrastPreference PrefersContrast { get; set; }

    public bool InvertedColors { get; set; }

    public bool PrefersReducedTransparency { get; set; }

    public MediaColorGamut ColorGamut { get; set; }

    public bool HighDynamicRange { get; set; }

    public MediaScripting Scripting { get; set; } = MediaScripting.Enabled;

    public string DisplayMode { get; set; } = "standalone";
}
