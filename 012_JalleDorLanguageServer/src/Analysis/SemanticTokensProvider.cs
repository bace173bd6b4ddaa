using JalleDor.LanguageServer.Workspace;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Markup.Compiler.Syntax;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using SyntaxNode = JalleDor.Markup.Compiler.Syntax.SyntaxNode;

namespace JalleDor.LanguageServer.Analysis;

/// <summary>
/// Encodes the <c>textDocument/semanticTokens/full</c> response for an JalledorMarkup document.
/// Two layers are emitted: the markup layer — JalleDor directives, the <c>@code</c> keyword, the
/// <c>@if</c>/<c>@else</c>/<c>@for</c>/<c>@switch</c> keywords and <c>case</c>/<c>default</c> labels,
/// JalleDor element tag names, attribute names and Tailwind variant prefixes in <c>class</c> literals — and
/// a C# overlay, where identifiers of the generated code that map back onto the source are colored from
/// Roslyn's semantic model.
/// </summary>
internal static class SemanticTokensProvider
{
    /// <summary>
    /// Token-type legend the client mirrors, in the index order of <see cref="TokenType"/>.
    /// </summary>
    public static readonly string[] TokenTypes =
    [
        "namespace", "type", "class", "interface", "enum", "struct", "typeParameter",
        "property", "method", "variable", "parameter", "keyword", "string", "decorator",
    ];

    /// <summary>
    /// Index i here is the bit 1 &lt;&lt; i in TokenModifier, so the two must stay in the same
    /// order.
    /// </summary>
    public static readonly string[] TokenModifiers =
        ["declaration", "readonly", "static", "modification"];

    /// <summary>
    /// Encodes the token stream — five integers per token (line delta, start delta, length, type, modifiers),
    /// deltas against the <i>previous</i> token in reading order.
    /// </summary>
    public static int[] Encode(ProjectedDocument doc)
    {
        List<RawToken> tokens = new(256);
        SourceText source = doc.Mapper.JalledorSource;

        // Layer order does not matter, since all tokens are sorted before encoding.
        Walk(doc.Compilation.Analysis.Tree.Root.Items, source, tokens);

        // Without a semantic model or tree, only the markup layer is emitted.
        SemanticModel? model = doc.GetSemanticModel();
        if (model is not null && doc.SyntaxTree is not null)
        {
            Microsoft.CodeAnalysis.SyntaxNode csRoot = doc.SyntaxTree.GetRoot();
            EmitRoslynTokens(doc, source, model, csRoot, tokens);
        }

        if (tokens.Count == 0)
        {
            // An empty document yields an empty data array.
            return [];
        }

        // Reading order, then clip overlaps — a token may not begin inside one already emitted.
        tokens.Sort((a, b) =>
        {
            int c = a.Line.CompareTo(b.Line);
            return c != 0 ? c : (c = a.StartChar.CompareTo(b.StartChar)) != 0 ? c : a.Length.CompareTo(b.Length);
        });

        List<int> data = new(tokens.Count * 5);
        int prevLine = 0, prevChar = 0;
        int lastLine = -1, lastEnd = -1;
        foreach (RawToken token in tokens)
        {
            // Overlap is only checked within one line, which is enough because AddSpan never emits
            // a token that crosses a line. The -1 starting values mean the first token is never
            // clipped.
            if (token.Length <= 0 || (token.Line == lastLine && token.StartChar < lastEnd))
            {
                continue;
            }

            int deltaLine = token.Line - prevLine;
            // LSP makes the start delta relative to the previous token's start only on the same
            // line. For example, (2,4) then (2,10) encodes as 0,6, and (3,2) after that encodes as
            // 1,2.
            int deltaChar = deltaLine == 0 ? token.StartChar - prevChar : token.StartChar;
            data.Add(deltaLine);
            data.Add(deltaChar);
            data.Add(token.Length);
            data.Add(token.Type);
            data.Add(token.Modifiers);
            prevLine = token.Line;
            prevChar = token.StartChar;
            lastLine = token.Line;
            lastEnd = token.StartChar + token.Length;
        }

        return data.ToArray();
    }

    // ------------------------------------------------------------- Razor / directives

