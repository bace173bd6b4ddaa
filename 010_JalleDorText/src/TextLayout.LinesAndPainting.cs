using System;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Unicode;

namespace JalleDor.Text;

/// <summary>
/// The laid-out paragraph: style applied, text shaped, lines broken, glyphs placed.
/// </summary>
public sealed partial class TextLayout
{
	// -------------------------------------------------------------------------------------------
	// Public surface.
	// -------------------------------------------------------------------------------------------
	/// <summary>Width the text was laid out at.</summary>
	public float MaxWidth => _maxWidth;

	/// <summary>Width of the widest line's content, indent included.</summary>
	public float Width
	{
		get
		{
			EnsureLayout();
			return _width;
		}
	}

	/// <summary>Total height of all lines.</summary>
	public float Height
	{
		get
		{
			EnsureLayout();
			return _height;
		}
	}

	/// <summary>Number of lines.</summary>
	public int LineCount
	{
		get
		{
			EnsureLayout();
			return _lines.Count;
		}
	}

	/// <summary><c>true</c> if <see cref="ParagraphStyle.MaxLines"/> cut the text short.</summary>
	public bool DidExceedMaxLines
	{
		get
		{
			EnsureLayout();
			return _exceeded;
		}
	}

	/// <summary>Baseline of the first line, relative to the layout's layout-space origin.</summary>
	public float FirstBaseline
	{
		get
		{
			EnsureLayout();
			return _lines[0].Baseline;
		}
	}

	/// <summary>Baseline of the last line, relative to the layout's layout-space origin.</summary>
	public float LastBaseline
	{
		get
		{
			EnsureLayout();
			return _lines[^1].Baseline;
		}
	}

	/// <summary>Metrics of one line. Coordinates are relative to the layout-space origin; <see cref="PaintData"/> positions use
	/// the same origin.</summary>
	public LineMetrics GetLine(int index)
	{
		EnsureLayout();
		// The unsigned compare also rejects negative indexes.
		if ((uint)index >= (uint)_lines.Count)
			throw new ArgumentOutOfRangeException(nameof(index));
		ref LineInfo l = ref _lines[index];
		return new LineMetrics(index, l.StartOffset, l.EndOffset, l.EndNoBreak, l.HardBreak, ContentLeft(in l), l.Width, l.Top, l.Height, l.Baseline, l.Above, l.Below);
	}

	/// <summary>The content's left edge on <paramref name="l"/>: the line box's left side for an LTR paragraph, the far side
	/// (hanging punctuation included) for an RTL one.</summary>
	private static float ContentLeft(in LineInfo l) => l.X + ((l.ParaLevel & 1) != 0 ? l.HangWidth : 0f);

	/// <summary>Layout-space rectangle of the placeholder at <paramref name="index"/> (its order among all placeholders in
	/// the text). Add the paint origin for screen space.</summary>
	public Rect GetPlaceholderRect(int index)
	{
		EnsureLayout();
		if ((uint)index >= (uint)_placeholders.Length)
			throw new ArgumentOutOfRangeException(nameof(index));
		return _layoutExtras.PlaceholderRects[index];
	}

	/// <summary>The <see cref="PlaceholderStyle"/> that produced the placeholder at <paramref name="index"/>.</summary>
	public PlaceholderStyle GetPlaceholderStyle(int index)
	{
		// This reads only the placeholder list, so it doesn't force a layout.
		if ((uint)index >= (uint)_placeholders.Length)
			throw new ArgumentOutOfRangeException(nameof(index));
		return _placeholders[index].Style;
	}

