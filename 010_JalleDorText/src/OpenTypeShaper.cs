/*
 * Shapes runs on OpenType faces using per-thread scratch buffers, and hands any other face to the
 * basic shaper. The helpers cover separate stages: applying planned lookups while retiring any
 * lookup that throws, writing ranged feature toggles into glyph mask bits, zeroing or centring
 * marks, Indic or USE final reordering, legacy kern or kerx pair kerning, and Arabic
 * presentation-form fallback with LAM-ALEF ligation. GetBoundaryKerning builds a plan from
 * run-wide toggles only. It then sums GPOS pair adjustments, or, when the plan has no pair lookups
 * or the face has no GPOS table, uses kerx or kern if the plan enables them.
 */
using System;
using System.Collections.Generic;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Text.Shaping;
using JalleDor.Unicode;

namespace JalleDor.Text;

/// <summary>
/// OpenType shaping backend. For faces that aren't an
/// <see cref="OpenTypeFace"/>, forwards to <see cref="BasicTextShaper.Instance"/>.
/// </summary>
public sealed partial class OpenTypeShaper : TextShaper
{
    public static OpenTypeShaper Instance { get; } = new();
    /// <summary>
    /// Each thread has its own slot, which starts out null and is filled on first use.
    /// </summary>
    [ThreadStatic] private static Scratch? t_scratch;

    private sealed class Scratch
    {
        public readonly GlyphBuffer Buffer = new();
        public readonly List<(uint Tag, uint Mask, bool Global)> Features = new();
        public readonly List<(uint Tag, uint Mask, int Cluster, int End)> Ranged = new();
        public int[] Next = Array.Empty<int>();
        public long[] Prefix = Array.Empty<long>();
    }

    /// <inheritdoc/>
    public override ShapedRun Shape(in ShapeRequest request)
    {
        if (request.Face is not OpenTypeFace face)
        {
            return BasicTextShaper.Instance.Shape(in request);
        }

        OtFaceData layoutData = face.LayoutData;
        // The scratch is taken out of the slot while shaping, so a nested Shape call on the same
        // thread gets a fresh instance instead of buffers already in use; the finally block puts
        // it back.
        Scratch scratch = t_scratch ?? (t_scratch = new());
        t_scratch = null;
        try
        {
            return ShapeCore(in request, face, layoutData, scratch);
        }
        finally
        {
            t_scratch = scratch;
        }
    }

    private static ReadOnlySpan<(uint Tag, uint Mask, bool Global)> CollectionsSpan(
        List<(uint Tag, uint Mask, bool Global)> list)
    {
        // An empty list yields a default span; otherwise ToArray makes a copy, so the span does
        // not alias the reused list.
        return list.Count == 0 ? default : list.ToArray();
    }

    private static GlyphDigest BufferDigest(GlyphBuffer b)
    {
        GlyphDigest d = default;
        GlyphInfo[] info = b.Info;
        for (int i = 0; i < b.Len; i++)
        {
            d.Add(info[i].Glyph);
        }

        return d;
    }

    /// <summary>Applies one planned lookup with its mask and ZWJ/ZWNJ
    /// settings. A lookup that throws <see cref="InvalidFontException"/> is
    /// marked broken and skipped from then on.</summary>
    private static bool ApplyLookup(OtApplyContext ctx, in PlannedLookup l)
    {
        OtLookup lookup = l.Lookup;
        // A lookup already marked broken reports false and is not applied.
        if (lookup.Broken)
        {
            return false;
        }

        // The context is shared across lookups, so mask and ZWJ/ZWNJ settings are reset for each
        // one.
        ctx.LookupMask = l.Mask;
        ctx.AutoZwj = l.AutoZwj;
        ctx.AutoZwnj = l.AutoZwnj;
        try
        {
            return ctx.ApplyLookup(lookup);
        }
        catch (InvalidFontException)
        {
            // The failure is recorded on the lookup itself, so every later run skips it; the call
            // still reports true, unlike the broken-lookup path.
            lookup.Broken = true;
            ctx.RecoverAfterError();
            return true;
        }
    }

