using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using JalleDor.LanguageServer.Workspace;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.LanguageServer.Analysis;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Markup.Compiler.Formatting;
using JalleDor.Markup.Compiler.Syntax;
using JalleDor.Markup.Compiler.Analysis;
using JalleDor.Tailwind;

namespace JalleDor.LanguageServer;

public sealed class JalleDorLanguageService
{
    private readonly WorkspaceManager _workspace;
    private readonly ConcurrentDictionary<string, ProjectedDocument> _documents = new(StringComparer.Ordinal);

    public JalleDorLanguageService(WorkspaceManager? workspace = null)
    {
        _workspace = workspace ?? new WorkspaceManager();
    }

    public WorkspaceManager Workspace => _workspace;

    /// <summary>
    /// Glob patterns the client is asked to watch after initialized; changes come back through
    /// workspace/didChangeWatchedFiles to <see cref="OnWatchedFileChanged"/>.
    /// </summary>
    public IReadOnlyList<string> FileSystemWatchers { get; } = new[] { "**/*.jalledor", "**/*.cs", "**/*.csproj" };

    public void SetWorkspaceRoot(string? rootUriOrPath)
    {
        if (string.IsNullOrWhiteSpace(rootUriOrPath))
        {
            return;
        }

        var localPath = TryGetLocalPath(rootUriOrPath);
        _workspace.SetWorkspaceRoot(localPath ?? rootUriOrPath);
    }

    public bool TryGetDocument(string uri, out ProjectedDocument doc)
    {
        return _documents.TryGetValue(NormalizeDocumentUri(uri), out doc!);
    }

    public IReadOnlyList<LspDiagnostic> OpenDocument(string uri, string text)
    {
        return UpdateDocument(uri, text);
    }

    public IReadOnlyList<LspDiagnostic> ApplyChanges(string uri, IReadOnlyList<LspTextChange> changes)
    {
        var normalizedUri = NormalizeDocumentUri(uri);
        if (!_documents.TryGetValue(normalizedUri, out var existing))
        {
            var raw = changes.Count > 0 ? changes[^1].Text : string.Empty;
            return UpdateDocument(uri, raw);
        }

        var updated = SourceMapper.ApplyChanges(existing.Text, changes);
        return UpdateDocument(uri, updated);
    }

    public IReadOnlyList<LspDiagnostic> UpdateDocument(string uri, string text)
    {
        if (uri is null) throw new ArgumentNullException(nameof(uri));
        if (text is null) throw new ArgumentNullException(nameof(text));

        var normalizedUri = NormalizeDocumentUri(uri);
        var filePath = TryGetLocalPath(uri);
        var project = _workspace.GetOrLoadProjectForFile(filePath);

        ProjectedDocument doc;
        if (project is not null)
        {
            doc = project.ProjectJalledorDocument(uri, filePath, text);
        }
        else
        {
            var options = new CSharpEmitOptions
            {
                LineDirectiveMode = LineDirectiveMode.Generated,
                EmitSourceMappings = true,
                LineDirectivePath = filePath
            };
            var compilation = MarkupCompiler.Compile(text, filePath, options);
            var mapper = new SourceMapper(compilation.Analysis.Tree.Source, compilation.GeneratedCode, compilation.SourceMappings);
            doc = new ProjectedDocument(
                uri, filePath, text, compilation, mapper,
                null, null, null, Array.Empty<string>(), null);
        }

        _documents[normalizedUri] = doc;
        return CollectDiagnostics(doc);
    }

    /// <summary>
    /// Called when the client reports that a file (.jalledor/.cs/.csproj) changed on disk.
    /// Reloads the affected buffer or projection set.
    /// </summary>
    public void OnWatchedFileChanged(string uri)
    {
        var filePath = TryGetLocalPath(uri);
        if (string.IsNullOrEmpty(filePath))
        {
            return;
        }

        if (filePath.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            _workspace.ReloadProject(filePath);
            return;
        }

        var project = _workspace.GetOrLoadProjectForFile(filePath);
        if (project is null)
        {
            return;
        }

        if (File.Exists(filePath))
        {
            try
            {
                project.UpdateBuffer(filePath, File.ReadAllText(filePath));
            }
            catch
            {
                // Ignore races while other tools save the file.
            }
        }
        else
        {
            project.RemoveBuffer(filePath);
        }
    }

    public IReadOnlyList<(string Uri, IReadOnlyList<LspDiagnostic> Diagnostics)> RefreshOpenDocumentsDiagnostics()
    {
        var results = new List<(string Uri, IReadOnlyList<LspDiagnostic> Diagnostics)>();
        foreach (var kv in _documents)
        {
            var diags = UpdateDocument(kv.Value.Uri, kv.Value.Text);
            results.Add((kv.Value.Uri, diags));
        }

        return results;
    }

    public void CloseDocument(string uri)
    {
        if (uri is null) return;
        _documents.TryRemove(NormalizeDocumentUri(uri), out _);
    }

