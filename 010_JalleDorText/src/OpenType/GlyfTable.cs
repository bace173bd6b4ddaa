/*
 * Reads TrueType outlines from the glyf bytes, using loca to find each glyph's byte range, and
 * appends their points, on-curve flags and contour ends to a GlyphOutline. Decode clears the
 * outline and starts a recursion through DecodeInto, which sends simple glyphs to DecodeSimple and
 * composites to DecodeComposite. DecodeComposite decodes each component into a scratch outline,
 * then copies it into the parent, transformed and offset. When a GvarTable and coordinates are
 * given, deltas are added to points or component offsets, and the phantom point deltas set
 * AdvanceDelta.
 */
using System.Numerics;

namespace JalleDor.Text.OpenType;

/// <summary>
/// 'glyf' + 'loca' — TrueType outlines: simple glyphs, composites (with scaled and point-matched
/// components) and, with 'gvar', variation deltas.
/// </summary>
internal sealed class GlyfTable
{
    /// <summary>
    /// Deepest nesting allowed. The top glyph is depth 0, so a component chain that reaches depth
    /// 17 throws instead of recursing without end. This includes a glyph that lists itself as a
    /// component.
    /// </summary>
    private const int MaxCompositeDepth = 16;

    private readonly ReadOnlyMemory<byte> _loca;
    private readonly ReadOnlyMemory<byte> _glyf;
    /// <summary>
    /// True when loca holds 32-bit byte offsets; false when it holds 16-bit values that are half
    /// the byte offset.
    /// </summary>
    private readonly bool _longLoca;
    private readonly int _numGlyphs;

    public GlyfTable(ReadOnlyMemory<byte> loca, ReadOnlyMemory<byte> glyf, bool longLoca, int numGlyphs)
    {
        _loca = loca;
        _glyf = glyf;
        _longLoca = longLoca;
        _numGlyphs = numGlyphs;
    }

    /// <summary>The bytes of <paramref name="glyph"/>; empty for a glyph without outline.</summary>
    private ReadOnlySpan<byte> GlyphData(int glyph)
    {
        // The unsigned cast rejects negative ids in the same test. Glyph i's range runs from loca
        // entry i to entry i+1, so loca needs numGlyphs + 1 entries.
        if ((uint) glyph >= (uint) _numGlyphs)
            throw new InvalidFontException($"Glyph {glyph} is out of range.");
        ReadOnlySpan<byte> loca = _loca.Span;
        int start, end;
        if (_longLoca)
        {
            start = (int) Be.U32(loca, glyph * 4);
            end = (int) Be.U32(loca, glyph * 4 + 4);
        }
        else
        {
            // Short entries store the offset divided by two: a stored 0x0010 is byte 32.
            start = Be.U16(loca, glyph * 2) * 2;
            end = Be.U16(loca, glyph * 2 + 2) * 2;
        }
        // Equal offsets mark a glyph with no outline; a decreasing pair is treated the same way
        // rather than throwing.
        if (end <= start)
            return ReadOnlySpan<byte>.Empty;
        return Be.Slice(_glyf.Span, start, end - start);
    }

    public bool TryGetBounds(int glyph, out short xMin, out short yMin, out short xMax, out short yMax)
    {
        ReadOnlySpan<byte> g = GlyphData(glyph);
        // The 10-byte header is the contour count followed by xMin, yMin, xMax and yMax; a shorter
        // or empty glyph reports false with zero bounds.
        if (g.Length < 10)
        {
            xMin = yMin = xMax = yMax = 0;
            return false;
        }
        xMin = Be.I16(g, 2);
        yMin = Be.I16(g, 4);
        xMax = Be.I16(g, 6);
        yMax = Be.I16(g, 8);
        return true;
    }

    public void Decode(int glyph, GlyphOutline outline) => Decode(glyph, outline, null, ReadOnlySpan<float>.Empty);

    /// <summary>Decodes <paramref name="glyph"/> into <paramref name="outline"/>, applying gvar deltas at <paramref name="coords"/>.</summary>
    public void Decode(int glyph, GlyphOutline outline, GvarTable? gvar, ReadOnlySpan<float> coords)
    {
        outline.Clear();
        // The coordinates are copied once into an array that every recursive call for components
        // shares.
        DecodeInto(glyph, outline, gvar, coords.ToArray(), 0);
    }

