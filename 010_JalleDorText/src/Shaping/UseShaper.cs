using JalleDor.Text.OpenType;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Unicode;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Minimal USE shaper for complex scripts not covered by IndicShaper.
/// Category tables for Khmer, Myanmar, Tibetan, Sinhala, Javanese,
/// Balinese, Tai Tham, Cham and New Tai Lue, with split-vowel
/// preprocessing for Khmer.
/// </summary>
internal static class UseShaper
{
	private const ushort DefaultGlyphProps = 8;

	/// <summary>
	/// Preprocessing for scripts where the raw input requires glyph
	/// transformation before the syllable machine runs.
	/// <list type="bullet">
	/// <item>Khmer: split vowels whose glyph is 0 are replaced by the
	/// pre-base vowel sign E followed by the remaining part, when the
	/// font has glyphs for both.</item>
	/// </list>
	/// </summary>
	public static void Preprocess(OpenTypeFace face, GlyphBuffer b, Unicode.Script script, GdefTable? gdef)
	{
		if (script != Unicode.Script.Khmer)
			return;

		bool useGdef = gdef is { HasGlyphClasses: true };

		for (int i = 0; i < b.Len; i++)
		{
			int cp = b.Info[i].CodePoint;
			int partCp = cp switch
			{
				0x17BE => 0x17B8, // OE → E + II
				0x17C0 => 0x17BF, // IE → E + YA
				0x17C4 => 0x17B6, // OO → E + AA
				0x17C5 => 0x17C5, // AU
				_ => 0,
			};

			// Only split vowels the font cannot map directly (glyph 0) are rewritten, and only
			// when both the E sign and the remaining part have glyphs. Otherwise the original item
			// is left as it was.
			if (partCp == 0 || partCp == cp || b.Info[i].Glyph != 0)
				continue;

			if (!face.TryGetGlyph(0x17C1, out ushort preGlyph))
				continue;
			if (!face.TryGetGlyph(partCp, out ushort partGlyph))
				continue;

			// Both pieces keep the original cluster and mask, so they share one cluster value and
			// the same features.
			var baseInfo = b.Info[i];
			b.Info[i] = new GlyphInfo
			{
				CodePoint = 0x17C1,
				Glyph = preGlyph,
				Cluster = baseInfo.Cluster,
				Mask = baseInfo.Mask,
				Flags = UFlags.Continuation,
				Props = useGdef ? gdef!.GetGlyphProps(preGlyph) : DefaultGlyphProps,
			};
			InsertAt(b, i + 1, new GlyphInfo
			{
				CodePoint = partCp,
				Glyph = partGlyph,
				Cluster = baseInfo.Cluster,
				Mask = baseInfo.Mask,
				Flags = UFlags.Continuation,
				Props = useGdef ? gdef!.GetGlyphProps(partGlyph) : DefaultGlyphProps,
			});
			i++; // Skip the inserted glyph
		}
	}

	/// <summary>
	/// Classifies each glyph, assigns syllable numbers and runs the
	/// initial reorder on every syllable cluster.
	/// </summary>
	public static void SetupMasksAndReorder(GlyphBuffer b, ShapePlan plan, Unicode.Script script)
	{
		// All categories are set before scanning, because ScanCluster looks ahead at later items.
		// Classify reads CodePoint, so items Preprocess split are classed by their new code
		// points.
		var info = b.Info;
		int n = b.Len;

		// Classify each code point's USE category.
		for (int i = 0; i < n; i++)
			info[i].ComplexCat = (byte)Classify(info[i].CodePoint, script);

		// Assign syllable numbers by scanning each syllable group.
		int syllable = 1;
		int i2 = 0;
		while (i2 < n)
		{
			int start = i2;
			bool isSyllable = ScanCluster(info, n, script, ref i2);

			// Syllable packs the running number above a low flag nibble: 1 for a syllable, 0 for a
			// lone item. Example: the third syllable gives 0x31. The ushort cast wraps after 4095,
			// but neighbours always differ, and FinalReorder only compares neighbours.
			ushort syl = (ushort)((syllable << 4) | (isSyllable ? 1 : 0));
			for (int i = start; i < i2; i++)
				info[i].Syllable = syl;

			// Reordering only permutes items inside [start, i2), so the length and later indices
			// are unchanged.
			if (isSyllable)
				InitialReorderCluster(b, plan, script, start, i2);
			syllable++;
		}
	}

