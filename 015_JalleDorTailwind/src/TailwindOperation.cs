using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Compilation;

namespace JalleDor.Tailwind;

/// <summary>Configurable Tailwind CSS compilation options.</summary>
public sealed class TailwindOptions
{
    /// <summary>Gets or sets host-provided CSS dependency resolution.</summary>
    public StylesheetResolver? Resolver { get; set; }

    /// <summary>Gets or sets the BaseDirectory value.</summary>
    public string? BaseDirectory { get; set; }

    /// <summary>Gets or sets the Preflight value.</summary>
    public PreflightKind Preflight { get; set; }

    /// <summary>Gets or sets whether output should be minified.</summary>
    public bool Minify { get; set; }

    /// <summary>Gets or sets the generated theme root selector.</summary>
    public string ThemeRootSelector { get; set; } = ":root, :host";
}

/// <summary>A stylesheet returned by a StylesheetResolver.</summary>
public sealed class ResolvedStylesheet
{
    /// <summary>Initializes a ResolvedStylesheet instance.</summary>
    public ResolvedStylesheet(string content, string? baseDirectory = null)
    {
        // Both values are stored unchecked. A null baseDirectory stays null.
        Content = content;
        BaseDirectory = baseDirectory;
    }

    /// <summary>Gets the stylesheet content.</summary>
    public string Content { get; }

    /// <summary>Gets the BaseDirectory value.</summary>
    public string? BaseDirectory { get; }
}

/// <summary>Cross-platform CSS dependency resolver abstraction.</summary>
public abstract class StylesheetResolver
{
    /// <summary>Resolves an @import identifier against the containing stylesheet directory.</summary>
    public abstract ResolvedStylesheet? Resolve(string id, string baseDirectory);
}
