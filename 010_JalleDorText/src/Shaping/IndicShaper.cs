using System;
using JalleDor.Text.OpenType;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Unicode;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Pre-shaping and post-GSUB reordering for Indic, Thai and Lao text, all in place on the buffer;
/// only the pre-processing steps change its length.
/// </summary>
internal static class IndicShaper
{
    // Glyph property bits used when no GDEF glyph classes are available.
    private const ushort PropsBaseGlyph = 0x02;
    private const ushort PropsMark = 0x08;
    private const int PropsLigated = 0x20;

    // -----------------------------------------------------------------------
    // Complex shaping category and position enums
    // -----------------------------------------------------------------------

    /// <summary>Syllabic categories for Indic scripts.</summary>
    public enum Cat : byte
    {
        X  = 0,   // OTHER
        C  = 1,   // CONSONANT
        Ra = 2,   // RA
        V  = 3,   // VOWEL
        N  = 4,   // NUKTA
        H  = 5,   // HALANT
        ZWJ  = 6,
        ZWNJ = 7,
        M    = 8,   // MATRA
        SM   = 9,   // SYLLABLE_MODIFIER
        VD   = 10,  // VEDIC_ACCENT
        A    = 11,  // AVAGRAHA
        Placeholder = 12,
        DottedCircle = 13,
    }

    /// <summary>Shaping positions.</summary>
    public enum Pos : byte
    {
        Start = 0,
        Pre   = 1,
        Above = 2,
        Below = 3,
        Post  = 4,
        End   = 5,
    }

    // -----------------------------------------------------------------------
    // Syllable types
    // -----------------------------------------------------------------------

    public enum SyllableType : byte
    {
        /// <summary>
        /// These values share a ushort with the syllable serial and are read back from its low 4
        /// bits, so every member must stay below 16.
        /// </summary>
        NonIndic   = 0,
        Consonant  = 1,
        Vowel      = 2,
        Standalone = 3,
    }

    // -----------------------------------------------------------------------
    // Thai/Lao pre-processing: split SARA AM into NIKHAHIT + SARA AA
    // -----------------------------------------------------------------------

    /// <summary>
    /// Thai and Lao pre-processing: split SARA AM into NIKHAHIT followed by SARA AA.
    /// </summary>
    public static void PreprocessThaiLao(
        OpenTypeFace face,
        GlyphBuffer b,
        Script script,
        GdefTable? gdef)
    {
        bool lao = script == Script.Lao;
        int sara = lao ? 0x0EB3 : 0x0E33; // LAO SARA AM or THAI SARA AM
        int niFmt = lao ? 0x0ECD : 0x0E4D; // LAO NIKHAHIT or THAI NIKHAHIT
        int visualNikhahit = lao ? 0x0EB2 : 0x0E32; // SARA AA, the second element of sara am

        // If the font lacks either part, the buffer is left unchanged.
        if (!face.TryGetGlyph(niFmt, out ushort niGlyph)) return;
        if (!face.TryGetGlyph(visualNikhahit, out ushort vGlyph)) return;

        bool gdefClasses = gdef is { HasGlyphClasses: true };

        for (int i = 0; i < b.Len; i++)
        {
            if (b.Info[i].CodePoint != sara) continue;

            var saraInfo = b.Info[i];
            // NIKHAHIT joins the preceding consonant's or tone mark's cluster, while SARA AA keeps
            // the original cluster.
            int orgCluster = i > 0 && IsThaiLaoConsonantOrMark(b.Info[i - 1].CodePoint, lao)
                ? b.Info[i - 1].Cluster
                : saraInfo.Cluster;

            // Replace sara am with NIKHAHIT, followed by SARA AA

            var niInfo = new GlyphInfo { CodePoint = niFmt, Glyph = niGlyph, Cluster = orgCluster, Mask = saraInfo.Mask,
                Flags = UFlags.NonspacingMark | UFlags.Continuation,
                Ccc = MarkOrdering.ModifiedCombiningClass(niFmt),
                Props = gdefClasses ? gdef!.GetGlyphProps(niGlyph) : PropsMark };


            var vInfo = new GlyphInfo { CodePoint = visualNikhahit, Glyph = vGlyph, Cluster = saraInfo.Cluster, Mask = saraInfo.Mask,
                Flags = UFlags.Continuation,
                Props = gdefClasses ? gdef!.GetGlyphProps(vGlyph) : PropsBaseGlyph };

            b.Info[i] = niInfo;
            // The original slot becomes NIKHAHIT and SARA AA follows it; both take the original
            // mask.
            InsertAt(b, i + 1, vInfo);
            i++; // skip the SARA AA we just inserted
        }
    }


