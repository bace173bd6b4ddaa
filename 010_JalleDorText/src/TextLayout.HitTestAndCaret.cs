/*
 * Computes per-unit advances and flags, groups units into break segments, and derives minimum and
 * maximum intrinsic widths from them. Over laid-out lines it also provides hit testing, caret
 * rectangles, selection rectangles, grapheme, word and line lookup, logical and visual caret
 * moves, and anchoring of inline-box edge widths onto units. Most queries rebuild a visual-order
 * list of units with CollectVisualUnits, using pooled lists held in t_visual and t_visualAll.
 * Widths come from _units plus the optional _edgeBefore/_edgeAfter arrays, and prefix-sum caches
 * are kept in Extras. Public queries call EnsureLayout before reading _lines or _frags.
 */
using System;
using System.Collections.Generic;
using JalleDor.Unicode;

namespace JalleDor.Text;

public sealed partial class TextLayout
{
	/// <summary>
	/// Sets a unit's final flags and advance. Placeholders take their style width, and single
	/// printable ASCII characters take a fast path that adds only letter spacing. Other units may
	/// be marked removed, hanging, space or CJK, and removed units end with zero advance.
	/// </summary>
	private void FinishUnit(ref Unit u, in Item item, StyleInfo info)
	{
		var t = TextSpanOf(_text);
		var cp = CodePoint.Decode(t, u.Start);
		int prevStart = CodePoint.DecodeBefore(t, u.End, out _);

		UnitFlags flags = default;

		if (item.Placeholder >= 0)
		{
			u.Advance = _placeholders[item.Placeholder].Style.Width;
			u.Flags = UnitFlags.Placeholder;
			return;
		}

		if (cp > 0x20 && cp < 0x7F && u.End - u.Start == 1)
		{
			u.Flags = UnitFlags.None;
			u.Advance += info.LetterSpacing;
			return;
		}

		if (IsHardBreakChar(prevStart))
			flags |= UnitFlags.Removed | UnitFlags.HardBreak;
		else if (cp == 0x200B && _source[u.Start] != '\u200B')
			flags |= UnitFlags.Removed;
		else if (cp < 0x20 && cp != '\t' || cp >= 0x7F && cp <= 0x9F)
			flags |= UnitFlags.Removed;

		var ws = _style.WhiteSpace;
		// Removed units always hang, so BuildSegments can trim them from the end of a segment.
		if (flags.HasFlag(UnitFlags.Removed))
			flags |= UnitFlags.Hang;
		else
		{
			// Under Pre and BreakSpaces, trailing spaces keep their width at line ends instead of
			// hanging.
			if (ws is not (WhiteSpace.Pre or WhiteSpace.BreakSpaces) && IsHangableSpace(cp))
				flags |= UnitFlags.Hang;

			if (IsWordSeparator(cp))
				flags |= UnitFlags.Space;
			else
			{
				// Wide and fullwidth characters are flagged as CJK, except those whose general
				// category is space separator.
				var wc = UnicodeData.GetEastAsianWidth(cp);
				if (wc is EastAsianWidth.Wide or EastAsianWidth.Fullwidth
					&& UnicodeData.GetGeneralCategory(cp) != GeneralCategory.SpaceSeparator)
					flags |= UnitFlags.Cjk;
			}
		}
		u.Flags = flags;

		if (flags.HasFlag(UnitFlags.Removed))
		{
			u.Advance = 0f;
			return;
		}

		// A length tab size is used directly. Otherwise the tab size multiplies the unit's
		// existing advance; for example, an advance of 8 and TabSize 4 gives 32. Both values are
		// clamped by Sanitize.
		if (cp == '\t' && !_style.CollapsesSpaces)
		{
			u.Advance = _style.TabSizeIsLength
				? TextStyle.Sanitize(_style.TabSize, 0f, MaxFiniteWidth)
				: u.Advance * TextStyle.Sanitize(_style.TabSize, 0f, 1000f);
		}
		u.Advance += info.LetterSpacing;
		if (flags.HasFlag(UnitFlags.Space))
			u.Advance += info.WordSpacing;
	}

	/// <summary>
	/// Tabs and space separators hang, except the no-break spaces 0xA0, 0x2007 and 0x202F.
	/// </summary>
	private static bool IsHangableSpace(int cp) => cp == '\t'
		|| UnicodeData.GetGeneralCategory(cp) == GeneralCategory.SpaceSeparator
		&& cp is not 0xA0 and not 0x2007 and not 0x202F;