    private void DecodeInto(int glyph, GlyphOutline outline, GvarTable? gvar, float[] coords, int depth)
    {
        if (depth > MaxCompositeDepth)
            throw new InvalidFontException("Composite glyphs are nested too deeply.");
        ReadOnlySpan<byte> g = GlyphData(glyph);
        if (g.Length == 0)
        {
            // A glyph without outline (a space) still has the 4 phantom points, which vary its advance.
            Span<Vector2> phantoms = stackalloc Vector2[4];
            // With no points, the four phantom points are the only entries. Their original
            // positions are zeros and phantoms receives their deltas; the X difference between the
            // second and first phantom is the advance change.
            if (gvar is not null && coords.Length > 0 && gvar.TryGetDeltas(glyph, coords, stackalloc Vector2[4], ReadOnlySpan<int>.Empty, phantoms))
                outline.AdvanceDelta = phantoms[1].X - phantoms[0].X;
            return;
        }
        if (g.Length < 10)
            throw new InvalidFontException("Glyph header is truncated.");
        short contours = Be.I16(g, 0);
        // A non-negative count means a simple glyph; a negative count marks a composite.
        if (contours >= 0)
            DecodeSimple(glyph, g, contours, outline, gvar, coords);
        else
            DecodeComposite(glyph, g, outline, gvar, coords, depth);
    }

    private void DecodeSimple(int glyph, ReadOnlySpan<byte> g, int contours, GlyphOutline outline, GvarTable? gvar, float[] coords)
    {
        // Points are appended after any already in the outline, so contour ends are shifted by
        // this base.
        int first = outline.PointCount;
        int p = 10;
        int pointCount = 0;
        var ends = new int[contours];
        for (int c = 0; c < contours; c++)
        {
            int end = Be.U16(g, p + c * 2);
            if (c > 0 && end < ends[c - 1])
                throw new InvalidFontException("Contour end points are not increasing.");
            ends[c] = end;
            // Contour ends are inclusive indices, so the last end plus one is the point count;
            // with zero contours, no flags or coordinates are read below.
            pointCount = end + 1;
        }
        p += contours * 2;
        int instructionLength = Be.U16(g, p);
        // Instructions are skipped; the flags start right after them.
        p += 2 + instructionLength;

        var flags = new byte[pointCount];
        for (int i = 0; i < pointCount;)
        {
            byte f = Be.U8(g, p++);
            flags[i++] = f;
            // Flag bit 3 means the next byte repeats this flag that many more times. The run is
            // cut off at pointCount, so it cannot overfill the array.
            if ((f & 8) != 0)
            {
                int repeat = Be.U8(g, p++);
                for (int r = 0; r < repeat && i < pointCount; r++)
                    flags[i++] = f;
            }
        }

        var points = new Vector2[pointCount];
        int v = 0;
        for (int i = 0; i < pointCount; i++)
        {
            byte f = flags[i];
            // Coordinates are stored as differences from the previous point, starting at 0. With
            // bit 1 set, one unsigned byte follows, positive when bit 4 is set, so flag 0x12 with
            // byte 5 adds 5. With bit 1 clear and bit 4 set, the value repeats the previous one.
            // With both clear, a signed 16-bit difference follows.
            if ((f & 2) != 0) { int d = Be.U8(g, p++); v += (f & 16) != 0 ? d : -d; }
            else if ((f & 16) == 0) { v += Be.I16(g, p); p += 2; }
            points[i].X = v;
        }
        v = 0;
        for (int i = 0; i < pointCount; i++)
        {
            byte f = flags[i];
            // Y is read the same way, using bits 2 and 5.
            if ((f & 4) != 0) { int d = Be.U8(g, p++); v += (f & 32) != 0 ? d : -d; }
            else if ((f & 32) == 0) { v += Be.I16(g, p); p += 2; }
            points[i].Y = v;
        }

        if (gvar is not null && coords.Length > 0)
        {
            // Deltas cover every point plus four phantom points at the end, whose originals stay
            // zero. Passing ends lets gvar interpolate the points a tuple leaves out.
            var deltas = new Vector2[pointCount + 4];
            var withPhantoms = new Vector2[pointCount + 4];
            points.CopyTo(withPhantoms, 0);
            if (gvar.TryGetDeltas(glyph, coords, withPhantoms, ends, deltas))
            {
                for (int i = 0; i < pointCount; i++)
                    points[i] += deltas[i];
                // Phantom points pointCount and pointCount+1 bound the advance, so the difference
                // of their X deltas is the advance change.
                outline.AdvanceDelta = deltas[pointCount + 1].X - deltas[pointCount].X;
            }
        }

        for (int i = 0; i < pointCount; i++)
        {
            outline.Points.Add(points[i]);
            outline.OnCurve.Add((flags[i] & 1) != 0);
        }
        foreach (int end in ends)
            outline.ContourEnds.Add(first + end);
    }

