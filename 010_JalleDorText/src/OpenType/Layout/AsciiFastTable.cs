/*
 * Decides, for each printable ASCII character from 0x20 to 0x7E, whether a font lets that
 * character's glyph advance be used without full shaping, and stores its glyph and advance. The
 * constructor maps each character to a glyph. It excludes marks, glyphs that an active GSUB lookup
 * under the Latin or Common plan may touch, glyphs that morx does not treat as neutral, and glyphs
 * hit by any active GPOS lookup other than a pure first-glyph x-advance pair kern. The results are
 * two 64-bit masks for safety and two for possible kerning. IsSafe and MayHaveKernFirst read those
 * masks, and GetKerning fills per-plan kerning rows lazily on demand.
 */
using JalleDor.Text.Shaping;
using Script = JalleDor.Unicode.Script;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>
/// Precomputed per-font tables for the ASCII advance fast path.
/// </summary>
internal sealed class AsciiFastTable
{
    /// <summary>
    /// Index i in Glyphs, Advances and each kerning row is character FirstChar + i. Unsafe
    /// characters keep glyph 0 and advance 0.
    /// </summary>
    public const int FirstChar = 0x20, CharCount = 95;
    public readonly bool IsEnabled;
    /// <summary>
    /// Bit n of a Lo mask marks code point n, and bit n of a Hi mask marks code point 64 + n, so
    /// 'A' (65) is bit 1 of SafeHi.
    /// </summary>
    public readonly ulong SafeLo, SafeHi;
    public readonly ulong KernFirstLo, KernFirstHi;
    public readonly ushort[] Glyphs;
    public readonly int[] Advances;
    private readonly OtFaceData _data;
    private readonly ShapePlan _latinPlan, _commonPlan;
    /// <summary>
    /// Holds 190 lazily built rows: 95 for the Latin plan followed by 95 for the Common plan. It is
    /// empty when no safe character can start a kerned pair.
    /// </summary>
    private readonly int[][] _kernRows;
    public AsciiFastTable(OtFaceData data, uint langTag)
    {
        _data = data;
        var face = data.Face;
        _latinPlan = data.GetPlan(Script.Latin, langTag);
        _commonPlan = data.GetPlan(Script.Common, langTag);
        // With an Arabic fallback in either plan, the table stays disabled and every mask stays
        // zero, so IsSafe returns false for all characters.
        if (_latinPlan.ArabicFallback || _commonPlan.ArabicFallback) { IsEnabled = false; Glyphs = Array.Empty<ushort>(); Advances = Array.Empty<int>(); _kernRows = Array.Empty<int[]>(); return; }
        var glyphs = new ushort[CharCount];
        var advances = new int[CharCount];
        ulong safeLo = 0, safeHi = 0;
        ulong kernLo = 0, kernHi = 0;
        var gdef = data.Gdef;
        bool hasGdef = gdef != null && gdef.HasGlyphClasses;
        var gsub = data.Gsub;
        var morx = gsub == null ? data.Morx : null;
        var gpos = data.Gpos;
        // True when a kerx or kern table exists and some plan applies it with the kern feature on
        // in the global mask. It seeds each glyph's kern flag, so in that case every safe
        // character is treated as a possible kerning first.
        bool gposHasPair = (((_latinPlan.ApplyKerxTable && (_latinPlan.GlobalMask & _latinPlan.KernMask) != 0u) ||
            (_commonPlan.ApplyKerxTable && (_commonPlan.GlobalMask & _commonPlan.KernMask) != 0u)) && data.Kerx != null) ||
            (((_latinPlan.ApplyKernTable && (_latinPlan.GlobalMask & _latinPlan.KernMask) != 0u) ||
            (_commonPlan.ApplyKernTable && (_commonPlan.GlobalMask & _commonPlan.KernMask) != 0u)) && data.Kern != null);
        // De-dup glyphs for GSUB digest checks
        var ascii = new ushort[CharCount];
        // The de-duplicated list and set give the GSUB trigger test the ASCII glyphs as the only
        // neighbours the fast path can produce.
        var asciiUnique = new List<ushort>(CharCount);
        var seen = new HashSet<ushort>();
        for (int idx = 0; idx < CharCount; idx++)
            if (face.TryGetGlyph(FirstChar + idx, out var gi)) { ascii[idx] = gi; if (seen.Add(gi)) asciiUnique.Add(gi); }
        var asciiSpan = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(asciiUnique);
        for (int i = 0; i < CharCount; i++)
        {
            int cp = FirstChar + i;
            ushort gl = ascii[i];
            // Characters the face cannot map to a glyph are left out of the masks.
            if (gl == 0 && !face.TryGetGlyph(cp, out gl)) continue;
            if (hasGdef && gdef.GetGlyphProps(gl) == OtLayoutDefinitions.GlyphClassMark) continue;
            // morx is consulted only when the font has no GSUB table.
            if (gsub != null && (CoveredByActiveGsub(gsub, _latinPlan, gl, asciiSpan, seen) || CoveredByActiveGsub(gsub, _commonPlan, gl, asciiSpan, seen))) continue;
            if (morx != null && !morx.IsGlyphNeutral(gl)) continue;
            bool safeHasPair = gposHasPair;
            // Both plans must pass, and either one may set the kern flag when a pair-kern lookup
            // covers the glyph.
            if (gpos != null && !(CheckGposSafety(gpos, _latinPlan, gl, ref safeHasPair) && CheckGposSafety(gpos, _commonPlan, gl, ref safeHasPair))) continue;
            glyphs[i] = gl; advances[i] = face.GetAdvance(gl);
            if (cp < 64) { safeLo |= 1UL << cp; if (safeHasPair) kernLo |= 1UL << cp; }
            else { safeHi |= 1UL << (cp - 64); if (safeHasPair) kernHi |= 1UL << (cp - 64); }
        }
        IsEnabled = (safeLo | safeHi) != 0;
        SafeLo = safeLo; SafeHi = safeHi;
        KernFirstLo = kernLo; KernFirstHi = kernHi;
        Glyphs = glyphs; Advances = advances;
        // Rows are allocated only when at least one safe character may kern.
        _kernRows = (kernLo | kernHi) != 0 ? new int[190][] : Array.Empty<int[]>();
    }
    /// <summary>
    /// Checks every GSUB stage lookup enabled by the global mask. One lookup that may fire on g,
    /// with only the allowed glyphs around it, is enough to exclude g.
    /// </summary>
    private static bool CoveredByActiveGsub(LayoutTable gsub, ShapePlan plan, ushort g, ReadOnlySpan<ushort> allowedGlyphs, HashSet<ushort> allowedSet)
    {
        uint gmask = plan.GlobalMask;
        foreach (var stage in plan.GsubStages) for (int i = 0; i < stage.Length; i++)
            if ((stage[i].Mask & gmask) != 0 && gsub.MayTriggerGsubOnGlyphSet(stage[i].Lookup, g, allowedGlyphs, allowedSet)) return true;
        return false;
    }
    /// <summary>
    /// Skips lookups outside the global mask or whose primary coverage misses g. It returns false
    /// as soon as a covering lookup is not in the plan's pair-kern list or does more than adjust
    /// the first glyph's x advance. Each covering lookup that passes sets hasPairKern.
    /// </summary>
    private static bool CheckGposSafety(LayoutTable gpos, ShapePlan plan, ushort g, ref bool hasPairKern)
    {
        if (!plan.ApplyGpos) return true;
        uint gmask = plan.GlobalMask;
        var lookups = plan.GposLookups;
        var pairKernLookups = plan.PairKernLookups;
        for (int i = 0; i < lookups.Length; i++)
        {
            if ((lookups[i].Mask & gmask) == 0) continue;
            var l = lookups[i].Lookup;
            if (!gpos.CoversPrimary(l, g)) continue;
            if (l.Type != OtLayoutDefinitions.PosPair) return false;
            bool isPairKernLookup = false;
            for (int k = 0; k < pairKernLookups.Length; k++)
                if (pairKernLookups[k] == l) { isPairKernLookup = true; break; }
            if (!isPairKernLookup || !gpos.IsPureFirstXAdvancePair(l, g)) return false;
            hasPairKern = true;
        }
        return true;
    }
    /// <summary>
    /// Characters below 0x20 and DEL never have bits set, and anything from 0x80 up is rejected
    /// before shifting. For example, 'a' (0x61) reads bit 33 of SafeHi.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool IsSafe(char c) => c < 0x40 ? (SafeLo >> c & 1) != 0 : c < 0x80 && (SafeHi >> (c - 0x40) & 1) != 0;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool MayHaveKernFirst(char c) => c < 0x40 ? (KernFirstLo >> c & 1) != 0 : c < 0x80 && (KernFirstHi >> (c - 0x40) & 1) != 0;
    /// <summary>
    /// Pair adjustment in font units between two safe characters, under the Latin plan or the
    /// Common one; rows are built on first use.
    /// </summary>
    public int GetKerning(char first, char second, bool latin)
    {
        if (_kernRows.Length == 0) return 0;
        // Characters outside 0x20–0x7E yield zero, as does any call on a table with no rows.
        int f = first - FirstChar, s = second - FirstChar;
        if ((uint) f >= CharCount || (uint) s >= CharCount) return 0;
        // Example: 'T' with latin false gives f = 52 and row 147.
        int r = latin ? f : CharCount + f;
        // Two threads may build the same row at once, and the last write wins. The volatile write
        // publishes the filled array before readers using the volatile read can see its reference.
        int[]? row = System.Threading.Volatile.Read(ref _kernRows[r]);
        if (row == null)
        {
            row = BuildKernRow(f, latin ? _latinPlan : _commonPlan);
            System.Threading.Volatile.Write(ref _kernRows[r], row);
        }
        return row[s];
    }
    /// <summary>
    /// For each second character, sums the GPOS adjustments of the plan's pair-kern lookups. Then,
    /// when the kern feature is on globally, it adds the kerx value or else the legacy kern value;
    /// a GPOS -50 plus a kern -20 stores -70. Second characters with glyph 0, that is unsafe ones,
    /// stay at zero.
    /// </summary>
    private int[] BuildKernRow(int firstIdx, ShapePlan plan)
    {
        var row = new int[CharCount];
        ushort g1 = Glyphs[firstIdx];
        var gpos = _data.Gpos;
        var pairKernLookups = plan.PairKernLookups;
        if (pairKernLookups.Length != 0 && gpos != null)
        {
            for (int j = 0; j < CharCount; j++)
            {
                ushort g2 = Glyphs[j];
                if (g2 == 0) continue;
                int adj = 0;
                for (int i = 0; i < pairKernLookups.Length; i++)
                {
                    var lookup = pairKernLookups[i];
                    // A lookup that threw InvalidFontException once is marked Broken and skipped
                    // in every row built afterwards.
                    if (lookup.Broken) continue;
                    try { if (OtApplyContext.TryGetPairAdjustment(gpos, lookup, g1, g2, out int a1)) adj += a1; }
                    catch (InvalidFontException) { lookup.Broken = true; }
                }
                row[j] = adj;
            }
        }
        if ((plan.GlobalMask & plan.KernMask) != 0)
        {
            if (plan.ApplyKerxTable && _data.Kerx is { } kerx) { for (int j = 0; j < CharCount; j++) { ushort g2 = Glyphs[j]; if (g2 != 0) row[j] += kerx.GetKerning(g1, g2); } }
            else if (plan.ApplyKernTable) { var face = _data.Face; for (int j = 0; j < CharCount; j++) { ushort g2 = Glyphs[j]; if (g2 != 0) row[j] += face.GetKerning(g1, g2); } }
        }
        return row;
    }
}