	private static bool IsWordSeparator(int cp) => cp switch
	{
		' ' or 0x00A0 or 0x1361 or 0x10100 or 0x10101 or 0x1039F or 0x1091F => true,
		_ => false
	};

	/// <summary>
	/// Splits the units into segments that each end after a BreakAfter unit, with the last unit
	/// always closing one. For example, with 5 units and BreakAfter on unit 2, the segments are
	/// [0,3) and [3,5). The first pass only counts segments so the array can be sized exactly.
	/// </summary>
	private Segment[] BuildSegments()
	{
		int n = _unitCount;
		int count = 0;
		for (int i = 0; i < n; i++)
		{
			if (_units[i].Flags.HasFlag(UnitFlags.BreakAfter) || i + 1 == n)
				count++;
		}

		Segment[] segments = count == 0 ? [] : new Segment[count];
		int segStart = 0, s = 0;
		float width = 0f;
		for (int i = 0; i < n; i++)
		{
			// Width includes inline-box edges via Outer, but hang below sums only plain advances.
			width += Outer(i);
			var uf = _units[i].Flags;
			if (uf.HasFlag(UnitFlags.BreakAfter) || i + 1 >= n)
			{
				int end = i + 1;
				int hangStart = end;
				float hang = 0f;
				// Walks back over trailing Hang units, stopping at the segment start, to find
				// where hanging content begins and how wide it is.
				while (hangStart > segStart && _units[hangStart - 1].Flags.HasFlag(UnitFlags.Hang))
				{
					hangStart--;
					hang += _units[hangStart].Advance;
				}
				segments[s++] = new Segment
				{
					UnitStart = segStart,
					UnitEnd = end,
					HangStart = hangStart,
					Width = width,
					Hang = hang,
					Mandatory = uf.HasFlag(UnitFlags.HardBreak) || uf.HasFlag(UnitFlags.MandatoryBreakAfter),
				};
				segStart = end;
				width = 0f;
			}
		}
		return segments;
	}

	/// <summary>
	/// Returns the sum of Outer widths over units [from,to) from a lazily built prefix array, so
	/// prefix[3]-prefix[1] covers units 1 and 2. Doubles limit rounding drift across long texts.
	/// </summary>
	private float PrefixSum(int from, int to)
	{
		var e = Extras;
		var prefix = e.Prefix;
		if (prefix is null)
		{
			prefix = new double[_unitCount + 1];
			for (int i = 0; i < _unitCount; i++)
				prefix[i + 1] = prefix[i] + Outer(i);
			e.Prefix = prefix;
		}
		return (float)(prefix[to] - prefix[from]);
	}

	/// <summary>
	/// Like PrefixSum, but sums only glyph advances without box edges. Without edge arrays the two
	/// sums are equal, so it reuses PrefixSum.
	/// </summary>
	private float GlyphPrefixSum(int from, int to)
	{
		if (_edgeBefore is null)
			return PrefixSum(from, to);
		var e = Extras;
		var prefix = e.GlyphPrefix;
		if (prefix is null)
		{
			prefix = new double[_unitCount + 1];
			for (int i = 0; i < _unitCount; i++)
				prefix[i + 1] = prefix[i] + _units[i].Advance;
			e.GlyphPrefix = prefix;
		}
		return (float)(prefix[to] - prefix[from]);
	}

	private float SumAdvance(int from, int to)
	{
		float sum = 0f;
		for (int i = from; i < to; i++)
			sum += _units[i].Advance;
		return sum;
	}

	private float SumOuter(int from, int to)
	{
		if (_edgeBefore is null)
			return SumAdvance(from, to);
		float sum = 0f;
		for (int i = from; i < to; i++)
			sum += Outer(i);
		return sum;
	}

	/// <summary>
	/// Caches its result using NaN as the not-yet-computed marker. Non-wrapping text cannot be
	/// narrower than its max width. OverflowWrap.Anywhere allows a break after any unit, so the
	/// widest single unit decides. Otherwise the widest segment, with its hanging tail excluded,
	/// decides.
	/// </summary>
	public float MinIntrinsicWidth
	{
		get
		{
			if (float.IsNaN(_minIntrinsic))
			{
				float width = 0f;
				if (!_style.Wraps)
					width = MaxIntrinsicWidth;
				else if (_style.OverflowWrap == OverflowWrap.Anywhere)
				{
					if (_edgeBefore is null)
					{
						for (int i = 0; i < _unitCount; i++)
						{
							if (!_units[i].Flags.HasFlag(UnitFlags.Hang))
								width = Math.Max(width, _units[i].Advance);
						}
					}
					else
					{
						// Hanging units still contribute their box edges, since edges do not hang.
						for (int i = 0; i < _unitCount; i++)
							width = Math.Max(width, _units[i].Flags.HasFlag(UnitFlags.Hang) ? EdgesOf(i) : Outer(i));
					}
				}
				else
				{
					for (int i = 0; i < _segmentCount; i++)
					{
						var segment = _segments[i];
						width = Math.Max(width, segment.Width - segment.Hang);
					}
				}

				// Edges anchored after the last unit are kept in before[_unitCount] and must fit
				// on some line.
				if (_edgeBefore is not null)
					width = Math.Max(width, TrailingEdges);
				_minIntrinsic = width + IntrinsicIndent;
			}
			return _minIntrinsic;
		}
	}

