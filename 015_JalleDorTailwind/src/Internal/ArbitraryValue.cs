/*
 * Checks and decodes arbitrary bracket values. IsValid scans brackets, quotes and escapes without
 * building a tree. Decode turns underscores into spaces; input containing '(' is parsed into a
 * ValueParser tree so that function arguments can be handled according to the function name, then
 * serialized and passed through DataTypes.AddWhitespaceAroundMathOperators. DecodeChecked runs
 * IsValid before Decode, and MaxDepth bounds both the scan's bracket stack and the decoder's
 * recursion.
 */
namespace JalleDor.Tailwind.Internal;

// arbitrary-value.js -- scan-only well-formedness check and the underscore decoders.
internal static class ArbitraryValue
{
    /// <summary>
    /// Shared nesting limit: in IsValid, more than 128 open brackets makes the input invalid, and
    /// in RecursivelyDecode, nodes deeper than this are left undecoded.
    /// </summary>
    const int MaxDepth = 128;

    // Scan-only well-formedness check (no AST).
    public static bool IsValid(string input)
    {
        // Holds the closer expected for each open '(' or '[', with the innermost last.
        var stack = new List<char>();
        int len = input.Length;
        for (int i = 0; i < len; i++)
        {
            char c = input[i];
            switch (c)
            {
                case '{': continue;
                // A backslash skips the next character, so an escaped bracket or quote is never
                // counted.
                case '\\': i++; continue;
                case '"': case '\'':
                    while (true)
                    {
                        // An unterminated quote runs to the end of input and is not an error in
                        // itself; the result then depends only on whether the stack is empty.
                        if (++i >= len) break;
                        char sub = input[i];
                        if (sub == '\\') { i++; continue; }
                        if (sub == c) break;
                    }
                    continue;
                case '(': case '[': stack.Add(c == '(' ? ')' : ']'); if (stack.Count > MaxDepth) return false; continue;
                case ')': case ']': case '}':
                    // A closer with nothing open fails, including '}', so "}" alone is invalid,
                    // while "(}" fails only because '(' is still open at the end.
                    if (stack.Count == 0) return false;
                    if (c == stack[^1]) { stack.RemoveAt(stack.Count - 1); continue; }
                    if (c == '}') continue; // ignore closing curly braces
                    return false;
                // A semicolon is allowed only inside brackets: "a;b" fails and "calc(1;2)" passes.
                case ';': if (stack.Count == 0) return false; continue;
            }
        }
        return stack.Count == 0;
    }

    public static string? DecodeChecked(string input) => IsValid(input) ? Decode(input) : null;

    // Decode full arbitrary input.
    public static string Decode(string input)
    {
        // Without '(' there are no functions, so the tree and the math-operator spacing are both
        // skipped.
        if (input.IndexOf('(') == -1) return ConvertUnderscores(input, skipUnderscoreToSpace: false);
        var ast = ValueParser.Parse(input);
        RecursivelyDecode(ast, 0);
        return DataTypes.AddWhitespaceAroundMathOperators(ValueParser.ToCss(ast));
    }

    public static string ConvertUnderscores(string input, bool skipUnderscoreToSpace)
    {
        if (input.IndexOf('_') < 0) return input; // nothing to convert -- avoid the builder/alloc ("hot path")
        var builder = new System.Text.StringBuilder(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            char c = input[i];
            // An escaped underscore becomes a literal '_' and its backslash is dropped; other
            // backslashes are copied. For example, "a_b\_c" gives "a b_c", or "a_b_c" with
            // skipUnderscoreToSpace.
            if (c == '\\' && i + 1 < input.Length && input[i + 1] == '_') { builder.Append('_'); i++; }
            else if (c == '_' && !skipUnderscoreToSpace) { builder.Append(' '); }
            else { builder.Append(c); }
        }
        return builder.ToString();
    }

    static void RecursivelyDecode(List<ValueNode> ast, int depth)
    {
        if (depth > MaxDepth) return;
        foreach (var node in ast)
        {
            switch (node.Kind)
            {
                case ValueKind.Function:
                {
                    // Only the function name is converted here; the arguments are not visited at
                    // all.
                    if (node.Value == "url" || node.Value.EndsWith("_url", StringComparison.Ordinal))
                    {
                        // Do not convert underscores inside url() functions.
                        node.Value = ConvertUnderscores(node.Value, false);
                    }
                    else if (node.Value == "var" || node.Value.EndsWith("_var", StringComparison.Ordinal)
                            || node.Value == "theme" || node.Value.EndsWith("_theme", StringComparison.Ordinal))
                    {
                        node.Value = ConvertUnderscores(node.Value, false);
                        // The first argument to var functions is a dashed ident, so underscores
                        // should be converted. All other args should be plain css decoded.
                        for (int i = 0; i < node.Nodes.Count; i++)
                        {
                            // The first Word argument only has its escaped underscores unescaped,
                            // so "--my_var" keeps its underscore; every other argument is decoded
                            // on its own through a one-element list.
                            if (i == 0 && node.Nodes[i].Kind == ValueKind.Word)
                                node.Nodes[i].Value = ConvertUnderscores(node.Nodes[i].Value, true);
                            else
                                RecursivelyDecode(new() { node.Nodes[i] }, depth + 1);
                        }
                    }
                    else
                    {
                        node.Value = ConvertUnderscores(node.Value, false);
                        RecursivelyDecode(node.Nodes, depth + 1);
                    }
                    break;
                }
                // Word and Separator values are converted; other node kinds keep their text.
                case ValueKind.Word:
                case ValueKind.Separator:
                    node.Value = ConvertUnderscores(node.Value, false);
                    break;
            }
        }
    }
}
