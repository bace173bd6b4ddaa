/*
 * Expands brace groups in a glob pattern into every literal pattern they describe, working from
 * the first '{' in the string. Each call splits the pattern into prefix, one group and suffix,
 * turns the group into alternatives (a numeric range or a list), expands the alternatives and the
 * suffix by further calls, then joins them. Breaking the depth or result caps throws a
 * TailwindException.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind.Compilation;

/// <summary>
/// Glob source patterns support shell-style brace expansion:
/// <c>src/**/*.{razor,cs}</c> and numeric sequences like <c>shop/product-{1..3}</c>.
/// </summary>
internal static class BraceExpansion
{
    /// <summary>
    /// Checked during the build of alternatives and of combinations, so an oversized pattern fails
    /// early.
    /// </summary>
    private const int MaxResults = 10_000;

    public static List<string> Expand(string pattern)
    {
        var results = Expand(pattern, 0);
        if (results.Count > MaxResults)
            throw new TailwindException($"The pattern `{pattern}` expands to too many candidates.");
        return results;
    }

    private static List<string> Expand(string pattern, int depth)
    {
        // Depth rises for sequential groups as well as nested ones, so 33 groups in a row fail
        // here without any nesting.
        if (depth > 32)
            throw new TailwindException($"The pattern `{pattern}` is nested too deeply.");

        int open = pattern.IndexOf('{');
        if (open == -1)
            return new List<string> { pattern };

        string prefix = pattern[..open];
        string rest = pattern[open..];

        // Find the matching closing brace for this group.
        int depthCounter = 0;
        // If the counter never returns to zero, the last '}' is used; only a group with no '}'
        // after it is rejected.
        int close = rest.LastIndexOf('}');
        for (int i = 0; i < rest.Length; i++)
        {
            char ch = rest[i];
            if (ch == '{') depthCounter++;
            else if (ch == '}')
            {
                depthCounter--;
                if (depthCounter == 0) { close = i; break; }
            }
        }
        if (close == -1)
            throw new TailwindException($"The pattern `{pattern}` is not balanced.");

        // For `{razor,cs}/x`, close is 9, content is `razor,cs` and suffix is `/x`.
        string content = rest.Substring(1, close - 1);
        string suffix = rest[(close + 1)..];

        var alternatives = new List<string>();
        var sequence = SequenceRegex.Match(content);
        if (sequence.Success)
        {
            long from = long.Parse(sequence.Groups[1].Value, CultureInfo.InvariantCulture);
            long to = long.Parse(sequence.Groups[2].Value, CultureInfo.InvariantCulture);
            long step = sequence.Groups[3].Success
                ? long.Parse(sequence.Groups[3].Value, CultureInfo.InvariantCulture)
                : from <= to ? 1 : -1;
            if (step == 0)
                throw new TailwindException("Step cannot be zero in sequence expansion.");
            // Step sign follows direction, so `{5..1..2}` runs with step -2 and yields 5, 3, 1.
            bool ascending = from < to;
            if (ascending && step < 0) step = -step;
            if (!ascending && step > 0) step = -step;
            for (long value = from; ascending ? value <= to : value >= to; value += step)
            {
                alternatives.Add(value.ToString(CultureInfo.InvariantCulture));
                if (alternatives.Count > MaxResults)
                    throw new TailwindException($"The pattern `{pattern}` expands to too many candidates.");
                if (from == to)
                    break;
            }
        }
        else
        {
            // Each piece Js.Segment returns for the content becomes an alternative.
            alternatives.AddRange(Js.Segment(content, ','));
        }

        var expandedAlternatives = new List<string>();
        foreach (var alternative in alternatives)
            expandedAlternatives.AddRange(Expand(alternative, depth + 1));

        var expandedSuffix = Expand(suffix, depth + 1);

        var results = new List<string>();
        // The suffix loop is outer, so `a{1,2}{x,y}` yields a1x, a2x, a1y, a2y.
        foreach (var suffixPart in expandedSuffix)
        {
            foreach (var alternative in expandedAlternatives)
            {
                results.Add(prefix + alternative + suffixPart);
                if (results.Count > MaxResults)
                    throw new TailwindException($"The pattern `{pattern}` expands to too many candidates.");
            }
        }
        return results;
    }

    private static readonly Regex SequenceRegex =
        new(@"^(-?\d+)\.\.(-?\d+)(?:\.\.(-?\d+))?$", RegexOptions.CultureInvariant);
}
