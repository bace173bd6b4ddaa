/*
 * Runs OpenTypeShaper over short strings against DejaVu Sans, loaded once into a static face. Each
 * test builds a ShapeRequest from text, face and size, then inspects the glyphs, advances or
 * clusters of the returned ShapedRun.
 */
using JalleDor.Text.OpenType;

namespace JalleDor.Text.Tests;

public class ShapingTests
{
    private static readonly OpenTypeFace Sans = OpenTypeFace.Load(File.ReadAllBytes(Path.Combine(Fonts.Dir, "DejaVuSans.ttf")));

    [Fact]
    public void KerningNarrowsAV()
    {
        // The size of 2048 equals the face's units per em, so the kerned advance is on the same
        // scale as GetAdvance.
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("AV".AsSpan(), Sans, 2048));
        Sans.TryGetGlyph('A', out ushort a);
        Assert.True(run.Advances[0].X < Sans.GetAdvance(a));
    }

    [Fact]
    public void OfficeUsesTheFfiLigature()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("office".AsSpan(), Sans, 16));
        // The result is o, the ffi ligature, c and e: four glyphs whose clusters are the offsets
        // where each starts, 0, 1, 4 and 5.
        Assert.Equal(4, run.Count);
        Assert.Equal(new[] { 0, 1, 4, 5 }, run.Clusters.ToArray());
    }

    [Fact]
    public void ArabicLettersTakeJoiningForms()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("\u0628\u0628\u0628".AsSpan(), Sans, 16) { RightToLeft = true });
        // The same letter in three positions takes three distinct joining forms, and so three
        // different glyph ids.
        Assert.Equal(3, run.Glyphs.ToArray().Distinct().Count());
        ShapedRun lamAlef = OpenTypeShaper.Instance.Shape(new ShapeRequest("\u0644\u0627".AsSpan(), Sans, 16) { RightToLeft = true });
        // Lam followed by alef becomes a single ligature glyph.
        Assert.Equal(1, lamAlef.Count);
    }

    [Fact]
    public void RightToLeftRunsComeOutInVisualOrder()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("שלום".AsSpan(), Sans, 16) { RightToLeft = true });
        // The four letters come out last-first, so the clusters run 3, 2, 1, 0.
        Assert.Equal(new[] { 3, 2, 1, 0 }, run.Clusters.ToArray());
    }

    [Fact]
    public void ATabIsShapedAsASpace()
    {
        // DejaVu maps no glyph to U+0009, so a tab shaped as itself would draw the missing-glyph box.
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("\t".AsSpan(), Sans, 16));
        Sans.TryGetGlyph(' ', out ushort space);
        Assert.Equal(space, run.Glyphs[0]);
    }
}
