using System.Globalization;
using System.Text;

namespace JalleDor.Tailwind.Internal;

/// <summary>
/// Shims of the JavaScript primitives and string semantics the Tailwind pipeline was written
/// against, so the ported logic operates on exactly the same values and error cases as the
/// reference. Every helper here mirrors a specific JavaScript built-in.
/// </summary>
internal static class Js
{
	// ------------------------------------------------------------------ numbers (ES2016 strings)
	public static double Number(string text)
	{
		// Whitespace-only and empty input give 0, the same as Number("").
		var value = text.Trim();
		if (value.Length == 0)
		{
			return 0;
		}

		// The prefix counts only with at least one digit after it. "0x" alone, or a signed "-0x1",
		// falls through to the decimal check and becomes NaN because 'x' is not allowed there.
		if (value.Length > 2 && value[0] == '0' && (value[1] is 'x' or 'X'))
		{
			double hex = 0;
			for (var i = 2; i < value.Length; i++)
			{
				int digit = HexValue(value[i]);
				if (digit < 0)
				{
					return double.NaN;
				}

				// The sum is kept in a double, so very long hex strings do not overflow, but they
				// lose precision beyond 2^53.
				hex = (hex * 16) + digit;
			}

			return hex;
		}

		// ES accepts the exact grammar Decimal, so reject tokens like "1d" or "NaN".
		foreach (var c in value)
		{
			// This filter only checks which characters appear. Malformed layouts such as "1.2.3"
			// or "1e" are left for TryParse to reject as NaN.
			if (c is (>= '0' and <= '9') or '.' or 'e' or 'E' or '+' or '-')
			{
				continue;
			}

			// Infinity is accepted only in these three exact spellings.
			return value == "Infinity" || value == "+Infinity"
				? double.PositiveInfinity
				: value == "-Infinity" ? double.NegativeInfinity : double.NaN;
		}

		return double.TryParse(
			value,
			NumberStyles.Float,
			CultureInfo.InvariantCulture,
			out var parsed)
			? parsed
			: double.NaN;
	}

	private static int HexValue(char c) => c switch
	{
		>= '0' and <= '9' => c - '0',
		>= 'a' and <= 'f' => c - 'a' + 10,
		>= 'A' and <= 'F' => c - 'A' + 10,
		_ => -1,
	};

	/// <summary>
	/// Parses the longest numeric prefix and ignores the rest, so "768px" gives 768 and "px" gives
	/// NaN.
	/// </summary>
	public static double ParseFloat(string text)
	{
		var i = 0;
		while (i < text.Length && char.IsWhiteSpace(text[i]))
		{
			i++;
		}

		var start = i;
		if (i < text.Length && text[i] is '+' or '-')
		{
			i++;
		}

		var digitsStart = i;
		while (i < text.Length && text[i] is >= '0' and <= '9')
		{
			i++;
		}

		if (i < text.Length && text[i] == '.')
		{
			i++;
			while (i < text.Length && text[i] is >= '0' and <= '9')
			{
				i++;
			}
		}

		// There are no digits at all, as in "-" or ".".
		if (i == digitsStart || (i == digitsStart + 1 && text[digitsStart] == '.'))
		{
			return double.NaN;
		}

		var end = i;
		// The exponent is taken only when it has at least one digit, so "2e" and "2e+x" both parse
		// as 2.
		if (i < text.Length && text[i] is 'e' or 'E')
		{
			var exponent = i + 1;
			if (exponent < text.Length && text[exponent] is '+' or '-')
			{
				exponent++;
			}

			var exponentDigits = exponent;
			while (exponent < text.Length && text[exponent] is >= '0' and <= '9')
			{
				exponent++;
			}

			if (exponent > exponentDigits)
			{
				end = exponent;
			}
		}

		return double.TryParse(
			text[start..end],
			NumberStyles.Float,
			CultureInfo.InvariantCulture,
			out var value)
			? value
			: double.NaN;
	}

