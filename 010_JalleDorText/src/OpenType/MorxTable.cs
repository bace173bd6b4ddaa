/*
 * Parses a morx table into a flat, ordered list of subtables, keeping those whose feature flags
 * meet the chain's default flags and that are not vertical-only. It also holds evaluators for the
 * AAT subtable kinds, which rewrite a GlyphBuffer in place. The state-machine evaluators share one
 * loop: take the class of the glyph at pos (class 0 once pos reaches Len), read the state-array
 * cell for that state and class, fetch the entry, act, switch state, and advance unless flag
 * 0x4000 is set. Each takes stxBase, the data start recorded by Parse, and caps iterations at
 * max(1024, 16 × Len) so that entries which never advance still end.
 */
using System.Buffers.Binary;
using JalleDor.Text.Shaping;

namespace JalleDor.Text.OpenType;

/// <summary>
/// Parsed metamorphosis table: enabled horizontal subtables of all chains, flattened in order.
/// </summary>
internal sealed partial class MorxTable {
	private readonly ReadOnlyMemory<byte> _data;
	/// <summary>
	/// Subtables stay in chain order and then in subtable order.
	/// </summary>
	private readonly SubtableInfo[] _subtables;

	private MorxTable(ReadOnlyMemory<byte> data, SubtableInfo[] subtables) {
		_data = data;
		_subtables = subtables;
	}

	public int SubtableCount => _subtables.Length;

	/// <summary>
	/// Returns null for a short table, a version other than 2 or 3, a chain count outside 1..64, or
	/// when no subtable qualifies.
	/// </summary>
	public static MorxTable? Parse(ReadOnlyMemory<byte> table) {
		var s = table.Span;
		if (s.Length < 8)
			return null;
		var version = Be.U16(s, 0);
		if (version != 2 && version != 3)
			return null;
		var nChains = Be.U32(s, 4);
		if (nChains == 0 || nChains > 64)
			return null;

		var subs = new List<SubtableInfo>();
		int p = 8;
		// Each chain begins with a 16-byte header: default flags, length, feature count and
		// subtable count.
		for (uint c = 0; c < nChains && p + 16 <= s.Length; c++) {
			var defaultFlags = Be.U32(s, p);
			var chainLength = Be.U32(s, p + 4);
			var nFeat = Be.U32(s, p + 8);
			var nSub = Be.U32(s, p + 12);
			// A malformed chain stops the walk. Subtables already collected are kept.
			if (chainLength < 16 || chainLength > s.Length - p)
				break;
			// Feature entries are 12 bytes each. The long product keeps a huge count from
			// overflowing.
			var featureBytes = (long) nFeat * 12;
			if (featureBytes > chainLength - 16)
				break;
			var f = p + 16 + (int) featureBytes;
			var chainEnd = p + (int) chainLength;
			// At most 256 subtables are read per chain, each needing a full 12-byte header inside
			// the chain.
			for (uint i = 0; i < Math.Min(nSub, 256u) && f + 12 <= chainEnd; i++) {
				var slen = Be.U32(s, f);
				var cov = Be.U32(s, f + 4);
				var subFlags = Be.U32(s, f + 8);
				if (slen < 12 || slen > chainEnd - f)
					break;
				// A subtable counts as vertical-only when the vertical bit is set and the
				// all-orientations bit 0x20000000 is clear.
				bool vertical = (cov & 0x80000000) != 0 && (cov & 0x20000000) == 0;
				// A subtable is kept only when its feature flags share a bit with the chain's
				// default flags.
				if ((defaultFlags & subFlags) != 0 && !vertical) {
					var type = (byte) (cov & 0xFF);
					bool descending = (cov & 0x40000000) != 0;
					bool logical = (cov & 0x10000000) != 0;
					// The stored offset and length skip the 12-byte subtable header, so they
					// address the subtable's own data.
					subs.Add(new SubtableInfo(type, descending, logical, f + 12, (int) slen - 12));
				}
				f += (int) slen;
			}
			p = chainEnd;
		}

		return subs.Count > 0 ? new MorxTable(table, subs.ToArray()) : null;
	}

