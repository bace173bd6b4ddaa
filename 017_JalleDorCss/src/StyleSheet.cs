using JalleDor.Css.Syntax;
using System.Collections.Generic;

namespace JalleDor.Css;

/// <summary>
/// Immutable preliminary parse result for a CSS source string.
/// </summary>
public sealed class StyleSheet
{
    #region Declaration

    private StyleSheet(string text, string? sourceName, IReadOnlyList<CssRule> rules, IReadOnlyList<CssDiagnostic> diagnostics)
    {
        Text = text;
        SourceName = sourceName;
        Rules = rules;
        Diagnostics = diagnostics;
    }

    /// <summary>
    /// Gets the source text.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Gets the optional source display name.
    /// </summary>
    public string? SourceName { get; }

    /// <summary>
    /// Gets the top-level rules.
    /// </summary>
    public IReadOnlyList<CssRule> Rules { get; }

    /// <summary>
    /// Gets diagnostics reported while parsing.
    /// </summary>
    public IReadOnlyList<CssDiagnostic> Diagnostics { get; }

    #endregion

    /// <summary>
    /// Parses CSS producing a preliminary immutable stylesheet.
    /// </summary>
    public static StyleSheet Parse(string text, string? sourceName = null)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));

        List<CssDiagnostic> diagnostics = new();
        CssParser parser = new(new CssSourceText(text), diagnostics);
        List<CssRule> rules = parser.ParseStyleSheet();
        return new StyleSheet(text, sourceName, rules, diagnostics);
    }


    /// <summary>
    /// Reparses only edited CSS blocks when the unchanged prefix is compatible.
    /// </summary>
    public static StyleSheet ParseIncremental(string text, string? sourceName, StyleSheet previous, int changedAt)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        if (previous is null) throw new ArgumentNullException(nameof(previous));
        if (changedAt < 0 || changedAt > text.Length)
            throw new ArgumentOutOfRangeException(nameof(changedAt));

        // A different prefix cannot be safely extended, so the complete sheet
        // is parsed again for correctness.
        if (changedAt > previous.Text.Length
            || string.CompareOrdinal(previous.Text, 0, text, 0, changedAt) != 0)
        {
            return Parse(text, sourceName);
        }

        List<CssRule> boundaryRules = new(previous.Rules.Count + 4);
        // Stays true only while every kept rule is an import, a layer statement, or an unknown
        // at-rule whose IsKnownUnsupported is false. With no kept rules it stays true.
        bool reparsePreservedStructuralBlock = true;
        foreach (var rule in previous.Rules)
        {
            // A rule ending at or before changedAt lies wholly in the unchanged prefix, so it is
            // reused with its positions as they were.
            if (rule.Range.End.Offset <= changedAt)
            {
                boundaryRules.Add(rule);
                if (rule is not (CssImportRule or CssLayerStatementRule)
                    && rule is not CssUnknownAtRule { IsKnownUnsupported: false })
                {
                    reparsePreservedStructuralBlock = false;
                }
                continue;
            }
            // The first rule starting at or after changedAt ends the scan, and it and all later
            // rules are rebuilt. With rules at [0,3) and [3,6), an edit at 3 keeps the first rule,
            // while an edit at 4 lands inside the second and forces a full parse.
            if (rule.Range.Start.Offset >= changedAt)
                break;
            return Parse(text, sourceName);
        }

        List<CssDiagnostic> boundaryDiagnostics = new();
        foreach (var diagnostic in previous.Diagnostics)
        {
            if (diagnostic.Range.End.Offset <= changedAt)
            {
                boundaryDiagnostics.Add(diagnostic);
                continue;
            }
            // A diagnostic spanning changedAt forces a full parse. Those starting at or after
            // changedAt are dropped. The loop never stops early, so diagnostics need not be
            // sorted.
            if (diagnostic.Range.Start.Offset < changedAt)
                return Parse(text, sourceName);
        }

        // New diagnostics are appended after the kept ones.
        CssParser parser = new(new CssSourceText(text), boundaryDiagnostics);
        boundaryRules.AddRange(parser.ParseStyleSheet(changedAt, reparsePreservedStructuralBlock));
        return new StyleSheet(text, sourceName, boundaryRules, boundaryDiagnostics);
    }


    /// <summary>
    /// Parses a style attribute or other declaration-only list.
    /// </summary>
    public static IReadOnlyList<CssDeclaration> ParseDeclarations(string text, List<CssDiagnostic>? diagnostics = null)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));

        // With no list given, diagnostics go to a throwaway list and are lost.
        CssParser parser = new(new CssSourceText(text), diagnostics ?? new List<CssDiagnostic>());
        return parser.ParseDeclarationList();
    }


    /// <summary>
    /// Enumerates rules depth-first in document order.
    /// </summary>
    public IEnumerable<CssRule> EnumerateRules()
    {
        // Runs lazily, on enumeration only. An empty Rules list yields nothing, and an explicit
        // stack keeps deep nesting off the call stack.
        Stack<(IReadOnlyList<CssRule> Rules, int Index)> stack = new();
        stack.Push((Rules, 0));

        while (stack.Count > 0)
        {
            var (current, index) = stack.Pop();
            if (index >= current.Count)
                continue;

            // The next sibling is pushed before the children, so the children pop first and follow
            // their parent directly.
            stack.Push((current, index + 1));
            CssRule rule = current[index];
            yield return rule;

            if (rule.ChildRules.Count > 0)
                stack.Push((rule.ChildRules, 0));
        }
    }
}
