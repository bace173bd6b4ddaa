/*
 * Polyfill enum, utility kind tags, and a delegate compiling candidates to AST nodes or null.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;

namespace JalleDor.Tailwind.Compilation;

internal enum Polyfills
{
    None = 0,
}

internal enum UtilityKind : byte
{
    Static,
    Functional,
}

internal delegate List<AstNode>? UtilityCompileFn(Candidate candidate);