    /// <summary>
    /// Move each NIKHAHIT back before the tone marks that immediately precede it,
    /// merging the affected clusters.
    /// </summary>
    public static void ReorderThaiLaoMarks(GlyphBuffer b)
    {
        var info = b.Info;
        int n = b.Len;

        // Starts at 1 because a NIKHAHIT at index 0 has nothing to move past.
        for (int i = 1; i < n; i++)
        {
            int cp = info[i].CodePoint;
            if (cp != 0x0E4D && cp != 0x0ECD) continue;

            int j = i;
            while (j > 0 && IsThaiLaoToneMark(info[j - 1].CodePoint))
                j--;

            if (j < i)
            {
                var tone = info[i];
                // [C, tone1, tone2, NIKHAHIT] becomes [C, NIKHAHIT, tone1, tone2], with the last
                // three in one cluster; Array.Copy handles the overlapping ranges.
                Array.Copy(info, j, info, j + 1, i - j);
                info[j] = tone;
                MergeClusterRange(info, j, i + 1);
            }
        }
    }

    private static bool IsThaiLaoToneMark(int cp)
    {
        return cp is >= 0x0E48 and <= 0x0E4C  // Thai tone marks
            or >= 0x0EC8 and <= 0x0ECC;       // Lao tone marks
    }

    private static bool IsThaiLaoConsonantOrMark(int cp, bool lao)
    {
        if (lao)
            return cp is >= 0x0E81 and <= 0x0EAE // Lao consonants
                 or >= 0x0EC8 and <= 0x0ECC;
        else
            return cp is >= 0x0E01 and <= 0x0E2E // Thai consonants
                 or >= 0x0E48 and <= 0x0E4C;
    }

    // -----------------------------------------------------------------------
    // Indic pre-processing: split multi-part vowel signs
    // -----------------------------------------------------------------------

    public static void Preprocess(
        OpenTypeFace face,
        GlyphBuffer b,
        Script script,
        GdefTable? gdef)
    {
        // Decompose two- and three-part vowel signs into their components,
        // provided the font maps every component.

        bool gdefClasses = gdef is { HasGlyphClasses: true };

        for (int i = 0; i < b.Len; i++)
        {
            // A sign is split only when every part has a glyph; otherwise it is left whole.
            if (!TrySplitMatra(b.Info[i].CodePoint, script, out int p1, out int p2, out int p3))
                continue;
            if (!face.TryGetGlyph(p1, out ushort g1)) continue;
            if (!face.TryGetGlyph(p2, out ushort g2)) continue;
            ushort g3 = 0;
            // p3 of zero means a two-part sign.
            if (p3 != 0 && !face.TryGetGlyph(p3, out g3)) continue;
            var orig = b.Info[i];
            b.Info[i] = MakeMatraInfo(orig, p1, g1, gdef, gdefClasses);
            // Every part keeps the original cluster and mask; i moves past the inserted parts so
            // they are not examined again.
            InsertAt(b, i + 1, MakeMatraInfo(orig, p2, g2, gdef, gdefClasses)); i++;
            if (p3 != 0) { InsertAt(b, i + 1, MakeMatraInfo(orig, p3, g3, gdef, gdefClasses)); i++; }
        }
    }

    private static GlyphInfo MakeMatraInfo(in GlyphInfo orig, int cp, ushort glyph, GdefTable? gdef, bool gdefClasses)
    {
        var cat = UnicodeData.GetGeneralCategory(cp);
        // Nonspacing parts are flagged as marks; without GDEF classes, Props falls back to the
        // mark or base bit by general category.
        var flags = cat == GeneralCategory.NonSpacingMark
            ? UFlags.NonspacingMark | UFlags.Continuation
            : UFlags.Continuation;
        return new GlyphInfo
        {
            CodePoint = cp, Glyph = glyph, Cluster = orig.Cluster,
            Mask = orig.Mask, Flags = flags,
            Ccc = MarkOrdering.ModifiedCombiningClass(cp),
            Props = gdefClasses ? gdef!.GetGlyphProps(glyph)
                  : cat == GeneralCategory.NonSpacingMark ? PropsMark : PropsBaseGlyph,
        };
    }

