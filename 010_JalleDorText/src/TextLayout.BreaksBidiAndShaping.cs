/*
 * Turns the text into the data that line layout works from: break opportunities per grapheme, bidi
 * embedding levels per UTF-16 unit, items of one style, level, script and face, and the shaped
 * pieces and per-grapheme units. ComputeBreaks and ResolveBidi read the text and style, and
 * Itemize uses the levels and font fallback. BuildPiecesAndUnits then shapes each item word by
 * word and spreads glyph advances over graphemes. TryPopulateFastSingleAscii skips all of this for
 * plain single-style ASCII, building units straight from a per-face table.
 */
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;
using JalleDor.Text.OpenType.Layout;
using JalleDor.Unicode;
using System;
using System.Collections.Generic;

namespace JalleDor.Text;

// Build steps of the general pipeline: line-break opportunities (UAX #14), bidi levels (UAX #9),
// itemizing into runs of one style, level, script and face, shaping into pieces and units, and the
// single-run ASCII fast path.
public sealed partial class TextLayout
{
    /// <summary>
    /// One byte per grapheme holds the break after it. The zero value, BreakNone, is the default
    /// for unwritten entries.
    /// </summary>
    private const byte BreakNone = 0, BreakAllowed = 1, BreakMandatory = 2;

    // ------------------------------------------------------------------ //
    // Line breaking

    /// <summary>
    /// Break opportunities after each grapheme: <see cref="BreakAllowed"/>, <see cref="BreakMandatory"/>
    /// or none. Breaks inside a grapheme are dropped.
    /// </summary>
    private ReadOnlySpan<byte> ComputeBreaks(ReadOnlySpan<int> graphemes, Span<CharFlags> flags, BuildScratch scratch)
    {
        ReadOnlySpan<char> text = TextSpanOf(_text);
        int n = text.Length;
        // Break value before each UTF-16 index (only code point starts are written).
        Span<byte> raw = BuildScratch.Take(ref scratch.RawBreaks, n + 1);
        // The graphemes array holds boundaries and ends with the text length, so [0,1,3,4]
        // describes 3 graphemes.
        int graphemeCount = Math.Max(0, graphemes.Length - 1);
        Span<byte> result = BuildScratch.Take(ref scratch.Breaks, graphemeCount);
        // Empty text yields an empty result, and neither raw nor any rule is touched.
        if (n == 0)
            return result;

        // Anywhere allows a break before every UTF-16 index except 0. MarkMandatory then
        // overwrites the hard breaks and clears the break between CR and LF.
        if (_style.LineBreak == LineBreakStrictness.Anywhere)
        {
            for (int i = 1; i < n; i++) raw[i] = BreakAllowed;
            MarkMandatory(text, raw);
        }
        else
        {
            LineBreakPairs(text, flags, raw);
        }

        // The break after grapheme g is read at the start of grapheme g+1. Example: for "a\n" with
        // boundaries [0,1,2], result[0] is raw[1], and result[1] starts as none and is then set to
        // mandatory by the check below.
        for (int g = 0; g + 1 < graphemes.Length; g++)
        {
            int end = graphemes[g + 1];
            result[g] = end < n ? raw[end] : BreakNone;
        }
        // A hard break ending the text still ends its line.
        if (graphemeCount > 0 && IsHardBreakChar(CodePoint.DecodeBefore(text, n, out _)))
            result[graphemeCount - 1] = BreakMandatory;
        return result;
    }

    /// <summary>
    /// Marks hard breaks after BK, LF, NL and a lone CR. Between CR and a following LF it writes
    /// none, so the pair breaks only after the LF.
    /// </summary>
    private static void MarkMandatory(ReadOnlySpan<char> text, Span<byte> raw)
    {
        for (int i = 0; i < text.Length; i++)
        {
            LineBreakClass c = UnicodeData.GetLineBreakClass(text[i]);
            if (c is LineBreakClass.MandatoryBreak or LineBreakClass.LineFeed or LineBreakClass.NextLine ||
                c == LineBreakClass.CarriageReturn && (i + 1 >= text.Length || text[i + 1] != '\n'))
            {
                if (i + 1 < raw.Length) raw[i + 1] = BreakMandatory;
            }
            else if (c == LineBreakClass.CarriageReturn && i + 1 < raw.Length)
                raw[i + 1] = BreakNone;
        }
    }

    /// <summary>Resolved line-break class of a code point (rules LB1 and the CSS word-break and strictness options).</summary>
    private LineBreakClass ResolveBreakClass(int cp, CharFlags flag)
    {
        // Placeholders break like ideographs on both sides, and removed characters behave like
        // spaces.
        if ((flag & CharFlags.Placeholder) != 0)
            return LineBreakClass.Ideographic;
        if ((flag & CharFlags.Removed) != 0)
            return LineBreakClass.Space;
        LineBreakClass c = UnicodeData.GetLineBreakClass(cp);
        switch (c)
        {
            // Ambiguous, surrogate and unknown classes are resolved to alphabetic, per LB1.
            case LineBreakClass.Ambiguous:
            case LineBreakClass.Surrogate:
            case LineBreakClass.Unknown:
                c = LineBreakClass.Alphabetic;
                break;
            // Complex-context letters become alphabetic and their marks become combining, so text
            // in those scripts breaks only at spaces or punctuation.
            case LineBreakClass.ComplexContext:
                GeneralCategory gc = UnicodeData.GetGeneralCategory(cp);
                c = gc is GeneralCategory.NonSpacingMark or GeneralCategory.SpacingCombiningMark
                    ? LineBreakClass.CombiningMark : LineBreakClass.Alphabetic;
                break;
            // A conditional Japanese starter refuses to start a line only under Strict.
            case LineBreakClass.ConditionalJapaneseStarter:
                c = _style.LineBreak == LineBreakStrictness.Strict ? LineBreakClass.Nonstarter : LineBreakClass.Ideographic;
                break;
        }
        // Loose turns nonstarters into ideographs, so a line may begin with them.
        if (_style.LineBreak == LineBreakStrictness.Loose && c == LineBreakClass.Nonstarter)
            c = LineBreakClass.Ideographic;
        // BreakAll makes letters and digits break like ideographs, so a break falls between any
        // two. KeepAll makes ideographs and Hangul alphabetic, so runs of them stay joined under
        // LB28.
        switch (_style.WordBreak)
        {
            case WordBreak.BreakAll when c is LineBreakClass.Alphabetic or LineBreakClass.HebrewLetter or LineBreakClass.Numeric:
                c = LineBreakClass.Ideographic;
                break;
            case WordBreak.KeepAll when c is LineBreakClass.Ideographic or LineBreakClass.H2 or LineBreakClass.H3
                or LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.JT:
                c = LineBreakClass.Alphabetic;
                break;
        }
        return c;
    }

