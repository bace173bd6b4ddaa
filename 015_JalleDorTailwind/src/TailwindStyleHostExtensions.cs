using JalleDor.Tailwind.Theming;
using JalleDor.Tailwind.Internal;

namespace JalleDor.Tailwind;

/// <summary>A language completion candidate.</summary>
public sealed class TailwindCompletion
{
    /// <summary>
    /// The constructor is internal, so only the library creates completions.
    /// </summary>
    internal TailwindCompletion(string text, TailwindCompletionKind kind, int rank, string description)
    {
        Text = text;
        Kind = kind;
        Rank = rank;
        Description = description;
    }

    /// <summary>The completion text.</summary>
    public string Text { get; }

    public TailwindCompletionKind Kind { get; }

    /// <summary>Sort rank; a lower number sorts first.</summary>
    public int Rank { get; }

    public string Description { get; }
}

/// <summary>One CSS declaration a class produced.</summary>
public sealed class TailwindDeclaration
{
    internal TailwindDeclaration(string property, string value)
    {
        Property = property;
        Value = value;
    }

    public string Property { get; }

    public string Value { get; }
}

/// <summary>A display-only RGBA color read out of a class's CSS.</summary>
public sealed class TailwindResolvedColor
{
    /// <summary>
    /// Bytes are fixed when the object is built, with the 0–1 clamp and half-away rounding applied.
    /// </summary>
    internal TailwindResolvedColor(string property, string sourceValue, RgbaColor rgba)
    {
        Property = property;
        SourceValue = sourceValue;
        R = rgba.ByteR;
        G = rgba.ByteG;
        B = rgba.ByteB;
        A = rgba.ByteA;
    }

    /// <summary>Which declaration a color came from, e.g. <c>background-color</c>.</summary>
    public string Property { get; }

    /// <summary>The declaration value the color was parsed out of.</summary>
    public string SourceValue { get; }

    public byte R { get; }
    public byte G { get; }
    public byte B { get; }
    public byte A { get; }

    /// <summary>Upper-case hex with a <c>#</c> prefix; the alpha channel is appended only when it is not opaque.</summary>
    public string Hex
    {
        get
        {
            // Example: (255, 0, 0, 128) gives "#FF000080". An opaque red gives "#FF0000".
            var hex = "#" + R.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                + G.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)
                + B.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
            if (A != 0xFF)
                hex += A.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
            return hex;
        }
    }

    /// <summary>An <c>rgb()</c>/<c>rgba()</c> rendering suitable for a CSS export.</summary>
    public string Css
    {
        get
        {
            // Alpha becomes a fraction rounded to three places with a '.' separator: 128 gives
            // "rgba(255, 0, 0, 0.502)".
            if (A != 0xFF)
                return "rgba(" + R + ", " + G + ", " + B + ", "
                    + Math.Round(A / 255.0, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            return "rgb(" + R + ", " + G + ", " + B + ")";
        }
    }
}

/// <summary>The full explanation of one class candidate.</summary>
public sealed class TailwindExplanation
{
    /// <summary>
    /// Built only inside the library. The lists are stored as given, not copied.
    /// </summary>
    internal TailwindExplanation(string candidate, bool isKnown, string css,
        IReadOnlyList<TailwindDeclaration> declarations, IReadOnlyList<TailwindResolvedColor> colors,
        string? description, IReadOnlyList<string> suggestions)
    {
        Candidate = candidate;
        IsKnown = isKnown;
        Css = css;
        Declarations = declarations;
        Colors = colors;
        Description = description;
        Suggestions = suggestions;
    }

    public string Candidate { get; }

    public bool IsKnown { get; }

    public string Css { get; }

    public IReadOnlyList<TailwindDeclaration> Declarations { get; }

    public IReadOnlyList<TailwindResolvedColor> Colors { get; }

    /// <summary>A one-line description of the class, if any.</summary>
    public string? Description { get; }

    /// <summary>Suggested classes.</summary>
    public IReadOnlyList<string> Suggestions { get; }
}

/// <summary>
/// One group of candidates that collapse onto the same property, with the one that survived.
/// </summary>
public sealed class TailwindConflictGroup
{
    /// <summary>
    /// The classes list is stored as given, not copied.
    /// </summary>
    internal TailwindConflictGroup(IReadOnlyList<string> classes, string survivingClass, string reason)
    {
        Classes = classes;
        SurvivingClass = survivingClass;
        Reason = reason;
    }

    /// <summary>The candidates that conflict.</summary>
    public IReadOnlyList<string> Classes { get; }

    /// <summary>The candidate whose property values remain after merging.</summary>
    public string SurvivingClass { get; }

    public string Reason { get; }
}