	/// <summary>
	/// Records one kept subtable: its type from the low coverage byte, the descending and logical
	/// coverage bits, and where its data lies in _data.
	/// </summary>
	private readonly struct SubtableInfo {
		public readonly byte Type;
		public readonly bool Descending;
		public readonly bool Logical;
		public readonly int DataOffset;
		public readonly int DataLength;

		public SubtableInfo(byte type, bool descending, bool logical, int dataOffset, int dataLength) {
			Type = type;
			Descending = descending;
			Logical = logical;
			DataOffset = dataOffset;
			DataLength = dataLength;
		}
	}

	/// <summary>State-table neutrality probes (at start of text from state 0).</summary>
	private static bool IsRearrangementNeutral(ReadOnlySpan<byte> s, int stxBase, int dataLen, ushort glyph) {
		// rearrangement: class table, state array, entry table
		bool CheckRearrangementState0(ReadOnlySpan<byte> s, int stateArray, int entryTable, ushort cls) {
			// Reads the state-0 entry for class cls: state arrays hold one 16-bit entry index per
			// class, and row 0 starts at stateArray.
			var entryIdx = Be.U16(s, stateArray + cls * 2);
			var e = entryTable + entryIdx * 4;
			var newState = Be.U16(s, e);
			var flags = Be.U16(s, e + 2);
			// Neutral means staying in state 0 with no mark, no-advance or mark-last flag and a
			// zero verb.
			return newState == 0 && (flags & 0xE00F) == 0;
		}
		// Headers too short or with an implausible class count are reported as neutral rather than
		// probed.
		if (dataLen < 16)
			return true;
		var nClasses = Be.U32(s, stxBase);
		if (nClasses == 0 || nClasses > 65536)
			return true;
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		var classA = GetClass(s, classTable, nClasses, glyph);
		// The glyph is neutral only if both its own class and the end-of-text class leave the
		// machine idle in state 0.
		return CheckRearrangementState0(s, stateArray, entryTable, classA)
			&& CheckRearrangementState0(s, stateArray, entryTable, 0);
	}

	private static bool IsContextualNeutral(ReadOnlySpan<byte> s, int stxBase, int dataLen, ushort glyph) {
		bool CheckContextualState0(ReadOnlySpan<byte> s, int stateArray, int entryTable, ushort cls) {
			var entryIdx = Be.U16(s, stateArray + cls * 2);
			var e = entryTable + entryIdx * 8;
			var newState = Be.U16(s, e);
			var flags = Be.U16(s, e + 2);
			var markIdx = Be.U16(s, e + 4);
			var curIdx = Be.U16(s, e + 6);
			// An index of 0xFFFF means no substitution, so a neutral entry must have both set to
			// 0xFFFF.
			return newState == 0 && (flags & 0xC000) == 0 && markIdx == 0xFFFF && curIdx == 0xFFFF;
		}
		if (dataLen < 20)
			return true;
		var nClasses = Be.U32(s, stxBase);
		if (nClasses == 0 || nClasses > 65536)
			return true;
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		// lookupTable at +16; no need to read it
		var classA = GetClass(s, classTable, nClasses, glyph);
		return CheckContextualState0(s, stateArray, entryTable, classA)
			&& CheckContextualState0(s, stateArray, entryTable, 0);
	}

	private static bool IsLigatureNeutral(ReadOnlySpan<byte> s, int stxBase, int dataLen, ushort glyph) {
		bool CheckLigatureState0(ReadOnlySpan<byte> s, int stateArray, int entryTable, ushort cls) {
			var entryIdx = Be.U16(s, stateArray + cls * 2);
			var e = entryTable + entryIdx * 6;
			var newState = Be.U16(s, e);
			var flags = Be.U16(s, e + 2);
			// 0xE000 covers the push-component, no-advance and perform-action flags.
			return newState == 0 && (flags & 0xE000) == 0;
		}
		// rearrangement header (16) + ligActionOffset (4) + componentOffset (4) + ligOffset (4)
		if (dataLen < 28)
			return true;
		var nClasses = Be.U32(s, stxBase);
		if (nClasses == 0 || nClasses > 65536)
			return true;
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		var classA = GetClass(s, classTable, nClasses, glyph);
		return CheckLigatureState0(s, stateArray, entryTable, classA)
			&& CheckLigatureState0(s, stateArray, entryTable, 0);
	}

