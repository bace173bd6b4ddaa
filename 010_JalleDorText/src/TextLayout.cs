/*
 * Builds a laid-out paragraph from a source string, a paragraph style, style spans, placeholders
 * and inline boxes. The constructor either takes a fast path for one plain left-to-right run
 * shaped by the OpenType shaper, filling items, units, segments and glyph IDs directly, or runs
 * the general pipeline. That pipeline resolves per-character styles, applies text transforms,
 * collapses white space into zero-width spaces, finds grapheme and break boundaries, resolves bidi
 * levels, itemizes, builds pieces and units, anchors inline-box edges and builds segments.
 * Per-style font data comes from a small per-thread cache, and temporary buffers come from rented
 * scratch that is returned in a finally block. Rich data (spans, placeholders, boxes, paragraph
 * starts, edge marks) lives in a lazily created object, so plain layouts carry none.
 */
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;
using JalleDor.Unicode;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace JalleDor.Text;

/// <summary>
/// A paragraph of styled text laid out against a text engine.
/// </summary>
public sealed partial class TextLayout
{
    /// <summary>
    /// Written over every position that white-space processing flags as Removed, so the processed
    /// text keeps the source length and every index still lines up with the source string.
    /// </summary>
    private const char Zwsp = '\u200B';
    private const float Epsilon = 0.001f;

    private readonly TextEngine _engine;
    private ParagraphStyle _style;
    private string _source;
    /// <summary>
    /// Text after transforms and white-space processing: the source string itself when neither step
    /// changed anything, otherwise the mutated char array; read through TextSpanOf or TextMemoryOf.
    /// </summary>
    private object _text;
    /// <summary>
    /// Text handed to shaping; the fast path uses the source string, the general path whatever
    /// BuildShapeText returns.
    /// </summary>
    private object _shapeText;
    private ValueList<LineInfo> _lines;
    private ValueList<Frag> _frags;
    [ThreadStatic] private static List<(int start, int end)> t_ranges;
    private bool _laidOut;
    private bool _exceeded;
    private float _width;
    private float _height;
    /// <summary>
    /// Assigned only in the constructor; LevelAt reads a null array as level 0 at every index.
    /// </summary>
    private readonly byte[] _levels;     // per UTF-16 unit, null when single-direction
    private StyleInfo[] _styles;         // distinct styles
    private StyleInfo _strutStyle;
    private float _strutAbove, _strutBelow, _strutXHeight;
    private Item[] _items;
    private Piece[] _pieces;
    // Glyph IDs of the single direct piece on the fast path.
    private ushort[] _directGlyphs;
    /// <summary>
    /// _unitCount holds the number of valid units: the general path sets it to the array length,
    /// the fast path to the count its populate step reports.
    /// </summary>
    private Unit[] _units;
    private int _unitCount;
    // UTF-16 index -> unit index. Null when every UTF-16 unit is its own unit.
    private readonly int[] _unitOfChar;
    /// <summary>
    /// As with units, _segmentCount rather than the array length bounds the valid segments.
    /// </summary>
    private Segment[] _segments;
    private int _segmentCount;
    /// <summary>
    /// 0 on the fast path; otherwise the single paragraph level reported by ResolveBidi.
    /// </summary>
    private byte _singleParaLevel;
    private PaintData _paintData;
    private LayoutExtras _layoutExtras;

    public const float MaxFiniteWidth = 1_000_000_000f;

    /// <summary>
    /// Whether the layout has been marked as shared.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool IsShared => _isShared;

    /// <summary>See <see cref="IsShared"/>.</summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public void MarkShared() => _isShared = true;

    /// <summary>
    /// Set only by MarkShared; nothing shown here clears it.
    /// </summary>
    private bool _isShared;
    /// <summary>
    /// Null unless the constructor saw spans, placeholders or boxes, or bidi reported paragraph
    /// data; the accessors below then fall back to empty arrays or null.
    /// </summary>
    private RichData _rich;

    private PaintData _reusableFastPaintData;

    /// <summary>
    /// Must be a power of two, because SharedStyles picks a set by masking with StyleCacheSets - 1;
    /// each set has two slots, so the cache array holds 64 entries.
    /// </summary>
    private const int StyleCacheSets = 32;
    /// <summary>
    /// One cache per thread, so lookups and the slot swaps in SharedStyles need no locking.
    /// </summary>
    [ThreadStatic] private static StyleCacheEntry[] t_styleCache;

