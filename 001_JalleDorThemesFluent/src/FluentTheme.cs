/*
 * Supplies the Fluent stylesheet and turns theme features on or off through attribute overrides on
 * a host's root element. The sheet is parsed from an embedded resource on first access and shared
 * after that. SetVariant and SetCompact only write or remove root attributes and never touch the
 * sheet.
 */
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.UI;

namespace JalleDor.Themes.Fluent;

public static class FluentTheme
{
    /// <summary>
    /// Internal so the host extension can mark the root as opted in.
    /// </summary>
    internal const string OptInAttribute = "data-aw-fluent";
    private const string ThemeAttribute = "data-theme";
    private const string CompactAttribute = "data-aw-compact";
    private const string ResourceName = "JalleDor.Themes.Fluent.Styles.fluent.css";

    /// <summary>
    /// Lazy's default thread-safe mode runs LoadStyleSheet once and caches its result, including
    /// any exception it throws.
    /// </summary>
    private static readonly Lazy<StyleSheet> s_styleSheet = new(LoadStyleSheet);

    /// <summary>The cached Fluent stylesheet, parsed from the embedded resource on first use.</summary>
    public static StyleSheet StyleSheet => s_styleSheet.Value;

    /// <summary>Sets or removes the Fluent variant attribute on the root element.</summary>
    public static void SetVariant(UIRoot root, FluentThemeVariant variant)
    {
        if (root is null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        // System maps to null, which removes the theme attribute instead of setting a value.
        var value = variant switch
        {
            FluentThemeVariant.System => null,
            FluentThemeVariant.Light => "light",
            FluentThemeVariant.Dark => "dark",
            FluentThemeVariant.HighContrast => "high-contrast",
            _ => throw new ArgumentOutOfRangeException(nameof(variant)),
        };
        root.RootElement.SetAttributeOverride(ThemeAttribute, value);
    }

    /// <summary>Sets or removes root-scoped Fluent compact density.</summary>
    public static void SetCompact(UIRoot root, bool compact)
    {
        if (root is null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        // Compact density is a presence flag: an empty value sets the bare attribute, and null
        // removes it.
        root.RootElement.SetAttributeOverride(CompactAttribute, compact ? string.Empty : null);
    }

    private static StyleSheet LoadStyleSheet()
    {
        // A missing resource fails here with the resource name in the message.
        using var source = typeof(FluentTheme).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Missing embedded Fluent stylesheet: " + ResourceName);
        using var reader = new StreamReader(source);
        return StyleSheet.Parse(reader.ReadToEnd(), "JalleDor.Themes.Fluent/Styles/fluent.css");
    }
}
