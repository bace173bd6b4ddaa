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
