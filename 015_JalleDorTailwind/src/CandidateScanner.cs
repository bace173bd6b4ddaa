/*
 * Scans arbitrary text for tokens that may be utility classes, without knowing the file format.
 * The outer loop in Extract skips characters that cannot begin a token. From each start, an inner
 * loop grows the token through plain class characters and through balanced [] and () groups,
 * tracked on a fixed stack of expected closers. A token that ends inside a group, has a mismatched
 * closer or runs past the length limit is dropped along with the rest of its word. Each accepted
 * token goes to Emit, which trims trailing punctuation and deduplicates through the shared seen
 * set.
 */
namespace JalleDor.Tailwind;

/// <summary>Extracts utility class candidates from arbitrary content.</summary>
public static class CandidateScanner
{
    /// <summary>The maximum length of a candidate.</summary>
    public const int MaxCandidateLength = 1024;

    /// <summary>
    /// Deepest [ or ( nesting tracked inside a candidate; opening one more group drops the
    /// candidate instead of overflowing the closers stack.
    /// </summary>
    private const int MaxNesting = 64;

    /// <summary>Extracts the distinct candidates found in the content, in order of appearance.</summary>
    public static List<string> Extract(string content)
    {
        var ordered = new List<string>();
        // A fresh seen set per call means duplicates are removed only within this one content
        // string.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        CandidateScanner.Extract(content, seen, ordered);
        return ordered;
    }

    /// <summary>Extracts candidates not yet in the seen set, appending them to the ordered list.</summary>
    public static void Extract(string content, HashSet<string> seen, List<string>? ordered)
    {
        if (content == null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        if (seen == null)
        {
            throw new ArgumentNullException(nameof(seen));
        }

        var length = content.Length;
        var index = 0;
        // One stack of expected closing characters is reused for every candidate in this call;
        // depth counts the live entries and restarts at zero for each new start.
        var closers = new char[MaxNesting];
        while (index < length)
        {
            if (!CandidateScanner.CanStart(content[index]))
            {
                index++;
                continue;
            }

            var start = index;
            var depth = 0;
            // closed stays true only if the candidate ends with every group balanced and within
            // the length limit; i always marks one past the last consumed character.
            var closed = true;
            var i = index;
            while (i < length)
            {
                var ch = content[i];
                // Inside a group almost any character is accepted, so values such as bg-[#fff] or
                // w-[calc(100%-1rem)] survive; only whitespace ends it here, which leaves depth
                // above zero and drops the candidate.
                if (depth > 0)
                {
                    if (CandidateScanner.IsWhitespace(ch))
                    {
                        break;
                    }

                    // A quote inside a group must close before any whitespace: content-['hi'] is
                    // kept whole, but content-['a b'] stops at the space and is dropped. A
                    // backslash skips the next character, so an escaped quote does not end the
                    // string.
                    if (ch == '\'' || ch == '"' || ch == '`')
                    {
                        var j = i + 1;
                        while (j < length && content[j] != ch && !CandidateScanner.IsWhitespace(content[j]) && j - start < MaxCandidateLength)
                        {
                            if (content[j] == '\\')
                            {
                                j++;
                            }

                            j++;
                        }

                        if (j >= length || content[j] != ch)
                        {
                            closed = false;
                            i = j;
                            break;
                        }

                        // Jumping past the closing quote with continue also skips the length check
                        // below; the quote scan enforces its own limit through j - start.
                        i = j + 1;
                        continue;
                    }

                    if (ch == '[' || ch == '(')
                    {
                        if (depth >= MaxNesting)
                        {
                            closed = false;
                            break;
                        }

                        closers[depth++] = ch == '[' ? ']' : ')';
                    }
                    else if (ch == ']' || ch == ')')
                    {
                        // Closers must match the innermost open group, so [a)] fails at the ')'
                        // and the candidate is dropped.
                        if (closers[depth - 1] != ch)
                        {
                            closed = false;
                            break;
                        }

                        depth--;
                    }

                    i++;
                }
                else if (ch == '[')
                {
                    // Outside a group '[' always opens one; no depth check is needed because depth
                    // is zero in this branch.
                    closers[depth++] = ']';
                    i++;
                }
                else if (ch == '(')
                {
                    // At top level '(' opens a group only right after '-' or '/', as in
                    // w-(--size); in foo(bar) the candidate ends before the parenthesis and foo is
                    // emitted.
                    var previous = i > start ? content[i - 1] : '\0';
                    if (previous != '-' && previous != '/')
                    {
                        break;
                    }

                    closers[depth++] = ')';
                    i++;
                }
                else
                {
                    if (!CandidateScanner.IsCandidateChar(ch))
                    {
                        break;
                    }

                    i++;
                }

                // Up to MaxCandidateLength characters are allowed; consuming the 1025th rejects
                // the candidate.
                if (i - start > MaxCandidateLength)
                {
                    closed = false;
                    break;
                }
            }

            if (depth > 0)
            {
                closed = false;
            }

            if (closed)
            {
                CandidateScanner.Emit(content, start, i, seen, ordered);
            }

            if (!closed)
            {
                // A rejected candidate also discards the rest of its word, up to whitespace or a
                // quote, so its tail is not rescanned as a separate class; stopping at quotes lets
                // scanning resume inside a quoted attribute value.
                while (i < length && !CandidateScanner.IsWhitespace(content[i]) && content[i] != '"' && content[i] != '\'' && content[i] != '`')
                {
                    i++;
                }
            }

            // Guarantees the outer loop advances at least one character even if the inner loop
            // consumed nothing.
            index = i > start ? i : start + 1;
        }
    }

    /// <summary>
    /// Trailing ':', '.', ',', '/' and '\' are stripped, so p-4. in prose yields p-4, and a
    /// candidate made only of such characters is discarded.
    /// </summary>
    private static void Emit(string content, int start, int end, HashSet<string> seen, List<string>? ordered)
    {
        while (end > start && (content[end - 1] == ':' || content[end - 1] == '.' || content[end - 1] == ',' || content[end - 1] == '/' || content[end - 1] == '\\'))
        {
            end--;
        }

        if (end <= start)
        {
            return;
        }

        var candidate = content.Substring(start, end - start);
        // seen.Add both checks and records the candidate; a null ordered list lets callers fill
        // only the seen set.
        if (seen.Add(candidate))
        {
            ordered?.Add(candidate);
        }
    }

    private static bool IsWhitespace(char c)
    {
        return c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == '\v';
    }

    private static bool CanStart(char c)
    {
        // Every start character is also consumed at top level by the inner loop, either as a class
        // character or as an opening '[', so a started candidate is never empty.
        return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '!' || c == '[' || c == '*' || c == '@' || c == '_';
    }

    private static bool IsCandidateChar(char c)
    {
        // Characters accepted outside brackets; anything else, including quotes, ']' and ')', ends
        // a top-level candidate.
        return (c >= 'a' && c <= 'z') ||
               (c >= 'A' && c <= 'Z') ||
               (c >= '0' && c <= '9') ||
               c == '-' ||
               c == '_' ||
               c == ':' ||
               c == '/' ||
               c == '.' ||
               c == '!' ||
               c == '%' ||
               c == '@' ||
               c == '*' ||
               c == '#' ||
               c == '&';
    }
}
