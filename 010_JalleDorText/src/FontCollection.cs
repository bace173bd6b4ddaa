#nullable enable
using JalleDor.Graphics.Text;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace JalleDor.Text;

/// <summary>
/// The concrete <see cref="FontManager"/>: an in-memory set of registered faces
/// with family/alias resolution, scoring matching, and fallback selection for
/// full Unicode coverage.
/// <para/>
/// Registration is explicit (memory, file, or face). Installed system fonts are
/// consulted lazily through <see cref="SystemFonts"/>, and match and fallback
/// decisions are cached.
/// </summary>
public sealed class FontCollection : FontManager
{
    /// <summary>
    /// Guards every collection below; the private helpers assume the caller already holds it.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<Entry> _entries = new();
    private readonly List<string> _familyNames = new();
    private readonly HashSet<string> _familySet = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Entry>> _byFamily = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string[]> _generic = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<FallbackKey, FontFace?> _fallbackCache = new();
    private readonly Dictionary<MatchKey, FontFace?> _matchCache = new();
    private readonly Dictionary<string, Entry[]> _systemFamilies = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FontFace[]> _systemFaces = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<SystemFaceRef>> _systemIndex = new(StringComparer.OrdinalIgnoreCase);
    private SystemFontProvider? _systemFonts;
    private bool _systemIndexBuilt;

    /// <summary>
    /// How many cached fallback decisions to keep before the cache is dropped.
    /// </summary>
    private const int MaxFallbackCache = 4096;

    /// <summary>
    /// How many cached match decisions to keep before the cache is dropped.
    /// </summary>
    private const int MaxMatchCache = 1024;

    /// <summary>
    /// The operating-system font provider used for system family lookup and
    /// fallback, <see langword="null"/> when no system fonts are consulted.
    /// </summary>
    public SystemFontProvider? SystemFonts
    {
        get => _systemFonts;
        set
        {
            lock (_lock)
            {
                // Reassigning the same provider keeps every cache.
                if (ReferenceEquals(_systemFonts, value)) return;

                // All system caches belong to the previous provider, and cached match and fallback
                // results may hold its faces, so all of them are dropped.
                _systemFonts = value;
                _systemFamilies.Clear();
                _systemFaces.Clear();
                _systemIndex.Clear();
                _systemIndexBuilt = false;
                _fallbackCache.Clear();
                _matchCache.Clear();
            }
        }
    }

    /// <summary>
    /// The registered family names in registration order.
    /// </summary>
    public override IReadOnlyList<string> FamilyNames
    {
        // Returns a copy, so callers can enumerate while other threads register.
        get { lock (_lock) return _familyNames.ToArray(); }
    }

    /// <summary>
    /// The number of registered faces.
    /// </summary>
    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    /// <summary>
    /// The number of concrete OS font files retained for direct and deep fallback.
    /// </summary>
    internal int LoadedSystemFaceFiles
    {
        get { lock (_lock) return _systemFaces.Count; }
    }

    /// <summary>
    /// Maps a generic family name such as <c>sans-serif</c>, <c>serif</c> or
    /// <c>monospace</c> to the supplied concrete families, in priority order.
    /// An empty family list removes the mapping.
    /// </summary>
    /// <param name="name">The generic family name, compared case-insensitively.</param>
    /// <param name="families">The concrete families, most preferred first.</param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="name"/> or <paramref name="families"/> was <see langword="null"/>.
    /// </exception>
    public void SetGenericFamily(string name, params string[] families)
    {
        if (name == null) throw new ArgumentNullException(nameof(name));
        if (families == null) throw new ArgumentNullException(nameof(families));

        lock (_lock)
        {
            // Clone keeps later changes to the caller's array out of the mapping.
            if (families.Length == 0) _generic.Remove(name);
            else _generic[name] = (string[])families.Clone();

            // Expansion feeds both caches, so any mapping change invalidates them.
            _fallbackCache.Clear();
            _matchCache.Clear();
        }
    }

    /// <summary>
    /// Registers every face in a font file; a whole collection with no explicit
    /// index, a single face when <see cref="FontSource.FaceIndex"/> is set.
    /// </summary>
    /// <param name="source">The font file to read the faces from.</param>
    /// <param name="overrideDescriptor">
    /// Overrides the descriptor of every registered face when not
    /// <see langword="null"/>.
    /// </param>
    /// <exception cref="InvalidFontException">
    /// The file is not a valid font.
    /// </exception>
    public override FontRegistration Register(FontSource source, in FontDescriptor? overrideDescriptor = null)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        // Reading and parsing run outside the lock, so loading a large file does not block
        // matching.
        var data = source.GetData();

        // A negative FaceIndex loads every face in the file; FromMemory and FromFile pass -1 here.
        IReadOnlyList<OpenType.OpenTypeFace> parsed = source.FaceIndex >= 0
            ? new[] { OpenType.OpenTypeFace.Load(data, source.FaceIndex) }
            : OpenType.OpenTypeFace.LoadAll(data);

        var faces = new FontFace[parsed.Count];
        for (int i = 0; i < faces.Length; i++) faces[i] = parsed[i];