	/// <summary>
	/// Negative or invalid indents contribute nothing to intrinsic widths.
	/// </summary>
	private float IntrinsicIndent => Math.Max(0f, TextStyle.Sanitize(_style.TextIndent, 0f, MaxFiniteWidth));

	/// <summary>
	/// Sums segment widths across each run that ends in a mandatory break, and takes the widest
	/// run. For example, segments of 30, then 20 (mandatory, hang 5), then 40 give max(30+20-5, 40)
	/// = 45, plus the indent. The last run has no mandatory break, so its hang stays counted.
	/// </summary>
	public float MaxIntrinsicWidth
	{
		get
		{
			if (float.IsNaN(_maxIntrinsic))
			{
				float maxIntrinsic = 0f;
				float paragraph = 0f;
				for (int i = 0; i < _segmentCount; i++)
				{
					var segment = _segments[i];
					if (segment.Mandatory)
					{
						maxIntrinsic = Math.Max(maxIntrinsic, paragraph + segment.Width - segment.Hang);
						paragraph = 0f;
					}
					else
						paragraph += segment.Width;
				}
				if (_edgeBefore is not null)
					paragraph += TrailingEdges;
				_maxIntrinsic = Math.Max(maxIntrinsic, paragraph) + IntrinsicIndent;
			}
			return _maxIntrinsic;
		}
	}

	/// <summary>
	/// Hands out the list cached in slot and clears the slot while the list is in use, so a nested
	/// rent of the same slot gets a fresh list.
	/// </summary>
	private static List<VisualUnit> RentVisual(ref List<VisualUnit>? slot)
	{
		var list = slot ?? [];
		slot = null;
		return list;
	}

	private static void ReturnVisual(ref List<VisualUnit>? slot, List<VisualUnit> list)
	{
		list.Clear();
		// Lists that grew past 4096 entries are not kept, which bounds the memory the pool holds.
		if (list.Capacity <= 4096)
			slot = list;
	}

	/// <summary>
	/// Fills list with the line's units in left-to-right visual order, each with its x and width.
	/// Units inside an RTL fragment are walked from last to first. Fragments with a negative Item
	/// are skipped. Filtered units still advance x, so later positions stay correct.
	/// </summary>
	private void CollectVisualUnits(int lineIndex, List<VisualUnit> list, UnitFilter filter)
	{
		list.Clear();
		ref var line = ref _lines[lineIndex];
		for (int i = line.FragStart; i < line.FragStart + line.FragCount; i++)
		{
			ref readonly var f = ref _frags[i];
			if (f.Item < 0)
				continue;
			bool rtl = (f.Level & 1) != 0;
			float x = line.X + f.X;
			int total = f.UnitEnd - f.UnitStart;
			for (int n = 0; n < total; n++)
			{
				int u = rtl ? f.UnitEnd - 1 - n : f.UnitStart + n;
				float w = UnitWidth(in line, u);
				var flags = _units[u].Flags;
				bool skip = filter switch
				{
					UnitFilter.NoHardBreak => flags.HasFlag(UnitFlags.HardBreak),
					UnitFilter.Navigable => flags.HasFlag(UnitFlags.Removed),
					_ => false
				};
				if (!skip)
					list.Add(new VisualUnit(u, x, w, rtl));
				x += w;
			}
		}
	}

	private int ClampOffset(int offset) => offset < 0 ? 0 : Math.Min(offset, _source.Length);

	/// <summary>
	/// Finds the last line whose StartOffset is at or before the offset. The upper midpoint keeps
	/// the loop progressing when lo = mid.
	/// </summary>
	private int LineIndexOf(TextPosition position)
	{
		int offset = ClampOffset(position.Offset);
		int lo = 0, hi = _lines.Count - 1;
		while (lo < hi)
		{
			int mid = (lo + hi + 1) >> 1;
			if (_lines[mid].StartOffset <= offset)
				lo = mid;
			else
				hi = mid - 1;
		}
		if (position.Affinity == TextAffinity.Upstream && lo > 0
			&& offset == _lines[lo].StartOffset && _lines[lo - 1].EndOffset == offset
			&& !_lines[lo - 1].HardBreak)
			lo--;
		return lo;
	}