    /// <summary>
    /// The markup layer: JalleDor's <c>@</c>-forms, control-flow keywords, element tags and attribute names.
    /// </summary>
    /// <remarks>
    /// Only the <c>@code</c> keyword of a code block is colored here; the C# inside it is reached by the
    /// Roslyn overlay.
    /// </remarks>
    private static void Walk(IReadOnlyList<SyntaxNode> nodes, SourceText source, List<RawToken> tokens)
    {
        foreach (SyntaxNode node in nodes)
        {
            switch (node)
            {
                case DirectiveSyntax directive:
                    {
                        // The `@` marker and the directive name are colored together as a keyword.
                        int kwLength = directive.Name.Length + 1;
                        AddSpan(source, new TextSpan(directive.Span.Start, Math.Min(kwLength, directive.Span.Length)), TokenType.Keyword, 0, tokens);
                        break;
                    }

                // The length pattern guarantees the five-character slice compared here stays
                // inside the block's span.
                case CodeBlockSyntax { Span.Length: >= 5 } codeBlock when source.Text.AsSpan(codeBlock.Span.Start, "@code".Length).Equals("@code".AsSpan(), StringComparison.Ordinal):
                    AddSpan(source, new TextSpan(codeBlock.Span.Start, "@code".Length), TokenType.Keyword, 0, tokens);
                    break;

                case ElementSyntax element:
                    {
                        // Only JalleDor custom elements get their tag names colored as classes.
                        if (element.ElementKind == ElementKind.Component)
                        {
                            AddSpan(source, element.OpenTagNameSpan, TokenType.Class, 0, tokens);
                            if (element.TypeArgumentsSpan is { } typeArgs)
                            {
                                AddSpan(source, typeArgs, TokenType.TypeParameter, 0, tokens);
                            }

                            if (element.EndTagNameSpan is { } endTag)
                            {
                                AddSpan(source, endTag, TokenType.Class, 0, tokens);
                            }
                        }

                        // Directive attributes (`@bind`, `@value`, `@key`, `@ref`, …) are colored as
                        // decorators; plain attribute names are colored as properties.
                        foreach (AttributeSyntax attribute in element.Attributes)
                        {
                            if (attribute.IsDirective)
                            {
                                AddSpan(source, attribute.NameSpan, TokenType.Decorator, 0, tokens);
                            }
                            else
                            {
                                AddSpan(source, attribute.NameSpan, TokenType.Property, 0, tokens);
                                if (string.Equals(attribute.Name, "class", StringComparison.OrdinalIgnoreCase))
                                {
                                    // A `class` literal is Tailwind: a `:` inside a class token is a *variant*
                                    // separator (`hover:bg-red-500`, `dark:md:flex`). This only lights up for a value
                                    // that is a single literal part; an interpolated one is left alone.
                                    if (attribute.Value is { Parts.Count: 1 } && attribute.Value.Parts[0] is AttributeLiteralSyntax { Value.Length: > 0 } literal)
                                    {
                                        EmitTailwindVariantTokens(source, literal, tokens);
                                    }
                                }
                            }
                        }

                        // Children are walked for every element, not only JalleDor ones, so nested
                        // markup is still colored.
                        Walk(element.Children, source, tokens);
                        break;
                    }

                case FragmentSyntax fragment:
                    Walk(fragment.Children, source, tokens);
                    break;

                case IfSyntax ifSyntax:
                    foreach (IfBranchSyntax branch in ifSyntax.Branches)
                    {
                        if (branch.KeywordSpan is { } keyword)
                        {
                            AddSpan(source, keyword, TokenType.Keyword, 0, tokens);
                        }

                        Walk(branch.Body.Nodes, source, tokens);
                    }

                    break;

                case LoopSyntax loop:
                    if (loop.KeywordSpan is { } loopKeyword)
                    {
                        AddSpan(source, loopKeyword, TokenType.Keyword, 0, tokens);
                    }

                    Walk(loop.Body.Nodes, source, tokens);
                    break;

                case SwitchSyntax switchSyntax:
                    if (switchSyntax.KeywordSpan is { } switchKeyword)
                    {
                        AddSpan(source, switchKeyword, TokenType.Keyword, 0, tokens);
                    }

                    foreach (SwitchSectionSyntax section in switchSyntax.Sections)
                    {
                        foreach (SwitchLabelSyntax label in section.Labels)
                        {
                            // "default" is 7 chars and "case" is 4. Both are clipped to the
                            // label's span.
                            int length = label.IsDefault ? "default".Length : "case".Length;
                            AddSpan(source, new TextSpan(label.Span.Start, Math.Min(length, label.Span.Length)), TokenType.Keyword, 0, tokens);
                        }

                        Walk(section.Nodes, source, tokens);
                    }

                    break;

                case CodeBodySyntax codeBody:
                    Walk(codeBody.Nodes, source, tokens);
                    break;
            }
        }
    }