    /// <summary>
    /// Returns the components (p1, p2 and optionally p3) of a multi-part
    /// vowel sign of the given script.
    /// </summary>
    private static bool TrySplitMatra(int cp, Script script, out int p1, out int p2, out int p3)
    {
        p3 = 0;
        // The when guards apply each split only under its own script.
        switch (cp)
        {
            // ── Bengali ──
            case 0x09CB when script == Script.Bengali: p1 = 0x09C7; p2 = 0x09BE; return true; // O = E + AA
            case 0x09CC when script == Script.Bengali: p1 = 0x09C7; p2 = 0x09D7; return true; // AU = E + AU length mark

            // ── Oriya ──
            case 0x0B48 when script == Script.Oriya: p1 = 0x0B47; p2 = 0x0B56; return true; // AI = E + AI length mark
            case 0x0B4B when script == Script.Oriya: p1 = 0x0B47; p2 = 0x0B3E; return true; // O = E + AA
            case 0x0B4C when script == Script.Oriya: p1 = 0x0B47; p2 = 0x0B57; return true; // AU = E + AU length mark

            // ── Tamil ──
            case 0x0BCA when script == Script.Tamil: p1 = 0x0BC6; p2 = 0x0BBE; return true; // O = E + AA
            case 0x0BCB when script == Script.Tamil: p1 = 0x0BC7; p2 = 0x0BBE; return true; // OO = EE + AA
            case 0x0BCC when script == Script.Tamil: p1 = 0x0BC6; p2 = 0x0BD7; return true; // AU = E + AU length mark

            // ── Telugu ──
            case 0x0C48 when script == Script.Telugu: p1 = 0x0C46; p2 = 0x0C56; return true; // AI = E + AI length mark

            // ── Kannada ──
            case 0x0CC0 when script == Script.Kannada: p1 = 0x0CBF; p2 = 0x0CD5; return true; // II = I + length mark
            case 0x0CC7 when script == Script.Kannada: p1 = 0x0CC6; p2 = 0x0CD5; return true; // EE = E + length mark
            case 0x0CC8 when script == Script.Kannada: p1 = 0x0CC6; p2 = 0x0CD6; return true; // AI = E + AI length mark
            case 0x0CCA when script == Script.Kannada: p1 = 0x0CC6; p2 = 0x0CC2; return true; // O = E + UU
            case 0x0CCB when script == Script.Kannada: p1 = 0x0CC6; p2 = 0x0CC2; p3 = 0x0CD5; return true; // OO = E + UU + length mark

            // ── Malayalam ──
            case 0x0D4A when script == Script.Malayalam: p1 = 0x0D46; p2 = 0x0D3E; return true; // O = E + AA
            case 0x0D4B when script == Script.Malayalam: p1 = 0x0D47; p2 = 0x0D3E; return true; // OO = EE + AA
            case 0x0D4C when script == Script.Malayalam: p1 = 0x0D46; p2 = 0x0D57; return true; // AU = E + AU length mark
        }
        p1 = p2 = 0; return false;
    }

    // -----------------------------------------------------------------------
    // Setup masks + Syllabize + reorder_consonant_syllable
    // Categories and positions are set per glyph, then syllables are identified
    // and consonant-syllable masks (rphf, half, pref, blwf, pstf) are assigned in-place.
    // -----------------------------------------------------------------------

    /// <summary>
    /// Full Indic pre-shaping. Classifies glyphs, scans syllables,
    /// assigns per-feature masks to consonant syllables, and reorders pre-base matras.
    /// </summary>
    public static void SetupMasksAndReorder(
        GlyphBuffer b,
        ShapePlan plan,
        Script script)
    {
        var info = b.Info;
        int n = b.Len;

        // ── Step 1: Classify ───────────────────────────────────────────
        for (int i = 0; i < n; i++)
        {
            var (cat, pos) = Classify(info[i].CodePoint, script);
            info[i].ComplexCat = (byte)cat;
            info[i].ComplexPos = (byte)pos;
        }

        // ── Step 2: Syllabize + reorder + assign consonant masks ───────
        int serial = 1;
        int idx = 0;
        while (idx < n)
        {
            int syllableStart = idx;
            var sylType = ScanSyllable(info, n, ref idx);
            // Packs the serial above the low 4 bits that hold the type, which FinalReorder reads
            // back with & 0x0F; serial 3 with Consonant gives 0x31. The cast drops serial bits
            // past 4095, but consecutive syllables still get different values, which is what
            // FinalReorder needs to find where one syllable's run ends.
            ushort syllable = (ushort)((serial << 4) | (byte)sylType);

            // Assign syllable serial to all glyphs in this syllable
            for (int j = syllableStart; j < idx; j++)
                info[j].Syllable = syllable;

            if (sylType != SyllableType.NonIndic)
                InitialReorderSyllable(b, plan, script, syllableStart, idx, sylType);
            serial++;
        }
    }

