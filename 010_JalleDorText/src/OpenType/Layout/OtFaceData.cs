using JalleDor.Text.OpenType.Layout.Model;
using JalleDor.Text.OpenType.Model;
using JalleDor.Text.Shaping;
using JalleDor.Unicode;
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>
/// Per-face parsed tables and the planner that chooses lookups.
/// </summary>
internal sealed class OtFaceData
{
    /// <summary>
    /// Features is null when there are none. Record equality compares the string by value.
    /// </summary>
    private readonly record struct PlanKey(Script Script, uint Lang, bool Rtl, string? Features);

    /// <summary>
    /// Reaching the limit drops every cached plan. A 65th distinct key empties the cache first.
    /// </summary>
    private const int MaxPlans = 64;

    // The same plan requested repeatedly resolves without touching the lock or recomputing the key and its feature-list string.
    [ThreadStatic]
    private static OtFaceData? t_lastData;
    [ThreadStatic]
    private static PlanKey t_lastKey;
    [ThreadStatic]
    private static ShapePlan? t_lastPlan;

    public OtFaceData(OpenTypeFace face)
    {
        Face = face;
        // Each table is parsed on its own, so a bad GSUB still leaves GDEF and GPOS usable.
        Gdef = TryParse(face, OpenTypeTag.Make("GDEF"), static d => GdefTable.Parse(d));
        Gsub = TryParse(face, OpenTypeTag.Make("GSUB"), static d => LayoutTable.Parse(d, isGpos: false));
        Gpos = TryParse(face, OpenTypeTag.Make("GPOS"), static d => LayoutTable.Parse(d, isGpos: true));
        Kern = face.Kern;
        Morx = face.Morx;
        Kerx = face.Kerx;
        face.TryGetGlyph(' ', out ushort sp);
        SpaceGlyph = sp;
    }

    // A missing table, or one too malformed to parse, is treated as absent.
    private static T? TryParse<T>(OpenTypeFace face, uint tag, Func<ReadOnlyMemory<byte>, T> parse) where T : class
    {
        ReadOnlyMemory<byte> data = face.GetTable(tag);
        if (data.IsEmpty) return null;
        try
        {
            return parse(data);
        }
        catch (InvalidFontException)
        {
            return null;
        }
    }

    public OpenTypeFace Face { get; }
    public GdefTable? Gdef { get; }
    public LayoutTable? Gsub { get; }
    public LayoutTable? Gpos { get; }
    public KernTable? Kern { get; }
    public MorxTable? Morx { get; }
    public KerxTable? Kerx { get; }
    public ushort SpaceGlyph { get; }

    /// <summary>
    /// The plan for a script, language, direction and feature list, built on a miss. At most <c>MaxPlans</c> plans are kept; when the cache is full it is cleared whole.
    /// The last plan requested without features is also remembered per thread.
    /// </summary>
    public ShapePlan GetPlan(Script script, uint langTag, bool rtl = false, ReadOnlySpan<(uint Tag, uint Setting, bool Global)> features = default)
    {
        // [ThreadStatic] fields are shared by all faces on a thread, so the face identity must
        // match as well as the key.
        if (features.Length == 0 && ReferenceEquals(t_lastData, this) && t_lastKey == new PlanKey(script, langTag, rtl, default))
        {
            ShapePlan? plan = t_lastPlan;
            if (plan != null) return plan;
        }

        ShapePlan built = GetPlanSlow(script, langTag, rtl, features);
        // A request with features leaves the remembered featureless plan in place.
        if (features.Length == 0)
        {
            t_lastData = this;
            t_lastKey = new PlanKey(script, langTag, rtl, default);
            t_lastPlan = built;
        }

        return built;
    }

    private ShapePlan GetPlanSlow(Script script, uint langTag, bool rtl, ReadOnlySpan<(uint Tag, uint Setting, bool Global)> features)
    {
        string? feats = null;
        if (features.Length > 0)
        {
            // Worked example: tag 5, setting 1, global encodes as "5=1g;". Order matters, so the
            // same features listed in a different order get a separate plan.
            var sb = new StringBuilder(features.Length * 12);
            foreach ((uint tag, uint setting, bool global) in features)
                sb.Append(tag).Append('=').Append(setting).Append(global ? 'g' : 'r').Append(';');
            feats = sb.ToString();
        }

        var key = new PlanKey(script, langTag, rtl, feats);
        // The lock is not held while building. Two threads missing on one key may both build, and
        // the later store replaces the earlier plan.
        lock (_lock)
        {
            if (_plans.TryGetValue(key, out ShapePlan? existing)) return existing;
        }

        ShapePlan built;
        try
        {
            // If this throws, the plan is rebuilt against Empty, whose tables are all null.
            built = ShapePlan.Create(this, script, langTag, rtl, features);
        }
        catch (InvalidFontException)
        {
            // Backstop for malformed layout tables: shape the face as if it had no layout tables.
            built = ShapePlan.Create(Empty, script, langTag, rtl, features);
        }

        lock (_lock)
        {
            if (_plans.Count >= MaxPlans) _plans.Clear();
            _plans[key] = built;
        }

        return built;
    }