    /// <summary>UAX #14 rules LB4 to LB31 over the text, writing the break before each code point into <paramref name="raw"/>.</summary>
    private void LineBreakPairs(ReadOnlySpan<char> text, Span<CharFlags> flags, Span<byte> raw)
    {
        // A single left-to-right pass writes raw[i] for every code point except the first, which
        // never gets a break before it. The lookahead class next feeds the LB25 rule that needs
        // the code point after the current one.
        int n = text.Length;
        var state = new BreakState { PrevPrev = LineBreakClass.Unknown };
        bool first = true;
        // Each class is resolved one code point ahead and handed forward as cur, so every code
        // point is classified once.
        LineBreakClass next = n > 0 ? ResolveBreakClass(CodePoint.Decode(text, 0, out _), flags[0]) : default;
        for (int i = 0; i < n;)
        {
            int cp = CodePoint.Decode(text, i, out int len);
            LineBreakClass cur = next;
            bool zwj = cur == LineBreakClass.ZWJ;
            next = i + len < n ? ResolveBreakClass(CodePoint.Decode(text, i + len, out _), flags[i + len]) : default;
            // The first code point only seeds the state, and LB10 turns a leading mark or ZWJ into
            // a letter.
            if (first)
            {
                first = false;
                // LB10: a combining mark at the start acts as a letter.
                if (cur is LineBreakClass.CombiningMark or LineBreakClass.ZWJ) cur = LineBreakClass.Alphabetic;
                state.Prev = state.BeforeSpaces = cur;
                state.Spaces = cur == LineBreakClass.Space;
                state.RegionalIndicators = cur == LineBreakClass.RegionalIndicator ? 1 : 0;
                state.Number = cur == LineBreakClass.Numeric;
                state.PrevZwj = zwj;
                i += len;
                continue;
            }

            // The class is saved before Decide, because Decide can rewrite cur, for example to the
            // base's class under LB9.
            LineBreakClass before = cur;
            byte b = Decide(in state, ref cur, next, cp);
            raw[i] = b;
            // LB9: an absorbed mark changes nothing but the ZWJ state.
            bool absorbed = before is LineBreakClass.CombiningMark or LineBreakClass.ZWJ && !state.Spaces && state.Prev is not (
                LineBreakClass.MandatoryBreak or LineBreakClass.CarriageReturn or LineBreakClass.LineFeed or LineBreakClass.NextLine
                or LineBreakClass.ZWSpace);
            // PrevZwj is updated even for an absorbed mark, so LB8a forbids a break after a ZWJ
            // that follows a letter.
            state.PrevZwj = zwj;
            // An absorbed mark leaves Prev and the other state untouched. For "a", a mark, then
            // "b", the pair decision for "b" still sees prev as alphabetic.
            if (absorbed)
            {
                i += len;
                continue;
            }
            // At the first space, BeforeSpaces keeps the class before the run, so rules LB14 to
            // LB17 can look across the spaces. Spaces also end any number.
            if (cur == LineBreakClass.Space)
            {
                if (!state.Spaces) state.BeforeSpaces = state.Prev;
                state.Spaces = true;
                state.Number = state.CloseAfterNumber = false;
            }
            else
            {
                state.Spaces = false;
                state.BeforeSpaces = cur;
                // Number follows LB25's NU (NU|SY|IS)* pattern. Example "12.5%": the digits set
                // Number, IS keeps it, and the postfix % after it gets no break. CloseAfterNumber
                // covers a closing bracket after a number, so "(12)%" keeps its %.
                state.CloseAfterNumber = state.Number && cur is LineBreakClass.ClosePunctuation or LineBreakClass.CloseParenthesis;
                state.Number = cur == LineBreakClass.Numeric ||
                    state.Number && cur is LineBreakClass.BreakSymbols or LineBreakClass.InfixNumeric;
            }
            // Consecutive regional indicators are counted, and Decide allows a break only before
            // an odd-numbered one. With four indicators the counts before each pair are 1, 2, 3:
            // none, allowed, none, so the flags pair up.
            state.RegionalIndicators = cur == LineBreakClass.RegionalIndicator
                ? (state.Prev == LineBreakClass.RegionalIndicator ? state.RegionalIndicators + 1 : 1) : 0;
            state.PrevPrev = state.Prev;
            state.Prev = cur;
            i += len;
        }
    }

    /// <summary>What the pair rules need to know about the text before the current code point.</summary>
    private struct BreakState
    {
        /// <summary>
        /// PrevPrev serves LB21a, where a Hebrew letter precedes a hyphen or BA. BeforeSpaces is
        /// the last class before the current run of spaces.
        /// </summary>
        public LineBreakClass Prev, PrevPrev, BeforeSpaces;
        public bool Spaces, PrevZwj, Number, CloseAfterNumber;
        public int RegionalIndicators;
    }

    private static bool IsAhLetter(LineBreakClass c) => c is LineBreakClass.Alphabetic or LineBreakClass.HebrewLetter;

    private static bool IsKorean(LineBreakClass c) =>
        c is LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.JT or LineBreakClass.H2 or LineBreakClass.H3;

    /// <summary>
    /// The break between the previous code point (class <paramref name="prev"/>) and the current one.
    /// <paramref name="beforeSpaces"/> is the last class before a run of spaces. A combining mark
    /// that attaches takes the previous class (LB9).
    /// </summary>
    private static byte Decide(in BreakState state, ref LineBreakClass cur, LineBreakClass next, int cp)
    {
        // Rules are tried in UAX #14 order, and the first that matches returns. cur is passed by
        // ref because LB9 and LB10 replace the current class, and LineBreakPairs stores the
        // replaced class as the new Prev.
        LineBreakClass prev = state.Prev, prevPrev = state.PrevPrev, beforeSpaces = state.BeforeSpaces;
        bool spaces = state.Spaces;
        // LB10: a mark after a break, space or zero-width space acts as a letter.
        if (cur is LineBreakClass.CombiningMark or LineBreakClass.ZWJ && (spaces || prev is LineBreakClass.MandatoryBreak
                or LineBreakClass.CarriageReturn or LineBreakClass.LineFeed or LineBreakClass.NextLine or LineBreakClass.ZWSpace))
            cur = LineBreakClass.Alphabetic;
        // LB4, LB5: after hard breaks.
        if (prev == LineBreakClass.MandatoryBreak || prev == LineBreakClass.LineFeed || prev == LineBreakClass.NextLine)
            return BreakMandatory;
        // CR followed by LF gets no break, while CR followed by anything else breaks mandatorily.
        if (prev == LineBreakClass.CarriageReturn)
            return cur == LineBreakClass.LineFeed ? BreakNone : BreakMandatory;
        // LB6, LB7.
        if (cur is LineBreakClass.MandatoryBreak or LineBreakClass.CarriageReturn or LineBreakClass.LineFeed or LineBreakClass.NextLine
            or LineBreakClass.Space or LineBreakClass.ZWSpace)
            return BreakNone;
        // LB8: after a zero-width space, even with spaces between.
        if ((spaces ? beforeSpaces : prev) == LineBreakClass.ZWSpace)
            return BreakAllowed;
        // LB8a.
        if (state.PrevZwj)
            return BreakNone;
        // LB9, LB10.
        if (cur is LineBreakClass.CombiningMark or LineBreakClass.ZWJ)
        {
            // The mark is absorbed: it takes the previous class and never breaks from its base.
            // After spaces or a zero-width space it acts as a letter instead.
            if (!spaces && prev is not (LineBreakClass.ZWSpace))
            {
                cur = prev;
                return BreakNone;
            }
            cur = LineBreakClass.Alphabetic;
        }
        // LB11.
        if (cur == LineBreakClass.WordJoiner || prev == LineBreakClass.WordJoiner && !spaces)
            return BreakNone;
        // LB12, LB12a.
        if (!spaces && prev == LineBreakClass.Glue)
            return BreakNone;
        // LB12a forbids a break before glue except after BA or a hyphen. After spaces the decision
        // falls through to LB18.
        if (cur == LineBreakClass.Glue && !spaces && prev is not (LineBreakClass.BreakAfter or LineBreakClass.Hyphen))
            return BreakNone;
        // LB13.
        if (cur is LineBreakClass.ClosePunctuation or LineBreakClass.CloseParenthesis or LineBreakClass.Exclamation
            or LineBreakClass.InfixNumeric or LineBreakClass.BreakSymbols)
            return BreakNone;
        // b is the class before any spaces. Example: "( x" is OP, SP, AL, and LB14 still forbids a
        // break before x.
        LineBreakClass b = spaces ? beforeSpaces : prev;
        // LB14 to LB17: across spaces.
        if (b == LineBreakClass.OpenPunctuation)
            return BreakNone;
        if (b == LineBreakClass.Quotation && cur == LineBreakClass.OpenPunctuation)
            return BreakNone;
        if (b is LineBreakClass.ClosePunctuation or LineBreakClass.CloseParenthesis && cur == LineBreakClass.Nonstarter)
            return BreakNone;
        if (b == LineBreakClass.BreakBoth && cur == LineBreakClass.BreakBoth)
            return BreakNone;
        // LB18.
        if (spaces)
            return BreakAllowed;
        // LB19 to LB22.
        if (cur == LineBreakClass.Quotation || prev == LineBreakClass.Quotation)
            return BreakNone;
        // A contingent break on either side allows a break here.
        if (cur == LineBreakClass.ContingentBreak || prev == LineBreakClass.ContingentBreak)
            return BreakAllowed;
        // LB21 keeps BA, hyphens and nonstarters with what comes before, and keeps a BB with what
        // follows.
        if (cur is LineBreakClass.BreakAfter or LineBreakClass.Hyphen or LineBreakClass.Nonstarter || prev == LineBreakClass.BreakBefore)
            return BreakNone;
        // LB21a keeps the character after a Hebrew letter followed by a hyphen or BA on the same
        // line.
        if (prevPrev == LineBreakClass.HebrewLetter && prev is LineBreakClass.Hyphen or LineBreakClass.BreakAfter)
            return BreakNone;
        // LB21b forbids a break between a break symbol and a Hebrew letter.
        if (prev == LineBreakClass.BreakSymbols && cur == LineBreakClass.HebrewLetter)
            return BreakNone;
        if (cur == LineBreakClass.Inseparable)
            return BreakNone;
        // LB23 to LB25: letters, numbers and their prefixes and postfixes.
        if (IsAhLetter(prev) && cur == LineBreakClass.Numeric || prev == LineBreakClass.Numeric && IsAhLetter(cur))
            return BreakNone;
        // LB23a keeps a prefix attached to the ideograph or emoji that follows it.
        if (prev == LineBreakClass.PrefixNumeric && cur is LineBreakClass.Ideographic or LineBreakClass.EBase or LineBreakClass.EModifier)
            return BreakNone;
        if (prev is LineBreakClass.Ideographic or LineBreakClass.EBase or LineBreakClass.EModifier && cur == LineBreakClass.PostfixNumeric)
            return BreakNone;
        if (prev is LineBreakClass.PrefixNumeric or LineBreakClass.PostfixNumeric && IsAhLetter(cur) ||
            IsAhLetter(prev) && cur is LineBreakClass.PrefixNumeric or LineBreakClass.PostfixNumeric)
            return BreakNone;
        // LB25, in its regular-expression form: (PR|PO)? (OP|HY)? NU (NU|SY|IS)* (CL|CP)? (PR|PO)?
        if (prev is LineBreakClass.PrefixNumeric or LineBreakClass.PostfixNumeric &&
            cur is LineBreakClass.OpenPunctuation or LineBreakClass.Hyphen && next == LineBreakClass.Numeric)
            return BreakNone;
        // Anything that may open a number stays attached to the digit that follows. Examples are
        // "$5", "(5" and "-3".
        if (prev is LineBreakClass.PrefixNumeric or LineBreakClass.PostfixNumeric or LineBreakClass.OpenPunctuation
                or LineBreakClass.Hyphen && cur == LineBreakClass.Numeric)
            return BreakNone;
        // A digit continuing a number, as in "1.5", which is NU IS NU, gets no break.
        if (state.Number && cur == LineBreakClass.Numeric)
            return BreakNone;
        // A prefix or postfix closing a number stays attached to it.
        if ((state.Number || state.CloseAfterNumber) && cur is LineBreakClass.PrefixNumeric or LineBreakClass.PostfixNumeric)
            return BreakNone;
        // LB26, LB27: Korean syllables.
        if (prev == LineBreakClass.JL && cur is LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.H2 or LineBreakClass.H3 ||
            prev is LineBreakClass.JV or LineBreakClass.H2 && cur is LineBreakClass.JV or LineBreakClass.JT ||
            prev is LineBreakClass.JT or LineBreakClass.H3 && cur == LineBreakClass.JT)
            return BreakNone;
        // LB27 treats a Hangul syllable like an ideograph next to numeric prefixes and postfixes.
        if (IsKorean(prev) && cur == LineBreakClass.PostfixNumeric || prev == LineBreakClass.PrefixNumeric && IsKorean(cur))
            return BreakNone;
        // LB28 to LB30.
        if (IsAhLetter(prev) && IsAhLetter(cur))
            return BreakNone;
        if (prev == LineBreakClass.InfixNumeric && IsAhLetter(cur))
            return BreakNone;
        // LB30 applies only to an opening bracket that is not East Asian wide, fullwidth or
        // halfwidth. The width is read from the current code point.
        if ((IsAhLetter(prev) || prev == LineBreakClass.Numeric) && cur == LineBreakClass.OpenPunctuation &&
            UnicodeData.GetEastAsianWidth(cp) is not (EastAsianWidth.Fullwidth or EastAsianWidth.Wide or EastAsianWidth.Halfwidth))
            return BreakNone;
        if (prev == LineBreakClass.CloseParenthesis && (IsAhLetter(cur) || cur == LineBreakClass.Numeric))
            return BreakNone;
        // LB30a, LB30b.
        if (prev == LineBreakClass.RegionalIndicator && cur == LineBreakClass.RegionalIndicator)
            return state.RegionalIndicators % 2 == 1 ? BreakNone : BreakAllowed;
        // LB30b forbids a break between an emoji base and its modifier.
        if (prev == LineBreakClass.EBase && cur == LineBreakClass.EModifier)
            return BreakNone;
        // LB31.
        return BreakAllowed;
    }

