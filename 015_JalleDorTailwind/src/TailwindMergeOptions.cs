using JalleDor.Tailwind.Merge;

namespace JalleDor.Tailwind;

/// <summary>
/// Options for the tailwind-merge engine. <see cref="Prefix"/> is the
/// Tailwind prefix the class names are expected to carry.
/// </summary>
public sealed class TailwindMergeOptions
{
    /// <summary>
    /// When set, the merger treats any class not starting with this prefix and a colon as external
    /// and passes it through unmerged.
    /// </summary>
    public string? Prefix
    {
        get => Builder.Prefix;
        set => Builder.Prefix = value;
    }

    internal readonly MergeConfigBuilder Builder = DefaultMergeConfig.Create();

    /// <summary>
    /// Maximum number of memoized <c>Merge</c> results retained. A
    /// generated component merges a small static vocabulary of class
    /// strings, so a modest bound keeps the hit rate near 100% while
    /// capping worst-case memory for hostile, high-cardinality input.
    /// Set to 0 to disable caching.
    /// </summary>
    public int CacheSize { get; set; } = 2048;

    public TailwindMergeOptions AddThemeValues(string themeKey, params string[] values)
    {
        var defs = new Def[values.Length];
        for (var i = 0; i < values.Length; i++) defs[i] = new Def(values[i]);
        Builder.Theme(themeKey, defs);
        return this;
    }

    public TailwindMergeOptions AddClassGroup(string groupId, params string[] classNames)
    {
        var defs = new Def[classNames.Length];
        for (var i = 0; i < classNames.Length; i++) defs[i] = new Def(classNames[i]);

        Builder.Group(groupId, defs);
        return this;
    }

    /// <summary>
    /// This works one way only: a later class of groupId drops earlier classes of the listed
    /// groups, but not the reverse.
    /// </summary>
    public TailwindMergeOptions AddConflict(string groupId, params string[] conflictingGroupIds)
    {
        Builder.Conflict(groupId, conflictingGroupIds);
        return this;
    }
}