    /// <summary>
    /// Two 64-bit masks read by IsSafeAsciiBreakChar: bit c of the low mask answers for chars 0 to
    /// 63, bit c - 64 of the high mask for chars 64 to 127.
    /// </summary>
    private const ulong SafeAsciiBreakLo = 8358404145002053632UL;
    private const ulong SafeAsciiBreakHi = 5188146769791287295UL;

    [ThreadStatic] private static List<VisualUnit> t_visual;
    [ThreadStatic] private static List<VisualUnit> t_visualAll;
    private const int MaxRetainedVisualUnits = 4096;

    private const byte SideBefore = 0;
    private const byte SideAfter = 1;
    private const int TrailingEdgeItem = -2;

    [ThreadStatic] private static List<FragmentBuilder> t_fragmentBuilders;
    [ThreadStatic] private static PaintBuildScratch t_paintScratch;

    private const int MaxDecorationPieces = 4096;
    private const int MaxDecorationPiecesPerLayout = 65536;

    /// <summary>
    /// Creates the rich data on first need; the general path calls it when bidi reports paragraph
    /// starts or when inline boxes need edge data.
    /// </summary>
    private RichData EnsureRich() => _rich ??= new RichData();

    /// <summary>
    /// These array accessors return a shared empty array when there is no rich data, so callers can
    /// read Length or iterate without null checks.
    /// </summary>
    private StyleSpan[] _spanList
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _rich is { } rich ? rich.Spans : Array.Empty<StyleSpan>();
    }

    private PlaceholderRun[] _placeholders
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _rich is { } rich ? rich.Placeholders : Array.Empty<PlaceholderRun>();
    }

    private InlineBoxRun[] _boxes
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _rich is { } rich ? rich.Boxes : Array.Empty<InlineBoxRun>();
    }

    private EdgeMark[] _edgeMarks
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _rich is { } rich ? rich.EdgeMarks : Array.Empty<EdgeMark>();
    }

    /// <summary>
    /// Unlike the array accessors above, the edge arrays come back null, not empty, when there is
    /// no rich data.
    /// </summary>
    private float[] _edgeBefore
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _rich?.EdgeBefore;
    }

    private float[] _edgeAfter
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _rich?.EdgeAfter;
    }

    private float _minIntrinsic = float.NaN, _maxIntrinsic = float.NaN, _maxWidth = float.NaN;

    /// <summary>
    /// Both text fields hold either a string or a char[]; any other value, including null, reads as
    /// empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ReadOnlySpan<char> TextSpanOf(object textOrChars) =>
        textOrChars switch
        {
            string s => s.AsSpan(),
            char[] chars => chars.AsSpan(),
            _ => ReadOnlySpan<char>.Empty
        };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ReadOnlyMemory<char> TextMemoryOf(object textOrChars) =>
        textOrChars switch
        {
            string s => s.AsMemory(),
            char[] chars => new ReadOnlyMemory<char>(chars),
            _ => ReadOnlyMemory<char>.Empty
        };

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private byte LevelAt(int index) => _levels != null ? _levels[index] : (byte) 0;

    /// <summary>
    /// Identity mapping when the map is null, which the constructor arranges when each UTF-16 unit
    /// forms its own grapheme.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private int UnitOfChar(int index) => _unitOfChar != null ? _unitOfChar[index] : index;

    // ------------------------------------------------------------------ //
    // Construction

    internal TextLayout(TextEngine engine, ParagraphStyle style, string text, StyleSpan[] spans, PlaceholderRun[] placeholders, InlineBoxRun[] boxes = null)
    {
        _engine = engine;
        _style = style;
        _source = text;
        // Only boxes may be null; spans and placeholders are read for Length right away, so they
        // must be non-null.
        boxes ??= Array.Empty<InlineBoxRun>();
        if (spans.Length > 0 || placeholders.Length > 0 || boxes.Length > 0)
            _rich = new RichData { Spans = spans, Placeholders = placeholders, Boxes = boxes };

        int n = text.Length;
        // Fast-path outputs; they stay null unless TryPopulateFastSingleAscii succeeds, and on
        // failure the general path below builds everything itself.
        Item[] fastItems = null;
        Unit[] fastUnits = null;
        Segment[] fastSegments = null;

        // Fast path: one plain LTR text run, no transform / whitespace work, default break policy, default shaper,
        // no placeholders / boxes. Everything else goes through the general pipeline below.
        if (n > 0 && placeholders.Length == 0 && boxes.Length == 0 &&
            (spans.Length == 0 || (spans.Length == 1 && spans[0].Start == 0 && spans[0].End == n)) &&
            style.Direction != ParagraphDirection.RightToLeft &&
            style.WordBreak == WordBreak.Normal &&
            style.WhiteSpace != WhiteSpace.BreakSpaces &&
            ReferenceEquals(engine.Shaper, OpenTypeShaper.Instance) &&
            (spans.Length == 0 || ReferenceEquals(spans[0].Style, style.TextStyle)
                ? SharedStyles(style.TextStyle)
                : (SharedStyles(style.TextStyle).Style, SharedStyles(spans[0].Style).Styles)) is var (strutStyle, styles) &&
            styles[0] is var main &&
            main.Style.TextTransform == TextTransform.None &&
            (main.Features is null || main.Features.Length == 0) &&
            main.Style.Variation.IsDefault &&
            main.Primary is OpenTypeFace otFace &&
            TryPopulateFastSingleAscii(style, text, otFace, main, strutStyle,
                ref fastItems, ref fastUnits, out int fastUnitCount,
                ref fastSegments, out int fastSegmentCount,
                out ushort[] fastGlyphs, out float fastAbove, out float fastBelow, out float fastXHeight))
        {
            // A single span reaches here only if it covers exactly [0, n). The style pair comes
            // from one cache entry when that span uses the paragraph's text style, otherwise the
            // strut from the paragraph style and the run styles from the span style. Any failed
            // check, including TryPopulateFastSingleAscii declining, falls through to the general
            // path.
            _strutStyle = strutStyle;
            _styles = styles;
            _strutAbove = fastAbove;
            _strutBelow = fastBelow;
            _strutXHeight = fastXHeight;

            // No transform or white-space rewrite runs here, so display and shaping text are both
            // the source string, with no bidi levels and one unit per UTF-16 unit.
            _text = text;
            _shapeText = text;
            _levels = null;
            _unitOfChar = null;
            _singleParaLevel = 0;
            _items = fastItems;
            // A shared static piece array; the run's glyph IDs live in _directGlyphs instead of
            // per-piece data.
            _pieces = s_singleDirectPiece;
            _directGlyphs = fastGlyphs;
            _units = fastUnits;
            _unitCount = fastUnitCount;
            _segments = fastSegments;
            _segmentCount = fastSegmentCount;
            return;
        }

        // General path — scratch is rented and returned in `finally`.
        char[] mutableText = null;
        // Every later step may fail; the finally block returns the scratch either way.
        BuildScratch scratch = BuildScratch.Rent();
        try
        {
            // Per UTF-16 index, an index into _styles; only the multi-span branch below writes it.
            Span<int> charStyle = BuildScratch.Take(ref scratch.CharStyle, n);
            if (spans.Length == 0 || (spans.Length == 1 && ReferenceEquals(spans[0].Style, style.TextStyle)))
            {
                (_strutStyle, _styles) = SharedStyles(style.TextStyle);
            }
            else if (spans.Length == 1)
            {
                _strutStyle = SharedStyles(style.TextStyle).Style;
                _styles = SharedStyles(spans[0].Style).Styles;
            }
            else
            {
                // With several spans the strut style is built outside the cache, and span styles
                // are deduplicated by reference, so two distinct TextStyle objects with equal
                // settings still get separate entries. Example: spans styled A, B, A give _styles
                // [A, B] and indexOf [0, 1, 0]. A span using the paragraph text style reuses the
                // _strutStyle instance.
                _strutStyle = CreateStyleInfo(style.TextStyle);
                var indexOf = new int[spans.Length];
                var indices = new Dictionary<TextStyle, int>(spans.Length, ReferenceEqualityComparer.Instance);
                var distinct = new List<StyleInfo>(spans.Length);
                for (int i = 0; i < spans.Length; i++)
                {
                    if (!indices.TryGetValue(spans[i].Style, out int j))
                    {
                        j = distinct.Count;
                        distinct.Add(ReferenceEquals(spans[i].Style, style.TextStyle) ? _strutStyle : CreateStyleInfo(spans[i].Style));
                        indices.Add(spans[i].Style, j);
                    }
                    indexOf[i] = j;
                }
                _styles = distinct.ToArray();
                // Later spans overwrite earlier ones where they overlap; chars outside every span
                // keep whatever Take supplied.
                for (int i = 0; i < spans.Length; i++)
                    for (int j = spans[i].Start; j < spans[i].End; j++)
                        charStyle[j] = indexOf[i];
            }

            // The strut uses the paragraph style's primary face; its x-height is scaled from font
            // units to the style's size.
            ComputeVerticalMetrics(_strutStyle, _strutStyle.Primary, out _strutAbove, out _strutBelow);
            _strutXHeight = _strutStyle.Primary.Metrics.XHeight * _strutStyle.Primary.Metrics.GetScale(_strutStyle.Size);

            // Placeholder offsets are marked first, so the transform and white-space steps can
            // leave those chars alone.
            var flags = BuildScratch.Take(ref scratch.Flags, n);
            foreach (var ph in placeholders)
                flags[ph.Offset] |= CharFlags.Placeholder;

            // Both steps copy the source into mutableText only on their first change and share
            // that one copy, so the transform's result is what white-space processing then
            // rewrites.
            ApplyTextTransform(text, ref mutableText, charStyle, flags);
            ProcessWhiteSpace(text, ref mutableText, flags);

            // Set only after both rewrites, since grapheme and break detection below read _text.
            _text = (object) mutableText ?? text;
            ReadOnlySpan<int> graphemes = ComputeGraphemes(scratch);
            ReadOnlySpan<byte> glines = ComputeBreaks(graphemes, flags, scratch);

            // Paragraph starts and levels are stored only when ResolveBidi reports them, which
            // keeps plain layouts free of rich data.
            _levels = ResolveBidi(out int[] paraStarts, out byte[] paraLevels, out _singleParaLevel);
            if (paraStarts != null)
            {
                RichData rich = EnsureRich();
                rich.ParaStarts = paraStarts;
                rich.ParaLevels = paraLevels;
            }
            _shapeText = BuildShapeText(flags);
            _items = Itemize(graphemes, charStyle, flags, scratch.Items);
            // Boundary count n + 1 means n graphemes of one UTF-16 unit each, so the identity
            // mapping suffices; any multi-unit grapheme needs a real map.
            _unitOfChar = graphemes.Length == n + 1 ? null : new int[n];

            BuildPiecesAndUnits(graphemes, glines, scratch.Pieces, out _pieces, out _units);
            _unitCount = _units.Length;
            // Box edges are anchored only after pieces and units exist, and only when boxes were
            // given.
            if (boxes.Length > 0)
            {
                AnchorInlineBoxEdges(out EdgeMark[] marks, out float[] before, out float[] after);
                RichData rich = EnsureRich();
                rich.EdgeMarks = marks;
                rich.EdgeBefore = before;
                rich.EdgeAfter = after;
            }
            _segments = BuildSegments();
            _segmentCount = _segments.Length;
        }
        finally
        {
            BuildScratch.Return(scratch);
        }
    }

    /// <summary>
    /// Style info for <paramref name="s"/>, cached per thread in a two-way set-associative cache keyed by style identity.
    /// </summary>
    private (StyleInfo Style, StyleInfo[] Styles) SharedStyles(TextStyle s)
    {
        // The primary face is resolved on every call, and a cached entry counts only if its face,
        // family list, engine and paragraph line height still match. Set choice masks the identity
        // hash: a hash ending in binary 00101 picks set 5, slots 10 and 11. A hit in the first
        // slot changes nothing; a hit in the second slot or a miss moves the entry to the first
        // slot and the old first entry to the second, dropping the old second entry on a miss.
        FontFace primary = ResolvePrimary(s, out FontQuery query);
        StyleCacheEntry[] cache = t_styleCache ??= new StyleCacheEntry[StyleCacheSets * 2];
        int baseIndex = 2 * (RuntimeHelpers.GetHashCode(s) & (StyleCacheSets - 1));
        StyleCacheEntry entry = cache[baseIndex];
        if (!SameStyleInfo(entry, s, primary, query))
        {
            entry = cache[baseIndex + 1];
            if (!SameStyleInfo(entry, s, primary, query))
                entry = new StyleCacheEntry(_engine, _style.LineHeight, CreateStyleInfo(s, primary, query));
            cache[baseIndex + 1] = cache[baseIndex];
            cache[baseIndex] = entry;
        }

        return (entry.Info, entry.Array);
    }

    /// <summary>
    /// Every comparison is by reference, so an equal but distinct family list or style object
    /// counts as a miss.
    /// </summary>
    private bool SameStyleInfo(StyleCacheEntry e, TextStyle s, FontFace primary, in FontQuery query) =>
        e is not null &&
        ReferenceEquals(e.Info.Style, s) &&
        ReferenceEquals(e.Engine, _engine) &&
        ReferenceEquals(e.Info.Primary, primary) &&
        ReferenceEquals(e.Info.Query.Families, query.Families) &&
        e.ParagraphLineHeight.Equals(_style.LineHeight);

    public string Text => _source;

    public ParagraphStyle Style => _style;

    public int PlaceholderCount => _placeholders.Length;

    /// <summary>
    /// Linear scan over half-open [Start, End) ranges; the first span that contains the offset
    /// wins, and offsets outside every span get the paragraph text style.
    /// </summary>
    public TextStyle GetStyleAt(int offset)
    {
        foreach (var span in _spanList)
            if (offset >= span.Start && offset < span.End)
                return span.Style;
        return _style.TextStyle;
    }

    // ------------------------------------------------------------------ //
    // Build

    private StyleInfo CreateStyleInfo(TextStyle s) =>
        CreateStyleInfo(s, ResolvePrimary(s, out FontQuery query), query);

    /// <summary>
    /// Fallback chain: the style's families, or the engine defaults when it has none; then the
    /// engine defaults; then the first registered family name; finally NullFontFace. The out query
    /// is the last one tried, so it describes the face actually matched.
    /// </summary>
    private FontFace ResolvePrimary(TextStyle s, out FontQuery query)
    {
        IReadOnlyList<string> families = s.FontFamilies is { Count: > 0 } fam ? fam : _engine.DefaultFontFamilies;
        query = new FontQuery(families, s.FontWeight, s.FontStyle, s.FontStretch);
        var fonts = _engine.Fonts;
        FontFace primary = fonts.Match(in query);
        if (primary == null)
        {
            query = new FontQuery(_engine.DefaultFontFamilies, s.FontWeight, s.FontStyle, s.FontStretch);
            primary = fonts.Match(in query);
            if (primary == null && fonts.FamilyNames is { Count: > 0 } names)
            {
                query = new FontQuery(names[0], s.FontWeight, s.FontStyle, s.FontStretch);
                primary = fonts.Match(in query);
            }
        }

        return primary ?? NullFontFace.Instance;
    }

    private StyleInfo CreateStyleInfo(TextStyle s, FontFace primary, in FontQuery query)
    {
        // Clamped to plus or minus 100000; any nonzero letter spacing puts the entries of
        // s_noOptionalLigatures ahead of the user features.
        float letterSpacing = TextStyle.Sanitize(s.LetterSpacing, -100_000f, 100_000f);
        int optional = letterSpacing != 0 ? s_noOptionalLigatures.Length : 0;
        int user = s.Features?.Count ?? 0;

        FontFeature[] features = null;
        if (optional + user > 0)
        {
            features = new FontFeature[optional + user];
            for (int i = 0; i < optional; i++) features[i] = s_noOptionalLigatures[i];
            for (int i = 0; i < user; i++)
                features[optional + i] = new FontFeature(s.Features[i].Tag, s.Features[i].Value, 0, int.MaxValue);
        }

        return new StyleInfo
        {
            Style = s,
            Query = query,
            Primary = primary,
            Paint = s.Foreground != null ? new Paint(s.Foreground) : new Paint(s.Color),
            Size = s.EffectiveFontSize,
            LetterSpacing = letterSpacing,
            WordSpacing = TextStyle.Sanitize(s.WordSpacing, -100_000f, 100_000f),
            LineHeight = s.LineHeight ?? _style.LineHeight,
            Features = features
        };
    }

    // (above, below) baseline extents for this style's primary face. The half-leading is taken against ascent and
    // descent only; the face's line gap enters just the natural line height passed to the line-height rule.
    private static void ComputeVerticalMetrics(StyleInfo style, FontFace face, out float above, out float below)
    {
        // The descender is negated into a positive depth and a negative line gap counts as zero.
        // Example: ascent 16, descent 4, gap 2; if the rule resolves the 22 natural height to 30,
        // half-leading is (30 - 20) / 2 = 5, so above 21 and below 9. A result under 20 makes
        // half-leading negative and shrinks both extents.
        FontMetrics m = face.Metrics;
        float scale = m.GetScale(style.Size);
        float ascent = m.Ascender * scale;
        float descent = -m.Descender * scale;
        float gap = Math.Max(0, m.LineGap) * scale;
        float total = style.LineHeight.Resolve(style.Size, ascent + descent + gap);
        float halfLeading = (total - (ascent + descent)) / 2f;
        above = ascent + halfLeading;
        below = descent + halfLeading;
    }

    /// <summary>
    /// Returns at once when no style has a transform, so no copy of the text is made.
    /// </summary>
    private void ApplyTextTransform(string source, ref char[] mutableText, Span<int> charStyle, Span<CharFlags> flags)
    {
        bool any = false, needsWordBoundaries = false;
        foreach (var st in _styles)
        {
            any |= st.Style.TextTransform != TextTransform.None;
            needsWordBoundaries |= st.Style.TextTransform == TextTransform.Capitalize;
        }

        if (!any)
            return;

        char[] mapped = mutableText ??= source.ToCharArray();

        // Writes only when the mapped code point has the same UTF-16 length as the original;
        // mappings that change length are skipped, which keeps every index aligned with the
        // source.
        void Replace(int index, int length, int codePoint)
        {
            if (CodePoint.Utf16Length(codePoint) == length)
                CodePoint.Encode(codePoint, mapped.AsSpan(index, length));
        }

        int n = 0;
        for (int i = 0; i < mapped.Length;)
        {
            // Decode sets n to the code point's UTF-16 length, which advances the loop; the style
            // is looked up at the first unit of the code point.
            int cp = CodePoint.Decode(mapped, i, ref n);
            var transform = _styles[charStyle[i]].Style.TextTransform;
            if ((flags[i] & CharFlags.Placeholder) == 0)
            {
                if (transform == TextTransform.Uppercase || transform == TextTransform.Lowercase)
                    Replace(i, n, transform == TextTransform.Uppercase ? UnicodeData.ToUpper(cp) : UnicodeData.ToLower(cp));
            }
            i += n;
        }

        if (!needsWordBoundaries)
            return;

        // Word boundaries come from the original text; the first letter of each word-like segment is title-cased.
        WordEnumerator e = TextSegmenter.EnumerateWords(_source.AsSpan());
        while (e.MoveNext())
        {
            WordSegment w = e.Current;
            if (!w.IsWordLike)
                continue;
            for (int i = w.Start; i < w.End;)
            {
                int cp = CodePoint.Decode(mapped, i, ref n);
                if (IsLetter(UnicodeData.GetGeneralCategory(cp)))
                {
                    if (_styles[charStyle[i]].Style.TextTransform == TextTransform.Capitalize)
                        Replace(i, n, UnicodeData.ToTitle(cp));
                    break;
                }
                i += n;
            }
        }
    }

    /// <summary>
    /// Relies on GeneralCategory listing the letter categories first, ending at OtherLetter.
    /// </summary>
    private static bool IsLetter(GeneralCategory gc) => gc <= GeneralCategory.OtherLetter;

    private static bool IsLetterOrNumber(GeneralCategory gc) => gc <= GeneralCategory.OtherLetter || (gc >= GeneralCategory.DecimalDigit && gc <= GeneralCategory.OtherNumber);

    private static bool IsSegmentBreak(char c) => c == '\n' || c == '\r';

    private void ProcessWhiteSpace(string source, ref char[] mutableText, Span<CharFlags> flags)
    {
        // Styles that do not collapse spaces keep the text exactly as given.
        if (!_style.CollapsesSpaces)
            return;

        ReadOnlySpan<char> original = mutableText is not null ? mutableText.AsSpan() : source.AsSpan();
        int n = original.Length;
        if (n == 0)
            return;

        // Without placeholders, nothing needs doing when there are no control characters, no leading or doubled
        // spaces and no NEL/LS/PS.
        if (_placeholders.Length == 0)
        {
            // Pinned scan that gives up at the first char below space, a space at index 0, a space
            // after a space, NEL (U+0085), LS (U+2028) or PS (U+2029); text without any of these
            // is returned untouched.
            bool normalized = true;
            unsafe
            {
                fixed (char* chars = &original.GetPinnableReference())
                {
                    for (int i = 0; i < n; i++)
                    {
                        char c = chars[i];
                        if (c >= ' ')
                        {
                            if (c != ' ' || (i != 0 && chars[i - 1] != ' '))
                            {
                                if (c < '\x85')
                                    continue;

                                if (c != '\x85' && c != '\u2028' && c != '\u2029')
                                    continue;
                            }
                        }

                        normalized = false;
                        break;
                    }
                }
            }

            if (normalized)
                return;
        }

        char[] mutable = mutableText ??= source.ToCharArray();
        bool preserve = _style.PreservesNewlines;

        // Tab becomes an ordinary space everywhere.
        for (int i = 0; i < n; i++)
            if (mutable[i] == '\t')
                mutable[i] = ' ';

        // Spaces around a segment break never survive.
        for (int i = 0; i < n; i++)
        {
            if (!IsSegmentBreak(mutable[i]))
                continue;

            // Both loops walk outward over runs of spaces only, so every space touching a CR or LF
            // is flagged.
            for (int j = i - 1; j >= 0 && mutable[j] == ' '; j--)
                flags[j] |= CharFlags.Removed;
            for (int j = i + 1; j < n && mutable[j] == ' '; j++)
                flags[j] |= CharFlags.Removed;
        }

        if (!preserve)
        {
            // A segment break right after another one is removed; one between East Asian (non-Hangul) characters
            // is removed as well; any other becomes a space.
            int previous = -1;
            for (int i = 0; i < n; i++)
            {
                if ((flags[i] & CharFlags.Removed) != 0)
                    continue;

                if (IsSegmentBreak(mutable[i]))
                {
                    if (previous >= 0 && IsSegmentBreak(_source[previous]))
                    {
                        flags[i] |= CharFlags.Removed;
                    }
                    else
                    {
                        // The look-ahead skips removed chars and further breaks to reach the next
                        // char that will survive.
                        int next = i + 1;
                        while (next < n && ((flags[next] & CharFlags.Removed) != 0 || IsSegmentBreak(mutable[next])))
                            next++;

                        if (previous >= 0 && next < n &&
                            IsEastAsianNonHangul(CodePoint.DecodeBefore(mutable, previous + 1, out _)) &&
                            IsEastAsianNonHangul(CodePoint.Decode(mutable, next)))
                        {
                            flags[i] |= CharFlags.Removed;
                        }
                        else
                        {
                            mutable[i] = ' ';
                            previous = i;
                        }
                    }
                }
                else
                {
                    previous = i;
                }
            }
        }

        // A space at the start, after a hard break, or after another space is removed.
        bool trailingSpace = true;
        for (int i = 0; i < n; i++)
        {
            if ((flags[i] & CharFlags.Removed) != 0)
                continue;

            char c = mutable[i];
            if (c == ' ' && (flags[i] & CharFlags.Placeholder) == 0)
            {
                if (trailingSpace)
                    flags[i] |= CharFlags.Removed;
                trailingSpace = true;
            }
            else
            {
                // ASCII hard breaks are LF, VT, FF and CR; other chars are checked by line-break
                // class. Without preserved newlines, CR and LF were already turned into spaces
                // above, so here they act as spaces.
                bool hard = c < 128
                    ? c is '\n' or '\x0B' or '\f' or '\r'
                    : IsHardBreakChar(c);
                trailingSpace = hard;
            }
        }

        // Removed chars become Zwsp instead of being deleted, so text length and indices stay
        // unchanged.
        for (int i = 0; i < n; i++)
            if ((flags[i] & CharFlags.Removed) != 0)
                mutable[i] = Zwsp;
    }

    /// <summary>
    /// True only for fullwidth, wide or halfwidth chars outside the Hangul script; ambiguous,
    /// narrow and neutral widths return false.
    /// </summary>
    private static bool IsEastAsianNonHangul(int cp)
    {
        EastAsianWidth w = UnicodeData.GetEastAsianWidth(cp);
        if (w != EastAsianWidth.Fullwidth && w != EastAsianWidth.Wide && w != EastAsianWidth.Halfwidth)
            return false;
        return UnicodeData.GetScript(cp) != Script.Hangul;
    }

    private static bool IsHardBreakChar(int cp)
    {
        LineBreakClass lb = UnicodeData.GetLineBreakClass(cp);
        return lb == LineBreakClass.MandatoryBreak || lb == LineBreakClass.CarriageReturn || lb == LineBreakClass.NextLine || lb == LineBreakClass.LineFeed;
    }

    /// <summary>
    /// Returns strictly increasing grapheme start offsets ending with n, taken from the scratch
    /// buffer and sliced to length.
    /// </summary>
    private ReadOnlySpan<int> ComputeGraphemes(BuildScratch scratch)
    {
        ReadOnlySpan<char> text = TextSpanOf(_text);
        int n = text.Length;

        // At most one boundary per char plus the final n.
        Span<int> boundaries = BuildScratch.Take(ref scratch.Graphemes, n + 1);
        int natural = 0;

        // Fast path: no placeholders and every char from a set where each char is its own grapheme,
        // so the answer is just [0, 1, ..., n].
        if (_placeholders.Length == 0 && n > 0)
        {
            unsafe
            {
                fixed (char* src = &text.GetPinnableReference())
                fixed (int* dst = &boundaries.GetPinnableReference())
                {
                    bool allAscii = true;
                    for (int i = 0; i < n; i++)
                    {
                        char w = src[i];

                        if (w is >= ' ' and <= '~' || // printable ASCII
                            w is >= '\u4E00' and <= '\u9FFF' || // CJK Unified Ideographs
                            w is >= '\uFF01' and <= '\uFF5E' || // fullwidth ASCII variants
                            w is >= '\u3000' and <= '\u3029' || // CJK symbols and punctuation
                            w == '\u2014') // em dash
                        {
                            dst[i] = i;
                            continue;
                        }

                        allAscii = false;
                        break;
                    }
                    // Each char in the listed ranges is taken as its own grapheme, so the result
                    // is 0, 1, ..., n without running the segmenter.
                    if (allAscii)
                    {
                        dst[n] = n;
                        return boundaries.Slice(0, n + 1);
                    }
                }
            }
        }

        var e = TextSegmenter.EnumerateGraphemes(text);
        while (e.MoveNext())
            boundaries[natural++] = e.Current.Start;
        boundaries[natural++] = n;

        // Each placeholder adds two synthetic boundaries, at its offset and offset + 1; si counts
        // them, si >> 1 picks the placeholder and si & 1 chooses start or end.
        if (_placeholders.Length == 0)
            return boundaries.Slice(0, natural);

        // Merge a synthetic boundary at each placeholder's start and end into the natural boundaries,
        // keeping the list strictly increasing.
        var merged = new List<int>(natural + 2 * _placeholders.Length);
        int ni = 0, si = 0, syn = 2 * _placeholders.Length;
        while (ni < natural || si < syn)
        {
            int next;
            if (si >= syn)
            {
                next = boundaries[ni++];
            }
            else
            {
                var ph = _placeholders[si >> 1];
                int synth = ph.Offset + (si & 1);
                if (ni < natural && boundaries[ni] <= synth)
                    next = boundaries[ni++];
                else
                {
                    next = synth;
                    si++;
                }
            }

            // Only values above the last one added are kept, so duplicates drop out. Example:
            // natural [0, 2, 3] with a placeholder at 1 yields synthetic 1 and 2 and merges to [0,
            // 1, 2, 3], the second 2 being dropped.
            if (merged.Count == 0 || merged[merged.Count - 1] < next)
                merged.Add(next);
        }

        // The merged list is copied back into the scratch buffer so the result is still a slice of
        // scratch.
        for (int i = 0; i < merged.Count; i++)
            boundaries[i] = merged[i];
        return boundaries.Slice(0, merged.Count);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool IsSafeAsciiBreakChar(char c)
    {
        // Chars from '@' up use bit c - 64 of the high mask, and any char at or above U+0080
        // returns false; below '@' the char is itself a shift under 64 into the low mask.
        if (c >= '@')
        {
            return c < '\u0080' && (SafeAsciiBreakHi >> (c - '@') & 1UL) != 0UL;
        }

        return (SafeAsciiBreakLo >> c & 1UL) != 0UL;
    }
}
