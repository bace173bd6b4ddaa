/*
 * Collects merge configuration as plain data. Def describes one definition: a literal string, a
 * validator, a theme reference or nested (string, Def[]) entries. MergeConfigBuilder accumulates
 * themes, groups, conflicts and modifier settings through additive calls, where a repeated key
 * extends the existing list instead of replacing it.
 */
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Merge;

// ---- Config under construction: DSL → data (config.js: nested constructors → MergeConfigBuilder) ----------
internal sealed class ThemeRef { public ThemeRef(string key) { Key = key; } public string Key { get; } }

[System.Runtime.CompilerServices.Union]
internal readonly struct Def : System.Runtime.CompilerServices.IUnion
{
    // A definition union: string | validator | {theme:key} | (string, defs)[]
    public object Value { get; }
    public Def(string value) { Value = value; }
    public Def(Func<string, bool> value) { Value = value; }
    public Def(ThemeRef value) { Value = value; }
    public Def((string, Def[])[] value) { Value = value; }
    public static Def Theme(string key) => new(new ThemeRef(key));
    public static Def Object((string, Def[])[] entries) => new(entries);
}

internal sealed class MergeConfigBuilder
{
    // A DSL definition (nested constructors flattened). Mirrors config.js: theme/group/conflict/
    // modifierConflict/postfixLookups/orderSensitiveModifiers accumulate into the context config.
    public readonly Dictionary<string, List<Def>> Themes = new(StringComparer.Ordinal);
    /// <summary>
    /// A list rather than a dictionary, so groups keep the order in which they were first defined.
    /// </summary>
    public readonly List<KeyValuePair<string, List<Def>>> Groups = [];          // insertion order
    public readonly Dictionary<string, List<string>> Conflicts = new(StringComparer.Ordinal);
    public readonly Dictionary<string, List<string>> ModifierConflicts = new(StringComparer.Ordinal);
    public readonly HashSet<string> PostfixLookups = new(StringComparer.Ordinal);
    public readonly List<string> OrderSensitiveModifiers = [];
    public string? Prefix;
    public void Theme(string key, Def[] defs) { if (!Themes.TryGetValue(key, out var l)) Themes[key] = l = []; l.AddRange(defs); }
    public void Group(string id, Def[] defs)
    {
        // Linear search: a repeated id appends to its existing entry, so Group("a", x) followed by
        // Group("a", y) leaves one "a" holding x and then y.
        foreach (var kv in Groups) if (kv.Key == id) { kv.Value.AddRange(defs); return; }
        Groups.Add(new(id, [..defs]));
    }
    /// <summary>
    /// Conflict and ModifierConflict append without removing duplicate group ids.
    /// </summary>
    public void Conflict(string id, params string[] groups) { if (!Conflicts.TryGetValue(id, out var l)) Conflicts[id] = l = []; l.AddRange(groups); }
    public void ModifierConflict(string id, params string[] groups) { if (!ModifierConflicts.TryGetValue(id, out var l)) ModifierConflicts[id] = l = []; l.AddRange(groups); }
    /// <summary>
    /// A set, so naming a group twice has no extra effect; OrderSensitive below keeps duplicates.
    /// </summary>
    public void PostfixLookup(params string[] groups) { foreach (var g in groups) PostfixLookups.Add(g); }
    public void OrderSensitive(params string[] modifiers) { OrderSensitiveModifiers.AddRange(modifiers); }
}
