using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// Extraction of the custom-property names a declared value references through `var()`.
/// </summary>
internal static class VariableNames
{
    /// <summary>
    /// All custom-property names (`--x`) referenced by `var()` in a declared value, found by walking
    /// the parsed value, including `var()` nested inside other functions. A value without `var(`
    /// yields nothing.
    /// </summary>
    public static List<string> Extract(string value)
    {
        var names = new List<string>();
        // Skips parsing when the text cannot contain a `var()` call.
        if (value.IndexOf("var(", StringComparison.Ordinal) < 0) return names;
        ValueParser.Walk(ValueParser.Parse(value), (n, _) =>
        {
            if (n.Kind != ValueKind.Function || n.Value != "var") return WalkAction<ValueNode>.Continue;
            // The inner walk also descends into fallbacks, so `var(--a, var(--b))` yields both
            // names. Repeated names are kept, not deduplicated.
            ValueParser.Walk(n.Nodes, (inner, _) =>
            {
                if (inner.Kind == ValueKind.Word && inner.Value.Length > 1
                    && inner.Value[0] == '-' && inner.Value[1] == '-')
                    names.Add(inner.Value);
                return WalkAction<ValueNode>.Continue;
            });
            /* The `var()` arguments were walked above, so skip them here. */
            return WalkAction<ValueNode>.Skip;
        });
        return names;
    }
}