	private int LineIndexAtY(float y)
	{
		int lo = 0, hi = _lines.Count - 1;
		while (lo < hi)
		{
			int mid = (lo + hi) >> 1;
			if (y < _lines[mid].Top + _lines[mid].Height)
				hi = mid;
			else
				lo = mid + 1;
		}
		return lo;
	}

	/// <summary>
	/// NaN coordinates are treated as 0.
	/// </summary>
	public TextPosition HitTest(Point point)
	{
		EnsureLayout();
		float y = float.IsNaN(point.Y) ? 0f : point.Y;
		return HitTestLine(LineIndexAtY(y), point.X);
	}

	/// <summary>
	/// Picks the caret position nearest x by comparing against each visual unit's midpoint. For a
	/// unit at X=10 with width 8, x=13 gives its left edge and x=16 its right edge. An x past every
	/// unit returns the right edge of the rightmost unit. Hard-break units are excluded so the
	/// caret cannot land after the break.
	/// </summary>
	public TextPosition HitTestLine(int lineIndex, float x)
	{
		EnsureLayout();
		if ((uint)lineIndex >= (uint)_lines.Count)
			throw new ArgumentOutOfRangeException(nameof(lineIndex));
		if (float.IsNaN(x))
			x = 0f;

		var list = RentVisual(ref t_visual);
		try
		{
			CollectVisualUnits(lineIndex, list, UnitFilter.NoHardBreak);
			ref readonly var line = ref _lines[lineIndex];
			if (list.Count == 0)
				return new TextPosition(line.StartOffset, TextAffinity.Downstream);

			foreach (var vu in list)
			{
				if (x < vu.X + vu.Width / 2f)
					return Normalize(lineIndex, LeftEdge(in vu));
				if (x < vu.Right)
					return Normalize(lineIndex, RightEdge(in vu));
			}
			return Normalize(lineIndex, RightEdge(list[^1]));
		}
		finally
		{
			ReturnVisual(ref t_visual, list);
		}
	}

	/// <summary>
	/// Keeps an upstream position when it ends a soft-wrapped line, since that is the only way to
	/// address the line end. Otherwise it checks whether downstream gives the same caret x.
	/// </summary>
	private TextPosition Normalize(int lineIndex, TextPosition p)
	{
		if (p.Affinity == TextAffinity.Downstream)
			return p;
		ref readonly var line = ref _lines[lineIndex];
		if (p.Offset == line.EndOffset && !line.HardBreak && lineIndex + 1 < _lines.Count)
			return p;

		// Upstream only has meaning on a boundary; if both faces sit where the
		// caret would be, downstream wins.
		var list = RentVisual(ref t_visualAll);
		CollectVisualUnits(lineIndex, list, UnitFilter.All);
		var down = new TextPosition(p.Offset, TextAffinity.Downstream);
		var result = Math.Abs(CaretX(list, in line, down) - CaretX(list, in line, p)) < Epsilon ? down : p;
		ReturnVisual(ref t_visualAll, list);
		return result;
	}

	/// <summary>
	/// In RTL runs the visual left edge is the logical end of the unit, so it is reported upstream.
	/// RightEdge mirrors this.
	/// </summary>
	private TextPosition LeftEdge(in VisualUnit vu)
		=> vu.Rtl
		? new TextPosition(_units[vu.Unit].End, TextAffinity.Upstream)
		: new TextPosition(_units[vu.Unit].Start, TextAffinity.Downstream);

	private TextPosition RightEdge(in VisualUnit vu)
		=> vu.Rtl
		? new TextPosition(_units[vu.Unit].Start, TextAffinity.Downstream)
		: new TextPosition(_units[vu.Unit].End, TextAffinity.Upstream);

	public Rect GetCaretRect(TextPosition position)
	{
		EnsureLayout();
		int li = LineIndexOf(position);
		ref readonly var line = ref _lines[li];
		var list = RentVisual(ref t_visual);
		CollectVisualUnits(li, list, UnitFilter.All);
		var result = new Rect(CaretX(list, in line, position), line.Top, 0f, line.Height);
		ReturnVisual(ref t_visual, list);
		return result;
	}

