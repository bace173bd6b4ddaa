using System.Text;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Ast;

// A tree-building port of tailwindcss's css-parser.ts. It assigns no node
// parents and tracks no source positions.
internal static class CssParser
{
    /// <summary>
    /// Lookahead helper: past the end it yields '\0', which matches none of the characters tested,
    /// so checks near the end need no bounds test.
    /// </summary>
    private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

    public static List<AstNode> Parse(string input)
    {
        // A leading byte order mark becomes a space instead of being removed, so the string keeps
        // its length.
        if (input.Length > 0 && input[0] == '\ufeff') input = " " + input.Substring(1);

        var ast = new List<AstNode>();
        var license = new List<AstNode>();

        // The innermost enclosing rule, and the ones we nested out of.
        var stack = new List<AstNode?>();
        // Null means top level, and the stack keeps null entries for it. A top-level block joins
        // the result only when its `}` arrives, while a nested one joins its parent's Nodes as
        // soon as it opens.
        AstNode? current = null;

        var buffer = new StringBuilder();
        var depth = new StringBuilder(); // closing characters owed for `(` and `{`

        int n = input.Length;
        for (int i = 0; i < n; i++) {
            char c = input[i];
            // In a CRLF pair the `\r` is skipped, so the `\n` alone goes through the checks below.
            if (c == '\r' && i + 1 < n && input[i + 1] == '\n') continue;

            // An escape copies the backslash and the next character verbatim and steps past both,
            // so an escaped quote, brace or semicolon is not treated as syntax here.
            if (c == '\\') {
                buffer.Append(c);
                if (i + 1 < n) buffer.Append(input[i + 1]);
                i++;
                continue;
            }

            if (c == '/' && i + 1 < n && input[i + 1] == '*') {
                int start = i;
                int end = -1;
                for (int j = i + 2; j < n; j++) {
                    if (input[j] == '*' && j + 1 < n && input[j + 1] == '/') { end = j + 1; break; }
                }
                // An unclosed comment runs to the end of the input.
                if (end == -1) end = n - 1;
                i = end;

                var comment = input.Substring(start, end - start + 1);
                if (comment.Length >= 4 && comment[2] == '!') {
                    license.Add(AstNode.Comment(comment.Substring(2, comment.Length - 4)));
                }
                continue;
            }

            if (c == '\'' || c == '"') {
                // If the string never closes, ParseString returns i, so only the quote itself is
                // copied and scanning resumes after it.
                var end = ParseString(input, i, c);
                buffer.Append(input, i, end - i + 1);
                i = end;
                continue;
            }

            // Collapse runs of whitespace to a single space.
            if (c is ' ' or '\n' or '\t'
                && i + 1 < n && (input[i + 1] is ' ' or '\n' or '\t'
                                 || (input[i + 1] == '\r' && i + 2 < n && input[i + 2] == '\n'))) {
                // A whitespace character followed by more whitespace is skipped, so only the last
                // of a run reaches the checks below.
                continue;
            }
            // A lone newline inside text becomes a space unless the buffer already ends in
            // whitespace. With an empty buffer it falls through and is dropped as leading
            // whitespace further down.
            if (c == '\n' && buffer.Length > 0) {
                char prev = buffer[buffer.Length - 1];
                if (prev is not (' ' or '\n' or '\t')) buffer.Append(' ');
                continue;
            }

            // `<!--` `-->`, prettier's hack for embedded CSS.
            if (stack.Count == 0 && buffer.Length == 0
                && ((c == '-' && At(input, i + 1) == '-' && At(input, i + 2) == '>')
                    || (c == '<' && At(input, i + 1) == '!' && At(input, i + 2) == '-' && At(input, i + 3) == '-'))) {
                // With the loop's own increment this skips all three characters of `-->` or all
                // four of `<!--`. It applies only at top level with nothing buffered.
                i += c == '-' ? 2 : 3;
                continue;
            }

            // Custom property: read the value by balancing brackets, up to the
            // `;` or `}` that ends it.
            if (c == '-' && At(input, i + 1) == '-' && buffer.Length == 0) {
                // Closing brackets owed inside the value. A `;` or `}` ends the declaration only
                // while this is empty.
                var closers = new StringBuilder();
                int valueStart = i;
                int colonIdx = -1;
                int end = -1; // where the declaration ended, once found
                int value = 0; // end of the last character that could belong to the value

                for (int j = i + 2; j < n; j++) {
                    char ch = input[j];
                    if (ch == '\\') {
                        j++;
                    } else if (ch == '\'' || ch == '"') {
                        j = ParseString(input, j, ch);
                    } else {
                        if (ch == '/' && At(input, j + 1) == '*') {
                            int e = -1;
                            for (int k = j + 2; k < n; k++) {
                                if (input[k] == '*' && At(input, k + 1) == '/') { e = k + 1; break; }
                            }
                            if (e != -1) j = e;
                            // Jumping to the comment's end with continue also skips the update of
                            // value below. A comment at the tail of the value therefore falls
                            // outside the bound passed to ParseDeclaration. An unclosed comment is
                            // scanned as ordinary text after its `/`.
                            continue;
                        }

                        if (colonIdx == -1 && ch == ':') {
                            // The buffer is empty when this branch starts, so this is the colon's
                            // offset from the `--`.
                            colonIdx = buffer.Length + j - valueStart;
                        }
                        // A `;` inside brackets, as in a data URI, does not end the declaration.
                        else if (ch == ';' && closers.Length == 0) {
                            buffer.Append(input, valueStart, j - valueStart);
                            end = j;
                            break;
                        }
                        else if (ch == '(') closers.Append(')');
                        else if (ch == '[') closers.Append(']');
                        else if (ch == '{') closers.Append('}');
                        else if (ch == '}' && closers.Length == 0) {
                            // `.foo { --bar: red }`: the `}` is read again to close the block.
                            end = j - 1;
                            buffer.Append(input, valueStart, j - valueStart);
                            break;
                        } else if (ch is ')' or ']' or '}') {
                            // A closer that does not match the innermost opener is ignored, not
                            // rejected.
                            if (closers.Length > 0 && ch == closers[closers.Length - 1]) closers.Length -= 1;
                        }
                    }

                    if (closers.Length > 128) {
                        throw new TailwindException("Custom property value is nested too deeply.");
                    }

                    // value ends after the last non-whitespace character, so ParseDeclaration cuts
                    // trailing spaces before `;` or `}`. In `--x: 1 ;` it points just after the
                    // `1`.
                    if (ch is not (' ' or '\t' or '\n' or '\r')) value = j + 1 - valueStart;
                }

                // When no terminator is found, the rest of the input is the declaration, and
                // setting i to n ends the main loop.
                if (end == -1) {
                    buffer.Clear();
                    buffer.Append(input, valueStart, n - valueStart);
                    i = n;
                } else {
                    // For `;`, i lands on it and the loop moves past it. For `}`, i is one before
                    // it, so the next pass closes the block.
                    i = end;
                }

                var node = ParseDeclaration(buffer.ToString(), colonIdx, value);
                if (node is null) throw new TailwindException("Invalid custom property, expected a value");
                if (current is not null) current.Nodes.Add(node);
                else ast.Add(node);
                buffer.Clear();
                continue;
            }

            // prettier sometimes emits `@apply underline;`, which is not valid css.
            if (c == ';' && buffer.Length > 0 && buffer[0] == '@') {
                // The buffered at-rule has no block, so it gets an empty child list and is
                // attached where a declaration would be.
                var node = AstNode.ParseAtRule(buffer.ToString(), new List<AstNode>());
                if (current is not null) current.Nodes.Add(node);
                else ast.Add(node);
                buffer.Clear();
                continue;
            }

            // A `;` inside parentheses is part of the value.
            if (c == ';' && (depth.Length == 0 || depth[depth.Length - 1] != ')')) {
                var node = ParseDeclaration(buffer.ToString());
                if (node is null) {
                    // An empty buffer, as in `;;`, is ignored; text without a colon is an error.
                    if (buffer.Length == 0) continue;
                    throw new TailwindException($"Invalid declaration: `{buffer.ToString().Trim()}`");
                }
                if (current is not null) current.Nodes.Add(node);
                else ast.Add(node);
                buffer.Clear();
                continue;
            }

            // A `{` inside parentheses is plain text. Otherwise the buffer names the new block,
            // which is attached to its parent at once. The parent is pushed so the matching `}`
            // can restore it.
            if (c == '{' && (depth.Length == 0 || depth[depth.Length - 1] != ')')) {
                depth.Append('}');
                if (depth.Length > 128) throw new TailwindException("CSS is nested too deeply.");
                var node = AstNode.RuleOrAtRule(buffer.ToString().Trim());
                if (current is not null) current.Nodes.Add(node);
                stack.Add(current);
                current = node;
                buffer.Clear();
                continue;
            }

            if (c == '}' && (depth.Length == 0 || depth[depth.Length - 1] != ')')) {
                if (depth.Length == 0) throw new TailwindException("Missing opening {");
                depth.Length -= 1;
                // Text left before `}` is a last at-rule or declaration written without a `;`. At
                // top level a leftover that does not start with `@` is discarded.
                if (buffer.Length > 0) {
                    if (buffer[0] == '@') {
                        var node = AstNode.ParseAtRule(buffer.ToString(), new List<AstNode>());
                        if (current is not null) current.Nodes.Add(node);
                        else ast.Add(node);
                        buffer.Clear();
                    } else {
                        var str = buffer.ToString();
                        int colonIdx = str.IndexOf(':');
                        if (current is not null) {
                            var node = ParseDeclaration(str, colonIdx);
                            if (node is null) throw new TailwindException($"Invalid declaration: `{str.Trim()}`");
                            current.Nodes.Add(node);
                        }
                    }
                }
                var parent = stack.Count > 0 ? stack[stack.Count - 1] : null;
                if (stack.Count > 0) stack.RemoveAt(stack.Count - 1);
                // A block whose parent is null is top level and joins the result only now.
                if (parent is null && current is not null) ast.Add(current);
                current = parent;
                buffer.Clear();
                continue;
            }

            // Parentheses stay in the buffer; depth only records the owed `)`, which makes `;`,
            // `{` and `}` inside them plain text. A `)` that does not close a `(` is an error.
            if (c == '(') { depth.Append(')'); if (depth.Length > 256) throw new TailwindException("CSS is nested too deeply."); buffer.Append(c); continue; }
            if (c == ')') {
                if (depth.Length == 0 || depth[depth.Length - 1] != ')') throw new TailwindException("Missing opening (");
                depth.Length -= 1;
                buffer.Append(c);
                continue;
            }

            // Leading whitespace of a new token is dropped.
            if (buffer.Length == 0 && (c == ' ' || c == '\n' || c == '\t')) continue;
            buffer.Append(c);
        }

        // After the last character, leftover text is handled here. An at-rule is added at top
        // level. A declaration is added only when no bracket is owed, and is dropped without error
        // if it has no colon.
        if (buffer.Length > 0 && buffer[0] == '@') {
            ast.Add(AstNode.ParseAtRule(buffer.ToString(), new List<AstNode>()));
        } else if (buffer.Length > 0 && depth.Length == 0) {
            var node = ParseDeclaration(buffer.ToString());
            if (node is not null) {
                if (current is not null) current.Nodes.Add(node);
                else ast.Add(node);
            }
        }

        // A block still open at the end raises an error naming the innermost rule or at-rule.
        if (depth.Length > 0 && current is not null) {
            if (current.Kind == AstKind.Rule) throw new TailwindException($"Missing closing }} at {current.Selector}");
            if (current.Kind == AstKind.AtRule) throw new TailwindException($"Missing closing }} at {current.Name} {current.Params}");
        }

        if (license.Count > 0) {
            license.AddRange(ast);
            return license;
        }
        return ast;
    }

