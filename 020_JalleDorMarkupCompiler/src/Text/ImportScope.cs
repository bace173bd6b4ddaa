using System;
using System.Collections.Generic;
using System.Text;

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
