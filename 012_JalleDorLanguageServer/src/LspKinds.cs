/*
 * Holds the integer codes that the Language Server Protocol assigns to completion-item kinds and
 * document-symbol kinds, so that responses can send a kind as a plain number.
 */
namespace JalleDor.LanguageServer;

/// <summary>LSP <c>CompletionItemKind</c>.</summary>
internal static class LspCompletionKind
{
    /// <summary>
    /// These values are fixed by the protocol and sent as they are; the sequence skips 19 and 24,
    /// and renumbering any of them would make clients show the wrong kind.
    /// </summary>
    public const int Text = 1;
    public const int Method = 2;
    public const int Function = 3;
    public const int Constructor = 4;
    public const int Field = 5;
    public const int Variable = 6;
    public const int Class = 7;
    public const int Interface = 8;
    public const int Module = 9;
    public const int Property = 10;
    public const int Unit = 11;
    public const int Value = 12;
    public const int Enum = 13;
    public const int Keyword = 14;
    public const int Snippet = 15;
    public const int Color = 16;
    public const int File = 17;
    public const int Reference = 18;
    public const int EnumMember = 20;
    public const int Constant = 21;
    public const int Struct = 22;
    public const int Event = 23;
    public const int TypeParameter = 25;
}

/// <summary>LSP <c>SymbolKind</c>.</summary>
internal static class LspSymbolKind
{
    /// <summary>
    /// SymbolKind numbering is separate from CompletionItemKind: Class is 5 here but 7 above, so
    /// the two sets must not be mixed.
    /// </summary>
    public const int File = 1;
    public const int Module = 2;
    public const int Namespace = 3;
    public const int Class = 5;
    public const int Method = 6;
    public const int Property = 7;
    public const int Field = 8;
    public const int Constructor = 9;
    public const int Enum = 10;
    public const int Interface = 11;
    public const int Function = 12;
    public const int Variable = 13;
    public const int Constant = 14;
    public const int String = 15;
    public const int Struct = 23;
    public const int Event = 24;
}