    // Returns the index of the matching quote. A string that runs to the end of
    // the input returns `start`.
    private static int ParseString(string input, int start, char quote)
    {
        // Returns the closing quote's index, skipping escaped characters. A string may not cross a
        // line: a raw newline, or a `;` right before one, throws. The message shows the text so
        // far, closed with the quote.
        for (int i = start + 1; i < input.Length; i++) {
            char c = input[i];
            if (c == '\\') { i++; continue; }
            if (c == quote) return i;
            if (c == ';' && (At(input, i + 1) == '\n' || (At(input, i + 1) == '\r' && At(input, i + 2) == '\n'))) {
                throw new TailwindException($"Unterminated string: {input.Substring(start, i - start + 1) + quote}");
            }
            if (c == '\n' || (c == '\r' && At(input, i + 1) == '\n')) {
                throw new TailwindException($"Unterminated string: {input.Substring(start, i - start) + quote}");
            }
        }
        return start;
    }

    // `colonIdx == -2` means "not precomputed"; `end` bounds the value.
    public static AstNode? ParseDeclaration(string buffer, int colonIdx = -2, int end = -1)
    {
        // An explicit -1 means the caller already found no colon, so it also returns null.
        if (colonIdx == -2) colonIdx = buffer.IndexOf(':');
        if (colonIdx == -1) return null;
        // end is clamped to the buffer; the custom-property path passes the end of its trimmed
        // value here.
        if (end < 0 || end > buffer.Length) end = buffer.Length;

        var property = buffer.Substring(0, colonIdx).Trim();
        var valueRaw = TrimValue(Js.Slice(buffer, colonIdx + 1, end));

        const string suffix = "!important";
        int index = valueRaw.Length - suffix.Length;
        // The suffix counts only when its `!` is not escaped. `color: red !important` gives value
        // `red` with Important set, while `a\!important` stays in the value as written.
        if (valueRaw.EndsWith(suffix, StringComparison.Ordinal) && !IsEscaped(valueRaw, index)) {
            return AstNode.Decl(property, TrimValue(valueRaw.Substring(0, index)), true);
        }
        return AstNode.Decl(property, valueRaw);
    }

    private static string TrimValue(string s)
    {
        s = s.TrimStart();
        var trimmed = s.TrimEnd();
        // An escaped trailing whitespace character belongs to the value and is kept. For `a\`
        // followed by two spaces the result is `a\` and one space.
        if (trimmed.Length < s.Length && IsEscaped(s, trimmed.Length)) return s.Substring(0, trimmed.Length + 1);
        return trimmed;
    }

    private static bool IsEscaped(string s, int index)
    {
        // Counts the backslashes directly before index. An odd count means the character at index
        // is escaped, so after `\\` it is not escaped.
        int count = 0;
        while (index - 1 - count >= 0 && s[index - 1 - count] == '\\') count++;
        return count % 2 == 1;
    }
}