    /// <summary>Writes each ranged feature toggle into the masks of the glyphs
    /// whose clusters fall inside its range. Toggles of one tag are walked
    /// newest first, so the last toggle wins for each glyph; a path-compressed
    /// disjoint set skips glyphs that are already set.</summary>
    private static void ApplyRangedFeatures(ShapePlan plan, GlyphBuffer b,
        List<(uint Tag, uint Mask, int Cluster, int End)> ranged, Scratch scratch)
    {
        int Find(int[] next, int s)
        {
            int r = s;
            while (next[r] != r)
            {
                r = next[r];
            }

            while (next[s] != r)
            {
                int n = next[s];
                next[s] = r;
                s = n;
            }

            return r;
        }

        // The next array needs Len + 1 entries, with index Len as a sentinel root; when it must
        // grow, it at least doubles to cut down on reallocations.
        int any = b.Len;
        GlyphInfo[] info = b.Info;
        if (scratch.Next.Length < any + 1)
        {
            scratch.Next = new int[Math.Max(any + 1, scratch.Next.Length * 2)];
        }

        int[] next = scratch.Next;
        // Each tag is handled once, starting from its newest toggle; the inner loop then covers
        // that tag's older toggles.
        HashSet<uint> seen = new();
        for (int i = ranged.Count - 1; i >= 0; i--)
        {
            uint tag = ranged[i].Tag;
            if (!seen.Add(tag))
            {
                continue;
            }

            // Tags the plan doesn't know have no mask bits, so their toggles are ignored.
            FeatureMask? found = plan.FindFeature(tag);
            if (found is not FeatureMask fm)
            {
                continue;
            }

            // The skip links are reset for each tag because every tag tracks its own coverage.
            for (int j = 0; j <= any; j++)
            {
                next[j] = j;
            }

            for (int fi = i; fi >= 0; fi--)
            {
                (uint Tag, uint Mask, int Cluster, int End) t = ranged[fi];
                if (t.Tag != tag)
                {
                    continue;
                }

                // The toggle value is shifted into the feature's bit field and clipped to it; with
                // Shift 4 and Mask 0x30, value 1 gives 0x10 and value 0 clears the field.
                uint mask = (t.Mask << fm.Shift) & fm.Mask;
                // The binary searches rely on clusters not decreasing through the buffer; together
                // they select the glyphs whose cluster lies in [Cluster, End).
                int first = LowerBound(info, any, t.Cluster);
                int end = LowerBound(info, any, t.End);
                for (int k = Find(next, first); k < end; k = Find(next, k))
                {
                    // Only this feature's bits are replaced; all other mask bits are kept.
                    info[k].Mask = (info[k].Mask & ~fm.Mask) | mask;
                    next[k] = k + 1;
                }
            }
        }

        static int LowerBound(GlyphInfo[] info, int count, int cluster)
        {
            int lo = 0;
            int hi = count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (info[mid].Cluster < cluster)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            // Returns count when every cluster is below the target.
            return lo;
        }
    }

    private static void ZeroMarkWidths(GlyphBuffer b, bool adjustOffsets)
    {
        GlyphInfo[] info = b.Info;
        GlyphPos[] pos = b.Pos;
        for (int i = 0; i < b.Len; i++)
        {
            if (info[i].IsMark)
            {
                // With adjustOffsets, the removed advance is moved into the offset: an advance of
                // 300 with offset 0 becomes advance 0 with offset -300.
                if (adjustOffsets)
                {
                    pos[i].XOffset -= pos[i].XAdvance;
                }

                pos[i].XAdvance = 0;
            }
        }
    }