	/// <summary>
	/// Resolves the caret x by priority. Upstream takes the trailing edge of a unit ending at the
	/// offset. Otherwise it takes a unit starting there, then one ending there, then one containing
	/// the offset. An empty line puts the caret at the paragraph's start side. An offset outside
	/// the line goes to its logical end side.
	/// </summary>
	private float CaretX(List<VisualUnit> list, in LineInfo line, TextPosition position)
	{
		int offset = ClampOffset(position.Offset);
		int leading = -1, trailing = -1, inside = -1;
		for (int i = 0; i < list.Count; i++)
		{
			ref readonly var u = ref _units[list[i].Unit];
			if (u.Start == offset)
				leading = i;
			if (u.End == offset)
				trailing = i;
			if (u.Start < offset && offset < u.End)
				inside = i;
		}
		if (position.Affinity == TextAffinity.Upstream && trailing >= 0)
			return TrailingX(list[trailing]);
		if (leading >= 0)
			return LeadingX(list[leading]);
		if (trailing >= 0)
			return TrailingX(list[trailing]);
		if (inside >= 0)
			return LeadingX(list[inside]);
		if (list.Count == 0)
			return ContentLeft(in line) + ((line.ParaLevel & 1) != 0 ? line.Width : 0f);

		return (line.ParaLevel & 1) == 0 ? list[^1].Right : list[0].X;
	}

	private static float LeadingX(in VisualUnit vu) => vu.Rtl ? vu.Right : vu.X;
	private static float TrailingX(in VisualUnit vu) => vu.Rtl ? vu.X : vu.Right;

	/// <summary>
	/// Adds one rectangle per visually contiguous run of selected units on each line that overlaps
	/// the range. Bidi reordering can therefore yield several rectangles per line. Empty or
	/// inverted ranges add nothing.
	/// </summary>
	public void GetSelectionRects(TextRange range, IList<Rect> result)
	{
		if (result is null)
			throw new ArgumentNullException(nameof(result));
		EnsureLayout();
		int lo = ClampOffset(range.Min);
		int hi = ClampOffset(range.Max);
		if (lo >= hi)
			return;

		for (int li = 0; li < _lines.Count; li++)
		{
			ref readonly var line = ref _lines[li];
			if (line.EndOffset <= lo || line.StartOffset >= hi)
				continue;

			float start = float.NaN, end = 0f;
			for (int f = line.FragStart; f < line.FragStart + line.FragCount; f++)
			{
				ref readonly var frag = ref _frags[f];
				if (frag.Item < 0)
					continue;
				bool rtl = (frag.Level & 1) != 0;
				float x = line.X + frag.X;
				int n = frag.UnitEnd - frag.UnitStart;
				for (int i = 0; i < n; i++)
				{
					int u = rtl ? frag.UnitEnd - 1 - i : frag.UnitStart + i;
					float w = UnitWidth(in line, u);
					float left = x;
					x += w;
					// Zero-width units neither start nor break a run. Their x was already
					// advanced, which left it unchanged.
					if (w == 0f)
						continue;
					ref readonly var unit = ref _units[u];
					if (unit.Start < hi && unit.End > lo)
					{
						// A selected unit that starts where the current run ends, within Epsilon,
						// extends that run. Otherwise the run is flushed and a new one begins.
						if (!float.IsNaN(start) && Math.Abs(left - end) < Epsilon)
							end = left + w;
						else
						{
							if (!float.IsNaN(start))
								result.Add(Rect.FromLTRB(Math.Min(start, end), line.Top, Math.Max(start, end), line.Top + line.Height));
							start = left;
							end = left + w;
						}
					}
					else if (!float.IsNaN(start))
					{
						result.Add(Rect.FromLTRB(Math.Min(start, end), line.Top, Math.Max(start, end), line.Top + line.Height));
						start = float.NaN;
					}
				}
			}
			if (!float.IsNaN(start))
				result.Add(Rect.FromLTRB(Math.Min(start, end), line.Top, Math.Max(start, end), line.Top + line.Height));
		}
	}

	/// <summary>
	/// Offsets at or past the end are clamped to the last character, so the final grapheme is
	/// returned. Empty text gives the default range.
	/// </summary>
	public TextRange GetGraphemeAt(int offset)
	{
		if (_source.Length == 0)
			return default;
		int clamped = Math.Min(ClampOffset(offset), _source.Length - 1);
		ref readonly var u = ref _units[UnitOfChar(clamped)];
		return new TextRange(u.Start, u.End);
	}

	private int NextGraphemeBoundary(int offset)
		=> offset >= _source.Length ? _source.Length : _units[UnitOfChar(offset)].End;

