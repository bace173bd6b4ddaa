/*
 * Splits UTF-16 text into grapheme clusters and word segments. Graphemes are found lazily: each
 * MoveNext asks StringInfo for the length of the next text element. Words are found eagerly:
 * WordBoundaries decodes the text into one word-break class per code point, tests each gap between
 * code points against the UAX #29 rules, and returns the boundary offsets in chars. WordEnumerator
 * then walks consecutive pairs of those offsets and tags each segment with IsWordLike.
 */
using System.Globalization;

namespace JalleDor.Unicode;

/// <summary>A grapheme cluster: its first UTF-16 index and length.</summary>
public readonly record struct GraphemeSegment(int Start, int Length)
{
    /// <summary>
    /// The end is exclusive: Start 3 and Length 2 give End 5.
    /// </summary>
    public int End => Start + Length;
}

/// <summary>A word-break segment (UAX #29); word-like when it holds letters, digits or ideographs.</summary>
public readonly record struct WordSegment(int Start, int End, bool IsWordLike);

/// <summary>Text segmentation: extended grapheme clusters (.NET's UAX #29 support) and word boundaries.</summary>
public static class TextSegmenter
{
    public static GraphemeEnumerator EnumerateGraphemes(ReadOnlySpan<char> text) => new(text);

    /// <summary>
    /// Unlike graphemes, every word boundary is computed here in one pass, before the first
    /// MoveNext.
    /// </summary>
    public static WordEnumerator EnumerateWords(ReadOnlySpan<char> text) => new(text, WordBoundaries(text));

    /// <summary>Word boundaries of <paramref name="text"/>, always starting with 0 and ending with its length.</summary>
    internal static List<int> WordBoundaries(ReadOnlySpan<char> text)
    {
        // starts and cls are parallel lists with one entry per code point, so a surrogate pair is
        // a single entry and the rules never see half of one.
        var starts = new List<int>(text.Length + 1);
        var cls = new List<WordBreakClass>(text.Length);
        for (int i = 0; i < text.Length;)
        {
            // n is the number of chars the code point takes, so i always lands on the start of the
            // next code point.
            int cp = CodePoint.Decode(text, i, out int n);
            starts.Add(i);
            cls.Add(UnicodeData.GetWordBreakClass(cp));
            i += n;
        }
        // A boundary at code point i maps back to the char offset starts[i]. For "ab cd" the
        // classes are ALetter ALetter WSegSpace ALetter ALetter; WB999 breaks at code points 2 and
        // 3, so the result is {0, 2, 3, 5}.
        var result = new List<int> { 0 };
        int m = cls.Count;
        for (int i = 1; i < m; i++)
            if (IsWordBoundary(cls, i))
                result.Add(starts[i]);
        // The end is added only for non-empty text, so empty text yields just {0}, and that gives
        // no segments.
        if (text.Length > 0)
            result.Add(text.Length);
        return result;
    }

    private static bool IsIgnorable(WordBreakClass c) => c is WordBreakClass.Extend or WordBreakClass.Format or WordBreakClass.ZWJ;
    private static bool IsNewline(WordBreakClass c) => c is WordBreakClass.CR or WordBreakClass.LF or WordBreakClass.Newline;
    private static bool IsAHLetter(WordBreakClass c) => c is WordBreakClass.ALetter or WordBreakClass.HebrewLetter;
    private static bool IsMidLetterQ(WordBreakClass c) => c is WordBreakClass.MidLetter or WordBreakClass.MidNumLet or WordBreakClass.SingleQuote;
    private static bool IsMidNumQ(WordBreakClass c) => c is WordBreakClass.MidNum or WordBreakClass.MidNumLet or WordBreakClass.SingleQuote;

