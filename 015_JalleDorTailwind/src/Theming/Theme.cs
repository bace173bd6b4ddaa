using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Theming;

/// <summary>
/// How a theme value was declared: <c>@theme inline</c>, <c>reference</c>, <c>default</c>,
/// <c>static</c>, and whether a utility used it (Used is set while compiling).
/// </summary>
[Flags]
internal enum ThemeOptions
{
    None = 0,
    Inline = 1 << 0,
    Reference = 1 << 1,
    Default = 1 << 2,
    Static = 1 << 3,
    Used = 1 << 4,
}

/// <summary>One theme variable: its unprefixed key, value and options.</summary>
internal sealed class ThemeEntry
{
    public ThemeEntry(string key, string value, ThemeOptions options)
    {
        Key = key;
        Value = value;
        Options = options;
    }

    public string Key { get; }
    public string Value { get; }
    public ThemeOptions Options { get; set; }
}

/// <summary>
/// The theme variables collected from <c>@theme</c> blocks, in declaration order, plus the
/// keyframes declared inside them. Keys are stored without the prefix.
/// </summary>
internal sealed class Theme
{
    /// <summary>
    /// Keys of one namespace that belong to another utility, e.g. <c>--font-weight</c> is not a
    /// <c>--font</c> family.
    /// </summary>
    private static readonly Dictionary<string, string[]> s_ignoredKeys = new(StringComparer.Ordinal)
    {
        ["--font"] = new[] { "--font-weight", "--font-size" },
        ["--inset"] = new[] { "--inset-shadow", "--inset-ring" },
        ["--text"] = new[] { "--text-color", "--text-decoration-color", "--text-decoration-thickness", "--text-indent", "--text-shadow", "--text-underline-offset" },
        ["--grid-column"] = new[] { "--grid-column-start", "--grid-column-end" },
        ["--grid-row"] = new[] { "--grid-row-start", "--grid-row-end" },
    };

    private readonly Dictionary<string, ThemeEntry> _values = new(StringComparer.Ordinal);
    // Declaration order (a re-added key moves to the end, as in a JS Map).
    private readonly List<string> _order = new();
    private readonly List<AstNode> _keyframes = new();

    /// <summary>The <c>@import "tailwindcss" prefix(tw)</c> prefix, or null.</summary>
    public string? Prefix { get; set; }

    public int Count => _values.Count;

    /// <summary>
    /// Adds or replaces a value. <c>--x-*: initial</c> clears a namespace (<c>--*</c> everything),
    /// <c>initial</c> removes the key, and a Default value never replaces a non-default one.
    /// </summary>
    public void Add(string key, string value, ThemeOptions options = ThemeOptions.None)
    {
        if (key.EndsWith("-*", StringComparison.Ordinal))
        {
            if (value != "initial")
                throw new TailwindException($"Invalid theme value `{value}` for namespace `{key}`");
            if (key == "--*")
            {
                _values.Clear();
                _order.Clear();
            }
            else
            {
                ClearNamespace(key.Substring(0, key.Length - 2));
            }
        }

        if ((options & ThemeOptions.Default) != 0
            && _values.TryGetValue(key, out ThemeEntry? existing)
            && (existing.Options & ThemeOptions.Default) == 0)
        {
            return;
        }

        if (value == "initial")
        {
            Remove(key);
            return;
        }

        if (!_values.ContainsKey(key))
            _order.Add(key);
        _values[key] = new ThemeEntry(key, value, options);
    }

    public void AddKeyframes(AstNode keyframes) => _keyframes.Add(keyframes);

    public List<AstNode> GetKeyframes() => new(_keyframes);

    /// <summary>The first of the keys that has a value, or null.</summary>
    public string? Get(IEnumerable<string> keys)
    {
        foreach (string key in keys)
            if (_values.TryGetValue(key, out ThemeEntry? entry))
                return entry.Value;
        return null;
    }

    public string? Get(string key) => _values.TryGetValue(key, out ThemeEntry? entry) ? entry.Value : null;

    /// <summary>Looks a key up as written in CSS (prefixed, escaped).</summary>
    public ThemeEntry? GetEntry(string key) => _values.TryGetValue(Js.Unescape(UnprefixKey(key)), out ThemeEntry? entry) ? entry : null;

    public ThemeOptions GetOptions(string key) => GetEntry(key)?.Options ?? ThemeOptions.None;

    /// <summary>All entries in declaration order (keys unprefixed).</summary>
    public IEnumerable<ThemeEntry> Entries()
    {
        foreach (string key in _order)
            yield return _values[key];
    }

    public string PrefixKey(string key) => Prefix is null ? key : "--" + Prefix + "-" + key.Substring(2);

    private string UnprefixKey(string key)
        => Prefix is null || !key.StartsWith("--" + Prefix + "-", StringComparison.Ordinal) ? key : "--" + key.Substring(3 + Prefix.Length);

    private void ClearNamespace(string ns)
    {
        s_ignoredKeys.TryGetValue(ns, out string[]? ignored);
        var remove = new List<string>();
        foreach (string key in _values.Keys)
        {
            if (!key.StartsWith(ns, StringComparison.Ordinal))
                continue;
            bool keep = false;
            if (ignored is not null)
                foreach (string i in ignored)
                    if (key.StartsWith(i, StringComparison.Ordinal)) { keep = true; break; }
            if (!keep)
                remove.Add(key);
        }
        foreach (string key in remove)
            Remove(key);
    }