	/// <summary>
	/// Scans one syllable starting at <paramref name="idx"/> and advances
	/// <paramref name="idx"/> past the syllable. Returns false for a single
	/// item that does not form a syllable.
	/// </summary>
	private static bool ScanCluster(
		GlyphInfo[] info, int n, Unicode.Script script, ref int idx)
	{
		int i = idx;
		// cat is the first item's category. The kinzi skip below does not refresh it.
		var cat = (UseCat)info[i].ComplexCat;
		bool hasRa = false;

		// Myanmar kinzi: NGA + ASAT + VIRAMA before a base.
		if (script == Unicode.Script.Myanmar
			&& i + 3 < n
			&& info[i].CodePoint == 0x1004
			&& info[i + 1].CodePoint == 0x103A
			&& info[i + 2].CodePoint == 0x1039
			&& (UseCat)info[i + 3].ComplexCat is UseCat.B or UseCat.GB)
		{
			i += 3;
			hasRa = true;
		}

		// Explicit Ra followed by base or generic B.
		if (cat == UseCat.R && i + 1 < n && (UseCat)info[i + 1].ComplexCat is UseCat.B or UseCat.GB)
		{
			i++;
			hasRa = true;
		}

		// Try matching a leading glyph: B or GB.
		if (i >= n || (UseCat)info[i].ComplexCat is not (UseCat.B or UseCat.GB))
		{
			if (!hasRa)
			{
				// A lone item consumes exactly one position, so the caller's loop always advances.
				idx = i + 1;
				return false; // Single non-joining item
			}
		}
		else
		{
			i++; // Consumed the base

			// Nukta after leading glyph.
			while (i < n && (UseCat)info[i].ComplexCat == UseCat.N)
				i++;

			// Joiner loop: halant + base, subscript, or ZWJ + halant.
			while (i < n)
			{
				var jcat = (UseCat)info[i].ComplexCat;
				if (jcat == UseCat.H)
				{
					if (i + 1 < n && (UseCat)info[i + 1].ComplexCat is UseCat.B or UseCat.GB)
					{
						i += 2; // Halant + base continuation
						while (i < n && (UseCat)info[i].ComplexCat == UseCat.N)
							i++;
					}
					else
					{
						i++; // Trailing virama
						break;
					}
				}
				else if (jcat == UseCat.SUB)
				{
					i++;
					while (i < n && (UseCat)info[i].ComplexCat == UseCat.N)
						i++;
				}
				else if (jcat == UseCat.ZWJ && i + 1 < n && (UseCat)info[i + 1].ComplexCat == UseCat.H)
				{
					i += 2; // ZWJ + halant
					if (i < n && (UseCat)info[i].ComplexCat is UseCat.B or UseCat.GB)
						i++;
					else
						break;
				}
				else
					break;
			}
		}

		// Trailing Ra, medials, vowel signs, modifiers and Asat.
		while (i < n && (UseCat)info[i].ComplexCat is UseCat.R or (>= UseCat.MPre and <= UseCat.Asat))
			i++;

		// The trailing run above depends on the enum order: every category from MPre through Asat
		// attaches to the syllable.
		idx = i;
		return true;
	}