	// -------------------------------------------------------------------------------------------
	// Line filling.
	// -------------------------------------------------------------------------------------------
	/// <summary>
	/// Fills a line that starts at unit <paramref name="start"/>, skipping segments that end before it and advancing
	/// <paramref name="seg"/> past every segment the line takes. Returns the unit the line ends before (exclusive).
	/// </summary>
	private int FindLineEnd(int start, ref int seg, float maxWidth, bool wrap, bool emergency)
	{
		// Skip segments lying wholly before the line start, such as those consumed by the previous
		// line.
		while (seg < _segmentCount && _segments[seg].UnitEnd <= start)
			seg++;

		float w = 0f;
		int end = start;
		bool contentSeen = false; // whether the line so far carries any real ink (for emergency breaks)
		while (seg < _segmentCount)
		{
			ref Segment s = ref _segments[seg];
			int from = Math.Max(s.UnitStart, start);
			float sw;
			float sh;
			if (from == s.UnitStart)
			{
				sw = s.Width;
				sh = s.Hang;
			}
			else
			{
				// Resuming inside a segment left by an emergency break: its cached Width and Hang
				// cover the whole segment, so measure only the remainder.
				sw = PrefixSum(from, s.UnitEnd);
				sh = GlyphPrefixSum(Math.Max(from, s.HangStart), s.UnitEnd);
			}

			// A segment's trailing hanging glyphs don't count toward the fit, so hanging
			// punctuation may stick out past maxWidth without forcing a break.
			if (wrap && w + sw - sh > maxWidth + Epsilon)
			{
				// The segment overflows. Keep what we have, unless the line has no content yet: then emergency
				// wrapping breaks inside the segment; without it, the segment overflows.
				if (contentSeen)
					return end;

				if (emergency)
				{
					// Break inside the segment at the deepest unit boundary that still fits (hanging glyphs
					// never need to), but always take at least one unit with content so the line makes progress.
					int limit = Math.Max(from, s.HangStart);
					float w2 = w;
					bool contentSeen2 = false;
					int u = from;
					for (; u < limit; u++)
					{
						float o = Outer(u);
						// The first unit carrying content is always taken even when it alone
						// overflows, so every line advances. Removed units are taken but don't
						// count as content.
						if (contentSeen2 && w2 + o > maxWidth + Epsilon)
							break;

						w2 += o;
						if ((_units[u].Flags & UnitFlags.Removed) == 0)
							contentSeen2 = true;
					}

					// Reaching limit means everything up to the hanging tail fits, so fall through
					// and take the whole segment.
					if (u < limit)
						return u;
				}
			}

			// Take the whole segment (or what's left of it on the line we're resuming).
			w += sw;
			end = s.UnitEnd;
			if (!contentSeen)
			{
				for (int u = from; u < s.UnitEnd && !contentSeen; u++)
					contentSeen = (_units[u].Flags & UnitFlags.Removed) == 0;
			}

			// A mandatory break ends the line right after this segment.
			if (s.Mandatory)
			{
				seg++;
				return end;
			}

			seg++;
		}

		return end;
	}

