using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Internal;
using JalleDor.Tailwind.Theming;

namespace JalleDor.Tailwind.Compilation;

/// <summary>The color functions ported from utilities.ts.</summary>
internal static class Colors
{
    private static readonly string[] s_opacity = new[] { "--opacity" };

    /// <summary>
    /// withAlpha: wraps a color in color-mix so `-X/40` composes as a color-mix opacity. A numeric
    /// opacity is converted to a percentage first.
    /// </summary>
    public static string WithAlpha(string value, string? alpha)
    {
        if (alpha == null) return value;

        /* Convert e.g. 0.5 -> `50%`, because `0.5% transparent` in color-mix is invalid. */
        double n = Js.Number(alpha);
        // `0.5` becomes `50%` and `1` becomes `100%`. A non-numeric alpha (NaN) is kept as
        // written.
        if (!double.IsNaN(n)) alpha = Js.NumberToString(n * 100) + "%";

        // The check is a plain string comparison on the converted alpha.
        return alpha == "100%" ? value /* No need to color-mix `red 100%, transparent` */
            : $"color-mix(in oklab, {value} {alpha}, transparent)";
    }

    /// <summary>replaceAlpha: replaces the alpha of a color.</summary>
    public static string ReplaceAlpha(string value, string alpha) =>
        Js.Number(alpha) is var n && !double.IsNaN(n)
            ? $"oklab(from {value} l a b / {Js.NumberToString(n * 100)}%)"
            : $"oklab(from {value} l a b / {alpha})";

    /// <summary>asColor: applies the modifier as opacity — an arbitrary modifier as-is, a theme
    /// `--opacity` value, or a multiple-of-quarter number as a percentage.</summary>
    public static string? AsColor(string value, CandidateModifier? modifier, Theme theme)
    {
        if (modifier == null) return value;
        /* Explicit modifiers: `text-red-500/[50%]`. */
        if (modifier.IsArbitrary) return WithAlpha(value, modifier.Value);

        // A theme `--opacity` entry takes priority over reading the modifier as a number.
        string? opacity = theme.Resolve(modifier.Value, s_opacity);
        if (opacity != null) return WithAlpha(value, opacity);
        // `/50` gives `50%`, while `/12.3` is not a multiple of 0.25 and yields null.
        if (!Js.IsMultipleOfQuarter(modifier.Value)) return null;
        return WithAlpha(value, modifier.Value + "%");
    }

    /// <summary>
    /// ResolveThemeColor: named colors (inherit/transparent/current) or theme colors, with the
    /// candidate modifier applied as opacity.
    /// </summary>
    public static string? ResolveThemeColor(Candidate candidate, Theme theme, string[] themeKeys)
    {
        // These keywords are matched before the theme lookup, so theme keys with the same names
        // are never consulted for them.
        string? color = candidate.Value.Value switch
        {
            "inherit" => "inherit",
            "transparent" => "transparent",
            /* Special-case, this doesn't exist as a real value. */
            "current" => "currentcolor",
            _ => theme.Resolve(candidate.Value.Value, themeKeys),
        };

        /* Apply the candidate modifier as well. */
        return color == null ? null : AsColor(color, candidate.Modifier, theme);
    }
}
