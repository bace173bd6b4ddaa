/*
 * Shapes one run of text into positioned glyphs. ShapeCore drives a single GlyphBuffer through a
 * fixed order of steps: it loads code points, normalizes them, sets glyph properties and feature
 * masks, runs the script's preparation, substitutes, positions, hides default-ignorables, and
 * copies the result into scaled arrays. The helper methods below ShapeCore each act on that shared
 * buffer in place. Because the Scratch object supplies the buffer and feature lists that ShapeCore
 * clears and refills, one Scratch must not serve two shapes at once.
 */
using System;
using System.Numerics;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Text.Shaping;
using JalleDor.Unicode;

namespace JalleDor.Text;

public sealed partial class OpenTypeShaper
{
    /// <summary>
    /// The shaping driver: fills the buffer from the text, normalizes, runs the script's
    /// preparation, GSUB (or morx), positions with advances and GPOS (or kern/kerx and fallback
    /// mark placement), then returns the glyphs in visual order.
    /// </summary>
    private static ShapedRun ShapeCore(in ShapeRequest request, OpenTypeFace face, OtFaceData layoutData, Scratch scratch)
    {
        ReadOnlySpan<char> text = request.Text;
        int start = request.Range.Min, end = request.Range.Max;
        bool rtl = request.RightToLeft;
        Script script = request.Script;
        // Only a request that leaves the script open is detected from the text. DetectScript
        // returns the first strong script it finds, or Common when the range has none.
        if (script is Script.Unknown or Script.Common or Script.Inherited)
            script = DetectScript(text.Slice(start, end - start));

        // Features: run-wide toggles go into the plan, partial ones are applied to glyph masks.
        var features = scratch.Features;
        var ranged = scratch.Ranged;
        features.Clear();
        ranged.Clear();
        ReadOnlySpan<FontFeature> reqFeatures = request.Features;
        for (int i = 0; i < reqFeatures.Length; i++)
        {
            FontFeature f = reqFeatures[i];
            // Worked case for a run [10,20): a feature over [0,100) covers the whole run and
            // becomes a global plan toggle. A feature over [15,18) enters the plan as non-global
            // and is also kept for masking. A feature over [20,30) is skipped, because its Start
            // of 20 is not below end.
            if (f.Start <= start && f.End >= end)
                features.Add((f.Tag, f.Value, true));
            else if (f.End > start && f.Start < end)
            {
                features.Add((f.Tag, f.Value, false));
                ranged.Add((f.Tag, f.Value, f.Start, f.End));
            }
        }
        ShapePlan plan = layoutData.GetPlan(script, LanguageTags.ToOpenType(request.Language), rtl, CollectionsSpan(features));
        GdefTable? gdef = layoutData.Gdef;
        bool gdefClasses = gdef is { HasGlyphClasses: true };

        GlyphBuffer b = scratch.Buffer;
        // The capacity comes from the UTF-16 length of the range, which is never smaller than its
        // code point count.
        b.Reset(end - start + 4);
        b.RightToLeft = rtl;
        for (int i = start; i < end;)
        {
            int cp = CodePoint.Decode(text, i, out int length);
            // A tab is shaped as a space; the layout stretches that advance to the tab size.
            if (cp == '\t') cp = ' ';
            if (rtl)
            {
                // Mirrored characters take their mirror glyph when the font has one.
                int mirror = UnicodeData.GetMirror(cp);
                if (mirror != cp && face.TryGetGlyph(mirror, out _)) cp = mirror;
            }
            // The cluster is the UTF-16 index of the code point in request.Text, so every glyph
            // later maps back to a text position.
            AddCodePoint(b, face, cp, i, plan.GlobalMask);
            i += length;
        }
        // These limits grow with the input and never fall below 16384. For example, 1000 glyphs
        // give 64000 and 1024000, while 10 glyphs give 16384 for both.
        b.MaxLength = Math.Max(b.Len * 64, 16384);
        b.MaxOps = Math.Max(b.Len * 1024, 16384);

        // Normalization runs before glyph properties are set, because it can replace and reorder
        // buffer entries.
        Normalize(b, face);

        // Glyph properties: GDEF classes when present, else marks from the general category.
        GlyphInfo[] info = b.Info;
        for (int i = 0; i < b.Len; i++)
        {
            ref GlyphInfo g = ref info[i];
            // When GDEF has no glyph classes, only the mark-or-base split from the Unicode general
            // category is available.
            if (gdefClasses)
                g.Props = gdef!.GetGlyphProps(g.Glyph);
            else
                g.Props = (g.Flags & UFlags.NonspacingMark) != 0 ? GlyphProps.Mark : GlyphProps.BaseGlyph;
        }

        // Ranged features change glyph masks after the properties are known and before script
        // preparation reads those masks.
        if (ranged.Count > 0)
            ApplyRangedFeatures(plan, b, ranged, scratch);

        switch (plan.Kind)
        {
            case ScriptShaperKind.Arabic:
                // The text before and after the range is passed as joining context, so a glyph at
                // either edge takes the form its neighbours call for.
                ArabicShaping.SetupMasks(b, plan.ArabicMasks, text.Slice(0, start), text.Slice(end));
                break;
            case ScriptShaperKind.Thai:
                IndicShaper.PreprocessThaiLao(face, b, script, gdef);
                IndicShaper.ReorderThaiLaoMarks(b);
                break;
            case ScriptShaperKind.Indic:
                IndicShaper.Preprocess(face, b, script, gdef);
                IndicShaper.SetupMasksAndReorder(b, plan, script);
                break;
            case ScriptShaperKind.Khmer:
            case ScriptShaperKind.Myanmar:
            case ScriptShaperKind.Use:
                UseShaper.Preprocess(face, b, script, gdef);
                UseShaper.SetupMasksAndReorder(b, plan, script);
                break;
        }

        var ctx = new OtApplyContext(b, gdef);
        if (layoutData.Gsub is { } gsub)
        {
            ctx.SetTable(gsub, false);
            for (int stage = 0; stage < plan.GsubStages.Length; stage++)
            {
                foreach (PlannedLookup l in plan.GsubStages[stage])
                    ApplyLookup(ctx, in l);
                // The final reorder runs inside the stage loop, so every GSUB stage after
                // FinalReorderAfterStage sees the reordered glyphs.
                if (stage == plan.FinalReorderAfterStage)
                    RunFinalReorder(b, plan, script);
            }
        }
        else if (layoutData.Morx is { } morx)
        {
            // An InvalidFontException from morx is swallowed, and shaping continues with the
            // buffer as morx left it.
            try { morx.Apply(b); }
            catch (InvalidFontException) { }
        }
        if (plan.ArabicFallback)
            ArabicFallback(face, b, gdef);

        // Positioning in logical order.
        b.ClearPositions();
        // Info and Pos are read again instead of keeping the earlier array reference, since
        // substitution may have replaced the arrays. Advances start from the face's advance for
        // each glyph, in font units.
        info = b.Info;
        GlyphPos[] pos = b.Pos;
        for (int i = 0; i < b.Len; i++)
            pos[i].XAdvance = face.GetAdvance(info[i].Glyph);

        if (plan.ApplyGpos && layoutData.Gpos is { } gpos)
        {
            ctx.SetTable(gpos, true);
            foreach (PlannedLookup l in plan.GposLookups)
                ApplyLookup(ctx, in l);
            // Mark widths are zeroed before attachments are propagated, because propagation
            // subtracts the advances lying between a mark and its base.
            ZeroMarkWidths(b, plan.AdjustMarkOffsetsWhenZeroing);
            PropagateAttachments(b);
        }
        else
        {
            // Without GPOS, marks are placed by the fallback first, and kerning is applied
            // afterwards from kerx, or from kern when kerx is not selected.
            ZeroMarkWidths(b, plan.AdjustMarkOffsetsWhenZeroing);
            FallbackMarkPositions(face, b, rtl);
            if (plan.ApplyKerxTable)
                ApplyLegacyKern(face, layoutData.Kerx, b, plan.KernMask);
            else if (plan.ApplyKernTable)
                ApplyLegacyKern(face, null, b, plan.KernMask);
        }

        // Default-ignorable characters are kept (for cluster mapping) but drawn as nothing.
        ushort space = layoutData.SpaceGlyph;
        int n = b.Len;
        info = b.Info;
        pos = b.Pos;
        for (int i = 0; i < n; i++)
        {
            // Only default-ignorables that no substitution touched are hidden. They keep their
            // cluster but get the space glyph and an all-zero position.
            if (info[i].IsDefaultIgnorable && (info[i].Props & GlyphProps.Substituted) == 0)
            {
                info[i].Flags |= UFlags.Hidden;
                info[i].Glyph = space;
                pos[i] = default;
            }
        }

        // Positions are computed in logical order, and the buffer is reversed only at the end for
        // right-to-left runs.
        if (rtl)
            b.Reverse();

        float scale = face.Metrics.GetScale(request.Size);
        var glyphs = new ushort[n];
        var clusters = new int[n];
        var advances = new Vector2[n];
        var offsets = new Vector2[n];
        GlyphFlags[]? flags = null;
        for (int i = 0; i < n; i++)
        {
            glyphs[i] = info[i].Glyph;
            clusters[i] = info[i].Cluster;
            // Advances and offsets are scaled from font units by GetScale(request.Size), and their
            // y components are negated.
            advances[i] = new Vector2(pos[i].XAdvance * scale, -pos[i].YAdvance * scale);
            // Font units are y-up; run offsets are y-down.
            offsets[i] = new Vector2(pos[i].XOffset * scale, -pos[i].YOffset * scale);
            GlyphFlags gf = GlyphFlags.None;
            if ((info[i].Flags & UFlags.Hidden) != 0) gf |= GlyphFlags.Hidden;
            if ((info[i].Flags & UFlags.UnsafeToBreak) != 0) gf |= GlyphFlags.UnsafeToBreak;
            // The flags array is allocated only when a glyph carries a flag; otherwise the run
            // receives null.
            if (gf != GlyphFlags.None) (flags ??= new GlyphFlags[n])[i] = gf;
        }
        return new ShapedRun(face, request.Size, request.Range, rtl, glyphs, clusters, advances, offsets, flags, owned: true);
    }

