using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Tailwind.Ast;
using JalleDor.Tailwind.Candidates;
using JalleDor.Tailwind.Theming;
using JalleDor.Tailwind.Variants;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// The design system: utilities, variants, theme, caches. Corresponds to
/// Tailwind's <c>setupContextUtils</c> result together with the memoized parts of
/// <c>compileCandidates</c> (candidate list caches, AST compile cache).
/// </summary>
internal sealed class DesignSystem
{
    private const int MaxCacheEntries = 100_000;

    public readonly Theme Theme;
    public readonly UtilityRegistry Utilities;
    public readonly VariantRegistry Variants;
    public bool Important;

    public readonly HashSet<string> InvalidCandidates = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Variant> _variantCache = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Candidate>> _candidateCache = new(StringComparer.Ordinal);
    // One cache per "important" flag.
    private readonly Dictionary<Candidate, List<CompiledNode>>[] _astCache =
        { new(), new() };

    private readonly HashSet<string> _trackedVariables = new(StringComparer.Ordinal);
    private Dictionary<Variant, int>? _variantOrder;
    private int _variantOrderCount = -1;

    public DesignSystem(Theme theme)
    {
        Theme = theme;
        Utilities = CoreUtilities.Create(theme);
        Variants = CoreVariants.Create(theme);
    }

    /// <summary>Parses a candidate, caching by the raw candidate string.</summary>
    public List<Candidate>? ParseCandidate(string candidate)
    {
        if (_candidateCache.TryGetValue(candidate, out List<Candidate>? cached))
            return cached;
        List<Candidate>? result = CandidateParser.Parse(candidate, this);
        // Null results are cached as well, so a candidate that fails to parse is not parsed again.
        _candidateCache[candidate] = result;
        return result;
    }

    /// <summary>Parses a (possibly unvalidated) variant string, caching the result.</summary>
    public Variant? ParseVariant(string variant, int depth = 0)
    {
        if (_variantCache.TryGetValue(variant, out Variant? cached))
            return cached;
        Variant? result = CandidateParser.ParseVariant(variant, this, depth);
        // Null results are cached too, so an invalid variant is not parsed again.
        _variantCache[variant] = result;
        return result;
    }

    /// <summary>Clears the caches when they grow beyond a threshold (memory guard).</summary>
    public void TrimCaches()
    {
        // Trimming happens when the four caches together reach 100,000 entries, or when
        // InvalidCandidates alone does.
        if (_candidateCache.Count + _variantCache.Count
            + _astCache[0].Count + _astCache[1].Count < MaxCacheEntries
            && InvalidCandidates.Count < MaxCacheEntries)
        {
            return;
        }
        _candidateCache.Clear();
        _variantCache.Clear();
        _astCache[0].Clear();
        _astCache[1].Clear();
        _variantOrder = null;
        _variantOrderCount = -1;
        _trackedVariables.Clear();
        // InvalidCandidates is cleared only when it has reached the limit by itself.
        if (InvalidCandidates.Count >= MaxCacheEntries)
            InvalidCandidates.Clear();
        Variants.ClearCaches();
    }

    /// <summary>Returns the compiled AST nodes for a candidate, memoized.</summary>
    public List<CompiledNode> CompileAstNodes(Candidate candidate, int flags)
    {
        // Only the low bit of flags picks one of the two caches. The other bits do not take part
        // in the lookup.
        Dictionary<Candidate, List<CompiledNode>> cache = _astCache[flags & 1];
        if (cache.TryGetValue(candidate, out List<CompiledNode>? cached))
            return cached;

        List<CompiledNode> nodes = CandidateCompiler.CompileAstNodes(candidate, this, flags);

        // Post-process: substitute theme() and @variant before caching; a failure
        // leaves the candidate without nodes.
        try
        {
            var bare = new List<AstNode>(nodes.Count);
            foreach (CompiledNode node in nodes)
                bare.Add(node.Node);
            CssFunctions.Substitute(bare, this);
            AtRules.SubstituteAtVariant(bare, this);
        }
        catch (TailwindException)
        {
            // A failed substitution caches an empty list, so the candidate is not compiled again
            // and yields no rules.
            nodes = new List<CompiledNode>();
        }

        cache[candidate] = nodes;
        return nodes;
    }

    /// <summary>
    /// Computes the sort order of all parsed variants; variants that compare equal
    /// share an index.
    /// </summary>
    public Dictionary<Variant, int> GetVariantOrder()
    {
        // The cached order is reused only while the variant cache holds as many entries as when it
        // was built. Parsing a new variant grows the count and forces a rebuild, and TrimCaches
        // resets the count to -1.
        if (_variantOrder is not null && _variantOrderCount == _variantCache.Count)
            return _variantOrder;

        var all = new List<Variant>();
        foreach (Variant? variant in _variantCache.Values)
            if (variant is not null)
                all.Add(variant);
        // JS Array.prototype.sort is stable; emulate that here.
        Sorting.StableSort(all, Variants.Compare);

        // Keys are matched by instance identity, so only the exact Variant objects from the cache
        // are found.
        var order = new Dictionary<Variant, int>(ReferenceEqualityComparer<Variant>.Instance);
        Variant? prev = null;
        int index = 0;
        foreach (Variant variant in all)
        {
            // Neighbours that compare equal keep the same index, so [a, b, c] with a == b gives 0,
            // 0, 1. Only adjacent pairs are compared, which relies on the list being sorted first.
            if (prev is not null && Variants.Compare(prev, variant) != 0)
                index++;
            order[variant] = index;
            prev = variant;
        }
        _variantOrder = order;
        _variantOrderCount = _variantCache.Count;
        return order;
    }

