namespace JalleDor.Tailwind;

/// <summary>A @source declaration found in a stylesheet.</summary>
public sealed class TailwindSource
{
    /// <summary>
    /// Created only inside the library. Pattern is relative to BaseDirectory.
    /// </summary>
    internal TailwindSource(string baseDirectory, string pattern, bool negated)
    {
        this.BaseDirectory = baseDirectory;
        this.Pattern = pattern;
        this.Negated = negated;
    }

    /// <summary>Gets the directory the pattern is relative to.</summary>
    public string BaseDirectory { get; }

    /// <summary>Gets the source pattern.</summary>
    public string Pattern { get; }

    /// <summary>Gets whether the source is negated.</summary>
    public bool Negated { get; }
}
