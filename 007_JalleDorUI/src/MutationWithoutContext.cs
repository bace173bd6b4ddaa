using System;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// Convenience form of <see cref="Mutation{TInput,TResult,TContext}"/>
/// for mutations that need no typed context. The context type is fixed
/// to <see cref="object"/>.
/// </summary>
public sealed class Mutation<TInput, TResult> : Mutation<TInput, TResult, object?>
{
    /// <summary>
    /// Passes every argument to the base unchanged. Only the context type is pinned to object, so
    /// callers write two type arguments instead of three.
    /// </summary>
    public Mutation(
        Func<TInput, CancellationToken, Task<TResult>> mutationFn,
        MutationOptions<TInput, TResult, object?>? options = null,
        IDispatcher? dispatcher = null)
        : base(mutationFn, options, dispatcher)
    {
    }
}
