/*
 * Maps a glyph ID to a 16-bit value through an AAT lookup table in formats 0, 2, 4, 6 or 8. A
 * stored 0xFFFF, an unknown format, an out-of-range read and an InvalidFontException from Be all
 * count as no entry.
 */
namespace JalleDor.Text.OpenType;

/// <summary>
/// Reusable evaluator for the AAT <c>lookup</c> structure.
/// </summary>
internal static class AatLookup {
	/// <summary>
	/// Resolve a glyph (as a GlyphClassTable class, or lookup index) to its per-glyph datum.
	/// Returns false when the glyph has no entry.
	/// </summary>
	public static bool TryLookup(ReadOnlySpan<byte> s, int offset, ushort glyph, out ushort value) {
		// Every false return leaves value at 0xFFFF.
		value = 0xFFFF;
		if (offset < 0 || offset + 2 > s.Length) return false;
		try {
			var format = Be.U16(s, offset);
			switch (format) {
				case 0: { // simple array
					// Format 0 holds one word per glyph right after the format word, so glyph 5
					// reads offset + 12.
					var p = offset + 2 + glyph * 2;
					if (p + 2 > s.Length) return false;
					value = Be.U16(s, p);
					return value != 0xFFFF;
				}
				case 2: { // segment single
					var count = Be.U16(s, offset + 4);
					var segs = offset + 12;
					int lo = 0, hi = count - 1;
					while (lo <= hi) {
						var mid = (lo + hi) >> 1;
						var p = segs + mid * 6;
						// Segments are 6-byte records after the 12-byte binary-search header. A
						// glyph matches when it lies between the word at p + 2 and the word at p,
						// inclusive.
						var first = Be.U16(s, p);
						var last = Be.U16(s, p + 2);
						if (glyph < last) hi = mid - 1;
						else if (glyph > first) lo = mid + 1;
						else {
							value = Be.U16(s, p + 4);
							return value != 0xFFFF;
						}
					}
					return false;
				}
				case 4: { // segment array
					var count = Be.U16(s, offset + 4);
					var segs = offset + 12;
					int lo = 0, hi = count - 1;
					while (lo <= hi) {
						var mid = (lo + hi) >> 1;
						var p = segs + mid * 6;
						var first = Be.U16(s, p);
						var last = Be.U16(s, p + 2);
						if (glyph < last) hi = mid - 1;
						else if (glyph > first) lo = mid + 1;
						else {
							var data = Be.U16(s, p + 4);
							// The word at p + 4 is an offset from the lookup start to a value
							// array indexed from the segment's lower bound, so glyph 12 in a
							// segment starting at 10 reads the third word.
							var q = offset + data + (glyph - last) * 2;
							if (q + 2 > s.Length) return false;
							value = Be.U16(s, q);
							return value != 0xFFFF;
						}
					}
					return false;
				}
				case 6: { // single table
					var count = Be.U16(s, offset + 4);
					var entries = offset + 12;
					int lo = 0, hi = count - 1;
					while (lo <= hi) {
						var mid = (lo + hi) >> 1;
						var p = entries + mid * 4;
						var g = Be.U16(s, p);
						if (glyph < g) hi = mid - 1;
						else if (glyph > g) lo = mid + 1;
						else {
							value = Be.U16(s, p + 2);
							return value != 0xFFFF;
						}
					}
					return false;
				}
				case 8: { // trimmed array
					var first = Be.U16(s, offset + 2);
					var count = Be.U16(s, offset + 4);
					var idx = glyph - first;
					// The unsigned cast also rejects glyphs below first, because a negative idx
					// becomes huge.
					if ((uint)idx >= count) return false;
					value = Be.U16(s, offset + 6 + idx * 2);
					return value != 0xFFFF;
				}
				default:
					return false;
			}
		}
		catch (InvalidFontException) {
			return false;
		}
	}
}
