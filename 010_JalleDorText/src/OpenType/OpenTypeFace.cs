/*
 * Loads one face from sfnt font bytes and answers the text stack's questions about it: glyph
 * lookup, advances, kerning, bounds, outlines, color and bitmap glyphs, and line metrics. The
 * constructor parses only the tables needed up front: 'head', 'hhea', 'maxp' and 'hmtx', plus
 * optional OS/2, 'post' and 'name'. It then derives the metrics and descriptor. All other tables
 * are parsed lazily on first use through volatile publish-once fields, so one face can be shared
 * between threads. CFF decoding and outline assembly reuse per-thread scratch objects instead of
 * allocating per glyph.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;

using JalleDor.Text.OpenType.Layout;

namespace JalleDor.Text.OpenType;

public sealed partial class OpenTypeFace : FontFace
{
    /// <summary>
    /// The parsed sfnt table directory that every lazy table property and GetTable read from.
    /// </summary>
    private readonly SfntDirectory _directory;
    private readonly HeadTable _head;
    private readonly HheaTable _hhea;
    private readonly HmtxTable _hmtx;
    /// <summary>
    /// Glyph count from 'maxp'; glyph ids at or above it are treated as missing by lookup, outline
    /// and CFF decoding.
    /// </summary>
    private readonly int _numGlyphs;
    private readonly FontMetrics _metrics;
    private readonly FontDescriptor _descriptor;

    /// <summary>
    /// The order of these steps matters: OutlineFormat, _head, _hmtx and _numGlyphs must all be set
    /// before BuildMetrics runs. Its GlyphTop fallback goes through TryGetGlyph and
    /// TryGetGlyphBounds, which depend on them. Names must be set before BuildDescriptor.
    /// </summary>
    private OpenTypeFace(SfntDirectory directory, int faceIndex)
    {
        _directory = directory;
        FaceIndex = faceIndex;

        // Falls back to the 'bhed' tag when no 'head' table exists; either one is accepted as the
        // face header.
        if (!directory.TryGetTable(OpenTypeTag.Head, out ReadOnlyMemory<byte> headData) &&
            !directory.TryGetTable(BhedTag, out headData))
            throw new InvalidFontException("Missing required 'head' table.");
        if (!directory.TryGetTable(OpenTypeTag.Hhea, out ReadOnlyMemory<byte> hheaData))
            throw new InvalidFontException("Missing required 'hhea' table.");
        if (!directory.TryGetTable(OpenTypeTag.Maxp, out ReadOnlyMemory<byte> maxpData))
            throw new InvalidFontException("Missing required 'maxp' table.");

        _head = HeadTable.Parse(headData.Span);
        _hhea = HheaTable.Parse(hheaData.Span);
        _numGlyphs = MaxpTable.ParseNumGlyphs(maxpData.Span);
        // Unlike the checks above, 'hmtx' is fetched without a presence test, so its absence is
        // handled by GetTable rather than by this constructor.
        ReadOnlyMemory<byte> hmtxData = directory.GetTable(OpenTypeTag.Hmtx);
        _hmtx = new HmtxTable(hmtxData, _hhea.NumberOfHMetrics, _numGlyphs);

        // Optional tables: a missing or malformed OS/2, 'post' or 'name' yields null. Names falls
        // back to an empty FontNames so it is never null.
        Os2Table? os2 = TryParse(OpenTypeTag.OS2, static t => Os2Table.Parse(t.Span));
        PostTable? post = TryParse(OpenTypeTag.Post, static t => PostTable.Parse(t.Span));
        Names = TryParse(OpenTypeTag.Name, static t => new FontNames(t.Span)) ?? new FontNames();

        // Checks glyf with loca first, so a face carrying both TrueType and CFF data is treated as
        // TrueType. CFF is preferred over CFF2 when both are present.
        if (directory.Contains(OpenTypeTag.Glyf) && directory.Contains(OpenTypeTag.Loca))
            OutlineFormat = OutlineFormat.Truetype;
        else if (directory.Contains(OpenTypeTag.Cff))
            OutlineFormat = OutlineFormat.Cff;
        else if (directory.Contains(OpenTypeTag.Cff2))
            OutlineFormat = OutlineFormat.Cff2;
        else
            OutlineFormat = OutlineFormat.Unknown;

        _metrics = BuildMetrics(os2, post);
        _descriptor = BuildDescriptor(os2, post);
    }

    /// <summary>
    /// Returns null both when the tag is absent and when the parser throws InvalidFontException.
    /// Any other exception type still propagates to the caller.
    /// </summary>
    private T? TryParse<T>(uint tag, Func<ReadOnlyMemory<byte>, T> parse) where T : class
    {
        if (!_directory.TryGetTable(tag, out ReadOnlyMemory<byte> data))
            return null;

        try
        {
            return parse(data);
        }
        catch (InvalidFontException)
        {
            // Optional tables degrade gracefully.
            return null;
        }
    }

    /// <summary>Loads the face at <paramref name="faceIndex"/> from font bytes.</summary>
    public static OpenTypeFace Load(ReadOnlyMemory<byte> data, int faceIndex = 0)
    {
        return new OpenTypeFace(SfntDirectory.Read(data, faceIndex), faceIndex);
    }

    /// <summary>Loads a face from a file.</summary>
    public static OpenTypeFace Load(string path, int faceIndex = 0)
    {
        return Load(File.ReadAllBytes(path), faceIndex);
    }

    /// <summary>Loads every face of a (possibly collection) byte stream.</summary>
    public static IReadOnlyList<OpenTypeFace> LoadAll(ReadOnlyMemory<byte> data)
    {
        // Each face is loaded eagerly in order. A failure on any index throws out of LoadAll, and
        // no partial list is returned.
        int count = SfntDirectory.GetFaceCount(data.Span);
        var faces = new OpenTypeFace[count];
        for (int i = 0; i < count; i++)
            faces[i] = Load(data, i);

        return faces;
    }

    /// <summary>The number of faces in a byte stream (1 for a non-collection file).</summary>
    public static int GetFaceCount(ReadOnlySpan<byte> data)
    {
        return SfntDirectory.GetFaceCount(data);
    }

    /// <summary>Loads a face, returning <see langword="false"/> when the data is not a
    /// usable font rather than throwing.</summary>
    public static bool TryLoad(ReadOnlyMemory<byte> data, int faceIndex, [NotNullWhen(true)] out OpenTypeFace? face)
    {
        // Only the three listed exception types are turned into false. Anything else, such as an
        // I/O or null-reference error, still propagates.
        try
        {
            face = Load(data, faceIndex);
            return true;
        }
        catch (Exception exception) when (exception is InvalidFontException or
            NotSupportedException or ArgumentOutOfRangeException)
        {
            face = null;
            return false;
        }
    }

    /// <summary>The face index within its collection (0 for a non-collection file).</summary>
    public int FaceIndex { get; }

    /// <summary>The localized name strings.</summary>
    public FontNames Names { get; }

    public override FontDescriptor Descriptor => _descriptor;
    public override FontMetrics Metrics => _metrics;
    public override int GlyphCount => _numGlyphs;
    public override OutlineFormat OutlineFormat { get; }
    public override IReadOnlyList<VariationAxis> Axes => Fvar?.Axes ?? Array.Empty<VariationAxis>();

    /// <summary>The named instances declared by the face.</summary>
    public IReadOnlyList<NamedVariationInstance> NamedInstances => Fvar?.Instances ?? Array.Empty<NamedVariationInstance>();

    /// <summary>
    /// Creates a variation instance: a face whose glyphs, advances and kerning all follow
    /// the requested coordinates. Returns this face when <paramref name="variation"/> is
    /// the default or the face itself declares no variation axes.
    /// </summary>
    public FontFace WithVariations(in FontVariation variation)
    {
        // Returns this face unchanged when the variation is the default or no 'fvar' table parsed.
        // Otherwise the VariedFontFace wraps this face with the requested coordinates.
        return !variation.IsDefault && Fvar is not null ? new VariedFontFace(this, variation) : this;
    }

    /// <summary>The tags of every present table, in directory order.</summary>
    public IEnumerable<uint> TableTags => _directory.Tags;

    public override ReadOnlyMemory<byte> GetTable(uint tag) => _directory.GetTable(tag);

    /// <summary>
    /// Built lazily and once: if two threads race, CompareExchange keeps whichever instance was
    /// stored first. The loser discards its own copy and returns the winner, so every caller shares
    /// one OtFaceData.
    /// </summary>
    internal OtFaceData LayoutData
    {
        get
        {
            if (Volatile.Read(ref _layout) is OtFaceData existing)
                return existing;

            var created = new OtFaceData(this);
            return Interlocked.CompareExchange(ref _layout, created, null) as OtFaceData ?? created;
        }
    }

    private static readonly uint BhedTag = OpenTypeTag.Make("bhed");
    /// <summary>
    /// Sentinel stored in a lazy field when its table is missing or malformed, so the field becomes
    /// non-null and the parse is not retried.
    /// </summary>
    private static readonly object Absent = new();

    // `null` means "never parsed"; `Absent` marks a table that was looked for and is
    // missing or malformed. Re-running the parse under a race is harmless.
    private object? _cmap;
    private object? _kern;
    private object? _morx;
    private object? _kerx;
    private object? _glyf;
    private object? _cff;
    private object? _layout;
    private object? _fvar;
    private object? _avar;
    private object? _gvar;
    private object? _cpal;
    private object? _colr;
    private object? _sbix;
    private object? _cbdt;

    /// <summary>
    /// Stores the sentinel when value is null, but still returns the null. The first caller and
    /// later callers then both see null after the as-cast.
    /// </summary>
    private static T Publish<T>(ref object? field, T value) where T : class
    {
        // The writer fully constructs the table before this Volatile.Write, so an
        // acquire-load that sees the reference also sees the constructed table — no tearing.
        Volatile.Write(ref field, value ?? (object)Absent);
        return value;
    }

    /// <summary>
    /// On the first read the field is null, so the table is parsed and published. Later reads skip
    /// parsing, and the as-cast turns the Absent sentinel into null. The remaining table properties
    /// follow the same pattern.
    /// </summary>
    internal CmapTable? Cmap =>
        Volatile.Read(ref _cmap) is null ? Publish(ref _cmap, TryParse(OpenTypeTag.Cmap, CmapTable.Parse)) : _cmap as CmapTable;

    internal KernTable? Kern =>
        Volatile.Read(ref _kern) is null ? Publish(ref _kern, TryParse(OpenTypeTag.Kern, KernTable.Parse)) : _kern as KernTable;

    internal MorxTable? Morx =>
        Volatile.Read(ref _morx) is null ? Publish(ref _morx, TryParse(OpenTypeTag.Morx, MorxTable.Parse)) : _morx as MorxTable;

    internal KerxTable? Kerx =>
        Volatile.Read(ref _kerx) is null ? Publish(ref _kerx, TryParse(OpenTypeTag.Kerx, KerxTable.Parse)) : _kerx as KerxTable;

    /// <summary>
    /// Built only for TrueType faces with IndexToLocFormat 0 or 1; format 1 selects long 'loca'
    /// offsets. It is constructed directly rather than through TryParse, so constructor exceptions
    /// are not turned into Absent here.
    /// </summary>
    internal GlyfTable? Glyf =>
        Volatile.Read(ref _glyf) is null
            ? Publish(ref _glyf, _head.IndexToLocFormat is 0 or 1 && OutlineFormat == OutlineFormat.Truetype
                ? new GlyfTable(
                    GetTable(OpenTypeTag.Loca),
                    GetTable(OpenTypeTag.Glyf),
                    _head.IndexToLocFormat == 1,
                    _numGlyphs)
                : null)
            : _glyf as GlyfTable;

    /// <summary>
    /// Picks the 'CFF2' tag and CFF2 parsing mode when the outline format is Cff2, otherwise 'CFF
    /// '. Non-CFF faces publish Absent without touching either table.
    /// </summary>
    internal CffTable? Cff =>
        Volatile.Read(ref _cff) is null
            ? Publish(ref _cff, OutlineFormat is OutlineFormat.Cff or OutlineFormat.Cff2
                ? TryParse(
                    OutlineFormat == OutlineFormat.Cff2 ? OpenTypeTag.Cff2 : OpenTypeTag.Cff,
                    t => CffTable.Parse(t, OutlineFormat == OutlineFormat.Cff2, _numGlyphs))
                : null)
            : _cff as CffTable;

    /// <summary>
    /// Passes the raw 'name' table to the 'fvar' parser, or an empty span when there is none.
    /// </summary>
    internal FvarTable? Fvar =>
        Volatile.Read(ref _fvar) is null
            ? Publish(ref _fvar, TryParse(OpenTypeTag.Fvar,
                t => FvarTable.Parse(t, _directory.TryGetTable(OpenTypeTag.Name, out ReadOnlyMemory<byte> name)
                    ? name.Span
                    : ReadOnlySpan<byte>.Empty)))
            : _fvar as FvarTable;

    /// <summary>
    /// 'avar' and 'gvar' are only parsed when 'fvar' parsed. Each receives the fvar axis count, so
    /// reading either one forces Fvar first.
    /// </summary>
    internal AvarTable? Avar =>
        Volatile.Read(ref _avar) is null
            ? Publish(ref _avar, Fvar is { } fvar ? TryParse(OpenTypeTag.Avar, t => AvarTable.Parse(t, fvar.Axes.Length)) : null)
            : _avar as AvarTable;

    internal GvarTable? Gvar =>
        Volatile.Read(ref _gvar) is null
            ? Publish(ref _gvar, Fvar is { } fvar ? TryParse(OpenTypeTag.Gvar, t => GvarTable.Parse(t, fvar.Axes.Length)) : null)
            : _gvar as GvarTable;

    internal CpalTable? Cpal =>
        Volatile.Read(ref _cpal) is null ? Publish(ref _cpal, TryParse(OpenTypeTag.Cpal, CpalTable.Parse)) : _cpal as CpalTable;

    internal ColrTable? Colr =>
        Volatile.Read(ref _colr) is null ? Publish(ref _colr, TryParse(OpenTypeTag.Colr, ColrTable.Parse)) : _colr as ColrTable;

    internal SbixTable? Sbix =>
        Volatile.Read(ref _sbix) is null ? Publish(ref _sbix, TryParse(OpenTypeTag.Sbix, t => SbixTable.Parse(t, _numGlyphs))) : _sbix as SbixTable;

    /// <summary>
    /// CBDT is only parsed when a 'CBLC' table is present. Both tables' bytes go to CbdtTable.Parse
    /// together.
    /// </summary>
    internal CbdtTable? Cbdt =>
        Volatile.Read(ref _cbdt) is null
            ? Publish(ref _cbdt, _directory.TryGetTable(OpenTypeTag.Cblc, out ReadOnlyMemory<byte> cblc)
                ? TryParse(OpenTypeTag.Cbdt, cbdt => CbdtTable.Parse(cblc, cbdt))
                : null)
            : _cbdt as CbdtTable;

    /// <summary>True when the face carries a 'kern' table.</summary>
    public bool HasKerning => Kern is not null;

    /// <summary>
    /// Code points are range-checked through a uint cast, so negatives also fail: -1 becomes
    /// 0xFFFFFFFF, which exceeds 0x10FFFF. Glyph 0 and ids beyond maxp's count are reported as not
    /// found, and a malformed cmap subtable maps to 0.
    /// </summary>
    public override bool TryGetGlyph(int codePoint, out ushort glyph)
    {
        CmapTable? cmap = Cmap;
        if (cmap is not null && (uint)codePoint <= 0x10FFFF)
        {
            ushort value;
            try { value = cmap.Map(codePoint); }
            catch (InvalidFontException) { value = 0; }

            if (value != 0 && value < _numGlyphs)
            {
                glyph = value;
                return true;
            }
        }

        glyph = 0;
        return false;
    }

    /// <summary>
    /// Malformed 'hmtx' data yields an advance of 0 instead of an exception during layout.
    /// </summary>
    public override int GetAdvance(ushort glyph)
    {
        try { return _hmtx.GetAdvance(glyph); }
        catch (InvalidFontException) { return 0; }
    }

    /// <summary>The LSB of a glyph in font units; 0 on malformed data.</summary>
    public int GetLeftSideBearing(ushort glyph)
    {
        try { return _hmtx.GetLeftSideBearing(glyph); }
        catch (InvalidFontException) { return 0; }
    }

    /// <summary>
    /// Only the legacy 'kern' table is consulted here. A face without it, or with a malformed pair
    /// lookup, reports zero kerning.
    /// </summary>
    public override int GetKerning(ushort left, ushort right)
    {
        KernTable? kern = Kern;
        if (kern is null)
            return 0;

        try { return kern.GetKerning(left, right); }
        catch (InvalidFontException) { return 0; }
    }

    public override bool TryGetGlyphBounds(ushort glyph, out Rect bounds)
    {
        bounds = default;

        // Cff is non-null only for CFF or CFF2 faces, so this branch and the glyf branch below
        // never both apply. CFF bounds come from the decoded outline, including any font matrix.
        if (Cff is not null)
        {
            CffOutline? cff = DecodeCff(glyph);
            if (cff is null || !cff.TryGetBounds(out float cxMin, out float cyMin, out float cxMax, out float cyMax))
                return false;

            // Flips y-up font units into the y-down shared space. With yMin -10 and yMax 700, the
            // rect's top is -700 and its height is 710.
            bounds = new Rect(cxMin, -cyMax, cxMax - cxMin, cyMax - cyMin);
            return true;
        }

        GlyfTable? glyf = Glyf;
        if (glyf is null)
            return false;

        try
        {
            if (!glyf.TryGetBounds(glyph, out short xMin, out short yMin, out short xMax, out short yMax))
                return false;
            // Boxes whose max lies below their min are reported as having no bounds rather than
            // returned as negative-size rects.
            if (xMax < xMin || yMax < yMin)
                return false;

            // Glyph coordinates are y-up; the shared space is y-down. The max of the
            // glyph maps to the top.
            bounds = new Rect(xMin, -yMax, xMax - xMin, yMax - yMin);
            return true;
        }
        catch (InvalidFontException)
        {
            return false;
        }
    }

    /// <summary>
    /// Per-thread CFF scratch state: an interpreter bound to one CffTable, the table it was built
    /// for, and a reusable outline buffer.
    /// </summary>
    [ThreadStatic] private static CffInterpreter? t_cffInterpreter;
    [ThreadStatic] private static CffTable? t_cffTable;
    [ThreadStatic] private static CffOutline? t_cffOutline;

    private CffOutline? DecodeCff(ushort glyph)
    {
        CffTable? cff = Cff;
        if (cff is null || glyph >= _numGlyphs)
            return null;

        // The cached interpreter is rebuilt whenever this thread decodes from a different face's
        // CffTable than it last used.
        if (!ReferenceEquals(t_cffTable, cff))
        {
            t_cffInterpreter = new CffInterpreter(cff);
            t_cffTable = cff;
        }

        // The same outline instance is returned on every call from this thread. Its contents must
        // therefore be consumed before the next DecodeCff on that thread.
        CffOutline outline = t_cffOutline ??= new CffOutline();

        try
        {
            t_cffInterpreter!.Decode(glyph, outline);
            // Applies a design-space font matrix, scaled with UnitsPerEm, when the CFF data
            // supplies one for this glyph.
            if (cff.TryGetDesignFontMatrix(glyph, _head.UnitsPerEm, out Matrix3x2 matrix))
                outline.ApplyMatrix(matrix);
            return outline;
        }
        catch (InvalidFontException)
        {
            return null;
        }
    }

    [ThreadStatic] private static GlyphOutline? t_outline;

    public override bool GetOutline(ushort glyph, in FontVariation variation, PathBuilder sink,
        in Matrix3x2 transform)
    {
        if (sink is null)
            throw new ArgumentNullException(nameof(sink));

        if (glyph >= _numGlyphs)
            return false;

        // CFF faces are decoded by DecodeCff and emitted directly; the glyf branch below is the
        // only place gvar deltas are applied.
        if (OutlineFormat is OutlineFormat.Cff or OutlineFormat.Cff2)
        {
            CffOutline? cff = DecodeCff(glyph);
            if (cff is null)
                return false;

            cff.Emit(sink, transform);
            return true;
        }

        GlyfTable? glyf = Glyf;
        if (glyf is null)
            return false;

        // Per-thread reusable GlyphOutline. Emit is called outside the try, so exceptions raised
        // while emitting are not swallowed.
        GlyphOutline outline = t_outline ??= new GlyphOutline();

        try
        {
            // Variations are applied only when the request is non-default and both 'fvar' and
            // 'gvar' exist with at least one axis. Any other case decodes the default outline.
            if (!variation.IsDefault && Fvar is { } fvar && Gvar is { } gvar && fvar.Axes.Length > 0)
            {
                // Up to 32 normalized coordinates live on the stack; more axes fall back to a heap
                // array.
                Span<float> coordinates = fvar.Axes.Length <= 32
                    ? stackalloc float[fvar.Axes.Length]
                    : new float[fvar.Axes.Length];
                // Converts user-space axis values into normalized coordinates, passing 'avar'
                // (possibly null) for the remapping.
                fvar.Normalize(variation, Avar, coordinates);
                glyf.Decode(glyph, outline, gvar, coordinates);
            }
            else
            {
                glyf.Decode(glyph, outline);
            }
        }
        catch (InvalidFontException)
        {
            // A malformed glyph draws as nothing rather than throwing mid-text.
            return false;
        }

        outline.Emit(sink, transform);
        return true;
    }

    /// <summary>
    /// The color layers of a COLR glyph; false when the face has no COLR data for it.
    /// </summary>
    public bool TryGetColorGlyphLayers(
        ushort glyph, out IReadOnlyList<ColorGlyphLayer> layers, int paletteIndex = 0)
    {
        // The 'CPAL' palette, which may be null, is passed to the COLR lookup together with the
        // requested palette index.
        if (Colr is { } colr && colr.TryGetLayers(glyph, Cpal, paletteIndex, out ColorGlyphLayer[]? found))
        {
            layers = found;
            return true;
        }

        layers = Array.Empty<ColorGlyphLayer>();
        return false;
    }

    /// <summary>
    /// The embedded bitmap for <paramref name="glyph"/> at <paramref name="size"/>
    /// (sbix, then CBDT). False when the color font ships vector or COLR data instead.
    /// </summary>
    public bool TryGetBitmapGlyph(ushort glyph, float size, out BitmapGlyphData bitmap)
    {
        // 'sbix' is tried before CBDT; the first table that yields a bitmap for the size wins.
        if (Sbix is { } sbix && sbix.TryGetGlyph(glyph, size, out bitmap))
            return true;

        if (Cbdt is { } cbdt && cbdt.TryGetGlyph(glyph, size, out bitmap))
            return true;

        bitmap = default;
        return false;
    }

    /// <summary>Decodes the outline of a glyph; null when the font has no 'glyf'.</summary>
    internal GlyphOutline? DecodeOutline(ushort glyph)
    {
        // Unlike GetOutline, this allocates a fresh outline and has no catch, so malformed glyph
        // data throws to the caller.
        GlyfTable? glyf = Glyf;
        if (glyf is null)
            return null;

        var outline = new GlyphOutline();
        glyf.Decode(glyph, outline);
        return outline;
    }

    /// <summary>
    /// Always null; color data is exposed through TryGetColorGlyphLayers and TryGetBitmapGlyph
    /// instead.
    /// </summary>
    public override GlyphImage? GetColorGlyph(ushort glyph, float size)
        => null;

    private FontMetrics BuildMetrics(Os2Table? os2, PostTable? post)
    {
        var hhea = new VerticalMetrics(_hhea.Ascender, _hhea.Descender, _hhea.LineGap);
        VerticalMetrics typo = os2 is { HasTypoMetrics: true }
            ? new VerticalMetrics(os2.TypoAscender, os2.TypoDescender, os2.TypoLineGap)
            : default;
        // Win metrics negate winDescent so the descender sits below zero like the other sets; they
        // have no line gap.
        VerticalMetrics win = os2 is { HasTypoMetrics: true }
            ? new VerticalMetrics(os2.WinAscent, -os2.WinDescent, 0)
            : default;

        // Which set drives line layout (the same decision the shaper makes).
        VerticalMetrics effective = os2 is { UseTypoMetrics: true } && (typo.Ascender != 0 || typo.Descender != 0)
            ? typo
            : hhea.Ascender != 0 || hhea.Descender != 0 ? hhea
            : typo.Ascender != 0 || typo.Descender != 0 ? typo
            : win.Ascender != 0 || win.Descender != 0 ? win
            : new VerticalMetrics(_head.YMax, _head.YMin, 0);

        // The x-height and cap height are not stored for TrueType text fonts, so
        // they are measured off the 'x' and 'H' glyphs when the OS/2 table
        // predates the fields (OS/2 v2+ carries both).
        int xHeight = os2 is { XHeight: > 0 } ? os2.XHeight : GlyphTop('x');
        int capHeight = os2 is { CapHeight: > 0 } ? os2.CapHeight : GlyphTop('H');

        // Fallbacks for upem 1000: underline position -100 and thickness 71 by integer division.
        // Strikeout position is half the x-height when known, else 250.
        int upem = _head.UnitsPerEm;
        return new FontMetrics
        {
            UnitsPerEm = upem,
            Ascender = effective.Ascender,
            Descender = effective.Descender,
            LineGap = effective.LineGap,
            Hhea = hhea,
            Typo = typo,
            Win = win,
            XHeight = xHeight,
            CapHeight = capHeight,
            UnderlinePosition = post?.UnderlinePosition ?? -upem / 10,
            UnderlineThickness = post is { UnderlineThickness: > 0 } ? post.UnderlineThickness : upem / 14,
            StrikeoutPosition = os2 is { StrikeoutPosition: > 0 } ? os2.StrikeoutPosition
                : xHeight > 0 ? xHeight / 2 : upem / 4,
            StrikeoutThickness = os2 is { StrikeoutSize: > 0 } ? os2.StrikeoutSize
                : post is { UnderlineThickness: > 0 } ? post.UnderlineThickness : upem / 14,
            ItalicAngle = post?.ItalicAngle ?? 0,
            IsFixedPitch = post?.IsFixedPitch ?? false,
            XMin = _head.XMin,
            YMin = _head.YMin,
            XMax = _head.XMax,
            YMax = _head.YMax,
            AdvanceWidthMax = _hhea.AdvanceWidthMax
        };
    }

    /// <summary>
    /// Returns 0 when the character has no glyph or no bounds. With yMax 520, bounds.Top is -520,
    /// and the negation gives 520.
    /// </summary>
    private int GlyphTop(char c)
    {
        if (!TryGetGlyph(c, out ushort glyph) || !TryGetGlyphBounds(glyph, out Rect bounds))
            return 0;

        // bounds.Top is the glyph's top edge measured above the baseline.
        return (int)-bounds.Top;
    }

    private FontDescriptor BuildDescriptor(Os2Table? os2, PostTable? post)
    {
        // The typographic family is the preferred family identity (a grouping font
        // hides its real family behind it), then the classic family.
        string family = Names.TypographicFamily
                        ?? Names.Family
                        ?? Names.FullName
                        ?? string.Empty;

        // OS/2 weight classes 1–9 are scaled by 100, so 7 becomes 700. Values 10–1000 are used as
        // is, and anything else falls back to the 'head' bold flag (700 or 400).
        int weight;
        if (os2 is { WeightClass: >= 1 and <= 1000 })
            weight = os2.WeightClass < 10 ? (int)os2.WeightClass * 100 : (int)os2.WeightClass;
        else
            weight = _head.IsBold ? 700 : 400;

        // The OS/2 oblique flag wins over italic flags. Without either, the style comes from the
        // subfamily names, then from a non-zero 'post' italic angle.
        FontStyle style;
        if (os2 is { IsOblique: true })
            style = FontStyle.Oblique;
        else if (os2 is { IsItalic: true } || _head.IsItalic)
            style = FontStyle.Italic;
        else
            style = StyleFromName(Names.TypographicSubfamily)
                    ?? StyleFromName(Names.Subfamily)
                    ?? (post is { ItalicAngle: not 0 } ? FontStyle.Italic : FontStyle.Normal);

        // OS/2 width classes 1–9 are cast straight to FontStretch; out-of-range values give
        // Normal.
        FontStretch stretch = os2 is { WidthClass: >= 1 and <= 9 }
            ? (FontStretch)os2.WidthClass
            : FontStretch.Normal;

        return new FontDescriptor(family, new FontWeight(weight), style, stretch);
    }

    private static FontStyle? StyleFromName(string? subfamily)
    {
        if (string.IsNullOrEmpty(subfamily))
            return null;

        // The search ignores case, and Oblique or Slanted is tested before Italic. A subfamily
        // such as "Oblique Italic" therefore maps to Oblique.
        if (subfamily.IndexOf("Oblique", StringComparison.OrdinalIgnoreCase) >= 0 ||
            subfamily.IndexOf("Slanted", StringComparison.OrdinalIgnoreCase) >= 0)
            return FontStyle.Oblique;
        if (subfamily.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0)
            return FontStyle.Italic;

        return null;
    }
}