        return Add(source, faces, overrideDescriptor);
    }

    /// <summary>
    /// Registers every face in font data already held in memory.
    /// </summary>
    /// <param name="data">The font file bytes.</param>
    /// <param name="overrideDescriptor">
    /// Overrides the descriptor of every registered face when not
    /// <see langword="null"/>.
    /// </param>
    /// <exception cref="InvalidFontException">
    /// The data is not a valid font.
    /// </exception>
    public FontRegistration Register(ReadOnlyMemory<byte> data, in FontDescriptor? overrideDescriptor = null)
        => Register(FontSource.FromMemory(data, -1), overrideDescriptor);

    /// <summary>
    /// Registers every face in a font file on disk.
    /// </summary>
    /// <param name="path">The font file path.</param>
    /// <param name="overrideDescriptor">
    /// Overrides the descriptor of every registered face when not
    /// <see langword="null"/>.
    /// </param>
    /// <exception cref="InvalidFontException">
    /// The file is not a valid font.
    /// </exception>
    /// <exception cref="IOException">
    /// The file could not be read.
    /// </exception>
    public FontRegistration RegisterFile(string path, in FontDescriptor? overrideDescriptor = null)
        => Register(FontSource.FromFile(path, -1), overrideDescriptor);

    /// <summary>
    /// Registers a concrete face that backends already own.
    /// </summary>
    /// <param name="face">The face to register.</param>
    /// <param name="overrideDescriptor">
    /// The descriptor to register <paramref name="face"/> under instead of its
    /// own.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="face"/> was <see langword="null"/>.
    /// </exception>
    public FontRegistration Register(FontFace face, in FontDescriptor? overrideDescriptor = null)
    {
        if (face == null) throw new ArgumentNullException(nameof(face));
        return Add(null, new[] { face }, overrideDescriptor);
    }

    private FontRegistration Add(
        FontSource? source,
        FontFace[] faces,
        FontDescriptor? overrideDescriptor)
    {
        var registered = new FontDescriptor[faces.Length];

        lock (_lock)
        {
            for (int c = 0; c < faces.Length; c++)
            {
                var face = faces[c];
                // An override applies to every face of the file, and it suppresses the legacy-name
                // alias below.
                var descriptor = overrideDescriptor ?? face.Descriptor;
                registered[c] = descriptor;

                // CSS matching uses the descriptor's family. OpenType faces also
                // carry a legacy family name; keep it as an addressable alias,
                // never a replacement, so family enumeration stays unchanged.
                var names = new List<string>(2);
                if (descriptor.FamilyName.Length > 0) names.Add(descriptor.FamilyName);
                if (overrideDescriptor is null && face is OpenType.OpenTypeFace file)
                {
                    var legacy = file.Names.Family;
                    // The case-insensitive check keeps one entry from appearing twice in the same
                    // case-insensitive family list.
                    if (legacy is { Length: > 0 } && !names.Exists(n => string.Equals(n, legacy, StringComparison.OrdinalIgnoreCase)))
                        names.Add(legacy);
                }
                // Order is the registration index, which only grows; SelectBest uses it to break
                // ties.
                var entry = new Entry(face, descriptor, names.ToArray(), _entries.Count);

                _entries.Add(entry);

                foreach (var name in entry.FamilyNames)
                {
                    if (!_byFamily.TryGetValue(name, out var list))
                        _byFamily.Add(name, list = new List<Entry>());

                    list.Add(entry);
                }

                // Only the descriptor family is enumerated, once per case-insensitive name, in the
                // spelling registered first.
                if (descriptor.FamilyName.Length > 0 && _familySet.Add(descriptor.FamilyName))
                    _familyNames.Add(descriptor.FamilyName);
            }

            // New faces can change any earlier decision, including cached misses.
            _fallbackCache.Clear();
            _matchCache.Clear();
        }

        return new FontRegistration(source, faces, registered);
    }

    /// <summary>
    /// Picks the face best matching the CSS selection procedure: family list with
    /// generic expansion (registered faces, then installed system families),
    /// then stretch, style and weight per the css-fonts matching algorithm.
    /// </summary>
    /// <param name="query">The descriptor query to resolve.</param>
    public override FontFace? Match(in FontQuery query)
    {
        // The key is built outside the lock and only borrows the caller's family list. Detach
        // copies it before storing, so later changes to the caller's list cannot alter a stored
        // key.
        var key = new MatchKey(in query);

        lock (_lock)
        {
            // Cached null values count as hits, so misses are not recomputed either.
            if (_matchCache.TryGetValue(key, out var cached))
                return cached;

            FontFace? match = null;

            foreach (string family in ExpandFamilies(query.Families))
            {
                // The first family with registered faces decides the result. SelectBest on a
                // non-empty list always yields a face, so no later family or system font is tried.
                if (_byFamily.TryGetValue(family, out var list) && list.Count > 0)
                {
                    match = SelectBest(list, in query)?.Face;
                    break;
                }

                // The first pass forbids building the full system index, so families found cheaply
                // never pay for it.
                var entry = ResolveSystemFamily(family, in query, false);
                if (entry != null)
                {
                    match = entry.Face;
                    break;
                }
            }

            if (match is null && _systemFonts is not null)
                // Second pass: allow the full system family index for families
                // the fast lookup missed.
                foreach (string family in ExpandFamilies(query.Families))
                {
                    if (_byFamily.TryGetValue(family, out var list) && list.Count > 0)
                        break; // A registered family owns matching.
                    var entry = ResolveSystemFamily(family, in query, true);
                    if (entry != null) { match = entry.Face; break; }
                }

            // As a last resort, the provider's default family is tried with the full index.
            if (match is null &&
                _systemFonts?.DefaultFamilyName is { } sysDefault)
            {
                match = ResolveSystemFamily(sysDefault, in query, true)?.Face;
            }

            // When the cache is full it is dropped wholesale rather than trimmed; the same applies
            // to the fallback cache.
            if (_matchCache.Count >= MaxMatchCache)
                _matchCache.Clear();

            _matchCache[key.Detach()] = match;
            return match;
        }
    }

    /// <summary>
    /// Picks a fallback face for a single code point: prefers the caller's
    /// family list, then everything registered, then the system fonts, then
    /// <see langword="null"/> (caller falls back to .notdef).
    /// </summary>
    /// <param name="codePoint">The code point to cover.</param>
    /// <param name="baseQuery">The descriptor the other runs resolved to.</param>
    /// <param name="locale">
    /// The language or script tag steering script-sensitive fallback; may be
    /// <see langword="null"/>.
    /// </param>
    public override FontFace? Fallback(int codePoint, in FontQuery baseQuery, string? locale)
    {
        FontFace? result;
        lock (_lock)
        {
        var key = new FallbackKey(codePoint, in baseQuery, locale);
        // A cached null returns here before the missing-glyph event, so that event fires once per
        // distinct key until the cache is cleared.
        if (_fallbackCache.TryGetValue(key, out var cached))
            return cached;

        result = null;

        // Deduplicate across the passes: the caller's families and the
        // registration order overlap, so each face is glyph-tested at most once.
        var visited = new HashSet<Entry>();
        // One scratch list is shared by every BestWithGlyph call, which clears it first.
        var scratch = new List<Entry>();

        foreach (string family in ExpandFamilies(baseQuery.Families))
        {
            if (_byFamily.TryGetValue(family, out var list) &&
                (result = BestWithGlyph(list, codePoint, in baseQuery, scratch, visited)) is not null)
                break;
        }

        if (result is null)
        {
            // Every name in _familyNames also has a _byFamily list, because both come from the
            // same non-empty descriptor family.
            foreach (string family in _familyNames)
            {
                if ((result = BestWithGlyph(_byFamily[family], codePoint, in baseQuery, scratch, visited)) is not null)
                    break;
            }
        }

        if (result is null)
            result = SystemFallback(codePoint, in baseQuery, locale, visited, scratch);

        if (_fallbackCache.Count >= MaxFallbackCache)
            _fallbackCache.Clear();

        _fallbackCache[key.Detach()] = result;
        }

        // Raised after the lock is released, so handlers run without holding it.
        if (result == null)
            RaiseMissingGlyph(codePoint, locale);

        return result;
    }

    private FontFace? SystemFallback(
        int codePoint,
        in FontQuery query,
        string? locale,
        HashSet<Entry> visited,
        List<Entry> candidates)
    {
        static bool Covers(FontFace face, int cp) => face.TryGetGlyph(cp, out _);

        var sys = _systemFonts;
        // With no installed files, fallback families are not even requested.
        if (sys == null || sys.FontFiles.Count == 0)
            return null;

        var families = sys.GetFallbackFamilies(codePoint, locale);
        // The first pass uses only cheap lookups; the second repeats the same families with the
        // full index allowed.
        foreach (string family in families)
        {
            var entry = ResolveSystemFamily(family, in query, false);
            if (entry is not null && Covers(entry.Face, codePoint))
                return entry.Face;
        }

        foreach (string family in families)
        {
            var entry = ResolveSystemFamily(family, in query, true);
            if (entry is not null && Covers(entry.Face, codePoint))
                return entry.Face;
        }

        if (sys.DefaultFamilyName is { } defaultFamily &&
            ResolveSystemFamily(defaultFamily, in query, true) is { } preferredDefault &&
            Covers(preferredDefault.Face, codePoint))
            return preferredDefault.Face;

        // Deep scan: glyph-test every face of every system font file. A file
        // that was not loaded before is only retained when it supplies a match.
        foreach (string file in sys.FontFiles)
        {
            bool wasLoaded = _systemFaces.TryGetValue(file, out var seen);
            IDisposable? owner = null;
            // A file already in _systemFaces is reused and gets no owner. Otherwise it is read
            // just for this scan.
            var faces = seen ?? ReadSystemFaces(file, out owner);
            var entries = new List<Entry>(faces.Length);
            for (int f = 0; f < faces.Length; f++)
                entries.Add(CreateEntry(faces[f], _entries.Count + entries.Count));

            var best = entries.Count > 0
                ? BestWithGlyph(entries, codePoint, in query, candidates, visited)
                : null;
            // A file that covers nothing is released and not cached, so later deep scans read it
            // again.
            if (best is null) { owner?.Dispose(); continue; }
            // Only a covering file is retained, and its owner is not disposed on this path.
            if (!wasLoaded) _systemFaces[file] = faces;
            // Prefer the best style/weight match within the covering face's
            // family when that face also covers the code point.
            var fam = ResolveSystemFamily(best.Descriptor.FamilyName, in query, true);
            // The covering face yields to its family's best style and weight match only if that
            // face also covers the code point.
            return fam is not null && Covers(fam.Face, codePoint) ? fam.Face : best;
        }

        return null;
    }

    private Entry? ResolveSystemFamily(string family, in FontQuery query, bool allowFullIndex)
    {
        // Null or blank names resolve to nothing. The cache below is keyed by the name as
        // requested, not normalized.
        if (_systemFonts is null || string.IsNullOrWhiteSpace(family)) return null;

        Entry[]? entries;
        if (!_systemFamilies.TryGetValue(family, out entries))
        {
            // Try a direct Windows font file lookup before scanning files or
            // building the full family index.
            if (_systemFonts is DirectorySystemFontProvider directory && _systemIndex.Count == 0)
            {
                var direct = family;
                // Generic names without an explicit mapping are turned into a concrete family
                // before the file lookup.
                if (!_generic.ContainsKey(direct) && IsGenericFamily(direct))
                    direct = ResolveGenericDefaultFamily(direct) ?? directory.DefaultFamilyName ?? direct;
                var key = NormalizeFamily(direct);
                if (key.Length > 0)
                {
                    var file = directory.TryFindDirectWindowsFontFile(key, query.Weight.Value, query.Style);
                    if (file is not null)
                    {
                        var faces = LoadSystemFaces(file);
                        Entry? found = null;
                        for (int t = 0; t < faces.Length; t++)
                        {
                            if (!MatchesFamily(faces[t], direct)) continue;
                            var e = CreateEntry(faces[t], _entries.Count + t);
                            // Keeps the face whose weight is nearest the query by absolute
                            // difference. On a tie the earlier face in the file stays.
                            if (found is null ||
                                Math.Abs(e.Descriptor.Weight.Value - query.Weight.Value) <
                                Math.Abs(found.Descriptor.Weight.Value - query.Weight.Value))
                                found = e;
                        }
                        // A direct hit is not stored in _systemFamilies, but its file's faces stay
                        // cached by path. When no face in the file carries the family name, the
                        // ordinary lookup runs.
                        if (found is not null) return found;
                    }
                }
            }

            entries = LookupSystemFamily(family, allowFullIndex);
            // A null result is cached only once the full index has been built; before that, a
            // later call with full-index permission could still find the family. A cached null is
            // then returned as "not installed" without any further lookup.
            if (entries != null || _systemIndexBuilt) _systemFamilies[family] = entries!;
        }

        return entries is { Length: > 0 } ? SelectBest(entries, in query) : null;
    }

    private Entry[]? LookupSystemFamily(string family, bool allowFullIndex)
    {
        // Resolve generic names to a concrete family here as well, since
        // callers other than ResolveSystemFamily reach this lookup.
        if (!_generic.ContainsKey(family) && IsGenericFamily(family))
            family = ResolveGenericDefaultFamily(family) ?? _systemFonts!.DefaultFamilyName ?? family;

        var key = NormalizeFamily(family);
        // A name with no letters or digits normalizes to empty and never matches.
        if (key.Length == 0) return null;

        if (_systemIndex.Count == 0)
        {
            // Without an index, only open files whose name hints at the family.
            var scanned = new List<Entry>();
            foreach (string file in _systemFonts!.FontFiles)
            {
                var fileKey = NormalizeFamily(Path.GetFileNameWithoutExtension(file));
                if (!IsFileNameHint(fileKey, key, family)) continue;
                var faces = LoadSystemFaces(file);
                for (int f = 0; f < faces.Length; f++)
                {
                    if (!MatchesFamily(faces[f], family)) continue;
                    scanned.Add(CreateEntry(faces[f], _entries.Count + scanned.Count));
                }
            }
            if (scanned.Count > 0) return scanned.ToArray();
        }

        // Without full-index permission the cheap path never triggers an index build.
        if (!allowFullIndex && !_systemIndexBuilt)
            return null;

        BuildSystemIndex();
        // The index is keyed case-insensitively but not normalized, so spacing and punctuation
        // must match the font's own name.
        if (!_systemIndex.TryGetValue(family, out var refs))
            return null;

        return LoadSystemEntries(refs);
    }

    private Entry[]? LoadSystemEntries(List<SystemFaceRef> refs)
    {
        var entries = new List<Entry>(refs.Count);
        foreach (var refer in refs)
        {
            var faces = LoadSystemFaces(refer.Path);
            // The unsigned compare rejects negative and out-of-range indices in one test. An
            // unreadable file loads as no faces, so its references are skipped.
            if ((uint)refer.FaceIndex < (uint)faces.Length)
                entries.Add(CreateEntry(faces[refer.FaceIndex], _entries.Count + entries.Count));
        }
        return entries.Count > 0 ? entries.ToArray() : null;
    }

    /// <summary>
    /// Whether a font file's normalized base name hints at the normalized
    /// family, either directly or through the table of short file names.
    /// </summary>
    private static bool IsFileNameHint(string file, string normalized, string family)
    {
        // Short keys would hint at too many files. For example, family "Arial Unicode MS"
        // normalizes to "arialunicodems", which contains the file key "arial", so that file counts
        // as a hint.
        if (file.Length < 4 || normalized.Length < 3) return false;
        if (file.Contains(normalized, StringComparison.Ordinal) ||
            normalized.Contains(file, StringComparison.Ordinal))
            return true;
        // Short file names such as "msyh" share no substring with "microsoftyahei", so the table
        // supplies the family.
        return s_shortFileNames.TryGetValue(file, out var letters) &&
            NormalizeFamily(letters).Equals(normalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// Well-known abbreviated font file names and the families they hold.
    /// </summary>
    private static readonly Dictionary<string, string> s_shortFileNames =
        new(StringComparer.Ordinal)
    {
        ["msyh"] = "Microsoft YaHei",      ["msyhbd"] = "Microsoft YaHei", ["msyhl"] = "Microsoft YaHei",
        ["msjh"] = "Microsoft JhengHei",   ["msjhbd"] = "Microsoft JhengHei",
        ["simsun"] = "SimSun", ["simhei"] = "SimHei", ["simkai"] = "KaiTi", ["simfang"] = "FangSong",
        ["mingliu"] = "MingLiU", ["malgun"] = "Malgun Gothic", ["gulim"] = "Gulim", ["batang"] = "Batang",
        ["meiryo"] = "Meiryo", ["msgothic"] = "MS Gothic", ["yugoth"] = "Yu Gothic",
        ["segoeui"] = "Segoe UI", ["segoeuib"] = "Segoe UI", ["segoeuii"] = "Segoe UI",
        ["segoeuil"] = "Segoe UI", ["segoeuisl"] = "Segoe UI", ["segoeuiz"] = "Segoe UI",
        ["seguisb"] = "Segoe UI", ["seguibl"] = "Segoe UI",
        ["seguivar"] = "Segoe UI Variable", ["seguiemj"] = "Segoe UI Emoji", ["seguisym"] = "Segoe UI Symbol",
        ["cascadiamono"] = "Cascadia Mono", ["cascadiacode"] = "Cascadia Code",
        ["pingfang"] = "PingFang SC", ["hiraginosans"] = "Hiragino Sans",
        ["hiraginosansgb"] = "Hiragino Sans GB", ["applesdgothicneo"] = "Apple SD Gothic Neo",
        ["applegothic"] = "AppleGothic", ["arialunicode"] = "Arial Unicode MS",
        ["consola"] = "Consolas", ["consolab"] = "Consolas",
        ["consolai"] = "Consolas", ["consolaz"] = "Consolas",
    };

    private void BuildSystemIndex()
    {
        if (_systemIndexBuilt || _systemFonts is not { } provider) return;
        // The flag is set before any file is read, so the index is built at most once per
        // provider.
        _systemIndexBuilt = true;

        // When the registry yields a map, it replaces the file scan entirely.
        if (provider is DirectorySystemFontProvider directory
            && directory.TryReadWindowsRegistryFontMap() is { Count: > 0 } registryMap)
        {
            var unreadableCollections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in registryMap)
            {
                var files = pair.Value;
                for (int f = 0; f < files.Count; f++)
                {
                    string file = files[f];
                    // A collection holds several faces under possibly different families, so each
                    // face's own names are read rather than trusting the registry key.
                    if (file.EndsWith(".ttc", StringComparison.OrdinalIgnoreCase) ||
                        file.EndsWith(".otc", StringComparison.OrdinalIgnoreCase))
                    {
                        // Each collection file is read once even when several registry entries
                        // list it.
                        if (!unreadableCollections.Add(file)) continue;
                        var collectionNames = OpenType.OpenTypeNameIndex.ReadFamilyNames(file);
                        for (int i = 0; i < collectionNames.Count; i++)
                        {
                            foreach (string actual in collectionNames[i])
                            {
                                if (!_systemIndex.TryGetValue(actual, out var refs))
                                    _systemIndex.Add(actual, refs = new List<SystemFaceRef>());
                                refs.Add(new SystemFaceRef(file, i));
                            }
                        }
                        continue;
                    }
                    // Single-face files are indexed under the registry's family name at face index
                    // 0.
                    if (!_systemIndex.TryGetValue(pair.Key, out var registered))
                        _systemIndex.Add(pair.Key, registered = new List<SystemFaceRef>());
                    registered.Add(new SystemFaceRef(file, 0));
                }
            }
            return;
        }

        // Without a registry map, the name table of every installed file is read, which is the
        // costly path.
        foreach (string file in provider.FontFiles)
        {
            var names = OpenType.OpenTypeNameIndex.ReadFamilyNames(file);
            for (int f = 0; f < names.Count; f++)
            {
                foreach (string family in names[f])
                {
                    if (!_systemIndex.TryGetValue(family, out var refs))
                        _systemIndex.Add(family, refs = new List<SystemFaceRef>());
                    refs.Add(new SystemFaceRef(file, f));
                }
            }
        }
    }

    private FontFace[] LoadSystemFaces(string path)
    {
        if (_systemFaces.TryGetValue(path, out var faces))
            return faces;

        // Empty arrays from unreadable files are cached too, so such files are never retried.
        _systemFaces[path] = faces = ReadSystemFaces(path, out _);
        return faces;
    }

    /// <summary>
    /// Loads every face from a system font file; a file that cannot be read
    /// yields no faces.
    /// </summary>
    private static FontFace[] ReadSystemFaces(string path, out IDisposable? owner)
    {
        owner = null;
        try
        {
            // owner may already be assigned when LoadAll throws, so the handler disposes it.
            var loaded = OpenType.OpenTypeFace.LoadAll(FontFileData.Open(path, out owner));
            var faces = new FontFace[loaded.Count];
            for (int i = 0; i < faces.Length; i++) faces[i] = loaded[i];
            return faces;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidFontException or NotSupportedException or ArgumentOutOfRangeException)
        {
            // A system catalog can name unreadable future formats; skip that one.
            owner?.Dispose();
            owner = null;
            return Array.Empty<FontFace>();
        }
    }

    private static Entry CreateEntry(FontFace face, int order)
    {
        var descriptor = face.Descriptor;
        var names = new List<string>(2);
        if (descriptor.FamilyName.Length > 0) names.Add(descriptor.FamilyName);
        if (face is OpenType.OpenTypeFace file)
        {
            var legacy = file.Names.Family;
            if (legacy is { Length: > 0 } && !names.Exists(n => string.Equals(n, legacy, StringComparison.OrdinalIgnoreCase)))
                names.Add(legacy);
        }
        return new Entry(face, descriptor, names.ToArray(), order);
    }

    private static bool MatchesFamily(FontFace face, string family)
    {
        // When a legacy name exists, it decides the result if the descriptor family does not
        // match. Neither comparison normalizes spacing.
        if (face.Descriptor.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase))
            return true;
        if (face is OpenType.OpenTypeFace file)
        {
            var legacy = file.Names.Family;
            if (legacy is { Length: > 0 })
                return legacy.Equals(family, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    private static bool IsGenericFamily(string name) => name.Equals("sans-serif", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("system-ui", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("-apple-system", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("BlinkMacSystemFont", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("ui-sans-serif", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("serif", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("ui-serif", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("monospace", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("ui-monospace", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("cursive", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("fantasy", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves a generic family to a concrete system family: the platform's
    /// monospace family for the monospace generics when it is installed,
    /// otherwise the system provider's default family.
    /// </summary>
    private string? ResolveGenericDefaultFamily(string genericName)
    {
        if (genericName.Equals("monospace", StringComparison.OrdinalIgnoreCase) ||
            genericName.Equals("ui-monospace", StringComparison.OrdinalIgnoreCase))
        {
            // This preferred family is used only if installed; otherwise the provider's default
            // family is returned.
            var preferred = JalleDor.Text.SystemFonts.IsMacOsPlatform() || JalleDor.Text.SystemFonts.IsIosPlatform() ? "Menlo" :
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Consolas" : "DejaVu Sans Mono";
            var entries = LookupSystemFamily(preferred, allowFullIndex: false);
            if (entries is { Length: > 0 })
            {
                _systemFamilies[preferred] = entries;
                return preferred;
            }
        }
        return _systemFonts?.DefaultFamilyName;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased: "Segoe UI" becomes "segoeui" and "DejaVu Sans
    /// Mono" becomes "dejavusansmono".
    /// </summary>
    private static string NormalizeFamily(string name)
    {
        var chars = new char[name.Length];
        int count = 0;
        foreach (char ch in name)
        {
            if (char.IsLetterOrDigit(ch)) chars[count++] = char.ToLowerInvariant(ch);
        }
        return new string(chars, 0, count);
    }

    private static FontFace? BestWithGlyph(
        List<Entry> family,
        int codePoint,
        in FontQuery query,
        List<Entry> scratch,
        HashSet<Entry> visited)
    {
        scratch.Clear();

        foreach (var entry in family)
        {
            // Add runs first, so a face seen in an earlier pass is not glyph-tested again. Any
            // such face either lacked the glyph or would already have produced the result.
            if (visited.Add(entry) && entry.Face.TryGetGlyph(codePoint, out _))
                scratch.Add(entry);
        }

        return scratch.Count > 0 ? SelectBest(scratch, in query)?.Face : null;
    }

    private IEnumerable<string> ExpandFamilies(IReadOnlyList<string> families)
    {
        foreach (string name in families)
        {
            if (name is null) continue;

            string trimmed = name.Trim();

            // Mapped names are not expanded again, and generic names without a mapping pass
            // through unchanged.
            if (_generic.TryGetValue(trimmed, out var mapped))
            {
                foreach (string m in mapped)
                    yield return m;
            }
            else
            {
                yield return trimmed;
            }
        }
    }

    /// <summary>
    /// Picks the best face in a candidate list per the css font-matching
    /// algorithm: nearest stretch, then the requested style before its
    /// alternative, then weight; ties prefer the more recently registered face.
    /// </summary>
    /// <param name="faces">The candidate faces.</param>
    /// <param name="query">The descriptor query to select against.</param>
    private static Entry? SelectBest(IReadOnlyList<Entry> faces, in FontQuery query)
    {
        int count = faces.Count;
        if (count == 0) return null;
        // A single candidate is returned without checking stretch, style or weight.
        if (count == 1) return faces[0];

        float want = query.Stretch.ToPercentage();

        float best = faces[0].Descriptor.Stretch.ToPercentage();
        for (int c = 1; c < count; c++)
        {
            float s = faces[c].Descriptor.Stretch.ToPercentage();
            if (StretchBetter(s, best, want)) best = s;
        }

        FontStyle first;
        FontStyle second;

        // A normal query prefers normal, then oblique, then italic. Italic and oblique each prefer
        // themselves, then the other, then normal.
        switch (query.Style)
        {
            case FontStyle.Italic:
                first = FontStyle.Italic;
                second = FontStyle.Oblique;
                break;
            case FontStyle.Oblique:
                first = FontStyle.Oblique;
                second = FontStyle.Italic;
                break;
            default:
                first = FontStyle.Normal;
                second = FontStyle.Oblique;
                break;
        }

        int styleRank = 3;

        for (int c = 0; c < count; c++)
        {
            var face = faces[c];
            // Stretch is compared exactly; both sides come from the same ToPercentage conversion.
            if (face.Descriptor.Stretch.ToPercentage() != best) continue;

            int rank = face.Descriptor.Style == first ? 0
                : face.Descriptor.Style == second ? 1
                : 2;

            if (rank < styleRank)
            {
                styleRank = rank;
                if (rank == 0) break;
            }
        }

        int weight = query.Weight.Value;
        Entry? chosen = null;

        for (int c = 0; c < count; c++)
        {
            var face = faces[c];
            if (face.Descriptor.Stretch.ToPercentage() != best) continue;

            int rank = face.Descriptor.Style == first ? 0
                : face.Descriptor.Style == second ? 1
                : 2;
            if (rank != styleRank) continue;

            if (chosen is null)
            {
                chosen = face;
                continue;
            }

            int ew = face.Descriptor.Weight.Value;
            int bw = chosen.Descriptor.Weight.Value;

            // Equal weights go to the higher Order, so the most recently registered face wins a
            // tie; different weights go by WeightRank.
            if (ew == bw
                ? face.Order > chosen.Order
                : WeightBetter(ew, bw, weight))
                chosen = face;
        }

        return chosen;
    }

    /// <summary>
    /// Stretch search: exact match, then the narrower candidates before the
    /// wider ones when the target is 100 or less, and the wider candidates
    /// before the narrower ones when the target is above 100.
    /// </summary>
    /// <param name="a">The candidate stretch, as a percentage.</param>
    /// <param name="b">The current best stretch, as a percentage.</param>
    /// <param name="desired">The desired stretch, as a percentage.</param>
    private static bool StretchBetter(float a, float b, float desired)
    {
        if (a == b) return false;
        float ra = Rank(a);
        float rb = Rank(b);
        return ra < rb;

        // Same-side candidates rank by distance; the other side is pushed past 1000. Desired 100:
        // 87.5 → 12.5, 112.5 → 1012.5, so the narrower face wins. Desired 125: 150 → 25 and 112.5
        // → 1012.5, so the wider one wins.
        float Rank(float s) => desired <= 100f
            ? (s <= desired ? desired - s : 1000f + s - desired)
            : (s >= desired ? s - desired : 1000f + desired - s);
    }

    /// <summary>
    /// Weight search: for a desired weight from 400 to 500, the weights from it
    /// up to 500 first, then lighter weights, then heavier ones; below 400 the
    /// lighter weights are searched first, and above 500 the heavier ones.
    /// </summary>
    /// <param name="a">The candidate weight.</param>
    /// <param name="b">The current best weight.</param>
    /// <param name="w">The desired weight.</param>
    private static bool WeightBetter(int a, int b, int w)
    {
        return WeightRank(a, w) < WeightRank(b, w);
    }

    /// <summary>
    /// Ranks in tiers whose offsets exceed any weight difference, so a tier is searched fully
    /// before the next. For w = 400: 450 → 50, 500 → 100, 300 → 2100, 600 → 4100. For w = 300: 200
    /// → 100, 400 → 2100. For w = 700: 800 → 100, 600 → 2100.
    /// </summary>
    private static int WeightRank(int x, int w)
    {
        if (w >= 400 && w <= 500)
        {
            if (x >= w && x <= 500) return x - w;
            if (x < w) return 2000 + (w - x);
            return 4000 + (x - 500);
        }

        if (w < 400)
        {
            if (x > w) return 2000 + (x - w);
            return w - x;
        }

        if (x < w) return 2000 + (w - x);
        return x - w;
    }

    /// <summary>
    /// Entries use reference equality, so the visited set in fallback tracks object identity.
    /// </summary>
    private sealed class Entry
    {
        /// <summary>
        /// Creates an entry.
        /// </summary>
        /// <param name="face">The candidate face.</param>
        /// <param name="descriptor">The registered descriptor for the face.</param>
        /// <param name="familyNames">All addressable names for the face.</param>
        /// <param name="order">The registration order.</param>
        public Entry(FontFace face, FontDescriptor descriptor, string[] familyNames, int order)
        {
            Face = face;
            Descriptor = descriptor;
            FamilyNames = familyNames;
            Order = order;
        }

        /// <summary>
        /// The concrete face behind this entry.
        /// </summary>
        public FontFace Face { get; }

        /// <summary>
        /// The descriptor this face is registered and matched under.
        /// </summary>
        public FontDescriptor Descriptor { get; }

        /// <summary>
        /// Every name this face can be addressed by.
        /// </summary>
        public string[] FamilyNames { get; }

        /// <summary>
        /// The order in which this face was registered.
        /// </summary>
        public int Order { get; }
    }

    // A reference to one face inside a system font file, realized on demand.
    private readonly struct SystemFaceRef : IEquatable<SystemFaceRef>
    {
        /// <summary>
        /// Creates a system face reference.
        /// </summary>
        /// <param name="path">The font path referenced by this value.</param>
        /// <param name="faceIndex">The face index within the font path.</param>
        public SystemFaceRef(string path, int faceIndex) { Path = path; FaceIndex = faceIndex; }

        public string Path { get; }

        public int FaceIndex { get; }

        /// <summary>
        /// Paths compare ordinally, matching the ordinal hash below.
        /// </summary>
        public bool Equals(SystemFaceRef other) => FaceIndex == other.FaceIndex && string.Equals(Path, other.Path, StringComparison.Ordinal);
        public override bool Equals(object? obj) => obj is SystemFaceRef other && Equals(other);
        public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Path) * 397 ^ FaceIndex;
    }

    private readonly struct MatchKey : IEquatable<MatchKey>
    {
        private readonly IReadOnlyList<string> _families;
        private readonly int _hash;

        public MatchKey(in FontQuery query)
        {
            _families = query.Families;
            Weight = query.Weight.Value;
            Style = query.Style;
            Stretch = query.Stretch;

            int hash = HashCodeCompat.Combine(Weight, (int)Style, (int)Stretch);
            hash = HashCodeCompat.Combine(hash, _families.Count);
            for (int i = 0; i < _families.Count; i++)
            {
                string? family = _families[i];
                hash = HashCodeCompat.Combine(hash, family is null ? 0 : StringComparer.Ordinal.GetHashCode(family));
            }
            _hash = hash;
        }

        private MatchKey(in MatchKey key, IReadOnlyList<string> families)
        {
            // Copying the whole key keeps the stored hash; it stays valid because the copied
            // families are equal element by element.
            this = key;
            _families = families;
        }

        public int Weight { get; }
        public FontStyle Style { get; }
        public FontStretch Stretch { get; }

        public MatchKey Detach()
        {
            int count = _families.Count;
            var array = new string[count];
            for (int i = 0; i < count; i++) array[i] = _families[i];
            return new MatchKey(in this, array);
        }

        /// <summary>
        /// Families compare case-sensitively, so "Arial" and "arial" are separate cache entries
        /// even though they resolve alike.
        /// </summary>
        public bool Equals(MatchKey other)
        {
            if (_hash != other._hash || Weight != other.Weight || Style != other.Style ||
                Stretch != other.Stretch || _families.Count != other._families.Count) return false;
            for (int i = 0; i < _families.Count; i++)
            {
                if (!string.Equals(_families[i], other._families[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        public override bool Equals(object? obj) => obj is MatchKey other && Equals(other);
        public override int GetHashCode() => _hash;
    }

    private readonly struct FallbackKey : IEquatable<FallbackKey>
    {
        private readonly IReadOnlyList<string> _families;
        private readonly string _locale;
        private readonly int _codePoint;
        private readonly int _weight;
        private readonly FontStyle _style;
        private readonly FontStretch _stretch;
        private readonly int _hash;

        public FallbackKey(int codePoint, in FontQuery query, string? locale)
        {
            _codePoint = codePoint;
            _families = query.Families;
            // A null locale is keyed as empty, so null and empty share one cache entry.
            _locale = locale ?? string.Empty;
            _weight = query.Weight.Value;
            _style = query.Style;
            _stretch = query.Stretch;
            int hash = HashCodeCompat.Combine(codePoint, _weight, (int)_style, (int)_stretch);
            hash = HashCodeCompat.Combine(hash, StringComparer.Ordinal.GetHashCode(_locale), _families.Count);
            for (int i = 0; i < _families.Count; i++)
            {
                string? family = _families[i];
                hash = HashCodeCompat.Combine(hash, family is null ? 0 : StringComparer.Ordinal.GetHashCode(family));
            }
            _hash = hash;
        }

        private FallbackKey(in FallbackKey key, IReadOnlyList<string> families)
        {
            this = key;
            _families = families;
        }

        public FallbackKey Detach()
        {
            int count = _families.Count;
            var array = new string[count];
            for (int i = 0; i < count; i++) array[i] = _families[i];
            return new FallbackKey(in this, array);
        }

        public bool Equals(FallbackKey other)
        {
            if (_hash != other._hash || _codePoint != other._codePoint || _weight != other._weight ||
                _style != other._style || _stretch != other._stretch ||
                !string.Equals(_locale, other._locale, StringComparison.Ordinal) ||
                _families.Count != other._families.Count) return false;
            for (int i = 0; i < _families.Count; i++)
            {
                if (!string.Equals(_families[i], other._families[i], StringComparison.Ordinal)) return false;
            }
            return true;
        }

        public override bool Equals(object? obj) => obj is FallbackKey other && Equals(other);
        public override int GetHashCode() => _hash;
    }
}