    private static void AddCodePoint(GlyphBuffer b, OpenTypeFace face, int cp, int cluster, uint mask)
    {
        // The glyph is left at whatever TryGetGlyph outputs. Normalize treats glyph 0 as unmapped.
        var g = new GlyphInfo { CodePoint = cp, Cluster = cluster, Mask = mask, Ccc = MarkOrdering.ModifiedCombiningClass(cp) };
        face.TryGetGlyph(cp, out g.Glyph);
        if (UnicodeData.IsDefaultIgnorable(cp)) g.Flags |= UFlags.DefaultIgnorable;
        if (cp == 0x200D) g.Flags |= UFlags.Zwj;
        if (cp == 0x200C) g.Flags |= UFlags.Zwnj;
        GeneralCategory gc = UnicodeData.GetGeneralCategory(cp);
        if (gc is GeneralCategory.NonSpacingMark or GeneralCategory.EnclosingMark) g.Flags |= UFlags.NonspacingMark;
        b.Add(in g);
    }

    /// <summary>
    /// A light normalization: characters the font lacks are decomposed when it has every part, and
    /// runs of marks are put in combining-class order.
    /// </summary>
    private static void Normalize(GlyphBuffer b, OpenTypeFace face)
    {
        Span<int> parts = stackalloc int[8];
        bool decomposed = false;
        // A quick scan decides whether a rebuild is needed: only an unmapped glyph whose code
        // point is at least 0xC0 triggers one.
        for (int i = 0; i < b.Len && !decomposed; i++)
            decomposed = b.Info[i].Glyph == 0 && b.Info[i].CodePoint >= 0xC0;
        if (decomposed)
        {
            // The live entries are copied out first, because Reset reuses the buffer they are read
            // from.
            GlyphInfo[] src = b.Info[..b.Len];
            b.Reset(src.Length + 8);
            foreach (GlyphInfo g in src)
            {
                // A code point is split only when every part maps to a glyph. The parts inherit
                // the original cluster and mask, so they stay one cluster.
                if (g.Glyph == 0 && UnicodeNormalization.TryDecompose(g.CodePoint, parts, out int count) && AllMapped(face, parts[..count]))
                {
                    for (int k = 0; k < count; k++)
                        AddCodePoint(b, face, parts[k], g.Cluster, g.Mask);
                }
                else
                    b.Add(in g);
            }
        }

        // Stable insertion sort of each run of non-zero combining classes.
        GlyphInfo[] info = b.Info;
        // Insertion sort over combining classes. An entry with class 0 never moves, and since 0 is
        // never greater than c, it also blocks any shift past it. Example: classes [0, 230, 220]
        // become [0, 220, 230], and the clusters of the two swapped marks are merged.
        for (int i = 1; i < b.Len; i++)
        {
            byte c = info[i].Ccc;
            if (c == 0) continue;
            int j = i;
            GlyphInfo cur = info[i];
            while (j > 0 && info[j - 1].Ccc > c)
            {
                info[j] = info[j - 1];
                j--;
            }
            if (j != i)
            {
                info[j] = cur;
                // Merging clusters over j..i keeps every glyph of the reordered span in one
                // cluster, so cluster values stay in order.
                b.MergeClusters(j, i + 1);
            }
        }
    }

