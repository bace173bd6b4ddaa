using System;
using JalleDor.Text.OpenType.Layout.Model;
using JalleDor.Text.OpenType.Model;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>
/// Glyph classes, mark attachment classes and mark glyph sets. Only major version 1 is accepted; offsets past the end of the table are treated as absent.
/// </summary>
internal sealed partial class GdefTable
{
    /// <summary>
    /// The same values as GlyphProps.BaseGlyph, Ligature and Mark.
    /// </summary>
    private const ushort GlyphPropsBase = 2;
    private const ushort GlyphPropsLigature = 4;
    private const ushort GlyphPropsMark = 8;

    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _glyphClassDef;
    private readonly int _markAttachClassDef;
    private readonly int _markGlyphSets;

    private GdefTable(ReadOnlyMemory<byte> data)
    {
        _data = data;
        ReadOnlySpan<byte> s = data.Span;
        ushort majorVersion = Be.U16(s, 0);
        int minorVersion = Be.U16(s, 2);
        if (majorVersion != 1) throw new InvalidFontException("Unsupported GDEF version.");
        _glyphClassDef = Be.U16(s, 4);
        _markAttachClassDef = Be.U16(s, 10);
        // The mark glyph sets offset exists only from minor version 2, which makes the header 14
        // bytes long.
        _markGlyphSets = minorVersion >= 2 && s.Length >= 14
            ? Be.U16(s, 12)
            : 0;
        // A zero offset means "absent" to every reader below, so an out-of-range offset is folded
        // into it.
        if (_glyphClassDef >= s.Length) _glyphClassDef = 0;
        if (_markAttachClassDef >= s.Length) _markAttachClassDef = 0;
        if (_markGlyphSets >= s.Length) _markGlyphSets = 0;
    }

    public static GdefTable Parse(ReadOnlyMemory<byte> data)
        => new GdefTable(data);

    public bool HasGlyphClasses => _glyphClassDef != 0;

    public bool MarkSetCovers(int set, int glyph)
    {
        if (_markGlyphSets == 0) return false;
        // Malformed set data answers "not covered" instead of failing the lookup that asked.
        try
        {
            return MarkSetCoversCore(set, glyph);
        }
        catch (InvalidFontException)
        {
            return false;
        }
    }
}

internal sealed partial class GdefTable
{
    /// <summary>
    /// Glyph properties from the glyph class: base 2, ligature 4, mark 8 with the mark attachment
    /// class in the high byte; 0 for unclassified glyphs.
    /// </summary>
    public ushort GetGlyphProps(int glyph)
    {
        var s = _data.Span;
        switch (Ot.ClassOf(s, _glyphClassDef, glyph))
        {
            case 1: return GlyphPropsBase;
            case 2: return GlyphPropsLigature;
            case 3: return (ushort) (GlyphPropsMark | (Ot.ClassOf(s, _markAttachClassDef, glyph) << 8));
            default: return 0;
        }
    }

    private bool MarkSetCoversCore(int set, int glyph)
    {
        var s = _data.Span;
        int count = Be.U16(s, _markGlyphSets + 2);
        if ((uint) set >= (uint) count) return false;
        int cov = _markGlyphSets + (int) Be.U32(s, _markGlyphSets + 4 + set * 4);
        return Ot.Coverage(s, cov, glyph) >= 0;
    }
}
