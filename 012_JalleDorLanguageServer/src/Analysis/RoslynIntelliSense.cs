/*
 * Answers C# editor requests inside a .jalledor file by mapping the cursor offset into the
 * generated C# projection, querying Roslyn's semantic model there, and mapping results back to
 * jalledor ranges or to line positions in other files. Completion reads the text before the cursor
 * to find a receiver and a prefix, binds the receiver speculatively, and formats the symbols it
 * finds. Hover, definition, references and prepare-rename share ResolveSymbolAtGeneratedOffset and
 * the IsSyntheticSymbol filter, and Rename is built on GetReferences. Diagnostics from the
 * projected tree are filtered and mapped back. Every entry point gives an empty or null result
 * when the semantic model or syntax tree is missing or the offset has no generated counterpart.
 */
using System.Collections.Immutable;
using System.Text;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.LanguageServer.Workspace;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JalleDor.LanguageServer.Analysis;

/// <summary>
/// C# expression-level IntelliSense delegated to Roslyn's SemanticModel:
/// member-access completions (<c>_user.|</c>), implicitly typed well-known members
/// (<c>Text.|</c>), trailing inline-code identifiers, expression hover and
/// go-to-definition.
/// </summary>
internal static class RoslynIntelliSense
{
    /// <summary>
    /// Full hover signature: containing type, modifiers, ref kinds, parameters with default values,
    /// nullable annotations, and keywords such as int instead of System.Int32.
    /// </summary>
    private static readonly SymbolDisplayFormat HoverFormat = new(
        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypes,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters | SymbolDisplayGenericsOptions.IncludeVariance,
        memberOptions: SymbolDisplayMemberOptions.IncludeType | SymbolDisplayMemberOptions.IncludeModifiers |
                       SymbolDisplayMemberOptions.IncludeParameters | SymbolDisplayMemberOptions.IncludeContainingType |
                       SymbolDisplayMemberOptions.IncludeRef,
        delegateStyle: SymbolDisplayDelegateStyle.NameOnly,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeName |
                          SymbolDisplayParameterOptions.IncludeDefaultValue | SymbolDisplayParameterOptions.IncludeParamsRefOut,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes | SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

    /// <summary>
    /// Compact completion detail: bare type names, the member type, and parameter types and names
    /// only.
    /// </summary>
    private static readonly SymbolDisplayFormat ShortDetailFormat = new(
        globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
        typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
        memberOptions: SymbolDisplayMemberOptions.IncludeParameters | SymbolDisplayMemberOptions.IncludeType,
        delegateStyle: SymbolDisplayDelegateStyle.NameOnly,
        parameterOptions: SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeName,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

    /// <summary>
    /// Picks the receiver in one of three ways: the caller's override text, a member access read
    /// from the generated text before the cursor, or none, which means a plain scope lookup. A
    /// namespace receiver lists its members, a type named before a dot lists static members, and an
    /// expression lists its type's members including applicable extension methods. Example:
    /// "_user.Na|" gives receiver "_user" and prefix "Na".
    /// </summary>
    public static IReadOnlyList<LspCompletionItem> GetCSharpCompletions(
        ProjectedDocument doc, int jalledorOffset, string? explicitReceiverOverride = null)
    {
        var sem = doc.GetSemanticModel();
        if (sem is null || doc.SyntaxTree is null)
            return Array.Empty<LspCompletionItem>();

        if (!doc.Mapper.TryJalledorToGenerated(jalledorOffset, out int genOffset, out _))
            return Array.Empty<LspCompletionItem>();

        string genText = doc.Compilation.GeneratedCode;
        var root = doc.SyntaxTree.GetRoot();

        ITypeSymbol? receiverType = null;
        string memberPrefix = string.Empty;

        // The override text is parsed and bound at the cursor position, never inserted into the
        // code, and memberPrefix stays empty, so every member of the receiver is offered.
        if (!string.IsNullOrEmpty(explicitReceiverOverride))
        {
            var receiverExpr = SyntaxFactory.ParseExpression(explicitReceiverOverride);
            var typeInfo = sem.GetSpeculativeTypeInfo(genOffset, receiverExpr, SpeculativeBindingOption.BindAsExpression);
            receiverType = typeInfo.Type ?? typeInfo.ConvertedType;

            if (receiverType is null)
            {
                // An expression with no type may name a type or a namespace. A type found here
                // goes to the instance-style lookup below, not the static-only path used after a
                // real dot.
                var symInfo = sem.GetSpeculativeSymbolInfo(genOffset, receiverExpr, SpeculativeBindingOption.BindAsExpression);
                if (symInfo.Symbol is ITypeSymbol ts)
                {
                    receiverType = ts;
                }
                else if (symInfo.Symbol is INamespaceSymbol ns)
                {
                    return FormatSymbolCompletions(ns.GetMembers(), memberPrefix, isStaticContext: false);
                }
            }
        }
        else if (TryExtractMemberAccessBefore(genText, genOffset, out string? receiverSource, out memberPrefix))
        {
            // receiverSource is non-null whenever TryExtractMemberAccessBefore returns true.
            var receiverExpr = SyntaxFactory.ParseExpression(receiverSource);
            var symInfo = sem.GetSpeculativeSymbolInfo(genOffset, receiverExpr, SpeculativeBindingOption.BindAsExpression);

            // Namespaces and types are tested before the expression type. Example: "Math.Ab|"
            // binds Math as a type, so LookupStaticMembers runs and only static members starting
            // with "Ab" remain.
            if (symInfo.Symbol is INamespaceSymbol ns)
            {
                return FormatSymbolCompletions(ns.GetMembers(), memberPrefix, isStaticContext: false);
            }
            else if (symInfo.Symbol is ITypeSymbol ts)
            {
                var staticMembers = sem.LookupStaticMembers(genOffset, ts);
                return FormatSymbolCompletions(staticMembers, memberPrefix, isStaticContext: true);
            }

            var typeInfo = sem.GetSpeculativeTypeInfo(genOffset, receiverExpr, SpeculativeBindingOption.BindAsExpression);
            receiverType = typeInfo.Type ?? typeInfo.ConvertedType;
        }
        else
        {
            // No dot before the cursor: the identifier being typed becomes the prefix and
            // receiverType stays null, so the scope lookup runs.
            memberPrefix = ExtractTrailingIdentifier(genText, genOffset);
        }

        if (receiverType is not null)
        {
            // With a container, lookup returns the accessible members of that type at the offset;
            // includeReducedExtensionMethods adds extension methods in scope as if they were
            // instance methods.
            var members = sem.LookupSymbols(genOffset, container: receiverType, name: null, includeReducedExtensionMethods: true);
            return FormatSymbolCompletions(members, memberPrefix, isStaticContext: false);
        }
        else
        {
            // Without a container, lookup returns everything in scope at the offset: locals,
            // parameters, members, types and namespaces.
            var members = sem.LookupSymbols(genOffset, container: null, name: null, includeReducedExtensionMethods: false);
            return FormatSymbolCompletions(members, memberPrefix, isStaticContext: false);
        }
    }

    /// <summary>
    /// Builds markdown: a csharp code fence holding the signature, then a blank line and the
    /// documentation summary when one exists.
    /// </summary>
    public static LspHover? GetCSharpHover(ProjectedDocument doc, int jalledorOffset)
    {
        var sem = doc.GetSemanticModel();
        if (sem is null || doc.SyntaxTree is null)
            return null;

        if (!doc.Mapper.TryJalledorToGenerated(jalledorOffset, out int genOffset, out _))
            return null;

        var root = doc.SyntaxTree.GetRoot();
        var symbol = ResolveSymbolAtGeneratedOffset(sem, root, genOffset, out var tokenSpan);

        if (symbol is null || IsSyntheticSymbol(symbol))
            return null;

        string displayString = symbol.ToDisplayString(HoverFormat);
        // Summary text from the symbol's XML doc comment; null or empty when there is none.
        string? xmlDoc = ProjectContext.ExtractXmlSummary(symbol.GetDocumentationCommentXml());

        var content = new StringBuilder();
        content.AppendLine("```csharp");
        content.AppendLine(displayString);
        content.Append("```");
        if (!string.IsNullOrEmpty(xmlDoc))
        {
            content.AppendLine();
            content.AppendLine();
            content.Append(xmlDoc);
        }

        LspRange? range = null;
        // The hover is still returned with no range when the token has no jalledor counterpart.
        if (doc.Mapper.TryGeneratedToJalledor(new TextSpan(tokenSpan.Start, tokenSpan.Length), out var awSpan, out _))
        {
            range = SourceMapper.SpanToRange(doc.Mapper.JalledorSource, awSpan);
        }

        return new LspHover(content.ToString(), range);
    }

    public static IReadOnlyList<LspLocation> GetDefinitions(ProjectedDocument doc, int jalledorOffset)
    {
        var sem = doc.GetSemanticModel();
        if (sem is null || doc.SyntaxTree is null)
            return Array.Empty<LspLocation>();

        if (!doc.Mapper.TryJalledorToGenerated(jalledorOffset, out int genOffset, out _))
            return Array.Empty<LspLocation>();

        var root = doc.SyntaxTree.GetRoot();
        var symbol = ResolveSymbolAtGeneratedOffset(sem, root, genOffset, out _);

        if (symbol is null || IsSyntheticSymbol(symbol))
            return Array.Empty<LspLocation>();

        return MapSymbolDeclarationLocations(doc, symbol);
    }

    /// <summary>
    /// Scans every syntax tree of the compilation. Each simple name is compared by text first and
    /// only bound when the text matches, then its symbol is compared with the target by original
    /// definition. Needs RoslynCompilation, unlike the other entry points.
    /// </summary>
    public static IReadOnlyList<LspLocation> GetReferences(ProjectedDocument doc, int jalledorOffset, bool includeDeclaration)
    {
        var sem = doc.GetSemanticModel();
        if (sem is null || doc.SyntaxTree is null || doc.RoslynCompilation is null)
            return Array.Empty<LspLocation>();

        if (!doc.Mapper.TryJalledorToGenerated(jalledorOffset, out int genOffset, out _))
            return Array.Empty<LspLocation>();

        var root = doc.SyntaxTree.GetRoot();
        var symbol = ResolveSymbolAtGeneratedOffset(sem, root, genOffset, out _);

        if (symbol is null || IsSyntheticSymbol(symbol))
            return Array.Empty<LspLocation>();

        // Comparing original definitions makes uses through different generic type arguments count
        // as the same symbol.
        symbol = symbol.OriginalDefinition;

        var results = new List<LspLocation>();
        // Only the first location at any uri and start position is kept; declaration locations are
        // added first, so they win over later hits at the same start.
        var seen = new HashSet<(string Uri, int Line, int Char)>();

        void AddLocation(LspLocation loc)
        {
            if (seen.Add((loc.Uri, loc.Range.Start.Line, loc.Range.Start.Character)))
                results.Add(loc);
        }

        if (includeDeclaration)
        {
            foreach (var loc in MapSymbolDeclarationLocations(doc, symbol))
                AddLocation(loc);
        }

        foreach (var tree in doc.RoslynCompilation.SyntaxTrees)
        {
            bool isProjected = tree == doc.SyntaxTree;
            // Other trees whose paths end in .g.cs are skipped; the projected tree is scanned
            // whatever its path.
            if (!isProjected && (tree.FilePath.EndsWith(".skeleton.g.cs", StringComparison.OrdinalIgnoreCase) || tree.FilePath.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase)))
                continue;

            var treeModel = doc.RoslynCompilation.GetSemanticModel(tree);
            var treeRoot = tree.GetRoot();

            foreach (var identifier in treeRoot.DescendantNodes().OfType<SimpleNameSyntax>())
            {
                // ValueText drops the @ prefix, so verbatim identifiers match the symbol name.
                if (!string.Equals(identifier.Identifier.ValueText, symbol.Name, StringComparison.Ordinal))
                    continue;

                var refSymbol = treeModel.GetSymbolInfo(identifier).Symbol?.OriginalDefinition;
                if (refSymbol is null || !SymbolEqualityComparer.Default.Equals(refSymbol, symbol))
                    continue;

                // Hits in the projected tree are mapped back to jalledor text; hits in code with
                // no jalledor counterpart are dropped.
                if (isProjected)
                {
                    if (doc.Mapper.TryGeneratedToJalledor(new TextSpan(identifier.Identifier.Span.Start, identifier.Identifier.Span.Length), out var awSpan, out _))
                    {
                        AddLocation(new LspLocation(doc.Uri, SourceMapper.SpanToRange(doc.Mapper.JalledorSource, awSpan)));
                    }
                }
                else if (!string.IsNullOrEmpty(tree.FilePath))
                {
                    var lineSpan = identifier.Identifier.GetLocation().GetLineSpan();
                    AddLocation(new LspLocation(PathToUri(tree.FilePath),
                        new LspRange(new LspPosition(lineSpan.StartLinePosition.Line, lineSpan.StartLinePosition.Character),
                                    new LspPosition(lineSpan.EndLinePosition.Line, lineSpan.EndLinePosition.Character))));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Rename is only offered for symbols declared in source, not in referenced assemblies; the
    /// range is the token under the cursor mapped to jalledor text and the placeholder is the
    /// current name.
    /// </summary>
    public static LspPrepareRenameResult? PrepareRename(ProjectedDocument doc, int jalledorOffset)
    {
        var sem = doc.GetSemanticModel();
        if (sem is null || doc.SyntaxTree is null)
            return null;

        if (!doc.Mapper.TryJalledorToGenerated(jalledorOffset, out int genOffset, out _))
            return null;

        var root = doc.SyntaxTree.GetRoot();
        var symbol = ResolveSymbolAtGeneratedOffset(sem, root, genOffset, out var tokenSpan);

        if (symbol is null || IsSyntheticSymbol(symbol))
            return null;

        if (!symbol.Locations.Any(l => l.IsInSource))
            return null;

        if (!doc.Mapper.TryGeneratedToJalledor(new TextSpan(tokenSpan.Start, tokenSpan.Length), out var awSpan, out _))
            return null;

        var range = SourceMapper.SpanToRange(doc.Mapper.JalledorSource, awSpan);

        return new LspPrepareRenameResult(range, Placeholder: symbol.Name);
    }

    public static LspWorkspaceEdit? Rename(ProjectedDocument doc, int jalledorOffset, string newName)
    {
        // The new name must be a valid C# identifier; otherwise no edit is produced.
        if (string.IsNullOrWhiteSpace(newName) || !SyntaxFacts.IsValidIdentifier(newName))
            return null;

        // Declarations are included so the declaring name is renamed together with its uses.
        var refs = GetReferences(doc, jalledorOffset, includeDeclaration: true);
        if (refs.Count == 0)
            return null;

        var edits = new Dictionary<string, List<LspTextEdit>>(StringComparer.Ordinal);
        foreach (var r in refs)
        {
            // Skips zero-length locations, such as the 0,0 position given for a component defined
            // in an .jalledor file. An edit there would insert the new name instead of replacing
            // text.
            if (r.Range.Start.Line == r.Range.End.Line && r.Range.Start.Character == r.Range.End.Character)
                continue;

            // Edits are grouped per document uri, each replacing one reference range with the new
            // name.
            if (!edits.TryGetValue(r.Uri, out var list))
            {
                list = new List<LspTextEdit>();
                edits[r.Uri] = list;
            }
            list.Add(new LspTextEdit(r.Range, newName));
        }

        // Null when every reference was zero-length.
        if (edits.Count == 0) return null;

        var changes = new Dictionary<string, IReadOnlyList<LspTextEdit>>(edits.Count, StringComparer.Ordinal);
        foreach (var kv in edits)
        {
            changes[kv.Key] = kv.Value;
        }

        return new LspWorkspaceEdit(changes);
    }

    /// <summary>
    /// Adds Roslyn semantic diagnostics of the projected tree, mapped to jalledor ranges, to
    /// output. Nothing is added unless the compilation resolves JalleDor.UI.Node and the markup
    /// compiler reported neither AW4001 nor AW4013.
    /// </summary>
    public static void CollectRoslynDiagnostics(ProjectedDocument doc, List<LspDiagnostic> output)
    {
        var sem = doc.GetSemanticModel();
        if (sem is null || doc.SyntaxTree is null || doc.Project is null)
            return;

        bool hasNodeType = doc.RoslynCompilation?.GetTypeByMetadataName("JalleDor.UI.Node") is not null;
        if (!hasNodeType)
            return;

        bool hasCompilationSetupErrors = doc.Compilation.Diagnostics.Any(d => d.Code == "AW4001" || d.Code == "AW4013");
        if (hasCompilationSetupErrors)
            return;

        foreach (var rd in sem.GetDiagnostics())
        {
            if (rd.Severity == DiagnosticSeverity.Hidden)
                continue;

            // Suppress noisy warnings that arise from the projection
            if (rd.Id == "CS1591" || rd.Id == "CS8019" || rd.Id == "CS0168" ||
                rd.Id == "CS0219" || rd.Id == "CS8618")
                continue;

            // Diagnostics located in other trees are not part of this document.
            if (!rd.Location.IsInSource || rd.Location.SourceTree != doc.SyntaxTree)
                continue;

            var genSpan = new TextSpan(rd.Location.SourceSpan.Start, rd.Location.SourceSpan.Length);
            // Diagnostics in generated code that has no jalledor counterpart are dropped.
            if (!doc.Mapper.TryGeneratedToJalledor(genSpan, out var awSpan, out _))
                continue;

            string message = rd.GetMessage();

            // Messages naming generated identifiers are dropped: any containing "__JalleDor", or a
            // whole word such as "__n12" or "__hs3". The cheap Contains test runs before each
            // regex.
            if (message.Contains("__JalleDor", StringComparison.Ordinal))
                continue;

            if (message.Contains("__n", StringComparison.Ordinal) && System.Text.RegularExpressions.Regex.IsMatch(message, @"\b__n\d+\b"))
                continue;

            if (message.Contains("__hs", StringComparison.Ordinal) && System.Text.RegularExpressions.Regex.IsMatch(message, @"\b__hs\d+\b"))
                continue;

            // LSP severities: Error 1, Warning 2, Information 3. Hidden was skipped above, so only
            // Info reaches the default arm.
            int lspSeverity = rd.Severity switch
            {
                DiagnosticSeverity.Error => 1,
                DiagnosticSeverity.Warning => 2,
                _ => 3
            };

            output.Add(new LspDiagnostic(SourceMapper.SpanToRange(doc.Mapper.JalledorSource, awSpan),
                Severity: lspSeverity,
                Code: rd.Id,
                Source: "jalledor-csharp",
                Message: message));
        }
    }

    /// <summary>
    /// Resolves a Roslyn symbol from the syntax node or token that starts at or contains the given offset.
    /// </summary>
    internal static ISymbol? ResolveSymbolAtGeneratedOffset(SemanticModel model, SyntaxNode root, int genOffset, out Microsoft.CodeAnalysis.Text.TextSpan tokenSpan)
    {
        tokenSpan = default;

        // An empty tree has no token to resolve.
        if (root.FullSpan.Length == 0)
            return null;

        // Clamps to the last character. Example: offset 500 in a 400-character tree becomes 399.
        int clampedOffset = Math.Clamp(genOffset, 0, Math.Max(0, root.FullSpan.End - 1));
        var token = root.FindToken(clampedOffset);

        // If the located token does not contain the offset, prefer a directly preceding identifier.
        if (!token.Span.Contains(clampedOffset) && clampedOffset > 0)
        {
            // When the offset falls in trivia, FindToken returns the token owning that trivia;
            // stepping back one character picks an identifier that ends right before the cursor.
            var prevToken = root.FindToken(clampedOffset - 1);
            if (prevToken.IsKind(SyntaxKind.IdentifierToken))
            {
                token = prevToken;
            }
        }

        if (token.Parent is null)
            return null;

        // Hover and rename map this span back to jalledor text.
        tokenSpan = token.Span;

        // Order: a declaration under the cursor, then the bound symbol, then the first candidate
        // when binding is ambiguous or failed, then the enclosing member access.
        var declared = model.GetDeclaredSymbol(token.Parent);
        if (declared is not null)
            return declared;

        var symInfo = model.GetSymbolInfo(token.Parent);
        if (symInfo.Symbol is not null)
            return symInfo.Symbol;

        if (symInfo.CandidateSymbols.Length > 0)
            return symInfo.CandidateSymbols[0];

        // When the token is the Name of a member access that did not bind on its own, binding the
        // whole member access may still give a symbol.
        if (token.Parent.Parent is MemberAccessExpressionSyntax mae && mae.Name == token.Parent)
        {
            var parentSymInfo = model.GetSymbolInfo(mae);
            if (parentSymInfo.Symbol is not null)
                return parentSymInfo.Symbol;
        }

        return null;
    }

    private static IReadOnlyList<LspLocation> MapSymbolDeclarationLocations(ProjectedDocument doc, ISymbol symbol)
    {
        var results = new List<LspLocation>();

        // Components defined in .jalledor files point to the start of that file. The early return
        // keeps their generated declarations out of the result.
        if (symbol is INamedTypeSymbol namedType && doc.Project is not null)
        {
            string fileOrUri = doc.Project.TryResolveComponentSourceFile(namedType);
            if (!string.IsNullOrEmpty(fileOrUri) && fileOrUri.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase))
            {
                results.Add(new LspLocation(PathToUri(fileOrUri), new LspRange(new LspPosition(0, 0), new LspPosition(0, 0))));
                return results;
            }
        }

        // Each source location is mapped: projected ones to jalledor ranges, others to plain line
        // positions. Locations in metadata are skipped, so symbols from referenced assemblies give
        // no result.
        foreach (var loc in symbol.Locations)
        {
            if (!loc.IsInSource || loc.SourceTree is null)
                continue;

            if (loc.SourceTree == doc.SyntaxTree)
            {
                if (doc.Mapper.TryGeneratedToJalledor(new TextSpan(loc.SourceSpan.Start, loc.SourceSpan.Length), out var awSpan, out _))
                {
                    results.Add(new LspLocation(doc.Uri, SourceMapper.SpanToRange(doc.Mapper.JalledorSource, awSpan)));
                }
            }
            else
            {
                // GetMappedLineSpan applies #line directives; the tree's own file path is used
                // when it gives no path.
                var mappedLineSpan = loc.GetMappedLineSpan();
                var path = mappedLineSpan.Path;
                if (string.IsNullOrEmpty(path))
                    path = loc.SourceTree.FilePath;

                if (!string.IsNullOrEmpty(path) && !path.EndsWith(".skeleton.g.cs", StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new LspLocation(PathToUri(path),
                        new LspRange(new LspPosition(mappedLineSpan.StartLinePosition.Line, mappedLineSpan.StartLinePosition.Character),
                                    new LspPosition(mappedLineSpan.EndLinePosition.Line, mappedLineSpan.EndLinePosition.Character))));
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Filters symbols, builds LSP completion items, sorts them and keeps at most 150. Dropped are
    /// synthetic names, non-static members in a static context, accessors, constructors, operators
    /// and conversions, names not starting with the prefix (case-insensitive), and repeated names,
    /// so only the first overload of a method appears.
    /// </summary>
    private static IReadOnlyList<LspCompletionItem> FormatSymbolCompletions(
        IEnumerable<ISymbol> symbols, string prefix, bool isStaticContext)
    {
        var items = new List<LspCompletionItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var symbol in symbols)
        {
            if (IsSyntheticSymbol(symbol))
                continue;

            if (isStaticContext && !symbol.IsStatic)
                continue;

            if (symbol is IMethodSymbol m && (m.MethodKind == MethodKind.Constructor || m.MethodKind == MethodKind.Conversion || m.MethodKind == MethodKind.EventAdd || m.MethodKind == MethodKind.EventRemove || m.MethodKind == MethodKind.UserDefinedOperator || m.MethodKind == MethodKind.PropertyGet || m.MethodKind == MethodKind.PropertySet || m.MethodKind == MethodKind.StaticConstructor))
                continue;

            string name = symbol.Name;
            if (string.IsNullOrEmpty(name) || (prefix.Length > 0 && !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                continue;

            if (!seen.Add(name))
                continue;

            // LSP CompletionItemKind values: Variable 6, Field 5, Constant 21, Property 10, Method
            // 2, Event 23, Class 7, Interface 8, Enum 13, Struct 22, Module 9, TypeParameter 25,
            // Text 1.
            int kindNum = symbol switch
            {
                ILocalSymbol => 6,
                IParameterSymbol => 6,
                IFieldSymbol f => f.IsConst ? 21 : 5,
                IPropertySymbol => 10,
                IMethodSymbol => 2,
                IEventSymbol => 23,
                INamedTypeSymbol t => t.TypeKind switch
                {
                    TypeKind.Interface => 8,
                    TypeKind.Enum => 13,
                    TypeKind.Struct => 22,
                    _ => 7
                },
                INamespaceSymbol => 9,
                ITypeParameterSymbol => 25,
                _ => 1
            };

            string det = symbol.ToDisplayString(ShortDetailFormat);
            string? doc = ProjectContext.ExtractXmlSummary(symbol.GetDocumentationCommentXml());

            // Sort buckets: locals and parameters, then properties and fields, methods, types,
            // then the rest. Example: a local "count" gets SortText "0_count" and a method "Clear"
            // gets "2_Clear".
            int category = symbol switch
            {
                ILocalSymbol or IParameterSymbol => 0,
                IPropertySymbol or IFieldSymbol => 1,
                IMethodSymbol => 2,
                INamedTypeSymbol => 3,
                _ => 4
            };

            items.Add(new LspCompletionItem(name, kindNum, det, name, 1, doc,
                SortText: $"{category}_{name}"));
        }

        items.Sort((a, b) => string.CompareOrdinal(a.SortText ?? a.Label, b.SortText ?? b.Label));

        // The cut comes after sorting, so the later buckets are dropped first.
        const int limit = 150;
        if (items.Count > limit)
        {
            items.RemoveRange(limit, items.Count - limit);
        }

        return items;
    }

    /// <summary>
    /// Walks backward from the offset: identifier characters form memberPrefix, whitespace is
    /// skipped, a dot must follow, and the receiver is read back over balanced (), [] and &lt;&gt;
    /// groups. Example: "items[i].Name.Fi|" gives prefix "Fi" and receiver "items[i].Name"; the
    /// walk passes "]" (depth 1), "i", "[" (depth 0) and stops at the first character that cannot
    /// be part of an expression.
    /// </summary>
    private static bool TryExtractMemberAccessBefore(string text, int offset, out string receiver, out string memberPrefix)
    {
        receiver = string.Empty;
        memberPrefix = string.Empty;

        int clampedOffset = Math.Clamp(offset, 0, text.Length);

        int pos = clampedOffset;
        while (pos > 0 && (char.IsLetterOrDigit(text[pos - 1]) || text[pos - 1] == '_'))
        {
            pos--;
        }

        memberPrefix = text[pos..clampedOffset];

        int dotIndex = pos - 1;

        while (dotIndex >= 0 && char.IsWhiteSpace(text[dotIndex]))
        {
            dotIndex--;
        }

        if (dotIndex < 0 || text[dotIndex] != '.')
        {
            return false;
        }

        int exprEnd = dotIndex;
        // A null-conditional or null-forgiving mark before the dot is left out of the receiver:
        // "user?.Na" gives "user".
        if (exprEnd > 0 && (text[exprEnd - 1] == '?' || text[exprEnd - 1] == '!'))
        {
            exprEnd--;
        }

        int exprStart = exprEnd - 1;
        int parenDepth = 0;
        int bracketDepth = 0;
        int angleDepth = 0;

        while (exprStart >= 0)
        {
            char c = text[exprStart];

            if (c == ')')
            {
                parenDepth++;
                exprStart--;
                continue;
            }
            else if (c == '(')
            {
                // An unmatched opening parenthesis ends the receiver: in "Foo(bar.X" the receiver
                // is "bar".
                if (parenDepth == 0)
                    break;
                parenDepth--;
                exprStart--;
                continue;
            }
            else if (c == ']')
            {
                bracketDepth++;
                exprStart--;
                continue;
            }
            else if (c == '[')
            {
                if (bracketDepth == 0)
                    break;
                bracketDepth--;
                exprStart--;
                continue;
            }
            else if (c == '>')
            {
                angleDepth++;
                exprStart--;
                continue;
            }
            else if (c == '<')
            {
                if (angleDepth == 0)
                    break;
                angleDepth--;
                exprStart--;
                continue;
            }

            // Inside an open group every character is taken, including spaces and commas, so
            // "Get(a, b).X" keeps "Get(a, b)".
            if (parenDepth > 0 || bracketDepth > 0 || angleDepth > 0)
            {
                exprStart--;
                continue;
            }

            // Dots and ?/! marks are accepted so chains such as "a?.b!.c" stay whole.
            bool isExprChar = char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '?' || c == '!';
            if (!isExprChar)
                break;

            exprStart--;
        }

        int receiverStart = exprStart + 1;
        // Nothing before the dot, as in ".X" or "(.X", means no member access.
        if (receiverStart >= exprEnd)
            return false;

        receiver = text[receiverStart..exprEnd].Trim();
        return receiver.Length > 0;
    }

    /// <summary>
    /// Returns the identifier characters ending at the offset: "abc|" gives "abc", and a cursor
    /// after a non-identifier character gives an empty string.
    /// </summary>
    private static string ExtractTrailingIdentifier(string text, int offset)
    {
        int clampedOffset = Math.Clamp(offset, 0, text.Length);
        int pos = clampedOffset;
        while (pos > 0 && (char.IsLetterOrDigit(text[pos - 1]) || text[pos - 1] == '_'))
        {
            pos--;
        }
        return text[pos..clampedOffset];
    }

    /// <summary>
    /// Hides names starting with "__" or "&lt;" and a fixed set of generated member names from
    /// completion, hover, definition, references and rename.
    /// </summary>
    private static bool IsSyntheticSymbol(ISymbol symbol)
    {
        string name = symbol.Name;
        return name.StartsWith("__", StringComparison.Ordinal) ||
               name.StartsWith("<", StringComparison.Ordinal) ||
               name == "PropsEqual" ||
               name == "AdoptProps" ||
               name == "CanAdoptProps" ||
               name == "ScopedStyleSheet" ||
               name == "GlobalStyleSheet" ||
               name == "StyleSheetSource" ||
               name == "GlobalStyleSheetSource";
    }

    internal static string PathToUri(string filePath)
    {
        try
        {
            string fullPath = Path.GetFullPath(filePath);
            if (fullPath.Length >= 2 && fullPath[1] == ':' && char.IsLower(fullPath[0]))
            {
                char upper = char.ToUpperInvariant(fullPath[0]);
                fullPath = upper + fullPath[1..];
            }
            return new Uri(fullPath).AbsoluteUri;
        }
        catch
        {
            return "file:///" + filePath.Replace('\\', '/').TrimStart('/');
        }
    }
}