	private static bool IsInsertionNeutral(ReadOnlySpan<byte> s, int stxBase, int dataLen, ushort glyph) {
		bool CheckInsertionState0(ReadOnlySpan<byte> s, int stateArray, int entryTable, ushort cls) {
			var entryIdx = Be.U16(s, stateArray + cls * 2);
			var e = entryTable + entryIdx * 8;
			var newState = Be.U16(s, e);
			var flags = Be.U16(s, e + 2);
			var atIdx = Be.U16(s, e + 4);
			var belIdx = Be.U16(s, e + 6);
			// Both insertion indices must be 0xFFFF, meaning nothing is inserted.
			return newState == 0 && (flags & 0xC000) == 0 && atIdx == 0xFFFF && belIdx == 0xFFFF;
		}
		// header (16) + insertionActionOffset (4)
		if (dataLen < 20)
			return true;
		var nClasses = Be.U32(s, stxBase);
		if (nClasses == 0 || nClasses > 65536)
			return true;
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		var classA = GetClass(s, classTable, nClasses, glyph);
		return CheckInsertionState0(s, stateArray, entryTable, classA)
			&& CheckInsertionState0(s, stateArray, entryTable, 0);
	}

	/// <summary>Reverse the order of all glyphs (descending coverage).</summary>
	private static void ReverseInfo(GlyphBuffer b) {
		if (b.Len <= 1)
			return;
		// Only the first Len entries are reversed. Slots beyond Len are left alone.
		Array.Reverse(b.Info, 0, b.Len);
	}

	/// <summary>Non-contextual: per-glyph lookup replaces glyphs in place.</summary>
	private static void ApplyNonContextual(ReadOnlySpan<byte> s, int offset, GlyphBuffer b) {
		var info = b.Info;
		for (int i = 0; i < b.Len; i++) {
			if (AatLookup.TryLookup(s, offset, info[i].Glyph, out var alt)) {
				info[i].Glyph = alt;
				// Bit 0x10 in Props marks a rewritten glyph, as in every substitution and
				// insertion here.
				info[i].Props |= 0x10;
			}
		}
	}

	/// <summary>
	/// Returns AAT's reserved classes: 2 for a deleted glyph (0xFFFF), and 1 when the glyph has no
	/// entry or its class is not below nClasses, so a stored 7 with nClasses 5 yields 1.
	/// </summary>
	private static ushort GetClass(ReadOnlySpan<byte> s, int classTableOffset, uint nClasses, ushort glyph) {
		if (glyph == 0xFFFF)
			return 2;
		if (!AatLookup.TryLookup(s, classTableOffset, glyph, out var cls))
			return 1;
		if (cls >= nClasses)
			return 1;
		return cls;
	}