	/// <summary>
	/// Initial reorder for a syllable cluster: assigns reph, pref and
	/// below/post masks, then moves VPre/VMPre and MPre glyphs before the
	/// base and merges clusters.
	/// </summary>
	private static void InitialReorderCluster(
		GlyphBuffer b, ShapePlan plan, Unicode.Script script,
		int start, int end)
	{
		var info = b.Info;

		if (end - start < 2)
			return; // Single-character cluster

		int head = start;

		// Myanmar kinzi as head glyphs.
		if (script == Unicode.Script.Myanmar
			&& head + 3 < end
			&& info[head].CodePoint == 0x1004
			&& info[head + 1].CodePoint == 0x103A
			&& info[head + 2].CodePoint == 0x1039)
		{
			head += 3;
			// All three kinzi glyphs get the reph mask, so FinalReorder counts them as one head
			// run.
			info[start].Mask |= plan.IndicRphfMask;
			info[start + 1].Mask |= plan.IndicRphfMask;
			info[start + 2].Mask |= plan.IndicRphfMask;
		}
		else if ((UseCat)info[head].ComplexCat == UseCat.R)
		{
			head++;
			info[start].Mask |= plan.IndicRphfMask;
		}

		// Apply pref/below/post feature masks to joining consonants.
		for (int i = head; i < end; i++)
		{
			// Khmer: COENG + RO takes 'pref' when the plan has it;
			// other COENG pairs take below/post forms.
			if (script == Unicode.Script.Khmer
				&& info[i].CodePoint == 0x17D2
				&& i + 1 < end)
			{
				// Both COENG and the following consonant get the mask, so the feature sees the
				// pair.
				if (info[i + 1].CodePoint == 0x179A && plan.IndicPrefMask != 0)
				{
					info[i].Mask |= plan.IndicPrefMask;
					info[i + 1].Mask |= plan.IndicPrefMask;
				}
				else
				{
					info[i].Mask |= plan.IndicBlwfMask | plan.IndicPstfMask;
					info[i + 1].Mask |= plan.IndicBlwfMask | plan.IndicPstfMask;
				}
				i++; // Skip the consonant
				continue;
			}

			if ((UseCat)info[i].ComplexCat == UseCat.H && i + 1 < end
				&& (UseCat)info[i + 1].ComplexCat is UseCat.B or UseCat.GB)
			{
				info[i].Mask |= plan.IndicBlwfMask | plan.IndicPstfMask;
				info[i + 1].Mask |= plan.IndicBlwfMask | plan.IndicPstfMask;
				i++;
				continue;
			}

			if ((UseCat)info[i].ComplexCat == UseCat.MPre && plan.IndicPrefMask != 0)
				info[i].Mask |= plan.IndicPrefMask;
		}

		// Locate main consonant (first base).
		int mc = head;
		while (mc < end && (UseCat)info[mc].ComplexCat is not UseCat.B and not UseCat.GB)
			mc++;
		if (mc >= end)
			return; // No joining consonant found

		// Move pre-base matras before the main consonant
		int pb = head; // Pre-base write position
		// Each VPre or VMPre after the base is rotated to pb, shifting [pb, i) right by one.
		// info[i + 1] is still the next unvisited item, and mc++ keeps mc on the base. Example:
		// [B, X, VPre] becomes [VPre, B, X].
		for (int i = mc + 1; i < end; i++)
		{
			var cat = (UseCat)info[i].ComplexCat;
			if (cat is UseCat.VPre or UseCat.VMPre)
			{
				var temp = info[i];
				Array.Copy(info, pb, info, pb + 1, i - pb);
				info[pb] = temp;
				// The whole span the glyph crossed goes to MergeClusterRange.
				IndicShaper.MergeClusterRange(info, pb, i + 1);
				pb++;
				mc++;
			}
		}

		// Move pre-base medials after the pre-base matras
		for (int i = mc + 1; i < end; i++)
		{
			// This pass runs after the matra pass, so medials land after the matras: VPre, then
			// MPre, then the base.
			if ((UseCat)info[i].ComplexCat == UseCat.MPre)
			{
				var temp = info[i];
				Array.Copy(info, pb, info, pb + 1, i - pb);
				info[pb] = temp;
				IndicShaper.MergeClusterRange(info, pb, i + 1);
				pb++;
				mc++;
			}
		}
	}

	/// <summary>
	/// Final reorder after GSUB: moves reph to cluster end and
	/// repositions pref glyphs.
	/// </summary>
	public static void FinalReorder(GlyphBuffer b, ShapePlan plan, Unicode.Script script)
	{
		var info = b.Info;
		int n = b.Len;

		int i = 0;
		while (i < n)
		{
			ushort syl = info[i].Syllable;
			int start = i;
			while (i < n && info[i].Syllable == syl)
				i++;

			// Only flagged syllables of two or more items are reordered. The inner loop always
			// consumes at least one item, so i advances.
			if ((syl & 0xF) != 1 || i - start < 2)
				continue;

			FinalReorderCluster(b, plan, script, start, i);
		}
	}

