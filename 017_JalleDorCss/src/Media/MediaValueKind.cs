namespace JalleDor.Css.Media {

/// <summary>CSS media feature value kind.</summary>
public enum MediaValueKind {
    /// <summary>
    /// Number is 0, so a default value kind is Number.
    /// </summary>
    Number,
    Dimension,
    Ident,
    Ratio,
}

}
