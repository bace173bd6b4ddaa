using System.Collections.Generic;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>Lookup-type numbers (after extension lookups are resolved).</summary>
internal static class OtLayoutDefinitions
{
    public const int LayoutMajor = 1;
    public const int ExtensionSubst = 7;
    public const int ExtensionPos = 9;
    public const int PosPair = 2;
    public const int FlagUseMarkFilteringSet = 0x0010;
    /// <summary>The glyph property value of a GDEF mark (class 3) without attachment class.</summary>
    public const ushort GlyphClassMark = 8;
}

internal sealed partial class OtLookup
{
    public const int GsubSingle = 1, GsubMultiple = 2, GsubAlternate = 3, GsubLigature = 4,
        GsubContext = 5, GsubChainContext = 6, GsubReverseChain = 8;
    public const int GposSingle = 1, GposPair = 2, GposCursive = 3, GposMarkBase = 4, GposMarkLig = 5,
        GposMarkMark = 6, GposContext = 7, GposChainContext = 8;
}

/// <summary>Script, language system, feature and lookup lists of a GSUB/GPOS table.</summary>
internal sealed partial class LayoutTable
{
    /// <summary>Index of the script record with <paramref name="tag"/>, or -1.</summary>
    public int FindScript(uint tag)
    {
        if (_scriptList == 0) return -1;
        var s = _data.Span;
        int n = Be.U16(s, _scriptList);
        for (int i = 0; i < n; i++)
            if (Be.U32(s, _scriptList + 2 + i * 6) == tag)
                return i;
        return -1;
    }

    /// <summary>
    /// The language system of <paramref name="script"/> for <paramref name="langTag"/> (its default
    /// when the language has none), as a table offset; -1 when there is none.
    /// </summary>
    public int FindLangSys(int script, uint langTag)
    {
        var s = _data.Span;
        int st = _scriptList + Be.U16(s, _scriptList + 2 + script * 6 + 4);
        int def = Be.U16(s, st);
        int n = Be.U16(s, st + 2);
        if (langTag != 0)
            for (int i = 0; i < n; i++)
                if (Be.U32(s, st + 4 + i * 6) == langTag)
                    return st + Be.U16(s, st + 4 + i * 6 + 4);
        return def != 0 ? st + def : -1;
    }

    /// <summary>Adds the feature indices of a language system; <paramref name="required"/> is -1 when it has none.</summary>
    public void GetLangSysFeatures(int langSys, List<int> into, out int required)
    {
        var s = _data.Span;
        int req = Be.U16(s, langSys + 2);
        int n = Be.U16(s, langSys + 4);
        int featureCount = _featureList == 0 ? 0 : Be.U16(s, _featureList);
        required = req != 0xFFFF && req < featureCount ? req : -1;
        for (int i = 0; i < n; i++)
        {
            int f = Be.U16(s, langSys + 6 + i * 2);
            if (f < featureCount) into.Add(f);
        }
    }

    public uint GetFeatureTag(int feature) => Be.U32(_data.Span, _featureList + 2 + feature * 6);

    /// <summary>Adds the lookup indices of <paramref name="feature"/>.</summary>
    public void GetFeatureLookups(int feature, List<int> into)
    {
        var s = _data.Span;
        int ft = _featureList + Be.U16(s, _featureList + 2 + feature * 6 + 4);
        int n = Be.U16(s, ft + 2);
        for (int i = 0; i < n; i++)
        {
            int l = Be.U16(s, ft + 4 + i * 2);
            if (l < _lookups.Length) into.Add(l);
        }
    }

    /// <summary>The lookup at <paramref name="index"/>, parsed on first use; null when out of range or malformed.</summary>
    public OtLookup? GetLookup(int index)
    {
        if ((uint) index >= (uint) _lookups.Length) return null;
        OtLookup? lookup = System.Threading.Volatile.Read(ref _lookups[index]);
        if (lookup != null) return lookup;
        lock (_parseLock)
        {
            if (_lookups[index] != null) return _lookups[index];
            try
            {
                lookup = ParseLookup(index);
            }
            catch (InvalidFontException)
            {
                lookup = new OtLookup(0, 0, 0, System.Array.Empty<int>(), System.Array.Empty<GlyphDigest>(), default) { Broken = true };
            }
            System.Threading.Volatile.Write(ref _lookups[index], lookup);
            return lookup;
        }
    }

    private OtLookup ParseLookup(int index)
    {
        var s = _data.Span;
        int lt = _lookupList + Be.U16(s, _lookupList + 2 + index * 2);
        int type = Be.U16(s, lt);
        int flag = Be.U16(s, lt + 2);
        int n = Be.U16(s, lt + 4);
        int markSet = (flag & OtLayoutDefinitions.FlagUseMarkFilteringSet) != 0 ? Be.U16(s, lt + 6 + n * 2) : 0;
        var subtables = new List<int>(n);
        int resolved = type;
        for (int i = 0; i < n; i++)
        {
            int st = lt + Be.U16(s, lt + 6 + i * 2);
            if (type == ExtensionType)
            {
                int extType = Be.U16(s, st + 2);
                if (extType == ExtensionType) throw new InvalidFontException("Extension lookup points at an extension.");
                // Every subtable of an extension lookup must carry the same type; the first one decides.
                if (i == 0) resolved = extType;
                else if (extType != resolved) continue;
                st += (int) Be.U32(s, st + 4);
            }
            if (st >= s.Length) throw new InvalidFontException("Lookup subtable offset is out of range.");
            subtables.Add(st);
        }
        var digests = new GlyphDigest[subtables.Count];
        GlyphDigest all = default;
        for (int i = 0; i < digests.Length; i++)
        {
            try { AddPrimaryCoverage(ref digests[i], s, subtables[i], resolved); }
            catch (InvalidFontException) { digests[i].AddAll(); }
            all.Union(in digests[i]);
        }
        return new OtLookup(resolved, flag, markSet, subtables.ToArray(), digests, all);
    }