	/// <summary>
	/// Looks at the character before the offset, so an offset inside a grapheme moves to that
	/// grapheme's start.
	/// </summary>
	private int PreviousGraphemeBoundary(int offset)
		=> offset <= 0 ? 0 : _units[UnitOfChar(Math.Min(offset, _source.Length) - 1)].Start;

	/// <summary>
	/// Segments words from the start of the containing paragraph and returns the first segment
	/// ending after the offset. If none does, it returns an empty range at the offset.
	/// </summary>
	public TextRange GetWordAt(int offset)
	{
		if (_source.Length == 0)
			return default;
		int clamped = Math.Min(ClampOffset(offset), _source.Length - 1);
		int paraStart = ParagraphStartBefore(clamped);

		var enumerator = TextSegmenter.EnumerateWords(TextSpanOf(_text).Slice(paraStart));
		while (enumerator.MoveNext())
		{
			var seg = enumerator.Current;
			if (paraStart + seg.End <= clamped)
				continue;
			return new TextRange(paraStart + seg.Start, paraStart + seg.End);
		}
		return new TextRange(clamped, clamped);
	}

	public TextRange GetLineAt(int offset)
	{
		EnsureLayout();
		ref readonly var line = ref _lines[LineIndexOf(new TextPosition(offset, TextAffinity.Downstream))];
		return new TextRange(line.StartOffset, line.EndOffset);
	}

	/// <summary>
	/// Walks back until the character before is a hard-break character or the text start is
	/// reached.
	/// </summary>
	private int ParagraphStartBefore(int offset)
	{
		var span = TextSpanOf(_text);
		int i = offset;
		while (i > 0 && !IsHardBreakChar(span[i - 1]))
			i--;
		return i;
	}

	/// <summary>
	/// Resolves a caret move. Logical moves return downstream positions. Line moves take affinity
	/// into account through LineIndexOf. Left and Right follow visual order.
	/// </summary>
	public TextPosition Move(TextPosition from, CaretMove move)
	{
		EnsureLayout();
		int len = _source.Length;
		int offset = ClampOffset(from.Offset);
		switch (move)
		{
			case CaretMove.TextStart:
				return new TextPosition(0, TextAffinity.Downstream);
			case CaretMove.TextEnd:
				return new TextPosition(len, TextAffinity.Downstream);

			case CaretMove.Backward:
			{
				int at = offset;
				// Keeps stepping while the new boundary sits on a collapsed unit, so removed
				// characters are skipped in a single move.
				do { at = PreviousGraphemeBoundary(at); }
				while (at > 0 && IsCollapsed(at));
				return new TextPosition(at, TextAffinity.Downstream);
			}
			case CaretMove.Forward:
			{
				int at = offset;
				do { at = NextGraphemeBoundary(at); }
				while (at < len && IsCollapsed(at));
				return new TextPosition(at, TextAffinity.Downstream);
			}

			case CaretMove.LineStart:
				return new TextPosition(_lines[LineIndexOf(from)].StartOffset, TextAffinity.Downstream);
			case CaretMove.LineEnd:
				return LineEndPosition(LineIndexOf(from));

			case CaretMove.Up:
			case CaretMove.Down:
			{
				int li = LineIndexOf(from);
				int target = move == CaretMove.Up ? li - 1 : li + 1;
				if (target < 0)
					return new TextPosition(0, TextAffinity.Downstream);
				if (target >= _lines.Count)
					return new TextPosition(len, TextAffinity.Downstream);
				// Keeps the caret's current x on the target line. Moving above the first line goes
				// to text start, and moving below the last line goes to text end.
				return HitTestLine(target, GetCaretRect(from).X);
			}

			case CaretMove.WordStart:
			{
				// Finds the start of the last word-like segment that begins before the offset, or
				// 0 if there is none.
				int result = 0;
				var enumerator = TextSegmenter.EnumerateWords(TextSpanOf(_text));
				while (enumerator.MoveNext())
				{
					var seg = enumerator.Current;
					if (seg.Start >= offset)
						break;
					if (seg.IsWordLike)
						result = seg.Start;
				}
				return new TextPosition(result, TextAffinity.Downstream);
			}
			case CaretMove.WordEnd:
			{
				var enumerator = TextSegmenter.EnumerateWords(TextSpanOf(_text));
				while (enumerator.MoveNext())
				{
					var seg = enumerator.Current;
					// Returns the end of the first word-like segment ending after the offset, or
					// the text end if there is none.
					if (seg.IsWordLike && seg.End > offset)
						return new TextPosition(seg.End, TextAffinity.Downstream);
				}
				return new TextPosition(len, TextAffinity.Downstream);
			}

			case CaretMove.Left:
				return MoveVisual(from, false);
			case CaretMove.Right:
				return MoveVisual(from, true);

			default:
				throw new ArgumentOutOfRangeException(nameof(move));
		}
	}

