/*
 * Names each presentation property the cascade handles, maps its lower-case CSS or attribute name
 * to an enum value, says whether it inherits, and stores one node's declared values. TryGet and
 * NameOf both read the ByName table: NameOf goes through Names, which BuildNames fills by
 * inverting ByName. Static fields initialise in textual order, so ByName must stay above Names or
 * BuildNames would read a null dictionary. DeclaredStyle keeps one string slot per enum value, so
 * Count, the enum and the table must agree.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Svg.Model;

/// A presentation property taking part in the style cascade.
internal enum SvgProperty : byte
{
    Fill,
    FillOpacity,
    FillRule,
    Stroke,
    StrokeWidth,
    StrokeOpacity,
    StrokeLinecap,
    StrokeLinejoin,
    StrokeMiterlimit,
    StrokeDasharray,
    StrokeDashoffset,
    Opacity,
    Color,
    Display,
    Visibility,
    Overflow,
    ClipPath,
    ClipRule,
    StopColor,
    StopOpacity,
    FontSize,
    FontFamily,
    FontWeight,
    FontStyle,
    TextAnchor,
    DominantBaseline,
    LetterSpacing,
    TextDecoration,
    PaintOrder,
    ShapeRendering,
    ImageRendering,
    MarkerStart,
    MarkerMid,
    MarkerEnd,
    Marker,
    Mask,
    /// <summary>
    /// Filter is the last member: SvgStyleSheet.Compact sizes its lookup from Filter + 1, so
    /// members placed after it fall outside that table.
    /// </summary>
    Filter
}

internal static class SvgProperties
{
    /// <summary>
    /// Must equal the number of enum members (37, Fill through Filter); Names and DeclaredStyle
    /// size their arrays from it, so an added member without a matching bump indexes past the end.
    /// </summary>
    public const int Count = 37;

    /// The property named by a (lower-case) attribute or declaration name, if this kit
    /// applies it.
    public static bool TryGet(string name, out SvgProperty property) => ByName.TryGetValue(name, out property);

    /// <summary>
    /// Indexes the inverted table, e.g. StrokeWidth has value 4, and Names[4] is "stroke-width".
    /// </summary>
    public static string NameOf(SvgProperty p) => Names[(int)p];

    public static bool IsInherited(SvgProperty p)
    {
        // The grouped cases fall through to one return false, so exactly these eight properties do
        // not inherit; every other one, Color and Marker included, does.
        switch (p)
        {
            // These govern an element's own rendering and do not inherit.
            case SvgProperty.Opacity:
            case SvgProperty.Display:
            case SvgProperty.Overflow:

            // Properties that apply to the element itself only.
            case SvgProperty.ClipPath:
            case SvgProperty.StopColor:
            case SvgProperty.StopOpacity:
            case SvgProperty.Mask:
            case SvgProperty.Filter:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Lookup is ordinal and case-sensitive: the declaration parser lower-cases names before
    /// calling TryGet, while presentation attributes are matched exactly as written.
    /// </summary>
    private static readonly Dictionary<string, SvgProperty> ByName = new(StringComparer.Ordinal)
    {
        ["fill"] = SvgProperty.Fill,
        ["fill-opacity"] = SvgProperty.FillOpacity,
        ["fill-rule"] = SvgProperty.FillRule,
        ["stroke"] = SvgProperty.Stroke,
        ["stroke-width"] = SvgProperty.StrokeWidth,
        ["stroke-opacity"] = SvgProperty.StrokeOpacity,
        ["stroke-linecap"] = SvgProperty.StrokeLinecap,
        ["stroke-linejoin"] = SvgProperty.StrokeLinejoin,
        ["stroke-miterlimit"] = SvgProperty.StrokeMiterlimit,
        ["stroke-dasharray"] = SvgProperty.StrokeDasharray,
        ["stroke-dashoffset"] = SvgProperty.StrokeDashoffset,
        ["opacity"] = SvgProperty.Opacity,
        ["color"] = SvgProperty.Color,
        ["display"] = SvgProperty.Display,
        ["visibility"] = SvgProperty.Visibility,
        ["overflow"] = SvgProperty.Overflow,
        ["clip-path"] = SvgProperty.ClipPath,
        ["clip-rule"] = SvgProperty.ClipRule,
        ["stop-color"] = SvgProperty.StopColor,
        ["stop-opacity"] = SvgProperty.StopOpacity,
        ["font-size"] = SvgProperty.FontSize,
        ["font-family"] = SvgProperty.FontFamily,
        ["font-weight"] = SvgProperty.FontWeight,
        ["font-style"] = SvgProperty.FontStyle,
        ["text-anchor"] = SvgProperty.TextAnchor,
        ["dominant-baseline"] = SvgProperty.DominantBaseline,
        ["letter-spacing"] = SvgProperty.LetterSpacing,
        ["text-decoration"] = SvgProperty.TextDecoration,
        ["paint-order"] = SvgProperty.PaintOrder,
        ["shape-rendering"] = SvgProperty.ShapeRendering,
        ["image-rendering"] = SvgProperty.ImageRendering,
        ["mask"] = SvgProperty.Mask,
        ["filter"] = SvgProperty.Filter,
        ["marker-start"] = SvgProperty.MarkerStart,
        ["marker-mid"] = SvgProperty.MarkerMid,
        ["marker-end"] = SvgProperty.MarkerEnd,
        ["marker"] = SvgProperty.Marker,
    };

    private static readonly string[] Names = BuildNames();

    /// <summary>
    /// Each key lands in its value's slot; a property missing from ByName would leave its slot
    /// null.
    /// </summary>
    private static string[] BuildNames()
    {
        var names = new string[Count];
        foreach (var kv in ByName)
            names[(int)kv.Value] = kv.Key;
        return names;
    }
}

/// A declared property value: what the author wrote, unresolved. The cascade produces one
/// per node; interpretation (color keywords, currentColor, units) happens at computed-style
/// time. The string is the raw declaration — no quotes, no "!important".
internal sealed class DeclaredStyle
{
    /// <summary>
    /// A null slot means nothing was declared. Set overwrites, so the cascade gets precedence by
    /// calling it lowest origin first and letting the last write win.
    /// </summary>
    private readonly string?[] _values = new string?[SvgProperties.Count];

    public string? this[SvgProperty p] => _values[(int)p];

    public void Set(SvgProperty p, string value) => _values[(int)p] = value;

    public bool IsEmpty
    {
        get
        {
            foreach (var v in _values)
                if (v is not null)
                    return false;
            return true;
        }
    }
}