    public IReadOnlyList<LspDiagnostic> GetDiagnostics(string uri)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspDiagnostic>();
        }

        return CollectDiagnostics(doc);
    }

    // -----------------------------------------------------------------------
    // LSP Completion
    // -----------------------------------------------------------------------

    public IReadOnlyList<LspCompletionItem> GetCompletions(string uri, LspPosition position)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspCompletionItem>();
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        var root = doc.Compilation.Analysis.Tree.Root;
        var tailwind = GetTailwind(doc);

        var styleBlock = FindEnclosingStyleBlock(root, offset);
        if (styleBlock is not null)
        {
            var cssOffset = Math.Clamp(offset - styleBlock.ContentSpan.Start, 0, styleBlock.Content.Length);
            return CssAndTailwindIntelligence.GetCssCompletions(
                styleBlock.Content,
                cssOffset,
                isInlineStyle: false,
                documentSource: jalledor,
                blockContentStart: styleBlock.ContentSpan.Start);
        }

        var codeBlock = FindEnclosingCodeBlock(root, offset);
        if (codeBlock is not null)
        {
            return RoslynIntelliSense.GetCSharpCompletions(doc, offset);
        }

        var incompleteMemberAccess = FindPrecedingIncompleteMemberAccess(root, offset);
        if (incompleteMemberAccess is not null)
        {
            var expressionText = incompleteMemberAccess.Code.TrimEnd();
            if (expressionText.EndsWith("?.", StringComparison.Ordinal) || expressionText.EndsWith("!.", StringComparison.Ordinal))
            {
                expressionText = expressionText[..^2];
            }
            else if (expressionText.EndsWith(".", StringComparison.Ordinal))
            {
                expressionText = expressionText[..^1];
            }
            return RoslynIntelliSense.GetCSharpCompletions(doc, incompleteMemberAccess.CodeSpan.Start, expressionText);
        }

        if (TryGetAstOrTextOpenTagContext(doc, offset, out var openTag))
        {
            if (openTag.InsideClassAttribute)
            {
                LspRange? range = openTag.ClassTokenSpan is { } span
                    ? SourceMapper.SpanToRange(jalledor, span)
                    : null;
                return CssAndTailwindIntelligence.GetTailwindCompletions(tailwind, openTag.ClassTokenPrefix, range);
            }

            if (openTag.InsideStyleAttribute)
            {
                var cssOffset = Math.Max(0, offset - openTag.StyleTextBeforeCursor.Length);
                return CssAndTailwindIntelligence.GetCssCompletions(
                    openTag.StyleTextBeforeCursor,
                    openTag.StyleTextBeforeCursor.Length,
                    isInlineStyle: true,
                    documentSource: jalledor,
                    blockContentStart: cssOffset);
            }

            if (openTag.InsideExpressionAttribute)
            {
                var roslynItems = RoslynIntelliSense.GetCSharpCompletions(doc, offset);
                if (roslynItems.Count > 0)
                {
                    return roslynItems;
                }
            }

            if (openTag.InsideAttributeValue && openTag.AttributeName is not null)
            {
                var valueCompletions = GetAttributeValueCompletions(openTag.TagName, openTag.AttributeName);
                if (valueCompletions.Count > 0)
                {
                    return valueCompletions;
                }
            }

            if (openTag.AtDirectiveAttribute)
            {
                return GetAttributeDirectiveCompletions(openTag.TagName);
            }

            return GetTagAttributeCompletions(doc, openTag.TagName);
        }

        if (IsInsideCSharpMappedRegion(doc, offset))
        {
            var region = RoslynIntelliSense.GetCSharpCompletions(doc, offset);
            if (region.Count > 0)
            {
                return region;
            }
        }

        var lineNumber = Math.Clamp(position.Line + 1, 1, Math.Max(1, jalledor.LineCount));
        var lineStart = jalledor.GetLineStart(lineNumber);
        var linePrefix = doc.Text.Substring(lineStart, Math.Max(0, offset - lineStart));

        if (EndsWithPartialDirective(linePrefix))
        {
            var items = new List<LspCompletionItem>(GetDirectiveCompletions());
            if (doc.Project is not null)
            {
                foreach (var item in RoslynIntelliSense.GetCSharpCompletions(doc, offset))
                {
                    items.Add(item);
                }
            }
            return items;
        }

        if (EndsWithPartialTag(linePrefix))
        {
            return GetElementAndComponentCompletions(doc, offset);
        }

        return Array.Empty<LspCompletionItem>();
    }

    // -----------------------------------------------------------------------
    // LSP Hover
    // -----------------------------------------------------------------------

    public LspHover? GetHover(string uri, LspPosition position)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return null;
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        var root = doc.Compilation.Analysis.Tree.Root;
        var tailwind = GetTailwind(doc);

        var styleBlock = FindEnclosingStyleBlock(root, offset);
        if (styleBlock is not null)
        {
            return CssAndTailwindIntelligence.GetCssHover(
                jalledor,
                styleBlock.ContentSpan.Start,
                styleBlock.Content,
                offset - styleBlock.ContentSpan.Start);
        }

        if (TryGetAttributeValueUnderCursor(root, jalledor, offset, out var attr, out var literal) && attr is not null && literal is not null)
        {
            var innerStart = CssAndTailwindIntelligence.GetLiteralInnerStart(jalledor, literal);
            if (string.Equals(attr.Name, "style", StringComparison.OrdinalIgnoreCase))
            {
                var cssOffset = offset - innerStart;
                var hover = CssAndTailwindIntelligence.GetCssHover(jalledor, innerStart, literal.Value, cssOffset);
                if (hover is not null)
                {
                    return hover;
                }
            }
            else if (string.Equals(attr.Name, "class", StringComparison.OrdinalIgnoreCase))
            {
                var tokens = CssAndTailwindIntelligence.TokenizeClasses(literal.Value);
                foreach (var (token, start, length) in tokens)
                {
                    var tokenAbsStart = innerStart + start;
                    var tokenAbsEnd = tokenAbsStart + length;
                    if (offset >= tokenAbsStart && offset <= tokenAbsEnd)
                    {
                        var hover = CssAndTailwindIntelligence.GetTailwindHover(
                            tailwind,
                            jalledor,
                            token,
                            TextSpan.FromBounds(tokenAbsStart, tokenAbsEnd));
                        if (hover is not null)
                        {
                            return hover;
                        }
                    }
                }
            }
        }

        var elementAtOffset = FindElementWithTagNameAt(root, offset);
        if (elementAtOffset is not null)
        {
            var hover = GetComponentOrElementHover(doc, elementAtOffset);
            if (hover is not null)
            {
                return hover;
            }
        }

        var csharpHover = RoslynIntelliSense.GetCSharpHover(doc, offset);
        if (csharpHover is not null)
        {
            return csharpHover;
        }

        if (!TryExtractWord(doc.Text, offset, out var word, out var wordStart, out var wordEnd))
        {
            return null;
        }

        var range = SourceMapper.SpanToRange(jalledor, TextSpan.FromBounds(wordStart, wordEnd));

        if (word.StartsWith('@'))
        {
            foreach (var directive in Directives)
            {
                if (string.Equals(directive.Label, word, StringComparison.Ordinal))
                {
                    return new LspHover(
                        $"**{directive.Label}** — {directive.Detail}\n\n{directive.Documentation}",
                        range);
                }
            }

            if (word.StartsWith("@on", StringComparison.Ordinal) && word.Length > 3)
            {
                var eventName = word[3..];
                if (IsRuntimeEventName(eventName))
                {
                    return new LspHover(
                        $"**{word}** — JalleDor event handler\n\nSubscribes to the `{eventName}` event.",
                        range);
                }
            }

            if (word.Equals("@bind", StringComparison.Ordinal) || word.StartsWith("@bind-", StringComparison.Ordinal))
            {
                return new LspHover(
                    "**" + word + "** — JalleDor two-way binding\n\nBinds a property to a `State<T>` or field/property.",
                    range);
            }

            foreach (var info in DirectiveAttributes)
            {
                if (string.Equals(info.Name, word, StringComparison.Ordinal))
                {
                    return new LspHover("**" + info.Name + "** — " + info.Detail, range);
                }
            }
        }

        foreach (var element in BuiltInElements)
        {
            if (string.Equals(element.Name, word, StringComparison.Ordinal))
            {
                return new LspHover(
                    $"**<{element.Name}>** — {element.Detail}\n\n{element.Documentation}",
                    range);
            }
        }

        return null;
    }

    // -----------------------------------------------------------------------
    // Navigation & Editing
    // -----------------------------------------------------------------------

    public IReadOnlyList<LspLocation> GetDefinitions(string uri, LspPosition position)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspLocation>();
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        var root = doc.Compilation.Analysis.Tree.Root;

        if (FindElementWithTagNameAt(root, offset) is { } elem && elem.ElementKind == ElementKind.Component && doc.Project is not null)
        {
            var component = FindMatchingComponent(doc, elem.Name);
            if (component is not null && !string.IsNullOrEmpty(component.SourceFilePath) && File.Exists(component.SourceFilePath))
            {
                return new[]
                {
                    new LspLocation(
                        RoslynIntelliSense.PathToUri(component.SourceFilePath),
                        new LspRange(new LspPosition(0, 0), new LspPosition(0, 0)))
                };
            }
        }

        if (TryFindComponentAttributeAt(root, offset, out var elemComp, out var attr) && elemComp is not null && attr is not null && elemComp.ElementKind == ElementKind.Component && doc.Project is not null)
        {
            var component = FindMatchingComponent(doc, elemComp.Name);
            var prop = component?.Props.FirstOrDefault(p => string.Equals(p.Name, attr.Name, StringComparison.Ordinal));
            if (prop is not null && !string.IsNullOrEmpty(prop.DeclaringFilePath) && File.Exists(prop.DeclaringFilePath))
            {
                var pos = new LspPosition(prop.DeclaringLine, prop.DeclaringColumn);
                return new[]
                {
                    new LspLocation(
                        RoslynIntelliSense.PathToUri(prop.DeclaringFilePath),
                        new LspRange(pos, pos))
                };
            }
        }

        return RoslynIntelliSense.GetDefinitions(doc, offset);
    }

    public IReadOnlyList<LspLocation> GetReferences(string uri, LspPosition position, bool includeDeclaration)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspLocation>();
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        return RoslynIntelliSense.GetReferences(doc, offset, includeDeclaration);
    }

    public LspPrepareRenameResult? PrepareRename(string uri, LspPosition position)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return null;
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        return RoslynIntelliSense.PrepareRename(doc, offset);
    }

    public LspWorkspaceEdit? Rename(string uri, LspPosition position, string newName)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return null;
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        return RoslynIntelliSense.Rename(doc, offset, newName);
    }

    public IReadOnlyList<LspTextEdit> FormatDocument(string uri, int tabSize = 2, bool insertSpaces = true)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspTextEdit>();
        }

        if (!MarkupFormatter.TryFormat(doc.Compilation.Analysis.Tree, out var formatted))
        {
            return Array.Empty<LspTextEdit>();
        }

        if (string.Equals(formatted, doc.Text, StringComparison.Ordinal))
        {
            return Array.Empty<LspTextEdit>();
        }

        var jalledor = doc.Mapper.JalledorSource;
        var range = SourceMapper.SpanToRange(jalledor, new TextSpan(0, jalledor.Length));
        return new[] { new LspTextEdit(range, formatted) };
    }

    public IReadOnlyList<LspColorInformation> GetDocumentColors(string uri)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspColorInformation>();
        }

        return CssAndTailwindIntelligence.CollectDocumentColors(doc.Compilation.Analysis.Tree, GetTailwind(doc));
    }

    public IReadOnlyList<LspColorPresentation> GetColorPresentations(LspColor color, LspRange range)
    {
        var r = (int)Math.Clamp(Math.Round(color.Red * 255), 0, 255);
        var g = (int)Math.Clamp(Math.Round(color.Green * 255), 0, 255);
        var b = (int)Math.Clamp(Math.Round(color.Blue * 255), 0, 255);
        var a = (int)Math.Clamp(Math.Round(color.Alpha * 255), 0, 255);

        var hex = a == 255 ? $"#{r:x2}{g:x2}{b:x2}" : $"#{r:x2}{g:x2}{b:x2}{a:x2}";
        var rgb = a == 255 ? $"rgb({r}, {g}, {b})" : $"rgba({r}, {g}, {b}, {Math.Round(color.Alpha, 3).ToString(CultureInfo.InvariantCulture)})";

        return new[]
        {
            new LspColorPresentation(hex, new LspTextEdit(range, hex)),
            new LspColorPresentation(rgb, new LspTextEdit(range, rgb))
        };
    }

    public int[] GetSemanticTokens(string uri)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<int>();
        }

        return SemanticTokensProvider.Encode(doc);
    }

    public LspLinkedEditingRanges? GetLinkedEditingRanges(string uri, LspPosition position)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return null;
        }

        var jalledor = doc.Mapper.JalledorSource;
        var offset = SourceMapper.PositionToOffset(jalledor, position);
        var elem = FindElementWithTagNameAt(doc.Compilation.Analysis.Tree.Root, offset);
        if (elem is null || elem.EndTagNameSpan is not { } endSpan)
        {
            return null;
        }

        var ranges = new[]
        {
            SourceMapper.SpanToRange(jalledor, elem.OpenTagNameSpan),
            SourceMapper.SpanToRange(jalledor, endSpan)
        };
        return new LspLinkedEditingRanges(ranges);
    }

    public IReadOnlyList<LspFoldingRange> GetFoldingRanges(string uri)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspFoldingRange>();
        }

        var ranges = new List<LspFoldingRange>();
        var jalledor = doc.Mapper.JalledorSource;

        void Walk(IReadOnlyList<SyntaxNode> nodes)
        {
            foreach (var node in nodes)
            {
                var range = SourceMapper.SpanToRange(jalledor, node.Span);
                if (range.End.Line > range.Start.Line)
                {
                    var kind = node is CommentSyntax ? "comment" : null;
                    if (node is ElementSyntax or StyleBlockSyntax or CodeBlockSyntax or IfSyntax or LoopSyntax or SwitchSyntax or CommentSyntax)
                    {
                        ranges.Add(new LspFoldingRange(range.Start.Line, range.End.Line, kind));
                    }
                }

                switch (node)
                {
                    case ElementSyntax elem:
                        Walk(elem.Children);
                        break;
                    case FragmentSyntax frag:
                        Walk(frag.Children);
                        break;
                    case CodeBodySyntax body:
                        Walk(body.Nodes);
                        break;
                    case IfSyntax ifs:
                        foreach (var branch in ifs.Branches)
                        {
                            Walk(branch.Body.Nodes);
                        }
                        break;
                    case LoopSyntax loop:
                        Walk(loop.Body.Nodes);
                        break;
                    case SwitchSyntax sw:
                        foreach (var sec in sw.Sections)
                        {
                            Walk(sec.Nodes);
                        }
                        break;
                }
            }
        }

        Walk(doc.Compilation.Analysis.Tree.Root.Items);
        return ranges;
    }

    public IReadOnlyList<LspDocumentSymbol> GetDocumentSymbols(string uri)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspDocumentSymbol>();
        }

        var symbols = new List<LspDocumentSymbol>();
        var jalledor = doc.Mapper.JalledorSource;

        LspDocumentSymbol BuildElementSymbol(ElementSyntax el)
        {
            var children = new List<LspDocumentSymbol>();
            foreach (var child in el.Children)
            {
                if (child is ElementSyntax childEl)
                {
                    children.Add(BuildElementSymbol(childEl));
                }
            }

            return new LspDocumentSymbol(
                el.TypeArguments is not null ? $"<{el.Name}<{el.TypeArguments}>>" : $"<{el.Name}>",
                el.ElementKind == ElementKind.Component ? "Component" : "Element",
                el.ElementKind == ElementKind.Component ? 5 : 8, // Class=5, Field=8
                SourceMapper.SpanToRange(jalledor, el.Span),
                SourceMapper.SpanToRange(jalledor, el.OpenTagNameSpan),
                children.Count > 0 ? children : null);
        }

        foreach (var item in doc.Compilation.Analysis.Tree.Root.Items)
        {
            switch (item)
            {
                case ElementSyntax el:
                    symbols.Add(BuildElementSymbol(el));
                    break;
                case CodeBlockSyntax code:
                    {
                        var range = SourceMapper.SpanToRange(jalledor, code.Span);
                        symbols.Add(new LspDocumentSymbol(
                            "@code",
                            "C# code block",
                            2, // Module=2
                            range,
                            range,
                            null));
                    }
                    break;
                case StyleBlockSyntax style:
                    {
                        var range = SourceMapper.SpanToRange(jalledor, style.Span);
                        symbols.Add(new LspDocumentSymbol(
                            style.IsGlobal ? "<style global>" : "<style>",
                            "Stylesheet",
                            1, // File=1
                            range,
                            range,
                            null));
                    }
                    break;
            }
        }

        return symbols;
    }

    public IReadOnlyList<LspCodeAction> GetCodeActions(string uri, LspRange range)
    {
        if (!_documents.TryGetValue(NormalizeDocumentUri(uri), out var doc))
        {
            return Array.Empty<LspCodeAction>();
        }

        var actions = new List<LspCodeAction>();
        var jalledor = doc.Mapper.JalledorSource;

        actions.AddRange(CssAndTailwindIntelligence.GetTailwindCodeActions(uri, doc.Compilation.Analysis.Tree, GetTailwind(doc), range));

        var offset = SourceMapper.PositionToOffset(jalledor, range.Start);
        var endOffset = SourceMapper.PositionToOffset(jalledor, range.End);

        foreach (var diag in doc.Compilation.Diagnostics)
        {
            if (!string.Equals(diag.Code, "AW4008", StringComparison.Ordinal) ||
                diag.Span.End < offset || diag.Span.Start > endOffset)
            {
                continue;
            }

            var el = FindElementWithTagNameAt(doc.Compilation.Analysis.Tree.Root, diag.Span.Start);
            if (el is null)
            {
                continue;
            }

            var insertPos = SourceMapper.OffsetToPosition(jalledor, el.OpenTagNameSpan.End);
            actions.Add(new LspCodeAction(
                "JalleDor: Add @key attribute",
                "quickfix",
                new LspWorkspaceEdit(new Dictionary<string, IReadOnlyList<LspTextEdit>>
                {
                    [uri] = new[]
                    {
                        new LspTextEdit(new LspRange(insertPos, insertPos), " @key=\"item\"")
                    }
                }),
                IsPreferred: true));
        }

        if (doc.Project is not null)
        {
            var el = FindElementWithTagNameAt(doc.Compilation.Analysis.Tree.Root, offset);
            if (el is not null && el.ElementKind == ElementKind.Component)
            {
                var importedNamespaces = CollectImportedNamespaces(doc);
                foreach (var candidate in doc.Project.GetDiscoverableComponents())
                {
                    if (!string.Equals(candidate.Name, el.Name, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(candidate.Namespace) || importedNamespaces.Contains(candidate.Namespace))
                    {
                        continue;
                    }

                    var addUsingEdit = BuildAddUsingEdit(jalledor, doc.Compilation.Analysis.Tree.Root, candidate.Namespace);
                    actions.Add(new LspCodeAction(
                        $"JalleDor: Add @using {candidate.Namespace}",
                        "quickfix",
                        new LspWorkspaceEdit(new Dictionary<string, IReadOnlyList<LspTextEdit>>
                        {
                            [uri] = new[] { addUsingEdit }
                        }),
                        IsPreferred: true));
                }
            }
        }

        return actions;
    }

    // -----------------------------------------------------------------------
    // Diagnostics
    // -----------------------------------------------------------------------

    private IReadOnlyList<LspDiagnostic> CollectDiagnostics(ProjectedDocument doc)
    {
        var diagnostics = new List<LspDiagnostic>();
        var jalledor = doc.Mapper.JalledorSource;

        foreach (var diag in doc.Compilation.Diagnostics)
        {
            var severity = diag.Severity switch
            {
                DiagnosticSeverity.Error => 1,
                DiagnosticSeverity.Warning => 2,
                _ => 3
            };

            diagnostics.Add(new LspDiagnostic(
                SourceMapper.SpanToRange(jalledor, diag.Span),
                severity,
                diag.Code,
                "jalledor",
                diag.Message));
        }

        CollectStyleBlockDiagnostics(doc.Compilation.Analysis.Tree.Root, jalledor, diagnostics);
        CssAndTailwindIntelligence.CollectInlineStyleAndTailwindDiagnostics(
            doc.Compilation.Analysis.Tree, GetTailwind(doc), diagnostics);
        RoslynIntelliSense.CollectRoslynDiagnostics(doc, diagnostics);
        return diagnostics;
    }

    private static void CollectStyleBlockDiagnostics(DocumentSyntax root, SourceText source, List<LspDiagnostic> diagnostics)
    {
        foreach (var node in root.Items)
        {
            if (node is not StyleBlockSyntax style || style.IsSvg || string.IsNullOrWhiteSpace(style.Content))
            {
                continue;
            }

            var sheet = StyleSheet.Parse(style.Content);
            var cssDiags = new List<CssDiagnostic>(sheet.Diagnostics);
            ValidateRules(sheet.Rules, cssDiags);

            var baseOffset = style.ContentSpan.Start;
            foreach (var d in cssDiags)
            {
                var start = baseOffset + Math.Clamp(d.Range.Start.Offset, 0, style.Content.Length);
                var end = baseOffset + Math.Clamp(d.Range.End.Offset, 0, style.Content.Length);
                if (end < start)
                {
                    end = start;
                }

                var severity = d.Severity == CssDiagnosticSeverity.Error ? 1 : 2;
                diagnostics.Add(new LspDiagnostic(
                    SourceMapper.SpanToRange(source, TextSpan.FromBounds(start, end)),
                    severity,
                    d.Code,
                    "jalledor-css",
                    d.Message));
            }
        }
    }

    private static void ValidateRules(IReadOnlyList<CssRule> rules, List<CssDiagnostic> cssDiags)
    {
        foreach (var rule in rules)
        {
            switch (rule)
            {
                case CssStyleRule style when style.Declarations.Count > 0:
                    PropertyDeclarationBlock.Parse(style.Declarations, cssDiags);
                    break;
                case CssNestedDeclarationsRule nested when nested.Declarations.Count > 0:
                    PropertyDeclarationBlock.Parse(nested.Declarations, cssDiags);
                    break;
                case CssKeyframeRule key when key.Declarations.Count > 0:
                    PropertyDeclarationBlock.Parse(key.Declarations, cssDiags);
                    break;
                case CssFontFaceRule face when face.Declarations.Count > 0:
                    PropertyDeclarationBlock.Parse(face.Declarations, cssDiags);
                    break;
            }

            if (rule.ChildRules.Count > 0)
            {
                ValidateRules(rule.ChildRules, cssDiags);
            }
        }
    }

    // -----------------------------------------------------------------------
    // Completion support
    // -----------------------------------------------------------------------

    internal static class CompletionItemKind
    {
        public const int Text = 1;
        public const int Method = 2;
        public const int Class = 7;
        public const int Property = 10;
        public const int Value = 12;
        public const int Keyword = 14;
        public const int Snippet = 15;
    }

    internal static class InsertTextFormat
    {
        public const int PlainText = 1;
        public const int Snippet = 2;
    }

    private IReadOnlyList<LspCompletionItem> GetElementAndComponentCompletions(ProjectedDocument doc, int offset)
    {
        var items = new List<LspCompletionItem>(64);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        var parentElem = FindEnclosingParentElement(doc.Compilation.Analysis.Tree.Root, offset);
        if (parentElem is not null && parentElem.ElementKind == ElementKind.Component && doc.Project is not null)
        {
            var component = FindMatchingComponent(doc, parentElem.Name);
            if (component is not null)
            {
                foreach (var prop in component.Props)
                {
                    if (prop.Kind is Markup.Compiler.Analysis.PropKind.Slot or Markup.Compiler.Analysis.PropKind.Template)
                    {
                        if (seen.Add(prop.Name))
                        {
                            var insertText = prop.Kind == Markup.Compiler.Analysis.PropKind.Template
                                ? prop.Name + " Context=\"${1:item}\">$0</" + prop.Name + ">"
                                : prop.Name + ">$0</" + prop.Name + ">";
                            items.Add(new LspCompletionItem(
                                prop.Name,
                                CompletionItemKind.Property,
                                $"{component.Name}.{prop.Name} ({(prop.Kind == Markup.Compiler.Analysis.PropKind.Slot ? "Slot" : "Template")})",
                                insertText,
                                InsertTextFormat.Snippet,
                                prop.Documentation,
                                "0_" + prop.Name));
                        }
                    }
                }
            }
        }

        foreach (var element in BuiltInElements)
        {
            seen.Add(element.Name);
            var insertText = element.SelfClosing
                ? element.Name + " $0/>"
                : element.Name + ">$0</" + element.Name + ">";
            items.Add(new LspCompletionItem(
                element.Name,
                char.IsUpper(element.Name[0]) ? CompletionItemKind.Class : CompletionItemKind.Keyword,
                element.Detail,
                insertText,
                InsertTextFormat.Snippet,
                element.Documentation,
                "1_" + element.Name));
        }

        if (doc.Project is not null)
        {
            var importedNamespaces = CollectImportedNamespaces(doc);
            var jalledor = doc.Mapper.JalledorSource;
            var root = doc.Compilation.Analysis.Tree.Root;
            foreach (var component in doc.Project.GetDiscoverableComponents())
            {
                var isImported = string.IsNullOrEmpty(component.Namespace) || importedNamespaces.Contains(component.Namespace);
                var insertName = isImported ? component.Name : component.FullName;
                if (!seen.Add(insertName))
                {
                    continue;
                }

                var snippet = component.TypeParameterCount > 0
                    ? $"{component.Name}<${{1:{string.Join(", ", component.TypeParameterNames)}}}>$0</{component.Name}>"
                    : component.Name + " $0/>";

                IReadOnlyList<LspTextEdit>? additionalEdits = null;
                if (!isImported)
                {
                    additionalEdits = new[] { BuildAddUsingEdit(jalledor, root, component.Namespace!) };
                }

                var label = isImported
                    ? $"{component.FullName} (Component)"
                    : $"{component.FullName} (auto-import @using {component.Namespace})";
                var sortPrefix = isImported ? "1" : "2";

                items.Add(new LspCompletionItem(
                    component.Name,
                    CompletionItemKind.Class,
                    label,
                    snippet,
                    InsertTextFormat.Snippet,
                    component.Documentation,
                    sortPrefix + "_" + component.Name,
                    AdditionalTextEdits: additionalEdits));
            }
        }

        return items;
    }

    private IReadOnlyList<LspCompletionItem> GetTagAttributeCompletions(ProjectedDocument doc, string? tagName)
    {
        var items = new List<LspCompletionItem>(48);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        if (!string.IsNullOrEmpty(tagName) && IntrinsicElements.IsIntrinsic(tagName))
        {
            foreach (var attrName in IntrinsicElements.AttributeNames(tagName))
            {
                if (seen.Add(attrName))
                {
                    items.Add(new LspCompletionItem(
                        attrName,
                        CompletionItemKind.Property,
                        "Attribute on <" + tagName + ">",
                        attrName + "=\"$0\"",
                        InsertTextFormat.Snippet,
                        null,
                        "0_" + attrName));
                }
            }
        }
        else if (!string.IsNullOrEmpty(tagName) && doc.Project is not null)
        {
            var component = FindMatchingComponent(doc, tagName);
            if (component is not null)
            {
                foreach (var prop in component.Props)
                {
                    if (prop.Kind is Markup.Compiler.Analysis.PropKind.Slot or Markup.Compiler.Analysis.PropKind.Template)
                    {
                        continue;
                    }

                    if (seen.Add(prop.Name))
                    {
                        var insertText = prop.Kind == Markup.Compiler.Analysis.PropKind.Parameter
                            ? prop.Name
                            : prop.Name + "=\"$0\"";
                        var requiredMark = prop.IsRequired ? " (required)" : string.Empty;
                        items.Add(new LspCompletionItem(
                            prop.Name,
                            prop.Kind == Markup.Compiler.Analysis.PropKind.EventCallback ? 23 : CompletionItemKind.Property,
                            prop.TypeDisplay + requiredMark,
                            insertText,
                            prop.Kind == Markup.Compiler.Analysis.PropKind.Parameter ? InsertTextFormat.PlainText : InsertTextFormat.Snippet,
                            prop.Documentation,
                            (prop.IsRequired ? "0" : "1") + "_" + prop.Name));
                    }
                }
            }
        }

        foreach (var info in DirectiveAttributes)
        {
            items.Add(new LspCompletionItem(
                info.Name,
                CompletionItemKind.Keyword,
                info.Detail,
                "@" + info.InsertText,
                InsertTextFormat.Snippet,
                null,
                "2_" + info.Name));
        }

        AddEventCompletions(items, tagName, includeAtPrefix: true);
        return items;
    }

    private static IReadOnlyList<LspCompletionItem> GetAttributeDirectiveCompletions(string? tagName)
    {
        var items = new List<LspCompletionItem>(DirectiveAttributes.Length + CommonEvents.Length + TextInputEvents.Length);

        foreach (var info in DirectiveAttributes)
        {
            items.Add(new LspCompletionItem(
                info.Name,
                CompletionItemKind.Keyword,
                info.Detail,
                info.InsertText,
                InsertTextFormat.Snippet));
        }

        AddEventCompletions(items, tagName, includeAtPrefix: false);
        return items;
    }

    private static void AddEventCompletions(List<LspCompletionItem> items, string? tagName, bool includeAtPrefix)
    {
        var prefix = includeAtPrefix ? "@on" : "on";

        foreach (var evtName in CommonEvents)
        {
            items.Add(new LspCompletionItem(
                "@on" + evtName,
                23,
                "Event handler for " + evtName,
                prefix + evtName + "=\"$0\"",
                InsertTextFormat.Snippet,
                null,
                "3_" + evtName));
        }

        if (string.Equals(tagName, "input", StringComparison.Ordinal)
            || string.Equals(tagName, "textarea", StringComparison.Ordinal))
        {
            foreach (var evtName in TextInputEvents)
            {
                items.Add(new LspCompletionItem(
                    "@on" + evtName,
                    23,
                    "Event handler for " + evtName,
                    prefix + evtName + "=\"$0\"",
                    InsertTextFormat.Snippet,
                    null,
                    "3_" + evtName));
            }
        }
    }

    private static IReadOnlyList<LspCompletionItem> GetAttributeValueCompletions(string? tagName, string attrName)
    {
        if (string.IsNullOrEmpty(tagName))
        {
            return Array.Empty<LspCompletionItem>();
        }

        if (string.Equals(attrName, "role", StringComparison.OrdinalIgnoreCase))
        {
            var roles = new[] { "button", "checkbox", "dialog", "grid", "heading", "img", "link", "list", "listitem", "main", "menu", "menuitem", "navigation", "progressbar", "radio", "region", "scrollbar", "search", "separator", "slider", "spinbutton", "status", "switch", "tab", "tablist", "tabpanel", "textbox", "toolbar", "tooltip", "tree", "treeitem" };
            return roles.Select(r => new LspCompletionItem(r, 20, "ARIA role", r, InsertTextFormat.PlainText)).ToArray();
        }

        if (string.Equals(tagName, "input", StringComparison.Ordinal) && string.Equals(attrName, "type", StringComparison.Ordinal))
        {
            var types = new[] { "text", "password", "email", "number", "search", "tel", "url", "checkbox", "radio" };
            return types.Select(t => new LspCompletionItem(t, 20, "Input type", t, InsertTextFormat.PlainText)).ToArray();
        }

        if (string.Equals(attrName, "dir", StringComparison.OrdinalIgnoreCase))
        {
            var dirs = new[] { "ltr", "rtl", "auto" };
            return dirs.Select(d => new LspCompletionItem(d, 20, "Text direction", d, InsertTextFormat.PlainText)).ToArray();
        }

        return Array.Empty<LspCompletionItem>();
    }

    private static IReadOnlyList<LspCompletionItem> GetDirectiveCompletions()
    {
        var items = new List<LspCompletionItem>(Directives.Length);
        foreach (var directive in Directives)
        {
            items.Add(new LspCompletionItem(
                directive.Label,
                CompletionItemKind.Keyword,
                directive.Detail,
                directive.InsertText,
                InsertTextFormat.Snippet,
                directive.Documentation,
                "0_" + directive.Label));
        }

        return items;
    }

    private static bool TryGetAstOrTextOpenTagContext(ProjectedDocument doc, int offset, out OpenTagContext ctx)
    {
        ctx = default;
        var text = doc.Text;
        var cursor = Math.Clamp(offset, 0, text.Length);

        var openTagStart = -1;
        var scanLimit = Math.Max(0, cursor - 4096);
        for (var i = cursor - 1; i >= scanLimit; i--)
        {
            if (text[i] != '<' || i + 1 >= cursor)
            {
                continue;
            }

            var maybeNameStart = i + 1;
            if (!char.IsLetter(text[maybeNameStart]) && text[maybeNameStart] != '_')
            {
                continue;
            }

            var inDoubleQuote = false;
            var inSingleQuote = false;
            var closed = false;
            for (var j = maybeNameStart; j < cursor; j++)
            {
                var ch = text[j];
                if (ch == '"' && !inSingleQuote)
                {
                    inDoubleQuote = !inDoubleQuote;
                }
                else if (ch == '\'' && !inDoubleQuote)
                {
                    inSingleQuote = !inSingleQuote;
                }
                else if (!inDoubleQuote && !inSingleQuote && ch == '>')
                {
                    if (j > maybeNameStart)
                    {
                        var maybeChildStart = text.IndexOf('<', maybeNameStart, j - maybeNameStart);
                        var firstWhitespace = -1;
                        for (var k = maybeNameStart; k < j; k++)
                        {
                            if (char.IsWhiteSpace(text[k]))
                            {
                                firstWhitespace = k;
                                break;
                            }
                        }

                        if (maybeChildStart >= 0 && (firstWhitespace < 0 || maybeChildStart < firstWhitespace))
                        {
                            continue;
                        }
                    }

                    closed = true;
                    break;
                }
            }

            if (!closed)
            {
                openTagStart = i;
                break;
            }

            return false;
        }

        if (openTagStart < 0 || openTagStart + 1 >= cursor)
        {
            return false;
        }

        var afterTag = text[openTagStart + 1];
        if (afterTag is '!' or '/' or '>' or '?')
        {
            return false;
        }

        var tagNameStart = openTagStart + 1;
        var tagNameEnd = tagNameStart;
        while (tagNameEnd < cursor && (char.IsLetterOrDigit(text[tagNameEnd]) || text[tagNameEnd] is '-' or '.' or '_'))
        {
            tagNameEnd++;
        }

        if (tagNameEnd == tagNameStart)
        {
            return false;
        }

        var tagName = text[tagNameStart..tagNameEnd];

        if (tagNameEnd < cursor && text[tagNameEnd] == '<')
        {
            var angleDepth = 1;
            tagNameEnd++;
            while (tagNameEnd < cursor && angleDepth > 0)
            {
                if (text[tagNameEnd] == '<')
                {
                    angleDepth++;
                }
                else if (text[tagNameEnd] == '>')
                {
                    angleDepth--;
                }

                tagNameEnd++;
            }

            if (angleDepth > 0)
            {
                return false;
            }
        }

        if (tagNameEnd >= cursor || !char.IsWhiteSpace(text[tagNameEnd]))
        {
            return false;
        }

        var pos = tagNameEnd;
        string? currentAttrName = null;
        var insideQuote = false;
        char quoteChar = '\0';
        int attrValueStart = -1;

        while (pos < cursor)
        {
            if (insideQuote)
            {
                if (text[pos] == quoteChar)
                {
                    insideQuote = false;
                    currentAttrName = null;
                }

                pos++;
                continue;
            }

            if (char.IsWhiteSpace(text[pos]))
            {
                pos++;
                continue;
            }

            var attrNameStart = pos;
            while (pos < cursor && !char.IsWhiteSpace(text[pos]) && text[pos] != '/' && text[pos] != '=' && text[pos] != '>')
            {
                pos++;
            }

            var attrName = text[attrNameStart..pos];
            var afterName = pos;
            while (afterName < cursor && char.IsWhiteSpace(text[afterName]))
            {
                afterName++;
            }

            if (afterName < cursor && text[afterName] == '=')
            {
                pos = afterName + 1;
                while (pos < cursor && char.IsWhiteSpace(text[pos]))
                {
                    pos++;
                }

                if (pos < cursor && (text[pos] == '"' || text[pos] == '\''))
                {
                    insideQuote = true;
                    quoteChar = text[pos];
                    attrValueStart = pos + 1;
                    currentAttrName = attrName;
                    pos++;
                    continue;
                }

                currentAttrName = attrName;
                while (pos < cursor && !char.IsWhiteSpace(text[pos]))
                {
                    pos++;
                }

                if (pos < cursor)
                {
                    currentAttrName = null;
                }
            }
            else if (pos == cursor)
            {
                var atDirective = attrName.StartsWith('@');
                ctx = new OpenTagContext(tagName, false, string.Empty, null, false, string.Empty, false, false, attrName, atDirective);
                return true;
            }
            else if (pos == attrNameStart)
            {
                pos++;
            }
        }

        if (insideQuote && currentAttrName is not null)
        {
            var valueText = text[attrValueStart..cursor];
            if (string.Equals(currentAttrName, "class", StringComparison.OrdinalIgnoreCase))
            {
                var lastSpaceIdx = valueText.Length;
                while (lastSpaceIdx > 0 && !char.IsWhiteSpace(valueText[lastSpaceIdx - 1]))
                {
                    lastSpaceIdx--;
                }

                var prefix = valueText[lastSpaceIdx..];
                var tokenStart = attrValueStart + lastSpaceIdx;
                var tokenEnd = cursor;
                while (tokenEnd < doc.Text.Length && !char.IsWhiteSpace(doc.Text[tokenEnd]) && doc.Text[tokenEnd] != quoteChar)
                {
                    tokenEnd++;
                }

                ctx = new OpenTagContext(tagName, true, prefix, TextSpan.FromBounds(tokenStart, tokenEnd), false, string.Empty, false, true, currentAttrName, false);
                return true;
            }

            if (string.Equals(currentAttrName, "style", StringComparison.OrdinalIgnoreCase))
            {
                ctx = new OpenTagContext(tagName, false, string.Empty, null, true, valueText, false, true, currentAttrName, false);
                return true;
            }

            var isExpression = currentAttrName.StartsWith('@') || valueText.Contains('@');
            ctx = new OpenTagContext(tagName, false, string.Empty, null, false, string.Empty, isExpression, true, currentAttrName, false);
            return true;
        }

        ctx = new OpenTagContext(tagName, false, string.Empty, null, false, string.Empty, false, false, null, false);
        return true;
    }

    private static bool IsInsideCSharpMappedRegion(ProjectedDocument doc, int offset)
    {
        if (doc.Mapper.TryJalledorToGenerated(offset, out _, out var m))
        {
            return m.Kind switch
            {
                SourceMappingKind.IfCondition => true,
                SourceMappingKind.LoopHead => true,
                SourceMappingKind.SwitchHead => true,
                _ => false
            };
        }

        return false;
    }

    private static StyleBlockSyntax? FindEnclosingStyleBlock(DocumentSyntax root, int offset)
    {
        foreach (var node in root.Items)
        {
            if (node is StyleBlockSyntax style && !style.IsSvg && offset >= style.ContentSpan.Start && offset <= style.ContentSpan.End)
            {
                return style;
            }
        }

        return null;
    }

    private static CodeBlockSyntax? FindEnclosingCodeBlock(DocumentSyntax root, int offset)
    {
        foreach (var node in root.Items)
        {
            if (node is CodeBlockSyntax code && offset >= code.CodeSpan.Start && offset <= code.CodeSpan.End)
            {
                return code;
            }
        }

        return null;
    }

    private static ExpressionSyntax? FindPrecedingIncompleteMemberAccess(DocumentSyntax root, int offset)
    {
        ExpressionSyntax? found = null;
        void Walk(IReadOnlyList<SyntaxNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node is ExpressionSyntax expr && expr.IsIncompleteMemberAccess &&
                    (offset == expr.CodeSpan.End || offset == expr.Span.End ||
                     (expr.IncompleteMemberAccessSpan is { } mSpan && offset >= mSpan.Start && offset <= mSpan.End)))
                {
                    found = expr;
                    return;
                }

                switch (node)
                {
                    case ElementSyntax elem:
                        Walk(elem.Children);
                        break;
                    case FragmentSyntax frag:
                        Walk(frag.Children);
                        break;
                    case CodeBodySyntax body:
                        Walk(body.Nodes);
                        break;
                    case IfSyntax ifs:
                        foreach (var branch in ifs.Branches)
                        {
                            Walk(branch.Body.Nodes);
                        }
                        break;
                    case LoopSyntax loop:
                        Walk(loop.Body.Nodes);
                        break;
                    case SwitchSyntax sw:
                        foreach (var sec in sw.Sections)
                        {
                            Walk(sec.Nodes);
                        }
                        break;
                }

                if (found is not null)
                {
                    return;
                }
            }
        }

        Walk(root.Items);
        return found;
    }

    private static ElementSyntax? FindElementWithTagNameAt(DocumentSyntax root, int offset)
    {
        ElementSyntax? found = null;
        CssAndTailwindIntelligence.WalkElements(root.Items, el =>
        {
            if (found is not null)
            {
                return;
            }

            if ((offset >= el.OpenTagNameSpan.Start && offset <= el.OpenTagNameSpan.End) ||
                (el.EndTagNameSpan is { } span && offset >= span.Start && offset <= span.End))
            {
                found = el;
            }
        });
        return found;
    }

    private static ElementSyntax? FindEnclosingParentElement(DocumentSyntax root, int offset)
    {
        ElementSyntax? best = null;
        CssAndTailwindIntelligence.WalkElements(root.Items, el =>
        {
            if (offset > el.StartTagSpan.End && offset <= el.Span.End)
            {
                if (best is null || el.Span.Length < best.Span.Length)
                {
                    best = el;
                }
            }
        });
        return best;
    }

    /// <summary>
    /// Finds an element and attribute where the cursor is within the attribute name span.
    /// </summary>
    private static bool TryFindComponentAttributeAt(DocumentSyntax root, int offset, out ElementSyntax? element, out AttributeSyntax? attribute)
    {
        ElementSyntax? foundElem = null;
        AttributeSyntax? foundAttr = null;
        CssAndTailwindIntelligence.WalkElements(root.Items, el =>
        {
            if (foundAttr is not null)
            {
                return;
            }

            foreach (var a in el.Attributes)
            {
                if (offset >= a.NameSpan.Start && offset <= a.NameSpan.End)
                {
                    foundElem = el;
                    foundAttr = a;
                    return;
                }
            }
        });
        element = foundElem;
        attribute = foundAttr;
        return foundAttr is not null;
    }

    private static bool TryGetAttributeValueUnderCursor(
        DocumentSyntax root,
        SourceText source,
        int offset,
        out AttributeSyntax? attribute,
        out AttributeLiteralSyntax? literal)
    {
        AttributeSyntax? foundAttr = null;
        AttributeLiteralSyntax? foundLit = null;
        CssAndTailwindIntelligence.WalkElements(root.Items, el =>
        {
            if (foundLit is not null)
            {
                return;
            }

            foreach (var attr in el.Attributes)
            {
                if (attr.Value?.Parts is { Count: 1 } && attr.Value.Parts[0] is AttributeLiteralSyntax lit &&
                    offset >= lit.Span.Start && offset <= lit.Span.End)
                {
                    foundAttr = attr;
                    foundLit = lit;
                    return;
                }
            }
        });
        attribute = foundAttr;
        literal = foundLit;
        return foundLit is not null;
    }

    private LspHover? GetComponentOrElementHover(ProjectedDocument doc, ElementSyntax elem)
    {
        var range = SourceMapper.SpanToRange(doc.Mapper.JalledorSource, elem.OpenTagNameSpan);
        if (elem.ElementKind == ElementKind.Component && doc.Project is not null)
        {
            var component = FindMatchingComponent(doc, elem.Name);
            if (component is not null)
            {
                var sb = new StringBuilder();
                var typeParams = component.TypeParameterCount > 0
                    ? "<" + string.Join(", ", component.TypeParameterNames) + ">"
                    : string.Empty;
                sb.Append("**Component** `").Append(component.FullName).Append(typeParams).AppendLine("`");
                if (!string.IsNullOrEmpty(component.Documentation))
                {
                    sb.AppendLine().AppendLine(component.Documentation);
                }

                if (component.Props.Count > 0)
                {
                    sb.AppendLine().AppendLine("**Props:**");
                    var max = Math.Min(component.Props.Count, 8);
                    for (var i = 0; i < max; i++)
                    {
                        var p = component.Props[i];
                        sb.Append("- `").Append(p.Name).Append("`: `").Append(p.TypeDisplay).AppendLine("`");
                    }

                    if (component.Props.Count > max)
                    {
                        sb.Append("- *...and ").Append(component.Props.Count - max).AppendLine(" more*");
                    }
                }

                return new LspHover(sb.ToString(), range);
            }
        }

        foreach (var el in BuiltInElements)
        {
            if (string.Equals(el.Name, elem.Name, StringComparison.Ordinal))
            {
                return new LspHover(
                    $"**<{el.Name}>** — {el.Detail}\n\n{el.Documentation}",
                    range);
            }
        }

        return null;
    }

    private ComponentSymbolSummary? FindMatchingComponent(ProjectedDocument doc, string tagName)
    {
        if (doc.Project is null)
        {
            return null;
        }

        var importedNamespaces = CollectImportedNamespaces(doc);
        ComponentSymbolSummary? anyMatch = null;

        foreach (var component in doc.Project.GetDiscoverableComponents())
        {
            var nameMatches = string.Equals(component.Name, tagName, StringComparison.Ordinal)
                || string.Equals(component.FullName, tagName, StringComparison.Ordinal);

            if (!nameMatches)
            {
                continue;
            }

            if (string.IsNullOrEmpty(component.Namespace) || importedNamespaces.Contains(component.Namespace))
            {
                return component;
            }

            anyMatch ??= component;
        }

        return anyMatch;
    }

    private static HashSet<string> CollectImportedNamespaces(ProjectedDocument doc)
    {
        var namespaces = new HashSet<string>(StringComparer.Ordinal)
        {
            "System",
            "System.Collections.Generic",
            "System.Linq",
            "JalleDor.UI",
            doc.Compilation.Namespace
        };

        foreach (var ns in doc.EffectiveImports)
        {
            namespaces.Add(ns);
        }

        if (doc.Project is not null)
        {
            foreach (var ns in doc.Project.ExtraMarkupNamespaces)
            {
                namespaces.Add(ns);
            }

            foreach (var ns in doc.Project.BuiltInMarkupNamespaces)
            {
                namespaces.Add(ns);
            }
        }

        foreach (var directiveNode in doc.Compilation.Analysis.Tree.Root.Items)
        {
            if (directiveNode is DirectiveSyntax dir && dir.Name == "using" && !string.IsNullOrWhiteSpace(dir.Value))
            {
                var ns = dir.Value.Trim().TrimEnd(';');
                namespaces.Add(ns);
            }
        }

        return namespaces;
    }

    private static LspTextEdit BuildAddUsingEdit(SourceText source, DocumentSyntax root, string ns)
    {
        var maxLine = 0;
        foreach (var node in root.Items)
        {
            if (node is DirectiveSyntax dir && dir.Name == "using")
            {
                var range = SourceMapper.SpanToRange(source, dir.Span);
                maxLine = Math.Max(maxLine, range.End.Line + 1);
            }
        }

        var position = new LspPosition(maxLine, 0);
        var line = "@using " + ns + "\n";
        return new LspTextEdit(new LspRange(position, position), line);
    }

    private TailwindIntrospection GetTailwind(ProjectedDocument doc)
    {
        return doc.Project?.GetTailwindIntrospection() ?? _workspace.DefaultTailwindIntrospection;
    }

    private static bool IsRuntimeEventName(string eventName)
    {
        foreach (var name in CommonEvents)
        {
            if (string.Equals(name, eventName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        foreach (var name in TextInputEvents)
        {
            if (string.Equals(name, eventName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool EndsWithPartialDirective(string linePrefix)
    {
        var atIdx = linePrefix.LastIndexOf('@');
        if (atIdx < 0)
        {
            return false;
        }

        if (atIdx > 0 && (char.IsLetterOrDigit(linePrefix[atIdx - 1]) || linePrefix[atIdx - 1] == '@'))
        {
            return false;
        }

        for (var i = atIdx + 1; i < linePrefix.Length; i++)
        {
            if (!char.IsLetter(linePrefix[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static bool EndsWithPartialTag(string linePrefix)
    {
        var ltIdx = linePrefix.LastIndexOf('<');
        if (ltIdx < 0)
        {
            return false;
        }

        if (linePrefix.LastIndexOf('>') > ltIdx)
        {
            return false;
        }

        for (var i = ltIdx + 1; i < linePrefix.Length; i++)
        {
            if (!char.IsLetterOrDigit(linePrefix[i]) && linePrefix[i] != '_' && linePrefix[i] != '.')
            {
                return false;
            }
        }

        return true;
    }

    private static bool TryExtractWord(string text, int offset, out string word, out int start, out int end)
    {
        word = string.Empty;
        start = offset;
        end = offset;

        if (text.Length == 0)
        {
            return false;
        }

        var cursor = Math.Clamp(offset, 0, text.Length - 1);
        if (!IsWordChar(text[cursor]))
        {
            if (cursor > 0 && IsWordChar(text[cursor - 1]))
            {
                cursor--;
            }
            else
            {
                return false;
            }
        }

        start = cursor;
        while (start > 0 && IsWordChar(text[start - 1]))
        {
            start--;
        }

        end = cursor + 1;
        while (end < text.Length && IsWordChar(text[end]))
        {
            end++;
        }

        word = text[start..end];
        return word.Length > 0;
    }

    private static bool IsWordChar(char c) =>
        char.IsLetterOrDigit(c) || c is '-' or '@' or '_';

    internal static string NormalizeDocumentUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return string.Empty;
        }

        var localPath = TryGetLocalPath(uri);
        if (!string.IsNullOrEmpty(localPath))
        {
            try
            {
                var full = Path.GetFullPath(localPath);
                if (full.Length >= 2 && full[1] == ':' && char.IsLower(full[0]))
                {
                    full = char.ToUpperInvariant(full[0]) + full[1..];
                }

                return new Uri(full).AbsoluteUri;
            }
            catch
            {
                // Keep original URI if canonicalization fails.
            }
        }

        return uri;
    }

    public static string? TryGetLocalPath(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }

        var effective = uri;
        if (effective.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) &&
            effective.Length >= 12 &&
            char.IsAsciiLetter(effective[8]) &&
            effective.AsSpan(9, 3).Equals("%3A".AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            effective = "file:///" + char.ToUpperInvariant(effective[8]) + ":" + effective.Substring(12);
        }

        if (Uri.TryCreate(effective, UriKind.Absolute, out var parsed) && parsed.IsFile)
        {
            var localPath = parsed.LocalPath;
            if (localPath.Length >= 3 &&
                (localPath[0] == '/' || localPath[0] == '\\') &&
                char.IsAsciiLetter(localPath[1]) &&
                localPath[2] == ':')
            {
                localPath = localPath[1..];
            }

            return localPath;
        }

        return null;
    }

    private static readonly DirectiveInfo[] Directives =
    {
        new("@code", "code {\n\t$0\n}", "C# component members block", "Declares C# fields, properties, and methods inside the generated component class."),
        new("@using", "using $0", "Import C# namespace", "Imports a C# namespace into the generated component file."),
        new("@namespace", "namespace $0", "Override generated namespace", "Sets the C# namespace for the generated component class."),
        new("@inherits", "inherits $0", "Specify base component class", "Sets the base class for the generated component."),
        new("@implements", "implements $0", "Implement interface", "Implements an interface on the generated component class."),
        new("@typeparam", "typeparam $0", "Declare generic type parameter", "Adds a generic type parameter to the component class."),
        new("@attribute", "attribute [$0]", "Apply C# attribute", "Applies a C# attribute to the generated component class."),
        new("@if", "if ($1)\n{\n\t$0\n}", "Conditional markup block", "Conditionally renders markup based on a C# boolean expression."),
        new("@foreach", "foreach (var ${1:item} in ${2:items})\n{\n\t$0\n}", "Foreach loop block", "Iterates over a collection and renders child markup for each item."),
        new("@for", "for (var ${1:i} = 0; ${1:i} < ${2:count}; ${1:i}++)\n{\n\t$0\n}", "For loop block", "Loops a fixed number of times and renders child markup."),
        new("@while", "while ($1)\n{\n\t$0\n}", "While loop block", "Repeats markup while a C# condition holds."),
        new("@switch", "switch ($1)\n{\n\tcase $2:\n\t\t$0\n\t\tbreak;\n}", "Switch statement block", "Branches markup rendering across C# `case` patterns."),
    };

    private static readonly ElementInfo[] BuiltInElements =
    {
        new("div", "JalleDor intrinsic container element", "Block/flex layout container element.", false),
        new("span", "JalleDor intrinsic inline element", "Inline container element.", false),
        new("text", "JalleDor intrinsic text element", "Renders text content.", false),
        new("img", "JalleDor intrinsic image element", "Displays an image from `src`.", true),
        new("input", "JalleDor intrinsic input element", "Single-line interactive input control.", true),
        new("textarea", "JalleDor intrinsic multi-line text input", "Multi-line text editing control.", false),
        new("canvas", "JalleDor intrinsic 2D drawing canvas", "Immediate-mode 2D drawing surface.", false),
        new("svg", "JalleDor intrinsic inline SVG element", "Inline vector graphics container.", false),
        new("path", "JalleDor SVG path element", "Defines an SVG vector path via `d`.", true),
        new("style", "Scoped component stylesheet", "Component-scoped CSS block (`<style global>` for global rules).", false),
        new("Div", "JalleDor.UI.Div element node", "Typed JalleDor UI container element.", false),
        new("Span", "JalleDor.UI.Span element node", "Typed JalleDor UI inline element.", false),
        new("Text", "JalleDor.UI.Text element node", "Typed JalleDor UI text element.", false),
        new("Image", "JalleDor.UI.Image element node", "Typed JalleDor UI image element.", true),
        new("Button", "JalleDor.UI / JalleDor.Controls Button", "Interactive button component.", false),
        new("Input", "JalleDor.UI.Input element node", "Typed JalleDor UI input element.", true),
        new("TextArea", "JalleDor.UI.TextArea element node", "Typed JalleDor UI multi-line text area.", false),
        new("Canvas", "JalleDor.UI.Canvas element node", "Typed JalleDor UI drawing canvas.", false),
        new("Svg", "JalleDor.UI.Svg element node", "Typed JalleDor UI SVG container.", false),
    };

    private static readonly (string Name, string Detail, string InsertText)[] DirectiveAttributes =
    {
        ("@bind", "Two-way state binding", "bind=\"$0\""),
        ("@bind-", "Named property two-way binding", "bind-${1:Value}=\"$0\""),
        ("@ref", "Capture element or component reference", "ref=\"$0\""),
        ("@key", "Reconciliation key for list items", "key=\"$0\""),
        ("@attributes", "Splat unmatched attributes dictionary", "attributes=\"$0\""),
    };

    private static readonly string[] CommonEvents = new[]
    {
        "click", "pointerdown", "pointerup", "pointermove", "pointerenter",
        "pointerleave", "pointercancel", "keydown", "keyup", "focus", "blur",
        "focusin", "focusout", "wheel", "scroll", "tap", "doubletap",
        "longpress", "pan", "pinch", "rotate", "swipe", "edgeswipe"
    };

    private static readonly string[] TextInputEvents = new[]
    {
        "input", "change", "submit"
    };

    private readonly record struct DirectiveInfo(string Label, string InsertText, string Detail, string Documentation);

    private readonly record struct ElementInfo(string Name, string Detail, string Documentation, bool SelfClosing);

    private readonly record struct OpenTagContext(
        string TagName,
        bool InsideClassAttribute,
        string ClassTokenPrefix,
        TextSpan? ClassTokenSpan,
        bool InsideStyleAttribute,
        string StyleTextBeforeCursor,
        bool InsideExpressionAttribute,
        bool InsideAttributeValue,
        string? AttributeName,
        bool AtDirectiveAttribute);
}
