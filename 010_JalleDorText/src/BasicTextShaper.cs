/*
 * Maps each code point in the requested range to one glyph through the face's cmap, keeping its
 * UTF-16 offset as the cluster and its unscaled advance, then reverses the per-glyph arrays for
 * right-to-left runs. Default-ignorable code points become zero-advance hidden glyphs that reuse
 * the space glyph and are passed over by kerning. Face kerning is added to the earlier glyph of
 * each visible pair, unless a ranged kern:0 toggle, resolved by KerningDisabled into a per-offset
 * mask, covers either glyph. Advances are scaled to the request size once, at the end, and stored
 * as Vector2 values with zero y.
 */
using System;
using System.Numerics;
using JalleDor.Graphics.Text;
using JalleDor.Unicode;

namespace JalleDor.Text;

/// <summary>
/// Cmap-only shaper: a one-to-one code-point mapping with horizontal advances
/// and binary <c>kern</c>-table kerning. Default-ignorable code points are
/// emitted as zero-advance <see cref="GlyphFlags.Hidden"/> glyphs.
/// </summary>
public sealed class BasicTextShaper : TextShaper
{
    /// <summary>Shared instance.</summary>
    public static BasicTextShaper Instance { get; } = new();

    /// <inheritdoc/>
    public override ShapedRun Shape(in ShapeRequest request)
    {
        FontFace face = request.Face;
        ReadOnlySpan<char> text = request.Text.Slice(0, request.Range.Max);
        int start = request.Range.Min;
        // The range length in UTF-16 units is an upper bound on the glyph count because every code
        // point takes at least one unit; n counts the glyphs actually written.
        int reserve = request.Range.Length;

        ushort[] glyphs = new ushort[reserve];
        int[] clusters = new int[reserve];
        int[] advances = new int[reserve];
        bool[] hidden = new bool[reserve];
        int n = 0;

        // Hidden glyphs reuse the space glyph, or glyph 0 when the face has no space.
        ushort space = face.TryGetGlyph('\u0020', out ushort spaceGlyph) ? spaceGlyph : (ushort)0;

        for (int i = start; i < text.Length;)
        {
            int cp = CodePoint.Decode(text, i, out int length);
            // Clearing the low 11 bits maps every value in 0xD800..0xDFFF onto 0xD800, so any
            // surrogate value becomes U+FFFD; for example 0xDC05 & ~0x7FF is 0xD800.
            if ((cp & ~0x7FF) == 0xD800)
            {
                cp = 0xFFFD;
            }

            ushort glyph;
            int advance;
            bool hide = IsDefaultIgnorable(cp);
            if (hide)
            {
                glyph = space;
                advance = 0;
            }
            else
            {
                face.TryGetGlyph(cp, out glyph);
                advance = face.GetAdvance(glyph);
            }

            glyphs[n] = glyph;
            // The cluster is the absolute offset of the code point's first UTF-16 unit, not an
            // offset relative to start.
            clusters[n] = i;
            advances[n] = advance;
            hidden[n] = hide;
            n++;
            i += length;
        }

        // All four arrays are reversed together, so index i still describes one glyph; afterwards
        // the clusters run in descending order.
        if (request.RightToLeft)
        {
            Array.Reverse(glyphs, 0, n);
            Array.Reverse(clusters, 0, n);
            Array.Reverse(advances, 0, n);
            Array.Reverse(hidden, 0, n);
        }

        // The flags array is allocated only when some glyph needs a flag, so a run with no hidden
        // or kerned glyphs passes null.
        GlyphFlags[]? flags = null;
        for (int i = 0; i < n; i++)
        {
            if (hidden[i])
            {
                (flags ??= new GlyphFlags[n])[i] = GlyphFlags.Hidden;
            }
        }

        // Kerning: skipped where either side lies in a range with kern switched off.
        bool[]? kernOff = KerningDisabled(request.Features, start, text.Length);
        // prev tracks the last visible glyph, so a hidden glyph between two letters doesn't stop
        // them being kerned as a pair.
        int prev = -1;
        for (int i = 0; i < n; i++)
        {
            if (hidden[i])
            {
                continue;
            }

            // The mask is indexed relative to start, so the absolute clusters are shifted down by
            // start before the lookup.
            if (prev >= 0 && !IsOff(kernOff, clusters[prev] - start) &&
                !IsOff(kernOff, clusters[i] - start))
            {
                int kern = face.GetKerning(glyphs[prev], glyphs[i]);
                if (kern != 0)
                {
                    // The kern goes on the earlier array slot; in right-to-left order the array is
                    // reversed, so prev is the logically later glyph, and that one receives
                    // UnsafeToBreak.
                    advances[prev] += kern;
                    (flags ??= new GlyphFlags[n])[request.RightToLeft ? prev : i] |= GlyphFlags.UnsafeToBreak;
                }
            }

            prev = i;
        }

        // Unscaled advances and kerns are multiplied by this one factor.
        float scale = face.Metrics.GetScale(request.Size);
        // The working arrays can be longer than n when the text held surrogate pairs, so the
        // outputs are trimmed copies.
        ushort[] outGlyphs = new ushort[n];
        int[] outClusters = new int[n];
        Vector2[] offsets = new Vector2[n];
        Array.Copy(glyphs, outGlyphs, n);
        Array.Copy(clusters, outClusters, n);
        for (int i = 0; i < n; i++)
        {
            offsets[i] = new Vector2(advances[i] * scale, 0);
        }

        return new ShapedRun(face, request.Size, request.Range, request.RightToLeft,
            outGlyphs, outClusters, offsets, null, flags, owned: true);
    }