	/// <summary>Contextual subtable: state machine applying mark and current substitutions.</summary>
	private static void ApplyContextual(ReadOnlySpan<byte> s, int stxBase, int dataLen, GlyphBuffer b) {
		// header: nClasses(4), classTable(4), stateArray(4), entryTable(4), lookupTable(4)
		if (dataLen < 20)
			return;
		var nClasses = Be.U32(s, stxBase);
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		var lookupTable = stxBase + Be.Offset32(s, stxBase + 16);
		if (nClasses == 0 || nClasses > 65536)
			return;

		// markIndex stays −1 until an entry with flag 0x8000 marks a glyph, so mark substitutions
		// are skipped before then.
		int state = 0;
		int markIndex = -1;
		int pos = 0;

		// Cap iterations to prevent infinite loops
		var maxIterations = Math.Max(1024, b.Len * 16);
		// The run continues through pos == Len once, so the end-of-text entry can still substitute
		// the marked glyph.
		for (int iter = 0; iter < maxIterations && pos <= b.Len; iter++) {
			ushort cls = pos < b.Len
				? GetClass(s, classTable, nClasses, b.Info[pos].Glyph)
				: (ushort) 0;
			// The cell is (state × nClasses + cls) × 2 bytes into the state array. State 1 with 6
			// classes and class 4 reads byte 20. The long product avoids int overflow.
			var entryIndex = Be.U16(s, stateArray + (int) (state * (long) nClasses + cls) * 2);
			var e = entryTable + entryIndex * 8;
			ushort newState = Be.U16(s, e);
			ushort flags = Be.U16(s, e + 2);
			ushort markReplace = Be.U16(s, e + 4);
			ushort curReplace = Be.U16(s, e + 6);

			// mark substitution
			if (markReplace != 0xFFFF && markIndex >= 0 && markIndex < b.Len) {
				// The lookup table holds 32-bit offsets relative to its own start, one per
				// substitution index.
				var l = lookupTable + Be.Offset32(s, lookupTable + markReplace * 4);
				if (AatLookup.TryLookup(s, l, b.Info[markIndex].Glyph, out var gid)) {
					b.Info[markIndex].Glyph = gid;
					b.Info[markIndex].Props |= 0x10;
				}
			}

			// current substitution
			if (curReplace != 0xFFFF && pos < b.Len) {
				var l = lookupTable + Be.Offset32(s, lookupTable + curReplace * 4);
				if (AatLookup.TryLookup(s, l, b.Info[pos].Glyph, out var gid)) {
					b.Info[pos].Glyph = gid;
					b.Info[pos].Props |= 0x10;
				}
			}

			// set mark
			if ((flags & 0x8000) != 0 && pos < b.Len)
				markIndex = pos;

			// The mark substitution runs before the mark is updated, so it rewrites the glyph
			// marked by an earlier entry.
			state = newState;

			// advance
			if ((flags & 0x4000) == 0)
				pos++;
		}
	}