	/// <summary>Turns units <c>[start, end)</c> into a <see cref="LineInfo"/>: computes widths (hangs excluded,
	/// ellipsis folded in if needed), merges units into fragments, and measures the line box.</summary>
	private void FinishLine(int lineIndex, int start, int end, bool lastInParagraph, bool forceEllipsis, float maxWidth)
	{
		var line = new LineInfo
		{
			UnitStart = start,
			UnitEnd = end,
			StartOffset = start < _unitCount ? _units[start].Start : _source.Length,
			LastInParagraph = lastInParagraph,
		};
		int ellipsisItem = -1;

		line.EndOffset = end > start ? _units[end - 1].End : line.StartOffset;
		line.HardBreak = end > start && (_units[end - 1].Flags & UnitFlags.HardBreak) != 0;
		// For a hard-broken line, the break character itself is excluded from EndNoBreak.
		line.EndNoBreak = line.HardBreak ? _units[end - 1].Start : line.EndOffset;
		line.ParaLevel = ParagraphLevelAt(line.StartOffset);

		// Trailing hanging glyphs.
		int hangFrom = end;
		while (hangFrom > start && (_units[hangFrom - 1].Flags & UnitFlags.Hang) != 0)
			hangFrom--;

		float width = SumOuter(start, hangFrom);
		float hang = SumAdvance(hangFrom, end);
		// Hanging units are measured by advance alone, so their edge spacing is added to the line
		// width here.
		if (_edgeBefore != null)
		{
			for (int u = hangFrom; u < end; u++)
				width += EdgesOf(u);

			// An empty line at the very end of the text still carries the trailing edges.
			if (start == _unitCount)
				width += TrailingEdges;
		}

		// Ellipsis.
		int contentEnd = end;
		float ellipsisWidth = 0f;
		if (!string.IsNullOrEmpty(_style.Ellipsis) && (forceEllipsis || width > maxWidth + Epsilon))
		{
			// Shape "…" in the style of what it'll abut. When the primary font lacks the glyph, fall back the
			// same way the paragraph does (in case a fallback has it; otherwise "..." in the primary).
			int item = hangFrom > start ? _pieces[_units[hangFrom - 1].Piece].Item
				: start < _unitCount ? _pieces[_units[start].Piece].Item : -1;
			// An ellipsis after a placeholder would take its style from the placeholder item.
			if (item >= 0 && _items[item].Placeholder >= 0)
				item = -1; // the ellipsis follows a placeholder: shape it in the text's own style
			var ell = ShapeEllipsis(item, line.ParaLevel);
			ellipsisWidth = ell.Width;
			float budget = maxWidth - ellipsisWidth;
			int keep = hangFrom;
			float keptWidth = width;
			// Drop units from the end until the kept text plus the ellipsis fits. For example,
			// maxWidth 100 and an ellipsis of 12 give a budget of 88. This may drop everything
			// back to start, leaving only the ellipsis.
			while (keep > start && keptWidth > budget + Epsilon)
				keptWidth -= Outer(--keep);

			// Hanging glyphs must not sit just before the ellipsis, so they are dropped too.
			while (keep > start && (_units[keep - 1].Flags & UnitFlags.Hang) != 0)
				keep--;

			contentEnd = hangFrom = keep;
			width = SumOuter(start, keep) + ellipsisWidth;
			hang = 0f;
			line.HasEllipsis = true;
			ellipsisItem = item;
			RecordEllipsis(lineIndex, ell, item);
		}

		line.ContentEnd = contentEnd;
		line.HangStart = hangFrom;
		line.LastContentUnit = hangFrom - 1;

		// Fragments: one per run of units sharing an item and hang status, plus the ellipsis as its own fragment.
		line.FragStart = _frags.Count;
		bool edges = _edgeBefore != null;
		for (int u = start; u < contentEnd;)
		{
			if (edges)
				AddEdgeFrag(u, 0, start, contentEnd, hangFrom, line.ParaLevel);
			int item = _pieces[_units[u].Piece].Item;
			bool hangFrag = u >= hangFrom;
			int v = u + 1;
			for (; v < contentEnd; v++)
			{
				if (_pieces[_units[v].Piece].Item != item || (v >= hangFrom) != hangFrag)
					break;

				// Units with edge spacing between them get separate fragments, so the edge
				// fragments can sit between them.
				if (edges && (_edgeAfter[v - 1] != 0f || _edgeBefore[v] != 0f))
					break; // letter spacing/word spacing must not fold into a neighbouring run
			}

			_frags.Add(new Frag
			{
				Item = item,
				UnitStart = u,
				UnitEnd = v,
				Level = hangFrag ? line.ParaLevel : _items[item].Level,
				Hang = hangFrag,
				Width = SumAdvance(u, v),
			});
			if (edges)
				AddEdgeFrag(v - 1, 1, start, contentEnd, hangFrom, line.ParaLevel);

			u = v;
		}

		if (edges && start == _unitCount)
			AddEdgeFrag(start, 0, start, contentEnd, hangFrom, line.ParaLevel);

		// The ellipsis is a zero-unit fragment at contentEnd with Item -1; later passes recognise
		// it by that.
		if (line.HasEllipsis)
		{
			_frags.Add(new Frag
			{
				Item = -1,
				UnitStart = contentEnd,
				UnitEnd = contentEnd,
				Level = line.ParaLevel,
				Width = ellipsisWidth,
			});
		}

		line.FragCount = _frags.Count - line.FragStart;

		// Justification: spread line.JustifyExtra across the line's inter-word spaces and CJK breaks when the
		// line is justified, has no ellipsis, and has slack. The final line of a paragraph stays unjustified.
		if (_style.TextAlign == TextAlign.Justify
			&& !lastInParagraph
			&& !line.HasEllipsis
			&& !float.IsInfinity(maxWidth)
			&& width < maxWidth)
		{
			int opportunities = 0;
			for (int u = start; u < hangFrom; u++)
			{
				if (IsJustificationOpportunity(u, line.LastContentUnit))
					opportunities++;
			}

			if (opportunities > 0)
			{
				// For example, maxWidth 200, width 170 and 3 opportunities give 10 extra per
				// opportunity.
				line.JustifyExtra = (maxWidth - width) / opportunities;
				for (int f = line.FragStart; f < line.FragStart + line.FragCount; f++)
				{
					ref Frag fr = ref _frags[f];
					// Hanging fragments get no extra space. This matches the count above, which
					// stops at hangFrom.
					if (fr.Hang)
						continue;

					int extras = 0;
					for (int u = fr.UnitStart; u < fr.UnitEnd; u++)
					{
						if (IsJustificationOpportunity(u, line.LastContentUnit))
							extras++;
					}

					fr.Width += extras * line.JustifyExtra;
				}

				// The extras add up to exactly the slack, so the line now fills the width.
				width = maxWidth;
			}
		}

		line.Width = width;
		line.HangWidth = hang;

		// Reordering happens after fragment widths are final; PositionLines places fragments in
		// the resulting visual order.
		ReorderFragments(line.FragStart, line.FragCount);

		// Line box: max of strut and the content's own metrics; a placeholder participates
		// according to its alignment.
		float above = _strutAbove;
		float below = _strutBelow;
		float extraAbove = 0f, extraBelow = 0f;
		for (int f = line.FragStart; f < line.FragStart + line.FragCount; f++)
		{
			ref Frag fr = ref _frags[f];
			if (fr.Edge != 0)
				continue;

			int item = fr.Item;
			if (item < 0)
			{
				// The ellipsis fragment has no item of its own and uses the metrics of the item it
				// abuts. If the ellipsis uses the text's own style, only the strut counts.
				item = ellipsisItem;
				if (item < 0)
					continue;
			}

			ref Item it = ref _items[item];
			if (it.Placeholder < 0)
			{
				above = Math.Max(above, it.Above);
				below = Math.Max(below, it.Below);
				continue;
			}

			var ph = _placeholders[it.Placeholder].Style;
			float shift = ph.BaselineShift;
			switch (ph.Alignment)
			{
				// Top and bottom placeholders don't take part in the baseline split; only their
				// heights are gathered, and they are applied after the loop.
				case PlaceholderAlignment.Top:
					extraAbove = Math.Max(extraAbove, ph.Height);
					continue;
				case PlaceholderAlignment.Bottom:
					extraBelow = Math.Max(extraBelow, ph.Height);
					continue;
			}

			// The placeholder's rise above the baseline must fit above it, the rest of its height below.
			float rise = shift + PlaceholderRise(item, in ph);
			above = Math.Max(above, rise);
			below = Math.Max(below, ph.Height - rise);
		}

		// A top-aligned placeholder taller than the line box grows the box downward. For example,
		// above 10, below 4 and height 20 give below 10.
		if (extraAbove > above + below)
			below = extraAbove - above;

		// Likewise, a bottom-aligned one grows the box upward.
		if (extraBelow > above + below)
			above = extraBelow - below;

		line.Above = above;
		line.Below = below;
		line.Height = above + below;
		_lines.Add(line);
	}