    // ------------------------------------------------------------------ //
    // Bidi

    /// <summary>
    /// Embedding levels per UTF-16 unit (UAX #9, without bracket pairs), or null when everything is
    /// level 0. Several paragraphs report their starts and base levels.
    /// </summary>
    private byte[] ResolveBidi(out int[] paraStarts, out byte[] paraLevels, out byte singleParaLevel)
    {
        // Every unit gets a class, and the second unit of a surrogate pair is marked BN so it does
        // not count twice. Explicit controls set anyRtl as well, so text with an LTR embedding
        // still goes through full resolution.
        ReadOnlySpan<char> text = TextSpanOf(_text);
        int n = text.Length;
        paraStarts = null;
        paraLevels = null;
        var classes = new BidiClass[n];
        bool anyRtl = _style.Direction == ParagraphDirection.RightToLeft;
        for (int i = 0; i < n;)
        {
            int cp = CodePoint.Decode(text, i, out int len);
            BidiClass c = UnicodeData.GetBidiClass(cp);
            for (int k = 0; k < len; k++) classes[i + k] = k == 0 ? c : BidiClass.BN;
            anyRtl |= c is BidiClass.R or BidiClass.AL or BidiClass.AN or BidiClass.RLE or BidiClass.RLO or BidiClass.RLI or BidiClass.FSI
                or BidiClass.LRE or BidiClass.LRO or BidiClass.LRI;
            i += len;
        }
        // When the direction is not forced RTL and nothing right-to-left or explicit appears, null
        // means level 0 everywhere.
        if (!anyRtl)
        {
            singleParaLevel = 0;
            return null;
        }

        var levels = new byte[n];
        var starts = new List<int>();
        var baseLevels = new List<byte>();
        int start = 0;
        // A paragraph ends after each B, and the B belongs to the paragraph it ends. For "ab\ncd"
        // the paragraphs are [0,3) and [3,5). Running i up to n closes the last one, and an empty
        // trailing paragraph is skipped unless there is none yet.
        for (int i = 0; i <= n; i++)
        {
            if (i < n && classes[i] != BidiClass.B)
                continue;
            int end = i < n ? i + 1 : n;
            if (end > start || starts.Count == 0)
            {
                byte level = ParagraphBaseLevel(classes, start, end);
                starts.Add(start);
                baseLevels.Add(level);
                ResolveParagraph(text, classes, levels, start, end, level);
            }
            start = end;
        }
        // The second half of a surrogate pair shares the level of the first.
        for (int i = 1; i < n; i++)
            if (char.IsLowSurrogate(text[i]) && char.IsHighSurrogate(text[i - 1]))
                levels[i] = levels[i - 1];
        // The first paragraph's level is always reported. The start and level arrays are filled
        // only when there are several paragraphs.
        singleParaLevel = baseLevels[0];
        if (starts.Count > 1)
        {
            paraStarts = starts.ToArray();
            paraLevels = baseLevels.ToArray();
        }
        return levels;
    }

    /// <summary>
    /// An explicit direction decides the level outright. Only automatic direction looks for the
    /// first strong character.
    /// </summary>
    private byte ParagraphBaseLevel(BidiClass[] classes, int start, int end)
    {
        switch (_style.Direction)
        {
            case ParagraphDirection.LeftToRight: return 0;
            case ParagraphDirection.RightToLeft: return 1;
        }
        // P2, P3: the first strong character outside isolates.
        int isolate = 0;
        for (int i = start; i < end; i++)
        {
            switch (classes[i])
            {
                case BidiClass.LRI or BidiClass.RLI or BidiClass.FSI: isolate++; break;
                case BidiClass.PDI: if (isolate > 0) isolate--; break;
                case BidiClass.L when isolate == 0: return 0;
                case BidiClass.R or BidiClass.AL when isolate == 0: return 1;
            }
        }
        return 0;
    }

    private static bool IsStrongOrNumber(BidiClass c) => c is BidiClass.L or BidiClass.R or BidiClass.AL or BidiClass.EN or BidiClass.AN;

