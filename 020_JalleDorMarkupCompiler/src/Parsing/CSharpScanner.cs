/*
 * Finds where a C# token that can hide brackets ends: a comment, a preprocessor line, a character
 * literal or any kind of string literal. Bracket matching can then step over it without reading
 * its contents. SkipAtom picks a skipper from the first one to three characters. Interpolated and
 * raw strings call SkipHole for each hole, and SkipHole calls back into SkipAtom for strings
 * nested in the hole, so a nesting count rises by one per level. Each skipper returns the index
 * just past what it consumed, and a result equal to the start means nothing was skipped.
 */
using System;

namespace JalleDor.Markup.Compiler.Parsing
{
    // C# 词元扫描器 — 只认词元边界(字符串、字符、注释、预处理指令),不做语义分析。
    // 配对括号时靠它跳过这些词元,避免其中的括号打乱配对。
    internal static class CSharpScanner
    {
        // 插值洞里嵌套字符串的层数上限,超过时视为未闭合、一路扫到串尾。
        private const int MaxNesting = 128;

        // 从 pos 处跳过一个词元(字符串/注释/预处理指令)。非词元字符返回 pos 本身。
        public static int SkipAtom(string s, int pos)
        {
            bool _;
            return SkipAtom(s, pos, out _);
        }

        // 同上,但额外报告"吃到串尾还没闭合"。
        public static int SkipAtom(string s, int pos, out bool unterminated)
        {
            return SkipAtom(s, pos, out unterminated, 0);
        }

        // 这个位置开始是否是 trivia(注释 / 预处理指令)。
        public static bool IsTriviaAtom(string s, int pos)
        {
            // Mirrors the first three cases of SkipAtom, so a true result means SkipAtom at this
            // position would consume at least this comment or directive line.
            return pos + 1 < s.Length && s[pos] == '/' && (s[pos + 1] == '/' || s[pos + 1] == '*')
                || pos < s.Length && s[pos] == '#' && IsAtLineStart(s, pos);
        }

        // 找到与 openPos 处的开括号配对的闭括号位置;找不到返回 -1。
        // openPos 的字符须是 ( [ { 之一。
        public static int FindClose(string s, int openPos)
        {
            // A new matcher with memoization off is built for every call, so no cache array sized
            // to the string is allocated for a single lookup.
            return new DelimiterMatcher(s, false).FindClose(openPos);
        }

        internal static char CloserOf(char c)
        {
            // The '\0' result also serves DelimiterMatcher as its "not an opening bracket" test: a
            // position is pushed as an opener exactly when this returns non-zero.
            switch (c)
            {
                case '(': return ')';
                case '[': return ']';
                case '{': return '}';
                default: return '\0';
            }
        }

        private static int SkipAtom(string s, int pos, out bool unterminated, int nesting)
        {
            unterminated = false;
            // At or past the end nothing is consumed, and the result is not marked unterminated.
            if (pos >= s.Length) return pos;
            char c = s[pos];
            char c2 = pos + 1 < s.Length ? s[pos + 1] : '\0';
            // Nesting above zero comes only from SkipHole, which passes one more level for each
            // string opened inside a hole; past the limit the rest of the input is taken as one
            // unterminated atom instead of recursing further.
            if (nesting > MaxNesting)
            {
                unterminated = true;
                return s.Length;
            }
            // Inputs that match no case fall through to return pos unchanged, such as a '/' not
            // followed by '/' or '*', an '@' with no following quote, or a '#' after other text on
            // its line; callers read that as "no atom here".
            switch (c)
            {
                // Ends at the line break itself, which is left unconsumed.
                case '/' when c2 == '/':
                    // 行注释
                    return LineEnd(s, pos);
                case '/' when c2 == '*':
                    int endBlock = s.IndexOf("*/", pos + 2, StringComparison.Ordinal);
                    if (endBlock < 0) { unterminated = true; return s.Length; }
                    return endBlock + 2;
                // The whole rest of the line is skipped, so brackets in #if or #region text never
                // reach the matcher.
                case '#' when IsAtLineStart(s, pos):
                    return LineEnd(s, pos);
                case '\'':
                    return SkipChar(s, pos, out unterminated);
                case '"':
                    return SkipStringAt(s, pos, 0, false, out unterminated, nesting);

                // 逐字字符串 @"..."
                case '@' when c2 == '"':
                    return SkipVerbatim(s, pos + 2, false, out unterminated, nesting);
                // @$"..."
                case '@' when c2 == '$' && pos + 2 < s.Length && s[pos + 2] == '"':
                    return SkipVerbatim(s, pos + 3, true, out unterminated, nesting);

                // 插值 / 原始插值字符串 $"..."、$$"""..."""、$@"..."
                case '$':
                    // Counts the run of '$', because a raw interpolated string needs that many
                    // braces to open a hole: for $$"""a{{x}}""" the count is 2.
                    int d = pos;
                    while (d < s.Length && s[d] == '$') d++;
                    int dollars = d - pos;
                    if (d < s.Length && s[d] == '"')
                        return SkipStringAt(s, d, dollars, false, out unterminated, nesting);
                    // The $@" form is accepted only with a single dollar; any other '$' run that
                    // is not followed by a quote returns pos as a non-atom.
                    if (dollars == 1 && d + 1 < s.Length && s[d] == '@' && s[d + 1] == '"')
                        return SkipVerbatim(s, d + 2, true, out unterminated, nesting);
                    break;
            }
            return pos;
        }