	private bool IsJustificationOpportunity(int u, int lastContentUnit)
	{
		var flags = _units[u].Flags;
		// A CJK unit is an opportunity unless it is the line's last content unit, so no extra
		// space trails the final glyph.
		return (flags & UnitFlags.Space) != 0
			|| ((flags & UnitFlags.Cjk) != 0 && u != lastContentUnit);
	}

	// -------------------------------------------------------------------------------------------
	// Ellipsis.
	// -------------------------------------------------------------------------------------------
	private ShapedRun ShapeEllipsis(int item, byte paraLevel)
	{
		StyleInfo s = item >= 0 ? _styles[_items[item].Style] : _strutStyle;
		FontFace face = item >= 0 ? _items[item].Face : s.Primary;
		string ellipsis = _style.Ellipsis;

		// When the face can't draw the ellipsis, use the fallback face for the first missing character if it
		// covers the whole string; otherwise a lone "…" becomes the plain "..." in the original face.
		int needFace = -1;
		char[] buf = ellipsis.ToCharArray();
		if (!Covers(face, buf, 0, buf.Length, ref needFace))
		{
			// The fallback is looked up for the first character the face lacks. It is used only if
			// it covers the whole string.
			FontFace alternative = needFace >= 0 ? _engine.Fonts.Fallback(needFace, in s.Query, s.Style.Locale) : null;
			int missing = -1;
			if (alternative != null && Covers(alternative, buf, 0, buf.Length, ref missing))
				face = alternative;
			else if (ellipsis == "\u2026")
				ellipsis = "...";
		}

		// The ellipsis runs in the paragraph's direction, not the abutting run's.
		return _engine.ShapeWord(ellipsis.AsMemory(), face, s.Size, (paraLevel & 1) != 0, Script.Common,
			s.Style.Locale, s.Style.Variation, s.Features);
	}

