/*
 * Parses, evaluates and serializes CSS media query lists. Parse turns the text into component
 * values through CssParser and hands them to MediaQueryParser, which builds the MediaQueryList.
 * Matching runs from the list to each MediaQuery and then into its MediaCondition tree. Results
 * are three-valued MediaTri values, and Unknown never counts as a match. ToString at each level
 * writes the structure back as CSS text.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Media;

/// <summary>An ordered list of media queries; an empty list matches everything.</summary>
public sealed class MediaQueryList
{
    /// <summary>
    /// Shared instance with no queries; because Matches returns true for an empty list, it matches
    /// every environment.
    /// </summary>
    public static readonly MediaQueryList Empty = new MediaQueryList(Array.Empty<MediaQuery>());

    internal MediaQueryList(IReadOnlyList<MediaQuery> queries)
    {
        Queries = queries;
    }

    public IReadOnlyList<MediaQuery> Queries { get; }

    public bool Matches(MediaEnvironment environment)
    {
        if (environment is null)
        {
            throw new ArgumentNullException(nameof(environment));
        }

        // An empty list matches unconditionally; otherwise the queries are OR-ed, so the first
        // matching query ends the loop.
        if (Queries.Count == 0)
        {
            return true;
        }

        foreach (var q in Queries)
        {
            if (q.Matches(environment))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Parse a <c>&lt;media-query-list&gt;</c>; diagnostics are appended.</summary>
    public static MediaQueryList Parse(string text, List<CssDiagnostic>? diagnostics = null)
    {
        if (text is null)
        {
            throw new ArgumentNullException(nameof(text));
        }

        // With no caller list, diagnostics go to a local list that is dropped after parsing; the
        // same list is handed to both CssParser and MediaQueryParser.
        var collected = diagnostics ?? new List<CssDiagnostic>();
        var parser = new CssParser(new CssSourceText(text), collected);
        var components = parser.ConsumeAllComponentValues();
        return MediaQueryParser.Parse(components, collected);
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        // Queries are joined with ", " in source order, each written by MediaQuery.ToString.
        for (var i = 0; i < Queries.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(", ");
            }

            sb.Append(Queries[i]);
        }

        return sb.ToString();
    }
}

/// <summary>One media query: optional not/only modifier, optional media type, optional condition.</summary>
public sealed class MediaQuery
{
    internal MediaQuery(MediaQueryModifier modifier, string? mediaType, MediaCondition? condition, bool invalid, SourceRange range)
    {
        Modifier = modifier;
        MediaType = mediaType;
        Condition = condition;
        IsInvalid = invalid;
        Range = range;
    }

    public MediaQueryModifier Modifier { get; }

    /// <summary>Lowercased media type (all/screen/...), or null if absent.</summary>
    public string? MediaType { get; }

    public MediaCondition? Condition { get; }

    /// <summary>True when this query was invalid (e.g. a keyword as the type).</summary>
    public bool IsInvalid { get; }

    /// <summary>Source range in the stylesheet text.</summary>
    public SourceRange Range { get; }

    public bool Matches(MediaEnvironment environment)
    {
        // An invalid query fails before the modifier is applied, so even "not" in front of it
        // never matches.
        if (IsInvalid)
        {
            return false;
        }

        var result = MediaTri.True;
        // Type "all" always passes; any other type is compared ASCII case-insensitively with the
        // environment's, e.g. "print" in a screen environment gives False.
        if (MediaType is { } t && !(t == "all" || AsciiCase.EqualsIgnoreCase(t, environment.MediaType)))
        {
            result = MediaTri.False;
        }

        // The condition is evaluated only while the type still passes, so a type mismatch never
        // reads the environment's features.
        if (result == MediaTri.True && Condition is not null)
        {
            result = Condition.Evaluate(environment);
        }

        // Not swaps True and False but keeps Unknown: "not print" in a screen environment goes
        // False to True and matches, while an Unknown condition stays Unknown and fails the final
        // check.
        if (Modifier == MediaQueryModifier.Not)
        {
            result = MediaCondition.Not(result);
        }

        return result == MediaTri.True;
    }

    public override string ToString()
    {
        if (IsInvalid)
        {
            // Invalid queries are written as "not all", which Matches above evaluates to False
            // (type all passes, then Not flips it).
            return "not all";
        }

        var sb = new System.Text.StringBuilder();
        if (Modifier == MediaQueryModifier.Not)
        {
            sb.Append("not ");
        }
        else if (Modifier == MediaQueryModifier.Only)
        {
            sb.Append("only ");
        }

        if (MediaType is { } mt)
        {
            sb.Append(mt);
            // The " and " joiner appears only when both a type and a condition exist; a bare
            // condition is written alone.
            if (Condition is not null)
            {
                sb.Append(" and ");
            }
        }

        if (Condition is not null)
        {
            sb.Append(Condition);
        }

        return sb.ToString();
    }
}

/// <summary>A media condition (not / and / or / a parenthesised feature test).</summary>
public closed class MediaCondition
{
    internal abstract MediaTri Evaluate(MediaEnvironment environment);

    public bool Matches(MediaEnvironment environment) => Evaluate(environment) == MediaTri.True;

    // Container queries

    /// <summary>Evaluates the container parts of the condition; Unknown when the input lacks
    /// a container or a required size/style.</summary>
    internal virtual MediaTri EvaluateContainer(in ContainerQueryInput input) => MediaTri.Unknown;

    /// <summary>The axes this condition needs (and/or propagate their operands').</summary>
    internal virtual ContainerAxes RequiredAxes => ContainerAxes.None;

    /// <summary>
    /// Three-valued negation keeps Unknown as Unknown, so negating an undecidable feature never
    /// turns it into a match.
    /// </summary>
    internal static MediaTri Not(MediaTri v) => v == MediaTri.Unknown
        ? MediaTri.Unknown
        : (v == MediaTri.True ? MediaTri.False : MediaTri.True);
}

public sealed class MediaNotCondition : MediaCondition
{
    internal MediaNotCondition(MediaCondition operand)
    {
        Operand = operand;
    }

    public MediaCondition Operand { get; }
    internal override MediaTri Evaluate(MediaEnvironment environment) => Not(Operand.Evaluate(environment));

    /// <summary>
    /// Container evaluation negates the operand's container result with the same three-valued rule.
    /// </summary>
    internal override MediaTri EvaluateContainer(in ContainerQueryInput input) => Not(Operand.EvaluateContainer(in input));

    internal override ContainerAxes RequiredAxes => Operand.RequiredAxes;
    /// <summary>
    /// Writes "not " followed by the operand, letting Paren decide whether it needs parentheses.
    /// </summary>
    public override string ToString() => "not " + Paren(Operand);

    /// <summary>
    /// Feature tests, general-enclosed conditions and style queries are written unchanged; any
    /// other condition, such as an and/or combination, is wrapped in parentheses so "not" covers
    /// the whole group.
    /// </summary>
    internal static string Paren(MediaCondition c) => c is MediaFeature or MediaGeneralEnclosed or ContainerStyleQuery
        ? c.ToString()!
        : "(" + c + ")";
}
