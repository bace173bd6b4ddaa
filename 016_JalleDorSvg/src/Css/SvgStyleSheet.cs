namespace JalleDor.Svg.Css;

using JalleDor.Svg.Model;

/// <summary>
/// Stylesheet content of a &lt;style&gt; element: a forgiving flat list of qualified rules. At-rules are
/// skipped with one diagnostic each; selector lists explode into one rule per complex selector; rules
/// whose selectors contain unsupported syntax are ignored wholesale through the same diagnostic.
/// Selectors bucket by their subject key so matching an element against a large stylesheet tests only rules
/// the element could plausibly hit, while still checking the full ancestor chain for the survivors.
/// </summary>
internal sealed class SvgStyleSheet
{
    /// <summary>
    /// A complex selector with more compounds than this fails to parse, so the whole rule it
    /// belongs to is ignored.
    /// </summary>
    const int MaxCompounds = 32;

    readonly List<CssRule> _rules = [];

    // Indexes over the same subject keys. Universal (key-less) subjects are rare in practice and stay in one list.
    readonly Dictionary<string, List<CssRule>> _byId = new(StringComparer.Ordinal);
    readonly Dictionary<string, List<CssRule>> _byClass = new(StringComparer.Ordinal);
    readonly Dictionary<string, List<CssRule>> _byType = new(StringComparer.Ordinal);
    readonly List<CssRule> _universal = [];

    readonly List<CssRule> _matched = [];
    /// <summary>
    /// Shared by every Match call for the lifetime of the sheet and never reset per node; once it
    /// goes negative, no later node gains further rules.
    /// </summary>
    long _budget;
    bool _budgetReported;

    public SvgStyleSheet(long workBudget) => _budget = workBudget;

    public bool IsEmpty => _rules.Count == 0;

    public void Add(string text, DiagnosticBag diag, int offset)
    {
        int i = 0, n = text.Length;
        var decls = new List<CssDeclaration>();
        while (i < n)
        {
            SkipTrivia(text, ref i);
            if (i >= n)
                break;

            if (text[i] == '@')
            {
                int stop = FindAny(text, i, ";{");
                diag.Add(SvgDiagnosticCode.UnsupportedCss, "At-rules in <style> are not supported and were ignored.", offset);
                if (stop < 0)
                    break;
                // A block at-rule is skipped together with its nested braces; a statement at-rule
                // ends at its semicolon.
                i = text[stop] == '{' ? SkipBlock(text, stop) : stop + 1;
                continue;
            }

            int brace = FindAny(text, i, "{");
            // Trailing text with no block adds nothing and reports nothing.
            if (brace < 0)
                break;
            int end = SkipBlock(text, brace);
            string prelude = text.IndexOf("/*", i, brace - i, StringComparison.Ordinal) >= 0
                ? CssDeclarations.StripComments(text, i, brace)
                : text.Substring(i, brace - i);
            // Content stops before the matching close brace; an unclosed block runs to the end.
            int bodyEnd = end > brace + 1 && text[end - 1] == '}' ? end - 1 : end;
            decls.Clear();
            CssDeclarations.Parse(text, brace + 1, bodyEnd, decls, diag, offset);
            i = end;

            // Selectors are parsed after the body, so i already sits past the block when a rule is
            // rejected. Declaration diagnostics are still reported for rejected rules.
            var selectors = ParseSelectorList(prelude);
            if (selectors is null)
            {
                diag.Add(
                    SvgDiagnosticCode.UnsupportedCss,
                    $"Unsupported selector '{Truncate(prelude.Trim())}'; the rule was ignored.",
                    offset);
                continue;
            }
            // A valid rule with an empty body adds no entries.
            if (decls.Count == 0)
                continue;

            var declArray = Compact(decls);
            // All selectors of one list share the same array. Each gets its own Order from the
            // running rule count, in list order.
            foreach (var selector in selectors)
                AddRule(new CssRule(selector, declArray, _rules.Count));
        }
    }

    static CssDeclaration[] Compact(List<CssDeclaration> decls)
    {
        if (decls.Count <= 1)
            return decls.ToArray();
        // Later duplicates of the same (property, importance) win outright, so cascade once here rather
        // than storing each repetition every time the rule matches a node.
        Span<int> last = stackalloc int[(int)SvgProperty.Filter + 1 << 1];
        for (int i = 0; i < decls.Count; i++)
            last[((byte)decls[i].Property << 1) | (decls[i].Important ? 1 : 0)] = i + 1;
        var result = new List<CssDeclaration>();
        for (int i = 0; i < decls.Count; i++)
            if (last[((byte)decls[i].Property << 1) | (decls[i].Important ? 1 : 0)] == i + 1)
                result.Add(decls[i]);
        return result.ToArray();
    }

    static string Truncate(string s) => s.Length > 40 ? s[..40] + "…" : s;