    /// <summary>
    /// Scan a single syllable starting at <paramref name="idx"/> and advance
    /// <paramref name="idx"/> one past its last glyph. Returns the syllable type.
    /// </summary>
    private static SyllableType ScanSyllable(GlyphInfo[] info, int n, ref int idx)
    {
        int i = idx;
        var cat = (Cat)info[i].ComplexCat;
        SyllableType type;

        if (cat == Cat.C || cat == Cat.Ra)
        {
            // Consonant syllable: (C|Ra) [N] (H [ZWJ] | ZWJ H) (C|Ra) ... [ZWNJ H] [M]* [SM]* [VD]*
            while (i < n && (Cat)info[i].ComplexCat is Cat.C or Cat.Ra)
            {
                // The loop goes on only when a halant, with an optional ZWJ before or after it,
                // leaves a C or Ra next. Ka H Ssa stays one syllable; a halant before a
                // non-consonant ends the syllable with the halant included.
                i++; // skip C/Ra

                if (i < n && info[i].ComplexCat == (byte)Cat.N) i++; // nukta

                if (i < n && info[i].ComplexCat == (byte)Cat.H)       // halant
                {
                    i++;
                    if (i < n && info[i].ComplexCat == (byte)Cat.ZWJ) i++; // ZWJ
                    continue; // try to extend cluster
                }
                if (i + 1 < n && info[i].ComplexCat == (byte)Cat.ZWJ
                    && info[i + 1].ComplexCat == (byte)Cat.H)
                {
                    i += 2;
                    continue; // try to extend cluster
                }
                // ZWNJ + H is consumed but always closes the consonant run.
                if (i + 1 < n && info[i].ComplexCat == (byte)Cat.ZWNJ
                    && info[i + 1].ComplexCat == (byte)Cat.H)
                    i += 2;
                break; // no more consonant clusters
            }
            type = SyllableType.Consonant;
        }
        else if (cat == Cat.V)
        {
            // Vowel syllable: V [N] ([ZWJ] H (C|Ra) [N])* [M]* [SM]* [VD]*
            i++;
            if (i < n && info[i].ComplexCat == (byte)Cat.N) i++;
            // The bounds ask for room after the halant; if no consonant follows, the halant is
            // still consumed and the loop stops.
            while (i + 1 < n
                && (info[i].ComplexCat == (byte)Cat.H
                    || (i + 2 < n && info[i].ComplexCat == (byte)Cat.ZWJ
                        && info[i + 1].ComplexCat == (byte)Cat.H)))
            {
                if (info[i].ComplexCat == (byte)Cat.ZWJ) i++;
                i++; // halant
                if (i >= n || (Cat)info[i].ComplexCat is not (Cat.C or Cat.Ra)) break;
                i++;
                if (i < n && info[i].ComplexCat == (byte)Cat.N) i++;
            }
            type = SyllableType.Vowel;
        }
        else if (cat == Cat.Placeholder || cat == Cat.DottedCircle)
        {
            // Standalone symbol: [Placeholder|DottedCircle] [N] [H] [M]* [SM]* [VD]*
            i++;
            if (i < n && info[i].ComplexCat == (byte)Cat.N) i++;
            if (i < n && info[i].ComplexCat == (byte)Cat.H) i++;
            type = SyllableType.Standalone;
        }
        else
        {
            // Any other category, including a matra or mark no syllable absorbed, forms a
            // one-glyph NonIndic syllable, so the caller's loop always advances.
            idx = i + 1;
            return SyllableType.NonIndic;
        }

        // Post-syllable marks: [M]* [SM]* [VD]*
        while (i < n && info[i].ComplexCat == (byte)Cat.M) i++;
        while (i < n && info[i].ComplexCat == (byte)Cat.SM) i++;
        while (i < n && info[i].ComplexCat == (byte)Cat.VD) i++;

        idx = i; // advance to next syllable
        return type;
    }

