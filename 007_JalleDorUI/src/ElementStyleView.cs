/*
 * Turns HTML presentational attributes into inline CSS declaration text, or null when nothing
 * applies. The table tags' width and height attributes go through ParseDimension, giving px or %
 * values. On ol and li, the start, reversed and value attributes become counter-reset or
 * counter-set on list-item, with numbers read by ParseHtmlInteger.
 */
namespace JalleDor.UI;

internal static class ElementStyleView {
	internal static bool IsTableHintTag(string tag) {
		return
			tag.Equals("table", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("td", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("th", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("col", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("colgroup", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("tr", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("thead", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("tbody", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("tfoot", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// table, td and th take width and height, col and colgroup take width only, and tr, thead,
	/// tbody and tfoot take height only. For example, td with width="50%" and height="0" yields
	/// "width:50%", since zero is dropped for the first group.
	/// </summary>
	internal static string? TableHintText(Element e) {
		string tag = e.Tag;
		bool isCell = tag.Equals("table", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("td", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("th", StringComparison.OrdinalIgnoreCase);
		bool isColumn = tag.Equals("col", StringComparison.OrdinalIgnoreCase) ||
			tag.Equals("colgroup", StringComparison.OrdinalIgnoreCase);
		bool isRow = !isCell && !isColumn && IsTableHintTag(tag);
		if (!isCell && !isColumn && !isRow)
			return null;
		string? width = isCell || isColumn ? ParseDimension(e.GetAttribute("width"), isCell) : null;
		string? height = isCell || isRow ? ParseDimension(e.GetAttribute("height"), isCell) : null;
		if (width is null && height is null)
			return null;
		return width is null ? "height:" + height
			: height is null ? "width:" + width
			: "width:" + width + ";height:" + height;
	}

	/// <summary>
	/// Reads leading digits after whitespace and ignores trailing text except a '%' right after the
	/// number. For example, "12.5abc" gives "12.5px", "40%" gives "40%" and "abc" gives null. The
	/// result is capped at 10,000,000 and printed with at most four decimals.
	/// </summary>
	internal static string? ParseDimension(string? s, bool ignoreZero) {
		if (s is null) return null;
		int i = 0;
		while (i < s.Length && s[i] is '\t' or '\n' or '\f' or '\r' or ' ')
			i++;
		int digitsStart = i;
		while (i < s.Length && s[i] is >= '0' and <= '9')
			i++;
		if (i == digitsStart)
			return null;
		// The dot is consumed only when a digit follows, so "3." yields "3px".
		if (i < s.Length && s[i] == '.') {
			int fractionEnd = i + 1;
			while (fractionEnd < s.Length && s[fractionEnd] is >= '0' and <= '9')
				fractionEnd++;
			if (fractionEnd > i + 1)
				i = fractionEnd;
		}
		if (!double.TryParse(s[digitsStart..i], System.Globalization.NumberStyles.Float,
			System.Globalization.CultureInfo.InvariantCulture, out double value) ||
			double.IsInfinity(value))
			return null;
		if (ignoreZero && value == 0d)
			return null;
		value = Math.Min(value, 10_000_000d);
		string text = value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
		return i < s.Length && s[i] == '%' ? text + "%" : text + "px";
	}

	/// <summary>
	/// Clamp keeps counter values in int range; the ±1 is done in long so it cannot overflow. A
	/// non-reversed ol with start="5" resets to 4, so the first item's increment shows 5. A
	/// reversed ol resets to start+1, and without start it leaves the value to reversed().
	/// </summary>
	internal static string? ListHintText(Element e) {
		static string Clamp(long x) => Math.Max(int.MinValue, Math.Min(int.MaxValue, x))
			.ToString(System.Globalization.CultureInfo.InvariantCulture);
		string tag = e.Tag;
		if (string.Equals(tag, "ol", StringComparison.OrdinalIgnoreCase)) {
			bool reversed = e.GetAttribute("reversed") is not null;
			long? start = ParseHtmlInteger(e.GetAttribute("start"));
			if (reversed)
				return start is { } sv ? "counter-reset:reversed(list-item) " + Clamp(sv + 1L) : "counter-reset:reversed(list-item)";
			return start is { } spv ? "counter-reset:list-item " + Clamp(spv - 1L) : null;
		}
		if (string.Equals(tag, "li", StringComparison.OrdinalIgnoreCase) &&
			ParseHtmlInteger(e.GetAttribute("value")) is { } vv)
			return "counter-set:list-item " + Clamp(vv);
		return null;
	}

	/// <summary>
	/// Reads optional whitespace, a sign and digits, ignoring any trailing text. Once the value
	/// reaches 1,099,511,627,776 further digits are skipped instead of added, so the long cannot
	/// overflow on long digit strings.
	/// </summary>
	private static long? ParseHtmlInteger(string? s) {
		if (s is null) return null;
		int i = 0;
		while (i < s.Length && s[i] is '\t' or '\n' or '\f' or '\r' or ' ') i++;
		bool negative = false;
		if (i < s.Length && (s[i] == '+' || s[i] == '-')) {
			negative = s[i] == '-';
			i++;
		}
		if (i >= s.Length || s[i] is not (>= '0' and <= '9'))
			return null;
		long value = 0;
		while (i < s.Length && s[i] is >= '0' and <= '9') {
			if (value < 1_099_511_627_776L)
				value = value * 10 + (s[i] - '0');
			i++;
		}
		return negative ? -value : value;
	}
}