    /// <summary>Coverage offset of the first input glyph of a subtable (see <see cref="AddPrimaryCoverage"/>), or -1.</summary>
    private int PrimaryCoverage(System.ReadOnlySpan<byte> s, int st, int type)
    {
        int sf = Be.U16(s, st);
        bool isContext = _isGpos ? type == 7 || type == 8 : type == 5 || type == 6;
        bool isChainContext = _isGpos ? type == 8 : type == 6;
        if (isContext && sf == 3)
        {
            if (!isChainContext)
                return Be.U16(s, st + 2) == 0 ? -1 : st + Be.U16(s, st + 6);
            int co = st + 4 + Be.U16(s, st + 2) * 2;
            return Be.U16(s, co) == 0 ? -1 : st + Be.U16(s, co + 2);
        }
        return st + Be.U16(s, st + 2);
    }

    /// <summary>Whether some subtable of <paramref name="lookup"/> covers <paramref name="glyph"/> as its first input.</summary>
    public bool CoversPrimary(OtLookup lookup, ushort glyph)
    {
        if (!lookup.Digest.MayHave(glyph)) return false;
        var s = _data.Span;
        for (int i = 0; i < lookup.Subtables.Length; i++)
        {
            if (!lookup.SubtableDigests[i].MayHave(glyph)) continue;
            int cov = PrimaryCoverage(s, lookup.Subtables[i], lookup.Type);
            if (cov >= 0 && Ot.Coverage(s, cov, glyph) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether every pair subtable covering <paramref name="first"/> adjusts only the first glyph's
    /// x advance (value formats 0x0004 and 0).
    /// </summary>
    public bool IsPureFirstXAdvancePair(OtLookup lookup, ushort first)
    {
        var s = _data.Span;
        foreach (int st in lookup.Subtables)
        {
            if (Ot.Coverage(s, st + Be.U16(s, st + 2), first) < 0) continue;
            int f1 = Be.U16(s, st + 4), f2 = Be.U16(s, st + 6);
            if ((f1 & ~0x0004) != 0 || f2 != 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Whether a GSUB lookup may change <paramref name="glyph"/> in text made only of
    /// <paramref name="allowedGlyphs"/>: ligatures need all their components in the set, format-3
    /// contexts need every coverage to meet it; anything else covering the glyph may.
    /// </summary>
    public bool MayTriggerGsubOnGlyphSet(OtLookup lookup, ushort glyph, System.ReadOnlySpan<ushort> allowedGlyphs, HashSet<ushort> allowedSet)
    {
        if (!CoversPrimary(lookup, glyph)) return false;
        var s = _data.Span;
        foreach (int st in lookup.Subtables)
        {
            int cov = PrimaryCoverage(s, st, lookup.Type);
            if (cov < 0) continue;
            int ci = Ot.Coverage(s, cov, glyph);
            if (ci < 0) continue;
            int format = Be.U16(s, st);
            if (lookup.Type == OtLookup.GsubLigature)
            {
                int set = st + Be.U16(s, st + 6 + ci * 2);
                int ligs = Be.U16(s, set);
                for (int l = 0; l < ligs; l++)
                {
                    int lig = set + Be.U16(s, set + 2 + l * 2);
                    int comps = Be.U16(s, lig + 2);
                    bool all = true;
                    for (int c = 1; c < comps && all; c++)
                        all = allowedSet.Contains(Be.U16(s, lig + 4 + (c - 1) * 2));
                    if (all) return true;
                }
                continue;
            }
            if ((lookup.Type == OtLookup.GsubContext || lookup.Type == OtLookup.GsubChainContext) && format == 3)
            {
                bool chain = lookup.Type == OtLookup.GsubChainContext;
                int p = st + 2;
                bool meets = true;
                int groups = chain ? 3 : 1;
                if (!chain)
                {
                    int glyphCount = Be.U16(s, p);
                    for (int k = 0; k < glyphCount && meets; k++)
                        meets = CoverageIntersects(s, st + Be.U16(s, p + 4 + k * 2), allowedGlyphs);
                }
                else
                {
                    for (int gi = 0; gi < groups && meets; gi++)
                    {
                        int count = Be.U16(s, p);
                        for (int k = 0; k < count && meets; k++)
                            meets = CoverageIntersects(s, st + Be.U16(s, p + 2 + k * 2), allowedGlyphs);
                        p += 2 + count * 2;
                    }
                }
                if (meets) return true;
                continue;
            }
            return true;
        }
        return false;
    }
}