	// -------------------------------------------------------------------------------------------
	// Lines, alignment and painting.
	// -------------------------------------------------------------------------------------------
	/// <summary>How far a placeholder rises above the baseline: half its height plus half the strut's x-height for
	/// middle alignment, the font's ascent for text top, its height plus the font's descender for text bottom, and its
	/// own baseline otherwise.</summary>
	private float PlaceholderRise(int item, in PlaceholderStyle p)
	{
		switch (p.Alignment)
		{
			case PlaceholderAlignment.Middle:
				return p.Height / 2f + _strutXHeight / 2f;
			case PlaceholderAlignment.TextTop:
			case PlaceholderAlignment.TextBottom:
				{
					ref StyleInfo s = ref _styles[_items[item].Style];
					FontMetrics m = s.Primary.Metrics;
					float k = m.GetScale(s.Size);
					return p.Alignment == PlaceholderAlignment.TextBottom ? p.Height + m.Descender * k : m.Ascender * k;
				}
			default:
				return p.Baseline;
		}
	}

	/// <summary>Line boxes to vertical positions, resolves each line's x (and every fragment's x within it), and
	/// places placeholders.</summary>
	private void PositionLines(float maxWidth)
	{
		// The ink width is the widest line, indent included.
		float inkWidth = 0f;
		for (int l = 0; l < _lines.Count; l++)
			inkWidth = Math.Max(inkWidth, Math.Max(0f, _lines[l].Width + _lines[l].Indent));

		_width = inkWidth;

		float y = 0f;
		for (int l = 0; l < _lines.Count; l++)
		{
			ref LineInfo line = ref _lines[l];
			line.Top = y;
			line.Baseline = y + line.Above;
			y += line.Height;

			// Alignment within the wrap width (unbounded width: the widest line's width).
			bool rtl = (line.ParaLevel & 1) != 0;
			// With an unbounded width, lines align against the widest line, so _width must be set
			// before this loop.
			float extent = (float.IsInfinity(maxWidth) ? _width : maxWidth) - line.Indent;
			TextAlign a = _style.TextAlign;
			if (a == TextAlign.Justify)
				a = TextAlign.Start; // already spaced out during fill
			if (a == TextAlign.Start)
				a = rtl ? TextAlign.Right : TextAlign.Left;
			else if (a == TextAlign.End)
				a = rtl ? TextAlign.Left : TextAlign.Right;

			float free = extent - line.Width;
			// A negative free space moves an RTL line left, so it overflows on its left (trailing)
			// side; an LTR line stays at 0 and overflows on the right.
			float freeX = free < 0f
				? (rtl ? free : 0f) // a line wider than the area overflows on its trailing side
				: a switch
				{
					TextAlign.Right => free,
					TextAlign.Center => free / 2f,
					_ => 0f,
				};

			// For RTL, the hang is subtracted so hanging glyphs fall past the aligned edge;
			// ContentLeft adds it back. The indent goes on the left only for LTR. For RTL,
			// reducing extent already keeps the content that far from the right edge.
			line.X = freeX - (rtl ? line.HangWidth : 0f) + (rtl ? 0f : line.Indent);

			// Fragments are in visual order: place them left to right.
			float x = 0f;
			for (int f = line.FragStart; f < line.FragStart + line.FragCount; f++)
			{
				ref Frag fr = ref _frags[f];
				fr.X = x;
				x += fr.Width;
			}
		}

		_height = y;
		if (_placeholders.Length == 0)
			return;

		// Placeholder rectangles.
		var extras = Extras;
		var prs = extras.PlaceholderRects ?? (extras.PlaceholderRects = new Rect[_placeholders.Length]);
		// Placeholders not placed on any line, for example cut off by the ellipsis or max lines,
		// keep an empty rectangle.
		Array.Clear(prs, 0, prs.Length);
		for (int l = 0; l < _lines.Count; l++)
		{
			ref LineInfo line = ref _lines[l];
			for (int f = line.FragStart; f < line.FragStart + line.FragCount; f++)
			{
				ref Frag fr = ref _frags[f];
				if (fr.Edge != 0 || fr.Item < 0 || _items[fr.Item].Placeholder < 0)
					continue;

				var p = _placeholders[_items[fr.Item].Placeholder].Style;
				float top = p.Alignment switch
				{
					PlaceholderAlignment.Top => line.Top,
					PlaceholderAlignment.Bottom => line.Top + line.Height - p.Height,
					_ => line.Baseline - p.BaselineShift - PlaceholderRise(fr.Item, in p),
				};
				prs[_items[fr.Item].Placeholder] = new Rect(line.X + fr.X, top, p.Width, p.Height);
			}
		}
	}

