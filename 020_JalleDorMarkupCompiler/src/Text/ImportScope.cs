using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Markup.Compiler.Analysis;
using JalleDor.Markup.Compiler.Syntax;

namespace JalleDor.Markup.Compiler;

/// <summary>The namespace a component is compiled in and the namespaces its markup imports.</summary>
public sealed class ImportScope
{
    public ImportScope(string? currentNamespace, List<string> imports)
    {
        CurrentNamespace = currentNamespace;
        Imports = imports;
    }

    public string? CurrentNamespace { get; }
    public IReadOnlyList<string> Imports { get; }
}

/// <summary>Name checks shared by the emitter and the editor: class names and "did you mean".</summary>
public static class MarkupValidator
{
    /// <summary>The component class name a file path gives: its file name up to the first dot, made a valid identifier.</summary>
    public static string ClassNameFromPath(string path)
    {
        string name = path;
        int slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        if (slash >= 0) name = name.Substring(slash + 1);
        int dot = name.IndexOf('.');
        if (dot > 0) name = name.Substring(0, dot);
        var sb = new StringBuilder(name.Length + 1);
        foreach (char c in name) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
        if (sb.Length == 0 || char.IsDigit(sb[0])) sb.Insert(0, '_');
        return sb.ToString();
    }

    /// <summary>Whether <paramref name="name"/> is a C# identifier (letter or _ first, then letters, digits, _).</summary>
    public static bool IsValidClassName(string name)
    {
        if (string.IsNullOrEmpty(name) || !(char.IsLetter(name[0]) || name[0] == '_')) return false;
        foreach (char c in name)
            if (!(char.IsLetterOrDigit(c) || c == '_')) return false;
        return true;
    }

    /// <summary>The candidate closest to <paramref name="value"/> (edit distance at most a third of its length, min 2), or null.</summary>
    public static string? Nearest(string value, IEnumerable<string> candidates)
    {
        string? best = null;
        int bestDistance = int.MaxValue;
        int limit = Math.Max(2, value.Length / 3);
        foreach (string candidate in candidates)
        {
            int d = Distance(value.ToLowerInvariant(), candidate.ToLowerInvariant());
            if (d < bestDistance) { bestDistance = d; best = candidate; }
        }
        return bestDistance <= limit ? best : null;
    }

    /// <summary>
    /// The checks after parsing: AW4013 a file name that is no class name, AW4002 an unknown
    /// lower-case element, AW4004 an enumerated attribute with a value it does not take, AW4008
    /// (warning) an element repeated by a loop without <c>@key</c>.
    /// </summary>
    internal static void Validate(DocumentSyntax document, DiagnosticBag diagnostics, string? path)
    {
        if (path != null)
        {
            string file = path.Substring(Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\')) + 1);
            int dot = file.IndexOf('.');
            string name = dot > 0 ? file.Substring(0, dot) : file;
            if (name != "_Imports" && !IsValidClassName(name))
                diagnostics.Error("AW4013", new TextSpan(0, 0), "文件名 " + file + " 不是有效的组件类名");
        }

        var stack = new Stack<SyntaxNode>();
        stack.Push(document);
        while (stack.Count > 0)
        {
            SyntaxNode node = stack.Pop();
            if (node is ElementSyntax e && e.ElementKind == ElementKind.Intrinsic)
            {
                if (!IntrinsicElements.IsIntrinsic(e.Name) && RuntimeElements.TypeOf(e.Name) == null)
                {
                    string? nearest = Nearest(e.Name, IntrinsicElements.Names);
                    diagnostics.Error("AW4002", e.NameSpan, "未知的元素 <" + e.Name + ">" + (nearest != null ? "，是否是 <" + nearest + ">？" : ""));
                }
                foreach (AttributeSyntax a in e.Attributes)
                {
                    string? literal = a.Value?.LiteralValue;
                    if (a.IsDirective || literal == null || !IntrinsicElements.TryGetAttribute(e.Name, a.Name, out IntrinsicAttributeInfo info)
                        || info.Type != AttributeValueType.Enum || ((IList<string>)info.EnumValues).Contains(literal.Trim())) continue;
                    string? nearest = Nearest(literal.Trim(), info.EnumValues);
                    diagnostics.Error("AW4004", a.Value!.Span, "属性 " + a.Name + " 的值 \"" + literal + "\" 无效" + (nearest != null ? "，是否是 \"" + nearest + "\"？" : ""));
                }
            }
            if (node is LoopSyntax loop)
                foreach (SyntaxNode item in loop.Body.Nodes)
                    if (item is ElementSyntax repeated && repeated.FindAttribute("@key") == null)
                        diagnostics.Warning("AW4008", repeated.NameSpan, "循环中的 <" + repeated.Name + "> 缺少 @key，重新排序时无法按身份复用");
            // SVG content is a document of its own, not runtime elements.
            if (node is ElementSyntax { Name: "svg" }) continue;
            foreach (SyntaxNode child in node.ChildNodes()) stack.Push(child);
        }
    }

    private static int Distance(string a, string b)
    {
        var row = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) row[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int diag = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int up = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diag + (a[i - 1] == b[j - 1] ? 0 : 1));
                diag = up;
            }
        }
        return row[b.Length];
    }
}
