/*
 * Bundles what a container query is evaluated against: the container's width and height, its own
 * and root font sizes, the media environment, and optional custom-property, environment and
 * registry data. All of it is fixed at construction.
 */
using System;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;

namespace JalleDor.Css.Media;

internal readonly struct ContainerQueryInput
{
    public ContainerQueryInput(
        double width,
        double height,
        double fontSize,
        double rootFontSize,
        MediaEnvironment media,
        CustomPropertyMap? customProperties = null,
        CustomPropertyMap? parentCustomProperties = null,
        CssEnvironment? environment = null,
        CustomPropertyRegistry? registry = null)
    {
        Width = width;
        Height = height;
        FontSize = fontSize;
        RootFontSize = rootFontSize;
        Media = media;
        CustomProperties = customProperties;
        ParentCustomProperties = parentCustomProperties;
        Environment = environment;
        Registry = registry;
    }

    public double Width { get; }

    public double Height { get; }

    /// <summary>
    /// NaN stands for an absent width; any other value, zero or infinity included, counts as
    /// present.
    /// </summary>
    public bool HasWidth => !double.IsNaN(Width);

    /// <summary>
    /// Same NaN rule as HasWidth, applied to the height.
    /// </summary>
    public bool HasHeight => !double.IsNaN(Height);

    public double FontSize { get; }

    public double RootFontSize { get; }

    public MediaEnvironment Media { get; }

    public CustomPropertyMap? CustomProperties { get; }

    public CustomPropertyMap? ParentCustomProperties { get; }

    public CssEnvironment? Environment { get; }

    public CustomPropertyRegistry? Registry { get; }
}