	private static void FinalReorderCluster(
		GlyphBuffer b, ShapePlan plan, Unicode.Script script,
		int start, int end)
	{
		var info = b.Info;
		int head = 0;

		// Count the reph head glyphs.
		if (plan.IndicRphfMask != 0 && (info[start].Mask & plan.IndicRphfMask) != 0)
		{
			while (start + head < end && (info[start + head].Mask & plan.IndicRphfMask) != 0)
			{
				head++;
				if ((info[start].Props & 0x20) != 0)
					break;
			}
		}

		// Move the pref run before the base, after any pre-base vowels.
		if (plan.IndicPrefMask != 0)
		{
			int pref = -1;
			int pref0 = -1;
			// pref..pref0 is the first contiguous run of pref-masked items after the head.
			for (int i = start + head; i < end; i++)
			{
				if ((info[i].Mask & plan.IndicPrefMask) != 0)
				{
					if (pref < 0)
						pref = i;
					pref0 = i + 1;
				}
				else if (pref >= 0)
					break;
			}
			if (pref > start + head)
			{
				int newPos = start + head;
				// The run goes after the pre-base vowels placed by the initial reorder, so it ends
				// up between them and the base.
				while (newPos < pref && (UseCat)info[newPos].ComplexCat is UseCat.VPre or UseCat.VMPre)
					newPos++;

				if (newPos < pref)
				{
					// Example: [VPre, B, P] with pref = 2 and newPos = 1 gives [VPre, P, B].
					MoveSlice(info, pref, pref0, newPos);
					IndicShaper.MergeClusterRange(info, newPos, pref0);
				}
			}
		}

		if (head > 0 && start + head < end)
		{
			int tail = end;
			// Trailing marks from VMAbv through SM stay after the reph. Example: [R, B, VPst, SM]
			// with head 1 gives tail 3 and then [B, VPst, R, SM].
			while (tail > start + head
				&& (UseCat)info[tail - 1].ComplexCat is >= UseCat.VMAbv and <= UseCat.SM)
				tail--;
			if (tail > start + head)
			{
				MoveSliceForward(info, start, start + head, tail);
				IndicShaper.MergeClusterRange(info, start, tail);
			}
		}
	}