    private void Remove(string key)
    {
        if (_values.Remove(key))
            _order.Remove(key);
    }

    /// <summary>Marks a variable (as written in CSS) used; true when it was not used before.</summary>
    public bool MarkUsedVariable(string key)
    {
        ThemeEntry? entry = GetEntry(key);
        if (entry is null)
            return false;
        bool wasUsed = (entry.Options & ThemeOptions.Used) != 0;
        entry.Options |= ThemeOptions.Used;
        return !wasUsed;
    }

    private string? ResolveKey(string? candidateValue, IEnumerable<string> themeKeys)
    {
        foreach (string ns in themeKeys)
        {
            string key = candidateValue is not null ? ns + "-" + candidateValue : ns;
            if (!_values.ContainsKey(key))
            {
                // `w-1.5` finds `--width-1_5`: dots may be registered as underscores.
                if (candidateValue is null || candidateValue.IndexOf('.') < 0)
                    continue;
                key = ns + "-" + candidateValue.Replace('.', '_');
                if (!_values.ContainsKey(key))
                    continue;
            }

            if (IsIgnored(key, ns))
                continue;
            return key;
        }
        return null;
    }

    private static bool IsIgnored(string key, string ns)
    {
        if (!s_ignoredKeys.TryGetValue(ns, out string[]? ignored))
            return false;
        foreach (string i in ignored)
            if (key == i || key.StartsWith(i + "-", StringComparison.Ordinal))
                return true;
        return false;
    }

    // `var(--key)`, with the value as fallback for reference-only variables, which are never
    // emitted.
    private string Var(string key)
    {
        ThemeEntry entry = _values[key];
        string? fallback = (entry.Options & ThemeOptions.Reference) != 0 ? entry.Value : null;
        return "var(" + Js.Escape(PrefixKey(key)) + (fallback is not null ? ", " + fallback : "") + ")";
    }

    /// <summary>
    /// Resolves <c>namespace-value</c> in the first namespace that has it: the value itself for
    /// inline entries (or when asked inline), otherwise a <c>var()</c> reference.
    /// </summary>
    public string? Resolve(string? candidateValue, IEnumerable<string> themeKeys, ThemeOptions options = ThemeOptions.None)
    {
        string? key = ResolveKey(candidateValue, themeKeys);
        if (key is null)
            return null;
        ThemeEntry entry = _values[key];
        return ((options | entry.Options) & ThemeOptions.Inline) != 0 ? entry.Value : Var(key);
    }

    /// <summary>Like Resolve, but always the raw value.</summary>
    public string? ResolveValue(string? candidateValue, IEnumerable<string> themeKeys)
    {
        string? key = ResolveKey(candidateValue, themeKeys);
        return key is null ? null : _values[key].Value;
    }

    /// <summary>
    /// Resolves a value together with its nested keys, e.g. <c>--text-sm</c> with
    /// <c>--text-sm--line-height</c>; the extras are keyed by the nested suffix.
    /// </summary>
    public (string, Dictionary<string, string>)? ResolveWith(string candidateValue, IEnumerable<string> themeKeys, IEnumerable<string> nestedKeys)
    {
        string? key = ResolveKey(candidateValue, themeKeys);
        if (key is null)
            return null;
        var extra = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string name in nestedKeys)
        {
            string nestedKey = key + name;
            if (!_values.TryGetValue(nestedKey, out ThemeEntry? nested))
                continue;
            extra[name] = (nested.Options & ThemeOptions.Inline) != 0 ? nested.Value : Var(nestedKey);
        }
        ThemeEntry entry = _values[key];
        return ((entry.Options & ThemeOptions.Inline) != 0 ? entry.Value : Var(key), extra);
    }

    /// <summary>
    /// The values of a namespace keyed by their suffix: <c>--breakpoint-sm</c> gives "sm", the
    /// bare namespace gives a null key, and nested keys keep their <c>--</c>.
    /// </summary>
    public List<KeyValuePair<string?, string>> Namespace(string ns)
    {
        var values = new List<KeyValuePair<string?, string>>();
        string prefix = ns + "-";
        foreach (ThemeEntry entry in Entries())
        {
            if (entry.Key == ns)
                values.Add(new KeyValuePair<string?, string>(null, entry.Value));
            else if (entry.Key.StartsWith(prefix + "-", StringComparison.Ordinal))
                values.Add(new KeyValuePair<string?, string>(entry.Key.Substring(ns.Length), entry.Value));
            else if (entry.Key.StartsWith(prefix, StringComparison.Ordinal))
                values.Add(new KeyValuePair<string?, string>(entry.Key.Substring(prefix.Length), entry.Value));
        }
        return values;
    }

    /// <summary>
    /// True for an arbitrary value that is clearly not a color (a length, number, or similar), so
    /// that e.g. <c>border-[2px]</c> is a width, not a color.
    /// </summary>
    public static bool LooksLikeNonColor(string value)
    {
        string type = DataTypes.Infer(value, s_nonColorTypes) ?? "";
        return type.Length > 0;
    }

    private static readonly string[] s_nonColorTypes = { "length", "number", "percentage", "line-width" };
}