        // pos 之前同一行是否只有空白。
        internal static bool IsAtLineStart(string s, int pos)
        {
            // Scans backwards; reaching index 0 without meeting a line break counts as line start,
            // so a '#' at the very beginning of the string qualifies.
            for (int i = pos - 1; i >= 0; i--)
            {
                char c = s[i];
                if (c == '\n' || c == '\r') return true;
                if (c != ' ' && c != '\t') return false;
            }
            return true;
        }

        private static int LineEnd(string s, int pos)
        {
            // Returns the index of the first '\n' or '\r' at or after pos, or the length, so the
            // line break itself is never consumed.
            int i = pos;
            while (i < s.Length && s[i] != '\n' && s[i] != '\r') i++;
            return i;
        }

        // 字符字面量 '...':支持 \u、\U、\x 与单字符转义;不闭合时只吃掉开头的 '。
        private static int SkipChar(string s, int pos, out bool unterminated)
        {
            unterminated = true;
            int i = pos + 1;
            if (i >= s.Length) return pos + 1;
            char ch = s[i];
            int end;
            // \x takes one to four hex digits greedily; any other escape is one character, but a
            // backslash before a line break or the end gives no valid body.
            if (ch == '\\')
            {
                char e = i + 1 < s.Length ? s[i + 1] : '\0';
                int start = i + 2;
                if (e == 'u') end = SkipHex(s, start, 4, 4);
                else if (e == 'U') end = SkipHex(s, start, 8, 8);
                else if (e == 'x') end = SkipHex(s, start, 1, 4);
                else end = e == '\0' || e == '\n' || e == '\r' ? -1 : i + 2;
            }
            else if (ch == '\'' || ch == '\n' || ch == '\r')
            {
                // An empty literal '' or a line break right after the opening quote is rejected.
                end = -1;
            }
            else if (char.IsHighSurrogate(ch) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            {
                // A surrogate pair is taken as one character, so both UTF-16 units are consumed
                // before looking for the closing quote.
                end = i + 2;
            }
            else
            {
                end = i + 1;
            }
            if (end >= 0 && end < s.Length && s[end] == '\'')
            {
                unterminated = false;
                return end + 1;
            }
            // On failure only the opening quote is consumed, so a stray apostrophe cannot swallow
            // the brackets that follow it.
            return pos + 1;
        }

        private static int SkipHex(string s, int at, int min, int max)
        {
            // Reads at most max hex digits; fewer than min gives -1, which SkipChar treats as a
            // malformed escape.
            int n = 0;
            while (n < max && at + n < s.Length && IsHex(s[at + n])) n++;
            return n < min ? -1 : at + n;
        }

        private static bool IsHex(char c) =>
            (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');

        // 从 pos 处的双引号开始跳过字符串:三个以上引号为原始字符串,"" 为空串,
        // dollars > 0 时为插值字符串。
        private static int SkipStringAt(string s, int pos, int dollars, bool verbatim,
            out bool unterminated, int nesting)
        {
            // The whole quote run is counted first. Three or more quotes open a raw string whose
            // terminator must be at least that long. Exactly two are a complete empty string, not
            // an open quote followed by a close.
            int q = pos;
            while (q < s.Length && s[q] == '"') q++;
            int quotes = q - pos;
            if (quotes >= 3)
                return SkipRaw(s, q, quotes, dollars, out unterminated, nesting);
            if (quotes == 2)
            {
                // 空字符串
                unterminated = false;
                return pos + 2;
            }
            if (dollars == 0) return SkipRegular(s, pos + 1, out unterminated);
            return SkipInterpolated(s, pos + 1, verbatim, out unterminated, nesting);
        }

        // 普通字符串:反斜杠转义,遇到换行视为未闭合。
        private static int SkipRegular(string s, int i, out bool unterminated)
        {
            unterminated = false;
            while (i < s.Length)
            {
                char c = s[i];
                // A backslash takes the next character with it, so \" does not end the string; the
                // jump can overshoot the end by one, hence the Math.Min below.
                if (c == '\\') { i += 2; continue; }
                if (c == '"') return i + 1;
                // A raw line break ends the literal as unterminated, and the returned index points
                // at the break so scanning resumes there.
                if (c == '\n' || c == '\r') break;
                i++;
            }
            unterminated = true;
            return Math.Min(i, s.Length);
        }

        // 逐字字符串:"" 为转义的引号。
        private static int SkipVerbatim(string s, int i, bool interpolated, out bool unterminated, int nesting)
        {
            // Verbatim strings may span lines; only a lone quote ends them, and if none is found
            // the rest of the input is consumed.
            if (interpolated) return SkipInterpolated(s, i, true, out unterminated, nesting);
            unterminated = false;
            while (i < s.Length)
            {
                if (s[i] == '"')
                {
                    if (i + 1 < s.Length && s[i + 1] == '"') { i += 2; continue; }
                    return i + 1;
                }
                i++;
            }
            unterminated = true;
            return s.Length;
        }

        // 插值字符串:{{ }} 为转义,单个 { 开始一个插值洞。
        private static int SkipInterpolated(string s, int i, bool verbatim, out bool unterminated, int nesting)
        {
            unterminated = false;
            while (i < s.Length)
            {
                char c = s[i];
                // Escapes are checked before holes: a backslash only outside verbatim, a doubled
                // quote only inside it, and {{ or }} as literal braces anywhere.
                if (!verbatim && c == '\\') { i += 2; continue; }
                if (c == '"')
                {
                    if (verbatim && i + 1 < s.Length && s[i + 1] == '"') { i += 2; continue; }
                    return i + 1;
                }
                if (c == '{')
                {
                    if (i + 1 < s.Length && s[i + 1] == '{') { i += 2; continue; }
                    // A single { hands over to SkipHole with one closing brace and the nesting
                    // raised by one; if the hole runs off the end, so does the string.
                    i = SkipHole(s, i + 1, 1, out bool trunc, nesting + 1);
                    if (trunc) { unterminated = true; return i; }
                    continue;
                }
                if (c == '}' && i + 1 < s.Length && s[i + 1] == '}') { i += 2; continue; }
                // Outside verbatim, a line break ends the string as unterminated, and the index
                // returned is the break itself.
                if (!verbatim && (c == '\n' || c == '\r')) break;
                i++;
            }
            unterminated = true;
            return Math.Min(i, s.Length);
        }

        // 原始字符串:以不少于开头数量的引号结束;dollars > 0 时,
        // 连续不少于 dollars 个 { 开始一个插值洞。
        private static int SkipRaw(string s, int i, int quotes, int dollars, out bool unterminated, int nesting)
        {
            unterminated = false;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"')
                {
                    // A quote run shorter than the opening run is content; a run at least that
                    // long closes the string and is consumed whole, so four quotes after a
                    // three-quote opening end after the fourth.
                    int run = i;
                    while (run < s.Length && s[run] == '"') run++;
                    if (run - i >= quotes) return run;
                    i = run;
                    continue;
                }
                if (dollars > 0 && c == '{')
                {
                    // With dollars = 2, {{ opens a hole whose expression starts after the whole
                    // brace run and closes with up to two braces; a single { is literal text.
                    int run = i;
                    while (run < s.Length && s[run] == '{') run++;
                    if (run - i >= dollars)
                    {
                        i = SkipHole(s, run, dollars, out bool trunc, nesting + 1);
                        if (trunc) { unterminated = true; return i; }
                        continue;
                    }
                    i = run;
                    continue;
                }
                i++;
            }
            unterminated = true;
            return s.Length;
        }

        // 跳过插值洞直到其结束的 }(吃掉至多 closeBraces 个)。
        private static int SkipHole(string s, int i, int closeBraces, out bool unterminated, int nesting)
        {
            // Nested strings and comments go through SkipAtom at the raised nesting, all three
            // bracket kinds share one depth counter, and the first } at depth zero ends the hole.
            unterminated = false;
            int parens = 0;  // () [] {} 嵌套深度
            while (i < s.Length)
            {
                int next = SkipAtom(s, i, out bool atomTrunc, nesting);
                if (next > i)
                {
                    // A truncated atom that stops before the end, such as a regular string cut at
                    // a line break, is stepped over; only one that used up the input ends the hole
                    // as unterminated.
                    if (atomTrunc && next >= s.Length) { unterminated = true; return s.Length; }
                    i = next;
                    continue;
                }
                char c = s[i];
                if (c == '(' || c == '[' || c == '{') { parens++; i++; continue; }
                if ((c == ')' || c == ']') && parens > 0) { parens--; i++; continue; }
                if (c == '}')
                {
                    if (parens > 0) { parens--; i++; continue; }
                    int run = i;
                    // Consumes up to closeBraces consecutive '}', one for $"{x}" and two for a $$
                    // raw string, and returns the index after them.
                    for (int k = 0; run < s.Length && s[run] == '}' && k < closeBraces; run++, k++) { }
                    return run;
                }
                // 格式说明:一直跳到 }(:: 不算)。
                if (c == ':' && parens == 0)
                {
                    // A double colon, as in global::System, stays part of the expression. A single
                    // colon at depth zero starts a format clause, which is skipped to the next }
                    // without consuming it. In {x:N2} the scan jumps from ':' to '}', and the
                    // check above then ends the hole.
                    if (i + 1 < s.Length && s[i + 1] == ':') { i += 2; continue; }
                    int colon = i + 1;
                    while (colon < s.Length && s[colon] != '}') colon++;
                    i = colon;
                    continue;
                }
                i++;
            }
            unterminated = true;
            return s.Length;
        }
    }
}
