/*
 * Byte-backed tags for AST node kinds; the printer outputs four.
 */
namespace JalleDor.Tailwind.Ast;

internal enum AstKind : byte
{
    Rule,
    AtRule,
    Declaration,
    Comment,
    Context,
    AtRoot,
}
