using System.Buffers.Binary;
using JalleDor.Text.OpenType;

namespace JalleDor.Text.Tests;

public class ShapingTests
{
    private static readonly OpenTypeFace Sans = OpenTypeFace.Load(File.ReadAllBytes(Path.Combine(Fonts.Dir, "DejaVuSans.ttf")));

    [Fact]
    public void KerningNarrowsAV()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("AV".AsSpan(), Sans, 2048));
        Sans.TryGetGlyph('A', out ushort a);
        Assert.True(run.Advances[0].X < Sans.GetAdvance(a));
    }

    [Fact]
    public void OfficeUsesTheFfiLigature()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("office".AsSpan(), Sans, 16));
        Assert.Equal(4, run.Count);
        Assert.Equal(new[] { 0, 1, 4, 5 }, run.Clusters.ToArray());
    }

    [Fact]
    public void ArabicLettersTakeJoiningForms()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("\u0628\u0628\u0628".AsSpan(), Sans, 16) { RightToLeft = true });
        Assert.Equal(3, run.Glyphs.ToArray().Distinct().Count());
        ShapedRun lamAlef = OpenTypeShaper.Instance.Shape(new ShapeRequest("\u0644\u0627".AsSpan(), Sans, 16) { RightToLeft = true });
        Assert.Equal(1, lamAlef.Count);
    }

    [Fact]
    public void RightToLeftRunsComeOutInVisualOrder()
    {
        ShapedRun run = OpenTypeShaper.Instance.Shape(new ShapeRequest("שלום".AsSpan(), Sans, 16) { RightToLeft = true });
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

    [Theory]
    [InlineData(13, "decba")]
    [InlineData(14, "edcab")]
    public void MorxRearrangementReversesTheRightEnd(int verb, string expected)
    {
        // Marks the whole word, then applies the verb at its end: ABxCD gives CDxBA (13) or DCxAB (14).
        Assert.Equal(Glyphs(expected), ShapeMorx("abcde", false, 0, [0, 0, 0, 0, 1, 3, 0, 0, 0, 2], [0, 0, 1, 0x8000, 1, 0x2000, 0, verb]));
    }

    [Theory]
    [InlineData(0xA0000000u, "bcdea")]
    [InlineData(0x90000000u, "abcde")]
    public void OnlyMorxSubtablesForHorizontalTextRunOnIt(uint coverage, string expected)
    {
        // Verb 1 (Ax => xA) over the word; 0x20000000 lets a vertical subtable run on horizontal text,
        // 0x10000000 (logical order) does not.
        Assert.Equal(Glyphs(expected), ShapeMorx("abcde", false, coverage, [0, 0, 0, 0, 1, 3, 0, 0, 0, 2], [0, 0, 1, 0x8000, 1, 0x2000, 0, 1]));
    }

    [Theory]
    [InlineData(0u, "dcbae")]
    [InlineData(0x10000000u, "aedcb")]
    public void MorxSubtablesRunInLayoutOrderUnlessLogical(uint coverage, string expected)
    {
        // Verb 1 (Ax => xA) over right-to-left text: in layout order e moves after a, in logical order a
        // after e. The run comes back in visual order.
        Assert.Equal(Glyphs(expected), ShapeMorx("abcde", true, coverage, [0, 0, 0, 0, 1, 3, 0, 0, 0, 2], [0, 0, 1, 0x8000, 1, 0x2000, 0, 1]));
    }

    [Fact]
    public void MorxInsertionPutsTheCurrentGlyphsCountBeforeIt()
    {
        // Flags 0x0820: one glyph (bits 5-9) inserted before (0x0800) the current glyph, none at the mark.
        Assert.Equal(Glyphs("zb"), ShapeMorx("b", false, 5, [0, 0, 0, 0, 1], [0, 0, 0xFFFF, 0xFFFF, 0, 0x0820, 0, 0xFFFF], Glyphs("z")[0]));
    }

    [Fact]
    public void MorxContextualLookupOffsetsCountFromTheSubstitutionTable()
    {
        // Lookup 0 sits right after the one-offset array (offset 4) and maps a to z; every current glyph uses it.
        ushort[] az = Glyphs("az");
        Assert.Equal(Glyphs("zbz"), ShapeMorx("aba", false, 1, [0, 0, 0, 0, 1], [0, 0, 0xFFFF, 0xFFFF, 0, 0, 0xFFFF, 0], 0, 4, 8, az[0], 1, az[1]));
    }

    private static ushort[] Glyphs(string s) => s.Select(c => Sans.TryGetGlyph(c, out ushort g) ? g : (ushort)0).ToArray();

    /// <summary>Shapes text with DejaVu Sans whose GSUB bytes are swapped for a one-subtable 'morx' table.
    /// Letters a-z are class 4, state rows hold classes 0-4, and the fifth header word points at extra.</summary>
    private static ushort[] ShapeMorx(string text, bool rtl, uint coverage, int[] states, int[] entries, params int[] extra)
    {
        Sans.TryGetGlyph('a', out ushort a);
        int e = 78 + states.Length * 2;
        int[] body = [0, 5, 0, 20, 0, 78, 0, e, 0, e + entries.Length * 2, 8, a, 26, .. Enumerable.Repeat(4, 26), .. states, .. entries, .. extra];
        int n = 12 + body.Length * 2;
        int[] words = [2, 0, 0, 1, 0, 1, 0, 16 + n, 0, 0, 0, 1, 0, n, (int)(coverage >> 16), (int)(coverage & 0xFFFF), 0, 1, .. body];
        byte[] font = File.ReadAllBytes(Path.Combine(Fonts.Dir, "DejaVuSans.ttf"));
        int dir = 12;
        while (BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(dir)) != 0x47535542) // 'GSUB'
            dir += 16;
        BinaryPrimitives.WriteUInt32BigEndian(font.AsSpan(dir), 0x6D6F7278); // 'morx'
        int at = (int)BinaryPrimitives.ReadUInt32BigEndian(font.AsSpan(dir + 8));
        for (int i = 0; i < words.Length; i++)
            BinaryPrimitives.WriteUInt16BigEndian(font.AsSpan(at + i * 2), (ushort)words[i]);
        return OpenTypeShaper.Instance.Shape(new ShapeRequest(text.AsSpan(), OpenTypeFace.Load(font), 16) { RightToLeft = rtl }).Glyphs.ToArray();
    }
}
