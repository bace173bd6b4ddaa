using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;

namespace JalleDor.Text.Tests;

public class FontTests
{
    [Fact]
    public void MatchPicksTheBoldFaceOfTheSystemFamily()
    {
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
        fonts.MissingGlyph += (cp, _) => missing = cp;
        Assert.NotNull(fonts.Fallback('A', new FontQuery("DejaVu Sans"), null));
        Assert.Null(fonts.Fallback(0x10FFFD, new FontQuery("DejaVu Sans"), null));
        Assert.Equal(0x10FFFD, missing);
    }

    [Fact]
    public void FaceGivesMetricsCmapKerningAndOutlines()
    {
        OpenTypeFace face = OpenTypeFace.Load(File.ReadAllBytes(Path.Combine(Fonts.Dir, "DejaVuSans.ttf")));
        Assert.Equal(2048, face.Metrics.UnitsPerEm);
        Assert.True(face.TryGetGlyph('A', out ushort a));
        Assert.True(face.TryGetGlyph('V', out ushort v));
        Assert.True(face.GetAdvance(a) > 0);
        Assert.True(face.GetKerning(a, v) < 0);
        Assert.True(face.TryGetGlyphBounds(a, out Rect bounds) && bounds.Height > 1000);
        var path = new PathBuilder();
        Assert.True(face.GetOutline(a, default, path));
    }
}