    private void DecodeComposite(int glyph, ReadOnlySpan<byte> g, GlyphOutline outline, GvarTable? gvar, float[] coords, int depth)
    {
        // Component offsets move with the gvar deltas: one delta per component, then the phantoms.
        int count = 0;
        // All components are parsed first, so the gvar deltas for their offsets can be fetched
        // before any child is decoded.
        var components = new List<(int Flags, int Glyph, int A1, int A2, Matrix3x2 M)>();
        int p = 10;
        int flags;
        do
        {
            flags = Be.U16(g, p);
            int child = Be.U16(g, p + 2);
            p += 4;
            int a1, a2;
            // Bit 0 selects 16-bit arguments over 8-bit ones. Bit 1 makes them signed x/y offsets;
            // otherwise they are unsigned point indices for matching.
            if ((flags & 1) != 0)
            {
                a1 = (flags & 2) != 0 ? Be.I16(g, p) : Be.U16(g, p);
                a2 = (flags & 2) != 0 ? Be.I16(g, p + 2) : Be.U16(g, p + 2);
                p += 4;
            }
            else
            {
                a1 = (flags & 2) != 0 ? Be.I8(g, p) : Be.U8(g, p);
                a2 = (flags & 2) != 0 ? Be.I8(g, p + 1) : Be.U8(g, p + 1);
                p += 2;
            }
            float xx = 1, xy = 0, yx = 0, yy = 1;
            // Bit 3 gives one uniform scale, bit 6 separate x and y scales, and bit 7 a full 2x2;
            // all values are F2Dot14. Through Matrix3x2 and Vector2.Transform, x' = x*xx + y*yx
            // and y' = x*xy + y*yy.
            if ((flags & 8) != 0) { xx = yy = Be.F2Dot14(g, p); p += 2; }
            else if ((flags & 0x40) != 0) { xx = Be.F2Dot14(g, p); yy = Be.F2Dot14(g, p + 2); p += 4; }
            else if ((flags & 0x80) != 0) { xx = Be.F2Dot14(g, p); xy = Be.F2Dot14(g, p + 2); yx = Be.F2Dot14(g, p + 4); yy = Be.F2Dot14(g, p + 6); p += 8; }
            components.Add((flags, child, a1, a2, new Matrix3x2(xx, xy, yx, yy, 0, 0)));
            count++;
        } while ((flags & 0x20) != 0);

        Vector2[] deltas = null;
        if (gvar is not null && coords.Length > 0)
        {
            // Only offset-style components have a meaningful original position; point-matched ones
            // use zero. Each component is its own one-point contour, so a component that a tuple
            // leaves out keeps a zero delta instead of borrowing a neighbour's.
            deltas = new Vector2[count + 4];
            var original = new Vector2[count + 4];
            for (int i = 0; i < count; i++)
                original[i] = (components[i].Flags & 2) != 0 ? new Vector2(components[i].A1, components[i].A2) : Vector2.Zero;
            var ends = new int[count];
            for (int i = 0; i < count; i++) ends[i] = i;
            if (!gvar.TryGetDeltas(glyph, coords, original, ends, deltas))
                deltas = null;
            else
                outline.AdvanceDelta = deltas[count + 1].X - deltas[count].X;
        }

        // One scratch outline is reused for every component and cleared before each decode.
        var child_ = new GlyphOutline();
        for (int ci = 0; ci < components.Count; ci++)
        {
            var (cf, cg, a1, a2, m) = components[ci];
            child_.Clear();
            DecodeInto(cg, child_, gvar, coords, depth + 1);
            Vector2 offset;
            if ((cf & 2) != 0)
            {
                offset = new Vector2(a1, a2);
                if (deltas is not null) offset += deltas[ci];
                // The delta is added before rounding, so an offset of 10 with a delta of 0.6
                // becomes 11.
                offset = new Vector2(MathF.Round(offset.X), MathF.Round(offset.Y));
                // SCALED_COMPONENT_OFFSET: the offset is transformed with the component.
                if ((cf & 0x800) != 0 && (cf & 0x1000) == 0)
                    offset = Vector2.Transform(offset, m);
            }
            else
            {
                // Point matching: parent point a1 is aligned with child point a2.
                int parent = outline.PointCount - 0;
                if ((uint) a1 >= (uint) outline.PointCount || (uint) a2 >= (uint) child_.PointCount)
                    throw new InvalidFontException("Composite anchor point is out of range.");
                // Index a1 refers to points already appended for earlier components of this
                // composite. The child point is transformed first, so the offset moves it exactly
                // onto the parent point.
                offset = outline.Points[a1] - Vector2.Transform(child_.Points[a2], m);
            }
            int basePoint = outline.PointCount;
            for (int i = 0; i < child_.PointCount; i++)
            {
                outline.Points.Add(Vector2.Transform(child_.Points[i], m) + offset);
                outline.OnCurve.Add(child_.OnCurve[i]);
            }
            // Child contour ends are rebased onto the position where the child's points start in
            // the parent.
            foreach (int end in child_.ContourEnds)
                outline.ContourEnds.Add(basePoint + end);
        }
    }
}