    /// <summary>
    /// Each rule goes into exactly one bucket, chosen by its most selective key: the id, else the
    /// first class, else the type, else universal.
    /// </summary>
    void AddRule(CssRule rule)
    {
        _rules.Add(rule);
        var key = rule.Selector.Subject;
        if (key.Id is not null)
        {
            Bucket(_byId, key.Id).Add(rule);
            return;
        }
        if (key.Classes is { Count: > 0 })
        {
            // Class lists can be long-tailed; index under the first class only.
            Bucket(_byClass, key.Classes[0]).Add(rule);
            return;
        }
        if (key.Type is not null)
        {
            Bucket(_byType, key.Type).Add(rule);
            return;
        }
        _universal.Add(rule);
    }

    static List<CssRule> Bucket(Dictionary<string, List<CssRule>> map, string key)
    {
        if (!map.TryGetValue(key, out var list))
            map[key] = list = [];
        return list;
    }

    /// <summary>
    /// All rules matching <paramref name="node"/>, ordered by ascending specificity then stylesheet order.
    /// Only key-compatible rules are examined, but each survivor is checked against its full ancestor chain;
    /// total work is bounded, after which remaining rules are skipped with one diagnostic.
    /// </summary>
    public List<CssRule> Match(SvgNode node, DiagnosticBag diag)
    {
        // The same list is reused and returned, so callers must finish with it before the next
        // Match.
        _matched.Clear();
        if (_rules.Count == 0)
            return _matched;

        // Only buckets keyed by something the node has are probed; each candidate still runs the
        // full selector test.
        if (node.Id is not null && _byId.TryGetValue(node.Id, out var ids))
            Collect(ids, node);
        foreach (var cls in node.Classes)
            if (_byClass.TryGetValue(cls, out var classes))
                Collect(classes, node);
        if (_byType.TryGetValue(node.Name, out var typed))
            Collect(typed, node);
        Collect(_universal, node);

        // Reported once per sheet, at the first node that finds the budget spent.
        if (_budget < 0 && !_budgetReported)
        {
            _budgetReported = true;
            diag.Add(
                SvgDiagnosticCode.LimitExceeded,
                "Selector matching budget exhausted; remaining style rules were not applied.",
                node.Offset);
        }
        if (_matched.Count > 1)
            _matched.Sort((a, b) => a.Selector.Specificity != b.Selector.Specificity
                ? a.Selector.Specificity.CompareTo(b.Selector.Specificity)
                : a.Order.CompareTo(b.Order));
        return _matched;
    }

    void Collect(List<CssRule> rules, SvgNode node)
    {
        foreach (var rule in rules)
        {
            // Every candidate costs one unit, whether it matches or not; once the budget is spent,
            // the rest of this bucket is skipped.
            if (--_budget < 0)
                return;
            if (MatchFrom(rule.Selector, rule.Selector.Compounds.Length - 1, node))
            {
                _matched.Add(rule);
                // A match also pays for its declarations, which the caller will apply.
                _budget -= rule.Declarations.Length;
            }
        }
    }

    /// <summary>Matches compound <paramref name="index"/> against <paramref name="node"/>, working right to left.</summary>
    bool MatchFrom(CssSelector sel, int index, SvgNode node)
    {
        var compound = sel.Compounds[index];
        // Charged before testing, so a failing compound still costs.
        _budget -= compound.Cost;
        if (_budget < 0 || !compound.Matches(node))
            return false;
        if (index == 0)
            return true;
        // Combinators[k] sits between compounds k and k + 1; Child tries only the immediate
        // parent.
        if (sel.Combinators[index - 1] == CssCombinator.Child)
            return node.Parent is not null && MatchFrom(sel, index - 1, node.Parent);
        // Descendant: any ancestor upward.
        for (var ancestor = node.Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            // Each ancestor tried can recurse upward again, so several descendant combinators
            // backtrack; this per-step charge keeps deep trees bounded.
            if (--_budget < 0)
                return false;
            if (MatchFrom(sel, index - 1, ancestor))
                return true;
        }
        return false;
    }

    static List<CssSelector>? ParseSelectorList(string prelude)
    {
        var list = new List<CssSelector>();
        // A trailing or doubled comma yields an empty part, which fails and drops the whole rule.
        foreach (var part in prelude.Split(','))
        {
            var sel = ParseComplex(part);
            if (sel is null)
                return null;
            list.Add(sel);
        }
        return list;
    }

