using JalleDor.Graphics.Text;
using System.Collections.Generic;

namespace JalleDor.Text.Testing;

/// <summary>
/// A text engine for tests: a private collection holding only a <see cref="BoxFontFace"/> "Ahem" that answers every generic family, over <see cref="BasicTextShaper"/> unless another shaper is given.
/// </summary>
public sealed class TestTextEngine : TextEngine
{
    /// <summary>
    /// Shared by every instance as the default family list.
    /// </summary>
    private static readonly string[] s_families = new[] { "Ahem" };

    /// <summary>
    /// shapeCacheEntries is passed straight to the base engine.
    /// </summary>
    public TestTextEngine(TextShaper? shaper = null, int shapeCacheEntries = 16384)
        : base(shapeCacheEntries)
    {
        Shaper = shaper ?? BasicTextShaper.Instance;
        Face = new BoxFontFace();
        Collection = new FontCollection();
        Collection.Register(Face);
        // Every generic family resolves to "Ahem", the default family name of BoxFontFace, so no
        // style reaches any other font.
        foreach (string generic in new[]
        {
            "sans-serif",
            "serif",
            "monospace",
            "system-ui",
            "cursive",
            "fantasy",
        })
            Collection.SetGenericFamily(generic, new[] { "Ahem" });
    }

    public BoxFontFace Face { get; }

    public FontCollection Collection { get; }

    public override FontManager Fonts => Collection;

    public override TextShaper Shaper { get; }

    public override IReadOnlyList<string> DefaultFontFamilies => s_families;
}
