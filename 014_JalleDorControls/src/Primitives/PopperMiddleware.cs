namespace JalleDor.Controls.Primitives;

/// <summary>
/// The structural base of every positioning middleware. Implementations live in the
/// positioning engine; the abstract class here exists so the pipeline carrier can hold
/// them and so ordering/identity is expressible in one place.
/// </summary>
public abstract class PopperMiddleware
{
    /// <summary>Creates a middleware with the given identifying name (e.g. <c>"offset"</c>, <c>"flip"</c>, <c>"shift"</c>, <c>"size"</c>, <c>"arrow"</c>, <c>"hide"</c>, <c>"transformOrigin"</c>).</summary>
    protected PopperMiddleware(string name)
    {
        // A null name is rejected, so Name and ToString never return null.
        Name = name ?? throw new ArgumentNullException(nameof(name));
    }

    /// <summary>The middleware's identifying name.</summary>
    public string Name { get; }

    /// <summary>Computes this middleware's (possibly no-op) effect on <paramref name="state"/>.</summary>
    public abstract PopperMiddlewareResult Compute(PopperState state);

    /// <inheritdoc />
    public override string ToString() => Name;
}

/// <summary>
/// The result a middleware hands back to the pipeline. X/Y are the authoritative new
/// position; the reset trio lets a middleware request that the pipeline restart from the
/// first middleware.
/// </summary>
public readonly struct PopperMiddlewareResult
{
    /// <summary>New X coordinate; null keeps the current value.</summary>
    public float? X { get; init; }

    /// <summary>New Y coordinate; null keeps the current value.</summary>
    public float? Y { get; init; }

    /// <summary>
    /// Restart signal: when true the pipeline begins again at middleware zero, re-deriving
    /// the base position when <see cref="ResetPlacement"/> or <see cref="ResetRects"/> is set.
    /// </summary>
    public bool Reset { get; init; }

    /// <summary>The placement to restart from; null keeps the current one.</summary>
    public Placement? ResetPlacement { get; init; }

    /// <summary>The rects to restart from; null keeps the current ones.</summary>
    public ElementRects? ResetRects { get; init; }

    /// <summary>A result that leaves the state untouched — the no-op used when a middleware's preconditions do not hold.</summary>
    public static PopperMiddlewareResult None => default;

    /// <summary>
    /// Any one of the three triggers a restart, so setting ResetPlacement or ResetRects alone is
    /// enough. None, being default, triggers none and changes no coordinate.
    /// </summary>
    internal bool WantsReset => Reset || ResetPlacement.HasValue || ResetRects.HasValue;
}

/// <summary>
/// The mutable working state threaded through engine computation and each middleware.
/// It is shared across the whole pass: one engine pass runs every middleware and
/// hands the final X/Y/placement/rects to the result.
/// </summary>
public sealed class PopperState
{
    /// <summary>
    /// Placement starts equal to InitialPlacement, and the engine replaces it on reset. Data is
    /// created once per state, so it survives restarts of the pipeline.
    /// </summary>
    internal PopperState(Placement initial, ElementRects rects, PopperEnvironment env)
    {
        InitialPlacement = initial;
        Placement = initial;
        Rects = rects;
        Environment = env;
        Data = new PopperMiddlewareData();
    }

    /// <summary>The floating element's left offset.</summary>
    public float X { get; internal set; }

    /// <summary>The floating element's top offset.</summary>
    public float Y { get; internal set; }

    /// <summary>The placement as originally requested.</summary>
    public Placement InitialPlacement { get; }

    /// <summary>The (possibly fallback-adjusted) placement to lay out.</summary>
    public Placement Placement { get; internal set; }

    /// <summary>The reference/floating rects used for this pass.</summary>
    public ElementRects Rects { get; internal set; }

    /// <summary>The environment this computation runs in.</summary>
    public PopperEnvironment Environment { get; }

    /// <summary>Whether layout is right-to-left (delegates to <see cref="Environment"/>).</summary>
    public bool Rtl => Environment.Rtl;

    /// <summary>The per-owner data produced by middleware during this pass.</summary>
    public PopperMiddlewareData Data { get; }

    /// <summary>
    /// Runs <see cref="PopperEngine.DetectOverflow"/> on the current X/Y/rects.
    /// </summary>
    public SideValues DetectOverflow(DetectOverflowOptions? options = null)
        => PopperEngine.DetectOverflow(this, options);

    /// <summary>Returns the current X or Y coordinate along the given axis.</summary>
    internal float Get(Axis axis) => axis == Axis.X ? X : Y;
}
