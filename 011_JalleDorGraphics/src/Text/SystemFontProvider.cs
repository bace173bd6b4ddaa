/*
 * Base for sources of installed font files; it has no default family and no fallbacks unless
 * overridden, and the shared Empty instance lists no files.
 */
namespace JalleDor.Graphics.Text;

public abstract class SystemFontProvider
{
    public static SystemFontProvider Empty { get; } = new EmptySystemFontProvider();

    public abstract IReadOnlyList<string> FontFiles { get; }

    public virtual string? DefaultFamilyName => null;

    public virtual IReadOnlyList<string> GetFallbackFamilies(int codePoint, string? locale)
        => Array.Empty<string>();

    private sealed class EmptySystemFontProvider : SystemFontProvider
    {
        public override IReadOnlyList<string> FontFiles => Array.Empty<string>();
    }
}
