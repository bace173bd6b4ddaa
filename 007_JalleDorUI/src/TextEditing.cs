using System;
using System.Linq;
using System.Text;
using System.Globalization;

namespace JalleDor.UI;

/// <summary>
/// Pure UTF-16 string helpers shared by the text editors.
/// </summary>
internal static class TextEditing
{
	private enum CharClass : byte
	{ Space, Word, Ideograph, Punct }

	// Bounds on how far the cluster walkers look before giving up. Every extender class is far
	// shorter than this in practice; the cap turns any malformed input (an unterminated
	// regional-indicator run, a pathological sequence) from a whole-document backward scan into
	// a bounded one.
	private const int MaxClusterLookback = 64;

	public const char PasswordBullet = '•';

	private const int ZeroWidthJoiner = 0x200D;

	/// <summary>
	/// Nearest scalar-value boundary at or before <paramref name="offset"/>: never inside a
	/// surrogate pair, which a UTF-16 index is otherwise free to land in.
	/// </summary>
	public static int Snap(string s, int offset)
	{
		// Out-of-range offsets clamp to 0 and s.Length.
		if (offset <= 0)
			return 0;
		if (offset >= s.Length)
			return s.Length;

		// Example: in "a" followed by one surrogate-pair emoji, offset 2 lies between the halves
		// and snaps back to 1.
		if (char.IsLowSurrogate(s[offset]) && char.IsHighSurrogate(s[offset - 1]))
			offset--;

		return offset;
	}

	/// <summary>Reads the scalar value starting at <paramref name="i"/>.</summary>
	private static int CodePointAt(string s, int i, out int size)
	{
		char c = s[i];

		// A lone surrogate is returned as its own one-unit value, so malformed text still
		// advances.
		if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
		{
			size = 2;
			return char.ConvertToUtf32(c, s[i + 1]);
		}

		size = 1;
		return c;
	}

	/// <summary>Reads the scalar value ending just before <paramref name="i"/>.</summary>
	private static int CodePointBefore(string s, int i, out int size)
	{
		char c = s[i - 1];

		if (char.IsLowSurrogate(c) && i >= 2 && char.IsHighSurrogate(s[i - 2]))
		{
			size = 2;
			return char.ConvertToUtf32(s[i - 2], c);
		}

		size = 1;
		return c;
	}