    /// <summary>
    /// Variant tokens in one <c>class</c> literal. The tokenizer is the same one the CSS diagnostics use, so the colors and the diagnostics
    /// agree on where a class token starts.
    /// </summary>
    private static void EmitTailwindVariantTokens(SourceText source, AttributeLiteralSyntax literal, List<RawToken> tokens)
    {
        // The relativeStart offsets from the tokenizer are added to this source offset.
        int innerStart = CssAndTailwindIntelligence.GetLiteralInnerStart(source, literal);
        foreach ((string token, int relativeStart, _) in CssAndTailwindIntelligence.TokenizeClasses(literal.Value))
        {
            // Everything up to and including the last `:` is the variant prefix; a leading `:` is not a separator.
            int separator = token.LastIndexOf(':');
            // A separator at index 0 (":flex") is skipped. "hover:bg-red-500" gives separator 5
            // and a 6-char "hover:" token, and "dark:md:flex" gives separator 7 and an 8-char
            // "dark:md:" token.
            if (separator > 0)
            {
                AddSpan(source, new TextSpan(innerStart + relativeStart, separator + 1), TokenType.Decorator, 0, tokens);
            }
        }
    }

    // ------------------------------------------------------------- Roslyn overlay

    /// <summary>
    /// Maps the generated C# document's semantic model back onto the awauiml source: every identifier token
    /// inside a mapped generated span, whose mapped source text spells the same identifier and which Roslyn
    /// resolves to a symbol, is rendered with a token over its mapped awauiml range.
    /// </summary>
    private static void EmitRoslynTokens(
        ProjectedDocument doc,
        SourceText source,
        SemanticModel model,
        Microsoft.CodeAnalysis.SyntaxNode csRoot,
        List<RawToken> tokens)
    {
        string awainText = source.Text;
        int csRootLength = csRoot.FullSpan.End;

        foreach (SourceMapping mapping in doc.Mapper.Mappings)
        {
            // Empty mappings are skipped, and so are mappings whose generated span falls outside
            // the generated tree, so genSpan always lies within csRoot.
            if (mapping.JalledorSpan.Length <= 0 || mapping.GeneratedSpan.Length <= 0 || mapping.GeneratedSpan.Start < 0 || mapping.GeneratedSpan.End > csRootLength)
            {
                continue;
            }

            // Only identifier tokens wholly inside the generated span are considered.
            Microsoft.CodeAnalysis.Text.TextSpan genSpan = new(mapping.GeneratedSpan.Start, mapping.GeneratedSpan.Length);
            // DescendantTokens also yields tokens that only intersect the span, hence the
            // containment check below.
            foreach (SyntaxToken token in csRoot.DescendantTokens(genSpan))
            {
                if (!token.IsKind(SyntaxKind.IdentifierToken)
                    || token.Span.Start < genSpan.Start || token.Span.End > genSpan.End)
                {
                    continue;
                }

                // This assumes the mapping is character-for-character. For example, generated
                // start 400, jalledor start 120 and a token at 405 give awaPos 125 with the token's
                // own length.
                int relative = token.Span.Start - mapping.GeneratedSpan.Start;
                int awaPos = mapping.JalledorSpan.Start + relative;
                int awaLen = token.Span.Length;

                // The mapped source text must spell the same identifier.
                if (awaPos < 0 || awaPos + awaLen > awainText.Length
                    || !awainText.AsSpan(awaPos, awaLen).Equals(token.Text.AsSpan(), StringComparison.Ordinal))
                {
                    continue;
                }

                Microsoft.CodeAnalysis.SyntaxNode? node = token.Parent;
                if (node is null)
                {
                    continue;
                }

                bool declaration = false;
                // A declaration site resolves through GetDeclaredSymbol and gets the declaration
                // modifier. Otherwise the referenced symbol is used, falling back to the first
                // candidate so ambiguous or erroneous references still get a color.
                ISymbol? symbol = model.GetDeclaredSymbol(node);
                if (symbol is not null)
                {
                    declaration = true;
                }
                else
                {
                    SymbolInfo info = model.GetSymbolInfo(node);
                    symbol = info.Symbol ?? (info.CandidateSymbols.Length > 0 ? info.CandidateSymbols[0] : null);
                }

                if (symbol is null)
                {
                    continue;
                }

                // Events map to property and fields map to variable. Any other named-type kind
                // falls to class. Symbol kinds not listed yield null and are skipped.
                int? tokenType = symbol switch
                {
                    INamespaceSymbol => TokenType.Namespace,
                    INamedTypeSymbol t =>
                        t.TypeKind switch
                        {
                            TypeKind.Interface => TokenType.Interface,
                            TypeKind.Enum => TokenType.Enum,
                            TypeKind.Struct => TokenType.Struct,
                            _ => TokenType.Class,
                        },
                    ITypeParameterSymbol => TokenType.TypeParameter,
                    IPropertySymbol => TokenType.Property,
                    IEventSymbol => TokenType.Property,
                    IMethodSymbol => TokenType.Method,
                    IFieldSymbol => TokenType.Variable,
                    ILocalSymbol => TokenType.Variable,
                    IParameterSymbol => TokenType.Parameter,
                    _ => null,
                };
                if (tokenType is null)
                {
                    continue;
                }

                int modifiers = 0;
                if (declaration)
                {
                    modifiers |= TokenModifier.Declaration;
                }

                if (symbol.IsStatic)
                {
                    modifiers |= TokenModifier.Static;
                }

                // Const fields get the readonly modifier as well.
                if ((symbol is IFieldSymbol { IsReadOnly: true } or IFieldSymbol { IsConst: true } or IPropertySymbol { IsReadOnly: true }))
                {
                    modifiers |= TokenModifier.Readonly;
                }

                // Values of a reactive `State` or `Computed` type carry the modification modifier.
                ITypeSymbol? declaredType = symbol switch
                {
                    IFieldSymbol f => f.Type,
                    IPropertySymbol p => p.Type,
                    ILocalSymbol l => l.Type,
                    IParameterSymbol p2 => p2.Type,
                    _ => null,
                };
                // The match is on the simple type name alone, so any type named State or Computed
                // qualifies, whatever its namespace or arity.
                if (declaredType is INamedTypeSymbol named && (named.Name == "State" || named.Name == "Computed"))
                {
                    modifiers |= TokenModifier.Modification;
                }

                AddSpan(source, new TextSpan(awaPos, awaLen), tokenType.Value, modifiers, tokens);
            }
        }
    }