    /// <summary>
    /// Resolves one paragraph on copies indexed from 0, so original is read at start + i. The final
    /// levels are copied into levels at start.
    /// </summary>
    private static void ResolveParagraph(ReadOnlySpan<char> text, BidiClass[] original, byte[] levels, int start, int end, byte paraLevel)
    {
        int n = end - start;
        var types = new BidiClass[n];
        Array.Copy(original, start, types, 0, n);
        var lv = new byte[n];

        // X1 to X8: explicit embeddings, overrides and isolates.
        const int MaxDepth = 125;
        // Each stack entry holds a level, an override class (ON means none), and whether the entry
        // was pushed by an isolate. The stack has room for the base entry plus every level up to
        // MaxDepth.
        var stack = new (byte Level, BidiClass Override, bool Isolate)[MaxDepth + 2];
        int sp = 0;
        stack[sp++] = (paraLevel, BidiClass.ON, false);
        int overflowIsolates = 0, overflowEmbeddings = 0, validIsolates = 0;
        for (int i = 0; i < n; i++)
        {
            BidiClass t = types[i];
            var top = stack[sp - 1];
            switch (t)
            {
                case BidiClass.RLE or BidiClass.LRE or BidiClass.RLO or BidiClass.LRO:
                {
                    bool rtl = t is BidiClass.RLE or BidiClass.RLO;
                    // The next odd level is (L+1)|1 and the next even level is (L+2)&~1. From 0
                    // these give 1 and 2; from 1 they give 3 and 2.
                    byte next = (byte) (rtl ? (top.Level + 1) | 1 : (top.Level + 2) & ~1);
                    // A push is refused beyond MaxDepth or while anything has overflowed. An
                    // overflowing embedding is counted only when no isolate has overflowed.
                    if (next <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
                        stack[sp++] = (next, t == BidiClass.RLO ? BidiClass.R : t == BidiClass.LRO ? BidiClass.L : BidiClass.ON, false);
                    else if (overflowIsolates == 0)
                        overflowEmbeddings++;
                    // The control itself takes the outer level and is then treated as BN.
                    lv[i] = top.Level;
                    types[i] = BidiClass.BN;
                    continue;
                }
                case BidiClass.RLI or BidiClass.LRI or BidiClass.FSI:
                {
                    // An isolate initiator belongs to the outer level and takes the outer
                    // override, unlike an embedding control.
                    lv[i] = top.Level;
                    if (top.Override != BidiClass.ON) types[i] = top.Override;
                    bool rtl = t == BidiClass.RLI;
                    // FSI looks ahead to its matching PDI for the first strong character, skipping
                    // nested isolates. It stays left-to-right when none is found.
                    if (t == BidiClass.FSI)
                    {
                        int depth = 0;
                        for (int k = i + 1; k < n; k++)
                        {
                            BidiClass c = original[start + k];
                            if (c is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI) depth++;
                            else if (c == BidiClass.PDI) { if (depth == 0) break; depth--; }
                            else if (depth == 0 && c == BidiClass.L) break;
                            else if (depth == 0 && c is BidiClass.R or BidiClass.AL) { rtl = true; break; }
                        }
                    }
                    byte next = (byte) (rtl ? (top.Level + 1) | 1 : (top.Level + 2) & ~1);
                    if (next <= MaxDepth && overflowIsolates == 0 && overflowEmbeddings == 0)
                    {
                        validIsolates++;
                        stack[sp++] = (next, BidiClass.ON, true);
                    }
                    else
                        overflowIsolates++;
                    continue;
                }
                // A matched PDI pops every embedding opened inside the isolate along with the
                // isolate entry itself, and it clears embedding overflow. An unmatched PDI leaves
                // the stack alone and takes the current level.
                case BidiClass.PDI:
                    if (overflowIsolates > 0) overflowIsolates--;
                    else if (validIsolates > 0)
                    {
                        overflowEmbeddings = 0;
                        while (!stack[sp - 1].Isolate) sp--;
                        sp--;
                        validIsolates--;
                    }
                    top = stack[sp - 1];
                    lv[i] = top.Level;
                    if (top.Override != BidiClass.ON) types[i] = top.Override;
                    continue;
                // PDF is ignored during isolate overflow. It never pops an isolate entry or the
                // base entry.
                case BidiClass.PDF:
                    if (overflowIsolates == 0)
                    {
                        if (overflowEmbeddings > 0) overflowEmbeddings--;
                        else if (!top.Isolate && sp > 1) sp--;
                    }
                    lv[i] = top.Level;
                    types[i] = BidiClass.BN;
                    continue;
                // A paragraph separator always sits at the paragraph level.
                case BidiClass.B:
                    lv[i] = paraLevel;
                    continue;
                case BidiClass.BN:
                    lv[i] = top.Level;
                    continue;
                default:
                    lv[i] = top.Level;
                    if (top.Override != BidiClass.ON) types[i] = top.Override;
                    continue;
            }
        }

        // X9: removed characters (embedding controls, BN) take the level of the character before,
        // so they never split a level run.
        for (int i = 0; i < n; i++)
            if (types[i] == BidiClass.BN && original[start + i] != BidiClass.B)
                lv[i] = i > 0 ? lv[i - 1] : paraLevel;

        // W1 to W7, N0 to N2, I1 and I2 per isolating run sequence: level runs linked through
        // matching isolate initiators and PDIs (BD9, BD13).
        var matchPdi = new int[n];
        // matchPdi maps each isolate initiator to the index of its PDI, or -1 when there is none.
        Array.Fill(matchPdi, -1);
        var isolates = new Stack<int>();
        for (int i = 0; i < n; i++)
        {
            BidiClass o = original[start + i];
            if (o is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI) isolates.Push(i);
            else if (o == BidiClass.PDI && isolates.Count > 0) matchPdi[isolates.Pop()] = i;
        }
        // A level run is a maximal span of equal levels, and runOf gives the run of every index.
        var runStarts = new List<int>();
        var runOf = new int[n];
        for (int i = 0; i < n; i++)
        {
            if (i == 0 || lv[i] != lv[i - 1]) runStarts.Add(i);
            runOf[i] = runStarts.Count - 1;
        }
        int RunEnd(int r) => r + 1 < runStarts.Count ? runStarts[r + 1] : n;
        static bool IsInitiator(BidiClass c) => c is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI;
        var continued = new bool[runStarts.Count];
        for (int r = 0; r < runStarts.Count; r++)
        {
            int last = RunEnd(r) - 1;
            // A run that starts with the PDI matching an initiator at the end of an earlier run
            // continues that run's sequence, so it starts no sequence itself.
            if (IsInitiator(original[start + last]) && matchPdi[last] >= 0 && runStarts[runOf[matchPdi[last]]] == matchPdi[last])
                continued[runOf[matchPdi[last]]] = true;
        }
        var sequence = new List<int>();
        // Level runs are chained through matching initiator and PDI pairs. Example: "a RLI b PDI
        // c" at levels 0,0,1,0,0 forms runs [0,2), [2,3) and [3,5), which resolve as the sequence
        // {0,1,3,4} and the sequence {2}.
        for (int r0 = 0; r0 < runStarts.Count; r0++)
        {
            if (continued[r0]) continue;
            sequence.Clear();
            for (int r = r0; ;)
            {
                for (int i = runStarts[r]; i < RunEnd(r); i++) sequence.Add(i);
                int last = RunEnd(r) - 1;
                if (!IsInitiator(original[start + last]) || matchPdi[last] < 0 || runStarts[runOf[matchPdi[last]]] != matchPdi[last]) break;
                r = runOf[matchPdi[last]];
            }
            int first = sequence[0], end2 = sequence[^1];
            byte level = lv[first];
            // sos and eos take the higher of the sequence level and the neighbouring level, with
            // odd meaning R. A sequence ending in an initiator, or at the paragraph end, compares
            // with the paragraph level.
            byte prevLevel = first > 0 ? lv[first - 1] : paraLevel;
            byte nextLevel = IsInitiator(original[start + end2]) || end2 + 1 >= n ? paraLevel : lv[end2 + 1];
            BidiClass sos = (Math.Max(prevLevel, level) & 1) != 0 ? BidiClass.R : BidiClass.L;
            BidiClass eos = (Math.Max(nextLevel, level) & 1) != 0 ? BidiClass.R : BidiClass.L;
            int count = sequence.Count;
            var seqTypes = new BidiClass[count];
            var seqOriginal = new BidiClass[count];
            var seqChars = new int[count];
            for (int k = 0; k < count; k++)
            {
                int i = sequence[k];
                seqTypes[k] = types[i];
                seqOriginal[k] = original[start + i];
                // Code points feed bracket pairing, and the second half of a surrogate pair gets
                // -1 so it never pairs.
                seqChars[k] = char.IsLowSurrogate(text[start + i]) ? -1 : CodePoint.Decode(text, start + i);
            }
            ResolveRun(seqTypes, 0, count, sos, eos, level, seqChars, seqOriginal);
            // I1 and I2: on an even level R rises by 1 and numbers by 2; on an odd level L and
            // numbers rise by 1. For example, AN on level 0 ends at level 2.
            for (int k = 0; k < count; k++)
            {
                int i = sequence[k];
                BidiClass t = types[i] = seqTypes[k];
                if ((level & 1) == 0)
                {
                    if (t == BidiClass.R) lv[i] = (byte) (level + 1);
                    else if (t is BidiClass.AN or BidiClass.EN) lv[i] = (byte) (level + 2);
                }
                else if (t is BidiClass.L or BidiClass.EN or BidiClass.AN)
                    lv[i] = (byte) (level + 1);
            }
        }

        // L1: segment separators, paragraph separators and trailing whitespace return to the paragraph level.
        bool trailing = true;
        // Scanning backwards, trailing whitespace and explicit controls before a separator or the
        // paragraph end return to the paragraph level. A non-whitespace character stops that reset
        // until the next separator.
        for (int i = n - 1; i >= 0; i--)
        {
            BidiClass o = original[start + i];
            if (o is BidiClass.B or BidiClass.S)
            {
                lv[i] = paraLevel;
                trailing = true;
            }
            else if (trailing && o is BidiClass.WS or BidiClass.FSI or BidiClass.LRI or BidiClass.RLI or BidiClass.PDI
                or BidiClass.BN or BidiClass.LRE or BidiClass.RLE or BidiClass.LRO or BidiClass.RLO or BidiClass.PDF)
                lv[i] = paraLevel;
            else
                trailing = false;
        }
        Array.Copy(lv, 0, levels, start, n);
    }

    /// <summary>
    /// Applies the weak rules, N0 and then N1 and N2 to one isolating run sequence in place. Each
    /// rule runs over the whole span before the next, since later rules read what earlier ones
    /// wrote.
    /// </summary>
    private static void ResolveRun(BidiClass[] t, int s, int e, BidiClass sos, BidiClass eos, byte level, int[] chars, BidiClass[] original)
    {
        // W1: NSM takes the previous type.
        BidiClass prev = sos;
        for (int i = s; i < e; i++)
        {
            if (t[i] == BidiClass.BN) continue;
            // BN is skipped, so an NSM after BN copies the type before the BN. An NSM after an
            // isolate initiator or PDI becomes ON.
            if (t[i] == BidiClass.NSM) t[i] = prev is BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI ? BidiClass.ON : prev;
            prev = t[i];
        }
        // W2, W3.
        BidiClass strong = sos;
        // W2 turns a European number after an Arabic letter into AN, so AL EN becomes AL AN. Then
        // W3 turns every AL into R.
        for (int i = s; i < e; i++)
        {
            BidiClass c = t[i];
            if (c is BidiClass.L or BidiClass.R or BidiClass.AL) strong = c;
            else if (c == BidiClass.EN && strong == BidiClass.AL) t[i] = BidiClass.AN;
        }
        for (int i = s; i < e; i++)
            if (t[i] == BidiClass.AL) t[i] = BidiClass.R;
        // W4.
        for (int i = s + 1; i < e - 1; i++)
        {
            // W4 turns a single separator between two numbers of the same kind into that number,
            // as in "1+2" with ES or "1,2" with CS.
            if (t[i] == BidiClass.ES && t[i - 1] == BidiClass.EN && t[i + 1] == BidiClass.EN) t[i] = BidiClass.EN;
            else if (t[i] == BidiClass.CS && t[i - 1] == t[i + 1] && t[i - 1] is BidiClass.EN or BidiClass.AN) t[i] = t[i - 1];
        }
        // W5: European terminators next to European numbers.
        for (int i = s; i < e; i++)
        {
            // W5 turns a run of terminators, which may contain BN, into EN when it touches EN on
            // either side. Example: "$12" gives ET EN EN, which becomes EN EN EN.
            if (t[i] != BidiClass.ET) continue;
            int j = i;
            while (j < e && t[j] is BidiClass.ET or BidiClass.BN) j++;
            bool en = (i > s && t[i - 1] == BidiClass.EN) || (j < e && t[j] == BidiClass.EN);
            if (en) for (int k = i; k < j; k++) if (t[k] == BidiClass.ET) t[k] = BidiClass.EN;
            i = j - 1;
        }
        // W6.
        for (int i = s; i < e; i++)
            if (t[i] is BidiClass.ES or BidiClass.ET or BidiClass.CS) t[i] = BidiClass.ON;
        // W7.
        strong = sos;
        for (int i = s; i < e; i++)
        {
            // W7 turns a European number into L when the last strong type before it, or sos, is L.
            if (t[i] is BidiClass.L or BidiClass.R) strong = t[i];
            else if (t[i] == BidiClass.EN && strong == BidiClass.L) t[i] = BidiClass.L;
        }
        BidiClass embedding = (level & 1) != 0 ? BidiClass.R : BidiClass.L;
        // Bracket pairs are resolved before the other neutrals, as N0 requires.
        ResolveBrackets(t, s, e, sos, embedding, chars, original);
        // N1, N2: neutrals between equal strong directions take it, others the embedding direction.
        for (int i = s; i < e; i++)
        {
            // A run of neutrals between two equal directions takes that direction, for example L
            // ON L gives L. Otherwise the run takes the embedding direction. Numbers count as R on
            // either side.
            if (!IsNeutral(t[i])) continue;
            int j = i;
            while (j < e && IsNeutral(t[j])) j++;
            BidiClass before = i > s ? Strongish(t[i - 1]) : sos;
            BidiClass after = j < e ? Strongish(t[j]) : eos;
            BidiClass resolved = before == after ? before : embedding;
            for (int k = i; k < j; k++) t[k] = resolved;
            i = j - 1;
        }
    }

    /// <summary>N0: paired brackets (BD16) take the embedding direction when it occurs inside them, else the opposite one when it is also the context before.</summary>
    private static void ResolveBrackets(BidiClass[] t, int s, int e, BidiClass sos, BidiClass embedding, int[] chars, BidiClass[] original)
    {
        // Two bracket code points are folded onto their canonical equivalents, so either form
        // pairs with the other's partner.
        static int Canonical(int cp) => cp switch { 0x2329 => 0x3008, 0x232A => 0x3009, _ => cp };
        var pairs = new List<(int Open, int Close)>();
        var stack = new List<(int Closer, int Position)>();
        for (int i = s; i < e; i++)
        {
            int cp = chars[i];
            // Only ON characters that have a mirror can be brackets. Here GetMirror of an opener
            // gives the closer it waits for.
            if (t[i] != BidiClass.ON || cp < 0 || UnicodeData.GetMirror(cp) == cp) continue;
            GeneralCategory gc = UnicodeData.GetGeneralCategory(cp);
            if (gc == GeneralCategory.OpenPunctuation)
            {
                // At 63 open brackets the scan stops, and the pairs found so far are kept.
                if (stack.Count == 63) break;
                stack.Add((Canonical(UnicodeData.GetMirror(cp)), i));
            }
            else if (gc == GeneralCategory.ClosePunctuation)
            {
                int c = Canonical(cp);
                // A closer pairs with the nearest matching opener, and openers above that one are
                // discarded. Example: in "( [ )" the ) pairs with ( and the [ is dropped.
                for (int k = stack.Count - 1; k >= 0; k--)
                {
                    if (stack[k].Closer != c) continue;
                    pairs.Add((stack[k].Position, i));
                    stack.RemoveRange(k, stack.Count - k);
                    break;
                }
            }
        }
        // Pairs are found in closing order and then processed in opening order, so an outer pair
        // is resolved before the pairs inside it.
        pairs.Sort((a, b) => a.Open.CompareTo(b.Open));
        BidiClass opposite = embedding == BidiClass.L ? BidiClass.R : BidiClass.L;
        foreach (var (open, close) in pairs)
        {
            bool matches = false, other = false;
            // The scan stops at the first strong type matching the embedding, while recording
            // whether the opposite direction appears.
            for (int k = open + 1; k < close && !matches; k++)
            {
                BidiClass d = StrongDirection(t[k]);
                matches = d == embedding;
                other |= d == opposite;
            }
            BidiClass set;
            if (matches)
                set = embedding;
            else if (other)
            {
                // With only the opposite direction inside, the nearest strong type before the
                // opener, or sos, decides. Example: in an L embedding, "R ( R )" gives R brackets,
                // while "L ( R )" gives L brackets.
                BidiClass before = sos;
                for (int k = open - 1; k >= s; k--)
                    if (StrongDirection(t[k]) is var d && d != BidiClass.ON) { before = d; break; }
                set = before == opposite ? opposite : embedding;
            }
            else
                continue;
            t[open] = t[close] = set;
            // Marks that followed a bracket take its direction too.
            for (int k = open + 1; k < e && original[k] is BidiClass.NSM or BidiClass.BN; k++) if (original[k] == BidiClass.NSM) t[k] = set;
            for (int k = close + 1; k < e && original[k] is BidiClass.NSM or BidiClass.BN; k++) if (original[k] == BidiClass.NSM) t[k] = set;
        }
    }

    /// <summary>
    /// For N0, European and Arabic numbers count as R.
    /// </summary>
    private static BidiClass StrongDirection(BidiClass c) =>
        c == BidiClass.L ? BidiClass.L : c is BidiClass.R or BidiClass.EN or BidiClass.AN ? BidiClass.R : BidiClass.ON;

    private static bool IsNeutral(BidiClass c) =>
        c is BidiClass.B or BidiClass.S or BidiClass.WS or BidiClass.ON or BidiClass.BN
            or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;

    /// <summary>
    /// For N1, numbers and R count as R. Every other remaining class counts as L.
    /// </summary>
    private static BidiClass Strongish(BidiClass c) => c is BidiClass.EN or BidiClass.AN or BidiClass.R ? BidiClass.R : BidiClass.L;

    /// <summary>The base level of the paragraph holding <paramref name="offset"/>.</summary>
    private byte ParagraphLevelAt(int offset)
    {
        // Without paragraph starts there is one paragraph. Otherwise a missing offset maps to the
        // insertion point minus 1. Example: starts [0,10,25] and offset 12 give ~i = 2, so index
        // 1.
        int[] starts = _rich?.ParaStarts;
        if (starts is null)
            return _singleParaLevel;
        int i = Array.BinarySearch(starts, offset);
        if (i < 0) i = ~i - 1;
        return _rich.ParaLevels[Math.Max(0, i)];
    }

    /// <summary>Rule L2: reverses runs of fragments at each level from the highest down to the lowest odd one.</summary>
    private void ReorderFragments(int start, int count)
    {
        // Each level from the highest down to the lowest odd one reverses every maximal span at or
        // above it. Example: levels [0,1,1,2] reverse [3], then [1..3], giving order 0,3,2,1.
        if (count < 2) return;
        byte max = 0, minOdd = byte.MaxValue;
        for (int f = start; f < start + count; f++)
        {
            byte l = _frags[f].Level;
            if (l > max) max = l;
            if ((l & 1) != 0 && l < minOdd) minOdd = l;
        }
        if (minOdd == byte.MaxValue) return;
        for (int level = max; level >= minOdd; level--)
        {
            for (int f = start; f < start + count;)
            {
                if (_frags[f].Level < level) { f++; continue; }
                int g = f;
                while (g < start + count && _frags[g].Level >= level) g++;
                for (int a = f, b = g - 1; a < b; a++, b--)
                    (_frags[a], _frags[b]) = (_frags[b], _frags[a]);
                f = g;
            }
        }
    }

    // ------------------------------------------------------------------ //
    // Itemizing and shaping

    /// <summary>The text handed to the shaper: placeholders become U+FFFC.</summary>
    private object BuildShapeText(Span<CharFlags> flags)
    {
        // Without placeholders the text object itself is returned. Otherwise a copy is returned
        // with each placeholder unit replaced.
        if (_placeholders.Length == 0)
            return _text;
        char[] copy = TextSpanOf(_text).ToArray();
        for (int i = 0; i < copy.Length; i++)
            if ((flags[i] & CharFlags.Placeholder) != 0)
                copy[i] = '\uFFFC';
        return copy;
    }

    /// <summary>Whether <paramref name="face"/> maps every code point of the range; the first one missing goes to <paramref name="needFace"/>.</summary>
    private static bool Covers(FontFace face, char[] buf, int start, int length, ref int needFace)
    {
        // Glyph lookups go through the current CoverageMemo.
        CoverageMemo memo = CoverageMemo.Current;
        for (int i = start; i < start + length;)
        {
            int cp = CodePoint.Decode(buf, i, out int len);
            i += len;
            // Controls, format characters and variation selectors are never looked up.
            if (cp < 0x20 || UnicodeData.IsDefaultIgnorable(cp) || cp is 0x2028 or 0x2029 or 0x85)
                continue;
            if (!memo.HasGlyph(face, cp))
            {
                needFace = cp;
                return false;
            }
        }
        return true;
    }

    private static GlyphRunFlags SyntheticFor(StyleInfo info, FontFace face)
    {
        GlyphRunFlags flags = GlyphRunFlags.None;
        FontDescriptor d = face.Descriptor;
        // Synthetic bold and oblique are set only when the request asks for more than the face
        // provides. NullFontFace never gets them.
        if (info.Style.FontWeight.Value >= 600 && d.Weight.Value < 600 && face is not NullFontFace)
            flags |= GlyphRunFlags.SyntheticBold;
        if (info.Style.FontStyle != FontStyle.Normal && d.Style == FontStyle.Normal && face is not NullFontFace)
            flags |= GlyphRunFlags.SyntheticOblique;
        return flags;
    }

    private static Script RealScript(int cp)
    {
        // Inherited and Unknown are reported as Common, so they never split an item.
        Script s = UnicodeData.GetScript(cp);
        return s is Script.Inherited or Script.Unknown ? Script.Common : s;
    }

    /// <summary>
    /// Splits the text into items of one style, bidi level, script and face (with font fallback per
    /// grapheme); each placeholder is an item of its own.
    /// </summary>
    private Item[] Itemize(ReadOnlySpan<int> graphemes, Span<int> charStyle, Span<CharFlags> flags, List<Item> items)
    {
        ReadOnlySpan<char> text = TextSpanOf(_text);
        // The text is copied to an array because Covers reads from a char[].
        char[] buf = text.ToArray();
        int graphemeCount = graphemes.Length - 1;
        items.Clear();
        // The script of each grapheme: its first real script, Common ones take their neighbour's.
        var scripts = new Script[Math.Max(0, graphemeCount)];
        // A Common grapheme takes the last real script before it. Leading Common graphemes take
        // the first real one. Example: "1 αβ" gives the digit and the space the script of the
        // letters.
        Script last = Script.Common;
        for (int g = 0; g < graphemeCount; g++)
        {
            Script s = Script.Common;
            for (int i = graphemes[g]; i < graphemes[g + 1];)
            {
                s = RealScript(CodePoint.Decode(text, i, out int len));
                if (s != Script.Common) break;
                i += len;
            }
            if (s == Script.Common) s = last;
            scripts[g] = s;
            if (s != Script.Common) last = s;
        }
        // Leading Common graphemes take the first real script.
        Script firstReal = Script.Common;
        for (int g = 0; g < graphemeCount && firstReal == Script.Common; g++) firstReal = scripts[g];
        for (int g = 0; g < graphemeCount && scripts[g] == Script.Common; g++) scripts[g] = firstReal;

        // The fallback is cached per style and missing code point, including a null result, so a
        // failed lookup is not repeated.
        var faces = new Dictionary<(int Style, int Cp), FontFace>();
        int placeholder = 0;
        for (int g = 0; g < graphemeCount; g++)
        {
            int start = graphemes[g], end = graphemes[g + 1];
            int style = charStyle[start];
            StyleInfo info = _styles[style];
            byte level = LevelAt(start);
            // A placeholder becomes an item of its own. Its index is the first placeholder whose
            // Offset is not before the grapheme.
            if ((flags[start] & CharFlags.Placeholder) != 0)
            {
                while (placeholder < _placeholders.Length && _placeholders[placeholder].Offset < start) placeholder++;
                items.Add(new Item
                {
                    Start = start, End = end, Level = level, Script = scripts[g], Style = style,
                    Face = info.Primary, Placeholder = placeholder,
                });
                continue;
            }
            FontFace face = info.Primary;
            int need = -1;
            if (!Covers(face, buf, start, end - start, ref need))
            {
                if (!faces.TryGetValue((style, need), out FontFace fallback))
                {
                    // The fallback is queried with the first code point the primary face lacks,
                    // and with the style's query and locale.
                    fallback = _engine.Fonts.Fallback(need, in info.Query, info.Style.Locale);
                    // A fallback is only taken when it covers the whole grapheme.
                    int miss = -1;
                    if (fallback != null && !Covers(fallback, buf, start, end - start, ref miss)) fallback = null;
                    faces[(style, need)] = fallback;
                }
                if (fallback != null) face = fallback;
            }
            // Graphemes made only of spaces or controls stay in the current run's face.
            if (items.Count > 0 && IsBlank(text, start, end))
            {
                Item prevItem = items[^1];
                // A blank grapheme joins the previous item whatever its face and script, provided
                // style, level and adjacency match. This keeps spaces from splitting runs.
                if (prevItem.End == start && prevItem.Style == style && prevItem.Level == level && prevItem.Placeholder < 0)
                {
                    prevItem.End = end;
                    items[^1] = prevItem;
                    continue;
                }
            }
            if (items.Count > 0)
            {
                Item prevItem = items[^1];
                // Any other grapheme extends the previous item only when every property is equal,
                // including the very same face object.
                if (prevItem.End == start && prevItem.Style == style && prevItem.Level == level && prevItem.Placeholder < 0 &&
                    ReferenceEquals(prevItem.Face, face) && prevItem.Script == scripts[g])
                {
                    prevItem.End = end;
                    items[^1] = prevItem;
                    continue;
                }
            }
            // Vertical metrics depend on both the style and the face the item ended up using.
            ComputeVerticalMetrics(info, face, out float above, out float below);
            items.Add(new Item
            {
                Start = start, End = end, Level = level, Script = scripts[g], Style = style, Face = face,
                Synthetic = SyntheticFor(info, face), Placeholder = -1, Above = above, Below = below,
            });
        }
        return items.ToArray();
    }

    /// <summary>
    /// Characters up to space, ZWSP and NBSP count as blank.
    /// </summary>
    private static bool IsBlank(ReadOnlySpan<char> text, int start, int end)
    {
        for (int i = start; i < end; i++)
            if (text[i] > ' ' && text[i] != '\u200B' && text[i] != '\u00A0')
                return false;
        return true;
    }

    /// <summary>
    /// Shapes every item word by word into pieces and makes one unit per grapheme: its glyphs (the
    /// glyphs of a cluster spanning several graphemes go to its first grapheme in reading order and
    /// the advance is shared), advance, flags and break opportunity.
    /// </summary>
    private void BuildPiecesAndUnits(ReadOnlySpan<int> graphemes, ReadOnlySpan<byte> glines, List<Piece> pieceList,
        out Piece[] pieces, out Unit[] units)
    {
        ReadOnlySpan<char> shapeText = TextSpanOf(_shapeText);
        ReadOnlyMemory<char> shapeMemory = TextMemoryOf(_shapeText);
        int n = shapeText.Length;
        int graphemeCount = graphemes.Length - 1;
        units = new Unit[Math.Max(0, graphemeCount)];
        pieceList.Clear();
        // Grapheme index of every UTF-16 unit.
        var graphemeOf = new int[n];
        for (int g = 0; g < graphemeCount; g++)
            for (int i = graphemes[g]; i < graphemes[g + 1]; i++)
                graphemeOf[i] = g;
        if (_unitOfChar != null)
            Array.Copy(graphemeOf, _unitOfChar, n);

        for (int itemIndex = 0; itemIndex < _items.Length; itemIndex++)
        {
            ref Item item = ref _items[itemIndex];
            StyleInfo info = _styles[item.Style];
            // A placeholder gets a piece with a null Run, and a single unit.
            if (item.Placeholder >= 0)
            {
                int g = graphemeOf[item.Start];
                pieceList.Add(new Piece { Start = item.Start, End = item.End, Item = itemIndex, Run = null });
                units[g] = new Unit { Start = item.Start, End = item.End, Piece = pieceList.Count - 1 };
                FinishUnit(ref units[g], in item, info);
                continue;
            }
            bool rtl = (item.Level & 1) != 0;
            // Arabic-kind items are shaped with neighbouring text as joining context.
            bool joining = Shaping.ShapePlan.KindOf(item.Script) == Shaping.ScriptShaperKind.Arabic;
            // Words: each piece ends after a break opportunity that follows a space.
            int pieceStart = item.Start;
            for (int g = graphemeOf[item.Start]; g < graphemeCount && graphemes[g] < item.End; g++)
            {
                int gEnd = graphemes[g + 1];
                bool last = gEnd >= item.End;
                // A piece ends after a break opportunity following a space, or after a mandatory
                // break. Example: "ab cd" as one item is shaped as [0,3) and then [3,5), the last
                // at the item's end.
                bool wordEnd = glines[g] != BreakNone && (shapeText[gEnd - 1] == ' ' || glines[g] == BreakMandatory);
                if (!last && !wordEnd)
                    continue;
                ShapePiece(pieceStart, Math.Min(gEnd, item.End), itemIndex, rtl, joining, info, shapeText, shapeMemory,
                    graphemes, graphemeOf, pieceList, units);
                pieceStart = gEnd;
            }
        }

        // Break flags are applied after all pieces, since shaping rebuilds every unit it covers.
        for (int g = 0; g < graphemeCount; g++)
        {
            if (g < glines.Length)
            {
                if (glines[g] == BreakMandatory) units[g].Flags |= UnitFlags.BreakAfter | UnitFlags.MandatoryBreakAfter;
                else if (glines[g] == BreakAllowed) units[g].Flags |= UnitFlags.BreakAfter;
            }
        }
        pieces = pieceList.ToArray();
    }

    private void ShapePiece(int start, int end, int itemIndex, bool rtl, bool joining, StyleInfo info,
        ReadOnlySpan<char> text, ReadOnlyMemory<char> memory, ReadOnlySpan<int> graphemes, int[] graphemeOf,
        List<Piece> pieceList, Unit[] units)
    {
        ref Item item = ref _items[itemIndex];
        ReadOnlySpan<char> before = default, after = default;
        if (joining)
        {
            // Context reaches up to ContextLength units on each side, clipped to the item.
            int b0 = Math.Max(item.Start, start - Shaping.ArabicShaping.ContextLength);
            int a1 = Math.Min(item.End, end + Shaping.ArabicShaping.ContextLength);
            before = text.Slice(b0, start - b0);
            after = text.Slice(end, a1 - end);
        }
        // The run shapes only the piece's slice, so its cluster values are offsets from start.
        ShapedRun run = _engine.ShapeWord(memory.Slice(start, end - start), item.Face, info.Size, rtl, item.Script,
            info.Style.Locale, info.Style.Variation, info.Features, before, after);
        int pieceIndex = pieceList.Count;
        pieceList.Add(new Piece { Start = start, End = end, Item = itemIndex, Run = run });

        int firstG = graphemeOf[start], lastG = graphemeOf[end - 1];
        // Units of the piece are built afresh here, dropping anything an earlier pass left.
        for (int g = firstG; g <= lastG; g++)
            units[g] = new Unit { Start = graphemes[g], End = graphemes[g + 1], Piece = pieceIndex, GlyphStart = 0 };

        // Clusters to graphemes: glyphs of one cluster are contiguous in the run.
        ReadOnlySpan<int> clusters = run.Clusters;
        var advances = run.Advances;
        int count = run.Count;
        int k = 0;
        // Each group of equal cluster values is contiguous, and its advances are summed.
        while (k < count)
        {
            int cluster = clusters[k];
            int j = k;
            float advance = 0;
            while (j < count && clusters[j] == cluster)
            {
                advance += advances[j].X;
                j++;
            }
            // The cluster spans from its start to the next larger cluster start in the piece: the
            // neighbouring group when clusters are monotone, else the smallest larger one.
            int clusterStart = start + Math.Clamp(cluster, 0, end - start - 1);
            // The cluster ends at the next group's value in left-to-right order, and at the
            // previous group's value in right-to-left order. Example, left to right: clusters
            // [0,0,2,3] over 4 units give spans [0,2), [2,3) and [3,4).
            int clusterEnd = start + (rtl ? (k > 0 ? clusters[k - 1] : end - start) : (j < count ? clusters[j] : end - start));
            // When clusters are not monotone, the span ends at the smallest larger cluster start,
            // or at the piece end when there is none.
            if (clusterEnd <= clusterStart || clusterEnd > end)
            {
                clusterEnd = end;
                for (int q = 0; q < count; q++)
                {
                    int c = start + clusters[q];
                    if (c > clusterStart && c < clusterEnd) clusterEnd = c;
                }
            }
            int g0 = graphemeOf[clusterStart];
            int g1 = Math.Max(g0, graphemeOf[clusterEnd - 1]);
            // The glyphs go to the lowest grapheme of the span in left-to-right order, and to the
            // highest in right-to-left order.
            int owner = rtl ? g1 : g0;
            ref Unit u = ref units[owner];
            // GlyphStart keeps the smallest index when several groups land on one unit.
            if (u.GlyphCount == 0)
                u.GlyphStart = k;
            else
                u.GlyphStart = Math.Min(u.GlyphStart, k);
            u.GlyphCount = (ushort) (u.GlyphCount + (j - k));
            // The advance is shared evenly. A ligature of advance 1000 spanning two graphemes
            // gives each of them 500.
            float share = advance / (g1 - g0 + 1);
            for (int g = g0; g <= g1; g++)
                units[g].Advance += share;
            k = j;
        }

        for (int g = firstG; g <= lastG; g++)
        {
            FinishUnit(ref units[g], in item, info);
            // Removed characters (hard breaks, collapsed spaces, controls) draw nothing.
            if ((units[g].Flags & UnitFlags.Removed) != 0)
                units[g].GlyphCount = 0;
        }
    }

    // ------------------------------------------------------------------ //
    // ASCII fast path

    /// <summary>
    /// Builds the items, units and segments of a single-style ASCII paragraph straight from the face's
    /// precomputed ASCII table: one glyph per character, pair kerning from the table, breaks after spaces.
    /// Fails (leaving the general pipeline to run) for any character or setting the table cannot answer.
    /// </summary>
    private bool TryPopulateFastSingleAscii(ParagraphStyle style, string text, OpenTypeFace face, StyleInfo main,
        StyleInfo strutStyle, ref Item[] items, ref Unit[] units, out int unitCount, ref Segment[] segments,
        out int segmentCount, out ushort[] glyphs, out float above, out float below, out float xHeight)
    {
        unitCount = segmentCount = 0;
        glyphs = null;
        above = below = xHeight = 0;
        int n = text.Length;
        // The table holds only the primary face's unspaced advances, so letter spacing or any
        // other face means the fast path does not apply.
        if (main.LetterSpacing != 0 || !ReferenceEquals(main.Primary, face))
            return false;
        AsciiFastTable table = face.LayoutData.GetAsciiFastTable(main.Style.Locale);
        if (table is null || !table.IsEnabled)
            return false;
        bool latin = false;
        for (int i = 0; i < n; i++)
        {
            char c = text[i];
            // Every character must be one the table answers for. With space collapsing on, a
            // leading space or a doubled space would need collapsing, so either one fails too.
            if (!IsSafeAsciiBreakChar(c) || !table.IsSafe(c))
                return false;
            if (c == ' ' && style.CollapsesSpaces && (i == 0 || text[i - 1] == ' '))
                return false;
            // The check lowercases ASCII with | 0x20 and then tests the range in unsigned
            // arithmetic. 'Q' becomes 'q' and passes, while a digit underflows to a large value
            // and fails.
            latin |= (uint) ((c | 0x20) - 'a') <= 'z' - 'a';
        }

        float scale = face.Metrics.GetScale(main.Size);
        bool hangSpaces = style.WhiteSpace is not (WhiteSpace.Pre or WhiteSpace.BreakSpaces);
        glyphs = new ushort[n];
        units = new Unit[n];
        for (int i = 0; i < n; i++)
        {
            char c = text[i];
            int index = c - AsciiFastTable.FirstChar;
            int advance = table.Advances[index];
            // Pair kerning with the next character is added to the first character's advance, in
            // font units and before scaling.
            if (i + 1 < n && table.MayHaveKernFirst(c))
                advance += table.GetKerning(c, text[i + 1], latin);
            glyphs[i] = table.Glyphs[index];
            var u = new Unit { Start = i, End = i + 1, Piece = 0, GlyphStart = i, GlyphCount = 1, Advance = advance * scale };
            if (c == ' ')
            {
                // Spaces hang unless white space is preserved. Word spacing is added after
                // scaling. A break comes after a space only when the next character is not a
                // space, so a run of spaces breaks once, at its end.
                u.Flags = UnitFlags.Space | (hangSpaces ? UnitFlags.Hang : UnitFlags.None);
                u.Advance += main.WordSpacing;
                // LB18: a break after the last space of a run.
                if (i + 1 < n && text[i + 1] != ' ')
                    u.Flags |= UnitFlags.BreakAfter;
            }
            units[i] = u;
        }

        ComputeVerticalMetrics(main, face, out float itemAbove, out float itemBelow);
        items = new[]
        {
            new Item
            {
                Start = 0, End = n, Level = 0, Script = latin ? Script.Latin : Script.Common, Style = 0, Face = face,
                Synthetic = SyntheticFor(main, face), Placeholder = -1, Above = itemAbove, Below = itemBelow,
            }
        };
        unitCount = n;
        // BuildSegments reads the unit fields.
        _units = units;
        _unitCount = n;
        segments = BuildSegments();
        segmentCount = segments.Length;
        // Line metrics come from the strut style, not from the text's item.
        ComputeVerticalMetrics(strutStyle, strutStyle.Primary, out above, out below);
        xHeight = strutStyle.Primary.Metrics.XHeight * strutStyle.Primary.Metrics.GetScale(strutStyle.Size);
        return true;
    }

    /// <summary>
    /// Replaces the whole text of a single-style fast-path layout in place, keeping its engine,
    /// paragraph style and text style; false when the new text does not take the fast path.
    /// </summary>
    public bool TryUpdateTextOnlyFastAscii(string text)
        => _engine is not null && text is not null && TryUpdateFastSingleAscii(_engine, _style, text, new List<StyleSpan>());

    /// <summary>
    /// Replaces the text of a fast-path layout in place when the new text takes the same fast path
    /// with the same styles; false leaves the layout untouched.
    /// </summary>
    internal bool TryUpdateFastSingleAscii(TextEngine engine, ParagraphStyle style, string text, List<StyleSpan> spans)
    {
        // Only an unshared fast-path layout qualifies: it must have direct glyphs, no rich data,
        // and the same engine, an equivalent paragraph style and the same text style. The new text
        // must also be non-empty.
        if (_isShared || _directGlyphs is null || _rich is not null || !ReferenceEquals(engine, _engine) ||
            !ParagraphEquivalent(style, _style) || !ReferenceEquals(style.TextStyle, _style.TextStyle) || text.Length == 0)
            return false;
        // At most one span is allowed, and it must cover the whole text with the current style.
        if (spans.Count > 1 || spans.Count == 1 && (spans[0].Start != 0 || spans[0].End != text.Length ||
            !ReferenceEquals(spans[0].Style, _styles[0].Style)))
            return false;
        if (_items[0].Face is not OpenTypeFace face)
            return false;
        Item[] items = null;
        Unit[] units = null;
        Segment[] segments = null;
        // TryPopulateFastSingleAscii assigns _units and _unitCount before it finishes, so the old
        // values are saved here and put back on failure.
        Unit[] oldUnits = _units;
        int oldCount = _unitCount;
        if (!TryPopulateFastSingleAscii(style, text, face, _styles[0], _strutStyle, ref items, ref units, out int unitCount,
                ref segments, out int segmentCount, out ushort[] glyphs, out float above, out float below, out float xHeight))
        {
            _units = oldUnits;
            _unitCount = oldCount;
            return false;
        }
        _style = style;
        _source = text;
        _text = text;
        _shapeText = text;
        _items = items;
        _units = units;
        _unitCount = unitCount;
        _segments = segments;
        _segmentCount = segmentCount;
        _directGlyphs = glyphs;
        _strutAbove = above;
        _strutBelow = below;
        _strutXHeight = xHeight;
        // Every result derived from the old text is dropped. Widths are set to NaN and lines and
        // fragments are cleared, so the next layout starts over.
        _laidOut = false;
        // Cached paint data holds the old glyphs, so none of it may be reused.
        _paintData = null;
        _reusableFastPaintData = null;
        _layoutExtras = null;
        _minIntrinsic = _maxIntrinsic = _maxWidth = float.NaN;
        _lines.Clear();
        _frags.Clear();
        return true;
    }

    // ------------------------------------------------------------------ //
    // Fragment helpers in the list form used by the range queries

    private static void AddOrJoin(int line, float x, float w, bool member, byte level, int start, int end, long key, int seq,
        float se, float ee, List<FragmentBuilder> frags, ref FragmentBuilder current, ref bool open)
    {
        // Wraps the list and the open fragment in the sink and state forms that AddFragmentExtent
        // works on, then copies the state back to the caller.
        var sink = new FragmentSink { frags = frags };
        var state = new OpenFragment { open = open, cur = current };
        AddFragmentExtent(line, x, w, member, level, start, end, key, seq, se, ee, ref sink, ref state);
        current = state.cur;
        open = state.open;
    }

    private static void CloseFragment(List<FragmentBuilder> frags, ref FragmentBuilder current, ref bool open)
    {
        // Same wrapping as AddOrJoin, so closing goes through the shared CloseFragment.
        var sink = new FragmentSink { frags = frags };
        var state = new OpenFragment { open = open, cur = current };
        CloseFragment(ref sink, ref state);
        current = state.cur;
        open = state.open;
    }
}
