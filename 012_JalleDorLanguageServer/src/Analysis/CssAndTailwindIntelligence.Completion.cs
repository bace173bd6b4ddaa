/*
 * Provides the CSS and Tailwind editor features of the language server: completion, hover,
 * diagnostics, color swatches and quick fixes for style blocks and for the style and class
 * attributes in markup. Completion and hover work on a raw CSS string and a cursor offset relative
 * to that string. When the caller also passes the document and the offset where the string begins,
 * the results are mapped back to document ranges through SourceMapper. The tree-based features
 * visit elements through WalkElements and only look at attributes whose value is a single
 * non-empty literal part. All Tailwind facts come from the TailwindIntrospection that is passed
 * in, and CSS facts come from CssPropertyRegistry and the CSS parsers.
 */
using System.Text;
using JalleDor.Css.Introspection;
using JalleDor.Css.Selectors;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.LanguageServer.Workspace;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.Syntax;
using JalleDor.Tailwind;
using CompletionItemKind = JalleDor.LanguageServer.LspCompletionKind;

namespace JalleDor.LanguageServer.Analysis;

/// <summary>
/// The class holds no mutable state. Its only field is a hint array that is never written after it
/// is initialized, so each result depends only on the arguments passed in.
/// </summary>
internal static class CssAndTailwindIntelligence
{
    // ---------------------------------------------------------------------
    // CSS completion
    // ---------------------------------------------------------------------
    public static IReadOnlyList<LspCompletionItem> GetCssCompletions(
        string cssText,
        int relativeOffset,
        bool isInlineStyle,
        SourceText? documentSource = null,
        int blockContentStart = 0)
    {
        // Builds the range that a completion edit replaces, running from the start of the typed
        // token to the cursor, with both ends shifted by blockContentStart into document offsets.
        // It returns null when no document is given, and items then carry only InsertText.
        // Example: with blockContentStart 100, a token starting at CSS offset 10 and the cursor at
        // 14, the document span is 110..114.
        static LspRange? MakeReplaceRange(string cssText, int relativeOffset, SourceText? documentSource, int blockContentStart, int tokenStartInCss)
        {
            if (documentSource == null)
            {
                return null;
            }

            // This local function is static and cannot see the outer clamped value, so it clamps
            // the cursor again using the same bounds.
            int clamped = Math.Clamp(relativeOffset, 0, cssText.Length);
            return SourceMapper.SpanToRange(
                documentSource,
                TextSpan.FromBounds(blockContentStart + tokenStartInCss, blockContentStart + clamped));
        }

        // Picks a single completion context by testing these cases in order: open comment, at-rule
        // parentheses, a trailing @ token, top-level selector, declaration value, then property
        // name. The first case that matches returns. Only the text before the cursor is examined,
        // and the cursor offset is clamped so that slicing cannot go out of range.
        int clamped = Math.Clamp(relativeOffset, 0, cssText.Length);
        string before = cssText[..clamped];
        if (before.LastIndexOf("/*", StringComparison.Ordinal) > before.LastIndexOf("*/", StringComparison.Ordinal))
        {
            return [];
        }

        // Compute brace state once before the first branch that needs it so
        // every branch below can use the same value without recomputing.
        int depth = 0;
        int lastOpenBrace = -1;
        int lastCloseBrace = -1;
        // Counts every brace character in the text before the cursor. Depth never drops below
        // zero, so a stray closing brace cannot make later text look top-level. Example: "a{b{}"
        // ends with depth 1, lastOpenBrace 3 and lastCloseBrace 4.
        for (int i = 0; i < before.Length; i++)
        {
            char c = before[i];
            if (c == '{')
            {
                depth++;
                lastOpenBrace = i;
            }
            else if (c == '}')
            {
                depth = Math.Max(0, depth - 1);
                lastCloseBrace = i;
            }
        }

        // Inside the parentheses of an at-rule such as "@media (", the matching media or container
        // feature list is offered. Other at-rule names fall through to the later checks. Inline
        // styles skip this check and the next two, because a style attribute holds only
        // declarations.
        if (!isInlineStyle && TryGetAtRuleParenContext(before, out string? atRuleName))
        {
            if (string.Equals(atRuleName, "media", StringComparison.OrdinalIgnoreCase))
            {
                return BuildSimpleItems(CssPropertyRegistry.MediaFeatures, CompletionItemKind.Property, "CSS media feature");
            }

            if (string.Equals(atRuleName, "container", StringComparison.OrdinalIgnoreCase))
            {
                return BuildSimpleItems(CssPropertyRegistry.ContainerFeatures, CompletionItemKind.Property, "CSS container feature");
            }
        }

        // When the word before the cursor begins with @, at-rules matching it case-insensitively
        // are offered. The token includes the @, so the replace range starts at the @ and the
        // whole typed word is replaced. Each insert ends with a space, ready for the prelude.
        if (!isInlineStyle && TryGetTrailingToken(before, '@', out string atToken))
        {
            LspRange? replaceRange = MakeReplaceRange(cssText, relativeOffset, documentSource, blockContentStart, clamped - atToken.Length);
            var list = new List<LspCompletionItem>();
            foreach (string at in CssPropertyRegistry.AtRules)
            {
                if (at.StartsWith(atToken, StringComparison.OrdinalIgnoreCase))
                {
                    string insert = at + " ";
                    list.Add(new LspCompletionItem(at, CompletionItemKind.Keyword, "CSS at-rule", insert, 1, TextEdit: replaceRange is { } range ? new LspTextEdit(range, insert) : null));
                }
            }
            return list;
        }

        // At depth zero outside an inline style, the cursor is in a selector, so only pseudo-class
        // and pseudo-element names are offered. Any other position there returns an empty list
        // instead of falling through to property completion.
        if (!isInlineStyle && depth == 0)
        {
            // Selector context (top-level): complete pseudo-classes / -elements.
            int colon = before.LastIndexOf(':');
            // A colon counts only if it comes after the last closing brace, semicolon or comma,
            // which means it is inside the current selector. Example: in "a, b:ho" the comma is at
            // 1 and the colon at 4, so the token is ":ho".
            int prev = Math.Max(lastCloseBrace, Math.Max(before.LastIndexOf(';'), before.LastIndexOf(',')));
            if (colon > prev)
            {
                // A second colon just before the last one selects the pseudo-element branch and
                // moves the token start back by one. That way "::be" is matched and replaced as a
                // whole.
                bool doubleColon = colon > 0 && before[colon - 1] == ':';
                int tokenStart = doubleColon ? colon - 1 : colon;
                string token = before[tokenStart..];
                LspRange? replaceRange = MakeReplaceRange(cssText, relativeOffset, documentSource, blockContentStart, tokenStart);
                var list = new List<LspCompletionItem>();
                if (doubleColon)
                {
                    // The scoped ::deep combinator is added before the registry pseudo-elements.
                    // It is inserted with a trailing space so that the next selector part can be
                    // typed straight away.
                    if ("::deep".StartsWith(token, StringComparison.OrdinalIgnoreCase))
                    {
                        list.Add(new LspCompletionItem("::deep", CompletionItemKind.Keyword, "JalleDor scoped CSS deep combinator", "::deep ", 1, TextEdit: replaceRange is { } range ? new LspTextEdit(range, "::deep ") : null));
                    }

                    foreach (string pe in CssPropertyRegistry.PseudoElements)
                    {
                        if (pe.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(new LspCompletionItem(pe, CompletionItemKind.Keyword, "CSS pseudo-element", pe, 1, TextEdit: replaceRange is { } range ? new LspTextEdit(range, pe) : null));
                        }
                    }
                }
                else
                {
                    // With a single colon, both lists are checked. A token of just ":" is a prefix
                    // of any name that begins with a colon, so pseudo-elements can appear here
                    // too.
                    foreach (string pc in CssPropertyRegistry.PseudoClasses)
                    {
                        if (pc.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(new LspCompletionItem(pc, CompletionItemKind.Keyword, "CSS pseudo-class", pc, 1, TextEdit: replaceRange is { } range ? new LspTextEdit(range, pc) : null));
                        }
                    }

                    foreach (string pe in CssPropertyRegistry.PseudoElements)
                    {
                        if (pe.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(new LspCompletionItem(pe, CompletionItemKind.Keyword, "CSS pseudo-element", pe, 1, TextEdit: replaceRange is { } range ? new LspTextEdit(range, pe) : null));
                        }
                    }
                }

                return list;
            }

            return [];
        }

        // The current declaration starts after the nearest {, } or ; before the cursor. If none of
        // these is found, -1 + 1 gives 0, which covers an inline style. Example: "a{color:re"
        // gives declStart 2 and decl "color:re".
        int declStart = Math.Max(lastOpenBrace, Math.Max(lastCloseBrace, before.LastIndexOf(';'))) + 1;
        string decl = before[declStart..];
        int colonInDecl = decl.IndexOf(':');
        // A colon in the declaration means the cursor is in a value. The property name is the
        // trimmed text before the first colon, and only the last word-like token after it is
        // completed. In "margin: 0 au" the prefix is "au".
        if (colonInDecl >= 0)
        {
            string propName = decl[..colonInDecl].Trim();
            string valueTokenPrefix = ExtractLastCssValueToken(decl[(colonInDecl + 1)..]);
            string[] valueCandidates = CssValueIntrospection.Complete(propName, valueTokenPrefix);
            var list = new List<LspCompletionItem>(valueCandidates.Length);
            // For color-typed properties, named colors get the color kind and their hex string as
            // detail. All other candidates get a generic detail that names the property.
            bool supportsColorPicker = CssPropertyRegistry.TryGet(propName, out CssPropertyMetadata valueMeta) && valueMeta.Kind == CssValueKind.Color;
            LspRange? replaceRange = MakeReplaceRange(cssText, relativeOffset, documentSource, blockContentStart, clamped - valueTokenPrefix.Length);
            foreach (string candidate in valueCandidates)
            {
                // A candidate ending in ( is a function. Its snippet adds "$0)" so the cursor
                // lands inside the parentheses, and format 2 marks the text as a snippet, while 1
                // marks plain text.
                bool isFunction = candidate.EndsWith('(');
                int kind = isFunction
                    ? CompletionItemKind.Function
                    : supportsColorPicker && CssPropertyRegistry.TryGetNamedColor(candidate, out _) ? CompletionItemKind.Color : CompletionItemKind.Value;
                string detail = supportsColorPicker && CssPropertyRegistry.TryGetNamedColor(candidate, out CssNamedColor namedColor)
                    ? namedColor.ToHexString()
                    : $"CSS value for `{propName}`";
                string insert = isFunction ? candidate + "$0)" : candidate;
                list.Add(new LspCompletionItem(
                    candidate,
                    kind,
                    detail,
                    insert,
                    isFunction ? 2 : 1,
                    TextEdit: replaceRange is { } range ? new LspTextEdit(range, insert) : null));
            }

            return list;
        }

        // Without a colon the cursor is in a property name. The prefix is the declaration with
        // leading whitespace removed, and an empty prefix lists every registered property.
        string prefix = decl.TrimStart();
        LspRange? propertyReplaceRange = MakeReplaceRange(cssText, relativeOffset, documentSource, blockContentStart, clamped - prefix.Length);
        var items = new List<LspCompletionItem>(CssPropertyRegistry.Count);
        foreach (CssPropertyMetadata meta in CssPropertyRegistry.All)
        {
            if (prefix.Length > 0 && !meta.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The detail is the value kind, followed by " (initial: …)" when the metadata has an
            // initial text. The snippet inserts "name: $0;" so that typing continues at the value.
            string detail = $"{meta.Kind}{(string.IsNullOrEmpty(meta.InitialText) ? string.Empty : $" (initial: {meta.InitialText})")}";
            string snippet = meta.Name + ": $0;";
            items.Add(new LspCompletionItem(
                meta.Name,
                CompletionItemKind.Property,
                detail,
                snippet,
                2,
                Documentation: FormatCssPropertyDocs(meta),
                TextEdit: propertyReplaceRange is { } range ? new LspTextEdit(range, snippet) : null));
        }

        return items;
    }

    /// <summary>
    /// Returns a hover for a cursor offset relative to cssText. A registered property name or named
    /// color under the cursor takes priority. Otherwise, if the cursor is on a selector before its
    /// {, the selector's specificity is shown. The result is null when the offset is outside
    /// 0..Length or when nothing applies.
    /// </summary>
    public static LspHover? GetCssHover(SourceText documentSource, int blockContentStart, string cssText, int relativeOffset)
    {
        if (relativeOffset < 0 || relativeOffset > cssText.Length)
        {
            return null;
        }

        // The identifier may end right before the cursor, so hovering just after "color" still
        // resolves it. Its local bounds are shifted by blockContentStart to form the document
        // range.
        if (TryExtractCssIdentifier(cssText, relativeOffset, out string ident, out int localStart, out int localEnd))
        {
            if (CssPropertyRegistry.TryGet(ident, out CssPropertyMetadata meta))
            {
                LspRange range = SourceMapper.SpanToRange(documentSource, Markup.Compiler.TextSpan.FromBounds(blockContentStart + localStart, blockContentStart + localEnd));
                return new LspHover(FormatCssPropertyDocs(meta), range);
            }

            if (CssPropertyRegistry.TryGetNamedColor(ident, out CssNamedColor namedColor))
            {
                LspRange range = SourceMapper.SpanToRange(documentSource, Markup.Compiler.TextSpan.FromBounds(blockContentStart + localStart, blockContentStart + localEnd));
                return new LspHover($"**CSS Color** `{namedColor.Name}` — `{namedColor.ToHexString()}`", range);
            }
        }

        // Fall back to selector hover: compute specificity for the selector on this line if we're within a selector context.
        int lineStart = cssText.LastIndexOf('\n', Math.Max(0, Math.Min(relativeOffset, cssText.Length - 1)));
        // The newline search starts at the cursor and is capped at the last index. The line begins
        // just after the newline that is found, or at 0 if there is none. Example: in "a{}\nb .c
        // {" with the cursor on "b", the newline is at 3, so the line starts at 4.
        lineStart = lineStart < 0 ? 0 : lineStart + 1;
        // lineEnd is the first { at or after the line start, which may be on a later line. The
        // cursor must sit strictly before it for the text in between to count as a selector. When
        // there is no {, IndexOf returns -1 and no selector hover is produced.
        int lineEnd = cssText.IndexOf('{', lineStart);
        if (lineEnd > relativeOffset)
        {
            string selectorText = cssText[lineStart..lineEnd].Trim();
            // At-rule preludes are not selectors and are skipped. Specificity is reported only
            // when the parse produces no diagnostics, and for a list such as "a, .b" only the
            // first selector is used.
            if (selectorText.Length > 0 && !selectorText.StartsWith('@'))
            {
                var diagnostics = new List<CssDiagnostic>();
                SelectorList? parsed = SelectorParser.Parse(selectorText, diagnostics);
                if (parsed is not null && parsed.Selectors.Count > 0 && diagnostics.Count == 0)
                {
                    Specificity specificity = parsed.Selectors[0].Specificity;
                    // Specificity is printed as (ids, classes, types). For example, "div.card"
                    // gives (0, 1, 1).
                    return new LspHover($"**CSS Selector** `{selectorText}`\n\nSpecificity: `({specificity.Ids}, {specificity.Classes}, {specificity.Types})`");
                }
            }
        }

        return null;
    }

    // ---------------------------------------------------------------------
    // Tailwind completion
    // ---------------------------------------------------------------------
    private static readonly string[] CommonRootTailwindHints =
    [
        "flex", "inline-flex", "grid", "block", "inline-block", "hidden",
        "flex-row", "flex-col", "flex-wrap", "flex-1",
        "items-center", "items-start", "items-end", "items-stretch",
        "justify-center", "justify-between", "justify-start", "justify-end",
        "gap-1", "gap-2", "gap-3", "gap-4", "gap-6", "gap-8",
        "p-1", "p-2", "p-3", "p-4", "p-6", "px-3", "px-4", "py-2", "m-2", "m-4",
        "mx-auto", "w-full", "h-full", "min-h-screen",
        "text-xs", "text-sm", "text-base", "text-lg", "text-xl", "text-2xl",
        "font-medium", "font-semibold", "font-bold",
        "text-white", "text-slate-900", "bg-white", "bg-slate-900", "bg-blue-600",
        "rounded", "rounded-md", "rounded-lg", "rounded-xl", "rounded-full",
        "border", "shadow", "shadow-md", "shadow-lg", "opacity-50",
        "cursor-pointer", "transition",
        "hover:", "focus:", "active:", "disabled:", "dark:", "sm:", "md:", "lg:", "xl:",
    ];

    /// <summary>
    /// Returns class-name completions for the prefix typed in a class attribute. When replaceRange
    /// is given, it becomes each item's text edit.
    /// </summary>
    public static IReadOnlyList<LspCompletionItem> GetTailwindCompletions(TailwindIntrospection introspection, string prefix, LspRange? replaceRange)
    {
        if (string.IsNullOrWhiteSpace(prefix))
        {
            // Return a useful set of starter-kit candidate classes (Tailwind LS-style feature).
            var rootHints = new List<LspCompletionItem>(CommonRootTailwindHints.Length);
            // With a blank prefix, the fixed starter list is offered in its written order.
            // SortText is a zero-padded running index such as "0000_flex", so clients that sort by
            // it keep this order. Entries ending in ':' are variants and are not explained; the
            // others get their declarations from the introspection.
            int hintIndex = 0;
            foreach (string hint in CommonRootTailwindHints)
            {
                bool isVariant = hint.EndsWith(':');
                string detail = isVariant ? "Tailwind variant" : DescribeTailwindQuick(introspection, hint);
                rootHints.Add(new LspCompletionItem(
                    hint,
                    isVariant ? CompletionItemKind.Keyword : CompletionItemKind.Value,
                    detail,
                    hint,
                    1,
                    SortText: $"{hintIndex++:D4}_{hint}",
                    TextEdit: replaceRange is { } range ? new LspTextEdit(range, hint) : null));
            }

            return rootHints;
        }

        // Otherwise, candidates come from the introspection in the order it returns them, and at
        // most the first 120 become items.
        IReadOnlyList<TailwindCompletion> candidates = introspection.CompleteCandidate(prefix);
        var items = new List<LspCompletionItem>(Math.Min(candidates.Count, 120));

        int emitCount = Math.Min(candidates.Count, 120);
        for (int i = 0; i < emitCount; i++)
        {
            TailwindCompletion candidate = candidates[i];
            int kind;
            // Maps each kind to an editor icon: variants become keywords, modifiers become units,
            // and arbitrary-value forms become snippets. Anything else becomes a value, or a color
            // when its part after the last colon starts with a color utility prefix.
            switch (candidate.Kind)
            {
                case TailwindCompletionKind.Variant:
                    kind = CompletionItemKind.Keyword;
                    break;
                case TailwindCompletionKind.Modifier:
                    kind = CompletionItemKind.Unit;
                    break;
                case TailwindCompletionKind.Arbitrary:
                    kind = CompletionItemKind.Snippet;
                    break;
                default:
                    kind = IsLikelyColorCandidate(candidate.Text) ? CompletionItemKind.Color : CompletionItemKind.Value;
                    break;
            }

            string? detail = candidate.Description;
            string? docs = null;
            // Only the first 30 candidates that are utilities and do not end in '-' are explained,
            // which limits the introspection calls per request. An explained item's detail becomes
            // its declarations joined by "; ", prefixed with the first resolved color's hex, and
            // its docs become a css code block.
            if (i < 30 && candidate.Kind == TailwindCompletionKind.Utility && !candidate.Text.EndsWith('-'))
            {
                TailwindExplanation explanation = introspection.ExplainCandidate(candidate.Text);
                if (explanation.IsKnown && explanation.Declarations.Count > 0)
                {
                    detail = string.Join("; ", explanation.Declarations.Select(d => $"{d.Property}: {d.Value}"));
                    if (explanation.Colors.Count > 0)
                    {
                        detail = $"{explanation.Colors[0].Hex} · {detail}";
                    }

                    if (!string.IsNullOrEmpty(explanation.Css))
                    {
                        docs = "```css\n" + explanation.Css + "\n```";
                    }
                }
            }

            // Arbitrary candidates are inserted as snippets, with "[...]" turned into "[$0]" so
            // the cursor lands in the brackets. They get no text edit, since that edit would
            // insert the raw text, so the snippet InsertText applies instead. SortText puts the
            // rank first and then the padded position, for example "1_0003_bg-red-500".
            items.Add(new LspCompletionItem(
                candidate.Text,
                kind,
                detail,
                candidate.Kind == TailwindCompletionKind.Arbitrary ? candidate.Text.Replace("[...]", "[$0]") : candidate.Text,
                candidate.Kind == TailwindCompletionKind.Arbitrary ? 2 : 1,
                Documentation: docs,
                SortText: $"{candidate.Rank}_{i:D4}_{candidate.Text}",
                TextEdit: replaceRange is { } range && candidate.Kind != TailwindCompletionKind.Arbitrary ? new LspTextEdit(range, candidate.Text) : null));
        }

        return items;
    }

    /// <summary>
    /// Builds a hover for one class token. It has a header with the candidate and its first
    /// resolved color, followed by the CSS text in a css block; if there is no CSS text, it shows
    /// one "property: value;" line per declaration instead. Blank or unknown candidates get no
    /// hover, and the range is the token span passed in.
    /// </summary>
    public static LspHover? GetTailwindHover(TailwindIntrospection introspection, SourceText source, string candidate, TextSpan tokenSpan)
    {
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return null;
        }

        TailwindExplanation explanation = introspection.ExplainCandidate(candidate);
        if (!explanation.IsKnown)
        {
            return null;
        }

        var sb = new StringBuilder();
        sb.Append("**Tailwind** `").Append(explanation.Candidate).Append('`');
        if (explanation.Colors.Count > 0)
        {
            sb.Append(" · `").Append(explanation.Colors[0].Hex).Append('`');
        }

        // This ends the header line. The blank line added in either branch below then separates
        // the header from the code block in Markdown.
        sb.AppendLine();
        if (!string.IsNullOrWhiteSpace(explanation.Css))
        {
            sb.AppendLine();
            sb.AppendLine("```css");
            sb.AppendLine(explanation.Css.Trim());
            sb.Append("```");
        }
        else if (explanation.Declarations.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("```css");
            foreach (TailwindDeclaration d in explanation.Declarations)
            {
                sb.Append(d.Property).Append(": ").Append(d.Value).AppendLine(";");
            }

            sb.Append("```");
        }

        return new(sb.ToString(), SourceMapper.SpanToRange(source, tokenSpan));
    }

