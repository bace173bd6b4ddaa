/*
 * Splits a CSS value string into a tree of words, separators and function nodes, prints that tree
 * back to text, and walks it with the generic Walker. Parse gathers plain text in a buffer, which
 * is flushed as a word when a separator, slash or closing paren ends it. An opening paren turns
 * the buffer into a function name, and later nodes nest inside that function. ToCss rebuilds the
 * text from the tree, and Walk lets callbacks inspect the tree or splice nodes into it.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Tailwind.Internal;

internal static class ValueParser
{
    /// <summary>
    /// Uses the same character set as the separator test in Parse, so that one separator can be
    /// extended into a run: "a , b" yields a single separator " , " rather than three.
    /// </summary>
    private static bool IsSeparatorChar(char c)
        => c == ':' || c == ',' || c == '=' || c == '>' || c == '<' || c == '\n' || c == ' ' || c == '\t';

    /// <summary>
    /// CSS value vocabulary with balanced (). Only treats parens as grouping — no rendering semantics.
    /// </summary>
    public static List<ValueNode> Parse(string input)
    {
        // CRLF is folded to LF so that a line break is a single separator character; a lone CR is
        // left as is and ends up inside a word.
        if (input.IndexOf('\r') >= 0)
        {
            input = input.Replace("\r\n", "\n");
        }

        List<ValueNode> ast = new();
        List<ValueNode> stack = new();
        ValueNode? parent = null;
        var buffer = new StringBuilder();

        // Appends to the innermost open function, or to the top level when no function is open.
        void addNode(ValueNode node)
        {
            if (parent != null)
            {
                parent.Nodes.Add(node);
            }
            else
            {
                ast.Add(node);
            }
        }

        int len = input.Length;
        for (int i = 0; i < len; i++)
        {
            char c = input[i];

            // A backslash and the character after it go into the current word together, so an
            // escaped separator or paren loses its meaning; at end of input the lone backslash is
            // still kept.
            if (c == '\\')
            {
                buffer.Append(c);
                if (i + 1 < len)
                {
                    buffer.Append(input[i + 1]);
                }
                i++;
                continue;
            }

            // A slash always stands as its own one-character word, so "1/2" becomes "1", "/", "2".
            if (c == '/')
            {
                if (buffer.Length > 0)
                {
                    addNode(ValueNode.Word(buffer.ToString()));
                    buffer.Clear();
                }
                addNode(ValueNode.Word("/"));
                continue;
            }

            if (c == ' ' || c == ',' || c == ':' || c == '\t' || c == '\n' || c == '<' || c == '=' || c == '>')
            {
                if (buffer.Length > 0)
                {
                    addNode(ValueNode.Word(buffer.ToString()));
                    buffer.Clear();
                }

                int start = i;
                int j = i + 1;
                while (j < len && IsSeparatorChar(input[j]))
                {
                    j++;
                }
                i = j - 1;
                addNode(ValueNode.Separator(input.Substring(start, j - start)));
                continue;
            }

            // Quoted text, quotes included, is copied into the word buffer so that separators and
            // parens inside it stay literal; a backslash skips the next character. If no closing
            // quote follows, i stays at the quote and only that one character is copied.
            if (c == '"' || c == '\'')
            {
                int start = i;
                for (int j = i + 1; j < len; j++)
                {
                    char ch = input[j];
                    if (ch == '\\')
                    {
                        j++;
                        continue;
                    }
                    if (ch == c)
                    {
                        i = j;
                        break;
                    }
                }

                buffer.Append(input, start, i - start + 1);
                continue;
            }

            // The text just before the paren becomes the function name: "rgb(1 2)" gives a
            // function "rgb" holding word 1, separator " " and word 2, while a bare "(" gives a
            // function with an empty name.
            if (c == '(')
            {
                var funcNode = ValueNode.Function(buffer.ToString(), new List<ValueNode>());
                buffer.Clear();
                addNode(funcNode);
                stack.Add(funcNode);
                parent = funcNode;
                continue;
            }

            // Closing a function flushes the pending word into it and makes the enclosing open
            // function, if any, the new parent.
            if (c == ')')
            {
                ValueNode? funcNode = null;
                if (stack.Count > 0)
                {
                    funcNode = stack[stack.Count - 1];
                    stack.RemoveAt(stack.Count - 1);
                }

                if (buffer.Length > 0)
                {
                    if (funcNode != null)
                    {
                        funcNode.Nodes.Add(ValueNode.Word(buffer.ToString()));
                    }
                    buffer.Clear();
                }

                parent = stack.Count > 0 ? stack[stack.Count - 1] : null;
                continue;
            }

            buffer.Append(c);
        }

        if (buffer.Length > 0)
        {
            ast.Add(ValueNode.Word(buffer.ToString()));
        }

        return ast;
    }

    public static string ToCss(List<ValueNode> nodes)
    {
        var sb = new StringBuilder();
        Print(nodes, sb);
        return sb.ToString();
    }

    private static void Print(List<ValueNode> nodes, StringBuilder sb)
    {
        foreach (var n in nodes)
        {
            switch (n.Kind)
            {
                case ValueKind.Word:
                case ValueKind.Separator:
                    sb.Append(n.Value);
                    break;
                case ValueKind.Function:
                    sb.Append(n.Value).Append('(');
                    if (n.Nodes != null) Print(n.Nodes, sb);
                    sb.Append(')');
                    break;
            }
        }
    }

    /// <summary>
    /// Walker exposes children as lists only, so functions are walked as their child list (see <see cref="Children"/>).
    /// </summary>
    public static List<ValueNode>? Children(ValueNode n) => n.Kind == ValueKind.Function ? n.Nodes : null;

    /// <summary>
    /// Walker edits the lists in place, so a replacement made by a callback changes this tree
    /// itself.
    /// </summary>
    public static void Walk(
        List<ValueNode> nodes,
        Func<ValueNode, WalkContext<ValueNode>, WalkAction<ValueNode>> enter,
        Func<ValueNode, WalkContext<ValueNode>, WalkAction<ValueNode>>? exit = null)
        => Walker.Walk(nodes, n => Children(n), enter, exit);
}
