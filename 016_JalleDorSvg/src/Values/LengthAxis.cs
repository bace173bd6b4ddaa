namespace JalleDor.Svg.Values;

/// <summary>Reference axis used to resolve percentage lengths.</summary>
internal enum LengthAxis : byte
{
    /// <summary>Width-relative percentages.</summary>
    X,

    /// <summary>Height-relative percentages.</summary>
    Y,

    /// <summary>Diagonal-relative percentages.</summary>
    Other
}
