/*
 * Tests font lookup and the data read from a single face. It covers matching a family and weight
 * to a face, and fallback across registered files with a MissingGlyph report. It also covers the
 * metrics, cmap, kerning and outlines read from a loaded file, and the advances of a variable face
 * set through WithVariations. Tests either go through the collection from Fonts.Create or load
 * file bytes under Fonts.Dir straight into OpenTypeFace.
 */
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;

namespace JalleDor.Text.Tests;

public class FontTests
{
    [Fact]
    public void MatchPicksTheBoldFaceOfTheSystemFamily()
    {
        // Asking for weight 700 must resolve to the Bold face, shown both by its full name and by
        // the weight in its descriptor.
        FontFace face = Fonts.Create().Match(new FontQuery("DejaVu Sans", new FontWeight(700)));
        var file = Assert.IsType<OpenTypeFace>(face);
        Assert.Equal("DejaVu Sans Bold", file.Names.FullName);
        Assert.Equal(700, face.Descriptor.Weight.Value);
    }

    [Fact]
    public void FallbackRaisesMissingGlyphWhenNoFaceHasTheCodePoint()
    {
        var fonts = new FontCollection();
        fonts.RegisterFile(Path.Combine(Fonts.Dir, "DejaVuSans.ttf"));
        int missing = -1;
        // The handler keeps the last reported code point, so it stays -1 unless a fallback lookup
        // fails.
        fonts.MissingGlyph += (cp, _) => missing = cp;
        Assert.NotNull(fonts.Fallback('A', new FontQuery("DejaVu Sans"), null));
        // Only DejaVuSans.ttf is registered, so for 0x10FFFD Fallback finds no face, returns null
        // and raises MissingGlyph with that code point.
        Assert.Null(fonts.Fallback(0x10FFFD, new FontQuery("DejaVu Sans"), null));
        Assert.Equal(0x10FFFD, missing);
    }

    [Fact]
    public void FaceGivesMetricsCmapKerningAndOutlines()
    {
        OpenTypeFace face = OpenTypeFace.Load(File.ReadAllBytes(Path.Combine(Fonts.Dir, "DejaVuSans.ttf")));
        // Advances and bounds below are in these font units, so bounds taller than 1000 mean an
        // "A" of about half the em or more.
        Assert.Equal(2048, face.Metrics.UnitsPerEm);
        Assert.True(face.TryGetGlyph('A', out ushort a));
        Assert.True(face.TryGetGlyph('V', out ushort v));
        Assert.True(face.GetAdvance(a) > 0);
        // A negative pair value for A followed by V means the pair is drawn closer together.
        Assert.True(face.GetKerning(a, v) < 0);
        Assert.True(face.TryGetGlyphBounds(a, out Rect bounds) && bounds.Height > 1000);
        var path = new PathBuilder();
        Assert.True(face.GetOutline(a, default, path));
    }

    // A TrueType variable font with a wght axis (100-400-900): at wght 900 the gvar phantom
    // deltas widen "A" from 600 to 800 and the outline-less space from 250 to 350.
    const string VariableFont =
        "AAEAAAAMAIAAAwBAT1MvMkEXQWgAAAFIAAAAYGNtYXAAdQBbAAABtAAAADxmdmFyfPFpkgAAAtwAAAAkZ2x5Zk0WZIAAAAH4AAAA" +
        "MGd2YXIJ6a9iAAADAAAAAEBoZWFkL5fNNAAAAMwAAAA2aGhlYQUWAfgAAAEEAAAAJGhtdHgFqgAAAAABqAAAAAxsb2NhABgAJAAA" +
        "AfAAAAAIbWF4cAAFAAYAAAEoAAAAIG5hbWUivfyBAAACKAAAAIpwb3N0ACkAAwAAArQAAAAoAAEAAAABAADx9rtZXw889QADA+gA" +
        "AAAA50bEzAAAAADnRsTMAAAAAAH0ArwAAAADAAIAAAAAAAAAAQAAAyD/OAAAAlgAAABkAfQAAQAAAAAAAAAAAAAAAAAAAAMAAQAA" +
        "AAMABAABAAAAAAACAAAAAAAAAAAAAAAAAAAAAAADAeMBkAAFAAQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAEA" +
        "AAAAAAAAAAAAAAA/Pz8/AAAAIABBAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAACAAAAJYAAACWAAAAPoAAAAAAAIAAAADAAAAFAAD" +
        "AAEAAAAUAAQAKAAAAAYABAABAAIAIABB//8AAAAgAEH////i/8AAAQAAAAAAAAAAAAwAGAAYAAEAAAAAAfQCvAADAAAxESERAfQC" +
        "vP1EAAEAAAAAAfQCvAADAAAxESERAfQCvP1EAAAABgBOAAEAAAAAAAEABwAAAAEAAAAAAAIABwAHAAEAAAAAAQAABgAOAAMAAQQJ" +
        "AAEADgAUAAMAAQQJAAIADgAiAAMAAQQJAQAADAAwVmFyVGVzdFJlZ3VsYXJXZWlnaHQAVgBhAHIAVABlAHMAdABSAGUAZwB1AGwA" +
        "YQByAFcAZQBpAGcAaAB0AAAAAgAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAADAAAAJAADAAEAAAAQAAIAAQAUAAAACHdn" +
        "aHQAZAAAAZAAAAOEAAAAAAEAAAEAAAABAAEAAAAcAAMAAAAAAB4AAAAAAAoAEUAAgAEACAAKAAAAgQJkZABAAMiBhwCAAQAIAAUA" +
        "AACAAGSBgw==";

    [Fact]
    public void VariedFaceTakesItsAdvancesFromTheVariation()
    {
        OpenTypeFace face = OpenTypeFace.Load(Convert.FromBase64String(VariableFont));
        // Glyph ids looked up on the base face are used on the varied face too, and the base face
        // keeps its default advance of 600.
        FontFace heavy = face.WithVariations(new FontVariation(new[] { new VariationSetting(0x77676874u, 900) }));
        Assert.True(face.TryGetGlyph('A', out ushort a));
        Assert.True(face.TryGetGlyph(' ', out ushort space));
        Assert.Equal(600, face.GetAdvance(a));
        Assert.Equal(800, heavy.GetAdvance(a));
        // The space checks that the variation reaches a glyph with no contours as well.
        Assert.Equal(350, heavy.GetAdvance(space));
    }
}
