using System;
using JalleDor.Css.Values;

namespace JalleDor.Css.Cascade;

/// <summary>
/// The property set the cascade keeps for a list item's marker:
/// an explicit list, plus the font-*, animation-* and transition-*
/// families and the -webkit-font-smoothing and -moz-osx-font-smoothing
/// properties.
/// </summary>
internal static class MarkerProperties
{
    /// <summary>
    /// Built once when the class is initialized, and indexed by property id.
    /// </summary>
    private static readonly bool[] s_allowed = Build();

    /// <summary>
    /// True for the fixed list plus the font-*, animation-*, transition-* and
    /// -webkit/-moz-font-smoothing families.
    /// </summary>
    public static bool Applies(CssPropertyId id)
        => (ushort)id < s_allowed.Length && s_allowed[(int)(ushort)id];

    private static bool[] Build()
    {
        // Indexes CssProperties.All by the CssPropertyId value, so that list's order must match
        // the ids. Ids at or past the table's length are never allowed.
        bool[] allowed = new bool[237];
        for (int i = 0; i < allowed.Length; i++)
        {
            string name = CssProperties.All[i].Name;
            // Prefix tests are ordinal. -webkit-font-smoothing and -moz-osx-font-smoothing do not
            // start with font-, so they are listed by name.
            allowed[i] = name.StartsWith("font-", StringComparison.Ordinal)
                || name.StartsWith("animation-", StringComparison.Ordinal)
                || name.StartsWith("transition-", StringComparison.Ordinal)
                || name is "color" or "content" or "direction" or "white-space"
                    or "text-shadow" or "line-height" or "text-wrap-mode"
                    or "letter-spacing" or "text-transform" or "word-spacing"
                    or "-webkit-font-smoothing" or "-moz-osx-font-smoothing";
        }
        return allowed;
    }
}