	/// <summary>
	/// Returns the shaping-engine USE category for <paramref name="cp"/>
	/// in the given <paramref name="script"/> context. This is used ONLY
	/// by UseShaper's own syllable machine and is intentionally NOT a
	/// Unicode role classifier.
	/// <para>
	/// Scripts with a table are matched by code point; anything not
	/// matched falls back to the canonical combining class and the
	/// general category.
	/// </para>
	/// </summary>
	public static UseCat Classify(int cp, Unicode.Script script)
	{
		// Shared format controls - same across all USE scripts.
		if (cp == 0x200D) return UseCat.ZWJ;
		if (cp == 0x200C) return UseCat.ZWNJ;
		if (cp == 0x25CC) return UseCat.GB;

		// Khmer and Myanmar return O for anything unmatched. The other scripts fall through to the
		// generic fallback below.
		if (script == Unicode.Script.Khmer)
		{
			if (cp == 0x17D2) return UseCat.H;           // COENG
			if (cp == 0x17CC) return UseCat.R;           // ROBAT
			if (cp is >= 0x17C1 and <= 0x17C3) return UseCat.VPre; // E, AE, AI
			if (cp is (>= 0x17B7 and <= 0x17BA) or 0x17C6 or (>= 0x17C9 and <= 0x17D1) or 0x17DD)
				return UseCat.VAbv; // above vowels and signs
			if (cp is >= 0x17BB and <= 0x17BD) return UseCat.VBlw; // below vowels
			if (cp is 0x17B6 or (>= 0x17BE and <= 0x17C0) or 0x17C4 or 0x17C5)
				return UseCat.VPst; // post vowels
			if (cp is 0x17C7 or 0x17C8) return UseCat.SM; // REAHMUK, YUUKALEAPINTU
			if (cp is >= 0x1780 and <= 0x17B3) return UseCat.B; // base letters
			return UseCat.O;
		}

		if (script == Unicode.Script.Myanmar)
		{
			if (cp == 0x1039) return UseCat.H;           // VIRAMA
			if (cp == 0x103A) return UseCat.Asat;        // ASAT
			if (cp == 0x103C) return UseCat.MPre;        // medial RA
			if (cp is 0x103B or 0x103E) return UseCat.MPst;  // medial YA, HA
			if (cp is 0x103D or (>= 0x105E and <= 0x1060)) return UseCat.MBlw; // medial WA and others
			if (cp is 0x1031 or 0x1084) return UseCat.VPre; // pre-base vowels
			if (cp is 0x102D or 0x102E or (>= 0x1032 and <= 0x1035) or (>= 0x1071 and <= 0x1074) or 0x1085)
				return UseCat.VAbv;  // above vowels
			if (cp is 0x102F or 0x1030) return UseCat.VBlw; // below vowels
			if (cp is 0x102B or 0x102C or 0x1062 or 0x1067 or 0x1068 or 0x1083)
				return UseCat.VPst;  // post vowels
			if (cp is (>= 0x1036 and <= 0x1038) or (>= 0x1087 and <= 0x108D) or 0x108F)
				return UseCat.SM;    // signs and tone marks
			if (cp is (>= 0x1000 and <= 0x102A) or 0x103F or (>= 0x1050 and <= 0x1055)
				or (>= 0x105A and <= 0x105D) or 0x1061 or 0x1065 or 0x1066
				or (>= 0x106E and <= 0x1070) or (>= 0x1075 and <= 0x1081) or 0x108E)
				return UseCat.B;     // base letters
			return UseCat.O;
		}

		if (script == Unicode.Script.Tibetan)
		{
			if (cp is >= 0x0F90 and <= 0x0FBC) return UseCat.SUB; // subjoined letters
			if (cp is 0x0F72 or (>= 0x0F7A and <= 0x0F7D) or 0x0F80) return UseCat.VAbv; // above vowels
			if (cp is 0x0F71 or 0x0F74 or 0x0F75) return UseCat.VBlw; // below vowels
			if (cp is 0x0F7E or 0x0F7F or 0x0F82 or 0x0F83) return UseCat.SM; // signs
			if (cp is >= 0x0F40 and <= 0x0F6C) return UseCat.B; // base letters
		}

		if (script == Unicode.Script.Sinhala)
		{
			if (cp == 0x0DCA) return UseCat.H;           // AL-LAKUNA
			if (cp is >= 0x0DD9 and <= 0x0DDE) return UseCat.VPre; // pre-base vowels
			if (cp is 0x0DD2 or 0x0DD3) return UseCat.VAbv; // above vowels
			if (cp is 0x0DD4 or 0x0DD6) return UseCat.VBlw; // below vowels
			if (cp is (>= 0x0DCF and <= 0x0DD1) or 0x0DDF) return UseCat.VPst; // post vowels
			if (cp is 0x0D82 or 0x0D83) return UseCat.SM; // anusvara, visarga
			if (cp is >= 0x0D85 and <= 0x0DC6) return UseCat.B; // base letters
		}

		if (script == Unicode.Script.Javanese)
		{
			if (cp == 0xA9C0) return UseCat.H;           // PANGKON
			if (cp == 0xA9B3) return UseCat.N;           // CECAK TELU
			if (cp is 0xA9BA or 0xA9BB) return UseCat.VPre; // pre-base vowels
			if (cp is 0xA9B6 or 0xA9B7 or 0xA9BC) return UseCat.VAbv; // above vowels
			if (cp is 0xA9B8 or 0xA9B9) return UseCat.VBlw; // below vowels
			if (cp is 0xA9B4 or 0xA9B5) return UseCat.VPst; // post vowels
			if (cp is >= 0xA9BD and <= 0xA9BF) return UseCat.MBlw; // medials
			if (cp is >= 0xA980 and <= 0xA983) return UseCat.SM; // signs
			if (cp is >= 0xA984 and <= 0xA9B2) return UseCat.B; // base letters
		}

		if (script == Unicode.Script.Balinese)
		{
			if (cp == 0x1B44) return UseCat.H;           // ADEG ADEG
			if (cp == 0x1B34) return UseCat.N;           // REREKAN
			if (cp is 0x1B3E or 0x1B3F) return UseCat.VPre; // pre-base vowels
			if (cp is 0x1B36 or 0x1B37 or 0x1B42) return UseCat.VAbv; // above vowels
			if (cp is >= 0x1B38 and <= 0x1B3D) return UseCat.VBlw; // below vowels
			if (cp is 0x1B35 or 0x1B40 or 0x1B41 or 0x1B43) return UseCat.VPst; // post vowels
			if (cp is >= 0x1B00 and <= 0x1B04) return UseCat.SM; // signs
			if (cp is >= 0x1B05 and <= 0x1B33) return UseCat.B; // base letters
		}

		if (script == Unicode.Script.TaiTham)
		{
			if (cp == 0x1A60) return UseCat.H;           // SAKOT
			if (cp is >= 0x1A6E and <= 0x1A72) return UseCat.VPre; // pre-base vowels
			if (cp == 0x1A55) return UseCat.MPre;        // medial RA
			if (cp is >= 0x1A20 and <= 0x1A54) return UseCat.B; // base letters
		}

		if (script == Unicode.Script.Cham)
		{
			if (cp is 0xAA2F or 0xAA30) return UseCat.VPre; // pre-base vowels
			if (cp == 0xAA34) return UseCat.MPre;        // medial RA
			if (cp is >= 0xAA00 and <= 0xAA28) return UseCat.B; // base letters
		}

		if (script == Unicode.Script.NewTaiLue)
		{
			if (cp is (>= 0x19B5 and <= 0x19B7) or 0x19BA) return UseCat.VPre; // pre-base vowels
			if (cp is >= 0x1980 and <= 0x19AB) return UseCat.B; // base letters
		}

		// Fallback from the canonical combining class and general category.
		int cc = UnicodeData.GetCombiningClass(cp);
		// Combining class 9 is the virama class and 7 is the nukta class.
		if (cc == 9) return UseCat.H;
		if (cc == 7) return UseCat.N;
		var gc = UnicodeData.GetGeneralCategory(cp);
		return gc switch
		{
			GeneralCategory.OtherLetter => UseCat.B,
			GeneralCategory.NonspacingMark => UseCat.VAbv,
			GeneralCategory.SpacingCombiningMark => UseCat.VPst,
			_ => UseCat.O,
		};
	}