    /// <inheritdoc/>
    public override float GetBoundaryKerning(in ShapeRequest request, ushort first, ushort second)
    {
        // An explicit run-wide kern:0 disables boundary kerning.
        ReadOnlySpan<FontFeature> features = request.Features;
        // Only a toggle with Start <= 0, End == int.MaxValue and value 0 counts here; ranged
        // toggles have no effect on boundary kerning.
        for (int i = 0; i < features.Length; i++)
        {
            FontFeature feature = features[i];
            if (feature.Tag == FontFeature.Kerning && feature.Start <= 0 &&
                feature.End == int.MaxValue && feature.Value == 0)
            {
                return 0;
            }
        }

        FontFace face = request.Face;
        // Right-to-left requests return 0 without asking the face.
        return (request.RightToLeft ? 0 : face.GetKerning(first, second))
            * face.Metrics.GetScale(request.Size);
    }

    /// <summary>Whether the feature-mask entry at <paramref name="i"/> marks a disabled boundary.</summary>
    private static bool IsOff(bool[]? off, int i) => off is not null && off[i];

    /// <summary>Step-relative disabled "kern" boundary mask (<c>null</c> if
    /// never disabled) from <paramref name="features"/>'s ranged toggles;
    /// <paramref name="start"/>/<paramref name="end"/> map the array indices
    /// to code-point offsets. Last explicit toggle wins per code point.</summary>
    private static bool[]? KerningDisabled(ReadOnlySpan<FontFeature> features,
        int start, int end)
    {
        // With no kern toggle the method returns null, and IsOff then treats every offset as
        // enabled.
        bool any = false;
        for (int i = 0; i < features.Length; i++)
        {
            if (features[i].Tag == FontFeature.Kerning)
            {
                any = true;
                break;
            }
        }

        if (!any)
        {
            return null;
        }

        int count = end - start;
        bool[] off = new bool[Math.Max(count, 0)];
        // next has one extra slot: index count is its own root and is never linked forward, so
        // Find always stops inside the array.
        int[] next = new int[count + 1];
        for (int i = 0; i <= count; i++)
        {
            next[i] = i;
        }

        // Toggles are walked newest first and each offset is written only once, so the latest
        // toggle that covers it decides. For example, kern=0 over 0..10 followed by kern=1 over
        // 3..5 with start 0 leaves 3 and 4 enabled and 0..2 and 5..9 disabled.
        for (int i = features.Length - 1; i >= 0; i--)
        {
            FontFeature feature = features[i];
            if (feature.Tag != FontFeature.Kerning)
            {
                continue;
            }

            // Each range is clamped to the window and shifted to mask offsets; a range that ends
            // up empty is skipped.
            int a = Math.Max(feature.Start, start) - start;
            int b = Math.Min(feature.End, end) - start;
            if (a >= b)
            {
                continue;
            }

            for (int k = Find(next, a); k < b; k = Find(next, k))
            {
                // Any nonzero value counts as enabled.
                off[k] = feature.Value == 0;
                // Linking k to k+1 makes later Find calls skip this already-decided offset.
                next[k] = k + 1;
            }
        }

        return off;

        // Path-compressed union-find: first not-yet-visited index >= s.
        static int Find(int[] next, int s)
        {
            int r = s;
            while (next[r] != r)
            {
                r = next[r];
            }

            // The second pass points every entry on the path straight at the root, so repeated
            // searches over a filled stretch stay short.
            while (next[s] != r)
            {
                int t = next[s];
                next[s] = r;
                s = t;
            }

            return r;
        }
    }

    /// <summary>
    /// Code points removed from rendering (UAX #44 Default_Ignorable_Code_Point):
    /// bidi/format controls (UAX #9 §5.2) and variation selectors.
    /// </summary>
    internal static bool IsDefaultIgnorable(int cp)
    {
        // Nothing below SOFT HYPHEN is default-ignorable; the Hangul fillers
        // are excluded so they keep their advance.
        if (cp < 0xAD)
        {
            return false;
        }
#pragma warning disable format
        if (cp == 0x115F || cp == 0x1160 || cp == 0x3164 || cp == 0xFFA0)
        {
            return false;
        }
#pragma warning restore format

        return UnicodeData.IsDefaultIgnorable(cp);
    }
}