	/// <summary>
	/// Supplementary scalars go through the string overload, since a single char cannot hold them.
	/// </summary>
	private static UnicodeCategory Category(int cp) =>
		cp < 0x10000
			? CharUnicodeInfo.GetUnicodeCategory((char)cp)
			: CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(cp), 0);

	/// <summary>Whether folding the scalar onto its predecessor forms one user-perceived character.</summary>
	private static bool IsExtend(int cp)
	{
		if (cp >= 0x1F3FB && cp <= 0x1F3FF)    // skin-tone modifiers
			return true;
		if (cp >= 0xE0020 && cp <= 0xE007F)    // tag characters
			return true;
		if (cp >= 0xFE00 && cp <= 0xFE0F)      // variation selectors
			return true;
		if (cp == 0x200C)                      // ZWNJ
			return true;

		// Combining marks start at U+0300, so lower scalars skip the category lookup.
		if (cp < 0x0300)
			return false;

		var c = Category(cp);
		return c == UnicodeCategory.NonSpacingMark ||
		       c == UnicodeCategory.SpacingCombiningMark ||
		       c == UnicodeCategory.EnclosingMark;
	}

	private static bool IsRegionalIndicator(int cp) => cp >= 0x1F1E6 && cp <= 0x1F1FF;

	/// <summary>
	/// Start of the extended grapheme cluster following <paramref name="offset"/>.
	/// UAX #29: composing scalars stay with their base, CRLF is one cluster, an emoji and
	/// its modifier are one cluster, ZWJ sequences bind, and flags break into pairs.
	/// </summary>
	public static int NextGrapheme(string s, int offset)
	{
		offset = Snap(s, offset);
		if (offset >= s.Length)
			return s.Length;

		// Line breaks are handled before the extender loop, so marks never attach to a CR or LF.
		if (s[offset] == '\r')
			return offset + 1 < s.Length && s[offset + 1] == '\n' ? offset + 2 : offset + 1;
		if (s[offset] == '\n')
			return offset + 1;

		int i = offset;
		int cp = CodePointAt(s, i, out int size);
		i += size;

		// Two regional indicators are one flag.
		if (IsRegionalIndicator(cp) && i < s.Length &&
		    IsRegionalIndicator(CodePointAt(s, i, out _)))
			i += 2;

		// Extenders and ZWJ joins may follow the base or flag; the loop stops at the first scalar
		// that is neither. Regional indicators are supplementary, so the fixed two-unit step for a
		// flag's second half is exact.
		while (i < s.Length)
		{
			cp = CodePointAt(s, i, out size);

			if (IsExtend(cp))
			{
				i += size;
				continue;
			}

			// ZWJ binds the next scalar into the same cluster; keep consuming from there.
			if (cp == ZeroWidthJoiner)
			{
				i += size;
				// A control after a ZWJ is not joined, so a trailing ZWJ before a line break ends
				// the cluster there.
				if (i < s.Length && !char.IsControl(s[i]))
				{
					CodePointAt(s, i, out size);
					i += size;
				}
				continue;
			}

			break;
		}

		return i;
	}

	/// <summary>
	/// Start of the extended grapheme cluster preceding <paramref name="offset"/>.
	/// Walks backward in bounded steps rather than rescanning the whole document.
	/// </summary>
	public static int PreviousGrapheme(string s, int offset)
	{
		offset = Snap(s, offset);
		if (offset <= 0)
			return 0;

		if (s[offset - 1] == '\n')
			return offset >= 2 && s[offset - 2] == '\r' ? offset - 2 : offset - 1;

		int i = offset;
		int cp = CodePointBefore(s, i, out int size);
		i -= size;

		// steps bounds this backward walk at MaxClusterLookback scalars.
		int steps = 0;
		while (i > 0 && steps++ < MaxClusterLookback)
		{
			// cp is the scalar just before i; extenders and joiners pull the cluster start back
			// one more scalar.
			if (IsExtend(cp) || cp == ZeroWidthJoiner)
			{
				cp = CodePointBefore(s, i, out size);
				i -= size;
				continue;
			}

			// Joining through a ZWJ: <base ZWJ scalar>
			if (i > 0 && s[i - 1] == ZeroWidthJoiner && i >= 2)
			{
				// Steps over the one-unit ZWJ, then over the scalar before it, which the join
				// binds to this one.
				i -= 1;
				cp = CodePointBefore(s, i, out size);
				i -= size;
				continue;
			}

			break;
		}

		if (IsRegionalIndicator(cp))
		{
			// Count the preceding run's length; an odd run means this cluster is the second half.
			int run = 0;
			int j = i;
			while (j >= 2 && run < MaxClusterLookback &&
			       IsRegionalIndicator(CodePointBefore(s, j, out int sz)))
			{
				j -= sz;
				run++;
			}

			// Flags pair from the start of the run. With four indicators, three precede the last,
			// the run is odd, and the cluster starts two units earlier; with three, the last
			// stands alone.
			if (run % 2 == 1)
				i -= 2;
		}

		return i;
	}

	private static CharClass Classify(int cp)
	{
		// ASCII is classified by hand to skip the category lookup.
		if (cp < 0x80)
		{
			if (cp == ' ' || cp == '\t' || cp == '\n' || cp == '\r')
				return CharClass.Space;
			if ((cp >= 'a' && cp <= 'z') || (cp >= 'A' && cp <= 'Z') ||
			    (cp >= '0' && cp <= '9') || cp == '_')
				return CharClass.Word;
			return CharClass.Punct;
		}

		// Kana, kanji, and Hangul are scripts where an untokenized run is legitimately a single
		// word; everything else that isn't a word letter is punctuation or space.
		if ((cp >= 0x3040 && cp <= 0x30FF) ||   // kana
		    (cp >= 0x3400 && cp <= 0x9FFF) ||   // CJK extension A + unified
		    (cp >= 0xAC00 && cp <= 0xD7AF) ||   // Hangul syllables
		    (cp >= 0xF900 && cp <= 0xFAFF) ||   // CJK compatibility
		    (cp >= 0x20000 && cp <= 0x3FFFF))   // supplementary planes
			return CharClass.Ideograph;

		switch (Category(cp))
		{
			case UnicodeCategory.SpaceSeparator:
			case UnicodeCategory.LineSeparator:
			case UnicodeCategory.ParagraphSeparator:
				return CharClass.Space;

			case UnicodeCategory.LowercaseLetter:
			case UnicodeCategory.UppercaseLetter:
			case UnicodeCategory.TitlecaseLetter:
			case UnicodeCategory.ModifierLetter:
			case UnicodeCategory.OtherLetter:
			// Combining marks count as word characters so accented letters do not split a word.
			case UnicodeCategory.NonSpacingMark:
			case UnicodeCategory.SpacingCombiningMark:
			case UnicodeCategory.EnclosingMark:
			case UnicodeCategory.DecimalDigitNumber:
			case UnicodeCategory.LetterNumber:
			case UnicodeCategory.OtherNumber:
			case UnicodeCategory.ConnectorPunctuation:
				return CharClass.Word;

			default:
				return CharClass.Punct;
		}
	}

	/// <summary>End of the word or punctuation run following <paramref name="offset"/>.</summary>
	public static int NextWordEnd(string s, int offset)
	{
		// Example: in "foo, bar", offset 0 gives 3, offset 3 gives 4, and offset 4 skips the space
		// and gives 8.
		offset = Snap(s, offset);

		// Skip whitespace forward first.
		while (offset < s.Length && Classify(CodePointAt(s, offset, out _)) == CharClass.Space)
			offset = NextGrapheme(s, offset);

		if (offset >= s.Length)
			return s.Length;

		// A run's class comes from the first scalar of each grapheme; marks after it ride along
		// with NextGrapheme.
		var cls = Classify(CodePointAt(s, offset, out _));
		offset = NextGrapheme(s, offset);

		// Ideographs have no inter-word spaces; consume one character only, otherwise the whole
		// untokenized run collapses into a single logical word.
		if (cls == CharClass.Ideograph)
			return offset;

		while (offset < s.Length && Classify(CodePointAt(s, offset, out _)) == cls)
			offset = NextGrapheme(s, offset);

		return offset;
	}

	/// <summary>Start of the word or punctuation run preceding <paramref name="offset"/>.</summary>
	public static int PreviousWordStart(string s, int offset)
	{
		// Example: in "foo, bar", offset 8 gives 5, and offset 5 skips the space and gives 3.
		offset = Snap(s, offset);

		// Skip whitespace backward first.
		while (offset > 0 && Classify(CodePointBefore(s, offset, out _)) == CharClass.Space)
			offset = PreviousGrapheme(s, offset);

		if (offset <= 0)
			return 0;

		var cls = Classify(CodePointBefore(s, offset, out _));
		offset = PreviousGrapheme(s, offset);

		if (cls == CharClass.Ideograph)
			return offset;

		while (offset > 0 && Classify(CodePointBefore(s, offset, out _)) == cls)
			offset = PreviousGrapheme(s, offset);

		return offset;
	}

	/// <summary>The word (or ideograph) run containing <paramref name="offset"/>.</summary>
	public static (int Index, int End) WordAt(string s, int offset)
	{
		offset = Snap(s, offset);
		if (s.Length == 0)
			return (0, 0);

		// An offset at the end selects the run holding the last grapheme.
		if (offset >= s.Length)
			offset = PreviousGrapheme(s, s.Length);

		// Space and punctuation runs are returned as well, so selecting on a gap takes the whole
		// gap.
		var cls = Classify(CodePointAt(s, offset, out _));
		int end = NextGrapheme(s, offset);
		int start = offset;

		// Each ideograph is its own logical word, tap-to-grab one at a time.
		if (cls == CharClass.Ideograph)
			return (start, end);

		// guard caps the backward walk at 1,048,576 graphemes.
		int guard = 0;
		while (start > 0 && guard++ < 1 << 20 &&
		       Classify(CodePointBefore(s, start, out _)) == cls)
			start = PreviousGrapheme(s, start);

		while (end < s.Length && Classify(CodePointAt(s, end, out _)) == cls)
			end = NextGrapheme(s, end);

		return (start, end);
	}

	/// <summary>
	/// Strips the characters single-line inputs must never hold – line breaks, C0 controls
	/// other than tab, DEL, and lone surrogates – keeping each well-formed surrogate pair whole.
	/// </summary>
	public static string SanitizeSingleLine(string text)
	{
		if (string.IsNullOrEmpty(text))
			return "";

		int i = 0;
		while (i < text.Length && !Drop(text, i))
			i++;

		// Fast path: nothing to drop, no allocation or rebuild.
		if (i == text.Length)
			return text;

		// Units before i are already known to be kept and are copied in one call.
		var sb = new StringBuilder(text.Length);
		sb.Append(text, 0, i);

		for (; i < text.Length; i++)
		{
			// Drop looks at neighbours in the original string; both halves of a well-formed pair
			// pass, so the pair stays adjacent.
			if (!Drop(text, i))
				sb.Append(text[i]);
		}

		return sb.ToString();
	}

	/// <summary>
	/// Normalizes line breaks to <c>\n</c> and strips invalid surrogates and the control set,
	/// keeping each well-formed surrogate pair whole.
	/// </summary>
	public static string SanitizeMultiline(string text)
	{
		if (string.IsNullOrEmpty(text))
			return "";

		int i = 0;
		// LF passes even though Drop rejects it as a control; CR does not, so any CR forces a
		// rebuild.
		while (i < text.Length && (text[i] == '\n' || !Drop(text, i)))
			i++;

		// Fast path: already clean.
		if (i == text.Length)
			return text;

		var sb = new StringBuilder(text.Length);
		sb.Append(text, 0, i);

		for (; i < text.Length; i++)
		{
			char c = text[i];

			if (c == '\r')
			{
				// CRLF becomes one LF and a lone CR becomes LF too. Example: "a\r\nb\rc" gives
				// "a\nb\nc".
				if (i + 1 < text.Length && text[i + 1] == '\n')
					i++;

				sb.Append('\n');
			}
			else if (c == '\n' || !Drop(text, i))
			{
				sb.Append(c);
			}
		}

		return sb.ToString();
	}

	/// <summary>Whether the unit at <paramref name="i"/> is one a text field must drop.</summary>
	private static bool Drop(string s, int i)
	{
		char c = s[i];

		// Tab is the one C0 control kept.
		if (c < 0x20 && c != '\t')
			return true;

		if (c == 0x7F)
			return true;

		// A high surrogate survives only with a low surrogate right after it.
		if (char.IsHighSurrogate(c))
			return i + 1 >= s.Length || !char.IsLowSurrogate(s[i + 1]);

		// A low surrogate is orphaned unless a high surrogate precedes it.
		return char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(s[i - 1]));
	}

	/// <summary>One bullet per scalar, so the mask's width matches what's stored.</summary>
	public static string Mask(string s)
	{
		int n = 0;
		for (int i = 0; i < s.Length; i++)
		{
			// A low surrogate completing a pair adds nothing; a lone one counts as its own scalar.
			// Example: "a" plus one emoji is three units and two bullets.
			if (!char.IsLowSurrogate(s[i]) || i <= 0 || !char.IsHighSurrogate(s[i - 1]))
				n++;
		}

		return new string(PasswordBullet, n);
	}

	/// <summary>Converts a document offset to a display offset.</summary>
	public static int ToDisplay(string document, int offset, bool password)
	{
		offset = Snap(document, offset);
		if (!password)
			return offset;

		int d = 0;
		// Counts scalars before offset the same way Mask does, so the caret lines up with the
		// bullets.
		for (int i = 0; i < offset; i++)
		{
			if (!char.IsLowSurrogate(document[i]) || i <= 0 || !char.IsHighSurrogate(document[i - 1]))
				d++;
		}

		return d;
	}

	/// <summary>Converts a display offset back to a document offset.</summary>
	public static int FromDisplay(string document, int displayOffset, bool password)
	{
		if (!password)
			return Snap(document, displayOffset);

		int i = 0;
		int d = 0;
		// A display offset past the last bullet clamps to document.Length; zero or less gives 0.
		while (i < document.Length && d < displayOffset)
		{
			i += char.IsHighSurrogate(document[i]) && i + 1 < document.Length && char.IsLowSurrogate(document[i + 1])
				? 2
				: 1;
			d++;
		}

		return i;
	}
}