	// JavaScript's Number::toString: shortest round-trip digits, laid out in exponential form
	// outside [1e-6, 1e21) and in fixed form inside it.
	public static string NumberToString(double v)
	{
		if (double.IsNaN(v))
		{
			return "NaN";
		}

		if (double.IsPositiveInfinity(v))
		{
			return "Infinity";
		}

		if (double.IsNegativeInfinity(v))
		{
			return "-Infinity";
		}

		if (v == 0)
		{
			return "0";
		}

		var magnitude = Math.Abs(v);
		// .NET "R" writes this range as, for example, "1E+21" or "1E-07". This branch rewrites
		// those as "1e+21" and "1e-7".
		if (magnitude >= 1e21 || magnitude < 1e-6)
		{
			var exponential = v.ToString("R", CultureInfo.InvariantCulture);
			var e = exponential.IndexOf('E');
			if (e < 0)
			{
				return exponential;
			}

			var mantissa = exponential[..e];
			var exponent = exponential[(e + 1)..];

			// JavaScript always writes an explicit sign on the exponent ("e+21").
			if (exponent.Length > 0 && exponent[0] != '-' && exponent[0] != '+')
			{
				exponent = "+" + exponent;
			}

			// Strips the padding zeros from the exponent: "E-07" becomes "e-7".
			return mantissa + "e" + exponent[0] + exponent[1..].TrimStart('0');
		}

		// Integers are written out in full, with no exponent and no ".0".
		if (v == Math.Floor(v) && magnitude < 1e21)
		{
			return v.ToString("F0", CultureInfo.InvariantCulture);
		}

		var repr = v.ToString("R", CultureInfo.InvariantCulture);
		var ei = repr.IndexOf('E');
		// "R" switches to exponent form below about 1e-5, although JavaScript still uses fixed
		// form down to 1e-6. For example, 1.5e-5 arrives here as "1.5E-05" and must become
		// "0.000015".
		return ei < 0 ? repr : ExpandExponent(repr, ei);
	}