    // ---------------------------------------------------------------------
    // Diagnostics
    // ---------------------------------------------------------------------
    public static void CollectInlineStyleAndTailwindDiagnostics(MarkupSyntaxTree tree, TailwindIntrospection introspection, List<LspDiagnostic> diagnostics)
    {
        // Adds entries to the caller's list: CSS parse diagnostics for style attributes, and a
        // warning for each class that a Tailwind conflict overrides. Attribute values that are
        // absent, not a single literal part, or empty are skipped.
        SourceText source = tree.Source;
        WalkElements(tree.Root.Items, elem =>
        {
            foreach (AttributeSyntax attr in elem.Attributes)
            {
                if (attr.Value is null || attr.Value.Parts.Count != 1 || attr.Value.Parts[0] is not AttributeLiteralSyntax lit || string.IsNullOrEmpty(lit.Value))
                {
                    continue;
                }

                if (string.Equals(attr.Name, "style", StringComparison.OrdinalIgnoreCase))
                {
                    var cssParseDiagnostics = new List<CssDiagnostic>();
                    // Only the parser's diagnostics are used, and the parsed style is discarded.
                    // Their offsets are relative to the attribute value, so each range is clamped
                    // to the value and shifted by the literal's start. Error severity stays an
                    // error, and every other severity becomes a warning.
                    _ = CssInlineStyle.Parse(lit.Value, cssParseDiagnostics);
                    int contentStart = GetLiteralInnerStart(source, lit);
                    foreach (CssDiagnostic d in cssParseDiagnostics)
                    {
                        LspRange range = MapCssDiagnosticRange(source, contentStart, lit.Value, d.Range);
                        int severity = d.Severity == CssDiagnosticSeverity.Error ? LspDiagnosticSeverity.Error : LspDiagnosticSeverity.Warning;
                        diagnostics.Add(new(range, severity, d.Code, "jalledor-css", d.Message));
                    }
                }
                else if (string.Equals(attr.Name, "class", StringComparison.OrdinalIgnoreCase))
                {
                    int contentStart = GetLiteralInnerStart(source, lit);
                    var tokens = TokenizeClasses(lit.Value);
                    // A conflict needs at least two classes, so shorter lists are skipped before
                    // the introspection is asked.
                    if (tokens.Count < 2)
                    {
                        continue;
                    }

                    string[] arr = tokens.Select(t => t.Text).ToArray();
                    IReadOnlyList<TailwindConflictGroup> conflicts = introspection.FindConflicts(arr);
                    foreach (TailwindConflictGroup group in conflicts)
                    {
                        // Every class in a group other than the surviving one gets a warning on
                        // its token. If a class text appears more than once, only its first
                        // occurrence is located. A class that is not found yields a default token
                        // of length 0, which is skipped.
                        foreach (string loser in group.Classes)
                        {
                            if (string.Equals(loser, group.SurvivingClass, StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var tok = tokens.FirstOrDefault(t => string.Equals(t.Text, loser, StringComparison.Ordinal));
                            if (tok.Length <= 0)
                            {
                                continue;
                            }

                            // Token offsets are relative to the value, so adding the literal start
                            // gives the document offset. Example: with the literal at 40 and value
                            // "p-2 flex", "flex" has offset 4 and starts at 44.
                            int absoluteStart = contentStart + tok.Offset;
                            LspRange range = SourceMapper.SpanToRange(source, new TextSpan(absoluteStart, tok.Length));
                            diagnostics.Add(new(range, LspDiagnosticSeverity.Warning, "AW5003", "jalledor-tailwind", $"Class '{loser}' is overridden by '{group.SurvivingClass}'."));
                        }
                    }
                }
            }
        });
    }

    // ---------------------------------------------------------------------
    // Document colors
    // ---------------------------------------------------------------------
    public static IReadOnlyList<LspColorInformation> CollectDocumentColors(MarkupSyntaxTree tree, TailwindIntrospection introspection)
    {
        // Collects color swatches for the document from three sources: style blocks among the
        // root's direct items that are not SVG, style attributes, and Tailwind color classes in
        // class attributes.
        var colors = new List<LspColorInformation>();
        SourceText source = tree.Source;

        foreach (SyntaxNode node in tree.Root.Items)
        {
            if (node is StyleBlockSyntax style && !style.IsSvg && !string.IsNullOrEmpty(style.Content))
            {
                // The block's content start anchors every color range found in its text.
                CollectCssColors(source, style.ContentSpan.Start, style.Content, colors);
            }
        }

        WalkElements(tree.Root.Items, elem =>
        {
            foreach (AttributeSyntax attr in elem.Attributes)
            {
                if (attr.Value is null || attr.Value.Parts.Count != 1 || attr.Value.Parts[0] is not AttributeLiteralSyntax lit || string.IsNullOrEmpty(lit.Value))
                {
                    continue;
                }

                int baseOffset = GetLiteralInnerStart(source, lit);
                if (string.Equals(attr.Name, "style", StringComparison.OrdinalIgnoreCase))
                {
                    CollectCssColors(source, baseOffset, lit.Value, colors);
                }
                else if (string.Equals(attr.Name, "class", StringComparison.OrdinalIgnoreCase))
                {
                    // Collect Tailwind color utilities (and colour-relevant arbitraries).
                    foreach ((string Text, int Offset, int Length) tok in TokenizeClasses(lit.Value))
                    {
                        // Classes are first filtered by name, before the explain call. A known
                        // class contributes its first resolved color, and its 0..255 channels are
                        // divided by 255 into the 0..1 range; for example, 255 becomes 1.0 and 128
                        // becomes about 0.502.
                        if (!IsLikelyColorCandidate(tok.Text))
                        {
                            continue;
                        }

                        TailwindExplanation explanation = introspection.ExplainCandidate(tok.Text);
                        if (!explanation.IsKnown)
                        {
                            continue;
                        }

                        if (explanation.Colors.Count == 0)
                        {
                            continue;
                        }

                        TailwindResolvedColor c = explanation.Colors[0];
                        LspRange range = SourceMapper.SpanToRange(source, new TextSpan(baseOffset + tok.Offset, tok.Length));
                        colors.Add(new LspColorInformation(range, new LspColor(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0)));
                    }
                }
            }
        });

        return colors;
    }

    // ---------------------------------------------------------------------
    // Code actions
    // ---------------------------------------------------------------------
    public static IReadOnlyList<LspCodeAction> GetTailwindCodeActions(string uri, MarkupSyntaxTree tree, TailwindIntrospection introspection, LspRange requestedRange)
    {
        // For each class attribute that touches the requested range, this offers a quick fix that
        // drops overridden classes and an action that sorts the classes. Each is offered only when
        // it would change the text. The requested LSP positions are first turned into document
        // offsets so they can be compared with literal spans.
        var actions = new List<LspCodeAction>();
        SourceText source = tree.Source;
        int startOff = SourceMapper.PositionToOffset(source, requestedRange.Start);
        int endOff = SourceMapper.PositionToOffset(source, requestedRange.End);

        WalkElements(tree.Root.Items, elem =>
        {
            foreach (AttributeSyntax attr in elem.Attributes)
            {
                if (!string.Equals(attr.Name, "class", StringComparison.OrdinalIgnoreCase) || attr.Value is null || attr.Value.Parts.Count != 1 || attr.Value.Parts[0] is not AttributeLiteralSyntax lit || string.IsNullOrEmpty(lit.Value))
                {
                    continue;
                }

                // An attribute is kept when its literal span overlaps the requested offsets or
                // touches them. Because the comparisons are strict, a literal ending exactly at
                // the start still counts.
                if (lit.Span.End < startOff || lit.Span.Start > endOff)
                {
                    continue;
                }

                int contentStart = GetLiteralInnerStart(source, lit);
                var tokens = TokenizeClasses(lit.Value);
                if (tokens.Count < 2)
                {
                    continue;
                }

                string[] classes = tokens.Select(t => t.Text).ToArray();
                IReadOnlyList<TailwindConflictGroup> conflicts = introspection.FindConflicts(classes);
                if (conflicts.Count > 0)
                {
                    // Losers are collected by text across all groups, so removing them also drops
                    // every duplicate copy of that class. The cleaned list keeps the remaining
                    // classes in their original order, joined by single spaces.
                    var losers = new HashSet<string>(StringComparer.Ordinal);
                    foreach (TailwindConflictGroup group in conflicts)
                    {
                        foreach (string cls in group.Classes)
                        {
                            if (!string.Equals(cls, group.SurvivingClass, StringComparison.Ordinal))
                            {
                                losers.Add(cls);
                            }
                        }
                    }

                    string cleaned = string.Join(" ", classes.Where(c => !losers.Contains(c)));
                    // Only leading and trailing whitespace is ignored in this comparison. A value
                    // with runs of inner spaces therefore differs from its single-space join.
                    if (!string.Equals(cleaned, lit.Value.Trim(), StringComparison.Ordinal))
                    {
                        // The edit replaces text starting at the literal's start, using the
                        // literal span's length.
                        LspRange range = SourceMapper.SpanToRange(source, new TextSpan(contentStart, lit.Span.Length));
                        var changes = new Dictionary<string, IReadOnlyList<LspTextEdit>>
                        {
                            [uri] = new[] { new LspTextEdit(range, cleaned) },
                        };
                        actions.Add(new LspCodeAction("JalleDor: Remove overridden Tailwind classes", "quickfix", new LspWorkspaceEdit(changes), true));
                    }
                }

                // The sort action does not depend on conflicts and is offered even when no class
                // is overridden. The order comes from the introspection.
                IReadOnlyList<string> sorted = introspection.SortClasses(classes);
                string sortedText = string.Join(" ", sorted);
                if (!string.Equals(sortedText, lit.Value.Trim(), StringComparison.Ordinal))
                {
                    LspRange range = SourceMapper.SpanToRange(source, new TextSpan(contentStart, lit.Span.Length));
                    var changes = new Dictionary<string, IReadOnlyList<LspTextEdit>>
                    {
                        [uri] = new[] { new LspTextEdit(range, sortedText) },
                    };
                    actions.Add(new LspCodeAction("JalleDor: Sort Tailwind classes (Tailwind v4 order)", "source.organizeImports", new LspWorkspaceEdit(changes), false));
                }
            }
        });

        return actions;
    }

    /// <summary>
    /// Scans CSS text left to right for hex colors and color functions, adding one entry for each
    /// value the color parser accepts. Ranges are shifted by baseOffset into the document. This is
    /// a character scan rather than a parse, so words and # signs that are not colors are stepped
    /// over.
    /// </summary>
    private static void CollectCssColors(SourceText source, int baseOffset, string css, List<LspColorInformation> output)
    {
        int i = 0;
        while (i < css.Length)
        {
            char c = css[i];
            if (c == '#')
            {
                int start = i;
                int j = i + 1;
                while (j < css.Length && IsHexDigit(css[j]))
                {
                    j++;
                }

                // Only 3, 4, 6 or 8 hex digits after # form a hex color. Any other length falls
                // through to the end of the loop and advances by one character. Example: "#ff0000"
                // has len 6 and spans 7 characters.
                int len = j - start - 1;
                bool isHexNotation = len is 3 or 4 or 6 or 8;
                if (isHexNotation)
                {
                    string text = css[start..j];
                    // currentColor has no fixed value, so it is left out. The parsed channels are
                    // passed straight to LspColor, whereas the Tailwind path divides by 255.
                    if (CssColorParser.TryParse(text, out CssColor color) && !color.IsCurrentColor)
                    {
                        output.Add(new LspColorInformation(SourceMapper.SpanToRange(source, TextSpan.FromBounds(baseOffset + start, baseOffset + j)), new LspColor(color.Value.R, color.Value.G, color.Value.B, color.Value.A)));
                    }

                    i = j;
                    continue;
                }
            }
            else if (char.IsLetter(c))
            {
                // Function colors: rgb(...), hsl(...), etc.
                int start = i;
                int j = i;
                // An identifier run is read first. The call is measured only when ( follows
                // directly and the name is a color function; otherwise the scan resumes after the
                // name, so plain words are never reported here.
                while (j < css.Length && (char.IsLetterOrDigit(css[j]) || css[j] == '-'))
                {
                    j++;
                }

                string fnName = css[start..j];
                if (j < css.Length && css[j] == '(')
                {
                    if (IsColorFunctionName(fnName))
                    {
                        // Naive function-close: find matching ')' accounting for nested parens.
                        int depth = 0;
                        int k = j;
                        // The closing parenthesis is found by counting depth from the opening one,
                        // so "rgb(calc(1 + 2) 0 0)" ends at its final ). If the text ends before
                        // the call closes, k stops at the end and the partial text goes to the
                        // parser.
                        for (; k < css.Length; k++)
                        {
                            if (css[k] == '(')
                            {
                                depth++;
                            }
                            else if (css[k] == ')')
                            {
                                depth--;
                                if (depth == 0)
                                {
                                    k++;
                                    break;
                                }
                            }
                        }

                        string text = css[start..k];
                        if (CssColorParser.TryParse(text, out CssColor color) && !color.IsCurrentColor)
                        {
                            output.Add(new LspColorInformation(SourceMapper.SpanToRange(source, TextSpan.FromBounds(baseOffset + start, baseOffset + k)), new LspColor(color.Value.R, color.Value.G, color.Value.B, color.Value.A)));
                        }

                        // Whether or not the call parsed, the scan resumes after it, so its inner
                        // digits and names are not scanned again.
                        i = k;
                        continue;
                    }
                }

                i = j;
                continue;
            }

            i++;
        }
    }

    /// <summary>
    /// The set of CSS color function names, compared case-insensitively. Only these names trigger
    /// the parenthesis scan in CollectCssColors.
    /// </summary>
    private static bool IsColorFunctionName(string name) =>
        name.Equals("rgb", StringComparison.OrdinalIgnoreCase) || name.Equals("rgba", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("hsl", StringComparison.OrdinalIgnoreCase) || name.Equals("hsla", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("hwb", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("lab", StringComparison.OrdinalIgnoreCase) || name.Equals("lch", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("oklab", StringComparison.OrdinalIgnoreCase) || name.Equals("oklch", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("color", StringComparison.OrdinalIgnoreCase) || name.Equals("color-mix", StringComparison.OrdinalIgnoreCase);

    private static bool IsHexDigit(char c) => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

    /// <summary>
    /// Guesses from the name alone whether a class sets a color. Variants are removed by keeping
    /// the text after the last colon, and the rest is tested against color utility prefixes.
    /// Example: "hover:bg-red-500" tests "bg-red-500" and matches. "text-lg" also matches, so
    /// callers still depend on the introspection to find an actual color.
    /// </summary>
    private static bool IsLikelyColorCandidate(string candidate)
    {
        int lastColon = candidate.LastIndexOf(':');
        string tail = lastColon >= 0 ? candidate[(lastColon + 1)..] : candidate;
        return tail.StartsWith("bg-", StringComparison.Ordinal) || tail.StartsWith("text-", StringComparison.Ordinal) || tail.StartsWith("border-", StringComparison.Ordinal) ||
               tail.StartsWith("ring-", StringComparison.Ordinal) || tail.StartsWith("outline-", StringComparison.Ordinal) ||
               tail.StartsWith("fill-", StringComparison.Ordinal) || tail.StartsWith("stroke-", StringComparison.Ordinal) ||
               tail.StartsWith("from-", StringComparison.Ordinal) || tail.StartsWith("via-", StringComparison.Ordinal) || tail.StartsWith("to-", StringComparison.Ordinal) ||
               tail.StartsWith("accent-", StringComparison.Ordinal) ||
               tail.StartsWith("caret-", StringComparison.Ordinal) || tail.StartsWith("decoration-", StringComparison.Ordinal) ||
               tail.StartsWith("shadow-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Produces a one-line detail for a starter hint: the declarations joined by "; ", or the
    /// generic label when the class is unknown or has no declarations.
    /// </summary>
    private static string DescribeTailwindQuick(TailwindIntrospection introspection, string candidate)
    {
        TailwindExplanation explanation = introspection.ExplainCandidate(candidate);
        if (explanation.IsKnown && explanation.Declarations.Count > 0)
        {
            return string.Join("; ", explanation.Declarations.Select(d => $"{d.Property}: {d.Value}"));
        }

        return "Tailwind utility";
    }

    /// <summary>
    /// Builds the Markdown used both as completion docs and as property hover text. It lists the
    /// name, value kind, initial value when set, inheritance and animatability, and at most 14
    /// keywords followed by ", ..." when there are more.
    /// </summary>
    private static string FormatCssPropertyDocs(CssPropertyMetadata meta)
    {
        var sb = new StringBuilder();
        sb.Append("**CSS** `").Append(meta.Name).AppendLine("`");
        sb.AppendLine();
        sb.Append("- **Value kind**: `").Append(meta.Kind).AppendLine("`");
        if (!string.IsNullOrEmpty(meta.InitialText))
        {
            sb.Append("- **Initial**: `").Append(meta.InitialText).AppendLine("`");
        }

        sb.Append("- **Inherited**: ").AppendLine(meta.Inherited ? "yes" : "no");
        // Animatability is read from CssProperties by the metadata id, not from the registry
        // metadata.
        sb.Append("- **Animatable**: `").Append(CssProperties.Get(meta.Id).Animatable).AppendLine("`");
        if (meta.Keywords.Length > 0)
        {
            sb.Append("- **Keywords**: ");
            const int maxKeywords = 14;
            int count = Math.Min(meta.Keywords.Length, maxKeywords);
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    sb.Append(", ");
                }

                sb.Append('`').Append(meta.Keywords[i]).Append('`');
            }

            if (meta.Keywords.Length > maxKeywords)
            {
                sb.Append(", ...");
            }

            sb.AppendLine();
        }

        return sb.ToString();
    }

    /// <summary>
    /// Creates plain-text items for a fixed name list. These items carry no text edit, so the
    /// client decides which typed text they replace.
    /// </summary>
    private static IReadOnlyList<LspCompletionItem> BuildSimpleItems(ReadOnlySpan<string> names, int kind, string detail)
    {
        var items = new List<LspCompletionItem>(names.Length);
        foreach (string name in names)
        {
            items.Add(new(name, kind, detail, InsertText: name, InsertTextFormat: 1));
        }

        return items;
    }

    private static bool TryGetAtRuleParenContext(string before, out string? atRuleName)
    {
        atRuleName = null;
        int lastOpen = before.LastIndexOf('(');
        int lastClose = before.LastIndexOf(')');
        // The last ( must come after the last ), so that the cursor is still inside it.
        if (lastOpen <= lastClose)
        {
            return false;
        }

        int atPos = before.LastIndexOf('@', lastOpen);
        if (atPos < 0)
        {
            return false;
        }

        // A { or ; between the @ and the ( means the @ belongs to an earlier statement.
        int prevBrace = Math.Max(before.LastIndexOf('{', lastOpen), before.LastIndexOf(';', lastOpen));
        if (atPos < prevBrace)
        {
            return false;
        }

        int nameEnd = atPos + 1;
        while (nameEnd < lastOpen && (char.IsLetter(before[nameEnd]) || before[nameEnd] == '-'))
        {
            nameEnd++;
        }

        // The name is the run of letters and hyphens right after @. "@ (" has none and is
        // rejected.
        if (nameEnd <= atPos + 1)
        {
            return false;
        }

        atRuleName = before[(atPos + 1)..nameEnd];
        return true;
    }

    private static bool TryGetTrailingToken(string before, char prefixChar, out string token)
    {
        token = string.Empty;
        int end = before.Length - 1;
        while (end >= 0 && (char.IsLetterOrDigit(before[end]) || before[end] == '-'))
        {
            end--;
        }

        if (end >= 0 && before[end] == prefixChar)
        {
            token = before[end..];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the trailing run of letters, digits, hyphens and underscores. It is empty when the
    /// value ends in a space or punctuation, and the caller then passes an empty prefix.
    /// </summary>
    private static string ExtractLastCssValueToken(string valueBeforeCursor)
    {
        int end = valueBeforeCursor.Length - 1;
        while (end >= 0 && (char.IsLetterOrDigit(valueBeforeCursor[end]) || valueBeforeCursor[end] is '-' or '_'))
        {
            end--;
        }

        return valueBeforeCursor[(end + 1)..];
    }

    /// <summary>
    /// Finds the identifier touching the offset. If the character at the clamped offset is not part
    /// of an identifier, the character just before it is tried, and the run is then extended both
    /// ways. Example: in "color: red", offset 5 (the colon) steps back to 4 and yields "color" with
    /// start 0 and end 5.
    /// </summary>
    private static bool TryExtractCssIdentifier(string text, int offset, out string ident, out int start, out int end)
    {
        ident = string.Empty;
        start = offset;
        end = offset;
        if (text.Length == 0)
        {
            return false;
        }

        int pos = Math.Clamp(offset, 0, text.Length - 1);
        if (!IsCssIdentChar(text[pos]))
        {
            // Maybe cursor sits right after identifier (end-of-token).
            if (pos > 0 && IsCssIdentChar(text[pos - 1]))
            {
                pos--;
            }
            else
            {
                return false;
            }
        }

        start = pos;
        while (start > 0 && IsCssIdentChar(text[start - 1]))
        {
            start--;
        }

        end = pos + 1;
        while (end < text.Length && IsCssIdentChar(text[end]))
        {
            end++;
        }

        ident = text[start..end];
        return ident.Length > 0;
    }

    private static bool IsCssIdentChar(char c) => char.IsLetterOrDigit(c) || c == '-' || c == '_';

    /// <summary>
    /// Gives the document offset to which value-relative offsets are added, which here is the
    /// literal's span start.
    /// </summary>
    internal static int GetLiteralInnerStart(SourceText source, AttributeLiteralSyntax lit) => lit.Span.Start;

    /// <summary>
    /// Splits a class value on whitespace runs and records each token's text, offset and length
    /// within the value. Empty or all-whitespace input gives an empty list. Example: " p-2  flex"
    /// yields ("p-2", 1, 3) and ("flex", 6, 4).
    /// </summary>
    internal static List<(string Text, int Offset, int Length)> TokenizeClasses(string value)
    {
        var list = new List<(string, int, int)>();
        int i = 0;
        while (i < value.Length)
        {
            while (i < value.Length && char.IsWhiteSpace(value[i]))
            {
                i++;
            }

            int start = i;
            while (i < value.Length && !char.IsWhiteSpace(value[i]))
            {
                i++;
            }

            if (i > start)
            {
                list.Add((value[start..i], start, i - start));
            }
        }

        return list;
    }

    /// <summary>
    /// Clamps both ends to the value length before shifting them by contentStart, and never lets
    /// end come before start. A diagnostic range beyond the value therefore still maps to a span
    /// within it.
    /// </summary>
    private static LspRange MapCssDiagnosticRange(SourceText source, int contentStart, string cssText, Css.SourceRange cssRange)
    {
        int start = contentStart + Math.Clamp(cssRange.Start.Offset, 0, cssText.Length);
        int end = contentStart + Math.Clamp(cssRange.End.Offset, 0, cssText.Length);
        if (end < start)
        {
            end = start;
        }

        return SourceMapper.SpanToRange(source, TextSpan.FromBounds(start, end));
    }

    // ---------------------------------------------------------------------
    // Element tree walker
    // ---------------------------------------------------------------------
    internal static void WalkElements(IReadOnlyList<SyntaxNode> nodes, Action<ElementSyntax> visitor)
    {
        // Walks the tree depth-first and calls the visitor on each element before its children. It
        // descends through fragments, code bodies, if branches, loop bodies and switch sections
        // without passing those nodes to the visitor. Any other node kind is ignored along with
        // its contents.
        foreach (SyntaxNode node in nodes)
        {
            switch (node)
            {
                case ElementSyntax element:
                    visitor(element);
                    WalkElements(element.Children, visitor);
                    break;
                case FragmentSyntax fragment:
                    WalkElements(fragment.Children, visitor);
                    break;
                case CodeBodySyntax body:
                    WalkElements(body.Nodes, visitor);
                    break;
                case IfSyntax ifSyntax:
                    foreach (IfBranchSyntax b in ifSyntax.Branches)
                    {
                        WalkElements(b.Body.Nodes, visitor);
                    }

                    break;
                case LoopSyntax loop:
                    WalkElements(loop.Body.Nodes, visitor);
                    break;
                case SwitchSyntax switchSyntax:
                    foreach (SwitchSectionSyntax s in switchSyntax.Sections)
                    {
                        WalkElements(s.Nodes, visitor);
                    }

                    break;
            }
        }
    }
}
