using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Introspection;

/// <summary>
/// A CSS named color.
/// </summary>
public readonly struct CssNamedColor
{
	internal CssNamedColor(
		string name,
		uint rgb)
	{
		Name = name;
		Rgb = rgb;
	}

	/// <summary>The color's lowercase name.</summary>
	public string Name { get; }

	/// <summary>The color's color-table RGB value (0xRRGGBB).</summary>
	public uint Rgb { get; }

	/// <summary>
	/// Shifts then truncates to the low byte, so for Rgb 0x123456 R is 0x12, G is 0x34 and B is
	/// 0x56; bits above 0xFFFFFF are ignored.
	/// </summary>
	public byte R => (byte)(Rgb >> 16);
	public byte G => (byte)(Rgb >> 8);
	public byte B => (byte)Rgb;

	/// <summary>The color as an uppercase <c>#RRGGBB</c> string.</summary>
	public string ToHexString()
		=> "#" + Rgb.ToString("X6", System.Globalization.CultureInfo.InvariantCulture);

	public override string ToString()
		=> Name;
}

/// <summary>
/// Metadata for one supported CSS property: its value kind, inheritance, and
/// keyword table. Produced by <see cref="CssPropertyRegistry.TryGet"/>.
/// </summary>
public readonly struct CssPropertyMetadata
{
	private readonly string[]? _keywords;

	internal CssPropertyMetadata(
		CssPropertyId id,
		string name,
		CssValueKind kind,
		bool inherited,
		bool acceptsVar,
		bool acceptsCalc,
		CssPropertyFlags flags,
		string initial,
		string[]? keywords)
	{
		Id = id;
		Name = name;
		Kind = kind;
		Inherited = inherited;
		AcceptsVar = acceptsVar;
		AcceptsCalc = acceptsCalc;
		Flags = flags;
		InitialText = initial;
		_keywords = keywords;
	}

	/// <summary>The property id (a known JalleDor property).</summary>
	public CssPropertyId Id { get; }

	/// <summary>The canonical lowercase property name.</summary>
	public string Name { get; }

	/// <summary>The broad value kind.</summary>
	public CssValueKind Kind { get; }

	public bool Inherited { get; }
	public bool AcceptsVar { get; }
	public bool AcceptsCalc { get; }
	public CssPropertyFlags Flags { get; }

	/// <summary>The property's initial value, as CSS text.</summary>
	public string InitialText { get; }

	/// <summary>Whether this property expands into several longhands.</summary>
	public bool IsShorthand => Kind == CssValueKind.Shorthand;

	/// <summary>
	/// The property's valid keyword values (empty when the value is not a
	/// keyword — a length, color, image, and so on).
	/// </summary>
	public ReadOnlySpan<string> Keywords
		=> _keywords is null ? ReadOnlySpan<string>.Empty : _keywords;

	/// <summary>
	/// Whether <paramref name="value"/> is one of this property's keywords
	/// (case-insensitive). Not true for a non-keyword property.
	/// </summary>
	public bool HasKeyword(string? value)
	{
		// A null value never matches, even for a property whose keyword list is empty.
		if (value is null)
			return false;

		ReadOnlySpan<string> keywords = Keywords;
		for (int i = 0; i < keywords.Length; i++)
		{
			if (string.Equals(keywords[i], value, StringComparison.OrdinalIgnoreCase))
				return true;
		}

		return false;
	}

	public override string ToString()
		=> Name;
}

/// <summary>
/// Value intelligence for CSS editing: per-property value completions,
/// value validation, and the CSS function names. Built on
/// <see cref="CssPropertyRegistry"/> and the same
/// <see cref="PropertyParsers"/> the style engine uses.
/// </summary>
public static class CssValueIntrospection
{
	// ----- Catalogs --------------------------------------------------

	private static readonly string[] s_globalKeywords = { "inherit", "initial", "unset", "revert", "revert-layer" };
	/// <summary>
	/// Offered only when the property accepts custom properties.
	/// </summary>
	private static readonly string[] s_userFunctions = { "var(" };

