/*
 * Maps Unicode code points to glyph indices through one `cmap` subtable chosen when the table is
 * parsed. Parse reads the encoding records and scores each platform, encoding and format
 * combination. It tries the candidates from best to worst and keeps the first whose subtable
 * parses. Each subtable class keeps the raw bytes and searches them on every lookup. Map serves
 * code points below 128 from a 128-entry array filled on first use; all others go through MapSlow,
 * which applies the Symbol or MacRoman remapping chosen for the platform and encoding.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Text.OpenType
{
    /// <summary>
    /// Character to glyph index mapping (spec <c>cmap</c> table). Only subtable formats
    /// 0, 4, 6, 12 and 13 are supported.
    /// </summary>
    internal sealed class CmapTable
    {
        private readonly Subtable _subtable;
        private readonly Mode _mode;
        /// <summary>
        /// Null until the first lookup of a code point below 128; once built, it holds the MapSlow
        /// result for each of 0..127.
        /// </summary>
        private ushort[] _asciiMap;

        private CmapTable(Subtable subtable, Mode mode, int platform, int encoding)
        {
            _subtable = subtable;
            _mode = mode;
            PlatformId = platform;
            EncodingId = encoding;
        }

        public int PlatformId { get; }
        public int EncodingId { get; }
        public int Format => _subtable.Format;

        /// <summary>Maps a Unicode code point to a glyph index; 0 indicates missing.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public ushort Map(int codePoint)
        {
            // The unsigned cast sends negative code points to MapSlow as well; -1 becomes
            // 0xFFFFFFFF and fails the test.
            if ((uint)codePoint < 128)
                return (_asciiMap ?? BuildAsciiMap())[codePoint];
            return MapSlow(codePoint);
        }

        /// <summary>
        /// The cache is filled through MapSlow, so it already includes any Symbol or MacRoman
        /// remapping for the current mode.
        /// </summary>
        private ushort[] BuildAsciiMap()
        {
            var map = new ushort[128];
            for (int cp = 0; cp < 128; cp++)
                map[cp] = MapSlow(cp);
            _asciiMap = map;
            return map;
        }

        private ushort MapSlow(int codePoint)
        {
            switch (_mode)
            {
                case Mode.Unicode:
                    return _subtable.Map(codePoint);
                case Mode.Symbol:
                    // Symbol fonts often place their glyphs at U+F000..U+F0FF. A miss on a code
                    // point up to 0xFF is retried there, so 0x41 is looked up again as 0xF041.
                    ushort g = _subtable.Map(codePoint);
                    if (g == 0 && (uint)codePoint <= 0xFF)
                        g = _subtable.Map(0xF000 + codePoint);
                    return g;
                default:
                    // MacRoman subtables are indexed by byte. A code point that TryEncode cannot
                    // convert maps to glyph 0 without searching the subtable.
                    return MacRoman.TryEncode(codePoint, out byte b) ? _subtable.Map(b) : (ushort)0;
            }
        }

        private enum Mode : byte { Unicode, Symbol, MacRoman }

        /// <summary>Selects and parses the best supported subtable from the <c>cmap</c> table.</summary>
        public static CmapTable? Parse(ReadOnlyMemory<byte> table)
        {
            var span = table.Span;
            if (span.Length < 4) return null;
            // The record count is at offset 2. Records are 8 bytes each from offset 4: platform,
            // encoding and a 32-bit subtable offset.
            int count = Be.U16(span, 2);
            var candidates = new List<(int score, int platform, int encoding, int offset)>();
            for (int i = 0; i < count; i++)
            {
                int r = 4 + i * 8;
                // A truncated record array stops the scan, so only the records that fit are
                // considered.
                if (r + 8 > span.Length) break;
                int platform = Be.U16(span, r), encoding = Be.U16(span, r + 2);
                uint offset = Be.U32(span, r + 4);
                // The long cast keeps a huge unsigned offset from overflowing. The check ensures
                // the subtable's 2-byte format field can be read.
                if ((long)offset + 2 > span.Length) continue;
                int format = Be.U16(span, (int)offset);
                int score = Score(platform, encoding, format);
                if (score > 0) candidates.Add((score, platform, encoding, (int)offset));
            }
            // Higher scores come first. Ties go to the smaller offset, so the choice does not
            // depend on the order of the records.
            candidates.Sort((a, b) => a.score != b.score ? b.score.CompareTo(a.score) : a.offset.CompareTo(b.offset));
            foreach (var c in candidates)
            {
                Subtable? sub;
                // A subtable that throws InvalidFontException or returns null is skipped, and the
                // next-best candidate is tried.
                try { sub = Subtable.Parse(table.Slice(c.offset)); }
                catch (InvalidFontException) { sub = null; }
                if (sub == null) continue;

                // Platform 3 with encoding 0 selects Symbol and any platform 1 record selects
                // MacRoman; everything else maps code points directly.
                Mode mode = c.platform == 3 && c.encoding == 0 ? Mode.Symbol :
                            c.platform == 1 ? Mode.MacRoman : Mode.Unicode;
                return new CmapTable(sub, mode, c.platform, c.encoding);
            }
            return null;
        }

        /// <summary>
        /// Ranks a record, with 0 meaning it cannot be used. Full-repertoire records with format 12
        /// rank highest (100 or 99), then BMP records (80, 79 or 70), Symbol (40) and MacRoman
        /// format 0 or 6 (20). For example, a (3,1) format 4 record scores 80 and a (3,10) format
        /// 12 record scores 100, so the latter wins.
        /// </summary>
        private static int Score(int platform, int encoding, int format)
        {
            bool wide = format == 12 || format == 13;
            if (!wide && format != 0 && format != 4 && format != 6) return 0;

            // Full Unicode repertoire (code points up to U+10FFFF).
            if (platform == 3 && encoding == 10)
                return format == 12 ? 100 : wide ? 60 : 0;
            if (platform == 0 && (encoding == 4 || encoding == 6))
                return format == 12 ? 99 : wide ? 59 : 0;
            if (platform == 3 && encoding == 1) return wide ? 0 : 80;
            if (platform == 0 && encoding <= 3) return wide ? 70 : 79;
            if (platform == 3 && encoding == 0) return 40; // Symbol: remapped lazily
            if (platform == 1 && encoding == 0) return format is 0 or 6 ? 20 : 0;
            return 0;
        }

        private abstract class Subtable
        {
            protected Subtable(ReadOnlyMemory<byte> data, int format) { Data = data; Format = format; }

            public int Format { get; }
            protected ReadOnlyMemory<byte> Data { get; }

            public abstract ushort Map(int codePoint);

            public static Subtable? Parse(ReadOnlyMemory<byte> data)
            {
                var span = data.Span;
                int format = Be.U16(span, 0);
                switch (format)
                {
                    case 0:
                        // Format 0 needs 262 bytes: a 6-byte header plus one glyph byte for each
                        // of the 256 codes.
                        return span.Length < 262 ? null : new Format0(data);
                    case 4:
                        return Format4.Create(data);
                    case 6:
                        return Format6.Create(data);
                    case 12:
                    case 13:
                        return Format12.Create(data, format);
                    default:
                        return null;
                }
            }
        }

        private sealed class Format0 : Subtable
        {
            public Format0(ReadOnlyMemory<byte> data) : base(data, 0) { }
            /// <summary>
            /// Glyph ids come from single bytes, so format 0 can only address glyphs 0..255.
            /// </summary>
            public override ushort Map(int codePoint)
                => (uint)codePoint < 256 ? Data.Span[6 + codePoint] : (ushort)0;
        }

        private sealed class Format4 : Subtable
        {
            private readonly int _segCount;

            private Format4(ReadOnlyMemory<byte> data, int segCount) : base(data, 4) => _segCount = segCount;

            public static Format4? Create(ReadOnlyMemory<byte> data)
            {
                var span = data.Span;
                // The value at offset 6 is the segment count doubled. 16 + segCount*8 covers the
                // 14-byte header, the 2-byte pad and the four arrays of segCount entries.
                int segCount = Be.U16(span, 6) / 2;
                if (segCount == 0 || 16 + segCount * 8 > span.Length) return null;
                return new Format4(data, segCount);
            }

            public override ushort Map(int codePoint)
            {
                if ((uint)codePoint > 0xFFFF) return 0;
                var span = Data.Span;
                int endTable = 14;
                // The startCode array follows endCode and a 2-byte pad; idDelta and idRangeOffset
                // follow in turn.
                int startTable = 16 + _segCount * 2;
                int deltaTable = startTable + _segCount * 2;
                int rangeTable = deltaTable + _segCount * 2;

                // Binary search for the first segment whose endCode >= codePoint.
                int lo = 0, hi = _segCount - 1;
                // This is a lower-bound search. It ends at the first segment whose endCode is at
                // least codePoint, or at the last segment when none is.
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (Be.U16(span, endTable + mid * 2) < codePoint) lo = mid + 1; else hi = mid;
                }
                int s = lo;
                if (Be.U16(span, endTable + s * 2) < codePoint) return 0;
                int start = Be.U16(span, startTable + s * 2);
                // A code point in the gap before the segment's startCode is unmapped.
                if (codePoint < start) return 0;
                int delta = Be.U16(span, deltaTable + s * 2);
                int rangeOffset = rangeTable + s * 2;
                int rangeValue = Be.U16(span, rangeOffset);
                // The delta is read unsigned, and the 0xFFFF mask makes the sum wrap modulo 65536.
                // For example, code point 65 with delta 0xFFE3 gives 65572 & 0xFFFF = 36, the same
                // as adding -29.
                if (rangeValue == 0) return (ushort)((codePoint + delta) & 0xFFFF);

                // idRangeOffset counts from the position of its own entry. With a value of 8 and
                // codePoint = start + 1, the glyph id is read 10 bytes past that entry.
                int glyphPos = rangeOffset + rangeValue + (codePoint - start) * 2;
                if (glyphPos + 2 > span.Length) return 0;
                int g = Be.U16(span, glyphPos);
                // A glyph-array entry of 0 stays missing; any other entry gets the delta added
                // with the same 16-bit wraparound.
                return g != 0 ? (ushort)((g + delta) & 0xFFFF) : (ushort)0;
            }
        }

        private sealed class Format6 : Subtable
        {
            private readonly int _first, _count;

            private Format6(ReadOnlyMemory<byte> data, int first, int count) : base(data, 6)
                => (_first, _count) = (first, count);

            public static Format6? Create(ReadOnlyMemory<byte> data)
            {
                var span = data.Span;
                if (span.Length < 10) return null;
                int first = Be.U16(span, 6);
                // The declared entry count is clamped to the 2-byte entries that actually fit
                // after the 10-byte header.
                int count = Math.Min(Be.U16(span, 8), (span.Length - 10) / 2);
                return new Format6(data, first, count);
            }

            public override ushort Map(int codePoint)
            {
                int i = codePoint - _first;
                // The unsigned compare rejects code points below first (negative i) and beyond the
                // range. With first 32 and count 95, code point 31 gives i = -1 and returns 0.
                return (uint)i < (uint)_count ? Be.U16(Data.Span, 10 + i * 2) : (ushort)0;
            }
        }

        private sealed class Format12 : Subtable
        {
            private readonly int _groups;

            private Format12(ReadOnlyMemory<byte> data, int format, int groups) : base(data, format)
                => _groups = groups;

            public static Format12? Create(ReadOnlyMemory<byte> data, int format)
            {
                var span = data.Span;
                if (span.Length < 16) return null;
                // The group count is clamped to the 12-byte groups that fit after the 16-byte
                // header. Zero groups returns null, so Parse moves to the next candidate.
                int groups = (int)Math.Min(Be.U32(span, 12), (uint)((span.Length - 16) / 12));
                return groups == 0 ? null : new Format12(data, format, groups);
            }

            public override ushort Map(int codePoint)
            {
                if ((uint)codePoint > 0x10FFFF) return 0;
                var span = Data.Span;
                uint cp = (uint)codePoint;
                int lo = 0, hi = _groups - 1;
                // Binary search over groups, relying on the groups being sorted by start code and
                // not overlapping.
                while (lo <= hi)
                {
                    int mid = (lo + hi) >> 1;
                    int p = 16 + mid * 12;
                    uint start = Be.U32(span, p), end = Be.U32(span, p + 4);
                    if (cp < start) hi = mid - 1;
                    else if (cp > end) lo = mid + 1;
                    else
                    {
                        uint g = Be.U32(span, p + 8);
                        // Format 12 offsets the group's start glyph by the position within the
                        // group; format 13 maps the whole range to one glyph. For group
                        // 0x1F600..0x1F64F starting at glyph 500, code point 0x1F602 gives 502 in
                        // format 12 and 500 in format 13.
                        if (Format == 12) g += cp - start;
                        // Glyph ids that do not fit in 16 bits are reported as missing.
                        return g <= 0xFFFF ? (ushort)g : (ushort)0;
                    }
                }
                return 0;
            }
        }
    }
}