	/// <summary>Ligature subtable: push marked glyphs, then run ligature action chains to form ligatures.</summary>
	private static void ApplyLigature(ReadOnlySpan<byte> s, int stxBase, int dataLen, GlyphBuffer b) {
		// header: nClasses(4), classTable(4), stateArray(4), entryTable(4), ligActionOffset(4), componentOffset(4), ligOffset(4)
		if (dataLen < 28)
			return;
		var nClasses = Be.U32(s, stxBase);
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		var ligActionTable = stxBase + Be.Offset32(s, stxBase + 16);
		var componentTable = stxBase + Be.Offset32(s, stxBase + 20);
		var ligatureTable = stxBase + Be.Offset32(s, stxBase + 24);
		if (nClasses == 0 || nClasses > 65536)
			return;

		// The component stack holds up to 16 buffer positions. A full stack drops its oldest entry
		// to make room.
		Span<int> stack = stackalloc int[16];
		Span<int> removed = stackalloc int[16];
		int sp = 0;
		int state = 0;
		int pos = 0;
		bool removedAny = false;
		var maxIterations = Math.Max(1024, b.Len * 16);

		for (int iter = 0; iter < maxIterations && pos <= b.Len; iter++) {
			ushort cls = pos < b.Len
				? GetClass(s, classTable, nClasses, b.Info[pos].Glyph)
				: (ushort) 0;
			var entryIndex = Be.U16(s, stateArray + (int) (state * (long) nClasses + cls) * 2);
			var e = entryTable + entryIndex * 6;
			ushort newState = Be.U16(s, e);
			ushort flags = Be.U16(s, e + 2);
			ushort ligActionIndex = Be.U16(s, e + 4);

			// Flag 0x8000 pushes the current position as a ligature component.
			if ((flags & 0x8000) != 0 && pos < b.Len) {
				if (sp < stack.Length)
					stack[sp++] = pos;
				else {
					for (int i = 1; i < stack.Length; i++)
						stack[i - 1] = stack[i];
					stack[stack.Length - 1] = pos;
				}
			}

			// Flag 0x2000 pops components and runs the 32-bit action words starting at the entry's
			// action index, at most 16 per entry.
			if ((flags & 0x2000) != 0 && sp > 0) {
				int actionOff = ligActionIndex;
				int comp = 0;
				int firstPos = int.MaxValue, lastCluster = int.MaxValue;
				int removedCount = 0;
				int guard = 0;
				while (sp > 0 && guard++ < 16) {
					var action = Be.U32(s, ligActionTable + actionOff * 4);
					actionOff++;
					var i = stack[--sp];
					removed[removedCount++] = i;
					// sign-extend the 30-bit component offset
					int c = unchecked((int) (action << 2) >> 2);
					// The low 30 bits are a signed offset added to the glyph ID to index 16-bit
					// component values. Action 0x3FFFFFFF gives −1, so glyph 40 reads the entry
					// for 39. The values are summed into a ligature index.
					var cData = componentTable + (b.Info[i].Glyph + c) * 2;
					if (cData >= 0 && cData + 2 <= s.Length)
						comp += Be.U16(s, cData);
					if (b.Info[i].Cluster < lastCluster)
						lastCluster = b.Info[i].Cluster;
					if (i < firstPos)
						firstPos = i;
					bool last = (action & 0x80000000) != 0;
					bool store = (action & 0x40000000) != 0;
					if (last || store) {
						// The last-flag (bit 31) or store-flag (bit 30) emits the ligature read at
						// that index, then resets the sum and the span.
						var l = ligatureTable + comp * 2;
						if (firstPos < b.Len && l >= 0 && l + 2 <= s.Length) {
							ushort lig = Be.U16(s, l);
							b.Info[firstPos].Glyph = lig;
							b.Info[firstPos].Cluster = lastCluster;
							// The ligature replaces the lowest popped position and takes the
							// smallest cluster. Props keeps bits 0x70 and gains 0x04, 0x20 and
							// 0x10.
							b.Info[firstPos].Props = (ushort) ((b.Info[firstPos].Props & 0x70) | 0x04 | 0x20 | 0x10);
							for (int r = 0; r < removedCount; r++) {
								if (removed[r] != firstPos) {
									// Other popped components become 0xFFFF. GetClass then reports
									// them as deleted glyphs, and they are removed after the loop.
									b.Info[removed[r]].Glyph = 0xFFFF;
									removedAny = true;
								}
							}
						}
						comp = 0;
						removedCount = 0;
						firstPos = int.MaxValue;
						lastCluster = int.MaxValue;
						if (last)
							break;
					}
				}
			}

			state = newState;

			if ((flags & 0x4000) == 0)
				pos++;
		}

		// Compaction keeps the order of the surviving glyphs and drops every 0xFFFF glyph.
		if (removedAny) {
			int w = 0;
			for (int i = 0; i < b.Len; i++) {
				if (b.Info[i].Glyph != 0xFFFF)
					b.Info[w++] = b.Info[i];
			}
			b.Len = w;
		}
	}

	/// <summary>Rearrangement: move up to 2 leading and 2 trailing glyphs within a marked range.</summary>
	private static void ApplyRearrangement(ReadOnlySpan<byte> s, int stxBase, int dataLen, GlyphBuffer b) {
		if (dataLen < 16)
			return;
		var nClasses = Be.U32(s, stxBase);
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		if (nClasses == 0 || nClasses > 65536)
			return;

		int state = 0;
		int firstMark = -1, lastMark = -1;
		int pos = 0;
		var maxIterations = Math.Max(1024, b.Len * 16);

		for (int iter = 0; iter < maxIterations && pos <= b.Len; iter++) {
			ushort cls = pos < b.Len
				? GetClass(s, classTable, nClasses, b.Info[pos].Glyph)
				: (ushort) 0;
			var entryIndex = Be.U16(s, stateArray + (int) (state * (long) nClasses + cls) * 2);
			var e = entryTable + entryIndex * 4;
			ushort newState = Be.U16(s, e);
			ushort flags = Be.U16(s, e + 2);

			if ((flags & 0x8000) != 0 && pos < b.Len)
				firstMark = pos;
			if ((flags & 0x2000) != 0 && pos < b.Len)
				lastMark = pos;

			// Flags 0x8000 and 0x2000 set the first and last marks. The low four bits are the
			// verb, applied to the inclusive marked range each time the entry runs.
			int verb = flags & 0xF;
			if (verb != 0 && firstMark >= 0 && lastMark >= firstMark && lastMark < b.Len)
				RearrangeSpan(b, firstMark, lastMark + 1, verb);

			state = newState;

			if ((flags & 0x4000) == 0)
				pos++;
		}
	}

