namespace JalleDor.Svg;

/// <summary>Preserve aspect ratio alignment values.</summary>
public enum SvgAlign : byte
{
    /// <summary>Stretch to fit.</summary>
    None,
    /// <summary>
    /// X varies fastest, so (value - 1) % 3 gives the X position and (value - 1) / 3 the Y
    /// position.
    /// </summary>
    XMinYMin,
    XMidYMin,
    XMaxYMin,
    XMinYMid,
    XMidYMid,
    XMaxYMid,
    XMinYMax,
    XMidYMax,
    XMaxYMax,
}
