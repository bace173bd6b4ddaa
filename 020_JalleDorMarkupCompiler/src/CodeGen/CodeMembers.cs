using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Markup.Compiler.Parsing;

namespace JalleDor.Markup.Compiler.CodeGen;

/// <summary>
/// Member declarations scanned out of a component's inlined class-body script. Only top-level
/// class-body members count — locals inside method bodies and nested declarations are skipped by
/// brace/paren depth tracking.
/// </summary>
internal sealed class CodeMembers
{
    /// <summary>
    /// The public, non-static properties with a public getter and a public setter or
    /// <c>init</c> accessor, excluding <c>Key</c>.
    /// </summary>
    public List<ComponentPropDeclaration> Props { get; } = new();

    /// <summary>
    /// Fields/properties whose type is <c>State&lt;T&gt;</c>, any accessibility.
    /// </summary>
    public HashSet<string> StateMembers { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Every reactive member (<c>State&lt;T&gt;</c> or <c>Computed&lt;T&gt;</c>, any
    /// accessibility).
    /// </summary>
    public HashSet<string> ReactiveMembers { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether the class body declares an override named <c>PropsEqual</c>. Detection is
    /// name-based, like the rest of this scan.
    /// </summary>
    public bool DeclaresPropsEqual { get; private set; }

    /// <summary>
    /// Whether the class body declares an override named <c>AdoptProps</c>. Detection is
    /// name-based, like the rest of this scan.
    /// </summary>
    public bool DeclaresAdoptProps { get; private set; }

    /// <summary>
    /// Whether the class body declares an override named <c>CanAdoptProps</c>.
    /// </summary>
    public bool DeclaresCanAdoptProps { get; private set; }

    /// <summary>
    /// Scans each inlined script block for member declarations.
    /// </summary>
    public static CodeMembers Scan(IEnumerable<string> codeBlocks)
    {
        // One prop-name set is shared across every block, so a prop declared in two blocks is
        // recorded once and the first declaration wins.
        var result = new CodeMembers();
        var propNames = new HashSet<string>(StringComparer.Ordinal);
        // Blocks are scanned in order, and each block starts with fresh header state.
        foreach (var s in codeBlocks) result.ScanBlock(s, propNames);
        return result;
    }

    private void ScanBlock(string s, HashSet<string> propNames)
    {
        // `last` is the start of the current member header; leading whitespace and comments
        // advance it so the header never opens with trivia.
        int i = 0, last = 0, decl = -1, angle = 0;
        // The character that ended the current header: '(' for a method, '=' for an initializer,
        // '{' for a block member, ';' for a plain field. It stays '\0' until one is seen.
        char stop = '\0';
        // Once an '=' has been seen inside a member, later braces belong to its initializer
        // (object initializers, lambdas) and do not end the member.
        bool sawEquals = false;
        // One probe serves every '(' of a member header, so repeated parentheses are not
        // rescanned.
        CodeMembers.IdentifierProbe probe = default;

        while (i < s.Length)
        {
            // SkipAtom returns i unchanged unless a comment or literal starts at i.
            int next = CSharpScanner.SkipAtom(s, i);
            if (next != i) // comment / string
            {
                // Only trivia moves the header start; a literal at the header start stays part of
                // the header.
                if (last == i && CSharpScanner.IsTriviaAtom(s, i)) last = next;
                i = next;
                continue;
            }

            char c = s[i];
            if (last == i && char.IsWhiteSpace(c)) { last = i + 1; i++; continue; }
            switch (c)
            {
                // Generic brackets are counted only while still in the header, so a '(' inside
                // `List<(int, string)>` is not taken for a method.
                case '<': if (decl < 0) { angle++; i++; continue; } break;
                // The angle > 0 guard keeps a stray '>' from driving the count negative.
                case '>': if (decl < 0 && angle > 0) { angle--; i++; continue; } break;
                case '[':
                {
                    // Attributes and brackets carry no member meaning.
                    var close = CSharpScanner.FindClose(s, i);
                    // An unclosed bracket abandons the rest of the block; members already
                    // classified are kept.
                    if (close < 0) return;
                    i = close + 1;
                    continue;
                }
                case '(':
                {
                    // A '(' ends the header only when a name follows the modifiers, so a tuple
                    // type at the start, as in `(int, int) Pair { get; }`, leaves the header open.
                    if (decl < 0 && angle == 0 && probe.HasIdentifierAfterModifiers(s, last, i)) { decl = i; stop = '('; }
                    var close = CSharpScanner.FindClose(s, i);
                    if (close < 0) return;
                    i = close + 1;
                    continue;
                }
                case '=':
                    // The first top-level '=' marks a field or expression-bodied header, as in
                    // `int x = 1;` or `int X => 5;`.
                    if (decl < 0 && angle == 0) { decl = i; stop = '='; }
                    if (decl >= 0) sawEquals = true;
                    i++;
                    continue;
                case '{':
                {
                    int open = i;
                    // Braces end any generic context, so the angle count is reset.
                    if (decl < 0) { decl = i; stop = '{'; angle = 0; }
                    var close = CSharpScanner.FindClose(s, i);
                    if (close < 0) return;
                    int afterClose = close + 1;

                    // After an '=', braces are initializer content: they are skipped whole, and
                    // the member ends at its ';'.
                    if (!sawEquals)
                    {
                        int nextNonTrivia = SkipWhitespaceAndComments(s, afterClose);
                        // A following `=>` is not an initializer, so it is excluded.
                        if (nextNonTrivia < s.Length
                            && s[nextNonTrivia] == '='
                            && (nextNonTrivia + 1 >= s.Length || s[nextNonTrivia + 1] != '>'))
                        {
                            // An initializer follows the accessor list (`{ get; set; } = value;`).
                            sawEquals = true;
                            i = nextNonTrivia + 1;
                            // The property is classified here because the ';' that ends the
                            // initializer sees stop '{' and skips it.
                            if (stop == '{') Classify(s, last, decl, stop, open, close, propNames);
                            continue;
                        }

                        // Only '{' and '(' can reach this point, because sawEquals is still false.
                        if (stop == '{' || stop == '(')
                            Classify(s, last, decl, stop, open, close, propNames);

                        // A block member: accessors / method body. The next member's header
                        // starts after this close.
                        last = afterClose; decl = -1; stop = '\0'; sawEquals = false; angle = 0;
                    }
                    i = afterClose;
                    continue;
                }
                case ';':
                {
                    // A header with no earlier stop, such as `int count;`, ends at the ';'.
                    if (decl < 0) { decl = i; stop = ';'; }
                    // Stop '{' is excluded because that header was already classified at its
                    // brace.
                    if (stop == '=' || stop == ';' || stop == '(') Classify(s, last, decl, stop, -1, -1, propNames);
                    last = i + 1; decl = -1; stop = '\0'; sawEquals = false; angle = 0; i++;
                    continue;
                }
            }
            i++;
        }
    }

    /// <summary>
    /// Records whichever members the just-completed header declares. <c>(</c>: a method
    /// signature (<c>PropsEqual</c> / <c>AdoptProps</c> / <c>CanAdoptProps</c> overrides).
    /// <c>{</c> / <c>=</c> / <c>;</c>: a property/field (state fields and reactive members;
    /// a public prop when the header is a block property).
    /// </summary>
    private void Classify(string s, int start, int headerEnd, char headerStop, int i0, int close, HashSet<string> propNames)
    {
        var tokens = HeaderTokens(s, start, headerEnd, out int typeStart);
        if (tokens is null) return;
        // Nested type declarations declare no props or reactive state.
        foreach (string w in tokens) if (TypeKeywords.Contains(w)) return;
        // This is the text from the type start to the header stop; for example, `public string?
        // Title {` gives "string? Title".
        string type = s.Substring(typeStart, headerEnd - typeStart).Trim();

        // Method header: only the named overrides become declared-method marks.
        if (headerStop == '(')
        {
            string trimmed = type;
            // The name is cut before '<' only when the text ends in '>', as in `Foo<T>`. With
            // `List<int> Foo` the text ends in "Foo", so the whole text is used.
            int generic = trimmed.IndexOf('<');
            string methodName = LastIdentifier(generic >= 0 && trimmed.EndsWith(">", StringComparison.Ordinal)
                ? trimmed.Substring(0, generic) : trimmed);
            // Only headers carrying the `override` modifier set the declared-method flags.
            if (tokens.Contains("override"))
            {
                switch (methodName)
                {
                    case "PropsEqual": DeclaresPropsEqual = true; break;
                    case "AdoptProps": DeclaresAdoptProps = true; break;
                    case "CanAdoptProps": DeclaresCanAdoptProps = true; break;
                }
            }
            return;
        }

        // For example, "State<int> Count" gives "Count".
        string name = LastIdentifier(type);
        if (name.Length == 0 || name == "this") return; // `this[...]` indexers
        // typeEnd still counts a leading '@', because the name is stripped of it only afterwards.
        int typeEnd = type.Length - name.Length;
        string declType = Normalize(type.Substring(0, typeEnd));
        // A trailing '.' means the name was qualified, as in an explicit interface implementation
        // like `int IFoo.Bar`.
        if (declType.Length == 0 || declType.EndsWith(".", StringComparison.Ordinal)) return; // a `;` chunk that wasn't a single declaration
        if (name.StartsWith("@", StringComparison.Ordinal)) name = name.Substring(1);

        // Reactive fields/properties — public or not, with or without an initializer.
        if (IsStateType(declType)) StateMembers.Add(name);
        if (IsStateType(declType) || IsComputedType(declType)) ReactiveMembers.Add(name);

        // Only members with an accessor list (i0 >= 0) can become props; fields and
        // expression-bodied members never do.
        if (headerStop != '{' || i0 < 0) return;
        if (!tokens.Contains("public") || tokens.Contains("static")) return;
        // `Key` is never a prop; ref-typed members never bind.
        if (name == "Key" || declType.StartsWith("ref ", StringComparison.Ordinal)) return;

        AccessorInfo(s, i0 + 1, close, out bool publicGet, out bool publicSet, out bool publicInit);
        if (!publicGet || !(publicSet || publicInit)) return;
        // A name seen before, in this block or an earlier one, is not added again.
        if (!propNames.Add(name)) return;
        // A prop counts as init-only only when it has no public set.
        Props.Add(new ComponentPropDeclaration(name, declType, publicInit && !publicSet));
    }

    /// <summary>True for <c>State&lt;T&gt;</c> reactive storage, tolerating
    /// <c>global::JalleDor.UI.State&lt;T&gt;</c>.</summary>
    internal static bool IsStateType(string type)
    {
        string t = type;
        if (t.StartsWith("global::", StringComparison.Ordinal)) t = t.Substring(8);
        if (t.StartsWith("JalleDor.UI.", StringComparison.Ordinal)) t = t.Substring(9);
        return t.StartsWith("State<", StringComparison.Ordinal);
    }

    /// <summary>True for <c>Computed&lt;T&gt;</c> reactive storage, tolerating
    /// <c>global::JalleDor.UI.Computed&lt;T&gt;</c>.</summary>
    internal static bool IsComputedType(string type)
    {
        string t = type;
        if (t.StartsWith("global::", StringComparison.Ordinal)) t = t.Substring(8);
        if (t.StartsWith("JalleDor.UI.", StringComparison.Ordinal)) t = t.Substring(9);
        return t.StartsWith("Computed<", StringComparison.Ordinal);
    }

    private static readonly HashSet<string> Modifiers = new(StringComparer.Ordinal)
    {
        "public", "private", "protected", "internal", "static", "readonly", "override",
        "virtual", "new", "sealed", "abstract", "required", "partial", "unsafe", "extern",
        "async", "volatile", "const", "file", "ref", "fixed",
    };

    /// <summary>
    /// A header run with a member-kind keyword (<c>class Item { }</c>): nested type definitions
    /// and similar declarations; none carries props.
    /// </summary>
    private static readonly HashSet<string> TypeKeywords = new(StringComparer.Ordinal)
    {
        "class", "struct", "interface", "enum", "record", "delegate", "event", "operator",
        "implicit", "explicit",
    };

    /// <summary>
    /// The member's identifier-part probe. Incremental: scans forward from the last probed '('
    /// while the member start is unchanged, so the total work is linear in the class body, not
    /// per-'('.
    /// </summary>
    private struct IdentifierProbe
    {
        private int _memberStart;
        private int _scanned;
        private bool _known;
        private bool _found;

        public bool HasIdentifierAfterModifiers(string s, int memberStart, int pos)
        {
            // The header is rescanned only when the member start moves; otherwise the earlier
            // result stands.
            if (!_known || _memberStart != memberStart)
            {
                _known = true;
                _memberStart = memberStart;
                int typeStart;
                var tokens = HeaderTokens(s, memberStart, pos, out typeStart);
                _found = tokens is null; // conservatively presumed a name on unclosed attributes
                _scanned = typeStart;
            }
            // The scan resumes where the last probe stopped, and once a name is found it stays
            // found for this member.
            for (int k = _scanned; !_found && k < pos; k++) if (MarkupParser.IsIdentPart(s[k])) _found = true;
            if (pos > _scanned) _scanned = pos;
            return _found;
        }
    }

    /// <summary>
    /// The modifier tokens of a member header, skipping attributes, plus the index where its
    /// type begins; a type keyword in the type position is included. Null when an attribute
    /// never closes before the boundary.
    /// </summary>
    private static List<string>? HeaderTokens(string s, int start, int end, out int typeStart)
    {
        var tokens = new List<string>();
        int p = start;
        typeStart = start;
        while (p < end)
        {
            p = SkipWhitespaceAndComments(s, p);
            if (p >= end) break;
            if (s[p] == '[')
            {
                int close = CSharpScanner.FindClose(s, p);
                // An attribute must close before the header boundary; otherwise the header is
                // unreadable.
                if (close < 0 || close >= end) return null;
                p = close + 1;
                continue;
            }
            if (!MarkupParser.IsIdentStart(s[p])) break;
            int q = p;
            while (q < end && MarkupParser.IsIdentPart(s[q])) q++;
            string word = s.Substring(p, q - p);
            // The first word that is not a modifier begins the type.
            if (!Modifiers.Contains(word))
            {
                typeStart = p;
                // A type keyword is recorded so that Classify can reject nested type declarations.
                if (TypeKeywords.Contains(word)) tokens.Add(word);
                return tokens;
            }
            tokens.Add(word);
            p = q;
        }
        // A header made only of modifiers has its type start at the boundary.
        typeStart = Math.Min(p, end);
        return tokens;
    }

    /// <summary>
    /// Which accessors are declared in a member's accessor list with public (non-private
    /// /protected/internal) accessibility.
    /// </summary>
    private static void AccessorInfo(string s, int start, int end, out bool publicGet, out bool publicSet, out bool publicInit)
    {
        publicGet = publicSet = publicInit = false;
        // A private, protected or internal modifier covers only the next accessor; a ';' or an
        // accessor body clears it.
        bool nonPublic = false;
        int p = start;
        while (p < end)
        {
            int next = CSharpScanner.SkipAtom(s, p);
            if (next != p) { p = next; continue; }
            char c = s[p];
            if (c == '{' || c == '(' || c == '[')
            {
                int close = CSharpScanner.FindClose(s, p);
                if (close < 0) return;
                p = close + 1;
                if (c == '{') nonPublic = false; // accessor body finished
                continue;
            }
            if (c == ';') { nonPublic = false; p++; continue; }
            // An expression body is skipped up to its ';', so words inside it are never read as
            // accessors.
            if (c == '=' && p + 1 < end && s[p + 1] == '>')
            {
                int q = p + 2;
                while (q < end)
                {
                    int n2 = CSharpScanner.SkipAtom(s, q);
                    if (n2 != q) { q = n2; continue; }
                    if (s[q] == ';') break;
                    if (s[q] == '(' || s[q] == '[' || s[q] == '{')
                    {
                        int close = CSharpScanner.FindClose(s, q);
                        if (close < 0) return;
                        q = close + 1;
                        continue;
                    }
                    q++;
                }
                p = q;
                continue;
            }
            if (MarkupParser.IsIdentStart(c))
            {
                int q = p;
                while (q < end && MarkupParser.IsIdentPart(s[q])) q++;
                switch (s.Substring(p, q - p))
                {
                    case "private": case "protected": case "internal": nonPublic = true; break;
                    case "get": if (!nonPublic) publicGet = true; break;
                    case "set": if (!nonPublic) publicSet = true; break;
                    case "init": if (!nonPublic) publicInit = true; break;
                }
                p = q;
                continue;
            }
            p++;
        }
    }

    private static int SkipWhitespaceAndComments(string s, int i)
    {
        while (i < s.Length)
        {
            if (char.IsWhiteSpace(s[i])) { i++; continue; }
            int next = CSharpScanner.SkipAtom(s, i);
            if (next == i || !CSharpScanner.IsTriviaAtom(s, i)) break;
            i = next;
        }
        return i;
    }

    private static string LastIdentifier(string text)
    {
        int end = text.Length;
        while (end > 0 && char.IsWhiteSpace(text[end - 1])) end--;
        int identStart = end;
        while (identStart > 0 && MarkupParser.IsIdentPart(text[identStart - 1])) identStart--;
        // A verbatim '@' is kept as part of the identifier.
        if (identStart > 0 && text[identStart - 1] == '@') identStart--;
        // The result is "" when the text ends in a non-identifier or a token that cannot start an
        // identifier; for example, "int[]" gives "".
        if (identStart == end || (identStart < end && !MarkupParser.IsIdentStart(text[identStart]) && text[identStart] != '@')) return "";
        return text.Substring(identStart, end - identStart);
    }

    private static string Normalize(string type)
    {
        // Collapses whitespace runs in the type text: dropped around `<`, `>`, `?`, brackets and
        // before `,`; a single space kept after `,` and between words.
        var sb = new StringBuilder(type.Length);
        bool pendingSpace = false;
        for (int j = 0; j < type.Length; j++)
        {
            char ch = type[j];
            // Leading whitespace never produces a space, and trailing whitespace is dropped. For
            // example, "Dictionary < string , int >" gives "Dictionary<string, int>".
            if (char.IsWhiteSpace(ch)) { pendingSpace = sb.Length > 0; continue; }
            if (pendingSpace && ch != '<' && ch != '>' && ch != ',' && ch != '?' && ch != '[' && ch != ']'
                && sb[sb.Length - 1] != '<' && sb[sb.Length - 1] != ',') sb.Append(' ');
            else if (pendingSpace && sb[sb.Length - 1] == ',') sb.Append(' ');
            pendingSpace = false;
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
