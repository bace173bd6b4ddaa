/*
 * Choices for FluentTheme.SetVariant; System removes the theme attribute.
 */
namespace JalleDor.Themes.Fluent;

public enum FluentThemeVariant
{
    System,
    Light,
    Dark,
    HighContrast,
}
