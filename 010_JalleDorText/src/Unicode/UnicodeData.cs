using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalleDor.Unicode;

/// <summary>
/// Character properties. The general category and case mappings come from .NET; the rest from
/// the compact run tables in UnicodeTables.bin (built by tools/GenerateUnicodeTables.py from the
/// Unicode 15.0 data files).
/// </summary>
public static class UnicodeData
{
    private static readonly uint[] s_script, s_ccc, s_eaw, s_lb, s_bidi, s_jt, s_jg, s_di, s_wb;
    private static readonly Dictionary<int, int> s_mirror;

    static UnicodeData()
    {
        using Stream raw = typeof(UnicodeData).Assembly.GetManifestResourceStream("JalleDor.Unicode.UnicodeTables.bin")
            ?? throw new InvalidOperationException("UnicodeTables.bin is missing from the assembly.");
        using var z = new ZLibStream(raw, CompressionMode.Decompress);
        using var ms = new MemoryStream();
        z.CopyTo(ms);
        var r = new BinaryReader(new MemoryStream(ms.GetBuffer(), 0, (int) ms.Length));
        uint[] Read()
        {
            var t = new uint[r.ReadInt32()];
            for (int i = 0; i < t.Length; i++) t[i] = r.ReadUInt32();
            return t;
        }
        s_script = Read(); s_ccc = Read(); s_eaw = Read(); s_lb = Read(); s_bidi = Read();
        s_jt = Read(); s_jg = Read(); s_di = Read(); s_wb = Read();
        int m = r.ReadInt32();
        s_mirror = new Dictionary<int, int>(m);
        for (int i = 0; i < m; i++) s_mirror[r.ReadInt32()] = r.ReadInt32();
    }

    /// <summary>Value of the run containing <paramref name="cp"/>.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Lookup(uint[] runs, int cp)
    {
        if ((uint) cp > 0x10FFFF) return 0;
        uint key = ((uint) cp << 8) | 0xFF;
        int lo = 0, hi = runs.Length - 1;
        // Last run whose start is at or below cp.
        while (lo < hi)
        {
            int mid = (lo + hi + 1) >> 1;
            if (runs[mid] <= key) lo = mid; else hi = mid - 1;
        }
        return (byte) runs[lo];
    }

    public static Script GetScript(int cp) => (Script) Lookup(s_script, cp);

    /// <summary>ISO 15924 tag of the script as a big-endian uint, e.g. 'Latn'.</summary>
    public static uint GetScriptTag(Script script)
    {
        string tags = UnicodeTables.ScriptTags;
        int i = (int) script * 4;
        if (i < 0 || i + 4 > tags.Length) i = 0;
        return (uint) tags[i] << 24 | (uint) tags[i + 1] << 16 | (uint) tags[i + 2] << 8 | tags[i + 3];
    }

    public static GeneralCategory GetGeneralCategory(int cp) =>
        (uint) cp > 0x10FFFF ? GeneralCategory.OtherNotAssigned : (GeneralCategory) CharUnicodeInfo.GetUnicodeCategory(cp);

    public static int GetCombiningClass(int cp) => Lookup(s_ccc, cp);

    public static EastAsianWidth GetEastAsianWidth(int cp) => (EastAsianWidth) Lookup(s_eaw, cp);

    public static LineBreakClass GetLineBreakClass(int cp) => (LineBreakClass) Lookup(s_lb, cp);

    public static BidiClass GetBidiClass(int cp) => (BidiClass) Lookup(s_bidi, cp);

    public static JoiningType GetJoiningType(int cp) => (JoiningType) Lookup(s_jt, cp);

    public static JoiningGroup GetJoiningGroup(int cp) => (JoiningGroup) Lookup(s_jg, cp);

    public static WordBreakClass GetWordBreakClass(int cp) => (WordBreakClass) Lookup(s_wb, cp);

    public static bool IsDefaultIgnorable(int cp) => Lookup(s_di, cp) != 0;

    /// <summary>The Bidi_Mirroring_Glyph of <paramref name="cp"/>, or <paramref name="cp"/> itself.</summary>
    public static int GetMirror(int cp) => s_mirror.TryGetValue(cp, out int m) ? m : cp;

    public static int ToUpper(int cp) => Rune.IsValid(cp) ? Rune.ToUpperInvariant(new Rune(cp)).Value : cp;

    public static int ToLower(int cp) => Rune.IsValid(cp) ? Rune.ToLowerInvariant(new Rune(cp)).Value : cp;

    /// <summary>Simple titlecase mapping: the upper case, except for the digraphs with a titlecase form.</summary>
    public static int ToTitle(int cp) => cp switch
    {
        >= 0x01C4 and <= 0x01C6 => 0x01C5,
        >= 0x01C7 and <= 0x01C9 => 0x01C8,
        >= 0x01CA and <= 0x01CC => 0x01CB,
        >= 0x01F1 and <= 0x01F3 => 0x01F2,
        _ => ToUpper(cp),
    };
}