    static CssSelector? ParseComplex(string s)
    {
        var compounds = new List<CssCompound>();
        var combinators = new List<CssCombinator>();
        int i = 0, n = s.Length;

        SkipWs(s, ref i);
        if (i >= n)
            return null;
        while (true)
        {
            var compound = ParseCompound(s, ref i);
            if (compound is null || compounds.Count >= MaxCompounds)
                return null;
            compounds.Add(compound);

            bool spaced = SkipWs(s, ref i);
            if (i >= n)
                break;
            // '>' also ends a compound, so 'a>b' parses the same as 'a > b'.
            if (s[i] == '>')
            {
                i++;
                SkipWs(s, ref i);
                combinators.Add(CssCombinator.Child);
            }
            else if (spaced)
                combinators.Add(CssCombinator.Descendant);
            else
                return null;
            // A trailing combinator such as 'a >' is rejected; trailing whitespace alone is fine.
            if (i >= n)
                return null;
        }
        if (combinators.Count != compounds.Count - 1)
            return null;
        return new CssSelector([.. compounds], [.. combinators]);
    }

    static CssCompound? ParseCompound(string s, ref int i)
    {
        var c = new CssCompound();
        bool any = false;
        // '*' may still be followed by classes or an id.
        if (i < s.Length && s[i] == '*')
        {
            i++;
            any = true;
        }
        else if (i < s.Length && IsIdentStart(s[i]))
        {
            c.Type = ReadIdent(s, ref i);
            any = true;
        }
        while (i < s.Length)
        {
            char ch = s[i];
            if (ch == '.' || ch == '#')
            {
                i++;
                // A name after '.' or '#' may start with a letter, '_', a non-ASCII char or '-',
                // but not a digit, so '#1a' fails.
                if (i >= s.Length || !IsIdentStart(s[i]) && s[i] != '-')
                    return null;
                string ident = ReadIdent(s, ref i);
                if (ch == '.')
                    (c.Classes ??= []).Add(ident);
                else if (c.Id is not null && c.Id != ident)
                    // Two ids in one compound can never both match; keep an impossible marker so siblings stay valid.
                    c.Id = "\0";
                else
                    c.Id = ident;
                any = true;
            }
            else if (IsSeparator(ch))
                break;
            else
                // Pseudo-classes, attribute selectors, and anything else fails the whole selector.
                return null;
        }
        // If nothing was read, as with a leading '>', there is no compound.
        return any ? c : null;
    }

    static bool IsSeparator(char c) =>
        c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f' || c == '>';

    static bool IsIdentStart(char c) =>
        (uint)(c | 0x20) - 'a' <= 'z' - 'a' || c == '_' || c >= 0x80;

    static bool IsIdentChar(char c) =>
        IsIdentStart(c) || (uint)(c - '0') <= 9 || c == '-';

    static string ReadIdent(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && IsIdentChar(s[i]))
            i++;
        return s[start..i];
    }

    static bool SkipWs(string s, ref int i)
    {
        int start = i;
        while (i < s.Length && IsWs(s[i]))
            i++;
        return i > start;
    }

    static bool IsWs(char c) =>
        c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\f';

    /// <summary>Whitespace and comments only; for skipping where real CSS whitespace is not meaningful.</summary>
    static void SkipTrivia(string s, ref int i)
    {
        while (i < s.Length)
        {
            // Accepts Unicode whitespace here, wider than the five CSS characters IsWs accepts
            // inside selectors.
            if (char.IsWhiteSpace(s[i]))
                i++;
            else if (string.CompareOrdinal(s, i, "/*", 0, 2) == 0)
            {
                int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed comment consumes the rest of the text.
                i = close < 0 ? s.Length : close + 2;
            }
            else if (string.CompareOrdinal(s, i, "<!--", 0, 4) == 0)
                i += 4;
            else if (string.CompareOrdinal(s, i, "-->", 0, 3) == 0)
                i += 3;
            else
                break;
        }
    }

    /// <summary>Index of the first char in <paramref name="chars"/> at or after <paramref name="i"/>, skipping strings and comments.</summary>
    static int FindAny(string s, int i, string chars)
    {
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '"' || c == '\'')
            {
                int close = s.IndexOf(c, i + 1);
                // An unterminated string or comment returns -1, which callers treat as nothing
                // more to find.
                if (close < 0)
                    return -1;
                i = close + 1;
                continue;
            }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int close = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                if (close < 0)
                    return -1;
                i = close + 2;
                continue;
            }
            if (chars.IndexOf(c) >= 0)
                return i;
            i++;
        }
        return -1;
    }

    /// <summary>One past the close brace matching the open brace at <paramref name="open"/>, respecting strings and comments.</summary>
    static int SkipBlock(string s, int open)
    {
        // Depth starts at 0 because the first char found is the open brace itself; an unclosed
        // block runs to the end of the text.
        int depth = 0, i = open;
        while (i < s.Length)
        {
            int j = FindAny(s, i, "{}");
            if (j < 0)
                return s.Length;
            if (s[j] == '{')
                depth++;
            else if (--depth == 0)
                return j + 1;
            i = j + 1;
        }
        return s.Length;
    }
}