    /// <summary>
    /// Initial reordering of a single consonant syllable (analogous to
    /// <c>_initial_reorder_consonant_syllable</c>). Finds the base consonant,
    /// assigns rphf/half/pref/blwf/pstf masks and moves pre-base matras
    /// in front of the base cluster.
    /// </summary>
    private static void InitialReorderSyllable(
        GlyphBuffer b,
        ShapePlan plan,
        Script script,
        int start,
        int end,
        SyllableType sylType)
    {
        var info = b.Info;
        if (sylType != SyllableType.Consonant) return;

        // ── reph detection ──
        // Ra + H at the syllable start (not followed by ZWJ) forms a reph
        // when another consonant follows.
        bool hasReph = false;
        // Ra H Ka forms a reph; Ra H ZWJ Ka does not, and neither does Ra H with no later
        // consonant.
        if (start + 2 < end
            && (Cat)info[start].ComplexCat == Cat.Ra
            && info[start + 1].ComplexCat == (byte)Cat.H
            && info[start + 2].ComplexCat != (byte)Cat.ZWJ)
        {
            for (int k = start + 2; k < end; k++)
            {
                var c2 = (Cat)info[k].ComplexCat;
                if (c2 == Cat.C || c2 == Cat.Ra)
                {
                    hasReph = true;
                    break;
                }
            }
        }

        // ── base identification ──
        // Scan backwards for the last consonant; a final H + Ra is skipped
        // when the font has a pref feature and another consonant precedes it.
        int baseIdx = start;
        // With a reph the first two glyphs are kept out of the base search. If no consonant is
        // found, the base stays at start.
        for (int i = end - 1; i >= (hasReph ? start + 2 : start); i--)
        {
            var c = (Cat)info[i].ComplexCat;
            if (c is Cat.C or Cat.Ra)
            {
                // A trailing H + Ra is skipped only when another consonant precedes it, and the
                // scan then goes on downward: Ka H Ra takes Ka as base, while in reph + Ra the
                // final Ra is the base.
                if (c == Cat.Ra && i >= start + 2
                    && info[i - 1].ComplexCat == (byte)Cat.H
                    && plan.IndicPrefMask != 0)
                {
                    bool hasInner = false;
                    for (int j = i - 2; j >= (hasReph ? start + 2 : start); j--)
                    {
                        var cj = (Cat)info[j].ComplexCat;
                        if (cj is Cat.C or Cat.Ra) { hasInner = true; break; }
                    }
                    if (hasInner) continue;
                }
                baseIdx = i;
                break;
            }
        }

        // rphf mask on the reph (Ra + H).
        if (hasReph)
        {
            info[start].Mask     |= plan.IndicRphfMask;
            info[start + 1].Mask |= plan.IndicRphfMask;
        }

        // half mask on glyphs before base.
        for (int i = hasReph ? start + 2 : start; i < baseIdx; i++)
            info[i].Mask |= plan.IndicHalfMask;

        // pref / blwf / pstf masks on glyphs after base.
        for (int i = baseIdx + 1; i < end; i++)
        {
            var cat = (Cat)info[i].ComplexCat;
            // Pref is tested first, so an H + Ra pair after the base gets pref rather than
            // blwf/pstf; each matched pair is skipped as a whole.
            if (cat == Cat.H && i + 1 < end && info[i + 1].ComplexCat == (byte)Cat.Ra && plan.IndicPrefMask != 0)
            {
                // HALANT followed by Ra → pref
                info[i].Mask |= plan.IndicPrefMask;
                info[i + 1].Mask |= plan.IndicPrefMask;
                i++;
            }
            else if (cat == Cat.H && i + 1 < end)
            {
                // HALANT followed by consonant → blwf/pstf
                var nextCat = (Cat)info[i + 1].ComplexCat;
                if (nextCat is Cat.C or Cat.Ra)
                {
                    info[i].Mask |= plan.IndicBlwfMask | plan.IndicPstfMask;
                    info[i + 1].Mask |= plan.IndicBlwfMask | plan.IndicPstfMask;
                    i++;
                }
            }
        }

        // Move pre-base matras after the base in front of the base cluster
        // (after the reph, if any).
        int preMDst = hasReph ? start + 2 : start;
        // Masks above are assigned by index, so this move comes last and the glyphs carry their
        // masks with them. Moved matras keep their relative order, and the glyphs shifted right
        // all lie before i + 1, so none is skipped.
        for (int i = baseIdx + 1; i < end; i++)
        {
            if (info[i].ComplexCat == (byte)Cat.M && info[i].ComplexPos == (byte)Pos.Pre)
            {
                var tmp = info[i];
                Array.Copy(info, preMDst, info, preMDst + 1, i - preMDst);
                info[preMDst] = tmp;
                // The moved matra and the glyphs it passed end up in one cluster.
                MergeClusterRange(info, preMDst, i + 1);
                preMDst++;
            }
        }
    }

