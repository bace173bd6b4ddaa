using System;

namespace JalleDor.Svg.Rendering;

/// <summary>
/// Helpers for parsing SVG <c>url(#id)</c> references out of paint values and <c>xlink:href</c> /
/// <c>href</c> attribute values.
/// </summary>
internal static class SvgRef
{
    /// <summary>
    /// Parses a <c>url(#id)</c> reference from the start of <paramref name="s"/>.
    /// </summary>
    /// <param name="s">Text starting with a <c>url(</c> prefix.</param>
    /// <param name="id">Paint server id, without the leading <c>#</c>.</param>
    /// <param name="end">Index just past the closing parenthesis.</param>
    /// <returns><see langword="true"/> if <paramref name="s"/> begins with a valid <c>url(#id)</c> reference.</returns>
    public static bool TryParseUrl(string s, out string id, out int end)
    {
        id = string.Empty;
        end = 0;

        if (!s.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
            return false;

        // The first ')' closes the reference, so an id cannot contain ')'. For "url( '#g1' ) red",
        // close is 11 and end is 12.
        var close = s.IndexOf(')', 4);
        if (close < 0)
            return false;

        var inner = s[4..close].Trim();
        if (inner.Length >= 2)
        {
            // Quotes are removed only when the same quote character opens and closes the text. A
            // lone or mismatched quote then fails the '#' check.
            if (inner[0] == '"' || inner[0] == '\'')
            {
                if (inner[^1] == inner[0])
                    inner = inner[1..^1].Trim();
            }
        }

        // end is set before the '#' check, so it also holds a value when the method returns false.
        end = close + 1;

        // A lone "#" is rejected, so a true result always has a non-empty id.
        if (inner.Length < 2 || inner[0] != '#')
            return false;

        id = inner[1..];
        return true;
    }

    /// <summary>
    /// Extracts the fragment identifier from a same-document URI reference (<c>"#id"</c>).
    /// </summary>
    /// <param name="href">An <c>xlink:href</c> or <c>href</c> attribute value.</param>
    /// <returns>The id without its leading <c>#</c>, or <see langword="null"/> if not a fragment reference.</returns>
    public static string? FragmentId(string? href)
    {
        if (href == null)
            return null;

        var s = href.Trim();
        // Only same-document references count. " #g1 " gives "g1", while "a.svg#g1" and "#" give
        // null.
        if (s.Length < 2 || s[0] != '#')
            return null;

        return s[1..];
    }
}