    // ------------------------------------------------------------- shared utilities

    private static void AddSpan(SourceText source, TextSpan span, int type, int modifiers, List<RawToken> tokens)
    {
        // Spans outside the source are dropped rather than mapped to a position.
        if (span.Length <= 0 || span.Start < 0 || span.End > source.Length)
        {
            return;
        }

        LspPosition start = SourceMapper.OffsetToPosition(source, span.Start);
        LspPosition end = SourceMapper.OffsetToPosition(source, span.End);
        if (start.Line != end.Line)
        {
            return; // LSP tokens can't straddle a line; multi-line spans are skipped.
        }

        // The length is taken from the mapped positions, so a zero-width result adds no token.
        int length = end.Character - start.Character;
        if (length > 0)
        {
            tokens.Add(new RawToken(start.Line, start.Character, length, type, modifiers));
        }
    }

    // ------------------------------------------------------------- legend

    /// <summary>Token-type indexes for the legend the client declares on `semanticTokensProvider.tokenTypes`.</summary>
    private static class TokenType
    {
        /// <summary>
        /// Each value must equal that name's index in TokenTypes. Reordering either one recolors
        /// every token on the client.
        /// </summary>
        public const int Namespace = 0;
        public const int Type = 1;
        public const int Class = 2;
        public const int Interface = 3;
        public const int Enum = 4;
        public const int Struct = 5;
        public const int TypeParameter = 6;
        public const int Property = 7;
        public const int Method = 8;
        public const int Variable = 9;
        public const int Parameter = 10;
        public const int Keyword = 11;
        public const int String = 12;
        public const int Decorator = 13;
    }

    private static class TokenModifier
    {
        /// <summary>
        /// Bit i corresponds to TokenModifiers[i]. A token's modifiers field is the OR of these
        /// bits.
        /// </summary>
        public const int Declaration = 1 << 0;
        public const int Readonly = 1 << 1;
        public const int Static = 1 << 2;
        public const int Modification = 1 << 3;
    }

    /// <summary>One un-encoded semantic token, delta-coded against the previous one in <see cref="Encode"/>.</summary>
    private readonly record struct RawToken(int Line, int StartChar, int Length, int Type, int Modifiers);
}
