using System.Buffers;
using System.Runtime.CompilerServices;
using JalleDor.Text.Shaping;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>
/// One parsed GSUB/GPOS lookup: type, flags, mark filtering set, subtable offsets and glyph digests.
/// </summary>
internal sealed partial class OtLookup
{
    /// <summary>
    /// Set while rows are built and read without a lock, hence volatile.
    /// </summary>
    public volatile bool Broken;
    public OtLookup(int type, int flag, int markFilteringSet,
        int[] subtables, GlyphDigest[] subtableDigests, GlyphDigest digest)
    { Type = type; Flag = flag; MarkFilteringSet = markFilteringSet; Subtables = subtables; SubtableDigests = subtableDigests; Digest = digest; }
    public int Type { get; }
    public int Flag { get; }
    public int MarkFilteringSet { get; }
    public int[] Subtables { get; }
    public GlyphDigest Digest { get; }
    public GlyphDigest[] SubtableDigests { get; }
    /// <summary>
    /// The filtering-set index is packed into the high 16 bits only when the flag is set. Set 3
    /// adds 0x30000.
    /// </summary>
    public uint Props => (uint)(Flag | ((Flag & OtLayoutDefinitions.FlagUseMarkFilteringSet) != 0 ? MarkFilteringSet << 16 : 0));
}

internal sealed partial class LayoutTable
{
    private readonly System.ReadOnlyMemory<byte> _data;
    private readonly int _scriptList, _featureList, _lookupList;
    private readonly OtLookup[] _lookups;
    private readonly bool _isGpos;
    private long _parseBudget;
    private System.Collections.Generic.Dictionary<int, GlyphDigest>? _coverageDigests;
    private int ExtensionType => _isGpos ? OtLayoutDefinitions.ExtensionPos : OtLayoutDefinitions.ExtensionSubst;

    private readonly object _parseLock = new();

    private LayoutTable(System.ReadOnlyMemory<byte> data, bool isGpos)
    {
        _data = data; _isGpos = isGpos;
        var s = data.Span;
        if (Be.U16(s, 0) != OtLayoutDefinitions.LayoutMajor) throw new InvalidFontException("Unsupported layout table version.");
        _scriptList = Be.U16(s, 4); _featureList = Be.U16(s, 6); _lookupList = Be.U16(s, 8);
        // A lookup-list offset of 0 means no lookups.
        int lc = _lookupList == 0 ? 0 : Be.U16(s, _lookupList);
        _lookups = new OtLookup[lc];
        // At least 65536 units, otherwise 8 per table byte, so a 20000-byte table gets 160000.
        _parseBudget = System.Math.Max(65536L, 8L * data.Length);
    }

    public static LayoutTable Parse(System.ReadOnlyMemory<byte> data, bool isGpos) => new(data, isGpos);

    public System.ReadOnlyMemory<byte> Data => _data;
    public int LookupCount => _lookups.Length;

    /// <summary>Adds the coverage that gates a subtable's first input glyph. Format-3 (chained) context
    /// subtables keep it in their input coverage array; all other subtables at offset 2.
    /// </summary>
    private void AddPrimaryCoverage(ref GlyphDigest d, ReadOnlySpan<byte> s, int st, int type)
    {
        int sf = Be.U16(s, st);
        // Contextual types are 7 and 8 in GPOS and 5 and 6 in GSUB. Type 8 or 6 is the chained
        // one.
        bool isContext = _isGpos ? type == 7 || type == 8 : type == 5 || type == 6;
        bool isChainContext = _isGpos ? type == 8 : type == 6;
        if (isContext && sf == 3)
        {
            if (!isChainContext)
            {
                // An input glyph count of zero has no first coverage, so nothing is added.
                if (Be.U16(s, st + 2) == 0) return;
                AddCoverage(ref d, s, st + Be.U16(s, st + 6));
            }
            else
            {
                // Skips the backtrack coverage offsets to reach the input count and its first
                // coverage offset.
                int bc = Be.U16(s, st + 2);
                int co = st + 4 + bc * 2;
                if (Be.U16(s, co) == 0) return;
                AddCoverage(ref d, s, st + Be.U16(s, co + 2));
            }
        }
        else
            AddCoverage(ref d, s, st + Be.U16(s, st + 2));
    }

    /// <summary>Adds one coverage from the per-face digest cache. Fonts that share a coverage table
    /// across many lookups digest it once. Coverage bodies past the remaining parse budget become all-bits so
    /// that no GSUB trigger test can exclude them.
    /// </summary>
    private void AddCoverage(ref GlyphDigest d, ReadOnlySpan<byte> s, int offset) {
        // Keyed by offset within the table data, so lookups sharing a coverage share one digest.
        var cache = _coverageDigests ??= [];
        if (!cache.TryGetValue(offset, out var cov))
        {
            // Costs 1 plus the count field at offset 2, which is the glyph count or the range
            // count.
            long cost = 1 + Be.U16(s, offset + 2);
            if (_parseBudget >= cost) { _parseBudget -= cost; Ot.AddCoverage(ref cov, s, offset); }
            else cov.AddAll();
            // Over-budget results are cached too, so no later call retries them.
            cache[offset] = cov;
        }
        d.Union(in cov);
    }

    /// <summary>True if the coverage table at <paramref name="covOffset"/> contains any of the glyphs.
    /// </summary>
    private static bool CoverageIntersects(ReadOnlySpan<byte> s, int covOffset, ReadOnlySpan<ushort> glyphs) { for (int i = 0; i < glyphs.Length; i++) if (Ot.Coverage(s, covOffset, glyphs[i]) >= 0) return true; return false; }
}