    // Effective class before index i (WB4 skips Extend, Format and ZWJ), or Other at the start.
    private static int PrevIndex(List<WordBreakClass> cls, int i)
    {
        // The walk stops at index 0, and it stops where the code point before j is a newline,
        // because WB4 never attaches Extend, Format or ZWJ to CR, LF or Newline. For LF Extend
        // ALetter at i = 2, j stays 1.
        int j = i - 1;
        while (j > 0 && IsIgnorable(cls[j]) && !IsNewline(cls[j - 1])) j--;
        return j;
    }

    /// <summary>
    /// Out-of-range indices read as Other, so a rule that looks past the end sees no letter or
    /// digit.
    /// </summary>
    private static WordBreakClass At(List<WordBreakClass> cls, int i) => i >= 0 && i < cls.Count ? cls[i] : WordBreakClass.Other;

    private static int NextIndex(List<WordBreakClass> cls, int i)
    {
        // May return cls.Count when only ignorables follow; At then turns that into Other.
        int j = i + 1;
        while (j < cls.Count && IsIgnorable(cls[j])) j++;
        return j;
    }

    // Whether there is a word boundary between code points i - 1 and i (UAX #29 rules WB3 to WB999).
    private static bool IsWordBoundary(List<WordBreakClass> cls, int i)
    {
        // raw is the code point right before i, with nothing skipped, because WB3 to WB3d apply
        // before WB4. The later rules use p, pp and nx, which skip ignorables.
        WordBreakClass raw = cls[i - 1], cur = cls[i];
        if (raw == WordBreakClass.CR && cur == WordBreakClass.LF) return false;          // WB3
        if (IsNewline(raw) || IsNewline(cur)) return true;                                  // WB3a, WB3b
        if (raw == WordBreakClass.ZWJ && cur == WordBreakClass.ExtendedPictographic) return false; // WB3c
        if (raw == WordBreakClass.WSegSpace && cur == WordBreakClass.WSegSpace) return false;      // WB3d
        // An Extend, Format or ZWJ never starts a new segment; it stays with what precedes it.
        if (IsIgnorable(cur)) return false;                                                 // WB4
        int pi = PrevIndex(cls, i);
        WordBreakClass p = cls[pi];
        // pp is Other when p is the first code point.
        WordBreakClass pp = pi > 0 ? cls[PrevIndex(cls, pi)] : WordBreakClass.Other;
        // nx is the look-ahead used by WB6, WB7b and WB12, e.g. the letter after the apostrophe in
        // "can't".
        WordBreakClass nx = At(cls, NextIndex(cls, i));
        if (IsAHLetter(p) && IsAHLetter(cur)) return false;                                 // WB5
        if (IsAHLetter(p) && IsMidLetterQ(cur) && IsAHLetter(nx)) return false;             // WB6
        if (IsAHLetter(pp) && IsMidLetterQ(p) && IsAHLetter(cur)) return false;             // WB7
        if (p == WordBreakClass.HebrewLetter && cur == WordBreakClass.SingleQuote) return false; // WB7a
        if (p == WordBreakClass.HebrewLetter && cur == WordBreakClass.DoubleQuote && nx == WordBreakClass.HebrewLetter) return false; // WB7b
        if (pp == WordBreakClass.HebrewLetter && p == WordBreakClass.DoubleQuote && cur == WordBreakClass.HebrewLetter) return false; // WB7c
        if ((p == WordBreakClass.Numeric || IsAHLetter(p)) && cur == WordBreakClass.Numeric) return false; // WB8, WB9
        if (p == WordBreakClass.Numeric && IsAHLetter(cur)) return false;                   // WB10
        if (pp == WordBreakClass.Numeric && IsMidNumQ(p) && cur == WordBreakClass.Numeric) return false; // WB11
        if (p == WordBreakClass.Numeric && IsMidNumQ(cur) && nx == WordBreakClass.Numeric) return false; // WB12
        if (p == WordBreakClass.Katakana && cur == WordBreakClass.Katakana) return false;   // WB13
        if ((IsAHLetter(p) || p is WordBreakClass.Numeric or WordBreakClass.Katakana or WordBreakClass.ExtendNumLet) &&
            cur == WordBreakClass.ExtendNumLet) return false;                               // WB13a
        if (p == WordBreakClass.ExtendNumLet && (IsAHLetter(cur) || cur is WordBreakClass.Numeric or WordBreakClass.Katakana)) return false; // WB13b
        if (p == WordBreakClass.RegionalIndicator && cur == WordBreakClass.RegionalIndicator) // WB15, WB16
        {
            // The count covers the run of regional indicators ending at p. For three in a row, the
            // gap at 1 counts one (odd, so no break) and the gap at 2 counts two (even, so a
            // break), which keeps them in pairs.
            int count = 0;
            for (int j = pi; j >= 0 && cls[j] == WordBreakClass.RegionalIndicator; j = j > 0 ? PrevIndex(cls, j) : -1) count++;
            return count % 2 == 0;
        }
        return true;                                                                        // WB999
    }