	private static readonly string[] s_colorKeywords = { "transparent", "currentcolor" };

	private static readonly string[] s_mathFunctions = { "calc(", "min(", "max(", "clamp(" };

	private static readonly string[] s_colorFunctions = {
		"rgb(", "rgba(", "hsl(", "hsla(", "hwb(", "lab(", "lch(", "oklab(", "oklch(",
		"color(", "color-mix(", "light-dark(" };

	private static readonly string[] s_easingFunctions = { "cubic-bezier(", "steps(", "linear(" };

	private static readonly string[] s_transformFunctions = {
		"translate(", "translatex(", "translatey(", "translate3d(", "rotate(", "rotatex(",
		"rotatey(", "rotatez(", "scale(", "scalex(", "scaley(", "skew(", "skewx(",
		"skewy(", "matrix(", "matrix3d(", "perspective(" };

	private static readonly string[] s_gridFunctions = { "minmax(", "repeat(", "fit-content(" };

	private static readonly string[] s_imageFunctions = {
		"url(", "image-set(", "linear-gradient(", "radial-gradient(", "conic-gradient(",
		"repeating-linear-gradient(", "repeating-radial-gradient(", "repeating-conic-gradient(" };

	private static readonly string[] s_contentFunctions = { "counter(", "counters(", "attr(" };

	/// <summary>
	/// The CSS-wide keywords, valid for every property (<c>inherit</c>,
	/// <c>initial</c>, <c>unset</c>, <c>revert</c>, <c>revert-layer</c>).
	/// </summary>
	public static ReadOnlySpan<string> GlobalKeywords => s_globalKeywords;

	// ----- Completion ------------------------------------------------

	/// <summary>
	/// Completion candidates for a declaration value, as the user has typed it
	/// so far at the start of the value. Includes the property's keywords, the
	/// CSS-wide keywords, <c>var()</c> when the property accepts custom
	/// properties, named colors for a color property, and the CSS function
	/// names that fit the property's value kind. Candidates that do not start
	/// with <paramref name="prefix"/> (case-insensitive) are excluded. An
	/// unknown property, or a prefix that already holds whitespace, a
	/// parenthesis or a comma, yields an empty array.
	/// </summary>
	public static string[] Complete(string propertyName, string? prefix)
	{
		if (propertyName is null)
			throw new ArgumentNullException(nameof(propertyName));

		if (!CssPropertyRegistry.TryGet(propertyName, out CssPropertyMetadata metadata))
			return Array.Empty<string>();

		// Leading whitespace is ignored. Whitespace, a parenthesis or a comma further in means the
		// caret is past the first token, and no candidates are offered.
		prefix = (prefix ?? string.Empty).TrimStart();
		for (int i = 0; i < prefix.Length; i++)
		{
			char ch = prefix[i];
			if (char.IsWhiteSpace(ch) || ch == '(' || ch == ')' || ch == ',')
				return Array.Empty<string>();
		}

		List<string> result = new List<string>();
		// The comparer is case-insensitive, so a name found in several catalogs appears once, in
		// the spelling of the first catalog that added it. Order is property keywords, CSS-wide
		// keywords, var(, then the kind's extras.
		HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		AddMatching(metadata.Keywords, prefix, result, seen);
		AddMatching(s_globalKeywords, prefix, result, seen);

		if (metadata.AcceptsVar)
			AddMatching(s_userFunctions, prefix, result, seen);

		// Value kinds not listed here add no function names.
		switch (metadata.Kind)
		{
			case CssValueKind.Color:
			{
				// Named colors come before transparent, currentcolor and the color functions.
				ReadOnlySpan<CssNamedColor> colors = CssPropertyRegistry.NamedColors;
				for (int i = 0; i < colors.Length; i++)
				{
					string name = colors[i].Name;
					if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && seen.Add(name))
						result.Add(name);
				}

				AddMatching(s_colorKeywords, prefix, result, seen);
				AddMatching(s_colorFunctions, prefix, result, seen);
				break;
			}

			case CssValueKind.Length:
			case CssValueKind.Number:
			case CssValueKind.Integer:
			case CssValueKind.Position:
			case CssValueKind.Ratio:
			case CssValueKind.Time:
				AddMatching(s_mathFunctions, prefix, result, seen);
				break;

			case CssValueKind.Easing:
				AddMatching(s_easingFunctions, prefix, result, seen);
				AddMatching(s_mathFunctions, prefix, result, seen);
				break;

			case CssValueKind.Transform:
				AddMatching(s_transformFunctions, prefix, result, seen);
				AddMatching(s_mathFunctions, prefix, result, seen);
				break;

			case CssValueKind.Grid:
				AddMatching(s_gridFunctions, prefix, result, seen);
				AddMatching(s_mathFunctions, prefix, result, seen);
				break;

			case CssValueKind.Image:
				AddMatching(s_imageFunctions, prefix, result, seen);
				break;

			case CssValueKind.Content:
				AddMatching(s_contentFunctions, prefix, result, seen);
				break;
		}

