using JalleDor.Tailwind.Ast;

namespace JalleDor.Tailwind.Compilation;

internal sealed class CompiledStylesheet
{
    public List<AstNode> Ast = new();
    public DesignSystem DesignSystem = null!;
    public List<string> InlineCandidates = new();
    public List<TailwindSource> Sources = new();
    public AstNode? UtilitiesNode;
}

internal static class StylesheetCompiler
{
    public static CompiledStylesheet Compile(string css, TailwindOptions options) => throw new NotImplementedException();
}
