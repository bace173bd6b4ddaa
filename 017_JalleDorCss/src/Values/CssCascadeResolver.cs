using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>A single declaration parsed from a stylesheet: a known property's <see cref="CssValue"/>, or a
/// custom property carrying its author-cased name and value.</summary>
public readonly struct ParsedDeclaration
{
    /// <summary>
    /// A non-null customName marks a custom property. Name then uses it directly and never consults
    /// Id.
    /// </summary>
    internal ParsedDeclaration(CssPropertyId id, string? customName, CssValue? value, CssDeclaration source)
    {
        Id = id;
        CustomName = customName;
        Value = value;
        Source = source;
    }

    /// <summary>The well-known property.</summary>
    public CssPropertyId Id { get; }

    /// <summary>The custom property's case-sensitive name, including the leading <c>--</c>;
    /// <c>null</c> for a known property.</summary>
    public string? CustomName { get; }

    /// <summary>True for a custom property declaration.</summary>
    public bool IsCustom => CustomName != null;

    /// <summary>The declaration's value.</summary>
    public CssValue? Value { get; }

    /// <summary>The source declaration — supplies <see cref="Important"/>.</summary>
    public CssDeclaration Source { get; }

    /// <summary>See <see cref="CssDeclaration.Important"/>.</summary>
    public bool Important => Source.Important;

    /// <summary>The property's name — for a known property its catalogue name
    /// (<c>CssProperties.Get(Id).Name</c>), for a custom property its own author spelling.</summary>
    public string Name => CustomName ?? CssProperties.Get(Id).Name;

    /// <summary>
    /// A null Value interpolates as empty text, giving "name: ".
    /// </summary>
    public override string ToString() => $"{Name}: {Value}";
}

/// <summary>A declaration that did not become a property value on the style it targets, with the
/// <see cref="DeclarationStatus"/> and reason for the rejection.</summary>
public readonly struct RejectedDeclaration
{
    /// <summary>
    /// Reason may be null; Status alone then describes the rejection.
    /// </summary>
    internal RejectedDeclaration(CssDeclaration source, DeclarationStatus status, string? reason) { Source = source; Status = status; Reason = reason; }
    public CssDeclaration Source { get; }
    public DeclarationStatus Status { get; }
    public string? Reason { get; }
}