    private static bool AllMapped(OpenTypeFace face, ReadOnlySpan<int> cps)
    {
        foreach (int cp in cps)
            if (!face.TryGetGlyph(cp, out _)) return false;
        return true;
    }

    /// <summary>Adds the parent's offsets (and the advances in between) to attached marks and cursive glyphs.</summary>
    private static void PropagateAttachments(GlyphBuffer b)
    {
        GlyphPos[] pos = b.Pos;
        int n = b.Len;
        bool any = false;
        // When no glyph has an attachment, the method returns without allocating.
        for (int i = 0; i < n && !any; i++) any = pos[i].AttachChain != 0;
        if (!any) return;
        var done = new bool[n];
        for (int i = 0; i < n; i++)
            Propagate(pos, i, n, b.RightToLeft, done, 0);
    }

    private static void Propagate(GlyphPos[] pos, int i, int n, bool rtl, bool[] done, int depth)
    {
        // The done array makes each glyph resolve once. Together with the depth limit of 64, this
        // stops cycles and long chains.
        if (done[i]) return;
        done[i] = true;
        int chain = pos[i].AttachChain;
        if (chain == 0 || depth > 64) return;
        // The parent glyph sits chain entries away and is resolved first, so its offset already
        // contains its own parent's offset.
        int j = i + chain;
        if ((uint) j >= (uint) n) return;
        Propagate(pos, j, n, rtl, done, depth + 1);
        // A cursive attachment inherits only the vertical offset of its parent.
        if ((pos[i].AttachType & GlyphPos.AttachCursive) != 0)
            pos[i].YOffset += pos[j].YOffset;
        else if ((pos[i].AttachType & GlyphPos.AttachMark) != 0 && j < i)
        {
            // A mark inherits its base's offset, and only when the base comes before it.
            pos[i].XOffset += pos[j].XOffset;
            pos[i].YOffset += pos[j].YOffset;
            // In left-to-right order the advances from the base up to the mark are subtracted.
            // Example: a base advancing 500 followed by a zero-width mark gives the mark XOffset
            // -500, which puts it back over the base. In right-to-left order the advances after
            // the base through the mark are added instead.
            if (!rtl)
                for (int k = j; k < i; k++) { pos[i].XOffset -= pos[k].XAdvance; pos[i].YOffset -= pos[k].YAdvance; }
            else
                for (int k = j + 1; k <= i; k++) { pos[i].XOffset += pos[k].XAdvance; pos[i].YOffset += pos[k].YAdvance; }
        }
    }

    /// <summary>The first strong script of the text, for requests that leave it open.</summary>
    private static Script DetectScript(ReadOnlySpan<char> text)
    {
        // Code points are decoded one at a time, and the loop returns at the first script other
        // than Common, Inherited or Unknown.
        for (int i = 0; i < text.Length;)
        {
            Script s = UnicodeData.GetScript(CodePoint.Decode(text, i, out int length));
            if (s is not (Script.Common or Script.Inherited or Script.Unknown)) return s;
            i += length;
        }
        return Script.Common;
    }
}
