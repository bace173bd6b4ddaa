/*
 * Represents an inline style as its declaration list plus a parsed PropertyDeclarationBlock. Parse
 * builds both at once and sends diagnostics to the caller's list. The public constructor takes
 * ready declarations and builds the block lazily on first access, with diagnostics discarded.
 */
using System.Collections.Generic;
using JalleDor.Css.Values;

namespace JalleDor.Css;

public sealed class CssInlineStyle
{
    private PropertyDeclarationBlock? _block;

    public CssInlineStyle(IReadOnlyList<CssDeclaration> declarations)
    {
        Declarations = declarations ?? throw new System.ArgumentNullException(nameof(declarations));
    }

    private CssInlineStyle(string? text, IReadOnlyList<CssDeclaration> declarations, PropertyDeclarationBlock block)
    {
        Text = text;
        Declarations = declarations;
        _block = block;
    }

    public static CssInlineStyle Parse(string? text, List<CssDiagnostic>? diagnostics = null)
    {
        IReadOnlyList<CssDeclaration> declarations = ParseDeclarations(text, diagnostics);
        return new CssInlineStyle(
            text,
            declarations,
            PropertyDeclarationBlock.Parse(declarations, diagnostics));
    }

    public static IReadOnlyList<CssDeclaration> ParseDeclarations(string? text, List<CssDiagnostic>? diagnostics = null)
    {
        // The parameter is nullable, but null text throws ArgumentNullException, so Parse(null)
        // throws too.
        return StyleSheet.ParseDeclarations(text ?? throw new System.ArgumentNullException(nameof(text)), diagnostics);
    }

    public string? Text { get; }
    public IReadOnlyList<CssDeclaration> Declarations { get; }
    public PropertyDeclarationBlock Block => _block ??= PropertyDeclarationBlock.Parse(Declarations, diagnostics: null);
    /// <summary>
    /// When no source text was kept, as with the public constructor, this joins each declaration's
    /// own ToString with "; ".
    /// </summary>
    public override string ToString() => Text ?? string.Join("; ", Declarations);
}
