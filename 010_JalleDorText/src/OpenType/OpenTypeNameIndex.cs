/*
 * Collects family names from a font file on disk using positional reads of only the header, the
 * table directory and the name table, not the whole file. A single sfnt yields one entry, and a
 * collection yields one entry per face offset. WOFF, WOFF2, files under 12 bytes and the listed
 * I/O or format errors yield an empty list. One pooled buffer is passed by reference so helpers
 * can swap it for a larger rental, and the finally block returns whichever rental is current.
 */
using System.Buffers;
using Microsoft.Win32.SafeHandles;

namespace JalleDor.Text.OpenType;

/// <summary>
/// Reads only family-name data from installed font files. Font enumeration must
/// not construct or retain full <see cref="OpenTypeFace"/> objects.
/// </summary>
internal static class OpenTypeNameIndex
{
    private const uint TrueTypeVersion = 0x00010000;
    private const uint TrueTag = 0x74727565;
    private const uint OttoTag = 0x4F54544F;
    private const uint TtcfTag = 0x74746366;
    private const uint WoffTag = 0x774F4646;
    private const uint Woff2Tag = 0x774F4632;
    private const uint NameTag = 0x6E616D65;
    private const int MaxTables = 1024;
    private const int MaxFaces = 4096;
    private const int MaxNameTableBytes = 16 * 1024 * 1024;

    public static IReadOnlyList<string[]> ReadFamilyNames(string path)
    {
        // Starts with at least 4096 bytes. Ensure replaces the rental when the offset array, a
        // table directory or a name table needs more.
        byte[] buffer = ArrayPool<byte>.Shared.Rent(MaxFaces);
        try
        {
            // The reads below are bounded header/name lookups, not a whole-file borrow.
            using var handle = File.OpenHandle(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                FileOptions.None);
            long fileLength = RandomAccess.GetLength(handle);
            if (fileLength < 12)
                return Array.Empty<string[]>();

            ReadExactly(handle, buffer, 0, 12);
            uint tag = Be.U32(buffer, 0);
            if (tag == WoffTag || tag == Woff2Tag)
                return Array.Empty<string[]>();

            if (tag != TtcfTag)
                return new[] { ReadFaceFamilyNames(handle, fileLength, 0, ref buffer) };

            uint faceCount = Be.U32(buffer, 8);
            // The ulong arithmetic keeps this size check free of overflow; for example, three
            // faces need 12 header bytes plus 12 bytes of offsets.
            if (faceCount == 0 || faceCount > MaxFaces ||
                12UL + faceCount * 4UL > (ulong)fileLength)
            {
                return Array.Empty<string[]>();
            }
            Ensure(ref buffer, checked((int)faceCount * 4));
            // The offsets are read into the start of the buffer, so buffer index i*4 holds file
            // offset 12 + i*4.
            ReadExactly(handle, buffer, 12, (int)faceCount * 4);
            uint[] offsets = new uint[faceCount];
            for (int i = 0; i < offsets.Length; i++)
                offsets[i] = Be.U32(buffer, i * 4);

            var faces = new string[offsets.Length][];
            // A throw while reading any face discards the whole file's result. A face whose offset
            // lies past the end only gets an empty entry.
            for (int i = 0; i < offsets.Length; i++)
                faces[i] = ReadFaceFamilyNames(handle, fileLength, offsets[i], ref buffer);
            return faces;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or
                  InvalidFontException or NotSupportedException or
                  ArgumentOutOfRangeException)
        {
            // Only these exception types are absorbed. EndOfStreamException from ReadExactly
            // counts as an IOException.
            return Array.Empty<string[]>();
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static string[] ReadFaceFamilyNames(
        SafeFileHandle handle, long fileLength, long offset, ref byte[] buffer)
    {
        if (offset < 0 || offset + 12 > fileLength)
            return Array.Empty<string>();
        ReadExactly(handle, buffer, offset, 12);
        uint tag = Be.U32(buffer, 0);
        if (tag is not (TrueTypeVersion or TrueTag or OttoTag))
            throw new InvalidFontException($"Unknown sfnt version 0x{tag:X8}.");

        int tableCount = Be.U16(buffer, 4);
        // Zero tables, more than 1024 tables, or a directory running past the end throws, which
        // empties the whole file's result.
        if (tableCount <= 0 || tableCount > MaxTables ||
            offset + 12 + tableCount * 16L > fileLength)
        {
            throw new InvalidFontException($"Too many tables ({tableCount}).");
        }
        Ensure(ref buffer, tableCount * 16);
        ReadExactly(handle, buffer, offset + 12, tableCount * 16);
        // Only the first name record is used. A zero-length name table, one over 16 MiB, or one
        // extending past the file gives an empty entry for the face.
        for (int i = 0; i < tableCount; i++)
        {
            int rec = i * 16;
            if (Be.U32(buffer, rec) != NameTag)
                continue;
            long tableOffset = Be.U32(buffer, rec + 8);
            long tableLength = Be.U32(buffer, rec + 12);
            if (tableLength == 0 || tableLength > MaxNameTableBytes ||
                tableOffset + tableLength > fileLength)
            {
                return Array.Empty<string>();
            }
            Ensure(ref buffer, (int)tableLength);
            ReadExactly(handle, buffer, tableOffset, (int)tableLength);
            return FamilyNames(buffer.AsSpan(0, (int)tableLength));
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Returns the old rental before renting a larger one, so the old contents are lost; each
    /// caller reads fresh data after calling it.
    /// </summary>
    private static void Ensure(ref byte[] buffer, int size)
    {
        if (buffer.Length >= size)
            return;
        ArrayPool<byte>.Shared.Return(buffer);
        buffer = ArrayPool<byte>.Shared.Rent(size);
    }

    private static string[] FamilyNames(ReadOnlySpan<byte> table)
    {
        string? typographicFamily = NameTable.Get(table, NameTable.TypographicFamilyId);
        string? legacyFamily = NameTable.Get(table, NameTable.FamilyId);
        // The primary name falls back from typographic family, to legacy family, to full font
        // name.
        string? typographic = typographicFamily ?? legacyFamily ?? NameTable.Get(table, NameTable.FullFontNameId);
        // Reached when the chosen name is empty, for example an empty typographic family string
        // beside a non-empty legacy family; the legacy family is then returned alone.
        if (string.IsNullOrEmpty(typographic))
            return string.IsNullOrEmpty(legacyFamily) ? Array.Empty<string>() : new[] { legacyFamily! };

        // A legacy family that differs only in case is dropped. Typographic 'Foo' with legacy 'Foo
        // Light' returns both, typographic first.
        if (!string.IsNullOrEmpty(legacyFamily) &&
            !legacyFamily.Equals(typographic, StringComparison.OrdinalIgnoreCase))
        {
            return new[] { typographic, legacyFamily };
        }
        return new[] { typographic };
    }

    private static void ReadExactly(
        SafeFileHandle handle, byte[] buffer, long fileOffset, int count)
    {
        int destination = 0;
        // RandomAccess.Read may return fewer bytes than asked for, so reading repeats at advancing
        // offsets until count reaches zero. A zero return means the file ended early.
        while (count > 0)
        {
            int read = RandomAccess.Read(handle, buffer.AsSpan(destination, count), fileOffset);
            if (read <= 0)
                throw new EndOfStreamException();
            destination += read;
            fileOffset += read;
            count -= read;
        }
    }
}