	/// <summary>
	/// Removed units count as collapsed, but hard breaks do not, so the caret can still stop at a
	/// line break.
	/// </summary>
	private bool IsCollapsed(int offset)
	{
		if (offset < 0 || offset >= _source.Length)
			return false;
		var f = _units[UnitOfChar(offset)].Flags;
		return f.HasFlag(UnitFlags.Removed) && !f.HasFlag(UnitFlags.HardBreak);
	}

	/// <summary>
	/// Uses the end offset excluding the break. Upstream is used only when the next line continues
	/// directly from this one, so the caret stays on this line.
	/// </summary>
	private TextPosition LineEndPosition(int li)
	{
		ref readonly var line = ref _lines[li];
		bool wrapped = !line.HardBreak && li + 1 < _lines.Count
			&& _lines[li + 1].StartOffset == line.EndOffset;
		return new TextPosition(line.EndNoBreak, wrapped ? TextAffinity.Upstream : TextAffinity.Downstream);
	}

	/// <summary>
	/// Moves one visual unit left or right within the line, using FindSlot's gap index. Past the
	/// line's edge it continues to the adjacent line. In an LTR paragraph, right leads to the next
	/// line's start and left to the previous line's end. An RTL paragraph swaps these directions.
	/// </summary>
	private TextPosition MoveVisual(TextPosition from, bool right)
	{
		int li = LineIndexOf(from);
		var list = RentVisual(ref t_visual);
		try
		{
			CollectVisualUnits(li, list, UnitFilter.Navigable);
			int slot = FindSlot(list, li, from);
			bool rtl = (_lines[li].ParaLevel & 1) != 0;

			if (right)
			{
				if (slot < list.Count)
					return Normalize(li, RightEdge(list[slot]));
				if (!rtl)
				{
					return li + 1 < _lines.Count
						? new TextPosition(_lines[li + 1].StartOffset, TextAffinity.Downstream)
						: LineEndPosition(li);
				}
				return li > 0
					? LineEndPosition(li - 1)
					: new TextPosition(_lines[li].StartOffset, TextAffinity.Downstream);
			}

			if (slot > 0)
				return Normalize(li, LeftEdge(list[slot - 1]));
			if (!rtl)
			{
				return li > 0
					? LineEndPosition(li - 1)
					: new TextPosition(_lines[li].StartOffset, TextAffinity.Downstream);
			}
			return li + 1 < _lines.Count
				? new TextPosition(_lines[li + 1].StartOffset, TextAffinity.Downstream)
				: LineEndPosition(li);
		}
		finally
		{
			ReturnVisual(ref t_visual, list);
		}
	}

	/// <summary>
	/// Returns the gap index between visual units, where 0 is before the leftmost unit and
	/// list.Count is after the rightmost. A unit's RTL direction decides which side of it the
	/// offset lies on.
	/// </summary>
	private int FindSlot(List<VisualUnit> list, int li, TextPosition position)
	{
		int offset = ClampOffset(position.Offset);
		int leading = -1, trailing = -1;
		for (int i = 0; i < list.Count; i++)
		{
			ref readonly var u = ref _units[list[i].Unit];
			if (u.Start == offset)
				leading = i;
			if (u.End == offset)
				trailing = i;
		}
		if (position.Affinity == TextAffinity.Upstream && trailing >= 0)
			return list[trailing].Rtl ? trailing : trailing + 1;
		if (leading >= 0)
			return list[leading].Rtl ? leading + 1 : leading;
		if (trailing >= 0)
			return list[trailing].Rtl ? trailing : trailing + 1;

		// With no matching unit edge, for example when the offset lies on a removed unit, it picks
		// the gap nearest the caret x measured on the unfiltered list.
		var all = RentVisual(ref t_visualAll);
		CollectVisualUnits(li, all, UnitFilter.All);
		float x = CaretX(all, in _lines[li], position);
		ReturnVisual(ref t_visualAll, all);
		int best = 0;
		float bestDist = float.PositiveInfinity;
		for (int i = 0; i <= list.Count; i++)
		{
			float boundary = i < list.Count ? list[i].X : list.Count > 0 ? list[^1].Right : x;
			float d = Math.Abs(boundary - x);
			if (d < bestDist)
			{
				bestDist = d;
				best = i;
			}
		}
		return best;
	}

