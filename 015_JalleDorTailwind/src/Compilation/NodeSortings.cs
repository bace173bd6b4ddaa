/*
 * Pairs each compiled rule node with its property sort data, which CandidateCompiler copies into
 * the NodeSorting used to order the output.
 */
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;

namespace JalleDor.Tailwind.Compilation;

/// <summary>A compiled node together with its property-order sorting data.</summary>
internal sealed class CompiledNode
{
    public AstNode? Node;
    public PropertySort Sort;
}

internal readonly struct PropertySort
{
    public readonly int[] Order;
    public readonly int Count;

    public PropertySort(int[] order, int count)
    {
        Order = order;
        Count = count;
    }
}
