/*
 * Static shortcuts that join class strings and hand them to the shared TailwindMerger.Default
 * instance, whose Merge produces the result.
 */
using System.Text;

namespace JalleDor.Tailwind;

/// <summary>Stateless helpers for merging utility class lists.</summary>
public static class TailwindMerge
{
    /// <summary>Merges the given classes.</summary>
    public static string Cn(string classes)
    {
        return TailwindMerger.Default.Merge(classes);
    }

    /// <summary>Merges the given classes.</summary>
    public static string Cn(string first, string second)
    {
        return TailwindMerger.Default.Merge(first, second);
    }

    /// <summary>Merges the given classes.</summary>
    public static string Cn(string first, string second, string third)
    {
        // Empty arguments are dropped to the two-argument form; with all three present, the first
        // two are joined with a space and merged against the third.
        if (string.IsNullOrEmpty(third))
        {
            return TailwindMerge.Cn(first, second);
        }

        if (string.IsNullOrEmpty(first))
        {
            return TailwindMerge.Cn(second, third);
        }

        if (string.IsNullOrEmpty(second))
        {
            return TailwindMerge.Cn(first, third);
        }

        return TailwindMerger.Default.Merge(first + " " + second, third);
    }

    /// <summary>Merges the given classes.</summary>
    public static string Cn(params ClassValue[] values)
    {
        // A null or empty array yields an empty string; otherwise non-empty values are joined with
        // single spaces and merged as one string.
        if (values == null || values.Length == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        foreach (var value in values)
        {
            if (!string.IsNullOrEmpty(value.Value))
            {
                if (builder.Length > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(value.Value);
            }
        }

        return TailwindMerger.Default.Merge(builder.ToString());
    }
}
