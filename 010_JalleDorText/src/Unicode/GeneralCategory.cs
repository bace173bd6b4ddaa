namespace JalleDor.Unicode;

/// <summary>
/// Unicode general category. The order is that of <see cref="System.Globalization.UnicodeCategory"/>,
/// so the letter categories come first (through <see cref="OtherLetter"/>) and the number categories
/// (<see cref="DecimalDigit"/> through <see cref="OtherNumber"/>) are contiguous.
/// </summary>
public enum GeneralCategory : byte
{
    UppercaseLetter,
    LowercaseLetter,
    TitlecaseLetter,
    ModifierLetter,
    OtherLetter,
    NonSpacingMark,
    SpacingCombiningMark,
    EnclosingMark,
    DecimalDigit,
    LetterNumber,
    OtherNumber,
    SpaceSeparator,
    LineSeparator,
    ParagraphSeparator,
    Control,
    Format,
    Surrogate,
    PrivateUse,
    ConnectorPunctuation,
    DashPunctuation,
    OpenPunctuation,
    ClosePunctuation,
    InitialQuotePunctuation,
    FinalQuotePunctuation,
    OtherPunctuation,
    MathSymbol,
    CurrencySymbol,
    ModifierSymbol,
    OtherSymbol,
    OtherNotAssigned,

    /// <summary>Alias of <see cref="NonSpacingMark"/>.</summary>
    NonspacingMark = NonSpacingMark,
}

/// <summary>How strictly line breaks are restricted (CSS line-break).</summary>
public enum LineBreakStrictness : byte
{
    Normal,
    Loose,
    Strict,
    Anywhere,
}