	/// <summary>Rearrangement verb dispatch: move the leading and trailing glyphs of the span.</summary>
	private static void RearrangeSpan(GlyphBuffer b, int start, int end, int verb) {
		// Rewrites [start, end) as tail, middle, lead. Verb 8 turns ABCDE into DEBCA, and verb 9
		// into EDBCA because its tail is reversed.
		int count = end - start;

		// Verb-specific lead and tail counts
		int lead = verb switch {
			1 or 3 or 4 or 8 or 9 => 1,
			5 or 10 or 11 or 12 or 13 or 14 or 15 => 2,
			_ => 0,
		};
		int tail = verb switch {
			2 or 3 or 6 or 8 or 10 => 1,
			7 or 9 or 11 or 12 or 13 or 14 or 15 => 2,
			_ => 0,
		};

		// Per-verb overrides (they dominate)
		if (verb == 4) { lead = 2; tail = 0; }
		else if (verb == 5) { lead = 2; tail = 0; }
		if (verb == 6) { lead = 0; tail = 2; }
		else if (verb == 7) { lead = 0; tail = 2; }
		if (verb == 8) { lead = 1; tail = 2; }
		else if (verb == 9) { lead = 1; tail = 2; }
		if (verb == 10) { lead = 2; tail = 1; }
		else if (verb == 11) { lead = 2; tail = 1; }
		if (verb is (>= 12 and <= 15)) { lead = 2; tail = 2; }
		if (verb == 1) { lead = 1; tail = 0; }
		if (verb == 2) { lead = 0; tail = 1; }
		if (verb == 3) { lead = 1; tail = 1; }

		// Spans shorter than lead + tail are left unchanged.
		if (lead + tail > count)
			return;

		// A copy is needed because the rewrite writes over the same range it reads.
		var tmp = new GlyphInfo[count];
		Array.Copy(b.Info, start, tmp, 0, count);

		int mid = count - lead - tail;
		int write = start;

		// Write tail (last tail glyphs)
		bool tailReversed = tail == 2 && verb is 7 or 9 or 14 or 15;
		if (tailReversed) {
			b.Info[write++] = tmp[count - 1];
			b.Info[write++] = tmp[count - 2];
		} else if (tail > 0) {
			for (int i = 0; i < tail; i++)
				b.Info[write++] = tmp[count - tail + i];
		}

		// Write middle (unchanged)
		for (int i = 0; i < mid; i++)
			b.Info[write++] = tmp[lead + i];

		// Write lead (first lead glyphs)
		bool leadReversed = lead == 2 && verb is 5 or 11 or 13 or 15;
		if (leadReversed) {
			b.Info[write++] = tmp[1];
			b.Info[write++] = tmp[0];
		} else if (lead > 0) {
			for (int i = 0; i < lead; i++)
				b.Info[write++] = tmp[i];
		}

		// Afterwards the buffer merges clusters across the whole rearranged span.
		b.MergeClusters(start, end);
	}