    /// <summary>
    /// Final reordering of consonant syllables (analogous to
    /// <c>_final_reorder_consonant_syllable</c>), run after GSUB.
    /// </summary>
    public static void FinalReorder(GlyphBuffer b, ShapePlan plan, Script script)
    {
        var info = b.Info;
        int n = b.Len;

        int idx = 0;
        while (idx < n)
        {
            // One syllable's glyphs are contiguous and share one Syllable value, so each run of
            // equal values is one syllable.
            ushort serial = info[idx].Syllable;
            int start = idx;
            while (idx < n && info[idx].Syllable == serial) idx++;

            var st = (SyllableType)(byte)(serial & 0x0F);
            if (st == SyllableType.Consonant)
                FinalReorderSyllable(b, plan, script, start, idx);
        }
    }

    private static void FinalReorderSyllable(
        GlyphBuffer b,
        ShapePlan plan,
        Script script,
        int start,
        int end)
    {
        var info = b.Info;
        // A one-glyph syllable has nothing to reorder.
        if (end - start < 2) return;

        // Repha at syllable start with rphf mask
        bool hasRepha = plan.IndicRphfMask != 0
            && (info[start].Mask & plan.IndicRphfMask) != 0;
        int moveChainAfter = 0; // number of glyphs forming the repha
        if (hasRepha)
        {
            moveChainAfter = 1; // repha itself is at [start]
            // The halant is still a separate glyph when the Ra + H pair was not ligated.
            if (start + 1 < end
                && (info[start + 1].Mask & plan.IndicRphfMask) != 0
                && (info[start].Props & PropsLigated) == 0)
                moveChainAfter = 2;
        }

        // ── PREF: move pre-base-reordering glyphs ──
        if (plan.IndicPrefMask != 0)
        {
            int pfStart = -1, pfEnd = -1;
            for (int i = start + moveChainAfter; i < end; i++)
            {
                if ((info[i].Mask & plan.IndicPrefMask) != 0)
                {
                    if (pfStart < 0) pfStart = i;
                    pfEnd = i + 1;
                }
                else if (pfStart >= 0) break;
            }
            // Moves only when the pref run does not already sit right after the repha. The run
            // goes after the repha and any leading Pre-position glyphs; [Ka, H, Ra] with pref on H
            // and Ra becomes [H, Ra, Ka], all in one cluster.
            if (pfStart > start + moveChainAfter)
            {
                int prestartEnd = start + moveChainAfter;
                while (prestartEnd < pfStart && info[prestartEnd].ComplexPos == (byte)Pos.Pre)
                    prestartEnd++;
                if (prestartEnd < pfStart)
                {
                    MoveSlice(info, pfStart, pfEnd, prestartEnd);
                    MergeClusterRange(info, prestartEnd, pfEnd);
                }
            }
        }

        // ── PRE_M: move Pre-position matras to the front, after the repha ──
        int preMDst = start + moveChainAfter;
        for (int i = preMDst; i < end; i++)
        {
            if (info[i].ComplexCat == (byte)Cat.M && info[i].ComplexPos == (byte)Pos.Pre)
            {
                if (i > preMDst)
                {
                    var tmp = info[i];
                    Array.Copy(info, preMDst, info, preMDst + 1, i - preMDst);
                    info[preMDst] = tmp;
                    MergeClusterRange(info, preMDst, i + 1);
                }
                preMDst++;
            }
        }

        // ── REPHA: move the repha to the end of the syllable, before trailing marks
        // (and, in Tamil/Telugu/Kannada/Malayalam, before trailing Above/Post matras) ──
        if (hasRepha && start + moveChainAfter < end)
        {
            int nextPostMoveLimit = end;
            // Trailing SM and VD glyphs stay after the repha.
            while (nextPostMoveLimit > start + moveChainAfter
                && info[nextPostMoveLimit - 1].ComplexCat is (byte)Cat.SM or (byte)Cat.VD)
                nextPostMoveLimit--;

            if (script is Script.Tamil or Script.Telugu or Script.Kannada or Script.Malayalam)
                while (nextPostMoveLimit > start + moveChainAfter
                    && info[nextPostMoveLimit - 1].ComplexCat == (byte)Cat.M
                    && info[nextPostMoveLimit - 1].ComplexPos is (byte)Pos.Above or (byte)Pos.Post)
                    nextPostMoveLimit--;

            if (nextPostMoveLimit > start + moveChainAfter)
            {
                // Moves the repha chain to just before the limit. For [repha, consonant, Post
                // matra, SM] with a one-glyph repha the limit is 3, giving [consonant, matra,
                // repha, SM]; in the four scripts above the limit drops to 2, giving [consonant,
                // repha, matra, SM].
                MoveSliceForward(info, start, start + moveChainAfter, nextPostMoveLimit);
                MergeClusterRange(info, start, nextPostMoveLimit);
            }
        }
    }