	// Rewrites a shortest-round-trip exponential form as fixed notation, digit for digit.
	private static string ExpandExponent(string r, int ei)
	{
		var neg = r[0] == '-';
		var mantissa = r.Substring(neg ? 1 : 0, ei - (neg ? 1 : 0));
		var exponent = int.Parse(r.AsSpan(ei + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
		var dot = mantissa.IndexOf('.');
		var digits = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
		// Worked example for "1.5E-05": digits "15", dot 1, exponent -5, so decimalPoint -4 and
		// the result is "0." + "0000" + "15".
		var decimalPoint = (dot < 0 ? mantissa.Length : dot) + exponent;

		string fixedForm;
		if (decimalPoint <= 0)
		{
			fixedForm = "0." + new string('0', -decimalPoint) + digits;
		}
		else if (decimalPoint >= digits.Length)
		{
			fixedForm = digits + new string('0', decimalPoint - digits.Length);
		}
		else
		{
			fixedForm = digits[..decimalPoint] + "." + digits[decimalPoint..];
		}

		return neg ? "-" + fixedForm : fixedForm;
	}

	// Number.isInteger(Number(value)), as tests apply it to raw strings.
	public static bool IsPositiveInteger(string value)
	{
		var n = Number(value);
		// Zero is included. The round-trip check rejects non-canonical spellings such as "01",
		// "1.0", " 1", "0x10" and "1e3".
		return !double.IsNaN(n)
			&& n >= 0
			&& n == Math.Floor(n)
			&& !double.IsInfinity(n)
			&& NumberToString(n) == value;
	}

	public static bool IsPositiveInteger(double n)
	{
		return !double.IsNaN(n) && n >= 0 && n == Math.Floor(n) && !double.IsInfinity(n);
	}

	public static bool IsStrictPositiveInteger(string value)
	{
		// Same as IsPositiveInteger, except that zero is rejected.
		var n = Number(value);
		return !double.IsNaN(n)
			&& n > 0
			&& n == Math.Floor(n)
			&& !double.IsInfinity(n)
			&& NumberToString(n) == value;
	}

	// (value % 0.25 === 0) for non-negative finite numbers whose canonical string is the input
	// (so "-0" is rejected).
	public static bool IsMultipleOfQuarter(string value)
	{
		var n = Number(value);
		if (double.IsNaN(n) || n < 0 || double.IsInfinity(n))
		{
			return false;
		}

		// 0.25 is exact in binary, so "1.75" passes and "0.1" does not. Number("-0") is -0, which
		// prints as "0" and so fails the round-trip check.
		return n % 0.25 == 0 && NumberToString(n) == value;
	}

	// ---------------------------------------------------------------------- string helpers
	//
	// Splits on a separator while tracking nesting depth, letting nested brackets/quotes
	// absorb further separators.
	public static List<string> Segment(string input, char separator)
	{
		// Empty input yields one empty part. A separator at the end yields a trailing empty part.
		var parts = new List<string>();
		var depth = new Stack<char>();
		var lastPos = 0;
		var length = input.Length;

		for (var idx = 0; idx < length; idx++)
		{
			var current = input[idx];

			// Ignore depth when top-level
			if (depth.Count == 0 && current == separator)
			{
				parts.Add(input.Substring(lastPos, idx - lastPos));
				lastPos = idx + 1;
				continue;
			}

			switch (current)
			{
				case '\\':
					// Stepping past the end is harmless because the loop condition ends the scan.
					idx++; // Skip next character, e.g. `[\\]`.
					break;
				case '\'':
				case '"':
					// A quote with no closing match swallows the rest of the input, so no further
					// splits happen.
					while (++idx < length)
					{
						var currentStr = input[idx];
						if (currentStr == '\\')
						{
							idx++; // Skip next character, e.g. `[\\]`.
						}
						else if (currentStr == current)
						{
							break;
						}
					}

					break;
				case '(':
					depth.Push(')');
					break;
				case '[':
					depth.Push(']');
					break;
				case '{':
					depth.Push('}');
					break;
				case ')':
				case ']':
				case '}':
					// Only a closer that matches the innermost opener pops it. Stray or mismatched
					// closers are ignored.
					if (depth.Count > 0 && current == depth.Peek())
					{
						depth.Pop();
					}

					break;
			}
		}

		parts.Add(input.Substring(Math.Min(lastPos, length)));

		return parts;
	}

	// CSS-identifier escaping identical to String.prototype.replace with the
	// `/[^a-zA-Z0-9_\u0080-\uffff-]/g` / `/([\0-\x1f\x7f]|^[0-9]|^-[0-9])/g` rules.
	public static string Escape(string value)
	{
		var length = value.Length;
		if (length == 0)
		{
			return value;
		}

		var firstChar = value[0];
		// A lone "-" cannot start an identifier, so it gets its own escape.
		if (length == 1 && firstChar == '-')
		{
			return "\\-";
		}

		// The builder is created only at the first character that changes. Until then, input that
		// needs no escaping is returned as the same string.
		StringBuilder? sb = null;

		for (var i = 0; i < length; i++)
		{
			var current = value[i];

			bool isValid =
				current is >= (char)128 or '-' or '_'
				|| current is >= '0' and <= '9'
				|| current is >= 'A' and <= 'Z'
				|| current is >= 'a' and <= 'z';

			// Control characters, a leading digit, or a digit right after a leading '-' get a hex
			// escape with a trailing space. For example, "1a" becomes "\31 a".
			bool needsEscape =
				current is >= (char)1 and <= (char)31 or (char)127
				|| (i == 0 && current is >= '0' and <= '9')
				|| (i == 1 && current is >= '0' and <= '9' && firstChar == '-');

			if (current != (char)0 && !needsEscape && isValid)
			{
				sb?.Append(current);
				continue;
			}

			if (sb is null)
			{
				sb = new StringBuilder(length + 8);
				sb.Append(value, 0, i);
			}

			if (current == (char)0)
			{
				// NUL becomes U+FFFD instead of being escaped.
				sb.Append((char)0xfffd);
			}
			else if (needsEscape)
			{
				sb.Append('\\').Append(((int)current).ToString("x", CultureInfo.InvariantCulture)).Append(' ');
			}
			else
			{
				// Other ASCII punctuation gets a backslash escape: "w-1/2" becomes "w-1\/2".
				sb.Append('\\').Append(current);
			}
		}

		return sb?.ToString() ?? value;
	}

	public static string Unescape(string value)
	{
		if (value.IndexOf('\\') < 0)
		{
			return value;
		}

		var sb = new StringBuilder(value.Length);

		for (var i = 0; i < value.Length; i++)
		{
			var current = value[i];

			// A backslash at the very end is kept literally.
			if (current != '\\' || i + 1 >= value.Length)
			{
				sb.Append(current);
				continue;
			}

			var hex = i + 1;
			var count = 0;
			var code = 0;

			// Reads at most six hex digits. The single whitespace character after them belongs to
			// the escape and is consumed.
			while (hex < value.Length && count < 6 && HexValue(value[hex]) >= 0)
			{
				code = (code * 16) + HexValue(value[hex]);
				hex++;
				count++;
			}

			if (count > 0)
			{
				if (hex < value.Length && value[hex] is ' ' or '\t' or '\n' or '\f' or '\r')
				{
					hex++;
				}

				// Zero, surrogates and code points outside of [0, 0x10FFFF] become the
				// replacement character.
				if (code == 0 || code > 0x10_ffff || code is >= 0xd800 and <= 0xdfff)
				{
					sb.Append('\ufffd');
				}
				else
				{
					// Code points above 0xFFFF become a surrogate pair.
					sb.Append(char.ConvertFromUtf32(code));
				}

				i = hex - 1;
			}
			else
			{
				// A non-hex escape yields the next character as-is: "\:" becomes ":".
				sb.Append(value[hex]);
				i = hex;
			}
		}

		return sb.ToString();
	}

	// A natural sort comparator for sorted lists of class names.
	public static int NaturalCompare(string a, string b)
	{
		var lenA = a.Length;
		var lenB = b.Length;
		var minLen = Math.Min(lenA, lenB);
		var i = 0;

		while (i < minLen)
		{
			var charA = a[i];
			var charB = b[i];

			// Check if we're at the start of a number in both strings
			if (charA is >= '0' and <= '9' && charB is >= '0' and <= '9')
			{
				// Collect entire numbers from both strings
				var numEndA = i + 1;
				var numEndB = i + 1;

				// Gather digits from string A
				while (numEndA < lenA)
				{
					var c = a[numEndA];
					if (c is < '0' or > '9')
					{
						break; // not a digit
					}

					numEndA++;
				}

				var numStrA = a.Substring(i, numEndA - i);

				// Gather digits from string B
				while (numEndB < lenB)
				{
					var c = b[numEndB];
					if (c is < '0' or > '9')
					{
						break; // not a digit
					}

					numEndB++;
				}

				var numStrB = b.Substring(i, numEndB - i);

				// Convert to numbers and compare
				var numA = Number(numStrA);
				var numB = Number(numStrB);
				var numDiff = numA - numB;

				if (numDiff != 0 && !double.IsNaN(numDiff))
				{
					return numDiff < 0 ? -1 : 1;
				}

				// If numeric values are equal, compare the string representations for consistent ordering
				var strCompare = string.CompareOrdinal(numStrA, numStrB);
				if (strCompare != 0)
				{
					return strCompare < 0 ? -1 : 1;
				}
			}
			else
			{
				// Compare regular characters
				if (charA != charB)
				{
					// Returns the raw character difference, not a value normalised to -1 or 1.
					return charA - charB;
				}
			}

			i++;
		}

		// When one string is a prefix of the other, the shorter one sorts first.
		return lenA - lenB;
	}

	// Orders breakpoints by name, then by their numeric value as a double.
	public static int CompareBreakpoints(string a, string b, bool ascending)
	{
		// Order by breakpoint name first, then by breakpoint value.
		// If both breakpoints are the same, we don't need to sort them at all.
		if (a == b)
		{
			return 0;
		}

		var lastParenIndexA = a.IndexOf('(');
		var lastParenIndexB = b.IndexOf('(');

		// Extract breakpoint name (everything before the first "(")
		// e.g., "md:max-sm" from "md:max-sm(768px)"
		var nameA = lastParenIndexA == -1 ? StripNumbers(a) : a.Substring(0, lastParenIndexA);
		var nameB = lastParenIndexB == -1 ? StripNumbers(b) : b.Substring(0, lastParenIndexB);

		// Compare breakpoint names lexicographically
		var nameCompare = string.CompareOrdinal(nameA, nameB);
		double diff = nameCompare == 0 ? 0 : nameCompare < 0 ? -1 : 1;

		// If names are the same, compare by breakpoint value
		if (diff == 0)
		{
			diff = ascending ? ParseFloat(a) - ParseFloat(b) : ParseFloat(b) - ParseFloat(a);
		}

		// Reached when either string has no numeric prefix. Since a != b here, this never returns
		// 0.
		if (double.IsNaN(diff))
		{
			// If parseFloat returned NaN for either value, fall back to string comparison
			return string.CompareOrdinal(a, b) < 0 ? -1 : 1;
		}

		if (diff < 0)
		{
			return -1;
		}

		return diff > 0 ? 1 : 0;
	}

	private static string StripNumbers(string s)
	{
		var sb = new StringBuilder(s.Length);
		foreach (var c in s)
		{
			if (c is < '0' or > '9' && c != '.')
			{
				sb.Append(c);
			}
		}

		return sb.ToString();
	}

	// --------------------------------------------------- String.prototype shims used by the port
	public static bool StartsWith(this string s, char c) => s.Length > 0 && s[0] == c;

	public static bool EndsWith(this string s, char c) => s.Length > 0 && s[^1] == c;

	public static bool Contains(this string s, char c) => s.IndexOf(c) >= 0;

	// JavaScript's charAt returns "" when out of range; '\0' stands in for it here.
	public static char CharAt(this string s, int i) => i >= 0 && i < s.Length ? s[i] : '\0';

	// String.prototype.slice(start, end) over a character index.
	public static string Slice(this string s, int start, int end)
	{
		var length = s.Length;
		// Negative indexes count from the end, so Slice("abc", -1) is "c". After clamping, start
		// >= end yields "".
		if (start < 0)
		{
			start = Math.Max(0, length + start);
		}

		if (end < 0)
		{
			end = Math.Max(0, length + end);
		}

		if (start > length)
		{
			start = length;
		}

		if (end > length)
		{
			end = length;
		}

		return end > start ? s.Substring(start, end - start) : string.Empty;
	}

	public static string Slice(this string s, int start) => Slice(s, start, s.Length);

	// String.prototype.replaceAll for a literal (non-regex) search string.
	public static string ReplaceAll(this string s, string from, string to)
	{
		return s.Contains(from, StringComparison.Ordinal) ? s.Replace(from, to) : s;
	}

	public static bool EqualsIgnoreCase(string a, string b)
	{
		return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	public static bool IsAsciiDigit(char c) => c is >= '0' and <= '9';

	public static bool IsAsciiLower(char c) => c is >= 'a' and <= 'z';
}
