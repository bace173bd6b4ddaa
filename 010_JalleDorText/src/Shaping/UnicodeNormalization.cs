using System.Text;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Unicode normalization and Hangul syllable decomposition/composition.
/// Delegates to string.Normalize().
/// </summary>
public static class UnicodeNormalization
{
	private const int HangulSBase = 0xAC00;
	private const int HangulLBase = 0x1100;
	private const int HangulVBase = 0x1161;
	private const int HangulTBase = 0x11A7;
	private const int HangulLCount = 19;
	private const int HangulVCount = 21;
	private const int HangulTCount = 28;
	private const int HangulNCount = HangulVCount * HangulTCount;
	private const int HangulSCount = HangulLCount * HangulNCount;

	/// <summary>
	/// Converts the given text into one of the Unicode normalization forms.
	/// </summary>
	public static string Normalize(string text, NormalizationForm form)
	{
		if (text is null)
			throw new ArgumentNullException(nameof(text));

		return text.Normalize(form);
	}

	/// <summary>
	/// NFD: canonical decomposition.
	/// </summary>
	public static string DecomposeNfd(string text)
	{
		if (text is null)
			throw new ArgumentNullException(nameof(text));

		return text.Normalize(NormalizationForm.FormD);
	}

	/// <summary>
	/// NFC: canonical decomposition followed by canonical composition.
	/// </summary>
	public static string ComposeNfc(string text)
	{
		if (text is null)
			throw new ArgumentNullException(nameof(text));

		return text.Normalize(NormalizationForm.FormC);
	}

	/// <summary>
	/// Decomposes a Hangul syllable into its constituent jamo.
	/// </summary>
	/// <returns>True if the code point is a Hangul syllable; false otherwise.</returns>
	public static bool TryDecomposeHangul(int codePoint, out int l, out int v, out int t)
	{
		// The unsigned cast folds the below-0xAC00 case into one range check. Example: U+AC01
		// gives s = 1, so l = 0x1100, v = 0x1161 and t = 0x11A8. t is 0 when the syllable has no
		// trailing jamo.
		int s = codePoint - HangulSBase;
		if ((uint)s >= HangulSCount)
		{
			l = v = t = 0;
			return false;
		}

		l = HangulLBase + s / HangulNCount;
		v = HangulVBase + (s % HangulNCount) / HangulTCount;
		int ti = s % HangulTCount;
		t = ti > 0 ? HangulTBase + ti : 0;

		return true;
	}

	/// <summary>
	/// Composes a Hangul pair: L+V or LV+T. For other pairs, use
	/// ComposeNfc.
	/// </summary>
	public static bool TryComposeHangul(int first, int second, out int composed)
	{
		// L + V → LV
		int li = first - HangulLBase;
		int vi = second - HangulVBase;
		if ((uint)li < HangulLCount && (uint)vi < HangulVCount)
		{
			// Example: 0x1100 with 0x1161 gives 0xAC00, and 0xAC00 with 0x11A8 then gives 0xAC01
			// through the branch below.
			composed = HangulSBase + (li * HangulVCount + vi) * HangulTCount;
			return true;
		}

		// LV + T → LVT
		int si = first - HangulSBase;
		int ti = second - HangulTBase;
		// Only LV syllables (index a multiple of 28) take a trailing jamo. ti = 0 is the
		// no-trailer slot, so 0x11A7 itself is refused.
		if ((uint)si < HangulSCount && si % HangulTCount == 0 && ti > 0 && ti < HangulTCount)
		{
			composed = first + ti;
			return true;
		}

		composed = 0;
		return false;
	}

	/// <summary>
	/// Writes the canonical decomposition of a single code point into
	/// <paramref name="destination"/>. Returns <see langword="false"/> if
	/// <paramref name="count"/> > <paramref name="destination"/>.<see cref="Span{T}.Length"/>.
	/// </summary>
	public static bool TryDecompose(int codePoint, Span<int> destination, out int count)
	{
		if (TryDecomposeHangul(codePoint, out int l, out int v, out int t))
		{
			count = t != 0 ? 3 : 2;
			if (destination.Length < count)
				return false;
			destination[0] = l;
			destination[1] = v;
			if (t != 0)
				destination[2] = t;
			return true;
		}

		// Values above 0x10FFFF, negative values and lone surrogates are refused here, before
		// char.ConvertFromUtf32, which throws on them.
		if ((uint)codePoint > 0x10FFFF || (uint)(codePoint - 0xD800) <= (0xDFFF - 0xD800))
		{
			count = 0;
			return false;
		}

		string src = char.ConvertFromUtf32(codePoint);
		string nfd = src.Normalize(NormalizationForm.FormD);
		// An unchanged result means the code point has no canonical decomposition.
		if (nfd == src)
		{
			count = 0;
			return false;
		}

		count = 0;
		for (int i = 0; i < nfd.Length;)
		{
			int cp = char.ConvertToUtf32(nfd, i);
			i += cp > 0xFFFF ? 2 : 1;
			if (count < destination.Length)
				destination[count] = cp;
			count++;
		}

		// When the span is too short, count still reports the full length, so the caller can retry
		// with a larger buffer.
		return count <= destination.Length && count > 0;
	}
}