		// An empty prefix matches every candidate, because StartsWith with an empty string is
		// always true.
		return result.ToArray();
	}

	private static void AddMatching(ReadOnlySpan<string> candidates, string prefix, List<string> result, HashSet<string> seen)
	{
		for (int i = 0; i < candidates.Length; i++)
		{
			string candidate = candidates[i];
			if (candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && seen.Add(candidate))
				result.Add(candidate);
		}
	}

	// ----- Validation ------------------------------------------------

	/// <summary>
	/// Whether <paramref name="value"/> is acceptable CSS text for
	/// <paramref name="propertyName"/>. A declaration whose value contains
	/// <c>var(</c> is accepted whenever the property takes custom properties;
	/// otherwise the value is checked with the style engine's own parser. An
	/// unknown property is never valid.
	/// </summary>
	public static bool IsValid(string propertyName, string? value)
	{
		if (propertyName is null)
			throw new ArgumentNullException(nameof(propertyName));

		if (!CssPropertyRegistry.TryGet(propertyName, out CssPropertyMetadata metadata))
			return false;

		if (value is null)
			return false;

		string text = value.Trim();
		if (text.Length == 0)
			return false;

		// CSS-wide keywords pass for every property without reaching the parser.
		foreach (string keyword in s_globalKeywords)
		{
			if (string.Equals(keyword, text, StringComparison.OrdinalIgnoreCase))
				return true;
		}

		ReadOnlySpan<string> keywords = metadata.Keywords;
		for (int i = 0; i < keywords.Length; i++)
		{
			if (string.Equals(keywords[i], text, StringComparison.OrdinalIgnoreCase))
				return true;
		}

		// Any occurrence of var( anywhere in the text accepts the value unparsed, since the
		// substituted value is not known yet.
		if (metadata.AcceptsVar && text.Contains("var(", StringComparison.OrdinalIgnoreCase))
			return true;

		// Once the engine has run, its verdict is final. Only when it throws does the value kind
		// decide.
		if (TryParseWithEngine(metadata, text, out bool engineValid))
			return engineValid;

		return metadata.Kind is CssValueKind.Unknown or CssValueKind.Raw;
	}

	private static bool TryParseWithEngine(CssPropertyMetadata metadata, string text, out bool valid)
	{
		// Stays false unless a parser accepts the components.
		valid = false;

		try
		{
			IReadOnlyList<CssComponentValue> components = CssComponentValue.ParseList(text, null);
			// No components leaves valid false, so IsValid reports false rather than falling back
			// on the kind.
			if (components.Count == 0)
				return true;

			CssProperty property = CssProperties.Get(metadata.Id);
			if (property.IsShorthand)
			{
				// The expanded longhands are discarded; only whether the shorthand parsed matters.
				List<PropertyValue> sink = new List<PropertyValue>();
				valid = PropertyParsers.ParseShorthand(property.Id, components, sink);
				return true;
			}

			valid = PropertyParsers.ParseLonghand(property.Id, components) is not null;
			return true;
		}
		catch
		{
			// Any exception from parsing sends IsValid to the Unknown/Raw kind fallback.
			return false;
		}
	}
}