    // -----------------------------------------------------------------------
    // Classification: character → (category, position)
    // -----------------------------------------------------------------------

    public static (Cat cat, Pos pos) Classify(int cp, Script script)
    {
        // Check structural codepoints first
        if (cp == 0x200D) return (Cat.ZWJ, Pos.End);  // ZERO WIDTH JOINER
        if (cp == 0x200C) return (Cat.ZWNJ, Pos.End); // ZERO WIDTH NON-JOINER
        if (cp == 0x25CC) return (Cat.DottedCircle, Pos.Start);
        if (cp == 0x00A0) return (Cat.Placeholder, Pos.Start); // NBSP

        // Look up the per-script block start
        int block;
        switch (script)
        {
            case Script.Devanagari: block = 0x0900; break;
            case Script.Bengali:    block = 0x0980; break;
            case Script.Gurmukhi:   block = 0x0A00; break;
            case Script.Gujarati:   block = 0x0A80; break;
            case Script.Oriya:      block = 0x0B00; break;
            case Script.Tamil:      block = 0x0B80; break;
            case Script.Telugu:     block = 0x0C00; break;
            case Script.Kannada:    block = 0x0C80; break;
            case Script.Malayalam:  block = 0x0D00; break;
            // Scripts without a block here, Thai and Lao among them, classify everything as X.
            default: block = -1; break;
        }

        // Check if in the script block at all (128 codepoints per block)
        if (block < 0 || cp < block || cp >= block + 0x80)
            return (Cat.X, Pos.End);

        // Offset within the script's 128-code-point block; U+0930 under Devanagari gives 0x30.
        int o = cp - block;

        // Categories shared across the Indic blocks (block offsets):
        //   +0x01..+0x03  CANDRABINDU/ANUSVARA/VISARGA → SM
        //   +0x3C         NUKTA                        → N/Below
        //   +0x3D         AVAGRAHA                     → A
        //   +0x4D         VIRAMA                       → H/Below
        if (o == 0x01 || o == 0x02 || o == 0x03) return (Cat.SM, Pos.End);
        if (o == 0x3C) return (Cat.N, Pos.Below);
        if (o == 0x3D) return (Cat.A, Pos.End);
        if (o == 0x4D) return (Cat.H, Pos.Below);

        // Independent vowels
        if (o >= 0x05 && o <= 0x14) return (Cat.V, Pos.Start);
        if (o == 0x60 || o == 0x61) return (Cat.V, Pos.Start);

        // Consonants
        if (o == 0x30) return (Cat.Ra, Pos.Start);
        // Ra at 0x30 must be tested before this range, which also covers 0x30.
        if (o >= 0x15 && o <= 0x39) return (Cat.C, Pos.Start);
        if (o >= 0x58 && o <= 0x5F) return (Cat.C, Pos.Start);

        // Script-specific extras
        if (script == Script.Bengali && o == 0x70) return (Cat.Ra, Pos.Start);
        if (script == Script.Bengali && o == 0x71) return (Cat.C, Pos.Start);
        if (script == Script.Gurmukhi && o is 0x70 or 0x71) return (Cat.SM, Pos.End);
        if (script == Script.Gurmukhi && o is 0x72 or 0x73) return (Cat.V, Pos.Start);
        if (script == Script.Devanagari && o >= 0x51 && o <= 0x54) return (Cat.VD, Pos.End);
        if (script == Script.Devanagari && o >= 0x72 && o <= 0x77) return (Cat.V, Pos.Start);
        if (script == Script.Devanagari && o >= 0x78 && o <= 0x7F) return (Cat.C, Pos.Start);

        // Matras whose position depends on the script
        if (o == 0x3F)
            return (Cat.M, script is Script.Kannada or Script.Malayalam or Script.Tamil or Script.Telugu ? Pos.Above : Pos.Pre);
        // Position depends on script: 0x3F is Pre in Bengali but Above in Kannada, and 0x46 is Pre
        // in Malayalam and Tamil but Above elsewhere.
        if (o == 0x46)
            return (Cat.M, script is Script.Malayalam or Script.Tamil ? Pos.Pre : Pos.Above);
        if (o == 0x47)
            return (Cat.M, script is Script.Bengali or Script.Malayalam or Script.Oriya or Script.Tamil ? Pos.Pre : Pos.Above);
        if (o == 0x48)
            return (Cat.M, script is Script.Bengali or Script.Malayalam or Script.Tamil ? Pos.Pre : Pos.Above);

        // Remaining matras
        if (o is 0x3E or 0x40 or >= 0x49 and <= 0x4C) return (Cat.M, Pos.Post);
        if (o is >= 0x41 and <= 0x44 or 0x62 or 0x63) return (Cat.M, Pos.Below);
        if (o is 0x45 or >= 0x55 and <= 0x57) return (Cat.M, Pos.Above);

        // Unlisted offsets fall back to X, which ScanSyllable turns into a one-glyph NonIndic
        // syllable.
        return (Cat.X, Pos.End);
    }

