using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// CSS Values 5 `attr()`: substitutes the element's corresponding
/// attribute value, coerced to the requested type (or to css-values-4's
/// fallback-refining defaults). CSS Values 4-only forms are accepted
/// interchangeably with their css-values-5 spellings:
/// a bare type keyword (`attr(href color, grey)`), a unit suffix
/// (`attr(width em, 1em)`) and the default is optional there - a
/// failed conversion is then invalid at computed-value time rather
/// than at parse time.
/// </summary>
internal readonly struct AttrFunction
{
	/// <summary>
	/// String substitutes the text as a string, Syntax reparses it against a grammar, Unit reads
	/// one number and attaches the unit.
	/// </summary>
	public enum TypeKind : byte
	{
		String,
		Syntax,
		Unit,
	}

	private AttrFunction(string name, TypeKind kind, CssPropertySyntax? syntax,
			string? unit, int fallbackStart) {
		Name = name;
		Kind = kind;
		Syntax = syntax;
		Unit = unit;
		FallbackStart = fallbackStart;
	}

	public string Name { get; }
	public TypeKind Kind { get; }
	public CssPropertySyntax? Syntax { get; }
	public string? Unit { get; }
	/// <summary>
	/// Index in the argument list just past the default's comma, or -1 when there is no comma. A
	/// trailing comma gives args.Count, an empty default.
	/// </summary>
	public int FallbackStart { get; }
	public bool HasType => Kind != TypeKind.String;

	public static bool IsAttr(string functionName) =>
		functionName.Length == 4
		&& CssSerializer.EqualsIgnoreAsciiCase(functionName, "attr");

	public static bool TryParse(IReadOnlyList<CssComponentValue> args,
			out AttrFunction result) {
		result = default;
		int i = 0;
		Skip(args, ref i);
		// The first non-whitespace argument must be the attribute name identifier.
		if (i >= args.Count || args[i] is not CssToken { Type: CssTokenType.Ident } name)
			return false;
		string n = name.Value!;
		i++;
		// The attribute namespace uses a single `|`.
		if (i < args.Count && args[i] is CssToken { } delim && delim.IsDelim('|'))
			return false;
		Skip(args, ref i);
		TypeKind kind = TypeKind.String;
		CssPropertySyntax? syntax = null;
		string? unit = null;
		// A comma right after the name means no type was given, so the default follows and Kind
		// stays String.
		if (i < args.Count
				&& (args[i] is not CssToken { Type: CssTokenType.Comma })) {
			if (args[i] is CssFunction { Name: var fname } f
					&& CssSerializer.EqualsIgnoreAsciiCase(fname, "type")) {
				syntax = ParseSyntax(f.Arguments);
				if (syntax == null)
					return false;   // invalid css-values-5 type() drops the attr()
				kind = TypeKind.Syntax;
			} else if (args[i] is CssToken { Type: CssTokenType.Ident } type) {
				// Keywords match in any case, and the unit is stored lowercased. The attribute
				// name keeps its case.
				string t = CssSerializer.ToAsciiLower(type.Value!);
				if (t is "raw-string" or "string") {
					// No conversion, no fallback refinement.
				} else if (LegacySyntax(t) is { } legacy) {
					syntax = legacy;
					kind = TypeKind.Syntax;
				} else if (IsDimensionUnit(t)) {
					unit = t;
					kind = TypeKind.Unit;
				} else {
					return false;
				}
			} else if (args[i] is CssToken { } percent && percent.IsDelim('%')) {
				unit = "%";
				kind = TypeKind.Unit;
			} else {
				return false;
			}
			// Only one type token is consumed. Anything after it other than a comma fails the
			// parse below.
			i++;
			Skip(args, ref i);
		}
		int fallback = -1;
		if (i < args.Count) {
			if (args[i] is not CssToken { Type: CssTokenType.Comma })
				return false;
			fallback = i + 1;
		}
		result = new AttrFunction(
			name.Value!, kind, syntax, unit, fallback);
		return true;
	}

	// type() takes a non-empty syntax that does not mention url.
	private static CssPropertySyntax? ParseSyntax(
			IReadOnlyList<CssComponentValue> args) {
		// The arguments are reserialized and trimmed, so a whitespace-only type() counts as empty.
		string text = CssComponentValue.ToCss(args).Trim();
		if (text.Length == 0)
			return null;
		var parsed = CssPropertySyntax.Parse(text);
		if (parsed == null || parsed.MentionsUrl)
			return null;
		return parsed;
	}

	// css-values-4 type keywords, each the equivalent type() syntax.
	private static CssPropertySyntax? LegacySyntax(string lower) {
		string? syntax = lower switch {
			"number" => "<number>",
			"integer" => "<integer>",
			"length" => "<length>",
			"percentage" => "<percentage>",
			"color" => "<color>",
			"angle" => "<angle>",
			"time" => "<time>",
			"ident" => "<custom-ident>",
			_ => null,
		};
		if (syntax == null)
			return null;
		// The cache is static and may be used from several threads. A failed parse is cached as
		// null as well, so each keyword is parsed at most once.
		lock (s_legacy) {
			if (!s_legacy.TryGetValue(syntax, out var parsed))
				s_legacy[syntax] = parsed = CssPropertySyntax.Parse(syntax);
			return parsed;
		}
	}
	private static readonly Dictionary<string, CssPropertySyntax?> s_legacy = new(StringComparer.Ordinal);

	// css-values-3 units for attr()'s unit suffix; `%` is the
	// single-code-point `<percent-token>`, handled separately.
	private static bool IsDimensionUnit(string lower) =>
		CssLength.TryParseUnit(lower, out _) || lower is
			"deg" or "rad" or "khz" or "dpi" or "grad" or "turn"
			or "dpcm" or "dppx" or "ms" or "hz" or "fr" or "s" or "x";

	private static void Skip(IReadOnlyList<CssComponentValue> list, ref int i) {
		while (i < list.Count && list[i] is CssToken { Type: CssTokenType.Whitespace })
			i++;
	}

	/// <summary>
	/// Builds the substituted value from the attribute text: a fresh
	/// `&lt;string&gt;` for `string`, a number of the unit for
	/// `&lt;number&gt;&lt;unit&gt;`, or the text reparsed against the
	/// type()'s own grammar. Null when it does not
	/// conform (invalid at computed-value time). Bounded so a
	/// pathological attribute value cannot stack-overflow the scanner.
	/// </summary>
	public IReadOnlyList<CssComponentValue>? Substitute(string? value) {
		// A missing attribute substitutes nothing.
		if (value == null)
			return null;
		switch (Kind) {
		case TypeKind.String:
			return new CssComponentValue[] { CssToken.CreateString(value) };
		case TypeKind.Unit: {
			// Accepts exactly one number token, optionally surrounded by whitespace. With unit em,
			// " 12 " gives 12em. "12px" is already a dimension token, so it fails.
			var parts = CssComponentValue.ParseList(value);
			int i = 0;
			Skip(parts, ref i);
			if (i >= parts.Count || parts[i] is not CssToken { Type: CssTokenType.Number } number)
				return null;
			i++;
			Skip(parts, ref i);
			return i == parts.Count
				? new CssComponentValue[] { Unit == "%"
					? CssToken.CreatePercentage(number.Number)
					: CssToken.CreateDimension(number.Number, Unit) }
				: null;
		}
		default:
			// The length cap runs before tokenizing, so an oversized value is never parsed.
			if (value.Length > 4096)
				return null;
			var parsed = Trim(CssComponentValue.ParseList(value));
			// A value that itself holds a reference function is rejected rather than substituted.
			// Nesting deeper than 32 is rejected the same way.
			if (parsed.Count == 0 || ContainsSubstitution(parsed, 0))
				return null;
			// Compute serves only as a validity check. The parsed tokens are returned, not its
			// result.
			return Syntax!.Compute(parsed, null) == null ? null : parsed;
		}
	}

	private static IReadOnlyList<CssComponentValue> Trim(
			IReadOnlyList<CssComponentValue> list) {
		int start = 0, end = list.Count;
		while (start < end && list[start] is CssToken { Type: CssTokenType.Whitespace })
			start++;
		while (end > start && list[end - 1] is CssToken { Type: CssTokenType.Whitespace })
			end--;
		// Nothing to trim, so the caller's list is returned without a copy.
		if (start == 0 && end == list.Count)
			return list;
		var trimmed = new CssComponentValue[end - start];
		for (int i = start; i < end; i++)
			trimmed[i - start] = list[i];
		return trimmed;
	}

	private static bool ContainsSubstitution(IReadOnlyList<CssComponentValue> list,
			int depth) {
		// Counting excess depth as a hit bounds the recursion and makes Substitute reject such
		// values.
		if (depth > 32)
			return true;
		foreach (var value in list) {
			if (value is CssFunction f
					&& (PropertyParsers.IsReferenceFunction(f.Name)
						|| ContainsSubstitution(f.Arguments, depth + 1)))
				return true;
			if (value is CssSimpleBlock b
					&& ContainsSubstitution(b.Values, depth + 1))
				return true;
		}
		return false;
	}

	/// <summary>
	/// The length switch narrows each name to at most two case-insensitive comparisons.
	/// </summary>
	public static bool IsUrlFunction(string name) =>
		name.Length switch {
			3 => CssSerializer.EqualsIgnoreAsciiCase(name, "url")
				|| CssSerializer.EqualsIgnoreAsciiCase(name, "src"),
			5 => CssSerializer.EqualsIgnoreAsciiCase(name, "image"),
			9 => CssSerializer.EqualsIgnoreAsciiCase(name, "image-set"),
			10 => CssSerializer.EqualsIgnoreAsciiCase(name, "cross-fade"),
			17 => CssSerializer.EqualsIgnoreAsciiCase(name, "-webkit-image-set"),
			_ => false,
		};
}
