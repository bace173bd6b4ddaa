using System;
using System.Diagnostics.CodeAnalysis;

namespace JalleDor.Imaging;

/// <summary>
/// AOT feature switches for the embedded non-PNG decoders. They default to enabled; projects
/// that publish with <c>RuntimeHostConfigurationOption</c> items for these switches
/// set to <see langword="false"/> trim the corresponding decoders out of <see cref="ImageDecoder"/>.
/// </summary>
public static class ImagingCodecFeatures
{
    /// <summary>The exact MSBuild/runtimeconfig feature switch name for JPEG support.</summary>
    public const string JpegSwitchName = "JalleDor.Imaging.Jpeg.Enabled";

    /// <summary>The exact MSBuild/runtimeconfig feature switch name for GIF support.</summary>
    public const string GifSwitchName = "JalleDor.Imaging.Gif.Enabled";

    /// <summary>The exact MSBuild/runtimeconfig feature switch name for WebP support.</summary>
    public const string WebPSwitchName = "JalleDor.Imaging.WebP.Enabled";

    /// <summary>The exact MSBuild/runtimeconfig feature switch name for BMP/ICO support.</summary>
    public const string BmpIcoSwitchName = "JalleDor.Imaging.BmpIco.Enabled";

    /// <summary>Whether JPEG decoding is available. PNG decoding is independent of this switch.</summary>
    [FeatureSwitchDefinition(JpegSwitchName)]
    public static bool IsJpegEnabled { get; } =
        !AppContext.TryGetSwitch(JpegSwitchName, out bool enabled) || enabled;

    /// <summary>Whether GIF decoding is available.</summary>
    [FeatureSwitchDefinition(GifSwitchName)]
    public static bool IsGifEnabled { get; } =
        !AppContext.TryGetSwitch(GifSwitchName, out bool enabled) || enabled;

    /// <summary>Whether WebP decoding is available.</summary>
    [FeatureSwitchDefinition(WebPSwitchName)]
    public static bool IsWebPEnabled { get; } =
        !AppContext.TryGetSwitch(WebPSwitchName, out bool enabled) || enabled;

    /// <summary>Whether BMP and ICO decoding is available.</summary>
    [FeatureSwitchDefinition(BmpIcoSwitchName)]
    public static bool IsBmpIcoEnabled { get; } =
        !AppContext.TryGetSwitch(BmpIcoSwitchName, out bool enabled) || enabled;
}
