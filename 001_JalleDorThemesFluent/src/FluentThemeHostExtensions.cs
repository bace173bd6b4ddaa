/*
 * Registers the shared Fluent stylesheet with a host at most once and marks the root element as
 * opted in, returning the host for chaining.
 */
using JalleDor.Css;
using JalleDor.UI;

namespace JalleDor.Themes.Fluent;

public static class FluentThemeHostExtensions
{
    public static UIHost UseFluentTheme(this UIHost host)
    {
        if (host is null)
        {
            throw new ArgumentNullException(nameof(host));
        }

        var sheet = FluentTheme.StyleSheet;
        // The reference check keeps repeated calls from adding the sheet twice, but the opt-in
        // attribute is still set.
        foreach (var existing in host.Pipeline.StyleEngine.StyleSheets)
        {
            if (ReferenceEquals(existing.Sheet, sheet))
            {
                host.Root.RootElement.SetAttributeOverride(FluentTheme.OptInAttribute, string.Empty);
                return host;
            }
        }

        host.AddStyleSheet(sheet);
        host.Root.RootElement.SetAttributeOverride(FluentTheme.OptInAttribute, string.Empty);
        return host;
    }
}
