namespace JalleDor.Text.OpenType;

/// <summary>
/// Parsed kerx table: format 0 pair subtables providing AAT kerning as a simple lookup
/// keyed on the glyph pair. Other subtables are skipped.
/// </summary>
internal sealed class KerxTable {
	private readonly ReadOnlyMemory<byte> _data;
	private readonly PairSubtable[] _subtables;

	private KerxTable(ReadOnlyMemory<byte> data, PairSubtable[] subtables) {
		_data = data;
		_subtables = subtables;
	}

	/// <summary>Total number of pairs across all format 0 subtables.</summary>
	public int PairCount {
		get {
			int n = 0;
			foreach (var p in _subtables)
				n += p.Count;
			return n;
		}
	}

	/// <summary>
	/// Returns null for version below 2, a table count outside 1..256, or no usable pair subtable.
	/// </summary>
	public static KerxTable? Parse(ReadOnlyMemory<byte> table) {
		var s = table.Span;
		if (s.Length < 8) return null;
		int version = Be.U16(s, 0);
		if (version < 2) return null;
		uint nTables = Be.U32(s, 4);
		if (nTables == 0 || nTables > 256) return null;

		var subs = new List<PairSubtable>();
		int p = 8;
		for (uint c = 0; c < nTables && p + 12 <= s.Length; c++) {
			uint length = Be.U32(s, p);
			uint coverage = Be.U32(s, p + 4);
			// A length below the 12-byte header or past the data stops parsing, but earlier
			// subtables are kept.
			if (length < 12 || length > (uint) (s.Length - p)) break;
			int type = (int) (coverage & 0xFF);
			bool vertical = (coverage & 0x80000000) != 0;
			bool cross = (coverage & 0x40000000) != 0;
			bool variation = (coverage & 0x20000000) != 0;

			// Only horizontal format 0 subtables without cross-stream or variation bits are used.
			if (type == 0 && !vertical && !cross && !variation && length >= 28) {
				uint nPairs = Be.U32(s, p + 12);
				// bound by actual subtable length
				int maxPairs = (int) (length - 28) / 6;
				int count = (int) Math.Min(nPairs, (uint) maxPairs);
				if (count > 0)
					subs.Add(new PairSubtable(p + 28, count));
			}
			p += (int) length;
		}

		return subs.Count > 0 ? new KerxTable(table, subs.ToArray()) : null;
	}

	/// <summary>Sum of the pair values of every subtable, in font units (binary search on the sorted pairs).</summary>
	public int GetKerning(ushort left, ushort right) {
		var s = _data.Span;
		uint key = (uint) left << 16 | right;
		int total = 0;
		foreach (var sub in _subtables) {
			int lo = 0, hi = sub.Count - 1;
			while (lo <= hi) {
				int mid = (lo + hi) >> 1;
				int rec = sub.Offset + mid * 6;
				uint k = Be.U32(s, rec);
				if (k == key) { total += Be.I16(s, rec + 4); break; }
				if (k < key) lo = mid + 1; else hi = mid - 1;
			}
		}
		return total;
	}

	private readonly struct PairSubtable {
		public PairSubtable(int offset, int count) { Offset = offset; Count = count; }
		public int Offset { get; }
		public int Count { get; }
	}
}