    // -----------------------------------------------------------------------
    // GlyphBuffer reordering helpers
    // -----------------------------------------------------------------------

    private static void InsertAt(GlyphBuffer b, int index, in GlyphInfo item)
    {
        // At MaxLength the item is not inserted and Len stays the same.
        if (b.Len + 1 > b.MaxLength) return;
        if (b.Info.Length < b.Len + 1)
        {
            // Capacity at least doubles: a full array of 8 grows to 16.
            var newInfo = new GlyphInfo[Math.Max(b.Len + 1, b.Info.Length * 2)];
            Array.Copy(b.Info, newInfo, b.Len);
            b.Info = newInfo;
        }
        if (index < b.Len)
            Array.Copy(b.Info, index, b.Info, index + 1, b.Len - index);
        b.Info[index] = item;
        b.Len++;
    }

    /// <summary>
    /// Moves [srcStart, srcEnd) back to dstStart and shifts the glyphs between right; requires
    /// dstStart &lt;= srcStart. The temporary copy keeps the slice while the overlap shifts; moving
    /// [2, 4) to 0 turns A B C D into C D A B.
    /// </summary>
    private static void MoveSlice(GlyphInfo[] info, int srcStart, int srcEnd, int dstStart)
    {
        int count = srcEnd - srcStart;
        var tmp = new GlyphInfo[count];
        Array.Copy(info, srcStart, tmp, 0, count);
        Array.Copy(info, dstStart, info, dstStart + count, srcStart - dstStart);
        Array.Copy(tmp, 0, info, dstStart, count);
    }

    /// <summary>
    /// Moves [srcStart, srcEnd) so that it ends at dstEnd and shifts the glyphs between left;
    /// requires srcEnd &lt;= dstEnd.
    /// </summary>
    private static void MoveSliceForward(GlyphInfo[] info, int srcStart, int srcEnd, int dstEnd)
    {
        int count = srcEnd - srcStart;
        var tmp = new GlyphInfo[count];
        Array.Copy(info, srcStart, tmp, 0, count);
        Array.Copy(info, srcEnd, info, srcStart, dstEnd - srcEnd);
        Array.Copy(tmp, 0, info, dstEnd - count, count);
    }

    /// <summary>
    /// Gives every glyph in [start, end) the smallest cluster in the range, so 5, 3, 4 become 3, 3,
    /// 3; ranges under two glyphs are left alone.
    /// </summary>
    internal static void MergeClusterRange(GlyphInfo[] info, int start, int end)
    {
        if (end - start < 2) return;
        int minCluster = info[start].Cluster;
        for (int i = start + 1; i < end; i++)
            if (info[i].Cluster < minCluster) minCluster = info[i].Cluster;
        for (int i = start; i < end; i++)
            info[i].Cluster = minCluster;
    }
}