	/// <summary>Paints the text. <paramref name="origin"/> is the layout-space origin in <paramref name="dc"/>'s
	/// coordinates.</summary>
	/// <remarks>The paint data is built once and cached; later paints only translate and draw it.</remarks>
	public void Paint(DrawingContext dc, Point origin, Paint? colorOverride = null)
	{
		if (dc is null) throw new ArgumentNullException(nameof(dc));

		EnsureLayout();
		var data = _paintData ??= BuildPaintData();
		PaintOps(dc, origin, data, default, 0, colorOverride);
	}

	/// <summary>Paints like <see cref="Paint(DrawingContext,Point,Paint?)"/>, drawing a lone glyph run without
	/// decorations or shadows directly.</summary>
	public void PaintDirect(DrawingContext dc, Point origin, Paint? colorOverride = null)
	{
		if (dc is null) throw new ArgumentNullException(nameof(dc));

		EnsureLayout();
		var data = _paintData ??= BuildPaintData();
		// A lone run with no decorations or shadows is drawn without the save/translate.
		if (data.Runs.Length == 1 && data.Under.Length == 0 && data.Through.Length == 0 && data.Shadows.Length == 0)
		{
			ref GlyphRunOp r = ref data.Runs[0]; // the common case — a label: one run, one fill

			dc.DrawGlyphRun(r.Run, new Point(origin.X + r.X, origin.Y + r.Y), colorOverride ?? r.Paint);
			return;
		}

		PaintOps(dc, origin, data, default, 0, colorOverride);
	}

