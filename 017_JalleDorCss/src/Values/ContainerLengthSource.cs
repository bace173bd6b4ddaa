namespace JalleDor.Css.Values;

/// <summary>
/// Sizes that <c>cqw/cqh/cqi/cqb/cqmin/cqmax</c> resolve against: the nearest query
/// container on the element's ancestor chain.
///
/// <see cref="TryGetWidth"/>/<see cref="TryGetHeight"/> return false when there is no
/// container box or no recorded size; the caller then falls back to the small viewport.
/// </summary>
public abstract class ContainerLengthSource
{
    /// <summary>
    /// The out value is meaningful only when true is returned; the length code ignores it otherwise
    /// and uses the small viewport.
    /// </summary>
    public abstract bool TryGetWidth(out double width);
    public abstract bool TryGetHeight(out double height);
}