	// Helpers

	/// <summary>
	/// Inserts an item at the given index in the glyph buffer.
	/// Shifts subsequent items right.
	/// </summary>
	private static void InsertAt(GlyphBuffer b, int index, in GlyphInfo item)
	{
		// At MaxLength the item is dropped and the buffer is left unchanged.
		if (b.Len + 1 > b.MaxLength)
			return;

		if (b.Info.Length < b.Len + 1)
		{
			// Capacity at least doubles, so repeated inserts stay amortised linear.
			int newCap = Math.Max(b.Len + 1, b.Info.Length * 2);
			var a = new GlyphInfo[newCap];
			Array.Copy(b.Info, a, b.Len);
			b.Info = a;
		}

		if (index < b.Len)
			Array.Copy(b.Info, index, b.Info, index + 1, b.Len - index);

		b.Info[index] = item;
		b.Len++;
	}

	/// <summary>
	/// Move the item at <paramref name="srcStart"/>..<paramref name="srcEnd"/>
	/// to <paramref name="dstStart"/>, shifting items in between.
	/// Both regions may be adjacent or overlapping.
	/// </summary>
	private static void MoveSlice(GlyphInfo[] info, int srcStart, int srcEnd, int dstStart)
	{
		// Requires dstStart <= srcStart. The slice is copied out first because the shift
		// overwrites it. Example: [a, b, c, d] with source [2, 4) and destination 0 gives [c, d,
		// a, b].
		int n = srcEnd - srcStart;
		var slice = new GlyphInfo[n];
		Array.Copy(info, srcStart, slice, 0, n);

		// Shift [dstStart..srcStart-1] right by n to make room.
		Array.Copy(info, dstStart, info, dstStart + n, srcStart - dstStart);

		// Place the original range at dstStart.
		Array.Copy(slice, 0, info, dstStart, n);
	}

	/// <summary>
	/// Move preceding content to srcStart and place held range at dstEnd.
	/// </summary>
	private static void MoveSliceForward(GlyphInfo[] info, int srcStart, int srcEnd, int dstEnd)
	{
		// Requires srcEnd <= dstEnd. The held range ends just before dstEnd. Example: [a, b, c, d]
		// with source [0, 1) and dstEnd 3 gives [b, c, a, d].
		int n = srcEnd - srcStart;
		var slice = new GlyphInfo[n];
		Array.Copy(info, srcStart, slice, 0, n);
		Array.Copy(info, srcEnd, info, srcStart, dstEnd - srcEnd);
		Array.Copy(slice, 0, info, dstEnd - n, n);
	}

	/// <summary>
	/// Range tests in ScanCluster and FinalReorderCluster depend on this numeric order. Inserting
	/// or moving members changes which categories they accept.
	/// </summary>
	public enum UseCat : byte
	{
		O = 0,
		B = 1,
		GB = 2,
		H = 3,
		N = 4,
		R = 5,
		SUB = 6,
		MPre = 7,
		MAbv = 8,
		MBlw = 9,
		MPst = 10,
		VPre = 11,
		VAbv = 12,
		VBlw = 13,
		VPst = 14,
		VMPre = 15,
		VMAbv = 16,
		VMBlw = 17,
		VMPst = 18,
		FAbv = 19,
		FBlw = 20,
		FPst = 21,
		SM = 22,
		Asat = 23,
		ZWJ = 24,
		ZWNJ = 25,
	}
}