    /// <summary>Centres each mark horizontally over the nearest preceding base
    /// glyph of the same cluster, using both glyphs' bounds and their running
    /// advance positions. Does nothing when the buffer holds no marks.</summary>
    private static void FallbackMarkPositions(OpenTypeFace face, GlyphBuffer b, bool rtl)
    {
        GlyphInfo[] info = b.Info;
        GlyphPos[] pos = b.Pos;
        int n = b.Len;
        int lastBase = -1;
        bool hasMarks = false;
        for (int i = 0; i < n && !hasMarks; i++)
        {
            hasMarks = info[i].IsMark;
        }

        if (!hasMarks)
        {
            return;
        }

        // prefix[i] is the sum of the advances before i in buffer order, or after i for
        // right-to-left runs.
        long[] prefix = new long[n];
        long running = 0;
        if (!rtl)
        {
            for (int i = 0; i < n; i++)
            {
                prefix[i] = running;
                running += pos[i].XAdvance;
            }
        }
        else
        {
            for (int i = n - 1; i >= 0; i--)
            {
                prefix[i] = running;
                running += pos[i].XAdvance;
            }
        }

        for (int i = 0; i < n; i++)
        {
            if (!info[i].IsMark)
            {
                // Every non-mark becomes the candidate base, so a mark pairs only with the nearest
                // non-mark before it.
                lastBase = i;
                continue;
            }

            // Without a base, with a base in another cluster, or when either glyph has no bounds,
            // the mark keeps its existing offset.
            if (lastBase < 0 ||
                info[lastBase].Cluster != info[i].Cluster ||
                !face.TryGetGlyphBounds(info[lastBase].Glyph, out Rect baseBounds) ||
                !face.TryGetGlyphBounds(info[i].Glyph, out Rect markBounds))
            {
                continue;
            }

            // The offset is overwritten, not added to. Example: base at pen 0 with bounds 100..500
            // gives a centre of 300; a mark at pen 600 with bounds -200..0 gives 500; the offset
            // becomes -200.
            float baseCenter = prefix[lastBase] + pos[lastBase].XOffset + (baseBounds.Left + baseBounds.Right) * 0.5f;
            float markCenter = prefix[i] + (markBounds.Left + markBounds.Right) * 0.5f;
            pos[i].XOffset = (int)Math.Round(baseCenter - markCenter);
        }
    }

    private static void RunFinalReorder(GlyphBuffer b, ShapePlan plan, Script script)
    {
        // Indic plans go to IndicShaper, and every other plan kind goes to UseShaper.
        if (plan.Kind == ScriptShaperKind.Indic)
        {
            IndicShaper.FinalReorder(b, plan, script);
        }
        else
        {
            UseShaper.FinalReorder(b, plan, script);
        }
    }

    private static void ApplyLegacyKern(OpenTypeFace face, KerxTable? kerx, GlyphBuffer b, uint kernMask)
    {
        GlyphInfo[] info = b.Info;
        GlyphPos[] pos = b.Pos;
        int prev = -1;
        for (int i = 0; i < b.Len; i++)
        {
            // Marks and hidden glyphs are skipped and never become prev, so the bases on either
            // side of them are kerned as a pair.
            if (info[i].IsMark || (info[i].Flags & UFlags.Hidden) != 0)
            {
                continue;
            }

            // Both glyphs must carry a kern mask bit, so ranged kern toggles written into the
            // masks can switch off individual pairs.
            if (prev >= 0 && (info[prev].Mask & kernMask) != 0 && (info[i].Mask & kernMask) != 0)
            {
                int kern = kerx != null
                    ? kerx.GetKerning(info[prev].Glyph, info[i].Glyph)
                    : face.GetKerning(info[prev].Glyph, info[i].Glyph);
                if (kern != 0)
                {
                    pos[prev].XAdvance += kern;
                    // As in the basic shaper, the advance goes on the earlier slot and
                    // UnsafeToBreak on the logically later glyph.
                    info[b.RightToLeft ? prev : i].Flags |= UFlags.UnsafeToBreak;
                }
            }

            prev = i;
        }
    }