	/// <summary>Insertion subtable: insert glyphs at marked/current positions before or after.</summary>
	private static void ApplyInsertion(ReadOnlySpan<byte> s, int stxBase, int dataLen, GlyphBuffer b) {
		// header: nClasses(4), classTable(4), stateArray(4), entryTable(4), insertionActionOffset(4)
		if (dataLen < 20)
			return;
		var nClasses = Be.U32(s, stxBase);
		var classTable = stxBase + Be.Offset32(s, stxBase + 4);
		var stateArray = stxBase + Be.Offset32(s, stxBase + 8);
		var entryTable = stxBase + Be.Offset32(s, stxBase + 12);
		var actionTable = stxBase + Be.Offset32(s, stxBase + 16);
		if (nClasses == 0 || nClasses > 65536)
			return;

		int state = 0;
		int markIndex = -1;
		int pos = 0;
		var maxIterations = Math.Max(1024, b.Len * 16);

		for (int iter = 0; iter < maxIterations && pos <= b.Len; iter++) {
			ushort cls = pos < b.Len
				? GetClass(s, classTable, nClasses, b.Info[pos].Glyph)
				: (ushort) 0;
			var entryIndex = Be.U16(s, stateArray + (int) (state * (long) nClasses + cls) * 2);
			var e = entryTable + entryIndex * 8;
			ushort newState = Be.U16(s, e);
			ushort flags = Be.U16(s, e + 2);
			ushort curInsertIndex = Be.U16(s, e + 4);
			ushort markInsertIndex = Be.U16(s, e + 6);

			// Insertion at mark (markInsertIndex)
			if (markInsertIndex != 0xFFFF && markIndex >= 0 && markIndex < b.Len) {
				// Mark insertions take their count from bits 0–4 and the before/after choice from
				// 0x0400. Current insertions use bits 5–9 and 0x0800.
				var glyphCount = flags & 0x1F;
				// Mark insertion runs before current insertion, so its shift of pos is applied
				// before the current position is used.
				var insertBefore = (flags & 0x0400) != 0;
				int insertAt = insertBefore ? markIndex : markIndex + 1;
				int count = InsertGlyphs(s, actionTable + markInsertIndex * 2, glyphCount, insertAt, markIndex, b);
				// Glyphs inserted at or before pos move the current glyph right, so pos moves with
				// it.
				if (markIndex <= pos)
					pos += count;
			}

			// Insertion at current (curInsertIndex)
			if (curInsertIndex != 0xFFFF && pos < b.Len) {
				// With pos 3 and two glyphs inserted after it, they land at 4 and 5 and pos
				// becomes 5. Inserted before, they land at 3 and 4 and pos 5 is the original
				// glyph.
				var glyphCount = (flags & 0x03E0) >> 5;
				var insertBefore = (flags & 0x0800) != 0;
				int insertAt = insertBefore ? pos : pos + 1;
				int count = InsertGlyphs(s, actionTable + curInsertIndex * 2, glyphCount, insertAt, pos, b);
				pos += count;
			}

			// Set mark
			if ((flags & 0x8000) != 0 && pos < b.Len)
				markIndex = pos;

			state = newState;

			// Advance
			if ((flags & 0x4000) == 0)
				pos++;
		}
	}

	internal static int InsertGlyphs(ReadOnlySpan<byte> s, int listOffset, int count, int insertAt, int templateIdx, GlyphBuffer b) {
		// Inserts nothing and returns 0 when the count is not positive, the buffer would exceed
		// MaxLength, or the glyph list runs past the span. Otherwise it returns count so callers
		// can shift positions.
		if (count <= 0 || b.Len + count > b.MaxLength || listOffset + count * 2 > s.Length)
			return 0;
		// The template is copied before the shift, so inserted glyphs inherit the cluster and
		// props of the glyph at templateIdx.
		var template = b.Info[templateIdx];
		// Growth at least doubles the array, so repeated insertions do not reallocate each time.
		if (b.Info.Length < b.Len + count) {
			var bigger = new GlyphInfo[Math.Max(b.Len + count, b.Info.Length * 2)];
			Array.Copy(b.Info, bigger, b.Len);
			b.Info = bigger;
		}
		// Entries from insertAt onward are moved up by count to open the gap. insertAt == Len
		// appends.
		if (insertAt < b.Len)
			Array.Copy(b.Info, insertAt, b.Info, insertAt + count, b.Len - insertAt);
		for (int k = 0; k < count; k++) {
			var u = template;
			u.Glyph = Be.U16(s, listOffset + k * 2);
			u.Props |= 0x10;
			b.Info[insertAt + k] = u;
		}
		b.Len += count;
		return count;
	}
}