    /// <summary>Resolves a value from the theme with an optional opacity modifier. (resolveThemeValue)</summary>
    public string? ResolveThemeValue(string path, bool forceInline = true)
    {
        // Splits at the last slash: "colors.red.500/50" gives path "colors.red.500" and opacity
        // "50". A trailing slash leaves an empty opacity, and no alpha is applied.
        int slash = path.LastIndexOf('/');
        string? opacity = null;
        if (slash != -1)
        {
            opacity = path.Substring(slash + 1).Trim();
            path = path.Substring(0, slash).Trim();
        }

        string? value = Theme.Resolve(null, new[] { path }, forceInline
            ? ThemeOptions.Inline
            : ThemeOptions.None);

        return opacity is not null && opacity.Length > 0 && value is not null
            ? Colors.WithAlpha(value, opacity)
            : value;
    }

    /// <summary>
    /// Tracks <c>var(--x)</c> references found in a value and marks them as used
    /// in the theme.
    /// </summary>
    public void TrackUsedVariables(string value)
    {
        // Deduplicates by the whole value string, so each distinct value is scanned only once
        // until the caches are trimmed.
        if (!_trackedVariables.Add(value))
            return;
        foreach (string variable in VariableNames.Extract(value))
            Theme.MarkUsedVariable(variable);
    }

    /// <summary>
    /// Converts each candidate to its CSS output, or null when it can't be converted. (candidatesToCss)
    /// </summary>
    public string?[] CandidatesToCss(IReadOnlyList<string> candidates, bool minify = false)
    {
        var result = new string?[candidates.Count];
        for (int i = 0; i < candidates.Count; i++)
        {
            bool valid = true;
            CompileResult compiled = CandidateCompiler.CompileCandidates(
                new[] { candidates[i] }, this, _ => valid = false, true);
            if (!valid || compiled.AstNodes.Count == 0)
            {
                result[i] = null;
                continue;
            }
            var ast = Optimizer.Optimize(compiled.AstNodes, this, Polyfills.None);
            // The optimizer can drop every node, and that case also yields null.
            result[i] = ast.Count == 0 ? null : CssPrinter.Print(ast, minify);
        }
        return result;
    }
}

internal sealed class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
{
    public static readonly ReferenceEqualityComparer<T> Instance = new();
    public bool Equals(T? x, T? y) => ReferenceEquals(x, y);
    public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
}

internal static class Sorting
{
    /// <summary>
    /// A stable sort comparable to JavaScript's Array.prototype.sort: a merge sort
    /// with insertion sort for small ranges, where ties keep the earlier element first.
    /// </summary>
    public static void StableSort<T>(List<T> list, Comparison<T> comparison)
    {
        if (list.Count < 2)
            return;
        T[] items = list.ToArray();
        var tmp = new T[items.Length];
        MergeSort(items, tmp, 0, items.Length, comparison);
        for (int i = 0; i < items.Length; i++)
            list[i] = items[i];
    }

    private static void MergeSort<T>(T[] a, T[] tmp, int lo, int hi,
        Comparison<T> cmp)
    {
        if (hi - lo < 2)
            return;
        if (hi - lo <= 12)
        {
            // Small ranges: stable insertion sort.
            for (int i = lo + 1; i < hi; i++)
            {
                T item = a[i];
                int j = i - 1;
                // The strict "> 0" stops at equal items, so ties are never moved past each other.
                while (j >= lo && cmp(a[j], item) > 0)
                {
                    a[j + 1] = a[j];
                    j--;
                }
                a[j + 1] = item;
            }
            return;
        }
        int mid = (lo + hi) / 2;
        MergeSort(a, tmp, lo, mid, cmp);
        MergeSort(a, tmp, mid, hi, cmp);
        // If the last left item is not greater than the first right item, both halves are already
        // in merged order and the merge is skipped.
        if (cmp(a[mid - 1], a[mid]) <= 0)
            return; // already in order
        int left = lo, right = mid, k = lo;
        while (left < mid && right < hi)
            tmp[k++] = cmp(a[right], a[left]) < 0 ? a[right++] : a[left++];
        while (left < mid)
            tmp[k++] = a[left++];
        while (right < hi)
            tmp[k++] = a[right++];
        Array.Copy(tmp, lo, a, lo, hi - lo);
    }
}
