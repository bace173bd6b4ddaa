using System.Runtime.CompilerServices;

namespace JalleDor.Css.Selectors;

/// <summary>
/// No-op filter used when the caller does not supply one. The JIT specialises the index's inner
/// loop on this struct so the call folds to a constant <c>true</c>.
/// </summary>
internal readonly struct AcceptAllFilter<T> : IEntryFilter<T>
{
    /// <summary>
    /// Accepts every value, null or default included, so no entry is filtered out.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Accept(T value) => true;
}