	/// <summary>Paints only the glyph runs, shadows and decorations whose segment (the text split at
	/// <paramref name="breaks"/>) carries <paramref name="label"/> in <paramref name="labels"/>. The paint data for
	/// a breaks array is built once and reused until a different array is passed.</summary>
	public void Paint(DrawingContext dc, Point origin, int[] breaks, ReadOnlySpan<int> labels, int label, Paint? colorOverride = null)
	{
		if (dc is null) throw new ArgumentNullException(nameof(dc));
		if (breaks is null) throw new ArgumentNullException(nameof(breaks));
		// n breaks split the text into n + 1 segments, and each needs a label.
		if (labels.Length < breaks.Length + 1) throw new ArgumentException("Expected one label per segment.", nameof(labels));

		EnsureLayout();
		var extras = Extras;
		// The cache is keyed on the array's identity. Changing the contents of the same array does
		// not rebuild the paint data.
		if (!ReferenceEquals(extras.SegmentBreaks, breaks) || extras.SegmentPaintData is null)
		{
			extras.SegmentPaintData = BuildPaintData(breaks);
			extras.SegmentBreaks = breaks;
		}

		PaintOps(dc, origin, extras.SegmentPaintData, labels, label, colorOverride);
	}

	/// <summary>The index of <paramref name="offset"/>'s segment: segment <c>i</c> covers
	/// <c>[breaks[i-1], breaks[i])</c>.</summary>
	private static int SegmentOf(int[] breaks, int offset)
	{
		if (breaks is null)
			return 0;

		// The result is how many breaks are at or before offset. For example, breaks {5, 10} map
		// offset 4 to 0, 5 to 1 and 12 to 2.
		int lo = 0, hi = breaks.Length;
		while (lo < hi)
		{
			int m = (lo + hi) >> 1;
			if (breaks[m] <= offset)
				lo = m + 1;
			else
				hi = m;
		}

		return lo;
	}

	private static void PaintOps(DrawingContext dc, Point origin, PaintData data, ReadOnlySpan<int> labels, int label, Paint? colorOverride)
	{
		if (data.Runs.Length == 0 && data.Under.Length == 0 && data.Through.Length == 0 && data.Shadows.Length == 0)
			return;

		// Translate once so every op can be drawn with its layout-space coordinates. Save and
		// Restore happen only when a translation is needed.
		bool moved = origin.X != 0 || origin.Y != 0;
		if (moved)
		{
			dc.Save();
			dc.Translate(origin.X, origin.Y);
			origin = default; // coordinates below are already layout-space
		}

		// An empty labels span means every op is drawn.
		bool labeled = labels.IsEmpty;
		// The draw order puts shadows at the back, then underlines, then glyphs, with
		// line-throughs on top.
		foreach (var op in data.Shadows)
		{
			if (labeled || labels[op.Seg] == label)
			{
				if (op.IsRun)
					dc.DrawGlyphRun(op.Run.Run, new Point(origin.X + op.Run.X, origin.Y + op.Run.Y), colorOverride ?? op.Run.Paint);
				else
					DrawDecoration(dc, origin, op.Decoration);
			}
		}

		foreach (var d in data.Under)
		{
			if (labeled || labels[d.Seg] == label)
				DrawDecoration(dc, origin, in d);
		}

		foreach (var r in data.Runs)
		{
			if (labeled || labels[r.Seg] == label)
				dc.DrawGlyphRun(r.Run, new Point(origin.X + r.X, origin.Y + r.Y), colorOverride ?? r.Paint);
		}

		foreach (var d in data.Through)
		{
			if (labeled || labels[d.Seg] == label)
				DrawDecoration(dc, origin, in d);
		}

		if (moved)
			dc.Restore();
	}

