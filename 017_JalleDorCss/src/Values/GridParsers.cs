/*
 * Turns CSS grid property values from a ValueReader into specified-value objects, returning null
 * whenever the input does not fit the grammar. TrackList, TrackSizes, AutoFlow, Line, Areas and
 * Integer are the property-level entry points. They share ParseTrackSize, ParseBreadth,
 * ParseNames, ParseLine and IsCustomIdent, so a rule changed in a helper changes every property
 * that uses it. The track-list and subgrid loops stop in front of a '/' delimiter without
 * consuming it, which lets shorthand callers read the next part. For whole shorthand values,
 * SplitSlash cuts the component list into parts and LineOf requires each part to be used up
 * entirely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Parsers for the grid property family (css-grid-1 + css-grid-2 subgrid):
/// grid-template-columns/-rows, grid-auto-columns/-rows, grid-auto-flow,
/// grid-template-areas, grid-row/-column (and their start/end longhands).
/// </summary>
internal static class GridParsers
{
	/// <summary>
	/// css-grid-1 line numbers are clamped to ±10000 at parse time.
	/// </summary>
	public const int MaxLine = 10000;

	/// <summary>
	/// A single numeric value; number tokens that are not integers are rejected.
	/// </summary>
	public static CssValue? Integer(ref ValueReader r)
	{
		// The next component is consumed before the check, so a rejected non-integer number has
		// still advanced the reader.
		var c = r.Next();
		if (c is CssToken t && t is { Type: CssTokenType.Number, NumberType: CssNumberType.Number })
		{
			return null;
		}

		// Integer-typed numbers and any other component are passed on; whatever NumberNode rejects
		// comes back as null.
		var n = ValueParsers.NumberNode(c, nonNegative: false);
		return n is null ? null : new NumericValue(n);
	}

	/// <summary>auto-flow: row | column | dense combinations; serialisation order is fixed.</summary>
	public static CssValue? AutoFlow(ref ValueReader r)
	{
		// dir stays null until a direction keyword is seen: false means row and true means column.
		// The null state is what rejects a second direction keyword.
		bool? dir = null;
		bool dense = false;
		var n = 0;
		// At most two keywords are read, one direction plus dense, so a value such as "row dense
		// column" stops after dense.
		while (!r.AtEnd && n < 2)
		{
			var save = r.Position;
			var kw = r.PeekIdentLower();
			if (kw == "row" && dir is null)
			{
				dir = false;
			}
			else if (kw == "column" && dir is null)
			{
				dir = true;
			}
			else if (kw == "dense" && !dense)
			{
				dense = true;
			}
			else
			{
				// An unknown or repeated keyword puts the reader back and ends the loop, leaving
				// that token for the caller.
				r.Position = save;
				break;
			}
			r.Next();
			n++;
		}
		if (n == 0)
		{
			return null;
		}
		// The value is encoded as column=1 plus dense=2. "dense column" gives 3, "row dense" and a
		// lone "dense" both give 2, and "row" gives 0.
		return KeywordValue.Of((dir == true ? 1 : 0) + (dense ? 2 : 0));
	}

	/// <summary>A single css-grid-2 grid-line value (auto, integer, span, named span) as storable longhand.</summary>
	public static CssValue? Line(ref ValueReader r)
	{
		var l = ParseLine(ref r);
		if (l is not { } line)
		{
			return null;
		}
		return line.IsAuto ? GridLineSpecifiedValue.Auto : new GridLineSpecifiedValue(line);
	}

	/// <summary>
	/// Grammar: auto | [<custom-ident> || [ <integer? && <custom-ident>? ] | span <integer? && <custom-ident>? ]
	/// (css-grid-2 §9.3). Serialisation order is [span] <integer>? [<custom-ident>] regardless of input order.
	/// </summary>
	internal static CssGridLine? ParseLine(ref ValueReader r)
	{
		// auto is accepted only as the first and whole value; an auto after other parts fails
		// IsCustomIdent and the line is rejected.
		if (r.TryIdent("auto"))
		{
			return CssGridLine.Auto;
		}
		var span = false;
		int? n = null;
		string? name = null;
		var got = 0;
		// got counts the parts consumed, so at most three are read (span, integer and name). Any
		// token that is neither an ident nor a first integer ends the loop and is left unread.
		while (got < 3 && !r.AtEnd)
		{
			var raw = r.Peek();
			if (raw is CssToken { Type: CssTokenType.Ident } i)
			{
				if (!span && i.IsIdent("span"))
				{
					// When span comes after an integer or a name, reading stops right away, so
					// nothing after it belongs to this line.
					if (got > 0)
					{
						r.Next(); // span after an integer is the count form
						span = true;
						got++;
						break;
					}
					span = true;
					r.Next();
				}
				else if (name is null && IsCustomIdent(i.Value))
				{
					name = i.Value;
					r.Next();
				}
				else
				{
					// A second name, or a reserved word such as auto or default, makes the whole
					// line invalid rather than ending the loop.
					return null;
				}
				got++;
			}
			else if (raw is CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer } num && n is null)
			{
				// The integer is clamped before it is stored, so 20000 becomes 10000 and -20000
				// becomes -10000.
				n = (int)Math.Max(-MaxLine, Math.Min(MaxLine, num.Number));
				r.Next();
				got++;
			}
			else
			{
				break;
			}
		}
		if (got == 0)
		{
			return null;
		}
		if (span)
		{
			// `span` with neither integer nor name, and `span 0`, are invalid.
			if (n is null && name is null)
			{
				return null;
			}
			// With span, a negative count is rejected as well as 0. A name alone defaults the
			// count to 1, so "span foo" becomes Span(1, "foo").
			if (n is <= 0)
			{
				return null;
			}
			return new CssGridLine(CssGridLineKind.Span, n ?? 1, name);
		}
		if (n is { } line)
		{
			// A plain line number of 0 is invalid, while "-3 foo" becomes Line(-3, "foo").
			return line == 0 ? null : new CssGridLine(CssGridLineKind.Line, line, name);
		}
		// a <custom-ident> alone
		return new CssGridLine(CssGridLineKind.Line, 0, name);
	}

	/// <summary>True when the value may be a grid <c>&lt;custom-ident&gt;</c>: not span, auto, default or a CSS-wide keyword.</summary>
	internal static bool IsCustomIdent(string value)
	{
		// The comparison is ASCII case-insensitive, so "AUTO" or "Span" are rejected as names too.
		var v = CssSerializer.ToAsciiLower(value);
		return v != "span" && v != "auto" && v != "default"
			&& !CssWideKeywordValue.TryParse(v, out _);
	}

	// ---- grid-template-columns/-rows (and auto-columns/-rows via TrackSizes) --

	/// <summary>grid-template-columns / -rows: none | subgrid [<line-name-list>?] | <track-list>.</summary>
	public static CssValue? TrackList(ref ValueReader r)
	{
		if (r.TryIdent("none"))
		{
			return GridTrackListValue.None;
		}
		if (r.TryIdent("subgrid"))
		{
			// After the subgrid keyword only line-name lists and name repeats may follow. An empty
			// remainder gives the shared Subgrid value.
			return ParseSubgrid(ref r);
		}
		var entries = ParseTrackList(ref r, allowRepeat: true);
		return entries is null ? null : new GridTrackListValue(entries, isSubgrid: false);
	}

	private static CssValue? ParseSubgrid(ref ValueReader r)
	{
		var items = new List<GridComponentSpec>();
		var nested = false;

		while (!r.AtEnd)
		{
			var item = r.Peek();
			// The '/' is peeked and not consumed, so a shorthand caller can continue with the
			// other axis.
			if (item is CssToken { } delim && delim.IsDelim('/'))
			{
				break;
			}
			r.Next();
			if (item is CssSimpleBlock block && block.Open == '[')
			{
				var names = ParseNames(block);
				if (names is null)
				{
					return null;
				}
				items.Add(new GridComponentSpec { Kind = CssGridComponentKind.LineNames, Names = names });
			}
			else if (item is CssFunction { Name: var fn } rp && CssSerializer.EqualsIgnoreAsciiCase(fn, "repeat"))
			{
				var spec = ParseNameRepeat(rp, out var isNested);
				if (spec is null)
				{
					return null;
				}
				if (isNested)
				{
					if (nested)
					{
						// A second auto-fill repeat() makes the whole value invalid, while any
						// number of integer repeats are accepted.
						return null; // at most one auto-fill repeat()
					}
					nested = true;
				}
				items.Add(spec);
			}
			else
			{
				return null;
			}
		}

		// With no line names the shared Subgrid instance is returned, not a new list value.
		return items.Count == 0 ? GridTrackListValue.Subgrid : new GridTrackListValue(items.ToArray(), isSubgrid: true);
	}

	/// <summary>Spec grammar: repeat([ positive-integer | auto-fill ], <line-name-list>+).</summary>
	private static GridComponentSpec? ParseNameRepeat(CssFunction f, out bool isAuto)
	{
		isAuto = false;
		var reader = new ValueReader(f.Arguments);
		var kind = CssGridRepeatKind.Count;
		var count = 1;
		// The first argument decides the kind: auto-fill, or an integer of at least 1 that is
		// capped at MaxLine. A count of 0 or any other token is rejected.
		switch (reader.Next())
		{
			case CssToken { Type: CssTokenType.Ident } i when i.IsIdent("auto-fill"):
				kind = CssGridRepeatKind.AutoFill;
				isAuto = true;
				break;
			case CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer, Number: >= 1 } n:
				count = (int)Math.Min(n.Number, MaxLine);
				break;
			default:
				return null;
		}
		if (!reader.TryComma())
		{
			return null;
		}
		var items = new List<GridComponentSpec>();
		while (!reader.AtEnd)
		{
			// After the comma only bracketed name lists may appear; a track size inside this
			// repeat() makes it invalid.
			if (reader.Next() is not CssSimpleBlock { Open: '[' } b)
			{
				return null;
			}
			var names = ParseNames(b);
			if (names is null)
			{
				return null;
			}
			items.Add(new GridComponentSpec { Kind = CssGridComponentKind.LineNames, Names = names });
		}
		// A repeat() with a count but no name list returns null.
		return items.Count == 0
			? null
			: new GridComponentSpec { Kind = CssGridComponentKind.Repeat, RepeatKind = kind, Count = count, Items = items.ToArray() };
	}

	/// <summary>grid-auto-columns / -rows: a non-empty track-size list; repeat() is not allowed.</summary>
	public static CssValue? TrackSizes(ref ValueReader r)
	{
		var list = new List<GridComponentSpec>();
		while (!r.AtEnd)
		{
			var save = r.Position;
			// Unlike ParseTrackList, a component that is not a track size ends the list. The
			// position is restored so the caller sees it as leftover input, and names or repeat()
			// are never taken here.
			var size = ParseTrackSize(r.Next());
			if (size is not { } ts)
			{
				r.Position = save;
				break;
			}
			list.Add(new GridComponentSpec { Kind = CssGridComponentKind.Track, Track = ts });
		}
		return list.Count == 0 ? null : new GridTrackListValue(list.ToArray(), isSubgrid: false);
	}

	/// <summary>Parses a <c>&lt;track-list&gt;</c> up to a <c>'/'</c> delimiter.</summary>
	internal static GridComponentSpec[]? ParseTrackList(ref ValueReader r, bool allowRepeat)
	{
		var list = new List<GridComponentSpec>();
		var sawTrack = false;
		var sawAuto = false;
		var fixedOnly = true;

		while (!r.AtEnd)
		{
			var item = r.Peek();
			if (item is CssToken d && d.IsDelim('/'))
			{
				break;
			}
			r.Next();
			if (item is CssSimpleBlock block && block.Open == '[')
			{
				// Two bracket lists in a row are rejected instead of merged, so "[a] [b] 10px" is
				// invalid.
				if (list.Count > 0 && list[^1].Kind == CssGridComponentKind.LineNames)
				{
					return null; // adjacent line-name lists must be combined
				}
				var names = ParseNames(block);
				if (names is null)
				{
					return null;
				}
				list.Add(new GridComponentSpec { Kind = CssGridComponentKind.LineNames, Names = names });
			}
			else if (item is CssFunction { Name: var fn } rp && CssSerializer.EqualsIgnoreAsciiCase(fn, "repeat"))
			{
				// allowRepeat is false for callers whose grammar has no repeat(); meeting a
				// repeat() there fails the whole list.
				if (!allowRepeat)
				{
					return null;
				}
				var spec = ParseRepeat(rp, out var isAuto, out var isFixed);
				if (spec is null)
				{
					return null;
				}
				if (isAuto)
				{
					if (sawAuto)
					{
						return null;
					}
					sawAuto = true;
				}
				// fixedOnly collects the fixed-size flag of every plain track and of every
				// repeat's own tracks, so a single non-fixed track anywhere can later reject an
				// auto repeat.
				fixedOnly &= isFixed;
				list.Add(spec);
				sawTrack = true;
			}
			else
			{
				var track = ParseTrackSize(item);
				if (track is not { } ts)
				{
					return null;
				}
				fixedOnly &= ts.IsFixedSize;
				list.Add(new GridComponentSpec { Kind = CssGridComponentKind.Track, Track = ts });
				sawTrack = true;
			}
		}

		// Line names alone, such as "[a]", do not form a track list.
		if (!sawTrack)
		{
			return null;
		}
		// at most one auto repeat() per <track-list>, and only with fixed track sizes
		return sawAuto && !fixedOnly ? null : list.ToArray();
	}

	/// <summary>Spec grammar: repeat([ positive-integer | auto-fill | auto-fit ], <track-size>+).</summary>
	private static GridComponentSpec? ParseRepeat(CssFunction f, out bool isAuto, out bool allFixed)
	{
		isAuto = false;
		allFixed = true;
		var reader = new ValueReader(f.Arguments);
		var kind = CssGridRepeatKind.Count;
		var count = 1;
		// Same count rules as the subgrid repeat, but auto-fit is also allowed here.
		switch (reader.Next())
		{
			case CssToken { Type: CssTokenType.Ident } i when i.IsIdent("auto-fill"):
				kind = CssGridRepeatKind.AutoFill;
				isAuto = true;
				break;
			case CssToken { Type: CssTokenType.Ident } i when i.IsIdent("auto-fit"):
				kind = CssGridRepeatKind.AutoFit;
				isAuto = true;
				break;
			case CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer, Number: >= 1 } n:
				count = (int)Math.Min(n.Number, MaxLine);
				break;
			default:
				return null;
		}
		if (!reader.TryComma())
		{
			return null;
		}
		var items = new List<GridComponentSpec>();
		var tracked = false;
		while (!reader.AtEnd)
		{
			var component = reader.Next();
			if (component is CssSimpleBlock { Open: '[' } b)
			{
				// As at the outer level, adjacent name lists inside one repeat() are rejected.
				if (items.Count > 0 && items[^1].Kind == CssGridComponentKind.LineNames)
				{
					return null;
				}
				var names = ParseNames(b);
				if (names is null)
				{
					return null;
				}
				items.Add(new GridComponentSpec { Kind = CssGridComponentKind.LineNames, Names = names });
			}
			else
			{
				var track = ParseTrackSize(component);
				if (track is not { } ts)
				{
					return null;
				}
				allFixed &= ts.IsFixedSize;
				items.Add(new GridComponentSpec { Kind = CssGridComponentKind.Track, Track = ts });
				tracked = true;
			}
		}
		// Names without any track size, such as "repeat(2, [a])", are invalid.
		if (!tracked)
		{
			return null;
		}
		// an auto repeat() must use fixed <track-breadth> only
		return isAuto && !allFixed ? null : new GridComponentSpec
		{
			Kind = CssGridComponentKind.Repeat,
			RepeatKind = kind,
			Count = count,
			Items = items.ToArray(),
		};
	}

	/// <summary>
	/// Reads a bracketed line-name list; only custom identifiers are accepted.
	/// </summary>
	internal static string[]? ParseNames(CssSimpleBlock block)
	{
		var list = new List<string>();
		// Whitespace between names is skipped. An empty "[]" gives an empty array, not null, so it
		// is still accepted as a line-name entry.
		foreach (var child in block.Values)
		{
			if (child is CssToken { Type: CssTokenType.Whitespace })
			{
				continue;
			}
			if (child is CssToken { Type: CssTokenType.Ident, Value: var v } t && IsCustomIdent(v))
			{
				list.Add(v);
			}
			else
			{
				return null;
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Spec grammar: &lt;track-breadth&gt; = &lt;flex&gt; | &lt;length-percentage [0,∞]&gt; | min-content | max-content | auto;
	/// minmax(&lt;inflexible breadth&gt;, &lt;track-breadth&gt;); fit-content(&lt;length-percentage [0,∞]&gt;).
	/// </summary>
	internal static GridTrackSpec? ParseTrackSize(CssComponentValue? v)
	{
		if (v is CssFunction f)
		{
			if (CssSerializer.EqualsIgnoreAsciiCase(f.Name, "minmax"))
			{
				var reader = new ValueReader(f.Arguments);
				// The min side may be any breadth except a flex value; the comma must follow
				// directly.
				if (ParseBreadth(reader.Next()) is not { } min || min.Kind == CssGridBreadthKind.Flex
					|| !reader.TryComma())
				{
					return null;
				}
				// Both arguments must be used up, so minmax(10px, 1fr, 2px) is rejected.
				if (ParseBreadth(reader.Next()) is not { } max || !reader.AtEnd)
				{
					return null;
				}
				return new GridTrackSpec(CssGridTrackForm.MinMax, min, max);
			}
			if (CssSerializer.EqualsIgnoreAsciiCase(f.Name, "fit-content"))
			{
				var reader = new ValueReader(f.Arguments);
				if (ValueParsers.LengthPercentageNode(reader.Next(), nonNegative: true) is not { } lp
					|| !reader.AtEnd)
				{
					return null;
				}
				// fit-content keeps its argument as the max breadth with kind Length and leaves
				// the min at default.
				return new GridTrackSpec(CssGridTrackForm.FitContent, default, new GridBreadthSpec(CssGridBreadthKind.Length, lp, 0f));
			}
		}
		// A plain breadth is stored as both min and max, so "1fr" gives Breadth(1fr, 1fr).
		return ParseBreadth(v) is { } b ? new GridTrackSpec(CssGridTrackForm.Breadth, b, b) : null;
	}

	private static GridBreadthSpec? ParseBreadth(CssComponentValue? v)
	{
		switch (v)
		{
			case CssToken { Type: CssTokenType.Ident, Value: var id }:
				// Keywords are matched without ASCII case; any other identifier is not a breadth.
				return CssSerializer.ToAsciiLower(id) switch
				{
					"auto" => new GridBreadthSpec(CssGridBreadthKind.Auto, null, 0f),
					"min-content" => new GridBreadthSpec(CssGridBreadthKind.MinContent, null, 0f),
					"max-content" => new GridBreadthSpec(CssGridBreadthKind.MaxContent, null, 0f),
					_ => null,
				};
			// Negative and infinite fr values are rejected, and large ones are capped at 1e9
			// before conversion to float.
			case CssToken { Type: CssTokenType.Dimension, Number: var n } d
				when CssSerializer.EqualsIgnoreAsciiCase(d.Unit, "fr"):
				return n >= 0 && !double.IsInfinity(n)
					? new GridBreadthSpec(CssGridBreadthKind.Flex, null, (float)Math.Min(n, 1e9))
					: null;
			default:
				// A negative length or percentage literal is rejected by this call.
				return ValueParsers.LengthPercentageNode(v, nonNegative: true) is { } lp
					? new GridBreadthSpec(CssGridBreadthKind.Length, lp, 0f)
					: null;
		}
	}

	// -------- grid-template-areas --------

	public static CssValue? Areas(ref ValueReader r)
	{
		if (r.TryIdent("none"))
		{
			return GridAreasSpecifiedValue.None;
		}
		var strings = new List<string>();
		// Only consecutive string tokens are taken; reading stops at the first token of another
		// kind.
		while (!r.AtEnd && r.Peek() is CssToken { Type: CssTokenType.String } s)
		{
			r.Next();
			strings.Add(s.Value);
		}
		if (strings.Count == 0)
		{
			return null;
		}
		return BuildAreas(strings) is { } a ? new GridAreasSpecifiedValue(a) : null;
	}

	internal static CssGridTemplateAreas? BuildAreas(List<string> strings)
	{
		var rows = new string[strings.Count];
		var cols = -1;
		// Each area name maps to its bounding box (rows R0..R1, columns C0..C1, end exclusive) and
		// the number of cells it fills. list keeps the names in order of first appearance.
		var runs = new Dictionary<string, (int R0, int R1, int C0, int C1, long Cells)>(StringComparer.Ordinal);
		var list = new List<string>();
		var tokens = new List<string>();

		for (var row = 0; row < strings.Count; row++)
		{
			tokens.Clear();
			var s = strings[row];
			for (var i = 0; i < s.Length;)
			{
				var c = s[i];
				// Only these five whitespace characters separate cells. Any other character that
				// is neither '.' nor a name code point rejects the template.
				if (c is ' ' or '\t' or '\n' or '\r' or '\f')
				{
					i++;
					continue;
				}
				if (c == '.')
				{
					// A run of dots such as "..." forms a single empty cell.
					while (i < s.Length && s[i] == '.')
					{
						i++;
					}
					tokens.Add(".");
					continue;
				}
				var start = i;
				while (i < s.Length && IsNameCodePoint(s[i]))
				{
					i++;
				}
				if (i == start)
				{
					return null; // invalid character in the template
				}
				tokens.Add(s.Substring(start, i - start));
			}

			// Every row needs at least one cell and the same cell count as the first row; cols
			// starts at -1 until that first row sets it.
			if (tokens.Count == 0 || (cols >= 0 && tokens.Count != cols))
			{
				return null;
			}
			cols = tokens.Count;

			for (var col = 0; col < tokens.Count; col++)
			{
				var t = tokens[col];
				if (t == ".")
				{
					continue;
				}
				if (runs.TryGetValue(t, out var r))
				{
					// A repeated name widens its bounding box and adds one to its cell count.
					runs[t] = (Math.Min(r.R0, row), Math.Max(r.R1, row + 1), Math.Min(r.C0, col), Math.Max(r.C1, col + 1), r.Cells + 1);
				}
				else
				{
					runs[t] = (row, row + 1, col, col + 1, 1);
					list.Add(t);
				}
			}
			// The row is stored normalised, with single spaces and one dot per empty cell, so "a
			// ...  b" is kept as "a . b".
			rows[row] = string.Join(" ", tokens);
		}

		// each name must form one rectangle
		var lines = new CssGridArea[list.Count];
		for (var n = 0; n < list.Count; n++)
		{
			var r = runs[list[n]];
			// The bounding-box area must equal the cell count. For rows "a a" and "a b", a has a
			// 2x2 box but only 3 cells, so the template is rejected. The product is taken in long
			// to avoid int overflow.
			if ((long)(r.R1 - r.R0) * (r.C1 - r.C0) != r.Cells)
			{
				return null;
			}
			lines[n] = new CssGridArea(list[n], r.R0, r.R1, r.C0, r.C1);
		}
		return new CssGridTemplateAreas(rows, cols, lines);
	}

	private static bool IsNameCodePoint(char c)
		=> c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or '_' or >= '0' and <= '9' or '-' || c >= 0x80;

	/// <summary>Splits at each <c>'/'</c> delimiter (row/column shorthands).</summary>
	internal static List<List<CssComponentValue>> SplitSlash(IReadOnlyList<CssComponentValue> value)
	{
		// The result always has at least one part. Each '/' starts a new part, so "a / b /" gives
		// three parts, the last one empty.
		var parts = new List<List<CssComponentValue>> { new() };
		foreach (var c in value)
		{
			if (c is CssToken { } t && t.IsDelim('/'))
			{
				parts.Add(new());
			}
			else
			{
				// CollectionsMarshal.AsSpan gives direct access to the last inner list, and the
				// component is appended to it.
				System.Runtime.InteropServices.CollectionsMarshal.AsSpan(parts)[^1].Add(c);
			}
		}
		return parts;
	}

	/// <summary>Parses one grid-line component from a whole part with no leftovers.</summary>
	internal static CssGridLine? LineOf(List<CssComponentValue> part)
	{
		var r = new ValueReader(part);
		// A line that parses but leaves components unread, such as "1 2", is rejected.
		return ParseLine(ref r) is { } line && r.AtEnd ? line : null;
	}
}