    /// <summary>Fallback Arabic shaping for fonts without the needed GSUB
    /// features: letters not yet substituted get their presentation forms,
    /// and LAM followed by ALEF is ligated when the font has the ligature
    /// glyph.</summary>
    private static void ArabicFallback(OpenTypeFace face, GlyphBuffer b, GdefTable? gdef)
    {
        GlyphInfo[] info = b.Info;
        int n = b.Len;
        for (int i = 0; i < n; i++)
        {
            ref GlyphInfo g = ref info[i];
            // Glyphs with props bit 16 already hold a fallback form (it is set just below), so
            // they are not substituted again.
            if (g.JoiningAction == 7 || (g.Props & 16) != 0)
            {
                continue;
            }

            // A form of 0 means there is no presentation form; a form the font has no glyph for is
            // also skipped.
            int form = ArabicShaping.PresentationForm(g.CodePoint, g.JoiningAction);
            if (form != 0 && face.TryGetGlyph(form, out ushort forms))
            {
                g.Glyph = forms;
                g.Props |= 16;
            }
        }

        // This pass compacts the buffer in place: o is the write index, and a ligated pair writes
        // one entry and skips the ALEF.
        int o = 0;
        for (int i = 0; i < n; i++)
        {
            GlyphInfo lam = info[i];
            if (lam.CodePoint == 0x644 && i + 1 < n)
            {
                byte a = lam.JoiningAction;
                if (a == 4 || a == 6)
                {
                    GlyphInfo alef = info[i + 1];
                    // Whether the LAM's action is 4 or 6 selects the ligature variant passed to
                    // LamAlef.
                    int lig = ArabicShaping.LamAlef(alef.CodePoint, lam.JoiningAction == 4);
                    if (lig != 0 && alef.JoiningAction == 1 &&
                        face.TryGetGlyph(lig, out ushort g))
                    {
                        lam.Glyph = g;
                        // The ligature keeps the smaller of the two clusters.
                        lam.Cluster = Math.Min(lam.Cluster, alef.Cluster);
                        lam.Props = (ushort)((lam.Props & 112) | 4 | 32 | 16);
                        // lam is a copy, so the updated struct must be written back into the
                        // array.
                        info[o++] = lam;
                        i++;
                        continue;
                    }
                }
            }

            info[o++] = lam;
        }

        // Len shrinks by one for every ligature formed.
        b.Len = o;
    }

    public override float GetBoundaryKerning(in ShapeRequest request, ushort first, ushort second)
    {
        // Only run-wide feature toggles take part in the plan used here.
        if (request.RightToLeft || request is not { Face: OpenTypeFace face })
        {
            return 0;
        }

        OtFaceData layoutData = face.LayoutData;
        Scratch scratch = t_scratch ?? (t_scratch = new());
        List<(uint Tag, uint Mask, bool Global)> features = scratch.Features;
        features.Clear();
        ReadOnlySpan<FontFeature> reqFeatures = request.Features;
        for (int i = 0; i < reqFeatures.Length; i++)
        {
            FontFeature f = reqFeatures[i];
            // Only toggles with Start <= 0 and End == int.MaxValue are kept; ranged toggles are
            // dropped.
            if (f.Start <= 0 && f.End == int.MaxValue)
            {
                features.Add((f.Tag, f.Value, true));
            }
        }

        ShapePlan plan = layoutData.GetPlan(request.Script, LanguageTags.ToOpenType(request.Language),
            false, CollectionsSpan(features));
        int adjust = 0;

        // GPOS pair lookups take precedence and their values are added together; kerx and then
        // kern are used only when no pair lookups are planned or the face has no GPOS table.
        if (plan.PairKernLookups.Length != 0 && layoutData.Gpos is { } gpos)
        {
            foreach (OtLookup lookup in plan.PairKernLookups)
            {
                if (!lookup.Broken)
                {
                    try
                    {
                        if (OtApplyContext.TryGetPairAdjustment(gpos, lookup, first, second,
                            out int v))
                        {
                            adjust += v;
                        }
                    }
                    catch (InvalidFontException)
                    {
                        // A lookup that throws is marked broken and adds nothing, and the
                        // remaining lookups still run.
                        lookup.Broken = true;
                    }
                }
            }
        }
        else if (plan.ApplyKerxTable && layoutData.Kerx is { } kerx)
        {
            adjust = kerx.GetKerning(first, second);
        }
        else if (plan.ApplyKernTable)
        {
            adjust = face.GetKerning(first, second);
        }

        // The font-unit adjustment is scaled to the request size.
        return adjust * face.Metrics.GetScale(request.Size);
    }
}
