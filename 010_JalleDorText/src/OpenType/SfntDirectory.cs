/*
 * Locates one face's table directory in an sfnt file or collection and validates the sfnt version.
 * It records each table's offset and length so later lookups can hand out slices of the original
 * memory without copying. WOFF and WOFF2 signatures are rejected with NotSupportedException. Table
 * records that point outside the file are dropped silently rather than failing the load.
 */
namespace JalleDor.Text.OpenType;

/// <summary>
/// Reads the sfnt table directory (or one face of a TrueType collection) and exposes
/// zero-copy slices of the underlying file bytes.
/// </summary>
internal sealed class SfntDirectory
{
    private const uint TrueTypeVersion = 0x00010000;
    private const uint TrueTag = 0x74727565;       // 'true'
    private const uint OttoTag = 0x4F54544F;       // 'OTTO'
    private const uint TtcfTag = 0x74746366;       // 'ttcf'
    private const uint WoffTag = 0x774F4646;
    private const uint Woff2Tag = 0x774F4632;
    private const int MaxTables = 1024;
    private const int MaxFaces = 4096;
    /// <summary>
    /// Maps each tag to a range lying wholly inside the file. For duplicated tags, the first record
    /// wins.
    /// </summary>
    private readonly Dictionary<uint, (int Offset, int Length)> _tables;

    private SfntDirectory(ReadOnlyMemory<byte> file, uint version, Dictionary<uint, (int Offset, int Length)> tables)
    {
        File = file;
        SfntVersion = version;
        _tables = tables;
    }

    public ReadOnlyMemory<byte> File { get; }
    public uint SfntVersion { get; }
    public IEnumerable<uint> Tags => _tables.Keys;

    public bool Contains(uint tag) => _tables.ContainsKey(tag);

    public bool TryGetTable(uint tag, out ReadOnlyMemory<byte> table)
    {
        if (_tables.TryGetValue(tag, out var loc))
        {
            table = File.Slice(loc.Offset, loc.Length);
            return true;
        }
        table = default;
        return false;
    }

    /// <summary>
    /// A missing table and a zero-length table both come back empty; TryGetTable tells them apart.
    /// </summary>
    public ReadOnlyMemory<byte> GetTable(uint tag)
        => TryGetTable(tag, out var t) ? t : ReadOnlyMemory<byte>.Empty;

    /// <summary>Rejects known container formats this renderer cannot decode yet.</summary>
    private static void CheckSupportedContainer(uint tag)
    {
        if (tag == WoffTag || tag == Woff2Tag)
            throw new NotSupportedException(
                "WOFF/WOFF2 font containers are not supported yet; decompress to an sfnt (.ttf/.otf) first.");
    }

    public static bool IsCollection(ReadOnlySpan<byte> data)
        => data.Length >= 4 && Be.U32(data, 0) == TtcfTag;

    public static int GetFaceCount(ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) throw new InvalidFontException("Font data is too short.");
        uint tag = Be.U32(data, 0);
        CheckSupportedContainer(tag);
        if (tag != TtcfTag) return 1;
        uint count = Be.U32(data, 8);
        // The count may not exceed the number of 4-byte offsets that fit after the 12-byte header;
        // a 40-byte file allows at most 7.
        long maximumFromOffsets = (data.Length - 12L) / 4L;
        if (count == 0 || count > MaxFaces || count > maximumFromOffsets)
            throw new InvalidFontException($"Invalid font collection face count {count}.");
        return (int)count;
    }

    public static SfntDirectory Read(ReadOnlyMemory<byte> file, int faceIndex)
    {
        var data = file.Span;
        if (data.Length < 12) throw new InvalidFontException("Font data is too short.");

        uint containerTag = Be.U32(data, 0);
        CheckSupportedContainer(containerTag);
        int directoryOffset = 0;
        if (containerTag == TtcfTag)
        {
            int count = GetFaceCount(data);
            // The unsigned comparison also rejects negative indexes.
            if ((uint)faceIndex >= (uint)count)
                throw new ArgumentOutOfRangeException(nameof(faceIndex), $"The collection has {count} faces.");
            // The face's directory offset comes from the collection's offset array at byte 12 + 4
            // × faceIndex.
            directoryOffset = Be.Offset32(data, 12 + faceIndex * 4);
        }
        else if (faceIndex != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(faceIndex), "A single-font file only has face 0.");
        }

        uint version = Be.U32(data, directoryOffset);
        if (version is not (TrueTypeVersion or TrueTag or OttoTag))
            throw new InvalidFontException($"Unknown sfnt version 0x{version:X8}.");

        int numTables = Be.U16(data, directoryOffset + 4);
        // numTables is a 16-bit field that could claim up to 65535 tables; anything above 1024 is
        // refused.
        if (numTables > MaxTables)
            throw new InvalidFontException($"Too many tables ({numTables}).");
        var tables = new Dictionary<uint, (int, int)>(numTables);
        for (int i = 0; i < numTables; i++)
        {
            int off = directoryOffset + 12 + i * 16;
            uint tag = Be.U32(data, off);
            uint offset = Be.U32(data, off + 8);
            uint length = Be.U32(data, off + 12);
            // A record passes only if its offset lies within the file and its length fits in the
            // remaining bytes. Comparing against the remaining bytes avoids computing offset +
            // length, which could wrap. In a 1000-byte file, offset 900 with length 200 is
            // skipped.
            if ((ulong)offset <= (uint)data.Length && (ulong)length <= (uint)(data.Length - offset)
                && !tables.ContainsKey(tag))
            {
                tables.Add(tag, ((int)offset, (int)length));
            }
        }
        return new SfntDirectory(file, version, tables);
    }
}