	/// <summary>Paints the glyphs of all runs in the single paint <paramref name="paint"/>, ignoring every run's own
	/// colour; decorations and shadows are skipped.</summary>
	public void PaintGlyphMask(DrawingContext dc, Point origin, Paint paint)
	{
		if (dc is null) throw new ArgumentNullException(nameof(dc));
		if (!paint.HasValue) throw new ArgumentNullException(nameof(paint));

		EnsureLayout();
		var data = _paintData ??= BuildPaintData();
		if (data.Runs.Length == 0)
			return;

		bool moved = origin.X != 0 || origin.Y != 0;
		if (moved)
		{
			dc.Save();
			dc.Translate(origin.X, origin.Y);
			origin = default;
		}

		foreach (var r in data.Runs)
			dc.DrawGlyphRun(r.Run, new Point(origin.X + r.X, origin.Y + r.Y), paint);

		if (moved)
			dc.Restore();
	}

	/// <summary>Paints, in the single paint <paramref name="paint"/>, the glyphs of the text within
	/// <paramref name="range"/> only.</summary>
	public void PaintGlyphMask(DrawingContext dc, Point origin, Paint paint, TextRange range)
	{
		if (dc is null) throw new ArgumentNullException(nameof(dc));
		if (!paint.HasValue) throw new ArgumentNullException(nameof(paint));

		// The range is clamped to the text. An empty or inverted range paints nothing.
		int lo = Math.Max(0, Math.Min(range.Min, this.Text.Length));
		int hi = Math.Max(0, Math.Min(range.Max, this.Text.Length));
		if (lo >= hi)
			return;

		// The full range reuses the whole-text paint data instead of a segmented build.
		if (lo == 0 && hi == this.Text.Length)
		{
			PaintGlyphMask(dc, origin, paint);
			return;
		}

		EnsureLayout();
		var extras = Extras;
		// This cache compares values, so a new range with the same bounds reuses the data.
		if (extras.RangeMaskData is null || extras.RangeMaskBreaks![0] != lo || extras.RangeMaskBreaks![1] != hi)
		{
			extras.RangeMaskBreaks = new[] { lo, hi };
			extras.RangeMaskData = BuildPaintData(extras.RangeMaskBreaks);
		}

		var data = extras.RangeMaskData;
		if (data.Runs.Length == 0)
			return;

		bool moved = origin.X != 0 || origin.Y != 0;
		if (moved)
		{
			dc.Save();
			dc.Translate(origin.X, origin.Y);
			origin = default;
		}

		foreach (var r in data.Runs)
		{
			// With breaks {lo, hi}, segment 1 is exactly [lo, hi).
			if (r.Seg == 1)
				dc.DrawGlyphRun(r.Run, new Point(origin.X + r.X, origin.Y + r.Y), paint);
		}

		if (moved)
			dc.Restore();
	}

	private static void DrawDecoration(DrawingContext dc, Point origin, in DecorationOp d)
	{
		if (d.Wave is { } wave) // squiggle: stroke the prebuilt path (x across the line, y the wave)
		{
			dc.Save();
			// The wave path is built at the origin, so it is moved into place for the stroke only.
			dc.Translate(origin.X + d.Dx, origin.Y + d.Dy);
			dc.StrokePath(wave, d.Paint, new Stroke(d.Thickness, StrokeCap.Butt, StrokeJoin.Miter));
			dc.Restore();
			return;
		}

		dc.FillRect(d.Rect.Offset(origin.X + d.Dx, origin.Y + d.Dy), d.Paint);
	}
}