    /// <summary>
    /// True as soon as one code point has a letter, digit, Katakana or connector word-break class,
    /// or failing that a letter or number general category. A segment of only spaces or punctuation
    /// is false.
    /// </summary>
    internal static bool IsWordLike(ReadOnlySpan<char> segment)
    {
        for (int i = 0; i < segment.Length;)
        {
            int cp = CodePoint.Decode(segment, i, out int n);
            i += n;
            WordBreakClass c = UnicodeData.GetWordBreakClass(cp);
            if (IsAHLetter(c) || c is WordBreakClass.Numeric or WordBreakClass.Katakana or WordBreakClass.ExtendNumLet)
                return true;
            GeneralCategory gc = UnicodeData.GetGeneralCategory(cp);
            // This relies on the order of GeneralCategory values and counts every category at or
            // before OtherLetter as a letter.
            if (gc <= GeneralCategory.OtherLetter || gc is GeneralCategory.DecimalDigit or GeneralCategory.LetterNumber)
                return true;
        }
        return false;
    }
}

/// <summary>Enumerates extended grapheme clusters.</summary>
public ref struct GraphemeEnumerator
{
    private readonly ReadOnlySpan<char> _text;
    private int _next;

    /// <summary>
    /// Current is default until the first successful MoveNext.
    /// </summary>
    public GraphemeEnumerator(ReadOnlySpan<char> text) { _text = text; _next = 0; Current = default; }

    public GraphemeSegment Current { get; private set; }

    public bool MoveNext()
    {
        if (_next >= _text.Length) return false;
        // The slice starts at _next and runs to the end, so the length is measured from the
        // current cluster start.
        int len = StringInfo.GetNextTextElementLength(_text.Slice(_next));
        // Forces progress of at least one char, so the loop always ends.
        if (len <= 0) len = 1;
        Current = new GraphemeSegment(_next, len);
        _next += len;
        return true;
    }

    /// <summary>
    /// Returning the struct itself lets a foreach loop run over the enumerator directly.
    /// </summary>
    public GraphemeEnumerator GetEnumerator() => this;
}

/// <summary>Enumerates UAX #29 word segments.</summary>
public ref struct WordEnumerator
{
    private readonly ReadOnlySpan<char> _text;
    private readonly List<int> _bounds;
    private int _index;

    /// <summary>
    /// bounds comes from WordBoundaries: ascending char offsets that start at 0 and end at the text
    /// length.
    /// </summary>
    internal WordEnumerator(ReadOnlySpan<char> text, List<int> bounds) { _text = text; _bounds = bounds; _index = 0; Current = default; }

    public WordSegment Current { get; private set; }

    public bool MoveNext()
    {
        // Each segment needs a pair of bounds, so {0} from empty text yields nothing.
        if (_index + 1 >= _bounds.Count) return false;
        // The pre-increment moves _index onto e, so the next call starts where this segment ended.
        int s = _bounds[_index], e = _bounds[++_index];
        Current = new WordSegment(s, e, TextSegmenter.IsWordLike(_text.Slice(s, e - s)));
        return true;
    }

    public WordEnumerator GetEnumerator() => this;
}