    /// <summary>
    /// The flag only selects this overload. Every table stays null and SpaceGlyph stays 0.
    /// </summary>
    private OtFaceData(OpenTypeFace face, bool empty)
    {
        Face = face;
    }

    private OtFaceData? _empty;
    /// <summary>
    /// Created only when a plan first falls back after a malformed table.
    /// </summary>
    private OtFaceData Empty => _empty ??= new OtFaceData(Face, empty: true);

    /// <summary>
    /// Selects a language system; -1 when the face has no applicable one.
    /// </summary>
    public int SelectLangSys(LayoutTable? table, uint scriptTag, uint scriptTag2, uint langTag)
    {
        if (table == null) return -1;
        // Fallback order: the primary tag, then the secondary tag, then DFLT, dflt and latn. A
        // zero tag is skipped.
        int s = scriptTag != 0 ? table.FindScript(scriptTag) : -1;
        if (s < 0 && scriptTag2 != 0) s = table.FindScript(scriptTag2);
        if (s < 0) s = table.FindScript(OpenTypeTag.Make("DFLT"));
        if (s < 0) s = table.FindScript(OpenTypeTag.Make("dflt"));
        if (s < 0) s = table.FindScript(OpenTypeTag.Make("latn"));
        if (s < 0) return -1;
        return table.FindLangSys(s, langTag);
    }

    /// <summary>
    /// Scratch list shared by FindFeature and RequiredFeature on one thread. Each clears it before
    /// use.
    /// </summary>
    [ThreadStatic]
    private static List<int>? t_tmp;

    public int FindFeature(LayoutTable table, int langSys, uint tag)
    {
        if (table == null || langSys < 0) return -1;
        List<int> tmp = t_tmp ??= new List<int>();
        tmp.Clear();
        table.GetLangSysFeatures(langSys, tmp, out _);
        // When a tag appears twice, the first one in language-system order wins.
        foreach (int f in tmp)
            if (table.GetFeatureTag(f) == tag)
            {
                return f;
            }

        return -1;
    }

    /// <summary>
    /// The language system's required feature with the tag it travels under.
    /// </summary>
    public (int Feature, uint Tag) RequiredFeature(LayoutTable table, int langSys)
    {
        if (table == null || langSys < 0) return (-1, 0);
        List<int> tmp = t_tmp ??= new List<int>();
        tmp.Clear();
        table.GetLangSysFeatures(langSys, tmp, out int required);
        // A negative required index means the language system has none.
        return required >= 0 ? (required, table.GetFeatureTag(required)) : (-1, 0);
    }

    private AsciiFastTable? _asciiDefault;
    private uint _asciiAltLang;
    private AsciiFastTable? _asciiAlt;
    private readonly Dictionary<PlanKey, ShapePlan> _plans = new Dictionary<PlanKey, ShapePlan>();
    private readonly object _lock = new object();

    /// <summary>
    /// The ASCII table for a locale. The default language keeps its own table; one other language is held in a single slot.
    /// </summary>
    public AsciiFastTable? GetAsciiFastTable(string? locale)
    {
        uint lang = LanguageTags.ToOpenType(locale);
        if (lang == 0)
        {
            // No lock here. Racing threads may each build a table and the last write stays, but
            // every caller gets a usable table.
            AsciiFastTable? current = System.Threading.Volatile.Read(ref _asciiDefault);
            if (current != null) return current;
            current = new AsciiFastTable(this, 0);
            System.Threading.Volatile.Write(ref _asciiDefault, current);
            return current;
        }

        lock (_lock)
        {
            // Switching back and forth between two non-default languages rebuilds the table on
            // each switch.
            if (_asciiAlt != null && _asciiAltLang == lang) return _asciiAlt;
            var table = new AsciiFastTable(this, lang);
            _asciiAltLang = lang;
            _asciiAlt = table;
            return table;
        }
    }
}