	public int InlineBoxCount => _boxes.Length;

	public TextRange GetInlineBoxRange(int box)
	{
		if ((uint)box >= (uint)_boxes.Length)
			throw new ArgumentOutOfRangeException(nameof(box));
		return new TextRange(_boxes[box].Start, _boxes[box].End);
	}

	/// <summary>
	/// A unit's full width: its advance plus any inline-box edges anchored before and after it.
	/// </summary>
	private float Outer(int u)
		=> _edgeBefore is null
		? _units[u].Advance
		: _units[u].Advance + _edgeBefore[u] + _edgeAfter![u];

	private float EdgesOf(int u) => _edgeBefore is null ? 0f : _edgeBefore[u] + _edgeAfter![u];

	private float TrailingEdges => _edgeBefore is null ? 0f : _edgeBefore[_unitCount];

	private bool IsRemovedUnit(int u) => _units[u].Flags.HasFlag(UnitFlags.Removed);
	private bool IsHardBreakUnit(int u) => _units[u].Flags.HasFlag(UnitFlags.HardBreak);

	/// <summary>
	/// Maps a character offset to a unit boundary. An offset inside a unit rounds up to the next
	/// unit, and offsets past the end map to _unitCount.
	/// </summary>
	private int UnitBoundary(int offset)
	{
		if (offset >= _source.Length)
			return _unitCount;
		if (offset <= 0)
			return 0;
		int u = UnitOfChar(offset);
		return _units[u].Start == offset ? u : u + 1;
	}

	/// <summary>
	/// Turns inline-box start and end edges into marks on units. The start edge goes before the
	/// first non-removed unit in the box, and the end edge goes after the last non-removed unit.
	/// Boxes covering only removed units are anchored afterwards through AnchorEmpty. Marks are
	/// sorted by unit, then side, then sequence.
	/// </summary>
	private void AnchorInlineBoxEdges(out EdgeMark[] marks, out float[]? before, out float[]? after)
	{
		before = after = null;
		if (_boxes.Length == 0)
		{
			marks = [];
			return;
		}

		int n = _unitCount;
		var list = new List<EdgeMark>(_boxes.Length * 2);
		int[]? zeroWidthBefore = null;
		List<int>? empty = null;

		for (int e = 0; e < _boxes.Length; e++)
		{
			ref var box = ref _boxes[e];
			int from = UnitBoundary(box.Start);
			int to = UnitBoundary(Math.Max(box.Start, box.End));
			int first = from;
			while (first < to && IsRemovedUnit(first))
				first++;
			if (first >= to)
			{
				// Nothing in the range to carry the edge.
				(empty ??= []).Add(e);
				continue;
			}

			int last = to - 1;
			// Cannot run below first, because unit first is known not to be removed.
			while (IsRemovedUnit(last))
				last--;

			list.Add(new EdgeMark(first, 0, box.StartSeq, e, false, box.Edges.Start));
			list.Add(new EdgeMark(last, 1, box.EndSeq, e, true, box.Edges.End));
			(zeroWidthBefore ??= new int[n])[last] = Math.Max(zeroWidthBefore[last], box.EndSeq);
		}

		if (empty is not null)
		{
			foreach (int e in empty)
			{
				ref var box = ref _boxes[e];
				list.Add(AnchorEmpty(UnitBoundary(box.Start), box.StartSeq, e, false, box.Edges.Start, zeroWidthBefore));
				list.Add(AnchorEmpty(UnitBoundary(Math.Max(box.Start, box.End)), box.EndSeq, e, true, box.Edges.End, zeroWidthBefore));
			}
		}

		list.Sort((x, y) =>
			x.Unit != y.Unit ? x.Unit.CompareTo(y.Unit) :
			x.Side != y.Side ? x.Side.CompareTo(y.Side) : x.Seq.CompareTo(y.Seq));
		marks = [.. list];

		bool any = false;
		foreach (var mark in marks)
			any |= mark.Width != 0;
		// When every mark has zero width, before and after stay null, which keeps Outer and the
		// sums on their advance-only paths.
		if (!any)
			return;

		// The extra slot at index n holds edges anchored after the last unit, which TrailingEdges
		// reads.
		before = new float[n + 1];
		after = new float[n + 1];
		foreach (var mark in marks)
		{
			if (mark.Side == 0)
				before[mark.Unit] += mark.Width;
			else
				after[mark.Unit] += mark.Width;
		}
	}
}
