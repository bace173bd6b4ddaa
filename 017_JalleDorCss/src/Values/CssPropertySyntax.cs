/*
 * Parses a registered custom-property syntax string such as "<length># | auto" into alternatives
 * and checks or computes values against it. Each alternative is a data type or a literal
 * identifier, with an optional '#' (comma-separated list) or '+' (space-separated list)
 * multiplier. Parse builds these as Component entries. Compute tries the components in order and
 * returns the first that matches. TryComponent splits the value into groups by the multiplier, and
 * Single checks and computes each group. IsValidInitialValue adds two more rules: the value may
 * hold no references and no relative length units. "*" has no components and accepts any value
 * unchanged.
 */
using System.Collections.Generic;
using System;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values
{
	public sealed class CssPropertySyntax
	{
		/// <summary>
		/// Parse returns this same instance for "*", and it is the only instance with an empty
		/// component array.
		/// </summary>
		public static readonly CssPropertySyntax Universal
			= new CssPropertySyntax("*", Array.Empty<Component>());

		/// <summary>
		/// Only these five characters are trimmed from the whole text and from each alternative.
		/// </summary>
		private static readonly char[] WhitespaceChars = { ' ', '\t', '\n', '\r', '\f' };

		internal enum DataType : byte
		{
			Ident, Length, Number, Percentage, LengthPercentage, Color, Image, Url,
			Integer, Angle, Time, Resolution, TransformFunction, TransformList,
			CustomIdent, String,
		}

		/// <summary>
		/// One alternative of the syntax. Ident is set only for DataType.Ident, and Multiplier is
		/// '\0', '#' or '+'.
		/// </summary>
		internal readonly struct Component
		{
			public Component(DataType type, string? ident, char multiplier)
			{
				Type       = type;
				Ident      = ident;
				Multiplier = multiplier;
			}

			public DataType Type { get; }
			public string?  Ident { get; }
			public char Multiplier { get; }
		}

		private readonly Component[] _components;

		private CssPropertySyntax(string text, Component[] components)
		{
			Text        = text;
			_components = components;
		}

		public string Text { get; }
		/// <summary>
		/// Parse never builds an empty array for any other text, because every alternative either
		/// adds a component or makes Parse return null.
		/// </summary>
		public bool IsUniversal => _components.Length == 0;

		/// <summary>
		/// True if any alternative is &lt;image&gt; or &lt;url&gt;.
		/// </summary>
		internal bool MentionsUrl
		{
			get
			{
				foreach (Component c in _components)
				{
					if (c.Type == DataType.Image || c.Type == DataType.Url)
						return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Throws on null but returns null for any text that is not a valid syntax.
		/// </summary>
		public static CssPropertySyntax? Parse(string? text)
		{
			if (text == null)
				throw new ArgumentNullException(nameof(text));

			string s = text.Trim(WhitespaceChars);

			if (s == "*")
				return Universal;

			// The 1024-character limit applies after trimming.
			if (s.Length == 0 || s.Length > 1024)
				return null;

			// An empty alternative, as in "a||b" or a trailing '|', is rejected at the next check.
			string[] alternatives = s.Split('|');
			var components        = new List<Component>(alternatives.Length);

			foreach (string raw in alternatives)
			{
				string a = raw.Trim(WhitespaceChars);

				if (a.Length == 0)
					return null;

				char multiplier = '\0';
				char last       = a[a.Length - 1];

				// Only the last character is taken as a multiplier. For example, "<length> +"
				// leaves "<length> ", which does not end in '>' and then fails the identifier
				// check because of '<'.
				if (last == '#' || last == '+')
				{
					multiplier = a[a.Length - 1];
					a          = a.Substring(0, a.Length - 1);
				}

				// Type names are matched case-sensitively and without inner whitespace.
				if (a.Length >= 2 && a[0] == '<' && a[a.Length - 1] == '>')
				{
					string name = a.Substring(1, a.Length - 2);

					DataType? type = name switch
					{
						"length"             => DataType.Length,
						"number"             => DataType.Number,
						"percentage"         => DataType.Percentage,
						"length-percentage"  => DataType.LengthPercentage,
						"color"              => DataType.Color,
						"image"              => DataType.Image,
						"url"                => DataType.Url,
						"integer"            => DataType.Integer,
						"angle"              => DataType.Angle,
						"time"               => DataType.Time,
						"resolution"         => DataType.Resolution,
						"transform-function" => DataType.TransformFunction,
						"transform-list"     => DataType.TransformList,
						"custom-ident"       => DataType.CustomIdent,
						"string"             => DataType.String,
						_ => null,
					};

					if (type == null)
						return null;

					// <transform-list> may not carry a multiplier.
					if (type == DataType.TransformList && multiplier != 0)
						return null;

					components.Add(new Component(type.Value, null, multiplier));
				}
				else
				{
					foreach (char c in a)
					{
						// ASCII characters other than letters, digits, '-' and '_' reject the
						// alternative. Characters above 127 are accepted unchecked.
						if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c <= 127)
							return null;
					}

					// An empty name here means the alternative was only "#" or "+". "default" is
					// compared exactly, unlike the ignore-case check in Single.
					if (a.Length == 0 || char.IsDigit(a[0]) || CssWideKeywordValue.TryParse(a, out _) || a == "default")
						return null;

					components.Add(new Component(DataType.Ident, a, multiplier));
				}
			}

			// Text keeps the trimmed input as written, not a normalized form.
			return new CssPropertySyntax(s, components.ToArray());
		}

		/// <summary>
		/// With a null context, lengths are only validated and returned unchanged. With a context,
		/// they are resolved.
		/// </summary>
		internal IReadOnlyList<CssComponentValue>? Compute(
			IReadOnlyList<CssComponentValue> value, LengthContext? context)
		{
			if (IsUniversal)
				return value;

			foreach (Component c in _components)
			{
				IReadOnlyList<CssComponentValue>? result = TryComponent(c, value, context);
				if (result != null)
					return result;
			}

			return null;
		}

		private static readonly CssEnvironment s_env = new CssEnvironment();

		internal bool IsValidInitialValue(IReadOnlyList<CssComponentValue> value)
		{
			if (IsUniversal)
				return true;

			// Any value that ContainsReferences reports, attr included, cannot be an initial
			// value.
			if (PropertyParsers.ContainsReferences(value, 0, includeAttr: true))
				return false;

			// A top-level dimension whose unit parses as a non-absolute length, such as 2em,
			// rejects the value. Unknown units pass this check.
			foreach (CssComponentValue cv in value)
			{
				if (cv is CssToken tok &&
					tok.Type == CssTokenType.Dimension &&
					CssLength.TryParseUnit(tok.Unit, out CssLengthUnit unit) &&
					!new CssLength(tok.Number, unit).IsAbsolute)
				{
					return false;
				}
			}

			// Uses a null context, so lengths are checked but not resolved.
			if (Compute(value, null) == null)
				return false;

			// Also catches relative units nested inside functions or blocks, such as calc(1px +
			// 1em).
			return !ContainsRelativeInCalc(value, 0);
		}

		private static bool ContainsRelativeInCalc(IReadOnlyList<CssComponentValue> list, int depth)
		{
			// Nesting deeper than 64 levels is treated as relative, so such values are rejected.
			if (depth > 64)
				return true;

			foreach (CssComponentValue cv in list)
			{
				if (cv is CssToken tok &&
					tok.Type == CssTokenType.Dimension &&
					CssLength.TryParseUnit(tok.Unit, out CssLengthUnit u) &&
					!new CssLength(tok.Number, u).IsAbsolute)
				{
					return true;
				}

				if (cv is CssFunction fn && ContainsRelativeInCalc(fn.Arguments, depth + 1))
					return true;

				if (cv is CssSimpleBlock blk && ContainsRelativeInCalc(blk.Values, depth + 1))
					return true;
			}

			return false;
		}

		private IReadOnlyList<CssComponentValue>? TryComponent(
			Component c, IReadOnlyList<CssComponentValue> value, LengthContext? ctx)
		{
			// A transform list must consume the whole value and is returned unchanged.
			if (c.Type == DataType.TransformList)
			{
				var reader = new ValueReader(value);

				if (TransformParsers.TransformList(ref reader) == null || !reader.AtEnd)
					return null;

				return value;
			}

			// With '#', "1px, 2px" gives [1px] and [2px]. With '+', "a b" gives [a] and [b]. With
			// no multiplier, commas stay in the group, so "a, b" becomes one group of two items
			// and fails below.
			var groups = new List<List<CssComponentValue>>();
			var cur    = new List<CssComponentValue>();

			foreach (CssComponentValue cv in value)
			{
				if (c.Multiplier == '#' && cv is CssToken comma && comma.Type == CssTokenType.Comma)
				{
					groups.Add(cur);
					cur = new List<CssComponentValue>();

					continue;
				}

				if (cv is CssToken ws && ws.Type == CssTokenType.Whitespace)
				{
					if (c.Multiplier == '+' && cur.Count > 0)
					{
						groups.Add(cur);
						cur = new List<CssComponentValue>();
					}

					continue;
				}

				cur.Add(cv);
			}

			// For '#', the last group is added even when empty, so "1px," ends in an empty group
			// and fails the single-item check.
			if (cur.Count > 0 || c.Multiplier == '#')
				groups.Add(cur);

			// Without a multiplier exactly one group is required. An empty value gives no groups
			// unless the multiplier is '#'.
			if (groups.Count == 0 || (c.Multiplier == 0 && groups.Count != 1))
				return null;

			var result = new List<CssComponentValue>();

			for (int i = 0; i < groups.Count; i++)
			{
				List<CssComponentValue> g = groups[i];

				// Every group must hold exactly one component value.
				if (g.Count != 1)
					return null;

				CssComponentValue? computed = Single(c, g[0], ctx);
				if (computed == null)
					return null;

				// The output is rebuilt: items joined by comma plus whitespace for '#', and by one
				// whitespace token for '+'.
				if (i > 0)
				{
					if (c.Multiplier == '#')
						result.Add(CommaToken);

					result.Add(CssToken.CreateWhitespace());
				}

				result.Add(computed);
			}

			return result;
		}

		/// <summary>
		/// Returns v itself, a newly computed token, or null when v does not match the component
		/// type.
		/// </summary>
		private static CssComponentValue? Single(Component c, CssComponentValue v, LengthContext? ctx)
		{
			// The fallback context is still used to compute calc() in numbers and percentages when
			// no context was passed.
			LengthContext ec = ctx ?? new LengthContext(16.0, 16.0, s_env);

			switch (c.Type)
			{
				case DataType.Ident:
					// A literal identifier matches only an ident token with exactly the same,
					// case-sensitive text.
					return v is CssToken id && id.Type == CssTokenType.Ident && id.Value == c.Ident ? v : null;

				case DataType.CustomIdent:
					// Rejects CSS-wide keywords and "default" in any ASCII case.
					return v is CssToken ci && ci.Type == CssTokenType.Ident &&
						   !CssWideKeywordValue.TryParse(ci.Value, out _) &&
						   !CssSerializer.EqualsIgnoreAsciiCase(ci.Value, "default")
							? v : null;

				case DataType.String:
					return v is CssToken st && st.Type == CssTokenType.String ? v : null;

				case DataType.Url:
					// Accepts a url token or a url() function whose name matches in any ASCII
					// case.
					if (v is not CssToken ut || ut.Type != CssTokenType.Url)
					{
						if (v is not CssFunction uf || !CssSerializer.EqualsIgnoreAsciiCase(uf.Name, "url"))
							return null;
					}

					return v;

				case DataType.Color:
				{
					return CssColorParser.TryParse(v, out _) ? v : null;
				}

				case DataType.Image:
					return ValueParsers.Image(v) == null ? null : v;

				case DataType.TransformFunction:
				{
					var reader = new ValueReader(new[] { v });
					return v is CssFunction && TransformParsers.TransformList(ref reader) != null ? v : null;
				}

				case DataType.Length:
				case DataType.LengthPercentage:
				{
					CalcNode? node = ValueParsers.LengthPercentageNode(
						v, nonNegative: false, allowPercent: c.Type == DataType.LengthPercentage);

					if (node == null)
						return null;

					// Without a context, valid lengths are returned as written.
					if (!ctx.HasValue)
						return v;

					LengthPercentage lp = node.Compute(ec).ToLengthPercentage();

					// A fixed result becomes a px dimension, and a pure percentage with no length
					// part becomes a percentage token.
					if (lp.IsFixed)
						return CssToken.CreateDimension(lp.Length, "px");

					if (lp.Calc == null && lp.Length == 0)
						return CssToken.CreatePercentage(lp.Percentage);

					// Mixed results are serialized and reparsed. If that does not yield exactly
					// one value, the original is kept.
					IReadOnlyList<CssComponentValue> re
						= CssComponentValue.ParseList(lp.ToString(), null);

					return re.Count == 1 ? re[0] : v;
				}

				case DataType.Number:
				case DataType.Integer:
				{
					CalcNode? node = ValueParsers.NumberNode(v, nonNegative: false);

					if (node == null)
						return null;

					// A literal non-integer such as 1.5 fails <integer>, but calc(2.5) passes and
					// is rounded away from zero to 3, and calc(-2.5) to -3.
					if (c.Type == DataType.Integer &&
						v is CssToken nt &&
						nt.Type == CssTokenType.Number &&
						nt.NumberType != CssNumberType.Integer)
					{
						return null;
					}

					// A plain leaf value is returned as written. Only calc-like expressions are
					// computed.
					if (node.IsLeaf)
						return v;

					double n = CalcMath.FiniteDouble(node.Compute(ec).Number);

					if (c.Type == DataType.Integer)
						n = Math.Round(n, MidpointRounding.AwayFromZero);

					return CssToken.CreateNumber(n);
				}

				case DataType.Percentage:
				{
					CalcNode? node = CalcParser.ParseComponent(v, PercentMode.Length, allowUnitlessZero: false);

					// The node must compute to a pure percentage.
					if (node == null || node.Category != CalcCategory.Percent)
						return null;

					if (node.IsLeaf)
						return v;

					CalcResult result = node.Compute(ec);

					// If computing leaves an unresolved tree, the value is rejected.
					return result.Tree != null ? null : CssToken.CreatePercentage(result.Pct);
				}

				case DataType.Angle:
				{
					// A bare number, including 0, is never an angle.
					if (v is CssToken bareNum && bareNum.Type == CssTokenType.Number)
						return null;

					// Token inputs are returned as written. Functions are replaced by a deg
					// dimension holding the computed angle.
					return !ValueParsers.TryAngle(v, out double a)
						? null
						: v is CssToken ? v : CssToken.CreateDimension(a, "deg");
				}

				case DataType.Time:
				{
					// As with angles, token inputs are kept and functions become an ms dimension.
					return !ValueParsers.TryTime(v, out double t)
						? null
						: v is CssToken ? v : CssToken.CreateDimension(t, "ms");
				}

				case DataType.Resolution:
				{
					// Only plain dimension tokens in these units, in any ASCII case, match, so
					// calc() is not accepted.
					if (v is not CssToken rt ||
						rt.Type != CssTokenType.Dimension ||
						CssSerializer.ToAsciiLower(rt.Unit) is not ("dppx" or "x" or "dpi" or "dpcm"))
					{
						return null;
					}

					return v;
				}

				default:
					return null;
			}
		}

		public override string ToString() => Text;
		/// <summary>
		/// One comma token parsed once and reused for every '#' join.
		/// </summary>
		private static readonly CssToken CommaToken
			= (CssToken)CssComponentValue.ParseList(",", null)![0];
	}
}
